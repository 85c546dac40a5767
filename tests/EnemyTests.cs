/*
 * Exercises the shadow and wealth-hand enemies in a cleared scene and checks their state changes,
 * animator triggers, one-shot sounds, damage to players, card drops and death dissolve against the
 * plug-in's settings. Each test builds its enemy with a helper that fills in the drop prefabs,
 * places players at chosen distances, advances time with World.Frame or Run, and then asserts what
 * the enemy did. Loops that wait for the Attack state stop after 500 frames, so a transition that
 * never happens fails an assertion instead of hanging the run.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tartarus.Tests;

public class EnemyTests : SceneTest
{
    /// <summary>
    /// Gives the names of the clips played as one-shots on the creatureVoice source, in play order,
    /// so a whole sound sequence can be compared at once.
    /// </summary>
    static string[] Voice(EnemyAI enemy) => enemy.creatureVoice.oneShots.Select(c => c.name).ToArray();

    NormalShadowAI Shadow()
    {
        var shadow = Enemy<NormalShadowAI>(Vector3.zero);
        // Set reaches possibleDrops by reflection, as a scene would. With only the "Drop" card
        // prefab in the list, any card the shadow drops can be identified by the name
        // "Drop(Clone)".
        return Set(shadow, ("possibleDrops", new List<GameObject> { Prefab<TarotCard>("Drop").gameObject }));
    }

    [Fact]
    public void TheNormalShadowHuntsAndSlashesAPlayer()
    {
        var shadow = Shadow();
        var player = Player(new Vector3(0, 0, 20));
        // One 0.02 s frame with the player 20 units away is enough for the shadow to notice them,
        // go to Alert and fire startWalk and then alert.
        World.Frame(0.02f);
        Assert.Equal(new[] { "startWalk", "alert" }, shadow.creatureAnimator.triggers);
        Assert.Equal(NormalShadowAI.State.Alert, shadow.stateType);
        Assert.Equal(("clip6", true), (shadow.creatureSFX.clip.name, shadow.creatureSFX.isPlaying));

        // After 1.6 s the shadow has moved on to Chase. Its destination at z 18 is two units short
        // of the player standing at z 20.
        Run(1.6f);
        Assert.Equal(NormalShadowAI.State.Chase, shadow.stateType);
        Assert.Equal(Plugin.ShadowChaseSpeed.Value, shadow.agent.speed);
        Assert.Equal(new Vector3(0, 0, 18), shadow.agent.destination);

        // Steps until the shadow enters Attack, for at most 500 frames (10 s). Health is still
        // full at that moment, so the slash lands later in the attack.
        for (int i = 0; i < 500 && shadow.stateType != NormalShadowAI.State.Attack; i++) World.Frame(0.02f);
        Assert.Equal(100, player.health);
        // 0.9 s is enough for the slash to connect and for the shadow to return to Chase.
        Run(0.9f);

        Assert.Equal(100 - Plugin.ShadowSlashDamage.Value, player.health);
        Assert.Equal(new[] { "clip0", "clip1", "clip4" }, Voice(shadow));
        Assert.Contains("startAttack", shadow.creatureAnimator.triggers);
        Assert.Equal(NormalShadowAI.State.Chase, shadow.stateType);
    }

    /// <summary>
    /// Each row gives a reason to stop chasing: the player is too far away (2500 or 55 units), a 10
    /// by 10 wall at z 5 blocks the player at 30 units, or the player at 10 units is in the ship
    /// room.
    /// </summary>
    [Theory]
    [InlineData(2500, false, false)]
    [InlineData(55, false, false)]
    [InlineData(30, true, false)]
    [InlineData(10, false, true)]
    public void TheNormalShadowGivesUpTheChase(float distance, bool wall, bool inShip)
    {
        var shadow = Shadow();
        shadow.stateType = NormalShadowAI.State.Chase;
        Player(new Vector3(0, 0, distance)).isInHangarShipRoom = inShip;
        if (wall) Box(Add<Transform>(new Vector3(0, 0, 5)), new Vector3(10, 10, 1));

        // A single frame from Chase is enough for the shadow to drop back to Wander.
        World.Frame(0.02f);

        Assert.Equal(NormalShadowAI.State.Wander, shadow.stateType);
        Assert.Equal(new[] { "startWalk", "wander" }, shadow.creatureAnimator.triggers);
        Assert.Equal("clip5", shadow.creatureSFX.clip.name);
    }

    /// <summary>
    /// The int is cast to NormalShadowAI.State before the hit. State 0 expects stopChase after
    /// takeDamage, and state 2 expects alert.
    /// </summary>
    [Theory]
    [InlineData(0, "stopChase")]
    [InlineData(2, "alert")]
    public void TheNormalShadowIsHurtByAHitThatDoesNotKill(int state, string reaction)
    {
        var shadow = Shadow();
        Player(new Vector3(0, 0, 30));
        World.Frame(0.02f);
        shadow.ChangeStateClientRpc((NormalShadowAI.State)state);

        // A hit of 1 is expected to leave enemyHP at 2, so the shadow survives and plays only
        // clip2.
        shadow.HitEnemy(1);
        Run(1.1f);

        Assert.Equal(2, shadow.enemyHP);
        Assert.Equal(new[] { "clip2" }, Voice(shadow));
        Assert.Equal(new[] { "startWalk", "takeDamage", reaction }, shadow.creatureAnimator.triggers);
        Assert.False(shadow.isEnemyDead);
    }

    [Fact]
    public void TheNormalShadowDiesDroppingACardAndDissolves()
    {
        var shadow = Shadow();
        var player = Player(new Vector3(0, 0, 2));
        shadow.stateType = NormalShadowAI.State.Chase;
        // Starting in Chase with the player 2 units away, the shadow reaches Attack quickly. The
        // kill comes 0.6 s into the attack, and the final health check shows the slash never
        // landed.
        for (int i = 0; i < 500 && shadow.stateType != NormalShadowAI.State.Attack; i++) World.Frame(0.02f);
        Run(0.6f);

        // A hit of 3 is enough to kill the shadow.
        shadow.HitEnemy(3);

        Assert.True(shadow.isEnemyDead);
        var card = Object.FindObjectOfType<TarotCard>();
        // The shadow's card is expected to have rarity 4. The spawned card must also be a
        // network-spawned object.
        Assert.Equal(("Drop(Clone)", 4), (card.name, card.tarotRarity));
        Assert.True(card.GetComponent<Unity.Netcode.NetworkObject>().IsSpawned);
        Assert.Contains("KillEnemy", shadow.creatureAnimator.triggers);
        Assert.Contains("clip3", Voice(shadow));
        Run(1.5f);
        // Dissolve is about halfway after 1.5 s and complete (1) after 3.1 s in total.
        Assert.InRange(Dissolve(shadow), 0.4f, 0.6f);
        Run(1.6f);
        Assert.Equal(1f, Dissolve(shadow));
        Assert.Equal(100, player.health);
    }

    WealthHandEnemyAI WealthHand()
    {
        var hand = Enemy<WealthHandEnemyAI>(Vector3.zero);
        // Three AINode-tagged nodes are placed at z -30, x 30 and z 40 around the hand at the
        // origin, so the farthest node from any player position can be worked out by hand.
        foreach (var node in new[] { new Vector3(0, 0, -30), new Vector3(30, 0, 0), new Vector3(0, 0, 40) })
            Add<Transform>(node, "Node").gameObject.tag = "AINode";
        // worldTarot is the alternative drop, used when the world tarot roll succeeds.
        return Set(hand, ("possibleDrops", new List<GameObject> { Prefab<TarotCard>("Drop").gameObject }), ("worldTarot", Prefab<TarotCard>("World").gameObject));
    }

    [Fact]
    public void TheWealthHandFleesToTheNodeFarthestFromThePlayer()
    {
        var hand = WealthHand();
        // With no player present, the first frame sets wander speed and heads for the node at z
        // -30.
        World.Frame(0.02f);
        Assert.Equal(Plugin.WealthHandWanderSpeed.Value, hand.agent.speed);
        Assert.Equal(new Vector3(0, 0, -30), hand.agent.destination);

        // From a player at z 10 the node distances are 40 (z -30), about 31.6 (x 30) and 30 (z
        // 40). The hand should alert, stop at speed 0, and then flee toward z -30.
        var player = Player(new Vector3(0, 0, 10));
        Run(0.4f);
        Assert.Equal(new[] { "startWalk", "alert" }, hand.creatureAnimator.triggers);
        Assert.Equal(new[] { "clip0" }, Voice(hand));
        Run(0.3f);
        Assert.Equal((WealthHandEnemyAI.State.Alert, 0f), (hand.stateType, hand.agent.speed));

        Run(1.2f);
        Assert.Equal((WealthHandEnemyAI.State.Run, (float)Plugin.WealthHandFleeSpeed.Value), (hand.stateType, hand.agent.speed));
        Assert.Equal(new Vector3(0, 0, -30), hand.agent.destination);

        // From z -20 the distances become 10, about 36.1 and 60, so the new flee target is the
        // node at z 40.
        player.transform.position = new Vector3(0, 0, -20);
        Run(0.7f);
        Assert.Equal(new Vector3(0, 0, 40), hand.agent.destination);
        Run(3.5f);
        // After 3.5 s of running the hand has stopped fleeing, and its last trigger is wander.
        Assert.Equal("wander", hand.creatureAnimator.triggers.Last());

        // A second player, client 1, is placed 3 units ahead of the hand on z. Within 0.4 s
        // ownership of the hand's NetworkObject is expected to pass to that client.
        Player(new Vector3(0, 0, hand.transform.position.z + 3), 1);
        Run(0.4f);
        Assert.Equal(1ul, hand.NetworkObject.OwnerClientId);
    }

    /// <summary>
    /// With a world chance of 0 the normal drop comes with rarity 13, which is the value SceneTest
    /// writes to the config file. With a chance of 100 the World card comes with rarity 20.
    /// </summary>
    [Theory]
    [InlineData(0, "Drop(Clone)", 13)]
    [InlineData(100, "World(Clone)", 20)]
    public void TheWealthHandDiesDroppingItsRewardAndDissolves(int worldChance, string drop, int rarity)
    {
        var hand = WealthHand();
        Plugin.WorldTarotSpawnChance.Value = worldChance;
        // Seeding Unity's Random makes the drop roll repeatable.
        Random.InitState(1);
        World.Frame(0.02f);

        hand.HitEnemy(3);

        Assert.True(hand.isEnemyDead);
        var card = Object.FindObjectOfType<TarotCard>();
        Assert.Equal((drop, rarity), (card.name, card.tarotRarity));
        // The expected sound order is the hurt clip, then clip1, then the die clip.
        Assert.Equal(new[] { "clip2", "clip1", "die" }, Voice(hand));
        Run(3.1f);
        Assert.Equal(1f, Dissolve(hand));

        // Calls the death RPC 300 more times. Every card found afterwards must still match the
        // expected drop; only names and rarity are checked, not how many cards exist.
        for (int i = 0; i < 300; i++)
            hand.DeathServerRpc();
        Assert.All(Object.FindObjectsOfType<TarotCard>(), c => Assert.Equal((drop, rarity), (c.name, c.tarotRarity)));
    }
}
