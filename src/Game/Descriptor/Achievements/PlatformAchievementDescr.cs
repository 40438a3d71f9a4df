namespace Game.Descriptor.Achievements
{
    /// <summary>One achievement as the platform reports it: its id, progress count, target count and percentage.</summary>
    public class PlatformAchievementDescr : Lib.Core.TaldevexObject
    {
        public string id;
        public int cur;
        public int max;
        public float percentComplete;
    }
}
