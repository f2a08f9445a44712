using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Xunit;

// The stand-in player, GameFeel and the input devices are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Builds the host's arena scene and plays its frames as the Unity player would.</summary>
static class Arena
{
    public const float Frame = 1 / 60f;
    static Keyboard Kb => Keyboard.current;

    public static ArenaGame Load()
    {
        // The devices outlive each scene, so a button left down by an earlier test would carry
        // into this one.
        foreach (var key in new ButtonControl[] { Kb.wKey, Kb.aKey, Kb.sKey, Kb.dKey, Kb.spaceKey, Kb.rKey,
                                                  Mouse.current.leftButton, Mouse.current.rightButton })
            key.Release();
        // Registering before each load lets every test start from a freshly built scene at index
        // 0.
        UnityPlayer.Register(0, ArenaScene.Build);
        UnityPlayer.Load(0);
        return UnityEngine.Object.FindFirstObjectByType<ArenaGame>();
    }

    public static void Play(float seconds)
    {
        // The frame count is rounded, so Play(.5f) runs 30 frames and anything under half a frame
        // runs none.
        for (int i = Mathf.RoundToInt(seconds / Frame); i > 0; i--) UnityPlayer.Frame(Frame);
    }

    /// <summary>Plays until done holds, at most for the given seconds; says whether it held.</summary>
    public static bool PlayUntil(Func<bool> done, float seconds = 30)
    {
        // The condition is checked before each frame, so one that already holds plays no frame at
        // all.
        for (int i = Mathf.RoundToInt(seconds / Frame); i > 0 && !done(); i--) UnityPlayer.Frame(Frame);
        return done();
    }

    /// <summary>Holds the buttons for the given seconds, then lets go.</summary>
    public static void Hold(float seconds, params ButtonControl[] buttons)
    {
        foreach (var b in buttons) b.Press();
        Play(seconds);
        foreach (var b in buttons) b.Release();
    }

    /// <summary>
    /// One frame down and then up: a single click.
    /// </summary>
    public static void Click() => Hold(Frame, Mouse.current.leftButton);

    /// <summary>Past the intro, the player standing still at a distance in front of the boss.</summary>
    public static ArenaGame Engaged(float distance, float playerHP = 100)
    {
        var game = Load();
        game.player.maxHP = playerHP;
        PlayUntil(() => game.boss.State == ArenaBoss.BossState.Chase);
        Place(game, distance);
        return game;
    }

    public static void Place(ArenaGame game, float distance) =>
        game.player.transform.position = game.boss.transform.position + game.boss.transform.forward * distance;

    public static float Apart(ArenaGame game)
    {
        Vector3 d = game.player.transform.position - game.boss.transform.position;
        // Height is dropped so a player on a raised floor still reads as close.
        d.y = 0;
        return d.magnitude;
    }
}
