/*
 * Drives the plug-in through the stub engine and checks where items end up and what it logs. The
 * static constructor sends console output into a shared StringWriter, makes the server active,
 * registers Risk Of Options, adds the plug-in once and keeps the load output in LoadLog. Each
 * test's constructor then clears that writer, makes the server active again and unticks the
 * checkbox, so every test starts from the same state. Stage, Item, Touch and Fall build a scene,
 * an item below it, a zone contact and a physics step. The assertions then read positions,
 * NetworkServer.spawned and the captured log.
 */
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using RiskOfOptions;
using RoR2;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace OutOfBoundsItemsFixAgain.Tests;

// Loads the plug-in once, as BepInEx does on a host with Risk Of Options, and reaches it only
// through the game's own calls: trigger messages, Start and the physics step.
public class PluginTests
{
    /// <summary>
    /// Every test writes here; xUnit runs the tests of one class one after another, so clearing it
    /// per test is enough.
    /// </summary>
    private static readonly StringWriter Log = new();
    private static readonly string LoadLog;
    /// <summary>
    /// Every new item starts here, 50 below the origin and so below every node the tests build.
    /// </summary>
    private static readonly Vector3 Below = new(0f, -50f, 0f);

    static PluginTests()
    {
        System.Console.SetOut(Log);
        NetworkServer.active = true;
        Chainloader.PluginInfos["com.rune580.riskofoptions"] = new BepInPlugin("com.rune580.riskofoptions", "RiskOfOptions", "2.8.0");
        new GameObject("BepInEx").AddComponent<Plugin>();
        LoadLog = Log.ToString();
    }

    public PluginTests()
    {
        Log.GetStringBuilder().Clear();
        NetworkServer.active = true;
        // The checkbox value lives in shared settings and outlasts a test, so each test unticks it
        // first.
        DebugLoggingCheckbox(false);
    }

    /// <summary>
    /// Option 0 is the only checkbox, as the Risk Of Options test asserts; its setter writes
    /// through to the config entry.
    /// </summary>
    private static void DebugLoggingCheckbox(bool ticked) => ModSettingsManager.mods[Plugin.Guid].options[0].Value = ticked;

    // A new stage whose ground nodes lie at (x, y, 0).
    private static void Stage(params (float x, float y, NodeFlags flags)[] nodes)
    {
        var graph = new NodeGraph();
        foreach (var (x, y, flags) in nodes)
            graph.nodes.Add((new Vector3(x, y, 0f), flags));
        // Its Awake makes this stage SceneInfo.instance, replacing the previous one; groundNodes
        // is assigned only after Awake has run.
        new GameObject("stage").AddComponent<SceneInfo>().groundNodes = graph;
    }

    private static GameObject Item<T>(string name) where T : Component, new()
    {
        var item = new GameObject(name);
        // Placed before the component is added, so that component's Awake and Start already see
        // the item below the stage.
        item.transform.position = Below;
        item.AddComponent<T>();
        return item;
    }

    // The item's collider touches an out-of-bounds zone: a box of the given size at the origin.
    private static void Touch(GameObject item, MapZone.TriggerType trigger = MapZone.TriggerType.TriggerEnter, float size = 0f)
    {
        var zone = new GameObject("zone").AddComponent<MapZone>();
        (zone.triggerType, zone.size) = (trigger, new Vector3(size, size, size));
        // The message name is built from the trigger, for example TriggerExit gives OnTriggerExit,
        // and a fresh collider is added on each call.
        zone.gameObject.SendMessage("On" + trigger, item.AddComponent<Collider>());
    }

    [Fact]
    public void Load_PatchesBothMethodsWithDebugLoggingOff() =>
        Assert.Contains("Loaded. Patched 2 of 2 methods. Debug logging off.", LoadLog);

    [Fact]
    public void ZoneRescue_PutsItemAboveNearestNoCeilingNode_ElseNearestNode()
    {
        // From (0, -50, 0) the squared distances are 2581 to the node at x 9 and 3400 to the one
        // at x -30; the node at the origin lacks NoCeiling, so (9, 1, 0) is expected.
        Stage((0f, 0f, NodeFlags.None), (9f, 0f, NodeFlags.NoCeiling), (-30f, 0f, NodeFlags.NoCeiling));
        var item = Item<GenericPickupController>("landed");
        item.AddComponent<NetworkIdentity>();
        item.AddComponent<Rigidbody>().velocity = Below;
        NetworkServer.Spawn(item);
        Touch(item);
        Assert.Equal((new Vector3(9f, 1f, 0f), new Vector3(9f, 1f, 0f), Vector3.zero),
            (item.transform.position, NetworkServer.spawned[item], item.GetComponent<Rigidbody>().velocity));

        // No node here has NoCeiling, so the expectation falls back to the closest node of any
        // kind: from (9, 1, 0) that is (0, 1) at 81 against 962, and one above it is y 2.
        Stage((40f, 0f, NodeFlags.None), (0f, 1f, NodeFlags.None));
        Touch(item);
        Assert.Equal(new Vector3(0f, 2f, 0f), item.transform.position);
    }

