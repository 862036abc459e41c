/*
 * BepInEx entry point that ties the harvesting pieces together for one game process. Awake creates
 * Settings, the scanner and the Harmony patches. If the pickup hook fails, only that feature is
 * switched off. Each frame, Update ticks settings, seeds the discovery catalog when it is due,
 * announces status changes, handles the toggle key and runs throttled scans. The patches in Hooks
 * call back into ResetSession, ContentLoaded and ResourceLoaded, and ResourceLifetime calls
 * ResourceUnloaded, all sharing the discovery registry and timers held here. An error pauses
 * Update for ten seconds, and log output is rate-limited per key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Cysara.EasyAutoHarvest.Core;
using UnityEngine;

namespace Cysara.EasyAutoHarvest
{
    [BepInPlugin(Guid, ModName, ModVersion)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.cysara.easyautoharvest";
        public const string ModName = "Easy Auto Harvest";
        public const string ModVersion = "1.1.0";
        /// <summary>
        /// Plugin id looked up in the BepInEx chainloader to detect another pickup-radius
        /// controller.
        /// </summary>
        private const string PickupCompanionGuid = "ExampleModder.SuperConfigurablePickupRadius";
        private bool companionWarningIssued;
        /// <summary>
        /// Static so Harmony patches can reach the live plugin. It is cleared in OnDestroy only if
        /// it still points at this instance.
        /// </summary>
        internal static Plugin Instance { get; private set; }
        internal Settings Settings { get; private set; }
        internal bool PickupHookReady { get; private set; }

        private readonly Discovery discovery = new Discovery();
        private readonly Dictionary<string, float> logTimes = new Dictionary<string, float>(StringComparer.Ordinal);
        private HarvestScanner scanner;
        private Harmony harmony;
        /// <summary>
        /// All three are realtimeSinceStartup seconds. catalogAt is -1 when no catalog seeding is
        /// scheduled, and Update runs nothing past its first checks while now is before faultUntil.
        /// </summary>
        private float nextScan, catalogAt = -1f, faultUntil;
        /// <summary>
        /// Null means no status has been announced yet, so the first computed status is always
        /// logged.
        /// </summary>
        private PolicyStatus? lastStatus;
        private bool clientApiChecked;

        private void Awake()
        {
            // Set before anything else so hooks that fire during patching already find the
            // instance.
            Instance = this;
            try
            {
                Settings = new Settings(this, Config);
                scanner = new HarvestScanner(this, discovery);
                harmony = new Harmony(Guid);
                foreach (var type in Hooks.Types)
                    harmony.CreateClassProcessor(type).Patch();
                // Nested try so a pickup hook failure only clears PickupHookReady; harvesting
                // setup continues.
                try { PickupRangeHooks.Install(harmony); PickupHookReady = true; }
                catch (Exception error) { DisablePickupManagement(error); }
                RegisterCommands();
                LogInfo(ModName + " " + ModVersion + " loaded; waiting for a world.");
            }
            catch (Exception error)
            {
                Logger.LogError("Initialization failed; automatic harvesting disabled. " + error);
                // Disabling the behaviour stops Update, and unpatching removes any hooks already
                // applied before the failure.
                enabled = false;
                Settings?.Dispose();
                harmony?.UnpatchSelf();
            }
        }

        private void Update()
        {
            try
            {
                // Ticks settings even during a fault pause, so config sync keeps progressing.
                Settings.Tick();
                if (!companionWarningIssued && PickupCompanionConflict())
                {
                    companionWarningIssued = true;
                    Logger.LogWarning("Pickup range management is on while SuperConfigurablePickupRadius is loaded. Use one range controller: turn ManagePickupRange off, or disable/remove the other mod and restart.");
                }
                float now = Time.realtimeSinceStartup;
                if (now < faultUntil)
                    return;
                if (catalogAt >= 0f && now >= catalogAt)
                {
                    // Cleared before seeding, so an exception in SeedCatalog does not retry every
                    // frame; it is not rescheduled.
                    catalogAt = -1f;
                    discovery.SeedCatalog();
                    LogInfo("Discovered " + discovery.PrefabCount + " supported prefab identifiers. Use eah catalog or eah export for policy status.");
                }

                if (!ZNet.instance)
                    return;
                var status = Status();
                // Status is logged once per change. The on-screen message appears only on a client
                // with a local player.
                if (lastStatus != status)
                {
                    lastStatus = status;
                    string text = StatusText(status);
                    LogInfo(text);
                    if (!ZNet.instance.IsDedicated() && Player.m_localPlayer)
                        Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, text);
                }
                if (ZNet.instance.IsDedicated())
                    return;
                var player = Player.m_localPlayer;
                if (player == null)
                    return;
                if (!clientApiChecked)
                {
                    // Checked once, after a local player exists. If Validate throws, the flag
                    // stays false and the check is retried after the fault pause.
                    GameAccess.Validate();
                    clientApiChecked = true;
                }

                // An unbound key (KeyCode.None) is ignored, and the toggle is also ignored while
                // GameAccess says the player cannot interact.
                if (Settings.Toggle.Value.MainKey != KeyCode.None && GameAccess.CanInteract(player) && Settings.Toggle.Value.IsDown())
                    SetLocal(!Settings.LocalEnabled.Value);

                if (now < nextScan)
                    return;
                // The next scan time is advanced before the status check, so scans stay spaced by
                // the configured interval even while the plugin is not Ready.
                nextScan = now + HarvestPolicy.Interval(Settings.ScanInterval.Value);
                // Status is recomputed because the toggle above may have just changed
                // LocalEnabled.
                if (Status() == PolicyStatus.Ready)
                    scanner.Scan(player, now);
            }
            catch (Exception error)
            {
                // Pushing both timers ten seconds ahead pauses all later Update work, while
                // ReportError logs this key at most every 30 seconds.
                faultUntil = nextScan = Time.realtimeSinceStartup + 10f;
                ReportError("scan", "Automatic harvesting encountered an error; inspect compatibility and retry after 10 seconds.", error);
            }
        }

        /// <summary>
        /// companionWarningIssued and clientApiChecked are not reset here, so the warning and API
        /// validation happen once per process.
        /// </summary>
        internal void ResetSession()
        {
            discovery.Clear();
            scanner?.Clear();
            logTimes.Clear();
            nextScan = faultUntil = 0f;
            catalogAt = -1f;
            lastStatus = null;
        }

        /// <summary>
        /// Only records a time one second ahead; Update seeds the catalog once that time is
        /// reached.
        /// </summary>
        internal void ContentLoaded() => catalogAt = Time.realtimeSinceStartup + 1f;
        internal void ResourceUnloaded(int id) => discovery.Remove(id);

        internal void ResourceLoaded(MonoBehaviour component)
        {
            // No world or a dedicated server means no local scanning, so resources are not tracked
            // there.
            if (!enabled || !ZNet.instance || ZNet.instance.IsDedicated())
                return;
            // A failing resource is logged and skipped; discovery of the others continues.
            try { discovery.Add(component); }
            catch (Exception error) { ReportError("discovery", "Could not register a supported resource; manual interaction remains available.", error); }
        }

        private PolicyStatus Status()
        {
            var znet = ZNet.instance;
            // HarvestPolicy decides from world, connection, sync and enable flags. A client that
            // is not the source of truth must finish initial sync and receive all settings first.
            return HarvestPolicy.Evaluate(
                znet && ZNetScene.instance, znet && znet.IsDedicated(), znet && znet.IsServer(),
                ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected,
                Settings.Sync.InitialSyncDone && !Settings.Sync.IsSourceOfTruth,
                Settings.AllReceived,
                Settings.Enabled.Value, Settings.LocalEnabled.Value);
        }

        private static string StatusText(PolicyStatus status)
        {
            switch (status)
            {
                case PolicyStatus.Ready: return "Easy Auto Harvest: ready.";
                case PolicyStatus.WaitingForServer: return "Easy Auto Harvest: inactive until the server supplies policy. If the server lacks this mod or sync fails, manual harvesting remains available.";
                case PolicyStatus.DisabledByPolicy: return "Easy Auto Harvest: disabled by policy.";
                case PolicyStatus.PausedLocally: return "Easy Auto Harvest: paused locally.";
                case PolicyStatus.DedicatedServer: return "Easy Auto Harvest: server policy active; no player scanning.";
                // Covers every status not listed above, including the no-world case.
                default: return "Easy Auto Harvest: no world loaded.";
            }
        }

        internal void DisablePickupManagement(Exception error)
        {
            // Only the flag is cleared; the patch stays installed, and its prefix returns early
            // because GetStatus checks PickupHookReady.
            PickupHookReady = false;
            ReportError("pickup-hook", "Pickup range management unavailable; ordinary pickup and automatic harvesting remain available.", error);
        }

        private bool PickupCompanionConflict()
        {
            var znet = ZNet.instance;
            // Reports a conflict only when pickup management would really act: on a server, or on
            // a connected client whose synced policy has fully arrived.
            return enabled && PickupHookReady && znet && ZNetScene.instance && Settings.ManagePickupRange.Value
                   && (znet.IsServer() || (ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected
                       && Settings.Sync.InitialSyncDone && !Settings.Sync.IsSourceOfTruth && Settings.AllReceived))
                   && Chainloader.PluginInfos.ContainsKey(PickupCompanionGuid);
        }

        private void SetLocal(bool value)
        {
            // The assignment goes through the ConfigEntry setter prefix in Hooks, where
            // Settings.CanWrite decides whether it is kept.
            Settings.LocalEnabled.Value = value;
            string text = "Easy Auto Harvest: local automation " + (value ? "enabled." : "paused.");
            LogInfo(text);
            if (Player.m_localPlayer)
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, text);
        }

        private void RegisterCommands()
        {
            new Terminal.ConsoleCommand("eah", "Easy Auto Harvest: status | pause | resume | toggle | catalog | export | reload",
                args =>
                {
                    try
                    {
                        // With no subcommand the command shows status; names are matched
                        // case-insensitively.
                        string command = args.Length > 1 ? args[1].ToLowerInvariant() : "status";
                        switch (command)
                        {
                            case "status":
                                args.Context.AddString(StatusText(Status()));
                                args.Context.AddString("Pickup range: ManagePickupRange=" + Settings.ManagePickupRange.Value + "; configured radius=" + PickupPolicy.Range(Settings.PickupRange.Value) + " m; " + PickupPolicy.StatusText(PickupRangeHooks.GetStatus(this, Player.m_localPlayer)) + ".");
                                if (PickupCompanionConflict())
                                    args.Context.AddString("SuperConfigurablePickupRadius is also loaded; use one active pickup range controller.");
                                args.Context.AddString("Known prefabs: " + discovery.PrefabCount + "; loaded resources: " + discovery.LoadedCount + "; interaction attempts: " + scanner.Attempts);
                                args.Context.AddString("Policy locked for this player: " + Settings.Sync.IsLocked + "; administrator: " + Settings.Sync.IsAdmin);
                                break;
                            case "pause": SetLocal(false); break;
                            case "resume": SetLocal(true); break;
                            case "toggle": SetLocal(!Settings.LocalEnabled.Value); break;
                            case "reload": Settings.Reload(true); break;
                            case "catalog":
                                // Seeded here as well, so the listing is complete even before the
                                // scheduled seeding in Update.
                                discovery.SeedCatalog();
                                args.Context.AddString("prefab\tcomponent\tpolicy");
                                foreach (var row in discovery.CatalogRows(Settings.Blacklist, Settings.Exclusions))
                                    args.Context.AddString(row);
                                break;
                            case "export":
                                discovery.SeedCatalog();
                                // Written under the BepInEx config folder in an EasyAutoHarvest
                                // subfolder.
                                string path = Path.Combine(Paths.ConfigPath, "EasyAutoHarvest", "discovery.catalog.tsv");
                                discovery.Export(path, Settings.Blacklist, Settings.Exclusions);
                                args.Context.AddString("Exported catalog: " + path);
                                break;
                            default: args.Context.AddString("Usage: eah status | pause | resume | toggle | catalog | export | reload"); break;
                        }
                    }
                    catch (Exception error)
                    {
                        // The console gets a short notice, and the full exception goes to the
                        // rate-limited log.
                        args.Context.AddString("Easy Auto Harvest command failed; see BepInEx log.");
                        ReportError("command", "Diagnostic command failed.", error);
                    }
                }, onlyServer: false);
        }

        internal void LogInfo(string text) => Logger.LogInfo(text);
        internal void DebugReason(string key, string text)
        {
            // Keys are prefixed with "debug:", so debug messages never share a throttle window
            // with ReportError keys of the same name.
            if (Settings.Debug.Value && AllowLog("debug:" + key, 10f))
                Logger.LogInfo(text);
        }

        internal void ReportError(string key, string text, Exception error)
        {
            if (!AllowLog(key, 30f))
                return;
            // GetBaseException logs the innermost exception rather than any wrapper.
            Logger.LogWarning(text + " " + error.GetBaseException());
        }

        private bool AllowLog(string key, float interval)
        {
            // Allows one message per key per interval. For example, a key logged at 100 s with
            // interval 30 is suppressed until 130 s; at exactly 130 s it logs again and the window
            // moves to 160 s.
            float now = Time.realtimeSinceStartup;
            if (logTimes.TryGetValue(key, out float until) && now < until)
                return false;
            logTimes[key] = now + interval;
            return true;
        }

        private void OnDestroy()
        {
            // Settings are disposed and patches removed before clearing session state, so no hook
            // fires into a half-reset plugin.
            Settings?.Dispose();
            harmony?.UnpatchSelf();
            ResetSession();
            if (Instance == this)
                Instance = null;
        }
    }
}
