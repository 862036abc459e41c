/*
 * Tracks, per thread, the actor and target of the automatic harvest now in progress so that code
 * reached during it can test Matches. Scopes nest as a stack.
 */
using System;
namespace Cysara.EasyAutoHarvest.Core
{
    internal sealed class AutomaticHarvestScope : IDisposable
    {
        /// <summary>
        /// ThreadStatic keeps each thread's chain separate. Dispose must run in reverse creation
        /// order, as using blocks do, or current is restored to the wrong scope.
        /// </summary>
        [ThreadStatic]
        private static AutomaticHarvestScope current;
        private readonly AutomaticHarvestScope previous;
        private readonly object actor;
        private readonly object target;

        public AutomaticHarvestScope(object actor, object target)
        {
            this.actor = actor;
            this.target = target;
            previous = current;
            current = this;
        }

        public static bool Matches(object actor, object target)
        {
            return current != null && current.actor == actor && current.target == target;
        }

        public void Dispose()
        {
            current = previous;
        }
    }
}
