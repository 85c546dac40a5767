/*
 * Covers the interior pieces: breakable objects that drop tarot cards by floor and chance, the
 * moon entry animation and its play count, the enemy entrance that warps enemies between two
 * colliders, and three small helpers that spawn a physics region, teleport the local player and
 * follow a player. The helper methods build each object with the fields a scene would set. Each
 * test then sets Plugin config values, seeds Random where chance matters, steps frames and asserts
 * the outcome.
 */
using System.Collections.Generic;
using System.Linq;
using LethalLevelLoader;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace Tartarus.Tests;

public class InteriorTests : SceneTest
{
    /// <summary>
    /// A bare EnemyAI subclass that gives the entrance tests an enemy with a position and an agent.
    /// </summary>
    class Enemy : EnemyAI { }

    BreakableObject Breakable()
    {
        var breakable = Add<BreakableObject>(new Vector3(3, 0, 0));
        Add<Animator>(breakable);
        Add<AudioSource>(breakable);
        // The Light is parented to the breakable at y 1. The world tarot test expects the card at
        // (3, 1, 0), the light's position, not at the breakable's (3, 0, 0).
        var light = Add<Light>(new Vector3(3, 1, 0));
        light.transform.SetParent(breakable.transform);
        Set(breakable, ("breakSound", Clip("break")), ("worldTarot", Prefab<TarotCard>("World").gameObject));
        // Blocks 1 to 6 each get one prefab, named Card1 to Card6, so a dropped card's name shows
        // which block's list it came from.
        for (int block = 1; block <= 6; block++)
            Set(breakable, ("possibleDropsBlock" + block, new List<GameObject> { Prefab<TarotCard>("Card" + block).gameObject }));
        // Adds the interior controller, which the floor test reaches through
        // TartarusInteriorController.Instance.
        Add<TartarusInteriorController>();
        return breakable;
    }

    /// <summary>
    /// Hits through the IHittable interface with force 1, a forward direction, no player and true.
    /// </summary>
    static void Hit(BreakableObject breakable) => ((IHittable)breakable).Hit(1, Vector3.forward, null, true);

    [Fact]
    public void ABreakableObjectBreaksAndDropsTheWorldTarot()
    {
        var breakable = Breakable();
        Plugin.TarotSpawnChance.Value = 100;
        Plugin.WorldTarotSpawnChance.Value = 100;
        // Lets the new components run their first frame before the hit.
        World.Frame(0.02f);

        Hit(breakable);

        Assert.Equal(new[] { "Break" }, breakable.GetComponent<Animator>().triggers);
        Assert.Equal("break", breakable.GetComponent<AudioSource>().oneShots.Single().name);
        var card = Object.FindObjectOfType<TarotCard>();
        Assert.Equal(("World(Clone)", 20), (card.name, card.tarotRarity));
        Assert.True(card.GetComponent<NetworkObject>().IsSpawned);
        Assert.Equal(new Vector3(3, 1, 0), card.transform.position);
    }

    [Fact]
    public void AHitOnBlockThreeDropsThatBlocksCard()
    {
        var breakable = Breakable();
        // Six 50-unit trigger boxes sit at z 0, 100, … 500. The box at index i covers z from
        // 100i-25 to 100i+25.
        var blocks = Enumerable.Range(0, 6).Select(i => Box(Add<Transform>(new Vector3(0, 0, 100 * i)), new Vector3(50, 50, 50), true)).ToList();
        Set(TartarusInteriorController.Instance, ("blockAreas", blocks));
        var player = Player(new Vector3(0, 0, 100));
        (Plugin.TarotSpawnChance.Value, Plugin.WorldTarotSpawnChance.Value) = (100, 0);
        Random.InitState(1);

        // At z 100 the player is inside the box at index 1 and the floor reads 1. At z 150 they
        // are between boxes and the floor keeps reading 1. At z 210 they are inside the box at
        // index 2, and the hit then drops Card3 with rarity 2.
        World.Frame(0.02f);
        Assert.Equal(1, TartarusInteriorController.Instance.currTartarusFloor);
        player.transform.position = new Vector3(0, 0, 150);
        World.Frame(0.02f);
        Assert.Equal(1, TartarusInteriorController.Instance.currTartarusFloor);
        player.transform.position = new Vector3(0, 0, 210);
        World.Frame(0.02f);
        Hit(breakable);

        var card = Object.FindObjectOfType<TarotCard>();
        Assert.Equal(("Card3(Clone)", 2), (card.name, card.tarotRarity));
    }

