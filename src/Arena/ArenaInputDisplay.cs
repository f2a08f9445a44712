/*
 * Lights the on-screen key caps from a bitmask of the player's current controls. Each of the seven
 * controls has a timer that resets to 0.19 s while its bit is set and counts down otherwise. The
 * timer drives the cap colour, cap scale and optional glow, which stay full until 0.09 s remain
 * and then fade to rest.
 */
using UnityEngine;
using UnityEngine.UI;

public class ArenaInputDisplay : MonoBehaviour
{
    /// <summary>
    /// One countdown per entry in Controls, indexed the same as caps and glows.
    /// </summary>
    readonly float[] timeLeft = new float[Controls.Length];
    public Image[] caps;
    /// <summary>Per-key glow, in the same order as <see cref="caps"/>.</summary>
    public Image[] glows;

    static readonly ArenaPlayer.Control[] Controls =
    {
        ArenaPlayer.Control.W, ArenaPlayer.Control.A, ArenaPlayer.Control.S,
        ArenaPlayer.Control.D, ArenaPlayer.Control.Space, ArenaPlayer.Control.LeftClick, ArenaPlayer.Control.RightClick
    };
    public Color rest = new Color(.1f, .13f, .18f, .94f);
    public Color pressed = new Color(.94f, .49f, .18f, 1);
    public Color glowColor = new Color(1, .45f, .12f, 1);
    public float pressScale = .91f;

    public void Step(ArenaPlayer.Control input, float dt)
    {
        // Stops at the shorter of Controls and caps; glows are optional and skipped where missing.
        for (int i = 0; i < Controls.Length && i < caps.Length; i++)
        {
            timeLeft[i] = (input & Controls[i]) != 0 ? .19f : Mathf.Max(0, timeLeft[i] - dt);
            // After a key is released it stays fully lit for 0.1 s, then fades over the last 0.09
            // s.
            float k = Mathf.Clamp01(timeLeft[i] / .09f);
            if (caps[i])
            {
                caps[i].color = Color.Lerp(rest, pressed, k);
                caps[i].rectTransform.localScale = Vector3.one * Mathf.Lerp(1, pressScale, k);
            }
            if (glows != null && i < glows.Length && glows[i])
                glows[i].color = new Color(glowColor.r, glowColor.g, glowColor.b, glowColor.a * k);
        }
    }
}
