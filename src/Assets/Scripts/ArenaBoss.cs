using System;
using UnityEngine;

/// <summary>
/// The demon boss (Meshy rig + 3D-Agent's clips).
///
/// States: Intro -> Chase <-> Telegraph -> Slam -> Recover
///                              \-> Roar (phase 2) -> ...
///
/// The telegraph is the whole game: the boss rears back (Slam clip windup), a
/// glowing ring appears under you exactly where it will land, and only then does
/// it slam. Dodge the ring, actually dodging.
/// </summary>
public class ArenaBoss : MonoBehaviour
{
    public enum BossState { Intro, Chase, Telegraph, Slam, Recover, Roar, Dead, Victory, Cast }

    [Header("Links")]
    public ArenaPlayer player;
    public Transform visual;
    public Renderer coreRenderer;
    public Light coreLight;
    public Material runes;
    public Transform warningRing;
    public Transform shockRing;
    public ParticleSystem slamDust;

    [Header("Stats")]
    public float maxHP = 100f;
    public float moveSpeed = 2.2f;
    public float turnSpeed = 2.5f;
    public float attackRange = 4.4f;
    public float slamRadius = 3.4f;
    public float slamDamage = 22f;
    public float radius = 2.3f;
    public float telegraphTime = 0.6f;
    public float recoverTime = 1.3f;

    [Header("Animator state names (3D-Agent's clips)")]
    public float introTime = 4.5f;

    /// <summary>Cycle through the strikes, one per swing; every strike has a
    /// <em>different</em> wind-up, so the telegraph tells you which one is
    /// coming: slam = rear up, sweep = wide reach, backhand = up close.</summary>
    public bool variedStrikes;
    /// <summary>
    /// This order must match the indices of impactTimes and strikeTimes and the activeStrike checks
    /// (1 = sweep).
    /// </summary>
    static readonly string[] StrikeStates = { "Slam", "Sweep", "Backhand" };

    public string idle = "Idle";
    public string walk = "Walk";
    public string slam = "Slam";
    public string hit = "Hit";
    public string roar = "Roar";
    public string death = "Death";

    /// <summary>Play the slam clip at strike speed, so phase 2's faster slam stays in sync with its clip.</summary>
    public bool syncPhaseTwoSlam;

    /// <summary>Pad off the arena mesh so feet meet the ground and the boss can't wander off the edge.</summary>
    public Transform arenaFloor;

    /// <summary>Victory strut; if the boss kills you: a roar + scoop stomp. Clip times below, from the
    /// character's <code>assets/characters/&lt;id&gt;.json</code> — re-time these if you swap rig.</summary>
    public string victory;

    /// <summary>Fast chase clip when the player stays out of reach, so the boss can't be kited at range.</summary>
    public string run;
    public string cast;
    public float runSpeed;
    public Transform castingHand;
    public ArenaFireball fireball;

    [Header("Clip timing (seconds, from the character's manifest)")]
    public float castRelease = 0.875f;
    public float castDuration = 1.5f;
    public float roarTime = 0f; // 0 = default
    public float victoryLanding = 1.625f;
    public ArenaSpringBones springs;

    [Header("Sound timing")]
    public float hoofWalk;
    public float hoofRun;
    public float whooshLead = 0.35f;
    public float fastWhooshLead = 0.2f;
    float hoofTravel;

    /// <summary>Impact time within each strike clip (0 slam, 1 sweep, 2 backhand).</summary>
    public float[] impactTimes = { 0.75f, 0.5833333f, 0.7083333f };
    public float[] strikeTimes = { 1.3333334f, 1.25f, 1.4166666f };
    float playbackRate = 1f;

    [Header("WOW beats")]
    public float deathLanding = 1.27f; // Death scoop contact
    public Renderer[] bodyRenderers;

