/*
 * An achievement result type that carries no data.
 */
namespace Game.Descriptor.Achievements
{
    public class PlatformAchievementUnsupported : Lib.Core.TaldevexObject, IPlatformAchievementResultDesc
    {
    }
}
