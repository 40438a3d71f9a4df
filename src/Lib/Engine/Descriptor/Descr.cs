using Lib.Core;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Engine.Graphics.Display;

namespace Lib.Engine.Descriptor
{
	/// <summary>
	/// Base of every descriptor that DescrManager loads from a JSON file (or a binary pack through ISerializer).
	/// </summary>
	public class Descr : TaldevexObject, ISerializable
	{
		private static Logger log = Log.GetLoggerForClass(typeof(Descr));

		public Descr()
		{
		}

		/// <summary>
		/// Reads or writes the descriptor's fields. Descr itself holds no fields; the derived classes add theirs after calling base.
		/// </summary>
		public virtual void Serialize(ISerializer serializer)
		{
			// Descr has no serialised fields of its own.
		}

		/// <summary>
		/// Called by DescrManager once the descriptor is read; parentUrl is the descriptor's own url, under which child loads are counted.
		/// </summary>
		public virtual void AfterLoad(string parentUrl)
		{
			// A plain descriptor has no children to load.
		}

		/// <summary>
		/// Creates the display object this descriptor describes. Only display descriptors can do that.
		/// </summary>
		public virtual GfxDisplay CreateDisplay(string viewport = null, bool mirrored = false)
		{
			log.Error("descriptor [", GetType().Name, "] cannot create a display");
			return null;
		}
	}
}