    /// <summary>Idle glow under the armour. It isn't only idle vanity: it means
    /// that if <code>boss.json</code>'s <code>emissive</code> never ships, the boss still can't
    /// go flat again, and the phase-2 red has something to read against.</summary>
    public float glowBase = 0.6f;
    public float glowPhase2 = 3.4f;
    float glow;
    Color coreBase = new Color(1f, 0.35f, 0.08f);

    /// <summary>When in the cast clip the fireball leaves the hand.</summary>
    public float FireballRelease => castRelease;

    public BossState State { get; private set; }
    public float HP { get; private set; }
    public bool Phase2 { get; private set; }
    public bool Alive => State != BossState.Dead;

    /// <summary>Seconds spent in the current state.</summary>
    public float StateTime => t;

    /// <summary>Which varied strike (0 slam, 1 sweep, 2 backhand) is under way.</summary>
    public int ActiveStrike => activeStrike;

    /// <summary>Melee strikes landed before the latest fireball cast.</summary>
    public int MovesBeforeFireball { get; private set; }

    public event Action<string> OnEvent;

    float t;
    float flash;
    float chaseRecoil;
    int slamsLeft;
    int activeStrike, nextStrike;
    int meleeMoves, fireballCount;
    float pursuit; // time spent beyond attack range; hysteresis before the run
    float nextSprint;
    bool running;
    Animator anim;
    Vector3 visualBase;
    Quaternion visualRot;
    Color runesBase;
    MaterialPropertyBlock mpb;

    bool CanCast => fireball && castingHand && !string.IsNullOrEmpty(cast);

    void Awake()
    {
        Init();
    }

    public void Init()
    {
        HP = maxHP;
        State = BossState.Intro;
        t = 0f;
        Phase2 = false;
        glow = glowBase;
        activeStrike = nextStrike = 0;
        meleeMoves = fireballCount = MovesBeforeFireball = 0;
        pursuit = 0f;
        nextSprint = 0f;
        running = false;
        // Init also restarts a fight: it clears any fireball and hides both rings.
        if (fireball) fireball.Clear();
        chaseRecoil = flash = 0f;
        shockT = -1f;

        anim = GetComponentInChildren<Animator>();
        if (visual)
        {
            visualBase = visual.localPosition;
            visualRot = visual.localRotation;
        }
        if (runes) runesBase = runes.GetColor("_EmissionColor");

        mpb = new MaterialPropertyBlock();
        if (warningRing) warningRing.gameObject.SetActive(false);
        if (shockRing) shockRing.gameObject.SetActive(false);

        Play(roar);
    }

    // --- varied-strike tempo ---
    // A swing under way is committed - never changes mind mid-clip - so sync stays exact.
    float StrikeSpeed => variedStrikes ? (Phase2 ? 1.3f : 1.12f) : (Phase2 ? 1.3888888f : 1f);
    /// <summary>
    /// Seconds from strike start to contact. For example, the varied slam takes 0.75 / 1.12 ≈ 0.67
    /// s, or 0.75 / 1.3 ≈ 0.58 s in phase 2; the plain phase-2 slam takes 0.6 * 0.72 = 0.432 s.
    /// </summary>
    float Windup => variedStrikes ? impactTimes[activeStrike] / StrikeSpeed : telegraphTime * (Phase2 ? 0.72f : 1f);
    /// <summary>
    /// The rest of the clip after contact, e.g. (1.3333 - 0.75) / 1.12 ≈ 0.52 s for the phase-1
    /// slam. impactTimes and strikeTimes need an entry for every StrikeStates index.
    /// </summary>
    float FollowThrough => variedStrikes ? (strikeTimes[activeStrike] - impactTimes[activeStrike]) / StrikeSpeed : 0.35f;
    // A bit longer after the heavy slam, so its landing can't clip your knee.
    float Recovery => recoverTime * (Phase2 ? 0.75f : 1f) + (variedStrikes && activeStrike == 0 ? 0.65f : 0f);

