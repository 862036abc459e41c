/*
 * Tests the harvesting plug-in end to end through the host: each test may write the settings file,
 * starts the world, types host lines such as spawn, wait, key and eah commands, and checks the
 * captured console, the settings file or the plug-in's live settings. A wait runs fixed 0.05 s
 * frames, so scan intervals, fault pauses and log limits are counted in simulated seconds. Until
 * instead runs frames in real time, for the file watcher and for a server started as a second
 * process on a free loopback port.
 */
using Cysara.EasyAutoHarvest;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EasyAutoHarvest.Tests;

/// <summary>One test a job of shared/JOBS.md, through the plug-in as the host loads it.</summary>
public sealed class JobTests : HostTest
{
    /// <summary>
    /// Tests count this line or wait for it; a client of a server without the plug-in must never
    /// log it.
    /// </summary>
    private const string Ready = "[Info   :Easy Auto Harvest] Easy Auto Harvest: ready.";

    [Fact]
    public void LoadWritesEveryKeyPatchesTheGameAndRegistersTheCommand()
    {
        // With no Config call first, the file checked below is the one the plug-in writes, and it
        // must hold both sections and every key.
        Start();
        Assert.Contains("Easy Auto Harvest 1.1.0 loaded; waiting for a world.", Output);
        var lines = File.ReadAllLines(ConfigPath);
        foreach (string key in new[] { "[Server]", "LockConfiguration", "Enabled", "BlacklistedPrefabs", "ScanIntervalSeconds", "ManagePickupRange", "PickupRange",
                     "[Local]", "ExcludedPrefabs", "RespectAutoPickupToggle", "SkipWhenInventoryFull", "AutoHarvestEnabled", "ToggleShortcut", "DebugLogging" })
            Assert.Contains(lines, line => line == key || line.StartsWith(key + " = "));
        // The game's Pickable.Awake must carry a Harmony patch owned under the plug-in's Guid.
        Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(Pickable), "Awake")).Owners);
        Run("eah status");
        Assert.Contains("Known prefabs:", Output);
    }

    [Fact]
    public void FailedSetupDisablesThePluginAndLogsWhy()
    {
        // A folder at the settings path makes writing the file fail, which must leave the plug-in
        // disabled with the reason logged.
        Directory.CreateDirectory(ConfigPath);
        Start();
        Assert.Contains("Initialization failed; automatic harvesting disabled.", Output);
        Assert.False(Plugin.Instance.enabled);
    }

    [Fact]
    public void StatusIsLoggedOnceAndShownWhenItChangesAndWorldStopClearsTheSession()
    {
        Start();
        // A second of frames lets scans run, yet the ready line must be logged exactly once and
        // also shown as a top-left message.
        Run("spawn MushroomSpot 1 0 1", "wait 1");
        Assert.Equal(1, Count(Ready));
        Assert.Contains("[TopLeft] Easy Auto Harvest: ready.", Output);
        Run("eah pause", "wait 1");
        Assert.Contains("[TopLeft] Easy Auto Harvest: paused locally.", Output);
        // Shutting the network down must clear the session, so the status afterwards reports zero
        // resources and zero attempts.
        ZNet.instance.Shutdown();
        Run("eah status");
        Assert.Contains("loaded resources: 0; interaction attempts: 0", Output);
    }

    [Fact]
    public void NearbyResourcesAreHarvestedWithoutTheInteractAnimation()
    {
        Start();
        // Three resources lie within about 2.3 m of the origin and the fourth at 9 m, beyond the
        // default 8 m radius reported by the status test; both counts must be 3 and no interact
        // animation may play.
        Run("spawn MushroomSpot 1 0 1", "spawn BerryBush -2 0 1", "spawn FlintPiece 0 0 2", "spawn MushroomSpot 9 0 0", "wait 2", "inventory", "eah status");
        Assert.Contains("Flint 1\nMushroom 1\n", Output);
        Assert.Contains("loaded resources: 3; interaction attempts: 3", Output);
        Assert.DoesNotContain("plays the interact animation", Output);
    }

    [Theory]
    [InlineData("", "spawn Ward 0 0 0")]
    [InlineData("", "spawn Boulder 2 0 0")]
    [InlineData("[Server]\nBlacklistedPrefabs = MushroomSpot", "")]
    [InlineData("[Local]\nExcludedPrefabs = Other, MushroomSpot", "")]
    [InlineData("", "give Berries 1600")]
    [InlineData("", "key V")]
    public void ResourcesThatMustBeSkippedAreNotHarvested(string config, string line)
    {
        // Each row sets up one reason to skip: a ward at the origin, a boulder at 2 m on the line
        // to the mushroom at 4 m, a server blacklist, a local exclusion among several names, 1600
        // berries given, or pressing V.
        Config(config);
        Start();
        // The 0.1 s wait lets the line take effect before the mushroom spawns 4 m out, inside the
        // 8 m default, so only the skip reason can prevent the attempt.
        Run(line, "wait 0.1", "spawn MushroomSpot 4 0 0", "wait 2", "eah status");
        Assert.Contains("interaction attempts: 0", Output);
    }

    [Fact]
    public void ResourcesLeaveWhenDestroyedAndTheFallbackReachesWhatPhysicsMisses()
    {
        Start();
        // Disabling the prefab's sphere collider hides the spot from the physics queries, which
        // pass over disabled colliders, yet it must still be found and tried once.
        var spot = Object.Instantiate(ZNetScene.instance.GetPrefab("MushroomSpot"));
        spot.transform.position = new Vector3(1f, 0f, 1f);
        spot.GetComponent<SphereCollider>().enabled = false;
        Run("wait 1", "eah status");
        Assert.Contains("loaded resources: 1; interaction attempts: 1", Output);
        Object.Destroy(spot);
        Run("eah status");
        Assert.Contains("loaded resources: 0;", Output);
    }

    [Fact]
    public void PauseResumeToggleAndTheShortcutKeySwitchLocalHarvesting()
    {
        // The AutoHarvestEnabled line of the file shows the saved local switch after each step.
        Config("[Local]", "ToggleShortcut = F7");
        Start();
        string Switch() => File.ReadAllLines(ConfigPath).Single(line => line.StartsWith("AutoHarvestEnabled"));
        Run("eah pause");
        Assert.Equal("AutoHarvestEnabled = false", Switch());
        Assert.Contains("[TopLeft] Easy Auto Harvest: local automation paused.", Output);
        Run("eah resume");
        Assert.Equal("AutoHarvestEnabled = true", Switch());
        // Toggle turns the switch from true to false and F7 turns it back, so the saved value ends
        // true; the 0.1 s wait gives a frame that sees the key.
        Run("eah toggle", "key F7", "wait 0.1");
        Assert.Equal("AutoHarvestEnabled = true", Switch());
        // With the player dead, F7 must do nothing, so the value stays true.
        Player.m_localPlayer.m_dead = true;
        Run("key F7", "wait 0.1");
        Assert.Equal("AutoHarvestEnabled = true", Switch());
    }

    [Fact]
    public void StatusCommandReportsEveryLine()
    {
        Start();
        // The bare eah must print the full report: the default 8 m radius, 3 known prefabs and,
        // for a local host, a locked policy with administrator rights.
        Run("wait 1.5", "eah");
        Assert.Contains("Easy Auto Harvest: ready.\nPickup range: ManagePickupRange=False; configured radius=8 m; management off; game or other mods control range.\n"
            + "Known prefabs: 3; loaded resources: 0; interaction attempts: 0\nPolicy locked for this player: True; administrator: True\n", Output);
    }

    [Fact]
    public void CatalogListsDiscoveredPrefabsAndUndiscoveredPolicyNames()
    {
        // Ghost is no spawnable prefab, so the catalog must list it after the three discovered
        // ones, with component unknown.
        Config("[Server]", "BlacklistedPrefabs = Ghost");
        Start();
        Run("wait 1.5");
        Assert.Contains("Discovered 3 supported prefab identifiers.", Output);
        Run("eah catalog");
        Assert.Contains("prefab\tcomponent\tpolicy\nBerryBush\tPickable\tallowed\nFlintPiece\tPickableItem\tallowed\nMushroomSpot\tPickable\tallowed\n"
            + "Ghost\tunknown\tserver blacklisted (not discovered)\n", Output);
    }

    [Fact]
    public void ExportWritesTheCatalogAndSaysWhere()
    {
        Start();
        Run("eah export");
        // The export goes to a folder beside the settings file, and its first row is the catalog
        // header.
        string path = Path.Combine(Dir, "BepInEx", "config", "EasyAutoHarvest", "discovery.catalog.tsv");
        Assert.Contains("Exported catalog: " + path, Output);
        Assert.Equal("prefab\tcomponent\tpolicy", File.ReadLines(path).First());
        Assert.Contains("MushroomSpot\tPickable\tallowed", File.ReadLines(path));
    }

    [Fact]
    public void ReloadAppliesAtOnceUnknownWordsGiveUsageAndFailuresAreReported()
    {
        Start();
        // Edit rewrites the key's line in place; eah reload must apply it without waiting for the
        // watcher.
        Edit("BlacklistedPrefabs", "BerryBush");
        Run("eah reload");
        Assert.Contains("BerryBush", Plugin.Instance.Settings.Blacklist);
        Run("eah dance");
        Assert.Contains("Usage: eah status | pause | resume | toggle | catalog | export | reload", Output);
        // A file where the export folder belongs makes the export fail, which must be reported
        // both on screen and in the log.
        File.WriteAllText(Path.Combine(Dir, "BepInEx", "config", "EasyAutoHarvest"), "");
        Run("eah export");
        Assert.Contains("Easy Auto Harvest command failed; see BepInEx log.", Output);
        Assert.Contains("Diagnostic command failed.", Output);
    }

    /// <summary>
    /// With management off the mushroom 4 m out is not picked up, with a managed 6 m range it is,
    /// and in both cases the player's own range reads 2 afterwards.
    /// </summary>
    [Theory]
    [InlineData("", false)]
    [InlineData("[Server]\nManagePickupRange = true\nPickupRange = 6", true)]
    public void ManagedPickupRangeAppliesOnlyDuringTheGamesPickup(string config, bool pickedUp)
    {
        Config(config);
        Start();
        Run("spawn MushroomSpot 4 0 0", "wait 2", "inventory");
        Assert.Equal(pickedUp, Output.Contains("Mushroom 1"));
        Assert.Equal(2f, Player.m_localPlayer.m_autoPickupRange);
    }

    [Fact]
    public void CompanionRangeModIsWarnedAboutOnceAndNamedInStatus()
    {
        Config("[Server]", "ManagePickupRange = true");
        // --loaded makes another plug-in appear loaded; with ManagePickupRange on, its warning
        // must appear exactly once over a second of frames.
        Start("--loaded", "ExampleModder.SuperConfigurablePickupRadius");
        Run("wait 1", "eah status");
        Assert.Equal(1, Count("Pickup range management is on while SuperConfigurablePickupRadius is loaded."));
        Assert.Contains("SuperConfigurablePickupRadius is also loaded; use one active pickup range controller.", Output);
    }

    [Fact]
    public void AnEditedFileAppliesSoonAfterClampedAndOwnSavesDoNotReload()
    {
        Start();
        // Pause saves the file; a second for the watcher then shows that the plug-in's own save is
        // not taken as an edit.
        Run("eah pause");
        Thread.Sleep(1000);
        Run("wait 0.1");
        Assert.DoesNotContain("Configuration reloaded.", Output);
        // The 5 must come back as 2 and nan as the 8 m default once the watcher notices, which
        // Until waits for in real time.
        Edit("ScanIntervalSeconds", "5");
        Edit("PickupRange", "nan");
        Assert.True(Until(() => Output.Contains("Configuration reloaded.")));
        Assert.Equal(2f, Plugin.Instance.Settings.ScanInterval.Value);
        Assert.Equal(8f, Plugin.Instance.Settings.PickupRange.Value);
    }

    [Fact]
    public void LegacyFileIsMigratedKeepingExistingKeys()
    {
        // An old layout with local keys under [Server]: SkipWhenInventoryFull is true under
        // [Local] and false under [Server], and the [Local] true must win, while ExcludedPrefabs
        // fills both lists.
        Config("[Local]", "SkipWhenInventoryFull = true", "[Server]", "ExcludedPrefabs = Rock, Bush", "RespectAutoPickupToggle = false", "SkipWhenInventoryFull = false");
        Start();
        Assert.Contains("Migrated legacy harvest preferences.", Output);
        var settings = Plugin.Instance.Settings;
        Assert.Equal(("Rock, Bush", "Rock, Bush", false, true), (settings.Blacklisted.Value, settings.Excluded.Value, settings.RespectAutoPickup.Value, settings.SkipFull.Value));
        string file = File.ReadAllText(ConfigPath);
        // Split giving 2 parts means each key appears exactly once in the rewritten file.
        foreach (string key in new[] { "ExcludedPrefabs =", "RespectAutoPickupToggle =", "SkipWhenInventoryFull =" })
            Assert.Equal(2, file.Split(key).Length);
    }

    [Fact]
    public void ClientWaitsThenRunsUnderTheServersPolicyAndKeepsItsOwnFile()
    {
        string serverDir = Directory.CreateTempSubdirectory("eah").FullName;
        Directory.CreateDirectory(Path.Combine(serverDir, "BepInEx", "config"));
        // The server's own file blacklists MushroomSpot before the server starts.
        File.WriteAllLines(Path.Combine(serverDir, "BepInEx", "config", "com.cysara.easyautoharvest.cfg"), new[] { "[Server]", "BlacklistedPrefabs = MushroomSpot" });
        int port = Serve(serverDir);
        Start("--connect", "127.0.0.1:" + port, "--id", "bob");
        Assert.True(Until(() => Output.Contains(Ready)));
        Assert.Contains("inactive until the server supplies policy", Output);
        // Only the flint may be picked up, so the inventory goes straight from Flint to the weight
        // line.
        Run("spawn MushroomSpot 1 0 1", "spawn FlintPiece 0 0 2", "wait 2", "inventory", "eah status");
        Assert.Contains("Flint 1\nTotal weight", Output);
        Assert.Contains("Policy locked for this player: True; administrator: False", Output);
        // The client's file keeps its empty blacklist; the server's value must not be written into
        // it.
        Assert.Contains("BlacklistedPrefabs = \n", File.ReadAllText(ConfigPath));
        // Both the in-memory change and the file edit must be overridden on reload by the server's
        // MushroomSpot.
        Plugin.Instance.Settings.Blacklisted.Value = "";
        Edit("BlacklistedPrefabs", "FlintPiece");
        Run("eah reload");
        Assert.Equal("MushroomSpot", Plugin.Instance.Settings.Blacklisted.Value);
    }

    [Fact]
    public void ClientOfAServerWithoutThePluginStaysInactive()
    {
        // With --no-plugin no policy can ever arrive from the server.
        int port = Serve(Directory.CreateTempSubdirectory("eah").FullName, "--no-plugin");
        Start("--connect", "127.0.0.1:" + port);
        Assert.True(Until(() => ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected));
        // Half a second of real time gives any policy message a chance to arrive before checking
        // that none did.
        Thread.Sleep(500);
        Run("wait 0.1");
        Assert.DoesNotContain(Ready, Output);
        Assert.Contains("inactive until the server supplies policy", Output);
        // E interacts as the game does, which plays the animation the plug-in avoids.
        Run("spawn MushroomSpot 1 0 1", "key E", "wait 0.1");
        Assert.Contains("Player plays the interact animation at MushroomSpot(Clone)", Output);
    }

    [Fact]
    public void DedicatedServerNeverScansAndItsEditsReachClients()
    {
        string serverDir = Directory.CreateTempSubdirectory("eah").FullName;
        // alice is an administrator on the server and connects under that id.
        int port = Serve(serverDir, "--admin", "alice");
        Start("--connect", "127.0.0.1:" + port, "--id", "alice");
        Assert.True(Until(() => Output.Contains(Ready) && Output.Contains("server: [Info   :Easy Auto Harvest] Easy Auto Harvest: server policy active; no player scanning.")));
        string serverFile = Path.Combine(serverDir, "BepInEx", "config", "com.cysara.easyautoharvest.cfg");
        // Filling the server's empty blacklist must reach the client through its watcher and the
        // network within Until's 10 s.
        File.WriteAllText(serverFile, File.ReadAllText(serverFile).Replace("BlacklistedPrefabs = ", "BlacklistedPrefabs = FlintPiece"));
        Assert.True(Until(() => Plugin.Instance.Settings.Blacklist.Contains("FlintPiece")));
        Run("eah status");
        Assert.Contains("administrator: True", Output);
    }

    [Fact]
    public void AFaultPausesHarvestingForTenSecondsAndLogsOncePerThirty()
    {
        Start();
        var player = Player.m_localPlayer;
        var inventory = player.m_inventory;
        player.m_inventory = null;
        // The first fault, near 0 s, pauses scanning until about 10 s, so no further fault occurs;
        // the inventory is back by 5 s, giving no attempt by 9 s and one by 11 s.
        Run("spawn MushroomSpot 3 0 0", "wait 5");
        player.m_inventory = inventory;
        Run("wait 4", "eah status");
        Assert.Contains("interaction attempts: 0", Output);
        Run("wait 2", "eah status");
        Assert.Contains("interaction attempts: 1", Output);
        // A new fault within 30 s of the first must pause again without logging a second error.
        player.m_inventory = null;
        Run("wait 5");
        Assert.Equal(1, Count("Automatic harvesting encountered an error"));
    }

    [Fact]
    public void DebugReasonsLogAtMostOnceInTenSeconds()
    {
        Config("[Local]", "DebugLogging = true", "[Server]", "BlacklistedPrefabs = MushroomSpot");
        Start();
        // Nine seconds of scans log the blacklist reason once; two more, past 10 s, log it a
        // second time.
        Run("spawn MushroomSpot 1 0 1", "wait 9");
        Assert.Equal(1, Count("MushroomSpot: server blacklisted"));
        Run("wait 2");
        Assert.Equal(2, Count("MushroomSpot: server blacklisted"));
    }
}
