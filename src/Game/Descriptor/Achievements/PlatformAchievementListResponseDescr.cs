/*
 * Result listing a platform's achievements, with an error string for failed requests.
 */
namespace Game.Descriptor.Achievements
{
    public class PlatformAchievementListResponseDescr : Lib.Core.TaldevexObject, IPlatformAchievementResultDesc
    {
        public string platform;
        public string error;

        public PlatformAchievementDescr[] achievements;
    }
}
