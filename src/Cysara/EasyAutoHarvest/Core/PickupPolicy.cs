/*
 * Clamps the dropped-item pickup radius and decides, through gates applied in a fixed order,
 * whether range management is active. It also supplies display text for each status.
 */
using System;
namespace Cysara.EasyAutoHarvest.Core
{
    internal static class PickupPolicy
    {
        public const float DefaultRange = 8f, MinimumRange = 2f, MaximumRange = 10f;
        public static float Range(float value)
        {
            // NaN or infinity falls back to 8. Other values are clamped to [2, 10], so 12 gives
            // 10.
            return float.IsNaN(value) || float.IsInfinity(value) ? DefaultRange : Math.Max(MinimumRange, Math.Min(MaximumRange, value));
        }
        public static PickupStatus Evaluate(bool available, bool inWorld, bool dedicated, bool authority, bool connected, bool initialSync, bool receivedAllSettings, bool manage)
        {
            if (!available) return PickupStatus.Unavailable;
            if (!inWorld) return PickupStatus.NoWorld;
            if (dedicated) return PickupStatus.DedicatedServer;
            // This is the same wait rule as harvesting: a caller without authority needs a
            // connection, the initial sync and all shared values.
            if (!authority && (!connected || !initialSync || !receivedAllSettings)) return PickupStatus.WaitingForServer;
            // ManagementOff is reached only after every earlier gate passes.
            return manage ? PickupStatus.Ready : PickupStatus.ManagementOff;
        }
        public static string StatusText(PickupStatus status)
        {
            switch (status)
            {
                case PickupStatus.Ready: return "active during native pickup calls";
                case PickupStatus.ManagementOff: return "management off; game or other mods control range";
                case PickupStatus.WaitingForServer: return "waiting for complete server policy; range untouched";
                case PickupStatus.DedicatedServer: return "server policy only; no local pickup";
                case PickupStatus.NoWorld: return "no world loaded";
                case PickupStatus.NoLocalPlayer: return "no current local player";
                case PickupStatus.NotOwner: return "local player network ownership not ready";
                // Unavailable and any other unlisted status share this fallback text.
                default: return "pickup hook unavailable or plugin disabled; range untouched";
            }
        }
    }
}
