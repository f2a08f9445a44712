using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using BossState = ArenaBoss.BossState;

/// <summary>One test a job of ../shared/jobs.md, on the scene that the host builds.</summary>
public class JobTests
{
    static Keyboard Kb => Keyboard.current;

    [Fact]
    public void APersonPlaysTheFightAndPressesRToRetry()
    {
        var game = Arena.Load();
        var (boss, player) = (game.boss, game.player);
        // After 2.5 s of the intro the boss's name card is fully shown.
        Arena.Play(2.5f);
        Assert.Equal(1, game.nameCard.alpha, 3);
        // PlayUntil gives up after 30 s by default and returns false, so each Assert.True fails
        // the test instead of hanging it.
        Assert.True(Arena.PlayUntil(() => boss.State == BossState.Chase));
        // W walks toward the boss, relative to the camera behind the player.
        Kb.wKey.Press();
        // W stays down until the boss starts a telegraph; a z above -4 shows the walk carried the
        // player forward.
        Assert.True(Arena.PlayUntil(() => boss.State == BossState.Telegraph));
        Kb.wKey.Release();
        Assert.True(player.transform.position.z > -4);
        // A with Space dodges out of the ring, to the boss's left.
        Arena.Hold(.5f, Kb.aKey, Kb.spaceKey);
        Assert.Equal(1, player.LeftDodges);
        // Reaching Recover with HP still 100 shows the telegraphed strike missed the dodging
        // player.
        Assert.True(Arena.PlayUntil(() => boss.State == BossState.Recover));
        Assert.Equal(100, player.HP);
        // Back in reach, three clicks chain the combo.
        Kb.wKey.Press();
        // Apart measures on the ground plane, ignoring height, so the walk stops once the two are
        // under 4.3 apart.
        Assert.True(Arena.PlayUntil(() => Arena.Apart(game) < 4.3f));
        Kb.wKey.Release();
        var slashes = new List<string>();
        // Subscribed after the walk, so only the combo's swing and heavy-hit events are recorded.
        player.OnEvent += e => { if (e.StartsWith("slash") || e == "hit_heavy") slashes.Add(e); };
        // Each Click holds the button for one frame, then .3 s follows, so the three presses come
        // .3 s apart and chain into three steps.
        for (int i = 0; i < 3; i++) { Arena.Click(); Arena.Play(.3f); }
        Arena.Play(1);
        Assert.Equal(3, player.LongestCombo);
        // The first two swings report slash, the third slash_heavy, and only its landing reports
        // hit_heavy.
        Assert.Equal(new[] { "slash", "slash", "slash_heavy", "hit_heavy" }, slashes);
        // Three swings of attackDamage each, from 100, within three decimals.
        Assert.Equal(100 - 3 * player.attackDamage, boss.HP, 3);

        // Deals exactly the remaining HP, killing the boss without playing out the fight.
        boss.TakeHit(boss.HP, player.transform.position);
        Assert.True(Arena.PlayUntil(() => game.retry.enabled, 5));
        Assert.True(game.result.enabled);
        Assert.Equal("ZARAKHUL DEFEATED", game.result.text);
        // The press shows as wasPressedThisFrame only in the first of the two frames, and a scene
        // load asked for with SceneManager.LoadScene is carried out at the start of the next
        // frame, which the second frame provides.
        Arena.Hold(2 * Arena.Frame, Kb.rKey);
        var again = Object.FindFirstObjectByType<ArenaGame>();
        Assert.NotSame(game, again);
        // A destroyed UnityEngine.Object compares as false, so the old boss went with its scene.
        Assert.False(game.boss);
        // The rebuilt scene starts over in Intro at full HP.
        Assert.Equal((BossState.Intro, 100f), (again.boss.State, again.boss.HP));
    }

    [Fact]
    public void TheAutopilotSmokeTestFinishesAndQuits()
    {
        // Runs the host assembly as its own process under dotnet, where Program.Main's loop ends
        // only on Application.Quit.
        var start = new ProcessStartInfo("dotnet", $"\"{typeof(ArenaScene).Assembly.Location}\" -autopilot")
            { RedirectStandardOutput = true };
        using var host = Process.Start(start);
        // Reading all output before WaitForExit keeps a full output pipe from stalling the child
        // while the test waits.
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        Assert.Equal(0, host.ExitCode);
        // Any number of seconds and HP values match; only the line's shape is checked.
        Assert.Matches(@"ARENA: build smoke test finished after \d+s, bossHP=\d+ playerHP=\d+", output);
    }

