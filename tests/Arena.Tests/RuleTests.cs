/*
 * Pins down the rules the jobs depend on, partly through the scene and partly by calling
 * components directly with chosen time steps: the slam's radius, when phase 2 fires, which hits
 * the boss ignores, combo timing, the fireball's flight, GameFeel's time scaling and shake, the
 * HUD bar, audio cues, spring chains, and a game without a boss. Direct calls such as
 * GameFeel.Step, the bar's Step, the fireball's Tick and the springs' Step let each result be
 * traced by hand from the dt values passed.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using BossState = ArenaBoss.BossState;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests
{
    static Keyboard Kb => Keyboard.current;

    [Fact]
    public void TheSlamHurtsOnlyInsideItsRadius()
    {
        var game = Arena.Engaged(4);
        var (boss, player) = (game.boss, game.player);
        boss.variedStrikes = false;                     // the plain slam lands straight ahead
        // The slam's reach is measured from radius plus .45 of slamRadius ahead of the boss; the
        // player is placed .05 inside slamRadius of that point, then .05 outside.
        float nose = boss.radius + boss.slamRadius * .45f;
        Assert.True(Arena.PlayUntil(() => boss.State == BossState.Telegraph));
        // Placed during the telegraph, so the player is standing still when the slam comes.
        Arena.Place(game, nose + boss.slamRadius - .05f);
        Assert.True(Arena.PlayUntil(() => boss.State == BossState.Recover));
        Assert.Equal(100 - boss.slamDamage, player.HP);
        Assert.True(Arena.PlayUntil(() => boss.State == BossState.Telegraph));
        Arena.Place(game, nose + boss.slamRadius + .05f);
        Assert.True(Arena.PlayUntil(() => boss.State == BossState.Recover));
        // HP unchanged since the first slam: the one just outside did no damage.
        Assert.Equal(100 - boss.slamDamage, player.HP);
    }

    [Fact]
    public void PhaseTwoComesOnceAtHalfHealthAndStrikesTwice()
    {
        var game = Arena.Engaged(8);
        var boss = game.boss;
        var events = new List<string>();
        boss.OnEvent += events.Add;
        // 49 damage leaves 51 and no phase 2; one more reaches the half and triggers it, putting
        // the boss in Roar with the shock ring shown.
        boss.TakeHit(49, Vector3.zero);
        Assert.False(boss.Phase2);
        boss.TakeHit(1, Vector3.zero);
        Assert.True(boss.Phase2);
        Assert.Equal(BossState.Roar, boss.State);
        Assert.True(boss.shockRing.gameObject.activeSelf);
        // A further hit must not fire phase2 or shockwave again.
        boss.TakeHit(1, Vector3.zero);
        Assert.Single(events, "phase2");
        Assert.Single(events, "shockwave");

        events.Clear();
        Arena.Place(game, 4);
        // In phase 2 the attack up to Recover telegraphs and slams twice.
        Assert.True(Arena.PlayUntil(() => boss.State == BossState.Recover));
        Assert.Equal(2, events.Count(e => e == "telegraph"));
        Assert.Equal(2, events.Count(e => e == "slam"));
    }

    [Fact]
    public void TheBossIgnoresHitsInTheIntroAndAfterDeathAndWinsWhenThePlayerFalls()
    {
        var game = Arena.Load();
        var (boss, player) = (game.boss, game.player);
        // At 1 s the boss is still in the intro and takes no damage.
        Arena.Play(1);
        boss.TakeHit(10, Vector3.zero);
        Assert.Equal(100, boss.HP);
        Assert.True(Arena.PlayUntil(() => boss.State == BossState.Chase));
        // Killing the player turns the boss to Victory within one frame; later hits leave its HP
        // at 100, and the result shows within 5 s.
        player.TakeHit(player.HP);
        Arena.Play(Arena.Frame);
        Assert.Equal(BossState.Victory, boss.State);
        boss.TakeHit(10, Vector3.zero);
        Assert.Equal(100, boss.HP);
        Assert.True(Arena.PlayUntil(() => game.result.enabled, 5));
        Assert.Equal("ZARAKHUL WINS", game.result.text);

        game = Arena.Engaged(4);
        (boss, player) = (game.boss, game.player);
        // Second scene: the boss dies before events are recorded, so the later hit adds nothing
        // and only boss_fall follows within 4 s, the player untouched.
        boss.TakeHit(boss.HP, Vector3.zero);
        var events = new List<string>();
        boss.OnEvent += events.Add;
        boss.TakeHit(10, Vector3.zero);
        Arena.Play(4);
        Assert.Equal(new[] { "boss_fall" }, events);
        Assert.Equal(BossState.Dead, boss.State);
        Assert.Equal(100, player.HP);
    }

    [Fact]
    public void ASwingWhiffsOnADashAwayAndTheComboRestartsOnceItsWindowCloses()
    {
        var game = Arena.Load();
        var player = game.player;
        Arena.Play(.1f);                                // the boss roars and won't strike back
        Arena.Place(game, 4);
        Arena.Click();
        Arena.Play(.1f);
        // S with Space dashes back before the swing's impact, so it lands on nothing and
        // LastHitStep stays 0.
        Arena.Hold(.4f, Kb.sKey, Kb.spaceKey);
        Assert.Equal(0, player.LastHitStep);

        Arena.Place(game, 4);
        Arena.Click();
        // .6 s after each click covers the swing's impact: step 1, then step 2.
        Arena.Play(.6f);
        Assert.Equal(1, player.LastHitStep);
        Arena.Click();
        Arena.Play(.6f);
        Assert.Equal(2, player.LastHitStep);
        Arena.Play(1);                                  // the window lapses
        Arena.Click();
        Arena.Play(.6f);
        // The lapsed window restarts the combo at step 1.
        Assert.Equal(1, player.LastHitStep);
    }

    [Fact]
    public void TheFireballBurstsOnABoxInItsWayAndAtTheEndOfItsFlightAndMissesADodge()
    {
        var game = Arena.Engaged(5);
        var (boss, player, fireball) = (game.boss, game.player, game.boss.fireball);
        // Taken once before anything moves; chest is .95 above the player's feet.
        Vector3 hand = boss.castingHand.position, chest = player.transform.position + Vector3.up * .95f;
        bool burst = false;
        boss.OnEvent += e => burst |= e == "fireball_impact";
        // The camera's forward flattened to the ground, so the fireball starts 3 units ahead of
        // the chest and flies back at it.
        Vector3 ahead = Vector3.ProjectOnPlane(game.cam.transform.forward, Vector3.up).normalized;
        fireball.Launch(chest + ahead * 3, chest, 30);
        // Rolling forward through the orb bursts it and leaves HP at 100; .3 s later the burst has
        // finished and the fireball is inactive.
        Arena.Hold(.2f, Kb.wKey, Kb.spaceKey);          // roll through it
        Assert.True(burst);
        Assert.Equal(100, player.HP);
        Arena.Play(.3f);
        Assert.False(fireball.gameObject.activeSelf);   // the burst has played out

        game.enabled = false;                           // the fight holds; the fireball flies by hand
        // Returns the time of the first Tick that reports the flight over, or NaN if none does
        // within 299 frames.
        float Flight()
        {
            for (int i = 1; i < 300; i++) if (fireball.Tick(Arena.Frame, boss, player)) return i * Arena.Frame;
            return float.NaN;
        }
        // A 3 × 3 box, .2 thick, halfway between hand and chest: the flight ends after half the
        // distance at 12 units a second, with the orb at the wall's z.
        var wall = new GameObject("Wall", typeof(BoxCollider));
        wall.transform.position = Vector3.Lerp(hand, chest, .5f);
        wall.transform.localScale = new Vector3(3, 3, .2f);
        fireball.Launch(hand, chest, 30);
        Assert.Equal(Vector3.Distance(hand, chest) * .5f / 12, Flight(), .05f);
        Assert.Equal(wall.transform.position.z, fireball.orb.position.z, .5f);
        Assert.Equal(100, player.HP);
        Object.Destroy(wall);

        for (int i = 0; i < 15; i++) fireball.Tick(Arena.Frame, boss, player);   // the burst plays out
        // Aimed one unit up, at nothing: the flight ends after 2 s.
        fireball.Launch(hand, hand + Vector3.up, 30);
        Assert.Equal(2, Flight(), .02f);
    }

    [Fact]
    public void HitStopFreezesAndOnlyExtendsSlowMoScalesAndAWeakerShakeWaits()
    {
        // Clears GameFeel's static state carried over from earlier tests.
        GameFeel.Reset();
        GameFeel.HitStop(.1f);
        // The shorter hit-stop does not cut the .1 s one short: .05 and .04 both return 0, and the
        // step that passes .1 s, reaching .14, returns its whole .05.
        GameFeel.HitStop(.02f);
        Assert.Equal(0, GameFeel.Step(.05f));
        Assert.Equal(0, GameFeel.Step(.04f));
        Assert.Equal(.05f, GameFeel.Step(.05f));
        // Slow-mo at .25 for 1 s turns a .1 step into .025.
        GameFeel.SlowMo(.25f, 1);
        Assert.Equal(.025f, GameFeel.Step(.1f), 5);
        GameFeel.HitStop(.1f);
        Assert.Equal(0, GameFeel.Step(.05f));           // hit-stop wins over slow-mo

        GameFeel.Reset();
        // A 1 s shake of strength 1, then a 5 s one of .5: the offset shows at .5 s but is zero at
        // 1.1 s in all.
        GameFeel.AddShake(1, 1);
        GameFeel.AddShake(.5f, 5);
        GameFeel.Step(.5f);
        Assert.NotEqual(Vector3.zero, GameFeel.ShakeOffset());
        GameFeel.Step(.6f);
        Assert.Equal(Vector3.zero, GameFeel.ShakeOffset());
    }

    [Fact]
    public void TheHudBarFlashesHoldsItsTrailThenDrainsAndTakesTheLowColour()
    {
        var bar = Arena.Load().playerBar;
        // ResetBar clears the bar; Step(value, dt) is then called directly with chosen dt.
        bar.ResetBar();
        Vector2 rest = bar.shakeRoot.anchoredPosition;
        // A drop to .6 flashes above .5 and moves the shake root sideways within the first .02 s.
        bar.Step(.6f, .02f);
        Assert.True(bar.flash.color.a > .5f);
        Assert.NotEqual(rest.x, bar.shakeRoot.anchoredPosition.x);
        // After .52 s in all the trail still reads 1; .5 s more lets it drain partway toward .6.
        bar.Step(.6f, .3f);
        bar.Step(.6f, .2f);
        Assert.Equal(1, bar.trail.fillAmount);          // parked for trailDelay
        bar.Step(.6f, .5f);
        Assert.InRange(bar.trail.fillAmount, .61f, .99f);
        // A rise to .9 pulls the trail straight up to .9, and the fill keeps fillColor.
        bar.Step(.9f, .1f);
        Assert.Equal(.9f, bar.trail.fillAmount, 3);      // a heal drags it up
        Assert.Equal(bar.fillColor, bar.fill.color);
        // At .2 the fill takes a different colour.
        bar.Step(.2f, .1f);
        Assert.NotEqual(bar.fillColor, bar.fill.color);
        bar.hot = true;
        bar.Step(.2f, .1f);
        Assert.True(bar.fill.color.b < bar.fillColor.b);  // below the threshold low wins over hot
    }

    [Fact]
    public void ACueWithoutClipsIsSkippedAndTheMusicStartsOnce()
    {
        var game = Arena.Load();
        var audio = game.GetComponent<ArenaAudio>();
        // With no clips the roar plays nothing, yet musicOnRoar still starts the music at the
        // roar.
        audio.cues.Single(c => c.evt == "roar").clips = new AudioClip[0];
        audio.musicMuffled = 0;
        audio.musicOnRoar = true;
        // A constant .5 clip, so any music sample reads .5 × musicVolume.
        audio.music = AudioClip.Create("music", 48000, 1, ArenaAudio.Rate, false);
        audio.music.SetData(Enumerable.Repeat(.5f, 48000).ToArray(), 0);
        audio.BeginOffline(7);
        Arena.Play(7);
        float[] mix = audio.Take(7);
        // Reads the first channel at a time: t × Rate frames, two floats each.
        float At(float t) => mix[(int)(t * ArenaAudio.Rate) * 2];
        Assert.Equal(0, At(.9f));
        float m = .5f * audio.musicVolume;
        Assert.True(At(2) > m * .5f);                    // from the roar
        Assert.Equal(At(2), At(6), 4);                   // the intro doesn't start it again
    }

    [Fact]
    public void SpringChainsStayAboveTheFloorOutOfTheBodyAndWithinTheirBendLimit()
    {
        // A hand-built rig: Body at (0, .2, .05) carrying a capsule of radius .1 and length 1, and
        // three bones hanging from 1.1 up in .45 steps down to y .2.
        var rig = new GameObject("Rig");
        var springs = rig.AddComponent<ArenaSpringBones>();
        var body = new GameObject("Body").transform;
        body.SetParent(rig.transform, false);
        body.localPosition = new Vector3(0, .2f, .05f);
        new GameObject("Neck").transform.SetParent(body, false);
        body.GetChild(0).localPosition = Vector3.up;
        springs.colliders.Add(new ArenaSpringBones.Capsule { bone = body, radius = .1f, length = 1 });
        var bones = new Transform[3];
        for (int i = 0; i < 3; i++)
        {
            bones[i] = new GameObject("Bone" + i).transform;
            bones[i].SetParent(i == 0 ? rig.transform : bones[i - 1], false);
            bones[i].localPosition = i == 0 ? Vector3.up * 1.1f : Vector3.down * .45f;
        }
        var chain = new ArenaSpringBones.Chain { bones = bones };
        springs.chains.Add(chain);
        // Two seconds of 1/60 s steps let the chain settle.
        for (int i = 0; i < 120; i++) springs.Step(Arena.Frame);
        // Every point stays at least half the chain's radius above y 0, with 1e-4 to spare.
        Assert.True(chain.current.All(p => p.y >= chain.radius * .5f - 1e-4f));
        // The bones start at z 0, .05 from the body at z .05 and inside its .1 radius; z below
        // -.05 puts both at least .1 away, outside it.
        Assert.True(chain.current[1].z < -.05f && chain.current[2].z < -.05f);   // shoved off the body's axis

        // After a 3 unit jump in one step, each segment still bends no more than maxAngle, plus .5
        // degree, from straight down.
        rig.transform.position += Vector3.right * 3;
        springs.Step(Arena.Frame);
        for (int i = 1; i < chain.current.Length; i++)
            Assert.True(Vector3.Angle(Vector3.down, chain.current[i] - chain.current[i - 1]) <= chain.maxAngle + .5f);
    }

    [Fact]
    public void AGameWithNoBossStepsAndRBeforeTheResultDoesNothing()
    {
        // An ArenaGame added alone, with no scene, boss or player, must Begin and Step without
        // throwing.
        var lone = new GameObject("Lone").AddComponent<ArenaGame>();
        lone.Begin();
        lone.Step(Arena.Frame);

        var game = Arena.Load();
        // At 1 s there is no result yet, so holding R for two frames keeps the same game and its
        // boss.
        Arena.Play(1);
        Arena.Hold(2 * Arena.Frame, Kb.rKey);
        Assert.Same(game, Object.FindFirstObjectByType<ArenaGame>());
        Assert.True(game.boss);
    }
}