    [Fact]
    public void ABreakableObjectDropsCardsAtItsPercentChancesAndAlwaysBreaks()
    {
        var breakable = Breakable();
        Plugin.TarotSpawnChance.Value = 0;
        Random.InitState(1);
        World.Frame(0.02f);

        // At 0 % chance all 300 hits still break the object, giving 300 Break triggers, and no
        // card is dropped.
        for (int i = 0; i < 300; i++)
            Hit(breakable);
        Assert.Equal(300, breakable.GetComponent<Animator>().triggers.Count);
        Assert.Null(Object.FindObjectOfType<TarotCard>());

        (Plugin.TarotSpawnChance.Value, Plugin.WorldTarotSpawnChance.Value) = (30, 0);
        // At 30 % about 90 of 300 hits should drop a card, and the range of 70 to 110 allows for
        // the spread. A world chance of 0 rules out the World card.
        for (int i = 0; i < 300; i++)
            Hit(breakable);
        var cards = Object.FindObjectsOfType<TarotCard>();
        Assert.InRange(cards.Length, 70, 110);
        Assert.DoesNotContain(cards, c => c.name == "World(Clone)");
    }

    EnterAnimationController EnterAnimation()
    {
        // The controller gets its own AudioSource, and the Animator is assigned to it directly.
        var controller = Add<EnterAnimationController>();
        Add<AudioSource>(controller);
        controller.animator = Add<Animator>(controller);
        World.Frame(0.02f);
        // Raising the scrap-spawned event twice checks that the second raise adds no further
        // trigger.
        DungeonManager.GlobalDungeonEvents.onSpawnedScrapObjects.Invoke();
        DungeonManager.GlobalDungeonEvents.onSpawnedScrapObjects.Invoke();
        return controller;
    }

    [Fact]
    public void TheMoonEntryAnimationPlaysOnceWhenScrapSpawns()
    {
        (Plugin.TartarusMoonEntryAnimation.Value, Plugin.TartarusMoonEntryAnimationPlayCount.Value, Plugin.moonEntryPlayCount) = (true, 2, 1);

        var controller = EnterAnimation();

        Assert.Equal(new[] { "playAnimation" }, controller.animator.triggers);
        Assert.True(controller.GetComponent<AudioSource>().isPlaying);
        // One play raises the stored count from 1 to 2.
        Assert.Equal(2, Plugin.moonEntryPlayCount);
    }

    [Fact]
    public void TheMoonEntryAnimationStaysOffOrPastItsCount()
    {
        (Plugin.TartarusMoonEntryAnimation.Value, Plugin.TartarusMoonEntryAnimationPlayCount.Value, Plugin.moonEntryPlayCount) = (true, 1, 1);
        // The stored count already equals the limit of 1, so nothing plays.
        Assert.Empty(EnterAnimation().animator.triggers);

        (Plugin.TartarusMoonEntryAnimation.Value, Plugin.moonEntryPlayCount) = (false, 0);
        // With the setting off nothing plays, and the count stays at 0.
        Assert.Empty(EnterAnimation().animator.triggers);
        Assert.Equal(0, Plugin.moonEntryPlayCount);
    }

    EnemyEntranceController Entrance(int useChance)
    {
        (Plugin.EnemyEntranceTeleport.Value, Plugin.EnemyEntranceTeleportUseChance.Value) = (true, useChance);
        var entrance = Add<EnemyEntranceController>();
        // The entrance is a 1-unit box at the origin, and the exit is a 1-unit box at x 100.
        entrance.entranceCollider = Box(Add<Transform>(new Vector3(0, 0, 0)), Vector3.one);
        entrance.exitCollider = Box(Add<Transform>(new Vector3(100, 0, 0)), Vector3.one);
        return entrance;
    }

