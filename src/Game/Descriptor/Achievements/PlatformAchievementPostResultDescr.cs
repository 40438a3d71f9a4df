/*
 * Result of posting an achievement, with an error and a retry flag.
 */
namespace Game.Descriptor.Achievements
{
    public class PlatformAchievementPostResultDescr : Lib.Core.TaldevexObject, IPlatformAchievementResultDesc
    {
        public string error;
        public bool needsRetry;
    }
}
