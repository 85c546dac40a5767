/*
 * The static constructor writes the config file and creates the Plugin before any test runs. Each
 * instance constructor clears World and adds the game's manager components. The protected helpers
 * build components, prefabs, players and enemies, fill serialized fields by reflection, read
 * dissolve progress and step time. The assembly attribute turns off parallel runs, because every
 * test shares World and the static Plugin state.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using Tartarus;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tartarus.Tests;

/// <summary>
/// Loads the plug-in once per process (its Harmony is static) from a .cfg holding three saved
/// values, then gives each test a cleared scene with the game's managers in it.
/// </summary>
public abstract class SceneTest
{
    protected static readonly Plugin plugin;
    /// <summary>
    /// The config sits in a config folder beside the plug-in assembly.
    /// </summary>
    protected static readonly string configPath = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "config", "com.github.Bratavio.Tartarus.cfg");
    protected readonly GameObject game;

    static SceneTest()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(configPath));
        // Writes a spawn chance of 250, a gun damage of 7 and a wealth reward rarity of 13, which
        // the tests read back.
        File.WriteAllText(configPath, "[Tarot Cards]\nTarot card spawn chance = 250\n\n[The Reaper Options]\nThe Reaper gun damage = 7\n\n[Wealth Hand Options]\nWealth Hand reward rarity = 13\n");
        // Adding Plugin to the BepInEx_Manager object is what loads the plug-in.
        plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    protected SceneTest()
    {
        // World.Clear removes the previous test's objects before the new managers are added.
        World.Clear();
        game = new GameObject("Game");
        game.AddComponent<NetworkManager>();
        game.AddComponent<GameNetworkManager>();
        game.AddComponent<StartOfRound>();
        game.AddComponent<RoundManager>();
        game.AddComponent<HUDManager>();
    }

    protected static T Add<T>(Vector3 position = default, string name = null) where T : Component
    {
        var go = new GameObject(name ?? typeof(T).Name);
        go.transform.position = position;
        // Every GameObject already has a Transform, so Add<Transform> returns it instead of adding
        // a second one.
        return go.transform as T ?? go.AddComponent<T>();
    }

    protected static T Add<T>(Component on) where T : Component => on.gameObject.AddComponent<T>();

    /// <summary>A prefab, out of the scene until instantiated, holding a NetworkObject and T.</summary>
    protected static T Prefab<T>(string name) where T : Component
    {
        var go = World.Asset(new GameObject(name));
        go.AddComponent<NetworkObject>();
        return go.AddComponent<T>();
    }

    /// <summary>Sets fields, [SerializeField] private ones too, as a scene does.</summary>
    protected static T Set<T>(T target, params (string field, object value)[] fields)
    {
        foreach (var (field, value) in fields)
            Field(target.GetType(), field).SetValue(target, value);
        return target;
    }

    protected static V Get<V>(object target, string field) => (V)Field(target.GetType(), field).GetValue(target);

    static FieldInfo Field(Type type, string name) =>
        type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ?? Field(type.BaseType, name);

    protected static AudioClip Clip(string name) => new AudioClip { name = name };

    protected static BoxCollider Box(Component on, Vector3 size, bool trigger = false)
    {
        var box = on.gameObject.AddComponent<BoxCollider>();
        box.size = size;
        box.isTrigger = trigger;
        return box;
    }

    /// <summary>A player on the Player layer and tag; the first one made is the local player.</summary>
    protected PlayerControllerB Player(Vector3 position, ulong clientId = 0)
    {
        var player = Add<PlayerControllerB>(position, "Player" + clientId);
        player.gameObject.tag = "Player";
        // Layer 3 is one of the layers in the Reaper's bullet mask.
        player.gameObject.layer = 3;
        // The player's NetworkObject is owned by its client ID.
        Add<NetworkObject>(player).ChangeOwnership(clientId);
        Box(player, new Vector3(1, 2, 1));
        player.actualClientId = clientId;
        var round = StartOfRound.Instance;
        round.allPlayerScripts = round.allPlayerScripts.Append(player).ToArray();
        // connectedPlayersAmount counts every player but one.
        round.connectedPlayersAmount = round.allPlayerScripts.Length - 1;
        // A player with client ID 0 becomes localPlayerController, replacing any earlier one.
        if (clientId == 0) GameNetworkManager.Instance.localPlayerController = player;
        return player;
    }

    protected static Transform Child(Component of, Vector3 localPosition, float scale = 1)
    {
        var child = new GameObject("Child").transform;
        // Passing false keeps the local values set next, rather than the world position.
        child.SetParent(of.transform, false);
        (child.localPosition, child.localScale) = (localPosition, Vector3.one * scale);
        return child;
    }

    /// <summary>An enemy as its prefab holds it: agent, animator, voices, seven clips, compass and attack area.</summary>
    protected static T Enemy<T>(Vector3 position) where T : EnemyAI
    {
        var enemy = Add<T>(position);
        Add<NetworkObject>(enemy);
        enemy.agent = Add<UnityEngine.AI.NavMeshAgent>(enemy);
        enemy.creatureAnimator = Add<Animator>(enemy);
        (enemy.creatureVoice, enemy.creatureSFX, enemy.dieSFX) = (Add<AudioSource>(enemy), Add<AudioSource>(enemy), Clip("die"));
        enemy.skinnedMeshRenderers = new[] { Add<SkinnedMeshRenderer>(enemy) };
        // The clips are named clip0 to clip6, the names the tests assert. The attack area is a
        // child 1.5 units ahead, scaled by 1.5.
        return Set(enemy, ("audioClips", Enumerable.Range(0, 7).Select(i => Clip("clip" + i)).ToList()), ("deathParticles", Add<ParticleSystem>(enemy)),
            ("turnCompass", Child(enemy, Vector3.zero)), ("attackArea", Child(enemy, new Vector3(0, 0, 1.5f), 1.5f)));
    }

    /// <summary>
    /// Reads _DissolveAmount from the first material of the first skinned renderer. The tests
    /// expect it to reach 1 once dissolving is complete.
    /// </summary>
    protected static float Dissolve(EnemyAI enemy) => enemy.skinnedMeshRenderers[0].materials[0].GetFloat("_DissolveAmount");

    /// <summary>
    /// Steps World for the given seconds in frames of deltaTime, 0.02 s by default.
    /// </summary>
    protected static void Run(float seconds, float deltaTime = 0.02f) => World.Run(seconds, deltaTime);
}
