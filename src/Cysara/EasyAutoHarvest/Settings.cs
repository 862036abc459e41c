/*
 * Binds every configuration entry and registers the Server section ones with ServerSync so that
 * they follow the server. It also keeps the parsed blacklist and exclusion sets current. The
 * constructor reads the file before binding, applies migration seeds and removes the old Server
 * keys, then saves once and records a fingerprint of the file. Watcher events only timestamp a
 * change; Tick performs the reload after half a second without new events, unless a server update
 * is being applied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using BepInEx.Configuration;
using ServerSync;
using Cysara.EasyAutoHarvest.Core;

namespace Cysara.EasyAutoHarvest
{
    internal sealed class Settings : IDisposable
    {
        /// <summary>
        /// Clamp delegates to PickupPolicy.Range, so nonfinite values become the 8 m default
        /// instead of one of the bounds.
        /// </summary>
        private sealed class PickupRangeValueRange : AcceptableValueRange<float>
        {
            public PickupRangeValueRange() : base(PickupPolicy.MinimumRange, PickupPolicy.MaximumRange) {}
            public override object Clamp(object value) { return PickupPolicy.Range((float)value); }
        }
        public readonly ConfigSync Sync;
        public readonly ConfigEntry<bool> Lock, Enabled;
        public readonly ConfigEntry<bool> ManagePickupRange;
        public readonly ConfigEntry<float> ScanInterval, PickupRange;
        public readonly ConfigEntry<bool> LocalEnabled, Debug;
        public readonly ConfigEntry<bool> RespectAutoPickup, SkipFull;
        public readonly ConfigEntry<string> Blacklisted, Excluded;
        public readonly ConfigEntry<KeyboardShortcut> Toggle;
        public HashSet<string> Exclusions { get; private set; } = new HashSet<string>(StringComparer.Ordinal);
        public HashSet<string> Blacklist { get; private set; } = new HashSet<string>(StringComparer.Ordinal);
        private readonly ConfigFile config;
        private readonly Plugin plugin;
        /// <summary>
        /// Maps each ServerSync-registered entry to its sync wrapper. CanWrite,
        /// TryLocalSerialization and AllReceived use it to tell shared entries from local ones.
        /// </summary>
        private readonly Dictionary<ConfigEntryBase, OwnConfigEntryBase> shared = new Dictionary<ConfigEntryBase, OwnConfigEntryBase>();
        private readonly FileSystemWatcher watcher;
        /// <summary>
        /// Holds the tick count of the latest file event, or 0 when none is pending. It is accessed
        /// with Interlocked because watcher events arrive on another thread.
        /// </summary>
        private long changedAt;
        /// <summary>
        /// SHA-256 of the file as it was last saved or loaded, used to skip reloads of unchanged
        /// content.
        /// </summary>
        private string lastContent = "";

        public Settings(Plugin plugin, ConfigFile config)
        {
            this.plugin = plugin;
            this.config = config;
            // The file is read before binding so that migration sees the old Server keys, which
            // are removed further down.
            var seeds = ConfigMigration.GetSeeds(File.Exists(config.ConfigFilePath) ? File.ReadAllText(config.ConfigFilePath) : "");
            // Saving is suspended during binding so the file is written only once, at the end.
            config.SaveOnConfigSet = false;
            Sync = new ConfigSync(Plugin.Guid) { DisplayName = Plugin.ModName, CurrentVersion = Plugin.ModVersion, MinimumRequiredVersion = "1.1.0", ModRequired = false };
            Lock = config.Bind("Server", "LockConfiguration", true, "Lock shared settings to server administrators. Unlocking permits edits to shared policy, not personal policy.");
            // The lock entry is registered as ServerSync's locking entry rather than as an
            // ordinary synced value.
            shared.Add(Lock, Sync.AddLockingConfigEntry(Lock));
            Enabled = Bind("Enabled", true, "Allow automatic harvesting. Local pause cannot override this setting.");
            Blacklisted = Bind("BlacklistedPrefabs", "", "Never automatically harvest these exact, case-sensitive prefab identifiers. Overrides local preferences. Separate names with commas, semicolons, or newlines. Unknown names are retained; manual harvesting remains available.");
            ScanInterval = Bind("ScanIntervalSeconds", 0.25f, "Seconds between scans (0.1 to 2).", new AcceptableValueRange<float>(.1f, 2));
            ManagePickupRange = Bind("ManagePickupRange", false, "Manage automatic dropped-item pickup range. Off means this mod makes no range writes, leaving the game or another mod in control. Independent of harvesting enable/pause.");
            PickupRange = Bind("PickupRange", PickupPolicy.DefaultRange, "Automatic dropped-item pickup radius in meters (2 to 10), used only when ManagePickupRange is on. Does not extend harvesting or manual interaction reach. Uses normal pickup rules, including the game's pickup toggle. Nonfinite values use 8.", new PickupRangeValueRange());
            Excluded = config.Bind("Local", "ExcludedPrefabs", "", "Additional exact, case-sensitive prefab identifiers to skip for this player only. Does not override the server blacklist. Separate names with commas, semicolons, or newlines. Unknown names are retained.");
            RespectAutoPickup = config.Bind("Local", "RespectAutoPickupToggle", true, "Pause your own harvesting while your normal auto-pickup toggle is off.");
            SkipFull = config.Bind("Local", "SkipWhenInventoryFull", true, "Estimate known yields including stacking and weight for this player. Unknown yields are skipped while clearly full or overweight.");
            LocalEnabled = config.Bind("Local", "AutoHarvestEnabled", true, "Pause only your own automatic harvesting.");
            Toggle = config.Bind("Local", "ToggleShortcut", KeyboardShortcut.Empty, "Optional local pause shortcut. Unassigned by default.");
            Debug = config.Bind("Local", "DebugLogging", false, "Rate-limited rejection reasons and diagnostics.");
            // Seeds only target keys bound just above. Migration has already skipped any key that
            // existed in the file.
            foreach (var seed in seeds) config[new ConfigDefinition(seed.Section, seed.Key)].SetSerializedValue(seed.SerializedValue);
            foreach (string key in new[] {"ExcludedPrefabs", "RespectAutoPickupToggle", "SkipWhenInventoryFull"})
                config.Remove(config.Bind("Server", key, "", null as ConfigDescription).Definition);
            if (seeds.Count != 0) plugin.LogInfo("Migrated legacy harvest preferences. Existing new keys were preserved; old exclusions seed both the server blacklist and local exclusions.");
            Blacklist = PrefabNames.ParseExclusions(Blacklisted.Value);
            // The parsed set is replaced rather than modified, so a reader still holding the old
            // set sees a consistent snapshot.
            Blacklisted.SettingChanged += delegate { Blacklist = PrefabNames.ParseExclusions(Blacklisted.Value); };
            Exclusions = PrefabNames.ParseExclusions(Excluded.Value);
            Excluded.SettingChanged += delegate { Exclusions = PrefabNames.ParseExclusions(Excluded.Value); };
            config.SaveOnConfigSet = true;
            config.Save();
            // Records the fingerprint of the file just saved, so the watcher event caused by this
            // save does not trigger a reload.
            RememberSave();
            watcher = new FileSystemWatcher(Path.GetDirectoryName(config.ConfigFilePath), Path.GetFileName(config.ConfigFilePath)) { NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite };
            // Created and Renamed catch the file being replaced rather than rewritten in place.
            // Error queues a reload in case events were lost.
            watcher.Changed += Changed; watcher.Created += Changed; watcher.Renamed += (_,__) => QueueReload(); watcher.Error += (_,__) => QueueReload(); watcher.EnableRaisingEvents = true;
        }

        private ConfigEntry<T> Bind<T>(string key, T value, string description, AcceptableValueBase range = null)
        {
            var entry = config.Bind("Server", key, value, new ConfigDescription(description, range));
            shared.Add(entry, Sync.AddConfigEntry(entry));
            return entry;
        }

        /// <summary>
        /// Loops over every shared entry and returns true only when each one has a LocalBaseValue
        /// set.
        /// </summary>
        public bool AllReceived { get { foreach (var entry in shared.Values) if (entry.LocalBaseValue == null) return false; return true; } }
        public bool IsRemote { get { return ZNet.instance && !ZNet.instance.IsServer(); } }
        public bool CanWrite(ConfigEntryBase entry)
        {
            // Entries not registered with ServerSync are personal settings and are always
            // writable.
            if (!shared.ContainsKey(entry)) return true;
            return HarvestPolicy.CanEdit(IsRemote, ConfigSync.ProcessingServerUpdate, Sync.InitialSyncDone && AllReceived, Sync.IsAdmin, Sync.IsLocked, entry == Lock);
        }
        public bool TryLocalSerialization(ConfigEntryBase entry, out string serialized)
        {
            serialized = "";
            OwnConfigEntryBase value;
            // Returns false on the source of truth, for local-only entries and while no local
            // value is stored. In each of these cases serialized stays empty.
            if (Sync.IsSourceOfTruth || !shared.TryGetValue(entry, out value) || value.LocalBaseValue == null) return false;
            // Converts the stored local value using the entry's own type, so the text matches the
            // config file format.
            serialized = TomlTypeConverter.ConvertToString(value.LocalBaseValue, entry.SettingType);
            return true;
        }
        private void Changed(object sender, FileSystemEventArgs args) { QueueReload(); }
        private void QueueReload() { Interlocked.Exchange(ref changedAt, DateTime.UtcNow.Ticks); }
        public void Tick()
        {
            long started = Interlocked.Read(ref changedAt);
            // Waits until half a second has passed since the latest event. An event at t followed
            // by a Tick at t+0.3 s returns early, and a burst of writes keeps pushing that time
            // forward.
            if (started == 0 || DateTime.UtcNow.Ticks - started < TimeSpan.FromSeconds(.5).Ticks || ConfigSync.ProcessingServerUpdate) return;
            // Clears the pending time only if no newer event arrived after it was read. Otherwise
            // a later Tick handles the newer event.
            if (Interlocked.CompareExchange(ref changedAt, 0, started) != started) return;
            Reload(false);
        }
        public void Reload(bool force)
        {
            try
            {
                if (!File.Exists(config.ConfigFilePath)) return;
                string content = Fingerprint();
                // Passing force skips the unchanged-content check.
                if (!force && content == lastContent) return;
                bool save = config.SaveOnConfigSet;
                // Saving is turned off during the reload so that loaded values are not written
                // back, which would trigger the watcher again.
                config.SaveOnConfigSet = false;
                try { config.Reload(); }
                finally { config.SaveOnConfigSet = save; }
                // The fingerprint is taken before the reload, so a write that lands in between is
                // seen as new content next time.
                lastContent = content;
                plugin.LogInfo("Configuration reloaded. Remote shared policy remains controlled by ServerSync.");
            }
            catch (Exception error) { plugin.ReportError("reload", "Could not reload configuration; check the file and use eah reload to retry.", error); }
        }
        /// <summary>
        /// If the file cannot be read, a reload is queued so that Tick tries again.
        /// </summary>
        public void RememberSave() { try { lastContent = Fingerprint(); } catch (IOException) { QueueReload(); } }
        private string Fingerprint()
        {
            using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(File.ReadAllBytes(config.ConfigFilePath)));
        }
        public void Dispose() { watcher.Dispose(); }
    }
}