    /// <summary>
    /// Each enemy's NavMeshAgent has speed 0, so only a warp can change its position. Each enemy is
    /// also registered in RoundManager.Instance.SpawnedEnemies.
    /// </summary>
    static List<Enemy> Enemies(params int[] xs) => xs.Select(x =>
    {
        var enemy = Add<Enemy>(new Vector3(x, 0, 0));
        Add<NavMeshAgent>(enemy).speed = 0;
        RoundManager.Instance.SpawnedEnemies.Add(enemy);
        return enemy;
    }).ToList();

    [Fact]
    public void EnemiesAreWarpedBetweenTheEntranceAndTheExit()
    {
        Entrance(100);
        var enemies = Enemies(5, 95, 50);

        Run(1.1f);

        // The enemy at x 5, beside the entrance, ends at 100. The one at 95, beside the exit, ends
        // at 0. The one at 50 stays put. The two warped enemies also get their agent destination
        // set to their new x.
        Assert.Equal(new[] { 100f, 0f, 50f }, enemies.Select(e => e.transform.position.x));
        Assert.Equal(new[] { 100f, 0f }, enemies.Take(2).Select(e => e.agent.destination.x));
    }

    [Fact]
    public void TheEnemyEntranceIsOffWithItsSettingAndWarpsNoneAtZeroChance()
    {
        Plugin.EnemyEntranceTeleport.Value = false;
        var off = Add<EnemyEntranceController>();
        World.Frame(0.02f);
        // With the setting off, the controller deactivates its own GameObject within one frame.
        Assert.False(off.gameObject.activeSelf);

        // An interval of 0 lets checks run over the whole 8 s, yet a 0 % chance means the enemy at
        // x 5 is never warped.
        Entrance(0).checkTeleportInterval = 0;
        var enemy = Enemies(5).Single();
        Random.InitState(1);
        Run(8f);

        Assert.Equal(5f, enemy.transform.position.x);
    }

    [Fact]
    public void ParentToTargetSpawnsThePhysicsRegionUnderItsParent()
    {
        var parent = Add<NetworkObject>(new Vector3(1, 0, 0));
        var spawner = Add<ParentToTarget>(new Vector3(4, 2, 0));
        spawner.specifiedParent = parent.transform;
        World.Frame(0.02f);

        // The region appears as the parent's first child. It sits at the spawner's position (4, 2,
        // 0), not the parent's, and both the region and the parent are network-spawned.
        var region = parent.transform.GetChild(0);
        Assert.Equal("PhysicsRegion1(Clone)", region.name);
        Assert.Equal(new Vector3(4, 2, 0), region.position);
        Assert.True(parent.IsSpawned && region.GetComponent<NetworkObject>().IsSpawned);
    }

    [Fact]
    public void NormalTeleportMovesTheLocalPlayerToItsPoint()
    {
        var player = Player(Vector3.zero);
        // telePoint is set by reflection to a Transform at (7, 1, 3).
        var teleport = Set(Add<NormalTeleport>(), ("telePoint", Add<Transform>(new Vector3(7, 1, 3))));

        teleport.Teleport();

        Assert.Equal(new Vector3(7, 1, 3), player.transform.position);
    }

    [Fact]
    public void FollowSelectedPlayerStaysTwoUnitsAboveItsTarget()
    {
        var player = Player(Vector3.zero);
        var follower = Add<FollowSelectedPlayer>();
        follower.targetPlayerTransform = player.transform;
        World.Frame(0.02f);
        player.transform.position = new Vector3(5, 0, 5);
        World.Frame(0.02f);

        // After the target moves to (5, 0, 5), the follower sits at y 2 above it one frame later.
        Assert.Equal(new Vector3(5, 2, 5), follower.transform.position);
    }
}
