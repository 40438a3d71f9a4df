/*
 * One band of player fleet levels together with the target level offsets allowed for it, as read
 * by IsSafeFleetTarget.
 */
using Lib.Core.Data;

namespace Game.Data
{
    public struct FleetLevelRange : ISerializable
    {
        public int playerFleetMinLevel { get; set; }
        public int playerFleetMaxLevel { get; set; }

        public int targetMinOffset { get; set; }
        public int targetMaxOffset { get; set; }

        public void Serialize(ISerializer serializer)
        {
            // The same calls both read and write, so the field order here is the serialized order.
            playerFleetMinLevel = serializer.SerializeInt(playerFleetMinLevel);
            playerFleetMaxLevel = serializer.SerializeInt(playerFleetMaxLevel);
            targetMinOffset = serializer.SerializeInt(targetMinOffset);
            targetMaxOffset = serializer.SerializeInt(targetMaxOffset);
        }
    }
}
