using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using S = ArenaBoss.S;

/// <summary>One test a job of ../shared/jobs.md, on the scene that the host builds.</summary>
public class JobTests
{
    static Keyboard Kb => Keyboard.current;

    [Fact]
    public void APersonPlaysTheFightAndPressesRToRetry()
    {
        var game = Arena.Load();
        var (boss, player) = (game.boss, game.player);
        Arena.Play(2.5f);
        Assert.Equal(1, game.nameCard.alpha, 3);
        Assert.True(Arena.PlayUntil(() => boss.State == S.Chase));
        // W walks toward the boss, relative to the camera behind the player.
        Kb.wKey.Press();
        Assert.True(Arena.PlayUntil(() => boss.State == S.Telegraph));
        Kb.wKey.Release();
        Assert.True(player.transform.position.z > -4);
        // A with Space dodges out of the ring, to the boss's left.
        Arena.Hold(.5f, Kb.aKey, Kb.spaceKey);
        Assert.Equal(1, player.LeftDodges);
        Assert.True(Arena.PlayUntil(() => boss.State == S.Recover));
        Assert.Equal(100, player.HP);
        // Back in reach, three clicks chain the combo.
        Kb.wKey.Press();
        Assert.True(Arena.PlayUntil(() => Arena.Apart(game) < 4.3f));
        Kb.wKey.Release();
        for (int i = 0; i < 3; i++) { Arena.Click(); Arena.Play(.3f); }
        Arena.Play(1);
        Assert.Equal(3, player.LongestCombo);
        Assert.Equal(100 - 3 * player.attackDamage, boss.HP, 3);

        boss.TakeHit(boss.HP, player.transform.position);
        Assert.True(Arena.PlayUntil(() => game.retry.enabled, 5));
        Assert.True(game.result.enabled);
        Assert.Equal("ZARAKHUL DEFEATED", game.result.text);
        Arena.Hold(2 * Arena.Frame, Kb.rKey);
        var again = Object.FindFirstObjectByType<ArenaGame>();
        Assert.NotSame(game, again);
        Assert.False(game.boss);
        Assert.Equal((S.Intro, 100f), (again.boss.State, again.boss.HP));
    }

    [Fact]
    public void TheAutopilotSmokeTestFinishesAndQuits()
    {
        var start = new ProcessStartInfo("dotnet", $"\"{typeof(ArenaScene).Assembly.Location}\" -autopilot")
            { RedirectStandardOutput = true };
        using var host = Process.Start(start);
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        Assert.Equal(0, host.ExitCode);
        Assert.Matches(@"ARENA: build smoke test finished after \d+s, bossHP=\d+ playerHP=\d+", output);
    }

    [Fact]
    public void TheBossFightsThroughItsStatesUntilTheResultShows()
    {
        var game = Arena.Load();
        game.player.autopilot = true;
        var events = new HashSet<string>();
        game.boss.OnEvent += e => events.Add(e);
        bool ring = false;
        Assert.True(Arena.PlayUntil(() => (ring |= game.boss.warningRing.gameObject.activeSelf) && game.result.enabled, 150));
        Assert.Subset(events, new HashSet<string> { "roar", "intro", "run", "telegraph", "boss_whoosh", "slam",
            "strike_slam", "strike_light", "hit", "phase2", "shockwave", "fireball_charge", "fireball" });
        Assert.True(game.boss.Alive ? events.Contains("victory") : events.Contains("dead"));
        Assert.True(game.boss.Alive ? game.player.HP <= 0 : game.boss.HP <= 0);
    }

    [Fact]
    public void ThePlayerDodgesSwingsInReachAndStopsAtTheRim()
    {
        var game = Arena.Engaged(8);
        var (boss, player) = (game.boss, game.player);
        Arena.Hold(2 * Arena.Frame, Kb.dKey, Kb.spaceKey);
        Assert.True(player.Dodging);
        Assert.Equal((0, 1), (player.LeftDodges, player.RightDodges));
        Assert.False(player.TakeHit(10));
        Arena.Play(1);
        Assert.True(player.TakeHit(10));
        Assert.Equal(90, player.HP);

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

        player.transform.position = new Vector3(0, 0, -14.5f);
        Arena.Hold(1, Kb.sKey);
        Assert.InRange(player.transform.position.z, -15, -14.6f);
        Assert.Equal(0, player.transform.position.y, 3);
    }

    [Fact]
    public void TheBossCastsItsFireballAfterFiveStrikesThenSix()
    {
        var game = Arena.Engaged(4, 1000);
        var (boss, player, fireball) = (game.boss, game.player, game.boss.fireball);
        var strikes = new List<int>();
        float charged = 0, hpBeforeCast = 0;
        boss.OnEvent += e =>
        {
            if (e == "telegraph") strikes.Add(boss.ActiveStrike);
            if (e == "fireball_charge") hpBeforeCast = player.HP;
        };
        Assert.True(Arena.PlayUntil(() => boss.State == S.Cast && boss.StateTime > .5f, 40));
        Assert.Equal(new[] { 0, 1, 2, 0, 1 }, strikes);
        Assert.True(fireball.gameObject.activeSelf);
        charged = fireball.orb.localScale.x;
        Assert.InRange(Vector3.Distance(fireball.orb.position, boss.castingHand.position), 0, .3f);
        Assert.True(Arena.PlayUntil(() => boss.StateTime > boss.FireballRelease + .05f));
        Assert.True(fireball.orb.localScale.x > charged);
        Assert.Equal(5, boss.MovesBeforeFireball);
        Assert.True(Arena.PlayUntil(() => player.HP < hpBeforeCast, 2));
        Assert.Equal(hpBeforeCast - 34, player.HP);
        Assert.Equal(0, GameFeel.Step(0));     // the burst's hit-stop

        strikes.Clear();
        Assert.True(Arena.PlayUntil(() => boss.State != S.Cast));
        Assert.True(Arena.PlayUntil(() => boss.State == S.Cast, 60));
        Assert.Equal(new[] { 2, 0, 1, 2, 0, 1 }, strikes);
        Assert.True(Arena.PlayUntil(() => boss.MovesBeforeFireball == 6, 2));
    }
}
