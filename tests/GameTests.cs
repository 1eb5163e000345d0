/*
 * Checks each game tweak by calling the hooked game method directly and reading what it changed:
 * the safe ward's speed and end nodes, who loses gold to Gilded elites, the adjusted player count
 * and ShareSuite's view of it, and where scrap goes. Each test then turns the option off, or makes
 * the code a client, to show that the game's behaviour returns. PluginTest restores the options
 * and the server flag after every test.
 */
using System.Linq;
using EntityStates.InfiniteTowerSafeWard;
using EntityStates.Scrapper;
using RoR2;
using RoR2.Navigation;
using RoR2.Projectile;
using ServerSideTweaks;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

public class GameTests : PluginTest
{
    // Node 0 is too near, 1 has no flag but is in the ward's own range, 2 and 3 are in range, 4 is
    // too far and 5 has no flag.
    private static int[] EndNodes()
    {
        var nodes = new[] { (10f, true), (30f, false), (100f, true), (400f, true), (600f, true), (200f, false) };
        var ward = new Travelling { groundNodeGraph = new NodeGraph { nodes = nodes.Select(n => new NodeGraph.Node { position = new Vector3(n.Item1, 0, 0), flags = n.Item2 ? NodeFlags.TeleporterOK : NodeFlags.None }).ToArray() } };
        new GameObject("Ward").AddComponent<EntityStateMachine>().SetState(ward);
        // The ward's object sits at the origin, so each node's distance is its x. The result leads
        // with the speed cast to int, followed by the end node indexes. With the plain ward only
        // node 1, at 30, lies between 15 and 50.
        return ward.potentialEndNodes.Select(n => n.nodeIndex).Prepend((int) ward.travelSpeed).ToArray();
    }

    [Fact]
    public void SafeWardTravelsFasterToMorePlaces()
    {
        // The InfiniteTowerRun becomes Run.instance through its OnEnable, so the ward sees a
        // Simulacrum run at wave 10.
        new GameObject("Run").AddComponent<InfiniteTowerRun>().waveIndex = 10;
        var speedAndNodes = EndNodes();
        // The speed and the first node are compared in place, so node 1, the ward's own, must come
        // first. The remaining nodes are compared sorted, so their order doesn't matter.
        Assert.Equal(new[] { 6, 1, 2, 3 }, speedAndNodes.Take(2).Concat(speedAndNodes.Skip(2).Order()));

        // A plain run keeps the ward's speed; a client, or the option off, adds no node.
        NewRun();
        Assert.Equal(3, EndNodes()[0]);
        NetworkServer.active = false;
        Assert.Equal(new[] { 3, 1 }, EndNodes());
        NetworkServer.active = true;
        BepConfig.SimulacrumFastVoidCrab.Value = false;
        // A new Simulacrum run is made so that the option alone is what keeps the nodes from being
        // added.
        new GameObject("Run").AddComponent<InfiniteTowerRun>().waveIndex = 10;
        Assert.Equal(new[] { 3, 1 }, EndNodes());
    }

    private static bool LosesGold(CharacterBody victim, bool byProjectile)
    {
        victim.master.money = 100;
        if (byProjectile)
        {
            new ProjectileKnockOutGold().KnockGoldFromVictim(new HurtBox { healthComponent = new HealthComponent { body = victim } });
        }
        else
        {
            new AffixAurelioniteBehavior().OnServerDamageDealt(new DamageReport { victimBody = victim });
        }
        // Money is set to 100 before every hit, so zero can only mean that this hit took it.
        return victim.master.money == 0;
    }

    [Fact]
    public void GildedGoldReachesOnlyPlayers()
    {
        var player = PlayerBody("Player");
        // The monster's master has no PlayerCharacterMasterController, so its body is not player
        // controlled.
        var monster = new CharacterBody { master = new GameObject("Monster").AddComponent<CharacterMaster>() };
        Assert.True(LosesGold(player, false) && LosesGold(player, true));
        Assert.False(LosesGold(monster, false) || LosesGold(monster, true));
        // The game's own knock would fail on a hurtbox without a health component.
        new ProjectileKnockOutGold().KnockGoldFromVictim(new HurtBox());

        BepConfig.GildedNoGoldOutOfNothing.Value = false;
        Assert.True(LosesGold(monster, false) && LosesGold(monster, true));
    }

    [Fact]
    public void PlayerCountIsAdjustedAndShareSuiteFollows()
    {
        PlayerBody("One");
        PlayerBody("Two");
        BepConfig.PlayerCountAdjustment.Value = 2;
        Assert.Equal(4, Run.instance.participatingPlayerCount);
        Assert.True(ShareSuite.GeneralHooks.IsMultiplayer());
        // With two players, -3 would give -1, but the count stays at one, and ShareSuite then no
        // longer counts the run as multiplayer.
        BepConfig.PlayerCountAdjustment.Value = -3;
        Assert.Equal(1, Run.instance.participatingPlayerCount);
        Assert.False(ShareSuite.GeneralHooks.IsMultiplayer());
    }

    private static UniquePickup Pickup(int item) => new UniquePickup(new PickupIndex(item));

    // A player scraps each item in turn, then the scrapper gives out one reward.
    private static ScrapperController Scrap(CharacterBody player, params int[] items)
    {
        var scrapper = new GameObject("Scrapper").AddComponent<ScrapperController>();
        scrapper.AssignPotentialInteractor(player.gameObject.AddComponent<Interactor>());
        foreach (var item in items)
        {
            player.inventory.GiveItem((ItemIndex) item);
            scrapper.BeginScrapping_UniquePickup(Pickup(item));
        }
        Reward(scrapper);
        return scrapper;
    }

    private static void Reward(ScrapperController scrapper) => scrapper.gameObject.AddComponent<EntityStateMachine>().SetState(new ScrappingToIdle());

    [Fact]
    public void ScrapGoesIntoTheScrappersInventory()
    {
        // The droplet list is static, so it is cleared to hold only this test's drops.
        PickupDropletController.droplets.Clear();
        var player = PlayerBody("Player");
        // Items 13 and 25 scrap to 10 and 20, the first item of each tier. The one Reward inside
        // Scrap hands out 10, which leaves 20 in the queue.
        var scrapper = Scrap(player, 13, 25);
        Assert.Equal(new[] { Pickup(20) }, scrapper.pickupPrintQueue);
        Reward(scrapper);
        // Item 13 was given and then scrapped, so its count is back to 0, while both scraps went
        // to the player and neither dropped.
        Assert.Equal(new[] { 1, 1, 0 }, new[] { 10, 20, 13 }.Select(item => player.inventory.GetItemCount((ItemIndex) item)));
        Assert.Empty(PickupDropletController.droplets);

        // With no scrapper known the scrap drops, as it does with the option off.
        scrapper = new GameObject("Scrapper").AddComponent<ScrapperController>();
        // The queue is filled by hand, without BeginScrapping_UniquePickup, so this scrapper never
        // gets a player.
        scrapper.pickupPrintQueue.Add(Pickup(30));
        Reward(scrapper);
        BepConfig.ScrapperToInventory.Value = false;
        Scrap(player, 45);
        // Item 45 scraps to 40, which drops after 30 because the option is off.
        Assert.Equal(new[] { Pickup(30), Pickup(40) }, PickupDropletController.droplets);
    }
}
