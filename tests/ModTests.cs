/*
 * Checks the fixes to BiggerBazaar and DropInMultiplayer through the entry points of those mods as
 * Chainloader loaded them, with the fixes patched in. Each fix test ends with its option off to
 * show the mod's own behaviour returns. The last test checks that data registered through
 * ModCompatibilityProperSave goes through a save and a load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using BiggerBazaar;
using ProperSave;
using RoR2;
using ServerSideTweaks;
using Xunit;

public class ModTests : PluginTest
{
    /// <summary>
    /// This is the instance Chainloader created, so its JoinAs is the patched one.
    /// </summary>
    private static DropInMultiplayer.DropInMultiplayer dropIn => (DropInMultiplayer.DropInMultiplayer) Chainloader.PluginInfos[DropInMultiplayerFixes.PluginGUID].Instance;

    [Fact]
    public void LateJoinersCanOpenBazaarChests()
    {
        var early = User("Early");
        // Late is created after the Bazaar, which makes Late the late joiner. Both players must be
        // able to open chests, and each keeps a single entry in bazaarPlayers.
        var bazaar = new Bazaar();
        var late = User("Late");
        Assert.True(bazaar.OpenChest(late) && bazaar.OpenChest(early) && bazaar.OpenChest(late));
        Assert.Single(bazaar.bazaarPlayers, player => player.networkUser == late && player.count == 0);
        Assert.Single(bazaar.bazaarPlayers, player => player.networkUser == early);

        BepConfig.BazaarChestsForLateJoiners.Value = false;
        Assert.False(bazaar.OpenChest(User("Later")));
    }

    private static int CatchUpItems(string name)
    {
        var user = User(name);
        dropIn.JoinAs(user, new[] { "CommandoBody" });
        // Catch up items are counted as item 0 in the joined master's inventory.
        return user.master.inventory.GetItemCount(0);
    }

    [Fact]
    public void NoCatchUpItemsInTheStartingBazaar()
    {
        var log = new StringWriter();
        // Console output is captured so that the fix's message can be read.
        Console.SetOut(log);
        SceneCatalog.mostRecentSceneDef = new SceneDef { baseSceneName = "bazaar" };
        CatchUpItems("First");
        BepConfig.NoCatchUpItemsInStartingBazaar.Value = false;
        CatchUpItems("Second");
        Assert.Contains("No catch up items for First,", log.ToString());
        Assert.DoesNotContain("Second", log.ToString());

        BepConfig.NoCatchUpItemsInStartingBazaar.Value = true;
        // With two stages cleared this bazaar is no longer the starting one, so the join gives its
        // catch up items, two here.
        Run.instance.stageClearCount = 2;
        Assert.Equal(2, CatchUpItems("Later visit"));
    }

    [Fact]
    public void PlayersKeepTheirFirstSurvivor()
    {
        var user = User("Player");
        var master = Run.instance.SetupUserCharacterMaster(user);
        // The first spawn fixes Commando as this user's survivor. A later change of preference
        // alters neither this master nor a new master in the same run.
        master.SpawnBody();
        user.SetBodyPreference((BodyIndex) 1);
        Assert.Equal("CommandoBody", master.bodyPrefab.name);
        Assert.Equal("CommandoBody", Run.instance.SetupUserCharacterMaster(user).bodyPrefab.name);

        NewRun();
        // A new run forgets the first survivor, so the Huntress preference applies.
        Assert.Equal("HuntressBody", Run.instance.SetupUserCharacterMaster(user).bodyPrefab.name);
        BepConfig.KeepFirstSurvivor.Value = false;
        user.master.SpawnBody();
        user.SetBodyPreference((BodyIndex) 2);
        Assert.Equal("MageBody", user.master.bodyPrefab.name);
    }

    [Fact]
    public void JoinAsOnlyOnce()
    {
        var user = User("Player");
        Assert.Equal("Player is now CommandoBody.", dropIn.JoinAs(user, new[] { "CommandoBody" }));
        Assert.Equal("Player has already joined the run.", dropIn.JoinAs(user, new[] { "HuntressBody" }));
        // Once a named player has joined, naming them as the second argument is refused just the
        // same. A name that matches no user or survivor gets the not-found reply instead.
        Assert.Equal("Player has already joined the run.", dropIn.JoinAs(User("Other"), new[] { "HuntressBody", "Player" }));
        Assert.Equal("Couldn't find that player or survivor.", dropIn.JoinAs(user, new[] { "HuntressBody", "Nobody" }));
        Assert.Equal("CommandoBody", user.master.bodyPrefab.name);

        BepConfig.JoinAsOnlyOnce.Value = false;
        dropIn.JoinAs(user, new[] { "HuntressBody" });
        Assert.Equal("HuntressBody", user.master.bodyPrefab.name);
    }

    [Fact]
    public void RegisteredDataIsSavedAndLoadedWithProperSave()
    {
        var loaded = new Dictionary<string, object>();
        var value = "saved";
        ModCompatibilityProperSave.Register("first", () => value, data => loaded["first"] = data);
        ModCompatibilityProperSave.Register("second", () => 2, data => loaded["second"] = data);
        var saveFile = SaveFile.Save();
        value = "changed";
        ModCompatibilityProperSave.Register("third", () => 3, data => loaded["third"] = data);
        // The third entry was registered after the save, so its loader isn't called, and the first
        // entry loads the value it had when the save was made.
        Loading.Load(saveFile);
        Assert.Equal(new Dictionary<string, object> { ["first"] = "saved", ["second"] = 2 }, loaded);
    }
}
