/*
 * Pins down the pure rules behind harvesting and pickup: status precedence in HarvestPolicy and
 * PickupPolicy, interval and range clamping, edit permission, the slot and weight arithmetic of
 * InventoryBudget, prefab name parsing, legacy config seeds and removal from Discovery. Most tests
 * call static functions with plain values. Only the Discovery test calls Start from HostTest
 * first, because it instantiates a prefab through ZNetScene.
 */
using Cysara.EasyAutoHarvest;
using Cysara.EasyAutoHarvest.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EasyAutoHarvest.Tests;

/// <summary>The rules that the jobs rest on.</summary>
public sealed class RuleTests : HostTest
{
    /// <summary>
    /// Read in order, the rows give the precedence. No world beats everything, then a dedicated
    /// server. Next, a client without authority waits if it lacks a connection, the initial sync or
    /// the received data. Then comes the server's enabled flag, then the local switch. The last two
    /// rows show that authority skips all three connection checks.
    /// </summary>
    [Theory]
    // inWorld, dedicated, authority, connected, initialSync, receivedAll, enabled, localEnabled
    [InlineData(false, true, true, true, true, true, true, true, nameof(PolicyStatus.NoWorld))]
    [InlineData(true, true, false, false, false, false, false, false, nameof(PolicyStatus.DedicatedServer))]
    [InlineData(true, false, false, false, true, true, false, false, nameof(PolicyStatus.WaitingForServer))]
    [InlineData(true, false, false, true, false, true, true, true, nameof(PolicyStatus.WaitingForServer))]
    [InlineData(true, false, false, true, true, false, true, true, nameof(PolicyStatus.WaitingForServer))]
    [InlineData(true, false, false, true, true, true, false, false, nameof(PolicyStatus.DisabledByPolicy))]
    [InlineData(true, false, true, false, false, false, true, false, nameof(PolicyStatus.PausedLocally))]
    [InlineData(true, false, true, false, false, false, true, true, nameof(PolicyStatus.Ready))]
    public void HarvestPolicyPrecedence(bool inWorld, bool dedicated, bool authority, bool connected, bool sync, bool received, bool enabled, bool local, string expected) =>
        Assert.Equal(expected, HarvestPolicy.Evaluate(inWorld, dedicated, authority, connected, sync, received, enabled, local).ToString());

    [Fact]
    public void HarvestPolicyPrefabsIntervalsAndEditing()
    {
        // "A" is in both sets, so the first result shows the server blacklist outranks a local
        // exclusion; "C" is in neither and is allowed.
        var blacklist = new HashSet<string> { "A" };
        var exclusions = new HashSet<string> { "A", "B" };
        Assert.Equal(new[] { PrefabStatus.BlacklistedByServer, PrefabStatus.ExcludedLocally, PrefabStatus.Allowed },
            new[] { "A", "B", "C" }.Select(name => HarvestPolicy.ForPrefab(name, blacklist, exclusions)));
        // Non-finite input falls back to .25, and finite input is clamped to .1 through 2, so 5
        // gives 2 and .05 gives .1.
        Assert.Equal(new[] { .25f, .25f, 2f, .1f, .5f }, new[] { float.NaN, float.PositiveInfinity, 5f, .05f, .5f }.Select(HarvestPolicy.Interval));
        // remote, applyingServer, ready, admin, locked, lockingEntry
        Assert.True(HarvestPolicy.CanEdit(false, false, false, false, true, true));
        // A remote caller may edit while server values are being applied.
        Assert.True(HarvestPolicy.CanEdit(true, true, false, false, true, true));
        // Remote and not ready refuses even an admin.
        Assert.False(HarvestPolicy.CanEdit(true, false, false, true, false, false));
        // Once ready, an admin may edit despite the lock.
        Assert.True(HarvestPolicy.CanEdit(true, false, true, true, true, true));
        // A ready non-admin is refused when locked is set, allowed only with both flags clear, and
        // refused again when lockingEntry alone is set.
        Assert.False(HarvestPolicy.CanEdit(true, false, true, false, true, false));
        Assert.True(HarvestPolicy.CanEdit(true, false, true, false, false, false));
        Assert.False(HarvestPolicy.CanEdit(true, false, true, false, false, true));
    }

    /// <summary>
    /// In row three, 5 of 25 fill the free stack room and the other 20 need two stacks of 10, so
    /// two slots fit and one does not. With no slots, 5 fits the room but 6 does not, even at zero
    /// weight. A weight of 10 against a carry of 9, a zero count and a NaN unit weight all fail.
    /// </summary>
    [Theory]
    // slots, carry, weight, room in a stack, count, stack size, unit weight, fits
    [InlineData(0, 10f, 0f, 5, 5, 10, 1f, true)]
    [InlineData(0, 10f, 0f, 5, 6, 10, 0f, false)]
    [InlineData(2, 100f, 0f, 5, 25, 10, 1f, true)]
    [InlineData(1, 100f, 0f, 5, 25, 10, 1f, false)]
    [InlineData(5, 9f, 0f, 0, 10, 10, 1f, false)]
    [InlineData(5, 10f, 0f, 0, 0, 10, 1f, false)]
    [InlineData(5, 10f, 0f, 0, 1, 10, float.NaN, false)]
    public void InventoryBudgetFitsStacksSlotsAndWeight(int slots, float carry, float weight, int room, int count, int stack, float unit, bool fits)
    {
        var budget = new InventoryBudget();
        budget.Reset(slots, carry, weight);
        // The same key is given to the stack room and the yield, so the room counts toward that
        // yield.
        var key = new StackKey("Item", 1, 0);
        budget.AddStackSpace(key, room);
        Assert.Equal(fits, budget.CanFit(new YieldEstimate(key, count, stack, unit)));
    }

