// The host's part: BepInEx loads the plug-in on the game's host, with Risk Of Options installed; a
// droplet falls below a stage and a pickup touches an out-of-bounds zone.
using System;
using BepInEx;
using BepInEx.Bootstrap;
using OutOfBoundsItemsFixAgain;
using RiskOfOptions;
using RoR2;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;

NetworkServer.active = true;
// Registered before the plug-in exists, because the stub AddComponent runs its Awake and Start at
// once.
Chainloader.PluginInfos["com.rune580.riskofoptions"] = new BepInPlugin("com.rune580.riskofoptions", "RiskOfOptions", "2.8.0");
// The BaseUnityPlugin constructor reads Plugin's BepInPlugin attribute to name the logger and the
// config file.
new GameObject("BepInEx").AddComponent<Plugin>();

var graph = new NodeGraph();
graph.nodes.AddRange([(Vector3.zero, NodeFlags.None), (new Vector3(8f, 2f, 0f), NodeFlags.NoCeiling)]);
new GameObject("Stage").AddComponent<SceneInfo>().groundNodes = graph;

var droplet = new GameObject("Droplet");
droplet.AddComponent<PickupDropletController>();
droplet.transform.position = new Vector3(1f, -30f, 0f);
Console.WriteLine($"Droplet at {droplet.transform.position}");
// Runs FixedUpdate on every attached component; the stub step itself moves nothing.
Physics.Simulate();
Console.WriteLine($"Droplet now at {droplet.transform.position}");

var pickup = new GameObject("Pickup");
pickup.transform.position = new Vector3(-5f, -5f, 3f);
pickup.AddComponent<GenericPickupController>();
pickup.AddComponent<NetworkIdentity>();
NetworkServer.Spawn(pickup);
Console.WriteLine($"Pickup at {pickup.transform.position}");
// A new MapZone's triggerType defaults to TriggerEnter, the enum's first value, so this message
// goes on to TryZoneStart.
new GameObject("Zone").AddComponent<MapZone>().gameObject.SendMessage("OnTriggerEnter", pickup.AddComponent<Collider>());
Console.WriteLine($"Pickup now at {pickup.transform.position}");

// Throws KeyNotFoundException if nothing was registered under Plugin.Guid, since entries exist
// only after a manager call.
var settings = ModSettingsManager.mods[Plugin.Guid];
Console.WriteLine($"Risk Of Options: \"{settings.description}\", {settings.options.Count} checkbox, {settings.icon.texture.width}px icon");
