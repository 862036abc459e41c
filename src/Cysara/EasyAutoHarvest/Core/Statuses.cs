/*
 * Three enums name the possible states of a policy, a prefab and a pickup; each one's first member
 * is its default value.
 */
namespace Cysara.EasyAutoHarvest.Core
{
    internal enum PolicyStatus { NoWorld, DedicatedServer, WaitingForServer, DisabledByPolicy, PausedLocally, Ready }

    internal enum PrefabStatus { Allowed, BlacklistedByServer, ExcludedLocally }

    internal enum PickupStatus { Unavailable, NoWorld, DedicatedServer, WaitingForServer, ManagementOff, Ready, NoLocalPlayer, NotOwner }
}
