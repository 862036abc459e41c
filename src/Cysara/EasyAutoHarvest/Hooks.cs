/*
 * Harmony patches that route game and BepInEx events into the running Plugin. Pickable and
 * PickableItem wake-ups feed resource discovery. World start and shutdown clear per-world state,
 * and scene load schedules catalog seeding. The three config hooks let Settings veto value writes,
 * replace serialized text and record saves. Each hook reaches the plugin through Plugin.Instance
 * and does nothing when it is null, so the game's own code still runs with no plugin loaded.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Cysara.EasyAutoHarvest.Core;
using UnityEngine;

namespace Cysara.EasyAutoHarvest
{
    internal static class Hooks
    {
        /// <summary>
        /// Plugin.Awake patches these classes one at a time in this order. PickupRangeHooks is not
        /// listed; it is installed separately so that its failure does not abort startup.
        /// </summary>
        public static readonly Type[] Types =
        {
            typeof(PickableAwake), typeof(ItemAwake), typeof(WorldStart),
            typeof(WorldStop), typeof(ContentReady), typeof(AutomaticHarvestAnimation),
            typeof(ProtectSettings), typeof(PreserveLocalSettings), typeof(ConfigSaved)
        };

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DoInteractAnimation), new[] { typeof(GameObject) })]
        internal static class AutomaticHarvestAnimation
        {
            // Returning false skips the game's DoInteractAnimation when AutomaticHarvestScope
            // matches this humanoid and target. Priority.First makes that decision before other
            // prefixes on the method.
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static bool Prefix(Humanoid __instance, GameObject __0)
                => !AutomaticHarvestScope.Matches(__instance, __0);
        }

        [HarmonyPatch(typeof(Pickable), nameof(Pickable.Awake))]
        internal static class PickableAwake
        {
            /// <summary>
            /// Priority.Last runs this after other postfixes, so the component has finished its own
            /// Awake before discovery reads it.
            /// </summary>
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void Postfix(Pickable __instance) => Plugin.Instance?.ResourceLoaded(__instance);
        }

        [HarmonyPatch(typeof(PickableItem), nameof(PickableItem.Awake))]
        internal static class ItemAwake
        {
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void Postfix(PickableItem __instance) => Plugin.Instance?.ResourceLoaded(__instance);
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
        internal static class WorldStart
        {
            /// <summary>
            /// Runs before ZNet sets up, so discovery, scanner and timers from an earlier world are
            /// cleared before the new world's resources wake.
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix() => Plugin.Instance?.ResetSession();
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        internal static class WorldStop
        {
            /// <summary>
            /// Clears the same state on shutdown, so nothing from the closing world stays
            /// referenced.
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix() => Plugin.Instance?.ResetSession();
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
        internal static class ContentReady
        {
            /// <summary>
            /// Only schedules seeding (about one second later, via Plugin.ContentLoaded); Update
            /// does the actual work.
            /// </summary>
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void Postfix() => Plugin.Instance?.ContentLoaded();
        }

        [HarmonyPatch]
        internal static class ProtectSettings
        {
            /// <summary>
            /// Harmony patches the setter once per closed generic type. The prefix therefore runs
            /// for every bool, string and float entry of every plugin, not just this one, and
            /// Settings.CanWrite must let unrelated entries through.
            /// </summary>
            private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.PropertySetter(typeof(ConfigEntry<bool>), nameof(ConfigEntry<bool>.Value));
                yield return AccessTools.PropertySetter(typeof(ConfigEntry<string>), nameof(ConfigEntry<string>.Value));
                yield return AccessTools.PropertySetter(typeof(ConfigEntry<float>), nameof(ConfigEntry<float>.Value));
            }
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static bool Prefix(ConfigEntryBase __instance) => Plugin.Instance?.Settings?.CanWrite(__instance) ?? true;
        }

        [HarmonyPatch(typeof(ConfigEntryBase), nameof(ConfigEntryBase.GetSerializedValue))]
        internal static class PreserveLocalSettings
        {
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static bool Prefix(ConfigEntryBase __instance, ref string __result)
            {
                // When TryLocalSerialization supplies text, that text becomes the result and the
                // original method is skipped. Otherwise returning true lets BepInEx serialize the
                // entry as usual.
                string local = null;
                if (Plugin.Instance == null || !(Plugin.Instance.Settings?.TryLocalSerialization(__instance, out local) ?? false))
                    return true;
                __result = local;
                return false;
            }
        }

        [HarmonyPatch(typeof(ConfigFile), nameof(ConfigFile.Save))]
        internal static class ConfigSaved
        {
            [HarmonyPostfix]
            private static void Postfix(ConfigFile __instance)
            {
                // The Unity bool check treats a destroyed plugin as absent. ReferenceEquals limits
                // the callback to this plugin's own config file, not any other file that is saved.
                if (Plugin.Instance && ReferenceEquals(__instance, Plugin.Instance.Config))
                    Plugin.Instance.Settings?.RememberSave();
            }
        }
    }
}
