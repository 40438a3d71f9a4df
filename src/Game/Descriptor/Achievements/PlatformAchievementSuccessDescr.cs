/*
 * Achievement result holding a success flag and an error string.
 */
namespace Game.Descriptor.Achievements
{
    public class PlatformAchievementOKDescr : Lib.Core.TaldevexObject, IPlatformAchievementResultDesc
    {
        public bool success;
        public string error;
    }
}