    void Play(string state, bool weaponStrike = false)
    {
        if (!anim || string.IsNullOrEmpty(state)) return;
        if (variedStrikes)
        {
            // Remember the clip rate, so the combat clock can scale it.
            playbackRate = weaponStrike ? StrikeSpeed
                : state == walk && Phase2 ? 1.4f
                : state == roar && Phase2 ? 1.2f : 1f;
            anim.speed = playbackRate;
        }
        else if (syncPhaseTwoSlam)
            anim.speed = state == slam ? StrikeSpeed : 1f; // keep phase-2 slam in sync with the clip contact
        // A normalized time of 0 restarts the clip from its first frame even if it is already
        // playing, so the clip timings line up with t counted from state entry.
        anim.CrossFadeInFixedTime(state, variedStrikes && weaponStrike ? 0.075f : 0.15f, 0, 0f);
    }

    /// <summary>The Game Speed dial: the rig's clips play at the arena's clock,
    /// so the demon's strike leads and impacts stay on their beats at any speed setting.</summary>
    public void SetCombatClockScale(float scale)
    {
        if (variedStrikes && anim) anim.speed = playbackRate * scale;
    }

    void Go(BossState s)
    {
        // Go runs before StartTelegraph shows the ring again, so a back-to-back phase-2 strike
        // hides the ring and then re-places it.
        if (State == BossState.Telegraph && warningRing) warningRing.gameObject.SetActive(false);
        // A fireball still charging is dropped when the cast is cut off before release, for
        // example by the phase-2 roar or the victory strut. After release, only death clears it.
        if (fireball && (s == BossState.Dead ||
            (State == BossState.Cast && t < FireballRelease && s != BossState.Chase)))
            fireball.Clear(); // interrupted windup cannot keep charging/flying from the boss
        State = s;
        // Every state timer and every crossing test of the form "t >= x && t - dt < x" counts from
        // this reset, so each such event fires once per state entry.
        t = chaseRecoil = 0f;
        pursuit = 0f;
        running = false;
    }

    public void TakeHit(float dmg, Vector3 from)
    {
        // Hits during the intro, after death and during the victory strut change nothing.
        if (!Alive || State == BossState.Intro || State == BossState.Victory) return;
        HP = Mathf.Max(0f, HP - dmg);
        flash = 0.09f;
        GameFeel.HitStop(0.06f);
        GameFeel.AddShake(0.12f, 0.15f);
        OnEvent?.Invoke("hit");

        // Flinch: a short recoil interrupts the boss's own swing, so a committed
        // hit always *does* something — the shake and sparks aren't carrying it
        // alone any more.
        if (anim && (State == BossState.Chase || (variedStrikes && State == BossState.Recover)))
        {
            Play(hit);
            // In Chase, the flinch holds the chase for 0.28 s and drops any sprint, then the walk
            // clip restarts. In Recover, only the clip changes and the recovery timer keeps
            // running.
            if (variedStrikes && State == BossState.Chase) // its own flinch beat - a recover here would reseat the clip
            {
                chaseRecoil = 0.28f;
                pursuit = 0f;
                running = false;
            }
        }

        if (HP <= 0f)
        {
            Go(BossState.Dead);
            Play(death);
            GameFeel.HitStop(0.12f);
            GameFeel.SlowMo(0.25f, 2.8f);
            GameFeel.AddShake(0.5f, 1.0f);
            OnEvent?.Invoke("dead");
            return;
        }

        // This is checked after the death branch, so a blow that crosses half HP and also kills
        // goes straight to Dead. Phase2 flips only once.
        if (!Phase2 && HP <= maxHP * 0.5f)
        {
            Phase2 = true;
            Go(BossState.Roar);
            Play(roar);
            if (shockRing)
            {
                shockRing.gameObject.SetActive(true);
                shockRing.position = transform.position + Vector3.up * 0.05f;
                shockT = 0f;
                shockSize = 1.9f; shockTime = 0.9f;
            }
            if (slamDust) { slamDust.transform.position = transform.position; slamDust.Emit(70); }
            OnEvent?.Invoke("phase2");
            OnEvent?.Invoke("shockwave");
        }
    }

