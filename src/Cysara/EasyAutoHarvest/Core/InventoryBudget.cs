/*
 * Estimates whether a series of harvest yields will fit the player's inventory before harvesting.
 * Reset records the empty slots and the remaining carry weight, and AddStackSpace adds the room
 * left in existing partial stacks for each exact key. CanFit then tests one estimate, and Reserve
 * deducts it so that later estimates in the same pass see the reduced capacity.
 */
using System;
using System.Collections.Generic;
namespace Cysara.EasyAutoHarvest.Core
{
    // Exact immutable item/quality/world-level key.
    internal readonly struct StackKey : IEquatable<StackKey>
    {
        public readonly string Name;
        public readonly int Quality, WorldLevel;
        public StackKey(string name, int quality, int worldLevel) { Name = name; Quality = quality; WorldLevel = worldLevel; }
        public bool Equals(StackKey other) { return Name == other.Name && Quality == other.Quality && WorldLevel == other.WorldLevel; }
        public override bool Equals(object obj) { return obj is StackKey k && Equals(k); }
        /// <summary>
        /// Name must be non-null for the key to be hashed in a dictionary.
        /// </summary>
        public override int GetHashCode() { return ((Name.GetHashCode() * 397) ^ Quality) * 397 ^ WorldLevel; }
    }

    internal readonly struct YieldEstimate
    {
        public readonly StackKey Key;
        public readonly int Count, MaxStack;
        public readonly float UnitWeight;
        /// <summary>
        /// Only the constructor sets Known to true, so default(YieldEstimate) stands for an unknown
        /// yield.
        /// </summary>
        public readonly bool Known;
        public YieldEstimate(StackKey key, int count, int maxStack, float unitWeight) { Key = key; Count = count; MaxStack = maxStack; UnitWeight = unitWeight; Known = true; }
    }

    // Simulates the total drop before exceeding capacity; weight uses the player's carry limit.
    internal sealed class InventoryBudget
    {
        private readonly Dictionary<StackKey, long> space = new Dictionary<StackKey, long>();
        private int emptySlots;
        /// <summary>
        /// This is a double so it can go negative when Reserve marks the budget as exhausted.
        /// </summary>
        private double weightLeft;

        public void Reset(int slots, float carryLimit, float currentWeight)
        {
            space.Clear();
            emptySlots = Math.Max(0, slots);
            weightLeft = (double)carryLimit - currentWeight;
        }
        public void AddStackSpace(StackKey key, int available)
        {
            // Room for the same key accumulates across calls, and a negative availability counts
            // as zero.
            long value; space.TryGetValue(key, out value); space[key] = value + Math.Max(0, available);
        }
        public bool CanFit(YieldEstimate estimate)
        {
            // An unknown yield only needs one free slot and some weight left.
            if (!estimate.Known) return emptySlots > 0 && weightLeft > 0;
            if (estimate.Count < 1 || estimate.MaxStack < 1 || float.IsNaN(estimate.UnitWeight) || estimate.UnitWeight < 0) return false;
            long stackRoom = space.TryGetValue(estimate.Key, out long value) ? value : 0;
            long overflow = Math.Max(0, estimate.Count - stackRoom); // Underflow-safe overflow.
            // Ceiling division. For example, 25 items with 10 room in existing stacks and a stack
            // size of 20 give an overflow of 15 and one new slot.
            long newSlots = (overflow + estimate.MaxStack - 1) / estimate.MaxStack;
            return newSlots <= emptySlots && (double)estimate.UnitWeight * estimate.Count <= weightLeft;
        }
        public void Reserve(YieldEstimate estimate)
        {
            // A failed or unknown reservation zeroes the budget. Any later estimate, known or
            // unknown, is then refused, because weightLeft is -1 and no slots are free.
            if (!CanFit(estimate)) { emptySlots = 0; weightLeft = -1; return; }
            if (!estimate.Known) { emptySlots = 0; weightLeft = -1; return; }
            long stackRoom = space.TryGetValue(estimate.Key, out long value) ? value : 0;
            long overflow = Math.Max(0, estimate.Count - stackRoom);
            long newSlots = (overflow + Math.Max(1, estimate.MaxStack) - 1) / Math.Max(1, estimate.MaxStack);
            emptySlots = (int)Math.Max(0, emptySlots - newSlots);
            // The result is the leftover room in existing stacks plus the unused part of the new
            // stacks. In the example above that is 0 + 20 - 15 = 5 left for this key.
            space[estimate.Key] = Math.Max(0, stackRoom - estimate.Count) + newSlots * estimate.MaxStack - overflow;
            weightLeft -= (double)estimate.UnitWeight * estimate.Count;
        }
    }
}
