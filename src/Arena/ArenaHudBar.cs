using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Animated health bar driven by <see cref="ArenaGame"/>: a smoothed fill, a delayed trail, a hit flash,
/// a moving edge, a looping shimmer and a shake on damage.
/// </summary>
public class ArenaHudBar : MonoBehaviour
{
    /// <summary>Root the shake is applied to; leave null for no shake.</summary>
    public RectTransform shakeRoot;
    /// <summary>fillMask's width follows the shown fraction; edge sits at the end of the fill and
    /// shimmer sweeps across the bar.</summary>
    public RectTransform fillMask, edge, shimmer;

    public Image fill, trail, flash, edgeImage;
    public float width;

    /// <summary>Seconds the trail parks at the old value before it begins to drain.</summary>
    public float trailDelay = 0.5f;
    /// <summary>Drain speed of the trail, in fraction per second.</summary>
    public float trailSpeed = 0.6f;
    /// <summary>Peak shake amplitude in pixels.</summary>
    public float shakePixels = 5;
    /// <summary>Seconds for the shimmer to cross the bar.</summary>
    public float shimmerPeriod = 3.4f;
    public float height;
    public float lowThreshold = 0;
    [HideInInspector] public float reveal = 1;
    /// <summary>Normal fill colour and the colour it pulses toward while hot.</summary>
    public Color fillColor = Color.white, hotColor = new Color(1, .78f, .58f);
    /// <summary>Colour the fill pulses toward below <see cref="lowThreshold"/>.</summary>
    public Color lowColor = new Color(1, .42f, .38f);

    [HideInInspector] public bool hot;
    float target = 1, shown = 1, trailValue = 1;
    float hold, flashT, shake, clock;
    Vector2 rest;
    bool restSet;

    public void ResetBar()
    {
        target = shown = trailValue = 1;
        hold = flashT = shake = clock = 0;
        hot = false;
        Apply();
    }

    /// <summary>Feed the current fraction; the bar does the rest over unscaled seconds, so a
    /// ``Step(HP/max, Time.unscaledDeltaTime)`` every frame is all the game has to do.</summary>
    public void Step(float value, float dt)
    {
        // The rest position is captured on the first Step, so the shake oscillates around the
        // laid-out position.
        if (!restSet && shakeRoot) { rest = shakeRoot.anchoredPosition; restSet = true; }
        value = Mathf.Clamp01(value);
        clock += dt;
        // A loss smaller than 1e-4 is ignored. Shake is 0.35 plus 8 times the drop, so a 5% drop
        // gives 0.75 and drops above about 8% hit the cap of 1.
        if (value < target - 1e-4f)
        {
            float drop = target - value;
            hold = trailDelay;
            flashT = 1;
            shake = Mathf.Max(shake, Mathf.Clamp01(.35f + drop * 8));
        }
        if (value > trailValue) trailValue = value;   // a heal drags the trail up with it
        target = value;
        shown = Mathf.Lerp(shown, target, 1 - Mathf.Exp(-28 * dt));
        if (hold > 0) hold -= dt;
        else trailValue = Mathf.MoveTowards(trailValue, target,
                                            dt * trailSpeed * (.25f + Mathf.Min(1, (trailValue - target) * 4)));
        flashT = Mathf.Max(0, flashT - dt / .24f);
        shake = Mathf.Max(0, shake - dt / .32f);
        Apply();
    }

    void Apply()
    {
        // Reveal scales every width, so the bar grows in from empty.
        float r = Mathf.Clamp01(reveal);
        if (fillMask) fillMask.sizeDelta = new Vector2(width * shown * r, fillMask.sizeDelta.y);
        if (trail) trail.fillAmount = trailValue * r;
        if (flash) flash.color = new Color(1, 1, 1, flashT * flashT * .9f);
        if (fill)
        {
            Color c = fillColor;
            if (hot) c = Color.Lerp(fillColor, hotColor, .55f + .45f * Mathf.Sin(clock * 5.2f));
            // The low pulse overrides the hot pulse and is off at zero HP or when lowThreshold is
            // 0.
            if (lowThreshold > 0 && target < lowThreshold && target > 0)
                c = Color.Lerp(fillColor, lowColor, .5f + .5f * Mathf.Sin(clock * 7.5f));
            fill.color = c;
        }
        if (edge)
        {
            edge.anchoredPosition = new Vector2(-width * .5f + width * shown * r, 0);
            if (edgeImage)
            {
                // The edge is hidden when the bar is empty or full.
                float visible = shown * r > .003f && shown * r < .997f ? 1 : 0;
                edgeImage.color = new Color(1, 1, 1, visible * Mathf.Lerp(.75f, 1, flashT));
            }
        }
        if (shimmer)
        {
            float period = hot ? shimmerPeriod * .55f : shimmerPeriod;
            float u = (clock / period) % 1;
            // The shimmer runs from 160 px before the bar to 160 px past it, and takes 0.55 of the
            // time while hot.
            shimmer.anchoredPosition = new Vector2(Mathf.Lerp(-160, width + 160, u), 0);
        }
        if (shakeRoot && restSet)
        {
            float a = shake * shake * shakePixels;
            shakeRoot.anchoredPosition = rest + new Vector2(Mathf.Sin(clock * 91) * a, Mathf.Cos(clock * 73) * a * .6f);
        }
    }
}