    public void Tick(float dt)
    {
        t += dt;
        // Without a player, the boss treats world forward at distance 1 as the target.
        Vector3 to = player ? player.transform.position - transform.position : Vector3.forward;
        to.y = 0f;
        float dist = to.magnitude;

        if (fireball && fireball.Tick(dt, this, player))
        {
            GameFeel.AddShake(0.32f, 0.38f);
            OnEvent?.Invoke("fireball_impact");
        }

        // This waits for a slam's follow-through so the killing swing finishes before the strut.
        // Once in Victory, this branch never fires again.
        if (player && player.HP <= 0f && Alive && State != BossState.Victory &&
            !string.IsNullOrEmpty(victory) && (State != BossState.Slam || t >= FollowThrough))
        {
            Go(BossState.Victory); Play(victory);
            OnEvent?.Invoke("victory");
        }

        switch (State)
        {
            case BossState.Intro:
                if (t > 1f && t - dt <= 1f) { GameFeel.AddShake(0.6f, 1.4f); OnEvent?.Invoke("roar"); }
                if (t >= introTime) { Go(BossState.Chase); Play(walk); OnEvent?.Invoke("intro"); }
                break;

            case BossState.Chase:
                Face(to, dt);
                if (chaseRecoil > 0f)
                {
                    chaseRecoil -= dt;
                    if (chaseRecoil > 0f) break;
                    Play(walk);
                }
                // This is checked before distance, so a cast can start at any range.
                if (FireballReady && player && player.HP > 0f)
                    StartCast();
                else if (dist > attackRange)
                {
                    // Arm only after a sustained window outside, then keep sprinting
                    // until close: no clip churn from every small distance wobble.
                    if (dist > attackRange + 0.8f) pursuit += dt;
                    else pursuit = 0f;
                    // The first sprint needs a longer wait; after a sprint, the next
                    // can't start for 4 seconds.
                    float needed = nextSprint == 0f ? 1.1f : 0.42f;
                    bool want = !string.IsNullOrEmpty(run)
                                && (running ? dist > attackRange + 0.42f
                                            : pursuit >= needed && GameFeel.Now >= nextSprint);
                    if (want != running)
                    {
                        running = want;
                        Play(running ? run : walk);
                        if (running)
                        {
                            nextSprint = GameFeel.Now + 4f;
                            OnEvent?.Invoke("run");
                        }
                    }
                    // Varied strikes stop right at attack range instead of stepping inside it.
                    float step = (running ? runSpeed : moveSpeed * (Phase2 ? 1.4f : 1f)) * dt;
                    // This stops the boss 0.02 inside attackRange: with dist 4.5 and range 4.4,
                    // the step is at most 0.12. The cap is always positive here, since dist >
                    // attackRange.
                    if (variedStrikes) step = Mathf.Min(step, dist - attackRange + 0.02f);
                    Advance(step, dt);
                }
                else if (player && player.HP > 0f &&
                    // Varied strikes must face you before winding up; otherwise a short pause.
                    (variedStrikes ? Vector3.Dot(transform.forward, to.normalized) > 0.75f : t > 0.4f))
                    StartTelegraph();
                break;

            case BossState.Telegraph:
            {
                // Wind-up keeps turning — it cannot be out-circled from directly behind —
                // then the swing commits. Varied strikes also step in during the rest of
                // the wind-up (the sweep less than the others), never closer than 2.65.
                if (variedStrikes)
                {
                    float horizon = Windup * 0.55f;    // turn first, then step in
                    if (t < horizon) Face(to, dt * 0.55f);
                    float ahead = Vector3.Dot(transform.forward, to);
                    // This is the overlap of this frame's interval (t - dt, t] with the step-in
                    // window [horizon, Windup], so the total step is the same at any frame rate.
                    // With Windup 0.6, horizon is 0.33; a frame from 0.30 to 0.35 gets 0.02 s,
                    // which times a lead of 1.5 gives 0.03 units.
                    float skating = Mathf.Max(0f, Mathf.Min(t, Windup) - Mathf.Max(t - dt, horizon));
                    float lead = activeStrike == 1 ? 0.65f : 1.5f;
                    // The step is capped so the boss stops 2.65 units short of the player along
                    // its facing. A negative cap becomes 0, and Advance ignores it.
                    Advance(Mathf.Min(skating * lead, Mathf.Max(0f, ahead - 2.65f)), dt);
                }
                else Face(to, dt * 0.35f);
                // Whoosh ahead of the impact: a long wind-up gets the heavy one, a short one the fast one.
                bool heavy = Windup >= whooshLead;
                // The whoosh fires at Windup minus its lead, floored at 0. For example, a 0.6 s
                // wind-up is heavy and fires at 0.25 s; a 0.3 s wind-up takes the fast lead and
                // fires at 0.1 s.
                float adv = Mathf.Max(0f, Windup - (heavy ? whooshLead : fastWhooshLead));
                if (t >= adv && t - dt < adv) OnEvent?.Invoke(heavy ? "boss_whoosh" : "boss_whoosh_fast");
                if (t >= Windup) DoSlam();
                break;
            }

            case BossState.Slam:
                if (t >= FollowThrough)
                {
                    // A ready fireball cancels the phase-2 follow-up strike; Recover then hands
                    // over to the cast.
                    if (slamsLeft > 0 && !FireballReady) StartTelegraph();
                    else { Go(BossState.Recover); Play(idle); }
                }
                break;

            case BossState.Recover:
                if (variedStrikes) Face(to, dt * 0.55f);
                if (t >= Recovery)
                {
                    // This strike's melee count reached the fireball tier.
                    if (FireballReady && player && player.HP > 0f) StartCast();
                    else { Go(BossState.Chase); Play(walk); }
                }
                break;

            case BossState.Cast:
                // Keep tracking through the channel until the handoff, then forward.
                if (t < FireballRelease - 0.14f) Face(to, dt * 0.62f);
                if (t < FireballRelease)
                    fireball.Charge(castingHand.position + transform.forward * 0.14f,
                        Mathf.Clamp01(t / FireballRelease));
                else if (t - dt < FireballRelease)
                {
                    // Launch from the boss's own fist at the player's chest.
                    Vector3 from = castingHand.position + transform.forward * 0.25f;
                    Vector3 aim = player.transform.position + Vector3.up * 0.95f;
                    fireball.Launch(from, aim, Phase2 ? 42f : 34f);
                    // Snapshots the strikes made before this cast, then the counter starts over
                    // for the next threshold.
                    MovesBeforeFireball = meleeMoves;
                    meleeMoves = 0;
                    fireballCount++;
                    GameFeel.AddShake(0.28f, 0.31f);
                    OnEvent?.Invoke("fireball");
                }
                if (t >= castDuration) { Go(BossState.Chase); Play(walk); }
                break;

            case BossState.Roar:
                // This is true only on the first tick after entering (t = dt), so the shake fires
                // once.
                if (t < dt * 1.5f) GameFeel.AddShake(0.55f, 1.3f);
                // A roarTime of 0 falls back to 1.35 s with varied strikes and 1.8 s otherwise.
                if (t >= (roarTime > 0f ? roarTime : (variedStrikes ? 1.35f : 1.8f))) { Go(BossState.Chase); Play(walk); }
                break;

            case BossState.Victory:
                if (t < 0.42f) Face(to, dt * 0.55f);
                if (t >= 0.85f && t - dt < 0.85f) { GameFeel.AddShake(0.3f, 0.6f); OnEvent?.Invoke("roar"); }
                if (t >= victoryLanding && t - dt < victoryLanding)
                {
                    GameFeel.AddShake(0.4f, 0.5f);
                    if (slamDust) { slamDust.transform.position = transform.position + transform.forward * 0.48f; slamDust.Emit(52); }
                    OnEvent?.Invoke("victory_stomp");
                }
                break;

            case BossState.Dead:
                if (t >= deathLanding && t - dt < deathLanding)
                {
                    GameFeel.AddShake(0.45f, 0.8f);
                    if (slamDust) { slamDust.transform.position = transform.position + transform.forward * 0.6f; slamDust.Emit(90); }
                    OnEvent?.Invoke("boss_fall");
                }
                break;
        }

        UpdateRings(dt);
        UpdateLooks(dt);

        // Without an Animator, the visual is posed procedurally and the editor step below is
        // skipped.
        if (!anim) { Procedural(); return; }

        // Edit-time posing: keep genuine AnimatorStates sampling in the editor preview.
        if (!Application.isPlaying) { anim.Update(dt); if (springs) springs.Step(dt); }
    }

