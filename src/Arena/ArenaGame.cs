/*
 * Runs one arena fight, driving the player, the boss, the camera and the HUD. Start checks for an
 * -autopilot argument, and Begin resets every part and wires the player and boss to each other;
 * Begin can be called again to restart. Each frame, Update passes unscaled time to Step. Step
 * dilates that time through GameFeel for the player and the boss, while the camera and HUD use raw
 * time so they keep moving through hit-stop and slow motion. The boss's "dead" event and its state
 * choose between the intro dolly, the follow camera, the death framing and the victory framing.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.InputSystem;

public class ArenaGame : MonoBehaviour
{
    public ArenaPlayer player;
    public ArenaBoss boss;
    public Camera cam;
    public Transform introStart;
    [Header("HUD")] public Image bossFill, bossTrail, playerFill;
    public CanvasGroup nameCard, hud;
    public Text result, retry, bossName;
    public ArenaInputDisplay inputDisplay;
    /// <summary>
    /// Sideways offset of the follow camera from the line through the boss and the player.
    /// </summary>
    public float camShoulder = 0;
    /// <summary>
    /// camSmooth of 6 gives a SmoothDamp time of 1/6, about 0.17 s.
    /// </summary>
    public float camDistance = 7.5f, camHeight = 3.4f, camSmooth = 6;
    Vector3 camVel;
    Vector3 camBase;
    /// <summary>
    /// While false, the next follow frame starts smoothing from wherever the camera is, such as the
    /// end of the intro, so it does not jump.
    /// </summary>
    bool camBaseSet;
    float resultTime, vignetteFlash;
    float bossTrailValue = 1, hudClock;
    /// <summary>
    /// -1 means no health has been sampled yet, so the first HUD frame after Begin raises no damage
    /// flash.
    /// </summary>
    float lastPlayerHP = -1;
    /// <summary>
    /// Optional animated health bars for the boss and the player.
    /// </summary>
    public ArenaHudBar bossBar, playerBar;
    float barReveal;
    public CanvasGroup resultGroup;
    public Image damageVignette, screenFlash;
    /// <summary>
    /// Volume faded in while the boss is in phase 2 and faded out after its death.  Leave this null to
    /// keep the room as authored.
    /// </summary>
    public Volume phase2Volume;
    float flashT, deathCam;
    bool smokeTest;
    float smokeClock;

    void Start()
    {
        // With -autopilot the player plays itself, and Update quits once the fight has been over
        // for 3 s, or after 150 s.
        smokeTest = Array.IndexOf(Environment.GetCommandLineArgs(), "-autopilot") >= 0;
        if (smokeTest && player) player.autopilot = true;
        Begin();
    }

    public void Begin()
    {
        GameFeel.Reset();
        resultTime = 0;
        if (result) result.enabled = false;
        if (retry) retry.enabled = false;
        camBaseSet = false;
        camVel = Vector3.zero;
        bossTrailValue = 1;
        if (player) { player.Init(); player.boss = boss; player.cam = cam ? cam.transform : null; }
        if (boss) { boss.Init(); boss.player = player; }
        if (nameCard) nameCard.alpha = 0;
        if (hud) hud.alpha = 0;
        if (bossBar) bossBar.ResetBar();
        if (playerBar) playerBar.ResetBar();
        if (resultGroup) resultGroup.alpha = 0;
        if (damageVignette) damageVignette.color = new Color(.55f, 0, 0, 0);
        lastPlayerHP = -1;
        vignetteFlash = 0;
        barReveal = 0;
        flashT = 0;
        deathCam = 0;
        if (screenFlash) screenFlash.color = new Color(1, 1, 1, 0);
        if (phase2Volume) phase2Volume.weight = 0;
        // Removing the handler before adding it keeps a single subscription however often Begin
        // runs.
        if (boss) { boss.OnEvent -= OnBossEvent; boss.OnEvent += OnBossEvent; }
        if (cam && introStart) { cam.transform.SetPositionAndRotation(introStart.position, introStart.rotation); }
    }

    /// <summary>
    /// On "dead", sets a flat camera direction from the boss that is mostly sideways to the
    /// player's line (0.85) and partly toward the player (0.5); UpdateCamera then swings out 7.2
    /// units along it.
    /// </summary>
    void OnBossEvent(string evt)
    {
        if (evt == "dead")
        {
            flashT = 1;
            Vector3 sight = player.transform.position - boss.transform.position; sight.y = 0;
            Vector3 side = Vector3.Cross(Vector3.up, sight.normalized);
            deathSide = (side * .85f + sight.normalized * .5f).normalized;
        }
    }

    /// <summary>
    /// Stays zero until the boss dies; while zero, UpdateCamera skips the death framing.
    /// </summary>
    Vector3 deathSide;

    void Update()
    {
        Step(Time.unscaledDeltaTime);
        if (smokeTest)
        {
            smokeClock += Time.unscaledDeltaTime;
            bool finished = boss && player && (!boss.Alive || player.HP <= 0);
            // Reads as (finished and resultTime > 3) or smokeClock > 150.
            if (finished && resultTime > 3 || smokeClock > 150)
            {
                Debug.Log($"ARENA: build smoke test {(finished ? "finished" : "timed out")} after {smokeClock:F0}s, " +
                          $"bossHP={boss.HP:F0} playerHP={player.HP:F0}");
                Application.Quit();
                // Clearing the flag means the log and the quit request happen only once, even if
                // more frames run.
                smokeTest = false;
            }
        }
        // R reloads the current scene, but only once the retry prompt is showing.
        if (retry && retry.enabled && Keyboard.current?.rKey.wasPressedThisFrame == true)
            SceneManager.LoadScene(gameObject.scene.buildIndex);
    }

    public void Step(float rawDt)
    {
        float dt = GameFeel.Step(rawDt);             // hit-stop and slow-mo dilate simulation + animation
        if (player) player.Tick(dt);
        if (boss) boss.Tick(dt);
        // With combos on, the animator and the boss's combat clock use the same dilation ratio: a
        // hit-stop frame with dt 0 gives scale 0 and freezes them. The rawDt > 0 check avoids
        // dividing by zero.
        if (Application.isPlaying && rawDt > 0 && player && player.attackCombos)
        {
            float scale = dt / rawDt;
            if (player.anim) player.anim.speed = scale;
            if (boss) boss.SetCombatClockScale(scale);
        }
        UpdateCamera(rawDt);
        UpdateHud(rawDt);
    }

    /// <summary>
    /// The highest floor or dais point under a point, or false when the ray finds none.  Triggers are
    /// ignored.
    /// </summary>
    public static bool TryFloorHeight(Transform arena, Vector3 point, out float height)
    {
        height = float.NegativeInfinity;
        if (!arena) return false;
        // The ray starts 3 units above the point and reaches 4 below it; of hits on arena children
        // named Arena_Floor* or Dais_*, the highest is kept.
        foreach (var hit in Physics.RaycastAll(point + Vector3.up * 3, Vector3.down, 7, ~0,
                                               QueryTriggerInteraction.Ignore))
        {
            string n = hit.transform.name;
            if (hit.transform.IsChildOf(arena) && (n.StartsWith("Arena_Floor") || n.StartsWith("Dais_")))
                height = Mathf.Max(height, hit.point.y);
        }
        return !float.IsNegativeInfinity(height);
    }

    void UpdateCamera(float rawDt)
    {
        if (!cam || !boss || !player) return;
        Vector3 bossEyes = boss.transform.position + Vector3.up * 2.4f;
        // Intro dolly: the camera eases from introStart to a point 55% of the way to the boss's
        // eyes over introTime while the field of view narrows from 50 to 38. It returns before the
        // follow state is touched.
        if (boss.State == ArenaBoss.BossState.Intro && introStart)
        {
            float t = Mathf.SmoothStep(0, 1, boss.StateTime / boss.introTime);
            Vector3 end = Vector3.Lerp(introStart.position, bossEyes, 0.55f);
            Vector3 pos = Vector3.Lerp(introStart.position, end, t);
            cam.transform.position = pos + GameFeel.ShakeOffset();
            cam.transform.rotation = Quaternion.LookRotation(bossEyes - cam.transform.position);
            cam.fieldOfView = Mathf.Lerp(50, 38, t);
            return;
        }
        Vector3 sight = player.transform.position - boss.transform.position; sight.y = 0;
        // A fallback direction for when the player stands on the boss, since a near-zero vector
        // cannot be normalized.
        if (sight.sqrMagnitude < .01f) sight = Vector3.back;
        Vector3 back = sight.normalized;
        Vector3 shoulder = Vector3.Cross(back, Vector3.up) * camShoulder;
        // The follow point sits camDistance behind the player on the boss-to-player line,
        // camHeight up and camShoulder to the side, and it looks 55% of the way from the player's
        // chest to the boss's eyes.
        Vector3 desired = player.transform.position + back * camDistance + Vector3.up * camHeight + shoulder;
        Vector3 lookAt = Vector3.Lerp(player.transform.position + Vector3.up * 1.2f, bossEyes, 0.55f);

        if (boss.State == ArenaBoss.BossState.Dead && deathSide != Vector3.zero)
        {
            // deathCam rises from 0 to 1 over 1.4 raw seconds and is eased before blending.
            deathCam = Mathf.MoveTowards(deathCam, 1, rawDt / 1.4f);
            float t = Mathf.SmoothStep(0, 1, deathCam);
            Vector3 bossPos = boss.transform.position;
            desired = Vector3.Lerp(desired, bossPos + deathSide * 7.2f + Vector3.up * 2.4f, t);
            lookAt = Vector3.Lerp(lookAt, bossPos + Vector3.up * 0.9f, t);
        }

        if (!camBaseSet) { camBase = cam.transform.position; camBaseSet = true; }
        camBase = Vector3.SmoothDamp(camBase, desired, ref camVel, 1 / camSmooth, float.PositiveInfinity, rawDt);
        // Shake is added after smoothing, so it never feeds back into SmoothDamp.
        cam.transform.position = camBase + GameFeel.ShakeOffset();
        // In victory the gaze tilts up toward the boss over 0.9 s, reaching at most 85% of the
        // way.
        if (boss.State == ArenaBoss.BossState.Victory)
            lookAt = Vector3.Lerp(lookAt, bossEyes + Vector3.up * 0.65f,
                                  Mathf.SmoothStep(0, 0.85f, boss.StateTime / .9f));
        cam.transform.rotation = Quaternion.Slerp(cam.transform.rotation,
            Quaternion.LookRotation(lookAt - cam.transform.position), 1 - Mathf.Exp(-8 * rawDt));
        // Eases the field of view back to 55 from the intro's 38.
        cam.fieldOfView = Mathf.Lerp(cam.fieldOfView, 55, 1 - Mathf.Exp(-3 * rawDt));
    }

    void UpdateHud(float rawDt)
    {
        if (!boss) return;
        if (nameCard)
        {
            // Outside the intro t is 99, so the second factor is negative and the card is hidden.
            // With an introTime of 4, the card fades in from 1.4 to 1.8 s and out from 3.3 to 3.8
            // s.
            float t = boss.State == ArenaBoss.BossState.Intro ? boss.StateTime : 99;
            nameCard.alpha = Mathf.Clamp01((t - 1.4f) / 0.4f) * Mathf.Clamp01((boss.introTime - 0.2f - t) / 0.5f);
        }
        // The HUD stays hidden during the intro, then fades in over 0.5 s.
        if (hud) hud.alpha = Mathf.MoveTowards(hud.alpha, boss.State == ArenaBoss.BossState.Intro ? 0 : 1, rawDt * 2);
        float fraction = boss.HP / boss.maxHP;
        if (bossFill) bossFill.fillAmount = fraction;
        // The trail drains slowly after a loss and snaps up on a heal.
        bossTrailValue = Mathf.MoveTowards(bossTrailValue, fraction,
            rawDt * (bossTrailValue > fraction + .001f ? .25f : 10));
        if (bossTrail) bossTrail.fillAmount = bossTrailValue;
        if (playerFill && player) playerFill.fillAmount = player.HP / player.maxHP;
        if (bossBar)
        {
            if (boss.State != ArenaBoss.BossState.Intro) barReveal += rawDt;
            // The bar stays unrevealed for 0.25 s after the intro and is fully shown at 1.45 s.
            bossBar.reveal = Mathf.SmoothStep(0, 1, (barReveal - 0.25f) / 1.2f);
            bossBar.hot = boss.Phase2 && boss.Alive;
            bossBar.Step(fraction, rawDt);
        }
        if (screenFlash)
        {
            // The white flash from the boss's death fades over 0.45 s with a squared curve and
            // peaks at 0.85 alpha.
            flashT = Mathf.Max(0, flashT - rawDt / 0.45f);
            screenFlash.color = new Color(1, 0.97f, 0.92f, flashT * flashT * 0.85f);
        }
        if (phase2Volume)
            phase2Volume.weight = Mathf.MoveTowards(phase2Volume.weight,
                boss.Phase2 && boss.Alive ? 1 : 0, rawDt / (boss.Alive ? 1.2f : 2.5f));
        if (playerBar && player)
            playerBar.Step(player.HP / player.maxHP, rawDt);
        if (damageVignette && player)
        {
            hudClock += rawDt;
            // Any frame-to-frame drop of more than 0.01 HP restarts the 0.6 s flash.
            if (lastPlayerHP >= 0 && player.HP < lastPlayerHP - .01f) vignetteFlash = 1;
            lastPlayerHP = player.HP;
            vignetteFlash = Mathf.Max(0, vignetteFlash - rawDt / 0.6f);
            float full = player.HP / player.maxHP;
            // Below 30% health the vignette pulses; at 15%, the factor is 0.75 and alpha swings
            // between 0.045 and 0.225. The higher of this and the squared flash wins.
            float low = full > 0 && full < .3f ? (.18f + .12f * Mathf.Sin(hudClock * 6.3f)) * (1 - full / .3f * .5f) : 0;
            damageVignette.color = new Color(.55f, 0, 0, Mathf.Max(vignetteFlash * vignetteFlash * .6f, low));
        }
        if (inputDisplay && player) inputDisplay.Step(player.Controls, rawDt);
        if (result && player)
        {
            if (!boss.Alive || player.HP <= 0)
            {
                resultTime += rawDt;
                // Victory is the boss's state, meaning the player lost; that text waits until 2.3
                // s into the state, and the others wait 1.3 s after the fight ends.
                bool won = boss.State == ArenaBoss.BossState.Victory;
                result.enabled = won ? boss.StateTime >= 2.3f : resultTime > 1.3f;
                result.text = won ? "ZARAKHUL WINS" : boss.Alive ? "YOU FELL" : "ZARAKHUL DEFEATED";
                if (retry) retry.enabled = result.enabled && Application.isPlaying;
            }
        }
        if (resultGroup && result)
            resultGroup.alpha = Mathf.MoveTowards(resultGroup.alpha, result.enabled ? 1 : 0, rawDt * 1.4f);
    }
}
