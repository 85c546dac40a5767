/*
 * Tests the Reaper: stalking and the swing, a gun volley with a turret in the line of fire,
 * magazine refill, the four skills picked by distance and scripted rolls, the ice hold,
 * electrocution in a storm, eye glow colours per attack, and being hurt, dying and dropping its
 * eye. The Reaper helper wires every serialized part and replaces enemyRandom with Rolls, so the
 * branches the Reaper takes are set by the test's values. RunUntil waits for a given state for at
 * most 1000 frames.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Tartarus.Tests;

public class ReaperTests : SceneTest
{
    /// <summary>The Reaper's own rolls: the given values in turn, then 1 (every 1-in-3 roll fails).</summary>
    class Rolls : System.Random
    {
        /// <summary>
        /// Scripted values, consumed in order by Next.
        /// </summary>
        readonly Queue<int> values;
        public Rolls(int[] values) => this.values = new Queue<int>(values);
        /// <summary>
        /// The bounds are ignored, so a scripted value is returned as given whatever range the
        /// caller asks for.
        /// </summary>
        public override int Next(int minValue, int maxValue) => values.Count > 0 ? values.Dequeue() : 1;
    }

    /// <summary>
    /// The index in this array is the skill number: the test matches selectedSkillNum to the
    /// particle named skills[skill], so 0 is Electricity and 2 is Fire.
    /// </summary>
    static readonly string[] skills = { "Electricity", "Ice", "Fire", "Wind" };

    static ReaperEnemyAI Reaper(PlayerControllerB player, params int[] rolls)
    {
        var reaper = Enemy<ReaperEnemyAI>(Vector3.zero);
        (reaper.eyeballMesh, reaper.eyeballLight, reaper.reaperEyePrefab) = (Add<MeshRenderer>(reaper), Add<Light>(reaper), Prefab<GrabbableObject>("ReaperEye"));
        (reaper.leftGunAttackPoint, reaper.rightGunAttackPoint) = (Child(reaper, new Vector3(-0.5f, 1, 0.5f)), Child(reaper, new Vector3(0.5f, 1, 0.5f)));
        (reaper.leftGunFlare, reaper.rightGunFlare, reaper.redAuraParticles) = (Add<ParticleSystem>(reaper), Add<ParticleSystem>(reaper), Add<ParticleSystem>(reaper));
        (reaper.bulletLeft, reaper.bulletRight) = (Add<TrailRenderer>(), Add<TrailRenderer>());
        // Every skill particle prefab carries FollowSelectedPlayer, so the spawned one can be
        // found and its target checked.
        var particles = skills.Select(s => Prefab<FollowSelectedPlayer>(s).gameObject).ToArray();
        (reaper.electricitySkillParticle, reaper.iceSkillParticle, reaper.fireSkillParticle, reaper.windSkillParticle) = (particles[0], particles[1], particles[2], particles[3]);
        reaper.iceBreakSkillParticle = Prefab<Transform>("IceBreak").gameObject;
        // The bullet mask covers layer 0, layer 3 (the layer Player puts players on) and
        // MapHazards, where the turret sits.
        reaper.bulletLayerMask = 1 << 0 | 1 << 3 | 1 << LayerMask.NameToLayer("MapHazards");
        (reaper.timeBeforePlayingShootSound, reaper.timeBeforeShooting, reaper.timeBetweenShots, reaper.bulletAimOffsetY, reaper.swingDistance) = (0.1f, 0.2f, 0.2f, 0.5f, 4);
        World.Frame(0.02f);
        return Set(reaper, ("enemyRandom", new Rolls(rolls)));
    }

    static string[] Sounds(EnemyAI enemy) => enemy.creatureSFX.oneShots.Select(c => c.name).ToArray();

    static void RunUntil(ReaperEnemyAI reaper, ReaperEnemyAI.State state)
    {
        // Allows up to 20 s of 0.02 s frames before asserting that the state was reached.
        for (int i = 0; i < 1000 && reaper.stateType != state; i++) World.Frame(0.02f);
        Assert.Equal(state, reaper.stateType);
    }

    [Fact]
    public void TheReaperStalksAndSwings()
    {
        var player = Player(new Vector3(0, 0, 20));
        var reaper = Reaper(player);
        Assert.Equal(ReaperEnemyAI.State.StickingInFrontOfPlayer, reaper.stateType);
        Run(0.4f);
        // The destination at z 17 is three units short of the player at z 20. Speed is compared as
        // an int against the stalking setting.
        Assert.Equal((Plugin.ReaperStalkingSpeed.Value, new Vector3(0, 0, 17)), ((int)reaper.agent.speed, reaper.agent.destination));

        RunUntil(reaper, ReaperEnemyAI.State.SwingAttackInProgress);
        // 1.6 s completes the swing: bash damage, a push along +z away from the Reaper, one big
        // screen shake, and clip1 followed by clip3.
        Run(1.6f);

        Assert.Equal(100 - Plugin.ReaperBashDamage.Value, player.health);
        Assert.True(player.externalForceAutoFade.z > 0);
        Assert.Equal(new[] { ScreenShakeType.Big }, HUDManager.Instance.shakes);
        Assert.Equal(new[] { "clip1", "clip3" }, Sounds(reaper));
        Assert.Contains("startSwing", reaper.creatureAnimator.triggers);

        // Moving the player 30 units away behind a 20 by 20 wall at 10 units breaks contact, and
        // the Reaper turns to searching.
        player.transform.position = reaper.transform.position + new Vector3(0, 0, 30);
        Box(Add<Transform>(reaper.transform.position + new Vector3(0, 0, 10)), new Vector3(20, 20, 1));
        RunUntil(reaper, ReaperEnemyAI.State.SearchingForPlayer);
    }

    [Fact]
    public void ASwingLandingOnAPlayerWhoDiedMeanwhileHurtsNoOne()
    {
        var player = Player(new Vector3(0, 0, 2));
        var reaper = Reaper(player);
        RunUntil(reaper, ReaperEnemyAI.State.SwingAttackInProgress);
        // The player dies between the swing starting and landing. clip3 still plays, but no push
        // is applied.
        player.KillPlayer(Vector3.zero);

        Run(1.6f);

        Assert.Contains("clip3", Sounds(reaper));
        Assert.Equal(Vector3.zero, player.externalForceAutoFade);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TheReaperShootsAVolley(bool turretInTheWay)
    {
        var player = Player(new Vector3(0, 0, 15));
        // One scripted roll of 0, with both attack timers set high, starts a volley within 0.4 s.
        var reaper = Reaper(player, 0);
        var turret = Add<Turret>(new Vector3(0, 0.5f, 8));
        turret.gameObject.layer = LayerMask.NameToLayer("MapHazards");
        // The turret sits at z 8, between the Reaper and the player at 15. Its box, on the
        // MapHazards layer, is enabled only in the turret row.
        Box(turret, Vector3.one).enabled = turretInTheWay;
        Set(reaper, ("timeSinceShooting", 6f), ("timeSinceAttacking", 2f));
        Run(0.4f);
        Assert.Equal(ReaperEnemyAI.State.GunAttackInProgress, reaper.stateType);

        Run(1.5f);

        // Without the turret, six shots at 7 damage leave 58 health. With it, the player is
        // untouched and six hits of 1 are recorded on the turret.
        Assert.Equal(turretInTheWay ? 100 : 100 - 6 * Plugin.ReaperGunDamage.Value, player.health);
        Assert.Equal(turretInTheWay ? 6 : 0, turret.hits.Count(h => h == 1));
        Assert.Contains("startShoot", reaper.creatureAnimator.triggers);
        Assert.Equal(new[] { "clip0" }, Sounds(reaper));
        Assert.True(reaper.leftGunFlare.isPlaying && reaper.rightGunFlare.isPlaying);
        Assert.False(reaper.bulletLeft.gameObject.activeSelf);
        Assert.Equal((ReaperEnemyAI.State.StickingInFrontOfPlayer, 6f), (reaper.stateType, reaper.bullets));
    }

    [Fact]
    public void AReaperKilledMidVolleyFiresNoMore()
    {
        var player = Player(new Vector3(0, 0, 15));
        var reaper = Reaper(player, 0);
        Set(reaper, ("timeSinceShooting", 6f), ("timeSinceAttacking", 2f));
        // 0.7 s puts the volley underway, and a hit of 3 kills the Reaper. Health between 1 and 99
        // shows some shots landed, and it must not change afterwards.
        Run(0.7f);

        reaper.HitEnemy(3);
        var health = player.health;
        Run(1.5f);

        Assert.InRange(health, 1, 99);
        Assert.Equal(health, player.health);
    }

    [Fact]
    public void TheMagazineRefillsAfterFiveSecondsWithoutFiring()
    {
        var reaper = Reaper(Player(new Vector3(0, 0, 20)));
        // At 2 bullets nothing refills by 4.5 s, but the magazine is back to the maximum by 5.5 s.
        reaper.bullets = 2;
        Run(4.5f);
        Assert.Equal(2f, reaper.bullets);

        Run(1);
        Assert.Equal(Plugin.ReaperMaxBullets.Value, reaper.bullets);
    }

    [Theory]
    [InlineData(5, new[] { 1, 0 }, 3, 10, ScreenShakeType.Small, CauseOfDeath.Unknown)]
    [InlineData(12, new[] { 1, 0, 0 }, 1, 8, ScreenShakeType.Small, CauseOfDeath.Unknown)]
    [InlineData(16, new[] { 1, 0, 1, 0 }, 2, 8, ScreenShakeType.Big, CauseOfDeath.Burning)]
    [InlineData(12, new[] { 1, 0, 1, 1 }, 0, 10, ScreenShakeType.Big, CauseOfDeath.Electrocution)]
    [InlineData(20, new[] { 1, 0 }, 3, 10, ScreenShakeType.Small, CauseOfDeath.Unknown)]
    public void TheReaperCastsTheSkillItsDistanceAndRollsChoose(float distance, int[] rolls, int skill, int damage, ScreenShakeType shake, CauseOfDeath cause)
    {
        var player = Player(new Vector3(0, 0, distance));
        // Health starts at damage + 1, so a skill that deals exactly the listed damage leaves the
        // player at 1.
        player.health = damage + 1;
        var reaper = Reaper(player, rolls);
        // A swing distance of 1 keeps the player out of swing range at every row's distance.
        reaper.swingDistance = 1;
        Set(reaper, ("timeSinceAttacking", 2f));
        // No damage has landed after 2.5 s; the skill hits in the next 0.2 s.
        Run(2.5f);
        Assert.Equal(damage + 1, player.health);

        Run(0.2f);

        Assert.Equal(skill, Get<float>(reaper, "selectedSkillNum"));
        Assert.Contains("startSkill", reaper.creatureAnimator.triggers);
        Assert.Equal(new[] { "clip4" }, Sounds(reaper));
        var particle = Object.FindObjectOfType<FollowSelectedPlayer>();
        Assert.Equal((skills[skill] + "(Clone)", player.transform), (particle.name, particle.targetPlayerTransform));
        Assert.Equal(1, player.health);
        Assert.Equal(new[] { shake }, HUDManager.Instance.shakes);
        // After resetting to 100, only Fire keeps hurting: 5 ticks of its damage over 5.5 s. Wind
        // pushes only when the player is nearer than 10 units.
        player.health = 100;
        Run(5.5f);
        Assert.Equal(skill == 2 ? 100 - 5 * Plugin.ReaperFireDotSkillDamage.Value : 100, player.health);
        if (skill == 3) Assert.Equal(distance < 10, player.externalForceAutoFade.z > 0);
        // electrocutedPlayer points at the player only in the Electricity row.
        Assert.Equal(cause == CauseOfDeath.Electrocution, Get<PlayerControllerB>(reaper, "electrocutedPlayer") == player);
    }

    [Fact]
    public void TheIceHoldsAPlayerUntilTheirHealthChanges()
    {
        var player = Player(new Vector3(0, 0, 12));
        // Rolls 1, 0, 0 at 12 units pick Ice, as in the skill table.
        var reaper = Reaper(player, 1, 0, 0);
        reaper.swingDistance = 1;
        Set(reaper, ("timeSinceAttacking", 2f));
        Run(4);
        Assert.Equal(100 - Plugin.ReaperIceSkillDamage.Value, player.health);

        // While frozen, a move is undone on the next frame. After a health change the player can
        // move, and an IceBreak instance is the last Transform found.
        player.transform.position = new Vector3(3, 0, 12);
        World.Frame(0.02f);
        Assert.Equal(new Vector3(0, 0, 12), player.transform.position);
        player.DamagePlayer(1);
        World.Frame(0.02f);
        player.transform.position = new Vector3(3, 0, 12);
        World.Frame(0.02f);

        Assert.Equal(new Vector3(3, 0, 12), player.transform.position);
        Assert.Equal("IceBreak(Clone)", Object.FindObjectsOfType<Transform>().Last().name);
    }

    [Fact]
    public void AnElectrocutedPlayerTakesMoreBashDamageAndTheirItemsAreWarnedInAStorm()
    {
        // Stormy weather, a StormyWeather component and an outdoor player holding a networked item
        // in slot 1 set up the storm case.
        RoundManager.Instance.currentLevel.currentWeather = LevelWeatherType.Stormy;
        var storm = Add<StormyWeather>();
        var player = Player(new Vector3(0, 0, 2));
        player.isInsideFactory = false;
        player.ItemSlots[1] = Add<GrabbableObject>();
        Add<NetworkObject>(player.ItemSlots[1]);
        var reaper = Reaper(player);
        // Marking the player as electrocuted gives one static warning for their item on the next
        // frame.
        Set(reaper, ("electrocutedPlayer", player));
        World.Frame(0.02f);
        Assert.Equal(new[] { player.ItemSlots[1].GetComponent<NetworkObject>() }, storm.staticElectricityWarnings);

        RunUntil(reaper, ReaperEnemyAI.State.SwingAttackInProgress);
        Run(1.6f);

        // The bash is scaled by the shock multiplier and rounded to an int before it is taken from
        // 100.
        Assert.Equal(100 - (int)Mathf.Round(Plugin.ReaperBashDamage.Value * Plugin.ReaperShockedDamageMultiplier.Value), player.health);
        // The swing must not add a second warning.
        Assert.Single(storm.staticElectricityWarnings);
    }

    [Theory]
    [InlineData(2, 0, "#CBCBCB")]
    [InlineData(3, 0, "#FFA500")]
    [InlineData(4, 0, "#FFEE8C")]
    [InlineData(4, 1, "#48CAE4")]
    [InlineData(4, 2, "#F94449")]
    [InlineData(4, 3, "#BAED91")]
    public void TheEyeGlowsInTheColourOfTheAttack(int state, float skill, string colour)
    {
        var reaper = Reaper(Player(new Vector3(0, 0, 100)));
        var events = Set(Add<ReaperAnimationEventController>(reaper), ("reaperEnemyAI", reaper));
        reaper.stateType = (ReaperEnemyAI.State)state;
        Set(reaper, ("selectedSkillNum", skill));
        // Turns the hex code into the expected Color.
        ColorUtility.TryParseHtmlString(colour, out var expected);

        // The light takes the colour at once. By 1.5 s its intensity is above 15 and the mesh is
        // tinted, with green matched to 2 places. By 4.6 s the light has faded below 0.1 and the
        // mesh is white again.
        events.EyeGlow();
        Assert.Equal(expected, reaper.eyeballLight.color);
        Run(1.5f);
        Assert.True(reaper.eyeballLight.intensity > 15);
        Assert.Equal(expected.g, reaper.eyeballMesh.material.color.g, 2);
        Run(3.1f);

        Assert.True(reaper.eyeballLight.intensity < 0.1f);
        Assert.Equal(Color.white, reaper.eyeballMesh.material.color);
    }

    [Fact]
    public void TheReaperIsHurtThenDiesAndDropsItsEye()
    {
        var reaper = Reaper(Player(new Vector3(0, 0, 100)));
        // A hit of 1 leaves 2 HP; a further hit of 2 kills the Reaper.
        reaper.HitEnemy(1);
        Assert.Equal(2, reaper.enemyHP);
        Assert.Equal(new[] { "clip2" }, Sounds(reaper));
        Assert.Contains("takeDamage", reaper.creatureAnimator.triggers);

        reaper.HitEnemy(2);
        Assert.True(reaper.isEnemyDead);
        Assert.Contains("die", reaper.creatureVoice.oneShots.Select(c => c.name));
        // No eye exists at the moment of death. One has appeared by 0.8 s, spawned, worth the
        // reward value, and added to the level's scrap total.
        Assert.Null(Object.FindObjectOfType<GrabbableObject>());
        Run(0.8f);

        var eye = Object.FindObjectOfType<GrabbableObject>();
        Assert.Equal(("ReaperEye(Clone)", Plugin.ReaperRewardValue.Value), (eye.name, eye.scrapValue));
        Assert.True(eye.GetComponent<NetworkObject>().IsSpawned);
        Assert.Equal(Plugin.ReaperRewardValue.Value, RoundManager.Instance.totalScrapValueInLevel);
        Run(2.4f);
        // Dissolve is complete 3.2 s after death.
        Assert.Equal(1f, Dissolve(reaper));
    }
}