    void StartTelegraph()
    {
        // Entering from Chase or Recover arms one extra strike in phase 2, and the follow-up from
        // Slam spends it. So phase 1 strikes once per chain and phase 2 strikes twice.
        if (State != BossState.Slam) slamsLeft = Phase2 ? 1 : 0; // phase 2 dual-strike
        else slamsLeft--;
        if (variedStrikes)
        {
            activeStrike = nextStrike;
            // Strikes cycle 0, 1, 2: slam, sweep, backhand.
            nextStrike = (nextStrike + 1) % StrikeStates.Length;
        }
        Go(BossState.Telegraph);
        Play(variedStrikes ? StrikeStates[activeStrike] : slam, true);
        OnEvent?.Invoke("telegraph");
        if (warningRing)
        {
            warningRing.gameObject.SetActive(true);
            PlaceRing(warningRing);
        }
    }

    void DoSlam()
    {
        Go(BossState.Slam);
        meleeMoves++;
        Vector3 center = SlamCenter();

        GameFeel.AddShake(0.55f, 0.5f);
        OnEvent?.Invoke("slam");
        // Plus a strike-specific sound: heavy for the slam, light for the other two.
        OnEvent?.Invoke(!variedStrikes || activeStrike == 0 ? "strike_slam" : "strike_light");

        if (shockRing)
        {
            shockRing.gameObject.SetActive(true);
            shockRing.position = center + Vector3.up * 0.05f;
            shockT = 0f;
            shockSize = 1f; shockTime = 0.55f;
        }
        if (slamDust) { slamDust.transform.position = center; slamDust.Emit(60); }

        if (player)
        {
            Vector3 flat = player.transform.position - center;
            flat.y = 0f;
            // For example, 22 damage becomes 26.4 in phase 2, and 22.44 for a phase-2 sweep.
            float dmg = slamDamage * (Phase2 ? 1.2f : 1f) * (variedStrikes && activeStrike == 1 ? 0.85f : 1f);
            if (flat.magnitude <= ImpactRadius && player.TakeHit(dmg))
                GameFeel.HitStop(0.1f);
        }
    }