    [Fact]
    public void TheBossFightsThroughItsStatesUntilTheResultShows()
    {
        var game = Arena.Load();
        // With the player on autopilot the fight runs to an end without input.
        game.player.autopilot = true;
        var events = new HashSet<string>();
        game.boss.OnEvent += e => events.Add(e);
        bool ring = false;
        // ring is latched with |= on the left of &&, so it is updated every frame and keeps a
        // warning ring that was active only briefly; the fight gets up to 150 s.
        Assert.True(Arena.PlayUntil(() => (ring |= game.boss.warningRing.gameObject.activeSelf) && game.result.enabled, 150));
        // Subset needs each listed event at least once; other events may appear too.
        Assert.Subset(events, new HashSet<string> { "roar", "intro", "run", "telegraph", "boss_whoosh", "slam",
            "strike_slam", "strike_light", "hit", "phase2", "shockwave", "fireball_charge", "fireball" });
        // Either side may win; these checks follow whichever outcome the boss's Alive reports.
        Assert.True(game.boss.Alive ? events.Contains("victory") : events.Contains("dead"));
        Assert.True(game.boss.Alive ? game.player.HP <= 0 : game.boss.HP <= 0);
    }

    [Fact]
    public void ThePlayerDodgesSwingsInReachAndStopsAtTheRim()
    {
        var game = Arena.Engaged(8);
        var (boss, player) = (game.boss, game.player);
        // D with Space, held two frames, starts a dodge to the right.
        Arena.Hold(2 * Arena.Frame, Kb.dKey, Kb.spaceKey);
        Assert.True(player.Dodging);
        Assert.Equal((0, 1), (player.LeftDodges, player.RightDodges));
        // While the dodge lasts TakeHit returns false and takes nothing; one second later the same
        // 10 lands and HP drops to 90.
        Assert.False(player.TakeHit(10));
        Arena.Play(1);
        Assert.True(player.TakeHit(10));
        Assert.Equal(90, player.HP);

        // At 8 the swing hits nothing; at 4 it lands between .2 and .4 s after the click, so
        // damage waits for the swing's impact time rather than the press.
        Arena.Place(game, 8);
        Arena.Click();
        Arena.Play(.6f);
        Assert.Equal(100, boss.HP);            // out of reach
        Arena.Place(game, 4);
        Arena.Click();
        Arena.Play(.2f);
        Assert.Equal(100, boss.HP);            // not yet at the impact time
        Arena.Play(.2f);
        Assert.Equal(100 - player.attackDamage, boss.HP, 3);
        // Clip timing set for one swing only: the second swing keeps its own.
        player.comboImpact = new[] { .1f, .1f };
        player.comboCancel = player.comboLength = new[] { .3f };
        // Lets the earlier combo window lapse so the next click starts again from step 1.
        Arena.Play(1);
        Arena.Place(game, 4);
        Arena.Click();
        Arena.Play(.3f);
        Arena.Click();
        Arena.Play(.4f);
        // Step 2 landed, and with the earlier single hit three swings in all have cost the boss
        // three times attackDamage.
        Assert.Equal((2, 100 - 3 * player.attackDamage), (player.LastHitStep, boss.HP));

        // Half a unit inside z -15, a full second of walking back with S ends between -15 and
        // -14.6, so the rim stops the player, who stays at height 0.
        player.transform.position = new Vector3(0, 0, -14.5f);
        Arena.Hold(1, Kb.sKey);
        Assert.InRange(player.transform.position.z, -15, -14.6f);
        Assert.Equal(0, player.transform.position.y, 3);
    }

