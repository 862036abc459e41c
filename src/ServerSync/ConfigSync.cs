using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;

namespace ServerSync;

[PublicAPI]
internal abstract class CustomSyncedValueBase
{
    public object? LocalBaseValue;
    public object? BoxedValue;
    private readonly ConfigSync configSync;

    protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type, int priority)
    {
        this.configSync = configSync;
    }

    /// <summary>
    /// The source of truth owns the shared value.
    /// </summary>
    protected bool localIsOwner => configSync.IsSourceOfTruth;
}

/// <summary>
/// Shares the registered config entries from the server: a client that joins receives every
/// value, keeps its own in LocalBaseValue while the server's apply, and gets them back on leaving.
/// </summary>
[PublicAPI]
internal class ConfigSync
{
    /// <summary>
    /// True while the server's values are being applied.
    /// </summary>
    public static bool ProcessingServerUpdate;
    private static readonly List<ConfigSync> configSyncs = new();

    public readonly string Name;
    public string? DisplayName;
    public string? CurrentVersion;
    public string? MinimumRequiredVersion;
    public bool ModRequired;
    private readonly List<OwnConfigEntryBase> allConfigs = new();
    private OwnConfigEntryBase? lockedConfig;
    private bool isServerAdmin;

    static ConfigSync()
    {
        var harmony = new Harmony("ServerSync");
        harmony.Patch(AccessTools.DeclaredMethod(typeof(ZNet), nameof(ZNet.OnNewConnection)), postfix: new HarmonyMethod(typeof(ConfigSync), nameof(RegisterPeer)));
        harmony.Patch(AccessTools.DeclaredMethod(typeof(ZNet), nameof(ZNet.Shutdown)), prefix: new HarmonyMethod(typeof(ConfigSync), nameof(ResetOnShutdown)));
        harmony.Patch(AccessTools.DeclaredMethod(typeof(ConfigEntryBase), nameof(ConfigEntryBase.SetSerializedValue)), prefix: new HarmonyMethod(typeof(ConfigSync), nameof(KeepServerValue)));
    }

    public ConfigSync(string name)
    {
        Name = name;
        configSyncs.Add(this);
    }

    public bool IsLocked => lockedConfig != null && (bool)lockedConfig.BaseConfig.BoxedValue;
    public bool IsAdmin => IsSourceOfTruth || isServerAdmin;
    public bool IsSourceOfTruth { get; private set; } = true;
    public bool InitialSyncDone { get; private set; }

    private string RpcName => Name + " ConfigSync";

    public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
    {
        var syncedEntry = new SyncedConfigEntry<T>(configEntry);
        allConfigs.Add(syncedEntry);
        // A change on the server, its file hot-reloaded for one, reaches every client.
        configEntry.SettingChanged += (_, _) =>
        {
            if (IsSourceOfTruth && ZNet.instance != null && ZNet.instance.IsServer())
                foreach (var peer in ZNet.instance.GetPeers())
                    Send(peer, new[] { syncedEntry });
        };
        return syncedEntry;
    }

    public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig)
    {
        var syncedEntry = AddConfigEntry(lockingConfig);
        lockedConfig = syncedEntry;
        return syncedEntry;
    }

    private void Send(ZNetPeer peer, IReadOnlyCollection<OwnConfigEntryBase> configs)
    {
        var package = new ZPackage();
        package.Write(ZNet.instance.m_adminList.Contains(peer.m_playerId));
        package.Write(configs.Count);
        foreach (var config in configs)
        {
            package.Write(config.BaseConfig.Definition.Section);
            package.Write(config.BaseConfig.Definition.Key);
            package.Write(TomlTypeConverter.ConvertToString(config.BaseConfig.BoxedValue, config.BaseConfig.SettingType));
        }
        peer.m_rpc.Invoke(RpcName, package);
    }

    private void Receive(ZPackage package)
    {
        // Stops being the source of truth first, so the saves that the changes cause keep this
        // player's own values in the file.
        IsSourceOfTruth = false;
        isServerAdmin = package.ReadBool();
        for (int count = package.ReadInt(); count > 0; count--)
        {
            var definition = new ConfigDefinition(package.ReadString(), package.ReadString());
            string value = package.ReadString();
            var config = allConfigs.FirstOrDefault(entry => entry.BaseConfig.Definition == definition);
            if (config == null)
                continue;
            config.LocalBaseValue ??= config.BaseConfig.BoxedValue;
            ProcessingServerUpdate = true;
            try { config.BaseConfig.BoxedValue = TomlTypeConverter.ConvertToValue(value, config.BaseConfig.SettingType); }
            finally { ProcessingServerUpdate = false; }
        }
        InitialSyncDone = true;
    }

    private static void RegisterPeer(ZNet __instance, ZNetPeer peer)
    {
        foreach (var configSync in configSyncs)
        {
            if (__instance.IsServer())
                configSync.Send(peer, configSync.allConfigs);
            else
                peer.m_rpc.Register(configSync.RpcName, (_, package) => configSync.Receive(package));
        }
    }

    /// <summary>
    /// On leaving a server, each entry gets its own value back and this is the source of truth
    /// again. ZNet still stands here, so the values go in as a server update.
    /// </summary>
    private static void ResetOnShutdown()
    {
        foreach (var configSync in configSyncs.Where(configSync => !configSync.IsSourceOfTruth))
        {
            ProcessingServerUpdate = true;
            try
            {
                foreach (var config in configSync.allConfigs.Where(config => config.LocalBaseValue != null))
                    config.BaseConfig.BoxedValue = config.LocalBaseValue;
            }
            finally { ProcessingServerUpdate = false; }
            foreach (var config in configSync.allConfigs)
                config.LocalBaseValue = null;
            configSync.IsSourceOfTruth = true;
            configSync.InitialSyncDone = false;
            configSync.isServerAdmin = false;
        }
    }

    /// <summary>
    /// While the server's values apply, a re-read of the file only changes this player's own
    /// values of the synced entries.
    /// </summary>
    private static bool KeepServerValue(ConfigEntryBase __instance, string value)
    {
        foreach (var configSync in configSyncs.Where(configSync => !configSync.IsSourceOfTruth))
        {
            var config = configSync.allConfigs.FirstOrDefault(entry => entry.BaseConfig == __instance && entry.LocalBaseValue != null);
            if (config == null)
                continue;
            config.LocalBaseValue = TomlTypeConverter.ConvertToValue(value, __instance.SettingType);
            return false;
        }
        return true;
    }
}