    [Fact]
    public void InventoryBudgetUnknownYieldsAndReservations()
    {
        var budget = new InventoryBudget();
        var key = new StackKey("Item", 1, 0);
        budget.Reset(1, 10f, 10f);
        // A default YieldEstimate fails when the current weight already equals the carry limit,
        // and fits when the weight is zero.
        Assert.False(budget.CanFit(new YieldEstimate()));
        budget.Reset(1, 10f, 0f);
        Assert.True(budget.CanFit(new YieldEstimate()));
        budget.Reset(1, 100f, 0f);
        budget.AddStackSpace(key, 5);
        // 5 of the 12 fill the stack room and 7 take the single slot, leaving room for 3 in that
        // stack: 3 fit and 4 do not.
        budget.Reserve(new YieldEstimate(key, 12, 10, 1f));
        Assert.True(budget.CanFit(new YieldEstimate(key, 3, 10, 1f)));
        Assert.False(budget.CanFit(new YieldEstimate(key, 4, 10, 1f)));
        // Once a default yield is reserved, nothing more fits, not even one weightless item.
        budget.Reserve(new YieldEstimate());
        Assert.False(budget.CanFit(new YieldEstimate(key, 1, 10, 0f)));
    }

    [Fact]
    public void PickupPolicyRangeAndPrecedence()
    {
        // Non-finite range falls back to 8, and finite values are clamped to 2 through 10.
        Assert.Equal(new[] { 8f, 8f, 10f, 2f, 5f }, new[] { float.NaN, float.NegativeInfinity, 12f, 1f, 5f }.Select(PickupPolicy.Range));
        // Unavailability is checked before the world. The rest follows the harvest order, with the
        // manage flag checked after the wait for the server.
        Assert.Equal(PickupStatus.Unavailable, PickupPolicy.Evaluate(false, false, true, true, true, true, true, true));
        Assert.Equal(PickupStatus.NoWorld, PickupPolicy.Evaluate(true, false, true, true, true, true, true, true));
        // available, inWorld, dedicated, authority, connected, initialSync, receivedAll, manage
        Assert.Equal(PickupStatus.DedicatedServer, PickupPolicy.Evaluate(true, true, true, false, false, false, false, true));
        Assert.Equal(PickupStatus.WaitingForServer, PickupPolicy.Evaluate(true, true, false, false, false, true, true, true));
        Assert.Equal(PickupStatus.WaitingForServer, PickupPolicy.Evaluate(true, true, false, false, true, true, false, true));
        Assert.Equal(PickupStatus.ManagementOff, PickupPolicy.Evaluate(true, true, false, false, true, true, true, false));
        // As with harvesting, authority reaches Ready without connection or sync.
        Assert.Equal(PickupStatus.Ready, PickupPolicy.Evaluate(true, true, false, true, false, false, false, true));
    }

    [Fact]
    public void PrefabNamesParseAndCanonicalize()
    {
        // Commas, semicolons and line breaks all separate entries. Entries are trimmed and empty
        // ones dropped, while case and inner spaces are kept.
        Assert.Equal(new HashSet<string> { "a", "B", "c d" }, PrefabNames.ParseExclusions("a, B;;c d\r\n , \n"));
        // One trailing "(Clone)" is stripped per call, and a name missing the closing parenthesis
        // passes through unchanged.
        Assert.Equal(new[] { "Rock", "Rock(Clone)", "Rock (Clone" }, new[] { "Rock(Clone)", "Rock(Clone)(Clone)", "Rock (Clone" }.Select(PrefabNames.Canonical));
    }

    [Fact]
    public void LegacySeedsOnlyFillMissingKeys()
    {
        var seeds = ConfigMigration.GetSeeds("Top = 1\n[Server]\nExcludedPrefabs = Old\nExcludedPrefabs = Rock\n"
            + "SkipWhenInventoryFull = false\n[Local]\nExcludedPrefabs =\n");
        // Only two seeds come out. The Server ExcludedPrefabs key reappears as BlacklistedPrefabs
        // with its later value, and SkipWhenInventoryFull moves from Server to Local. Neither the
        // line outside any section nor the empty Local entry yields a seed.
        Assert.Equal(new[] { ("Server", "BlacklistedPrefabs", "Rock"), ("Local", "SkipWhenInventoryFull", "false") },
            seeds.Select(seed => (seed.Section, seed.Key, seed.SerializedValue)));
    }

    /// <summary>
    /// The pairs remove index 0, the last index and the middle one in different orders.
    /// </summary>
    [Theory]
    [InlineData(0, 2)]
    [InlineData(2, 0)]
    [InlineData(1, 2)]
    public void DiscoverySwapRemoveKeepsTheRestReachable(int first, int second)
    {
        Start();
        var discovery = new Discovery();
        var spots = Enumerable.Range(0, 3).Select(_ => Object.Instantiate(ZNetScene.instance.GetPrefab("MushroomSpot")).GetComponent<Pickable>()).ToList();
        spots.ForEach(discovery.Add);
        discovery.Remove(spots[first].GetInstanceID());
        discovery.Remove(spots[second].GetInstanceID());
        discovery.Gather(new Vector3(0f, 0f, 0f), 5f, 0f, 0);
        // The three indices sum to 3, so subtracting both removed ones gives the survivor;
        // removing 0 and 2 leaves 1.
        var left = spots[3 - first - second];
        // Gather at the origin must find exactly that survivor, so a removal that lost track of a
        // remaining spot fails here.
        Assert.Equal(1, discovery.LoadedCount);
        Assert.Same(left, Assert.Single(discovery.Candidates).Component);
    }
}
