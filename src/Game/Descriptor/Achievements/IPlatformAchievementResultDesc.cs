namespace Game.Descriptor.Achievements
{
    /// <summary>An answer of the platform's achievement service (list, post result, success, unsupported); callers test its type.</summary>
    public interface IPlatformAchievementResultDesc
    {
    }
}
