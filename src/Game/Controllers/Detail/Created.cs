namespace Game.Controllers.Detail
{
    public abstract class Creator : Lib.Core.TaldevexObject
    {
		//do not need to create the Creator instance via the Constructors, we only call named instances that are statically defined
        protected Creator()
        {
        }
        /// <summary>
        /// Each call returns a fresh T, and neither subclass caches the result.
        /// </summary>
        public abstract ObjectController New();


        /// <summary>
        /// This is only a flag for callers. It does not change what New returns.
        /// </summary>
        public abstract bool IsSingleInstance
        {
            get;
        }
    }

    public class Creator<T> : Creator where T : ObjectController, new()
    {
		// static singleton instance
		public static readonly Creator<T> Inst = new Creator<T>();
		
		/// <summary>
		/// The private constructor plus the static Inst gives one creator per T.
		/// </summary>
		private Creator()
        {
        }

        public override bool IsSingleInstance
        {
            get
            {
                return false;
            }
        }

        public override ObjectController New()
        {
            return new T();
        }
    }

    public class SingleInstanceCreator<T> : Creator where T : ObjectController, new()
    {
		// static singleton instance
		public static readonly SingleInstanceCreator<T> Inst = new SingleInstanceCreator<T>();
		
		private SingleInstanceCreator()
        {
        }

        public override bool IsSingleInstance
        {
            get
            {
                return true;
            }
        }

        public override ObjectController New()
        {
			return new T();
        }
    }
}