    [Fact]
    public void TheBossCastsItsFireballAfterFiveStrikesThenSix()
    {
        // A maxHP of 1000 lets the player stand at reach 4 through every strike until the cast.
        var game = Arena.Engaged(4, 1000);
        var (boss, player, fireball) = (game.boss, game.player, game.boss.fireball);
        var strikes = new List<int>();
        float charged = 0, hpBeforeCast = 0;
        // Logs ActiveStrike at each telegraph and the player's HP when the fireball starts
        // charging, so the burst's damage is measured from that point.
        boss.OnEvent += e =>
        {
            if (e == "telegraph") strikes.Add(boss.ActiveStrike);
            if (e == "fireball_charge") hpBeforeCast = player.HP;
        };
        // Up to 40 s for five strikes, then half a second into the cast so the orb is out and
        // charging.
        Assert.True(Arena.PlayUntil(() => boss.State == BossState.Cast && boss.StateTime > .5f, 40));
        // The strikes cycle 0, 1, 2 and the cast follows the fifth.
        Assert.Equal(new[] { 0, 1, 2, 0, 1 }, strikes);
        Assert.True(fireball.gameObject.activeSelf);
        // The orb's scale mid-charge, kept to show it is larger just after release.
        charged = fireball.orb.localScale.x;
        // While charging, the orb stays within .3 of the casting hand.
        Assert.InRange(Vector3.Distance(fireball.orb.position, boss.castingHand.position), 0, .3f);
        Assert.True(Arena.PlayUntil(() => boss.StateTime > boss.FireballRelease + .05f));
        Assert.True(fireball.orb.localScale.x > charged);
        Assert.Equal(5, boss.MovesBeforeFireball);
        // The burst lands within 2 s and takes exactly 34 from the HP read at the charge.
        Assert.True(Arena.PlayUntil(() => player.HP < hpBeforeCast, 2));
        Assert.Equal(hpBeforeCast - 34, player.HP);
        Assert.Equal(0, GameFeel.Step(0));     // the burst's hit-stop

        // The next list picks up where the cycle stopped: after 0, 1 comes 2.
        strikes.Clear();
        Assert.True(Arena.PlayUntil(() => boss.State != BossState.Cast));
        // Up to 60 s for the second cast; six strikes precede it, and MovesBeforeFireball then
        // reads 6.
        Assert.True(Arena.PlayUntil(() => boss.State == BossState.Cast, 60));
        Assert.Equal(new[] { 2, 0, 1, 2, 0, 1 }, strikes);
        Assert.True(Arena.PlayUntil(() => boss.MovesBeforeFireball == 6, 2));
    }
}

/// <summary>
/// Checks what is seen and heard: camera, HUD, audio, cape springs, lava and the hand-stepped
/// preview.
/// </summary>
public class PresentationTests
{
    [Fact]
    public void TheCameraFliesInFollowsThePlayerAndTurnsToTheFallenBoss()
    {
        var game = Arena.Load();
        var (cam, boss, player) = (game.cam.transform, game.boss, game.player);
        Vector3 eyes = boss.transform.position + Vector3.up * 2.4f;
        // One frame in, the camera's distance to a point 2.4 above the boss is the fly-in's
        // starting measure.
        Arena.Play(Arena.Frame);
        float start = Vector3.Distance(cam.position, eyes);
        Arena.Play(boss.introTime - .1f);
        // Just before introTime runs out the camera has closed more than half that distance, with
        // the field of view between 38 and 39.
        Assert.True(Vector3.Distance(cam.position, eyes) < start * .5f);
        Assert.InRange(game.cam.fieldOfView, 38, 39);
        Assert.True(Arena.PlayUntil(() => boss.State == BossState.Chase));
        Arena.Play(2);
        // Behind the player, on the line from the boss, looking past the player toward the boss.
        Vector3 fromBoss = player.transform.position - boss.transform.position; fromBoss.y = 0;
        Vector3 behind = cam.position - player.transform.position; behind.y = 0;
        Assert.True(Vector3.Angle(fromBoss, behind) < 10);
        Assert.True(Vector3.Dot(cam.forward, -fromBoss) > 0);

        // A hit freezes the boss's clock for a moment; its death slows it down and shakes the camera.
        float clock = boss.StateTime;
        // A 1-damage hit freezes StateTime: two frames later it has not moved.
        boss.TakeHit(1, player.transform.position);
        Arena.Play(2 * Arena.Frame);
        Assert.Equal(clock, boss.StateTime);
        // The killing blow shakes the camera and slows the boss's clock to a quarter: .5 s played
        // adds .5 × .25 = .125 to StateTime, within .005.
        boss.TakeHit(boss.HP, player.transform.position);
        Arena.Play(.2f);
        Assert.NotEqual(Vector3.zero, GameFeel.ShakeOffset());
        clock = boss.StateTime;
        Arena.Play(.5f);
        Assert.Equal(.5f * .25f, boss.StateTime - clock, .005f);
        Arena.Play(2);
        Vector3 look = boss.transform.position - cam.position; look.y = 0;
        // Two seconds after death the camera stands 6.5 to 7.5 from the boss on the ground plane.
        Assert.InRange(look.magnitude, 6.5f, 7.5f);
        Assert.True(Vector3.Angle(look, -fromBoss) > 30);   // off to the side of the fight's line
    }

