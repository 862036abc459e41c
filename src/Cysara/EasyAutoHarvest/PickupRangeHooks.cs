/*
 * Temporarily replaces the local player's auto-pickup radius for the length of each
 * Player.AutoPickup call. TargetMethod checks the method and field shapes. Install patches this
 * class and removes partial patches if that fails. The prefix consults GetStatus, saves the old
 * radius in State and writes the configured one. The finalizer then puts the saved value back.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using Cysara.EasyAutoHarvest.Core;
using UnityEngine;

namespace Cysara.EasyAutoHarvest
{
    [HarmonyPatch]
    internal static class PickupRangeHooks
    {
        /// <summary>
        /// Throws instead of returning null, so Install and then Plugin.Awake see the failure and
        /// switch pickup management off.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            var method = AccessTools.DeclaredMethod(typeof(Player), nameof(Player.AutoPickup),
                new[] { typeof(float) });
            var field = AccessTools.DeclaredField(typeof(Player), nameof(Player.m_autoPickupRange));
            if (method == null || method.IsStatic || method.ReturnType != typeof(void)
                || field == null || field.IsStatic || !field.IsPublic || field.FieldType != typeof(float))
            {
                throw new MissingMemberException(
                    "Expected Player.AutoPickup(float) and public float m_autoPickupRange.");
            }
            return method;
        }

        internal static void Install(Harmony harmony)
        {
            // Resolved before patching, so a mismatched game version throws before any patch is
            // applied.
            var target = TargetMethod();
            try { harmony.CreateClassProcessor(typeof(PickupRangeHooks)).Patch(); }
            catch { harmony.Unpatch(target, HarmonyPatchType.All, Plugin.Guid); throw; }
        }

        /// <summary>
        /// Policy conditions are checked first. After that, only the local player whose ZNetView is
        /// valid and owned counts as Ready; any other player gives NoLocalPlayer, and an invalid or
        /// remote-owned view gives NotOwner.
        /// </summary>
        internal static PickupStatus GetStatus(Plugin plugin, Player player)
        {
            var znet = ZNet.instance;
            var settings = plugin.Settings;
            var status = PickupPolicy.Evaluate(
                plugin.enabled && plugin.PickupHookReady,
                znet && ZNetScene.instance,
                znet && znet.IsDedicated(),
                znet && znet.IsServer(),
                ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected,
                settings.Sync.InitialSyncDone && !settings.Sync.IsSourceOfTruth,
                settings.AllReceived,
                settings.ManagePickupRange.Value);
            if (status != PickupStatus.Ready)
                return status;
            if (!player || player != Player.m_localPlayer)
                return PickupStatus.NoLocalPlayer;
            var view = player.GetComponent<ZNetView>();
            return view && view.IsValid() && view.IsOwner() ? PickupStatus.Ready : PickupStatus.NotOwner;
        }

        /// <summary>
        /// Carried from Prefix to Finalizer through Harmony's __state. Previous is meaningful only
        /// when Applied is true.
        /// </summary>
        internal struct State { public bool Applied; public float Previous; }

        [HarmonyPrefix]
        internal static void Prefix(Player __instance, out State __state)
        {
            // The default leaves Applied false, so every early return below leaves the finalizer
            // with nothing to restore.
            __state = default;
            var plugin = Plugin.Instance;
            if (plugin == null)
                return;
            try
            {
                if (GetStatus(plugin, __instance) != PickupStatus.Ready)
                    return;
                float desired = PickupPolicy.Range(plugin.Settings.PickupRange.Value);
                // The current radius is saved before being overwritten, so the finalizer can put
                // back exactly what another component had set.
                __state.Previous = __instance.m_autoPickupRange;
                __state.Applied = true;
                __instance.m_autoPickupRange = desired;
            }
            catch (Exception error) { plugin.DisablePickupManagement(error); }
        }

        [HarmonyFinalizer]
        internal static void Finalizer(Player __instance, State __state)
        {
            if (__state.Applied)
                __instance.m_autoPickupRange = __state.Previous;
        }
    }
}
