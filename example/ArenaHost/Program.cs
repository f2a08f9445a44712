using UnityEngine;
using UnityEngine.SceneManagement;

// Plays Unity's part: scene 0 is the arena, run at a fixed 1/60 s step until Application.Quit.
// With -autopilot, ArenaGame's own smoke test plays the fight and quits.
public static class Program
{
    public static void Main()
    {
        UnityPlayer.Register(0, ArenaScene.Build);
        SceneManager.LoadScene(0);
        UnityPlayer.Run(1 / 60f);
    }
}