    [Fact]
    public void TheHudFollowsTheFight()
    {
        var game = Arena.Load();
        var (boss, player) = (game.boss, game.player);
        // Through the intro the HUD is hidden and the name card shows; two seconds into Chase the
        // two have swapped.
        Arena.Play(2.5f);
        Assert.Equal((0f, 1f), (game.hud.alpha, game.nameCard.alpha));
        Assert.True(Arena.PlayUntil(() => boss.State == BossState.Chase));
        Arena.Play(2);
        Assert.Equal((1f, 0f), (game.hud.alpha, game.nameCard.alpha));
        Assert.Equal(1, game.bossBar.trail.fillAmount);   // revealed

        // 20 of 100 sets the fill to .8 within .1 s while the trail still lags above .95, the
        // flash shows, and the fill mask is narrower than 600 × .9 = 540.
        boss.TakeHit(20, player.transform.position);
        Arena.Play(.1f);
        Assert.Equal(.8f, game.bossFill.fillAmount, 3);
        Assert.True(game.bossTrail.fillAmount > .95f);    // drains behind the fill
        Assert.True(game.bossBar.flash.color.a > .3f);
        Assert.True(game.bossBar.fillMask.sizeDelta.x < 600 * .9f);

        // 75 damage leaves a quarter: the fill reads .25, the vignette flares above .3, and after
        // 1.5 s the fill colour has moved off fillColor.
        player.TakeHit(75);
        Arena.Play(.1f);
        Assert.Equal(.25f, game.playerFill.fillAmount, 3);
        Assert.True(game.damageVignette.color.a > .3f);
        Arena.Play(1.5f);
        Assert.InRange(game.damageVignette.color.a, .01f, .3f); // the low-HP pulse
        Assert.NotEqual(game.playerBar.fillColor, game.playerBar.fill.color);

        // W counts from the next frame, so two frames pass before caps[0] shows pressed while
        // caps[1] stays at rest.
        Keyboard.current.wKey.Press();
        Arena.Play(2 * Arena.Frame);
        Assert.Equal(game.inputDisplay.pressed, game.inputDisplay.caps[0].color);
        Assert.Equal(game.inputDisplay.rest, game.inputDisplay.caps[1].color);
        Keyboard.current.wKey.Release();

        // 20 plus 35 brings the boss to 45, past half; 1.2 s later the phase-2 volume is fully
        // weighted and the bar is hot.
        boss.TakeHit(35, player.transform.position);       // phase 2
        Arena.Play(1.2f);
        Assert.Equal(1, game.phase2Volume.weight, 3);
        Assert.True(game.bossBar.hot);
        // The kill flashes the screen above .5 within two frames; three seconds on, flash and
        // phase-2 volume are both gone and the result group is fading in.
        boss.TakeHit(boss.HP, player.transform.position);
        Arena.Play(2 * Arena.Frame);
        Assert.True(game.screenFlash.color.a > .5f);
        Arena.Play(3);
        Assert.Equal((0f, 0f), (game.screenFlash.color.a, game.phase2Volume.weight));
        Assert.True(game.result.enabled && game.resultGroup.alpha > 0);
    }