    [Fact]
    public void ItemStays_OffTheHost_InsideATriggerExitZone_OrWithoutPickup()
    {
        Stage((0f, 0f, NodeFlags.NoCeiling));
        NetworkServer.active = false;
        var guestDroplet = Item<PickupDropletController>("guest droplet");
        NetworkServer.active = true;
        var inside = Item<GenericPickupController>("inside");
        // The item lies inside this 200-wide box, because 50 * 2 = 100 <= 200, so it is expected
        // to stay at -50.
        Touch(inside, MapZone.TriggerType.TriggerExit, 200f);
        var plain = Item<Rigidbody>("plain");
        // This item has a Rigidbody but no pickup controller.
        Touch(plain);
        var left = Item<GenericPickupController>("left");
        // With size 0 the item is outside the box (100 > 0), so it is expected to go one above the
        // origin node.
        Touch(left, MapZone.TriggerType.TriggerExit);

        Assert.Equal((-50f, -50f, -50f, 1f), (Fall(guestDroplet, -50f), inside.transform.position.y, plain.transform.position.y, left.transform.position.y));
    }

    [Fact]
    public void FallRescue_MoreThan20BelowLowestNode_RecountedOnANewStage()
    {
        Stage((0f, 0f, NodeFlags.NoCeiling), (5f, 8f, NodeFlags.NoCeiling));
        var droplet = Item<PickupDropletController>("droplet");
        // The lowest node is at y 0, so -20 is exactly 20 below it and is expected to stay put.
        Assert.Equal(-20f, Fall(droplet, -20f));
        // At -20.5 the origin node is closer than (5, 8) (420.25 against 837.25 squared), so y 1
        // is expected.
        Assert.Equal(1f, Fall(droplet, -20.5f));
        Stage((0f, 10f, NodeFlags.NoCeiling));
        // The new stage's lowest node is at y 10, so -15 is 25 below it and the expected height is
        // 11.
        Assert.Equal(11f, Fall(droplet, -15f));
    }

    // Puts the item at height y, runs a physics step and returns the item's height.
    private static float Fall(GameObject item, float y)
    {
        // Sets x and z to 0 and overwrites the whole position, so an earlier rescue does not carry
        // over.
        item.transform.position = new Vector3(0f, y, 0f);
        Physics.Simulate();
        return item.transform.position.y;
    }

    [Fact]
    public void RescueFailure_WarnsAndLeavesItem_AndTheWatcherRemovesItself()
    {
        // A stage whose groundNodes stays null.
        new GameObject("stage").AddComponent<SceneInfo>();
        var item = Item<GenericPickupController>("stranded");
        Touch(item);
        var droplet = Item<PickupDropletController>("unwatched");
        Physics.Simulate();
        // A graph with no nodes at all, the second failure case the log is checked for.
        Stage();
        Touch(item);
        // A usable stage, built before the droplet's final Fall; that droplet is still expected to
        // stay at -50.
        Stage((0f, 0f, NodeFlags.NoCeiling));

        Assert.Equal((-50f, -50f), (item.transform.position.y, Fall(droplet, -50f)));
        Assert.Contains("[Warning:OutOfBoundsItemsFixAgain] Could not rescue stranded (out-of-bounds zone 'zone'): this stage has no ground nodes.", Log.ToString());
        Assert.Contains("stranded (out-of-bounds zone 'zone'): no ground node found near (0.00, -50.00, 0.00).", Log.ToString());
    }

    [Fact]
    public void DebugLogging_WhenTicked_LogsRescuesAndSkips()
    {
        Stage((0f, 0f, NodeFlags.NoCeiling));
        // Rescued with the checkbox unticked, so the name quiet must not show up in the log.
        Touch(Item<GenericPickupController>("quiet"));
        DebugLoggingCheckbox(true);
        Touch(Item<GenericPickupController>("traced"));
        // Inactive only for the picker below; the next test's constructor makes it active again.
        NetworkServer.active = false;
        var guest = Item<PickupPickerController>("guest");
        Touch(guest);
        Assert.Equal(Below, guest.transform.position);
        Assert.DoesNotContain("quiet", Log.ToString());
        Assert.Contains("Rescued traced (out-of-bounds zone 'zone'): (0.00, -50.00, 0.00) -> (0.00, 1.00, 0.00).", Log.ToString());
        Assert.Contains("guest hit out-of-bounds zone 'zone', ignored: not the host.", Log.ToString());
    }

    [Fact]
    public void RiskOfOptions_GetsDescriptionCheckboxAndIcon()
    {
        var mod = ModSettingsManager.mods[Plugin.Guid];
        Assert.Equal("Items that fall out of bounds respawn on the nearest ground.", mod.description);
        Assert.Single(mod.options);
        // 256 is the width the stub ImageConversion reads from the PNG header of the icon the
        // plug-in loads.
        Assert.Equal(256, mod.icon.texture.width);
    }
}
