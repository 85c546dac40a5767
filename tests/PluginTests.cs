/*
 * Checks the plug-in's startup and hooks: binding config values from the file SceneTest writes,
 * loading the physics region prefabs, Harmony patching, registering network prefabs, filling the
 * scrap chests when the ship door opens, and the MathExt helpers for wrapping, choosing and
 * rolling chances.
 */
using System.IO;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Tartarus.Tests;

public class PluginTests : SceneTest
{
    [Fact]
    public void LoadingBindsSettingsFromTheConfigFileAndLoadsThePrefabs()
    {
        Assert.Equal(7, Plugin.ReaperGunDamage.Value);
        // The file holds 250 for the spawn chance, but the bound value reads 100.
        Assert.Equal(100, Plugin.TarotSpawnChance.Value);
        // The bash damage is not in the file, so it reads 25.
        Assert.Equal(25, Plugin.ReaperBashDamage.Value);
        // After loading, the saved file also holds settings and descriptions the written file
        // lacked.
        var saved = File.ReadAllText(configPath);
        Assert.Contains("Enemies can use the initial entrance = True", saved);
        Assert.Contains("The Reaper gun damage = 7", saved);
        Assert.Contains("that brings them to the entrance hub", saved);
        Assert.Equal(new[] { "PhysicsRegion1", "PhysicsRegion2" }, new[] { Plugin.physicsRegion1.name, Plugin.physicsRegion2.name });
        Assert.NotNull(Plugin.physicsRegion1.GetComponent<NetworkObject>());
        // Loading must have patched at least two methods.
        Assert.True(Plugin.Harmony.GetPatchedMethods().Count() >= 2);
    }

    [Fact]
    public void StartingTheGameNetworkManagerRegistersTheThreePrefabs()
    {
        World.Frame(0.02f);

        // After one frame exactly these three prefabs are registered, in this order.
        var names = NetworkManager.Singleton.NetworkPrefabs.Select(p => p.name);
        Assert.Equal(new[] { "PhysicsRegion1", "PhysicsRegion2", "TartarusTeleporter" }, names);
    }

    [Fact]
    public void OpeningTheShipDoorFillsEachChestOnce()
    {
        var scrap = Prefab<GrabbableObject>("Scrap");
        var controller = Add<TartarusInteriorNetworkController>();
        var chests = new[] { new Vector3(1, 0, 0), new Vector3(5, 0, 0) }.Select(p => Add<Transform>(p)).ToList();
        Set(controller, ("scrapChestPositions", chests), ("possibleChestScrap", new System.Collections.Generic.List<GameObject> { scrap.gameObject }));
        var door = Add<HangarShipDoor>();

        // The door is opened twice, yet each chest still gets exactly one item.
        door.SetDoorOpen();
        door.SetDoorOpen();

        var items = Object.FindObjectsOfType<GrabbableObject>();
        Assert.Equal(chests.Select(c => c.position), items.Select(i => i.transform.position));
        Assert.All(items, i => Assert.True(i.scrapValue > 0 && i.GetComponent<NetworkObject>().IsSpawned));
        // The level's scrap total must equal the sum of the spawned items' values.
        Assert.Equal(items.Sum(i => i.scrapValue), RoundManager.Instance.totalScrapValueInLevel);
    }

    [Fact]
    public void OpeningTheShipDoorWithNoControllerDoesNothing()
    {
        Add<HangarShipDoor>().SetDoorOpen();

        Assert.Empty(Object.FindObjectsOfType<GrabbableObject>());
        Assert.Equal(0, RoundManager.Instance.totalScrapValueInLevel);
    }

    [Fact]
    public void MathExtWrapsChoosesAndRollsChances()
    {
        Assert.Equal(1f, MathExt.Wrap(7f, 0, 5));
        Assert.Equal(0.5f, MathExt.Wrap(5.5f, 0, 5));
        // For ints, -1 below the range 0..3 wraps to 3, so the upper bound is part of the range.
        Assert.Equal(3, MathExt.Wrap(-1, 0, 3));
        Assert.Equal(2, MathExt.Wrap(2, 0, 3));
        Assert.Contains(MathExt.Choose(4, 5, 6), new[] { 4, 5, 6 });
        Assert.Equal("a", MathExt.CryptoChoose(new System.Collections.Generic.List<string> { "a" }));
        Assert.Contains(MathExt.CryptoChoose(4, 5, 6), new[] { 4, 5, 6 });
        // A chance of 0 must fail and a chance of 1 must succeed, for both the plain and the
        // crypto roll.
        Assert.False(MathExt.Chance(0) || MathExt.CryptoChance(0));
        Assert.True(MathExt.Chance(1f) && MathExt.CryptoChance(1f));
    }
}
