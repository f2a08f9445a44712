using UnityEngine;

// GameFeel: one enemy-timebase + camera-shake authority.
// NOT a MonoBehaviour: mutated via GameFeel.Reset()/HitStop()/SlowMo()/AddShake()
// and consumed via GameFeel.ShakeOffset(). Add no scene component.

public static class GameFeel
{
    // Enemy-timebase clock (== raw game time). Regular enemies scale by Step();
    // the marked may look this up to ignore hit-stop + slow-mo.
    public static float Now;

    static float hitStopUntil = -1f, slowUntil = -1f, slowScale = 1f;
    static float shakeAmp, shakeLen = 1f, shakeUntil;

    public static void Reset()
    {
        Now = 0f;
        hitStopUntil = slowUntil = -1f;
        slowScale = 1f;
        shakeAmp = 0f;
        shakeUntil = 0f;
    }

    // Hit-stop: freeze enemy timebase only (Step→0). Extends, never shortens.
    public static void HitStop(float seconds)
    {
        hitStopUntil = Mathf.Max(hitStopUntil, Now + seconds);
    }

    // Slow-mo: enemy timebase scaled by scale for the given seconds, player unaffected.
    public static void SlowMo(float scale, float seconds)
    {
        // Overwrites scale and end time outright, so a later call can shorten or weaken an active
        // slow-mo.
        slowScale = scale;
        slowUntil = Now + seconds;
    }

    // Shake: replace only if stronger. Remaining amp = shakeAmp·clamp01(remaining/len);
    // decays linearly to 0 over the given seconds. Uses Now (scene starts at 0).
    public static void AddShake(float amplitude, float seconds)
    {
        // Using >= lets an equal-strength shake restart the full duration.
        if (amplitude >= CurrentShake())
        {
            shakeAmp = amplitude;
            shakeLen = seconds;
            shakeUntil = Now + seconds;
        }
    }

    // Per-enemy scaled dt for the current frame; advances Now by rawDt.
    // Hit-stop wins over slow-mo. Scene starts at Now=0 (> -1f) → plain dt for frame 1.
    public static float Step(float rawDt)
    {
        // Now advances before the checks, so a hit-stop ending at this frame's time already
        // returns plain dt.
        Now += rawDt;
        if (Now < hitStopUntil) return 0f;
        if (Now < slowUntil)    return rawDt * slowScale;
        return rawDt;
    }

    static float CurrentShake()
    {
        // Also covers zero seconds: shakeUntil equals Now, so the division below never sees a zero
        // length.
        if (Now >= shakeUntil) return 0f;
        // Amp 1 with len 0.5 and 0.25 s left gives 0.5.
        return shakeAmp * Mathf.Clamp01((shakeUntil - Now) / shakeLen);
    }

    // Shake: world-space offset on all three axes.
    // Perlin-noise jitter per component, recentred ±0.5, scaled by amplitude.
    public static Vector3 ShakeOffset()
    {
        float a = CurrentShake();
        if (a <= 0f) return Vector3.zero;
        float t = Now * 28f;
        return new Vector3(
            Mathf.PerlinNoise(t, 0.3f) - 0.5f,
            Mathf.PerlinNoise(0.7f, t) - 0.5f,
            Mathf.PerlinNoise(t, t)   - 0.5f) * a;
    }
}