    /// <summary>
    /// The threshold cycles through 5, 6 and 7 melee strikes using fireballCount: the first cast
    /// comes after 5 strikes, the second after 6, the third after 7, and the fourth after 5 again.
    /// CanCast keeps this false when no fireball, casting hand or cast clip is set.
    /// </summary>
    bool FireballReady => CanCast && meleeMoves >= 5 + fireballCount % 3;

    void StartCast()
    {
        Go(BossState.Cast);
        Play(cast);
        OnEvent?.Invoke("fireball_charge");
    }

    /// <summary>
    /// The swing's reach. The sweep is wide and snappy, so it reaches farther —
    /// otherwise 'far away' is where you're *safe*, and telling the three apart doesn't matter.
    /// </summary>
    float ImpactRadius => variedStrikes && activeStrike == 1 ? slamRadius * 1.12f : slamRadius;

    /// <summary>
    /// Varied strikes land where they're telegraphed: a little closer than the plain
    /// slam, the sweep off to the left and the backhand off to the right.
    /// </summary>
    Vector3 SlamCenter()
    {
        // The contact point sits ahead of the body edge: 2.3 + 3.4 * 0.45 = 3.83 units by default.
        // Varied strikes use 3.48, with the sweep 0.38 to the left and the backhand 0.38 to the
        // right.
        float nose = radius + slamRadius * 0.45f;
        if (!variedStrikes) return transform.position + transform.forward * nose;
        float sideways = activeStrike == 0 ? 0f : activeStrike == 1 ? -0.38f : 0.38f;
        return transform.position + transform.forward * (nose - 0.35f) + transform.right * sideways;
    }

