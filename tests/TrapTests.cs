/*
 * Tests three traps: a purple-idol flood trap, a tentacle that grabs players, and a pressure plate
 * that fires a spear. Each test builds its room from components, advances time with World.Frame
 * for one short step or Run for longer spans, and then checks animator triggers, one-shot sounds,
 * plate height and player death. The builders FloodRoom, Tentacle and SpearRoom fill members by
 * name through Set. Tests read those members back through Get, so a renamed member must change in
 * both places.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace Tartarus.Tests;

public class TrapTests : SceneTest
{
    /// <summary>
    /// These clips are kept as fields because the flood test compares the door's one-shots against
    /// these exact clip instances.
    /// </summary>
    readonly AudioClip close = Clip("close"), shift = Clip("shift");

    (Block2FloodTrapController trap, PurpleIdol idol) FloodRoom()
    {
        var idol = Add<PurpleIdol>(new Vector3(0, 0, 0));
        idol.gameObject.layer = 6;
        Box(idol, Vector3.one);
        Set(idol, ("animator", Add<Animator>(idol)), ("pickupSource", Add<AudioSource>(idol)), ("pickupSound", Clip("pickup")));
        var trap = Add<Block2FloodTrapController>(new Vector3(20, 0, 0));
        // Two face sources are given so that the volume check in the flood test covers more than
        // one source.
        var faces = new List<AudioSource> { Add<AudioSource>(), Add<AudioSource>() };
        Set(trap, ("faceAudioSources", faces), ("doorAudioSource", Add<AudioSource>(trap)), ("m_Animator", Add<Animator>(trap)),
            ("purpleIdolDetectBox", Add<Transform>(Vector3.zero)), ("doorCloseSound", close), ("tentaclesShiftSound", shift));
        return (trap, idol);
    }

    [Fact]
    public void TakingTheIdolStartsTheFloodTrapOnce()
    {
        var (trap, idol) = FloodRoom();
        var animator = Get<Animator>(trap, "m_Animator");
        Run(3);

        idol.transform.position = new Vector3(0, 1, 0);
        World.Frame(0.02f);
        // A single 0.02 s frame after moving the idol is enough to fire FloodStart once Run(3) has
        // passed the trap's two-second start-up window.
        Assert.Equal(new[] { "FloodStart" }, animator.triggers);
        // The door is expected to play the close clip before the shift clip, in that order.
        Assert.Equal(new[] { close, shift }, Get<AudioSource>(trap, "doorAudioSource").oneShots);
        Run(0.3f);
        // After 0.3 s more, every face source is expected to have a volume of 0.3.
        Assert.All(Get<List<AudioSource>>(trap, "faceAudioSources"), s => Assert.Equal(0.3f, s.volume));

        // Moving the idol a second time must not fire the trap again, so exactly one trigger is
        // expected.
        idol.transform.position = new Vector3(0, 2, 0);
        Run(1);
        Assert.Single(animator.triggers);
    }

    [Fact]
    public void AnIdolMovedInTheFirstTwoSecondsFiresTheTrapOnceTheyPass()
    {
        var (trap, idol) = FloodRoom();
        // The idol moves at 1.5 s, yet nothing fires at 1.9 s. At 2.1 s FloodStart appears, so the
        // move is held back and acted on only after the first two seconds.
        Run(1.5f);
        idol.transform.position = new Vector3(0, 1, 0);

        Run(0.4f);
        Assert.Empty(Get<Animator>(trap, "m_Animator").triggers);
        Run(0.2f);
        Assert.Equal(new[] { "FloodStart" }, Get<Animator>(trap, "m_Animator").triggers);
    }

    [Fact]
    public void ThePurpleIdolActivatesOnceWhenFirstHeld()
    {
        var (_, idol) = FloodRoom();
        World.Frame(0.02f);
        // An idol that has not been held gets no trigger, even after a frame.
        Assert.Empty(Get<Animator>(idol, "animator").triggers);

        // Setting hasBeenHeld is expected to produce one Activate trigger and exactly one pickup
        // sound.
        idol.hasBeenHeld = true;
        Run(0.1f);

        Assert.Equal(new[] { "Activate" }, Get<Animator>(idol, "animator").triggers);
        Assert.Single(Get<AudioSource>(idol, "pickupSource").oneShots);
    }

    Block2TentacleController Tentacle()
    {
        var tentacle = Add<Block2TentacleController>(new Vector3(0, 0, 0));
        // The 4 by 4 by 4 trigger box is centred on the origin, so its half-size is 2: players at
        // x = 1 or -1 are inside it, and players at x = 10 or -10 are outside.
        Box(tentacle, new Vector3(4, 4, 4), trigger: true);
        return Set(tentacle, ("audioSource", Add<AudioSource>(tentacle)), ("animator", Add<Animator>(tentacle)),
            ("tentacleAttack", Clip("attack")), ("tentacleSearch", Clip("search")), ("grabPosition", Add<Transform>(new Vector3(0, 5, 0))));
    }

    [Fact]
    public void TheTentacleGrabsAndKillsAPlayerStandingInIt()
    {
        var tentacle = Tentacle();
        var animator = Get<Animator>(tentacle, "animator");
        var player = Player(new Vector3(1, 0, 0));
        World.Frame(0.02f);
        // On the first frame the tentacle only triggers Explore; the player is still alive.
        Assert.Equal(new[] { "Explore" }, animator.triggers);
        Assert.False(player.isPlayerDead);

        Run(0.7f);
        // By 0.7 s the player is dead, and the search sound came before the attack sound.
        Assert.True(player.isPlayerDead);
        Assert.Equal(new[] { "search", "attack" }, Get<AudioSource>(tentacle, "audioSource").oneShots.Select(c => c.name));
        var grab = Get<Transform>(tentacle, "grabPosition");
        Assert.Equal(grab, player.deadBody.attachedTo);
        // The body is attached to grabPosition by body part 6 and moved onto that transform's
        // position. grabbingPlayer is false again by this point.
        Assert.Equal(player.deadBody.bodyParts[6], player.deadBody.attachedLimb);
        Assert.Equal(grab.position, player.deadBody.bodyParts[6].transform.position);
        Assert.False(animator.GetBool("grabbingPlayer"));

        // Five seconds later the body is detached and its object is deactivated.
        Run(5);
        Assert.Null(player.deadBody.attachedTo);
        Assert.False(player.deadBody.gameObject.activeSelf);
    }

    [Fact]
    public void ATentacleTakesOnePlayerOnly()
    {
        var tentacle = Tentacle();
        Player(new Vector3(1, 0, 0));
        Run(1);
        // The second player appears outside the box after the first kill, then walks in at 5 s.
        // The tentacle is expected to stay idle: one Explore trigger in total, and the second
        // player survives.
        var second = Player(new Vector3(-10, 0, 0), 1);
        Run(4);

        second.transform.position = new Vector3(-1, 0, 0);
        Run(2);

        Assert.Single(Get<Animator>(tentacle, "animator").triggers, "Explore");
        Assert.False(second.isPlayerDead);
    }

    [Fact]
    public void ASearchThatFindsNoOneWarnsTheNextPlayerAgain()
    {
        var tentacle = Tentacle();
        var player = Player(new Vector3(1, 0, 0));
        World.Frame(0.02f);
        // The player leaves after the first frame, so the search finds no one.
        player.transform.position = new Vector3(10, 0, 0);
        Run(5);

        player.transform.position = new Vector3(1, 0, 0);
        Run(0.2f);
        Assert.False(player.isPlayerDead);
        // When the player returns, a second Explore is triggered, and the kill follows within 0.7
        // s as in the grab test.
        Assert.Equal(new[] { "Explore", "Explore" }, Get<Animator>(tentacle, "animator").triggers);
        Run(0.5f);
        Assert.True(player.isPlayerDead);
    }

    (Block4PressurePlateController plate, Block4SpearController spear) SpearRoom()
    {
        var trap = Add<Block4TileTrapController>();
        // Two spears are built so the test can show that plate number 1 fires the spear at index
        // 1, which is the one returned, and not the spear at index 0.
        var spears = new[] { 0, 1 }.Select(i =>
        {
            var spear = Add<Block4SpearController>();
            spear.animator = Add<Animator>(spear);
            spear.spearSource = Add<AudioSource>(spear);
            spear.spearReleasePointSource = Add<AudioSource>();
            spear.spearHitSound = Clip("hit");
            return spear;
        }).ToList();
        trap.block4SpearControllers = spears;
        var plate = Add<Block4PressurePlateController>(new Vector3(0, 0, 0));
        // The plate is parented under the tile trap whose block4SpearControllers holds the spears.
        plate.transform.SetParent(trap.transform);
        Box(plate, new Vector3(2, 0.2f, 2), trigger: true);
        plate.audioSource = Add<AudioSource>(plate);
        (plate.pressSound, plate.releaseSound, plate.plateNum) = (Clip("press"), Clip("release"), 1);
        return (plate, spears[1]);
    }

    [Fact]
    public void APressurePlateReleasesItsSpear()
    {
        var (plate, spear) = SpearRoom();
        var player = Player(new Vector3(10, 0, 0));
        World.Frame(0.02f);

        player.transform.position = new Vector3(0, 1, 0);
        World.Frame(0.02f);
        Assert.Equal(new[] { "press" }, plate.audioSource.oneShots.Select(c => c.name));
        Assert.Equal(new[] { "TriggerSpear" }, spear.animator.triggers);
        // Pressing plays the press sound, triggers TriggerSpear, and starts both of the spear's
        // audio sources at once.
        Assert.True(spear.spearSource.isPlaying && spear.spearReleasePointSource.isPlaying);

        Run(3);
        // After 3 s the plate sits 0.08 below its start height, checked to three decimals. The
        // spear's looping source has stopped, and its hit sound has played once.
        Assert.Equal(-0.08f, plate.transform.position.y, 3);
        Assert.False(spear.spearSource.isPlaying);
        Assert.Equal(new[] { "hit" }, spear.spearSource.oneShots.Select(c => c.name));

        player.transform.position = new Vector3(10, 0, 0);
        Run(3);
        Assert.Equal("release", plate.audioSource.oneShots.Last().name);
        // When the player steps off, the plate plays release and rises back to 0.
        Assert.Equal(0f, plate.transform.position.y, 3);
    }

    [Fact]
    public void APlatePressedAgainReleasesNothingAndRisesWhenTheLastPlayerLeaves()
    {
        var (plate, spear) = SpearRoom();
        var first = Player(new Vector3(0, 1, 0));
        var second = Player(new Vector3(10, 0, 0), 1);
        Run(1);
        first.transform.position = new Vector3(10, 5, 0);
        Run(2);

        // Both players step on together after the first has left. The plate then stays down while
        // either player remains on it, and rises only after the second player leaves.
        first.transform.position = second.transform.position = new Vector3(0, 1, 0);
        Run(2);
        first.transform.position = new Vector3(10, 5, 0);
        Run(2);
        Assert.Equal(-0.08f, plate.transform.position.y, 3);
        second.transform.position = new Vector3(10, 0, 0);
        Run(3);

        Assert.Equal(0f, plate.transform.position.y, 3);
        // The spear fires only on the first press. Across all the entries, three press sounds are
        // expected in total.
        Assert.Single(spear.animator.triggers);
        Assert.Equal(3, plate.audioSource.oneShots.Count(c => c.name == "press"));
    }

    [Fact]
    public void ASpearKillsAndPinsAPlayer()
    {
        var detect = Add<Block4SpearDetect>();
        Box(detect, new Vector3(2, 2, 2), trigger: true);
        var pin = Add<Transform>(new Vector3(0, 3, 0));
        Set(detect, ("audioSource", Add<AudioSource>(detect)), ("spearStabSound", Clip("stab")), ("grabPosition", pin));
        var player = Player(new Vector3(0.5f, 0, 0));
        // Both players stand inside the 2 by 2 by 2 detect box, which is centred on the origin.
        // Only one stab sound is expected.
        Player(new Vector3(-0.5f, 0, 0), 1);

        Run(0.2f);

        Assert.True(player.isPlayerDead);
        Assert.Equal("stab", Assert.Single(Get<AudioSource>(detect, "audioSource").oneShots).name);
        Assert.Equal(pin, player.deadBody.attachedTo);
        Assert.Equal(player.deadBody.bodyParts[6], player.deadBody.attachedLimb);
        // The dead player is pinned to the pin transform by body part 6, matches its position
        // exactly, and can still be grabbed back by players.
        Assert.True(player.deadBody.canBeGrabbedBackByPlayers && player.deadBody.matchPositionExactly);
    }
}
