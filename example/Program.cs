// The start: does what BepInEx's chainloader and the game's launch would do, no more. It creates
// the plug-in (whose Awake binds the settings, patches and loads the bundle), then the game's
// network manager, and plays one frame so that GameNetworkManager.Start runs.
using System;
using System.Linq;
using Tartarus;
using Unity.Netcode;
using UnityEngine;

var plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();

var networkManagerObject = new GameObject("NetworkManager");
var networkManager = networkManagerObject.AddComponent<NetworkManager>();
networkManagerObject.AddComponent<GameNetworkManager>();
World.Frame(0.02f);

Console.WriteLine($"Config file: {plugin.Config.ConfigFilePath}");
Console.WriteLine($"Registered network prefabs: {string.Join(", ", networkManager.NetworkPrefabs.Select(p => p.name))}");