    void PlaceRing(Transform r)
    {
        r.position = SlamCenter() + Vector3.up * 0.06f;
    }

    void Advance(float distance, float dt)
    {
        if (distance <= 0f) return;
        float hoof = running ? hoofRun : hoofWalk;
        if (hoof > 0f)
        {
            hoofTravel += distance;
            if (hoofTravel >= hoof)
            {
                // Subtracting keeps the leftover distance so hoof beats stay evenly spaced. At
                // most one beat fires per call.
                hoofTravel -= hoof;
                OnEvent?.Invoke(running ? "gallop" : "hoof");
            }
        }
        Vector3 wish = transform.position + transform.forward * distance;
        if (arenaFloor)
        {
            // A point with no floor under it cancels the whole move, keeping the boss on the
            // arena. Height eases toward the floor at 1.5 units per second.
            if (!ArenaGame.TryFloorHeight(arenaFloor, wish, out float floorY)) return;
            wish.y = Mathf.MoveTowards(wish.y, floorY, dt * 1.5f);
        }
        transform.position = wish;
    }

    void Face(Vector3 dir, float dt)
    {
        // LookRotation needs a non-zero direction, so the boss holds its heading when the player
        // is almost directly on it.
        if (dir.sqrMagnitude < 0.01f) return;
        // The exponential factor keeps turn rate independent of frame rate. With turnSpeed 2.5 and
        // dt 1/60, the boss covers about 4% of the remaining angle per frame.
        transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(dir), 1f - Mathf.Exp(-turnSpeed * dt));
    }

    void UpdateRings(float dt)
    {
        if (warningRing && warningRing.gameObject.activeSelf)
        {
            PlaceRing(warningRing);
            // The ring swells as the slam lands — your visual clock for the dodge.
            float prog = Mathf.Clamp01(t / Windup);
            float s = ImpactRadius * 2f * Mathf.Lerp(0.35f, 1f, prog);
            warningRing.localScale = new Vector3(s, 1f, s);
        }

        if (shockRing && shockT >= 0f)
        {
            shockT += dt;
            float p = shockT / shockTime;
            // The shockwave expands from 0.6 to 2.4 times the impact diameter (times 1.9 for the
            // phase-2 roar), then hides itself.
            float s = ImpactRadius * 2f * shockSize * Mathf.Lerp(0.6f, 2.4f, p);
            shockRing.localScale = new Vector3(s, 1f, s);
            if (p >= 1f) { shockRing.gameObject.SetActive(false); shockT = -1f; }
        }
    }

    float shockSize = 1f, shockTime = 0.55f;
    /// <summary>
    /// A negative value means no shockwave is running.
    /// </summary>
    float shockT = -1f;

    void UpdateLooks(float dt)
    {
        flash = Mathf.Max(0f, flash - dt);
        Color c = Phase2 ? new Color(1f, 0.08f, 0.04f) : coreBase;
        float pulse = 1f + Mathf.Sin(GameFeel.Now * (Phase2 ? 9f : 4f)) * 0.2f;
        if (State == BossState.Telegraph) pulse *= 1.8f;
        // The core fades to nothing over 2.5 s of death; the body and runes fade over 3 s.
        if (State == BossState.Dead) pulse *= Mathf.Clamp01(1f - t / 2.5f);

        if (coreRenderer)
        {
            coreRenderer.GetPropertyBlock(mpb);
            // For 0.09 s after a hit, the core shows flat white instead of its pulse.
            mpb.SetColor("_EmissionColor", flash > 0f ? Color.white * 3f : c * 10f * pulse);
            coreRenderer.SetPropertyBlock(mpb);
        }
        if (coreLight) { coreLight.color = c; coreLight.intensity = 5f * pulse; }

        // The armour holds a steady base glow, and in phase 2 it runs hot and pulses.
        // This floor fires even when boss.json's own emissive read is lost.
        if (bodyRenderers != null && bodyRenderers.Length > 0)
        {
            float want = Phase2 ? glowPhase2 * (1f + Mathf.Sin(GameFeel.Now * 7.5f) * 0.22f) : glowBase;
            if (State == BossState.Dead) want *= Mathf.Clamp01(1f - t / 3f);
            // Eases toward the target glow independently of frame rate.
            glow = Mathf.Lerp(glow, want, 1f - Mathf.Exp(-3f * dt));
            float hit = flash > 0f ? 2.2f : 0f; // every hit must *register*, not vanish into a busy model
            foreach (var r in bodyRenderers)
            {
                if (!r) continue;
                r.GetPropertyBlock(mpb);
                mpb.SetColor("_EmissionColor", new Color(1f, 0.55f, 0.4f) * (glow + hit));
                r.SetPropertyBlock(mpb);
            }
        }

        if (runes) runes.SetColor("_EmissionColor", runesBase * (Phase2 ? 2.2f : 1f) * (State == BossState.Dead ? Mathf.Clamp01(1f - t / 3f) : 1f));
    }

    void Procedural()
    {
        // Keeps the demo readable even with no clips playing.
        if (!visual) return;
        float ph = GameFeel.Now;
        Vector3 p = visualBase;
        Quaternion r = visualRot;

        switch (State)
        {
            case BossState.Intro:
            case BossState.Roar:
                p += Vector3.up * Mathf.Abs(Mathf.Sin(t * 14f)) * 0.06f;
                r *= Quaternion.Euler(-8f * Mathf.Clamp01(t * 2f), 0f, Mathf.Sin(t * 30f) * 1.5f);
                break;
            case BossState.Chase:
                p += Vector3.up * Mathf.Abs(Mathf.Sin(ph * 5f)) * 0.12f;
                r *= Quaternion.Euler(0f, 0f, Mathf.Sin(ph * 5f) * 3f);
                break;
            case BossState.Telegraph:
            {
                float k = Mathf.Clamp01(t / telegraphTime);
                p += Vector3.up * k * 0.6f;
                r *= Quaternion.Euler(-22f * k, 0f, 0f);
                break;
            }
            case BossState.Slam:
            {
                // Crash down from the reared pose.
                float k = Mathf.Clamp01(t / 0.12f);
                p += Vector3.up * Mathf.Lerp(0.6f, -0.15f, k);
                r *= Quaternion.Euler(Mathf.Lerp(-22f, 10f, k), 0f, 0f);
                break;
            }
            case BossState.Recover:
            {
                float k = Mathf.Clamp01(t / 0.6f);
                p += Vector3.up * Mathf.Lerp(-0.15f, 0f, k);
                r *= Quaternion.Euler(Mathf.Lerp(10f, 0f, k), 0f, 0f);
                break;
            }
            case BossState.Dead:
            {
                float k = Mathf.Clamp01(t / 2.2f);
                p += Vector3.down * k * 1.2f;
                r *= Quaternion.Euler(0f, 0f, 35f * k);
                break;
            }
            default:
                p += Vector3.up * Mathf.Sin(ph * 1.5f) * 0.04f;
                break;
        }
        visual.localPosition = p;
        visual.localRotation = r;
    }
}