    [Fact]
    public void LiveAudioPlaysCuesOnVoicesAndMusicFromTheIntro()
    {
        var game = Arena.Load();
        var audio = game.GetComponent<ArenaAudio>();
        // Sources are read after one frame has run Start.
        Arena.Play(Arena.Frame);
        var sources = audio.GetComponents<AudioSource>();
        // The ambience bed loops from the first frame.
        var bed = sources.Single(s => s.clip == audio.ambience);
        Assert.True(bed.isPlaying && bed.loop);
        // The music is the source sharing a GameObject with the low-pass filter; it stays silent
        // through the intro with the filter at 650.
        var track = audio.GetComponentInChildren<AudioLowPassFilter>();
        var music = track.GetComponent<AudioSource>();
        Assert.False(music.isPlaying);
        Assert.Equal(650, track.cutoffFrequency);

        Arena.Play(1.1f);                                       // the roar
        // The roar's first clip plays on one of the component's own sources.
        Assert.Contains(sources, s => s.isPlaying && s.clip == audio.cues.Single(c => c.evt == "roar").clips[0]);
        Assert.True(Arena.PlayUntil(() => game.boss.State == BossState.Chase));
        // One frame into Chase the music plays at musicVolume.
        Arena.Play(Arena.Frame);
        Assert.True(music.isPlaying);
        Assert.Equal(audio.musicVolume, music.volume, 3);

        // Half the HP opens phase 2; 1.6 s later the cutoff is 22000 and the volume is scaled by
        // phase2MusicGain.
        game.boss.TakeHit(50, game.player.transform.position); // phase 2 opens the music up
        Arena.Play(1.6f);
        Assert.Equal(22000, track.cutoffFrequency, 0);
        Assert.Equal(audio.musicVolume * audio.phase2MusicGain, music.volume, 3);
        // The second 50 kills the boss, and the music stops within a frame.
        game.boss.TakeHit(50, game.player.transform.position);
        Arena.Play(Arena.Frame);
        Assert.False(music.isPlaying);
    }

    [Fact]
    public void OfflineAudioMixesTheEventsAtTheirTimes()
    {
        var game = Arena.Load();
        var audio = game.GetComponent<ArenaAudio>();
        // A constant 4 for 4800 samples, far above full scale, so the mix's soft clipping shows in
        // the peak.
        audio.cues.Single(c => c.evt == "roar").clips[0] = Tone("roar", 4800, i => 4);
        audio.music = Tone("music", 48000, i => i % 2 == 0 ? .5f : -.5f);   // all at the top of the band
        // BeginOffline(12) starts a 12 s mix that Take(12) reads back after 12 s of frames.
        audio.BeginOffline(12);
        Arena.Play(7);
        game.boss.TakeHit(50, game.player.transform.position);   // phase 2 at 7 s
        Arena.Play(3);
        game.boss.TakeHit(50, game.player.transform.position);   // dead at 10 s
        Arena.Play(2);
        float[] mix = audio.Take(12);
        // Two interleaved channels, so 12 × Rate × 2 floats.
        Assert.Equal(12 * ArenaAudio.Rate * 2, mix.Length);
        // Peak turns seconds into sample frames and doubles for the two channels; from 1.01 s it
        // skips (int)(1.01 × Rate) × 2 values.
        float Peak(float from, float to) =>
            mix.Skip((int)(from * ArenaAudio.Rate) * 2).Take((int)((to - from) * ArenaAudio.Rate) * 2).Max(System.Math.Abs);

        Assert.Equal(0, Peak(0, .99f));
        Assert.InRange(Peak(1.01f, 1.09f), 1, 1 / .6f);         // the roar at 1 s, soft-clipped
        // Between the roar and 4.49 s the mix is silent; the music has not started.
        Assert.Equal(0, Peak(1.13f, 4.49f));
        Assert.InRange(Peak(5.5f, 6.9f), .001f, .05f);          // music from the intro, muffled
        Assert.InRange(Peak(9, 9.9f), .25f, .5f);                // opened and louder after phase 2
        Assert.Equal(0, Peak(10.1f, 12));                        // faded out on death
    }

    /// <summary>
    /// A mono clip at ArenaAudio.Rate whose samples come from wave, indexed from 0.
    /// </summary>
    static AudioClip Tone(string name, int samples, System.Func<int, float> wave)
    {
        var clip = AudioClip.Create(name, samples, 1, ArenaAudio.Rate, false);
        clip.SetData(Enumerable.Range(0, samples).Select(wave).ToArray(), 0);
        return clip;
    }

