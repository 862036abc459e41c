/*
 * Pure decision helpers for harvesting. They classify a prefab against the server blacklist and
 * the local exclusions, apply the gates that decide whether harvesting may run in a fixed order,
 * clamp the scan interval and decide whether a shared setting may be edited.
 */
using System;
using System.Collections.Generic;

namespace Cysara.EasyAutoHarvest.Core
{
    internal static class HarvestPolicy
    {
        public static PrefabStatus ForPrefab(string prefab, ISet<string> blacklist, ISet<string> exclusions)
        {
            // The blacklist is checked first, so a name found in both sets reports
            // BlacklistedByServer.
            if (blacklist.Contains(prefab)) return PrefabStatus.BlacklistedByServer;
            if (exclusions.Contains(prefab)) return PrefabStatus.ExcludedLocally;
            return PrefabStatus.Allowed;
        }

        public static string PrefabStatusText(PrefabStatus status)
        {
            switch (status)
            {
                case PrefabStatus.BlacklistedByServer:
                    return "server blacklisted";
                case PrefabStatus.ExcludedLocally:
                    return "locally excluded";
                default:
                    return "allowed";
            }
        }

        public static PolicyStatus Evaluate(bool inWorld, bool dedicated, bool authority, bool connected, bool initialSync, bool receivedAllSettings, bool enabled, bool localEnabled)
        {
            if (!inWorld) return PolicyStatus.NoWorld;
            if (dedicated) return PolicyStatus.DedicatedServer;
            // A caller without authority waits until it is connected, has finished the initial
            // sync and holds every shared value. A caller with authority skips this gate.
            if (!authority && (!connected || !initialSync || !receivedAllSettings)) return PolicyStatus.WaitingForServer;
            if (!enabled) return PolicyStatus.DisabledByPolicy;
            if (!localEnabled) return PolicyStatus.PausedLocally;
            return PolicyStatus.Ready;
        }

        public static float Interval(float value)
        {
            // Nonfinite input becomes 0.25. Other values are clamped to [0.1, 2], so 5 gives 2 and
            // 0.05 gives 0.1.
            return float.IsNaN(value) || float.IsInfinity(value) ? .25f : Math.Max(.1f, Math.Min(2, value));
        }

        public static bool CanEdit(bool remote, bool applyingServer, bool ready, bool admin, bool locked, bool lockingEntry)
        {
            // Non-remote edits and incoming server updates always pass. A remote client needs a
            // completed sync, and then either admin rights or an unlocked config while it is not
            // editing the lock entry itself.
            return !remote || applyingServer || (ready && (admin || (!locked && !lockingEntry)));
        }
    }
}