    [Fact]
    public void TheCapeLagsBehindTheBossAndSettles()
    {
        var game = Arena.Load();
        var boss = game.boss;
        // The third bone of the first chain is the cape's tip.
        var tip = boss.springs.chains[0].bones[2];
        game.enabled = false;                                    // the boss holds its pose
        // One second lets the chain hang at rest before its offset from the boss is taken.
        Arena.Play(1);
        Vector3 hanging = tip.position - boss.transform.position;
        boss.transform.position += Vector3.right * .5f;          // a sudden step sideways
        Arena.Play(Arena.Frame);
        Vector3 lag = tip.position - boss.transform.position - hanging;
        // A .5 jump to the right leaves the tip more than .05 behind on x for one frame; three
        // seconds later it is back within .02 of its hanging offset.
        Assert.True(lag.x < -.05f);
        Arena.Play(3);
        Assert.True((tip.position - boss.transform.position - hanging).magnitude < .02f);
    }

    [Fact]
    public void TheLavaScrollsAndPulses()
    {
        Arena.Load();
        var lava = Object.FindFirstObjectByType<LavaFlow>();
        var renderer = lava.GetComponent<Renderer>();
        // Offsets are sampled .5 s apart, so each axis moves by speed × .5.
        Arena.Play(.5f);
        Vector2 offset = renderer.material.GetTextureOffset("_BaseMap");
        Color glow = renderer.material.GetColor("_EmissionColor");
        Arena.Play(.5f);
        Vector2 moved = renderer.material.GetTextureOffset("_BaseMap") - offset;
        Assert.Equal(lava.speed.x * .5f, moved.x, 1e-5f);
        Assert.Equal(lava.speed.y * .5f, moved.y, 1e-5f);
        // The emission map scrolls in step with the base map.
        Assert.Equal(renderer.material.GetTextureOffset("_BaseMap").x, renderer.material.GetTextureOffset("_EmissionMap").x);
        // The emission colour's red changes between samples: the pulse.
        Assert.NotEqual(glow.r, renderer.material.GetColor("_EmissionColor").r);
        // The shared material keeps a zero offset, so the scrolling is on the renderer's own
        // material.
        Assert.Equal(new Vector2(), renderer.sharedMaterial.GetTextureOffset("_BaseMap"));
    }

    [Fact]
    public void TheEditPreviewStepsTheAnimatorsSpringsAndCorpseByHand()
    {
        var game = Arena.Load();
        var player = game.player;
        // A dais right under the player's feet: its corpse must land on the floor behind it.
        var dais = new GameObject("Dais_1", typeof(BoxCollider));
        dais.transform.SetParent(player.arenaFloor, false);
        dais.transform.localScale = new Vector3(4, .4f, 2.1f);
        dais.transform.localPosition = new Vector3(0, .2f, -5);
        player.transform.position = new Vector3(0, .4f, -6);
        // Begin and Step drive the game by hand, outside UnityPlayer.Frame.
        game.Begin();
        var cape = player.springs.chains[0].bones[1];
        Quaternion bind = cape.rotation;
        // Thirty steps of 1/60 s advance the animator .5 s; Application.isPlaying stays false
        // because only Frame sets it.
        for (int i = 0; i < 30; i++) game.Step(Arena.Frame);
        Assert.False(Application.isPlaying);
        Assert.Equal(.5f, player.anim.stateTime, 3);
        Assert.Equal(.4f, player.transform.position.y, 3);
        // After the player moves one unit left, one step swings the cape bone more than a degree
        // from its bind direction, so the springs run in the preview too.
        player.transform.position += Vector3.left;
        game.Step(Arena.Frame);
        Assert.True(Vector3.Angle(bind * Vector3.down, cape.rotation * Vector3.down) > 1);

        // Two seconds of steps after death hold Death, with the corpse .4 lower and .5 to 1.3
        // back, on the floor past the dais.
        player.TakeHit(player.HP);
        for (int i = 0; i < 120; i++) game.Step(Arena.Frame);
        Assert.Equal("Death", player.anim.currentState);
        Vector3 corpse = player.anim.transform.localPosition;
        Assert.Equal(-.4f, corpse.y, 2);
        Assert.InRange(corpse.z, -1.3f, -.5f);
    }
}
