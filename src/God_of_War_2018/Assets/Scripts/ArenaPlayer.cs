using System;
using UnityEngine;
using UnityEngine.InputSystem;

// The arena player. WASD moves relative to the camera, Space dashes,
// left mouse swings at the boss (optionally as a three-swing combo).
// Attacks turn the player toward the current target. Under autopilot the
// same inputs are synthesized by Auto(), and the same Control flags are
// reported, so the autoplayer uses exactly the human's moveset.
// Game facts ("swing", "slash", "dodge", "hit_player", ...) go out through OnEvent.
[RequireComponent(typeof(CharacterController))]
public class ArenaPlayer : MonoBehaviour
{
    public ArenaBoss boss;
    // Optional target overriding the boss transform for facing and reach.
    public Transform attackTarget;
    // Main camera, for camera-relative movement.
    public Transform cam;
    // The handheld weapon, swung procedurally when there is no animator.
    public Transform sword;
    public Animator anim;
    // Drive this character from the autoplayer instead of keyboard and mouse.
    public bool autopilot;
    // Seconds from pressing attack to damage landing. 0 lands the blow at once.
    public float attackWindup;
    // Distance covered by the dash along the roll curve. 0 keeps the timed-speed dash.
    public float dodgeTravel;
    // Seconds of invulnerability after a dash. 0 = the dash time plus a little.
    public float dodgeInvulnerability;
    // Optional Animator float receiving the movement speed.
    public string movementSpeedParameter;

    [Header("Sound timing")]
    // Distance traveled between footstep events. 0 = no footstep events.
    public float stepDistance;
    private float stepTravel;

    // Three-swing combo instead of one swing.
    public bool attackCombos;
    // Optional probe under the corpse, used to find the floor it settles on.
    public Transform corpseProbe;
    public Transform arenaFloor;

    [Header("Clip timing (seconds, from the character's manifest)")]
    // Time of the damage in each combo swing.
    public float[] comboImpact;
    // Time from which each combo swing can be cancelled into the next.
    public float[] comboCancel;
    // Whole length of each combo swing.
    public float[] comboLength;
    // Optional forward travel curve per combo swing.
    public AnimationCurve[] comboTravel;
    // Optional distance curve for the dash.
    public AnimationCurve rollCurve;
    // Optional spring bones, stepped with the animator outside play mode.
    public ArenaSpringBones springs;

    [Range(0f, 1f)]
    public float attackMoveScale = 1f;

    public float maxHP = 100f;
    public float speed = 5.5f;
    public float dodgeSpeed = 12f;
    public float dodgeTime = 0.35f;
    public float attackRange = 2.4f;
    public float attackDamage = 4.5f;
    public float attackAnimationDuration = 0.28f;
    // Multiplier toward camera-forward.
    public float forwardSpeedMultiplier = 1f;
    // Seconds before the impact at which the slash sound plays.
    public float slashLead = 0.12f;
    public string idleState = "Idle";
    public string runState = "Run";
    public string rollState = "Roll";
    public string attackState = "Attack";
    public string hitState = "Hit";
    public string deathState = "Death";

    private CharacterController cc;
    public float HP { get; private set; }
    public bool Dodging { get { return dodgeT > 0f; } }
    public int LeftDodges { get; private set; }
    public int RightDodges { get; private set; }
    public float LastHitDistance { get; private set; }
    public int LastHitStep { get; private set; }
    public int LongestCombo { get; private set; }
    private float dodgeT, invuln, attackCd, swing, vy;
    private float pendingHit = -1f;   // seconds until the current swing connects, -1 = none
    private Vector3 dodgeDir;
    private string animState = "";
    private Quaternion swordRest;

    // Combo chain.
    private float comboTime;
    private int attackStep;   // 0 not attacking / 1..3 current swing
    private int comboHits;
    private bool bufferedAttack;

    private float deathTime;
    private float attackElapsed;
    private float attackCancel;
    private Vector3 visualRest;
    private Vector3 corpseOffset;
    /// <summary>
    /// NaN means no landing was chosen, and SettleCorpse falls back to probing under corpseProbe.
    /// </summary>
    private float corpseFloor = float.NaN;

    // Autopilot state: boss telegraphs seen, and the retreat after a cast.
    private int telegraphsSeen;
    private bool takeOneOnPurpose, wasTelegraph, wasCasting;
    private float retreatUntil;
    private float hitAnim;

    [Flags]
    public enum Control
    {
        None    = 0,
        W       = 1 << 0,
        A       = 1 << 1,
        S       = 1 << 2,
        D       = 1 << 3,
        Space   = 1 << 4,
        LeftClick  = 1 << 5,
        RightClick = 1 << 6,
    }

    public Control Controls { get; private set; }

    // Game facts for sounds and effects - see ArenaGame.
    public event Action<string> OnEvent;

    void Awake()
    {
        Init();
    }

    // Resets the player for a fresh life.
    public void Init()
    {
        cc = GetComponent<CharacterController>();
        HP = maxHP;
        Controls = Control.None;
        pendingHit = -1f;
        deathTime = 0f;
        corpseOffset = Vector3.zero;
        corpseFloor = float.NaN;
        if (anim) visualRest = anim.transform.localPosition;   // for the corpse settle, see SettleCorpse
        ResetCombo();
        LongestCombo = LastHitStep = 0;
        LeftDodges = RightDodges = telegraphsSeen = 0;
        wasTelegraph = takeOneOnPurpose = wasCasting = false;
        retreatUntil = 0f;
        if (sword) swordRest = sword.localRotation;
    }

    // Boss contact. Returns false while invulnerable or dead.
    public bool TakeHit(float dmg)
    {
        if (invuln > 0f || HP <= 0f)
        {
            return false;
        }
        HP = Mathf.Max(0f, HP - dmg);
        // 0.9 s of invulnerability, so one contact cannot hit on consecutive ticks.
        invuln = 0.9f;
        hitAnim = 0.45f;
        if (attackCombos)
        {
            ResetCombo();   // a clean hit interrupts the combo
            swing = 0f;
            attackCd = 0.18f;
        }
        GameFeel.AddShake(0.45f, 0.4f);
        if (HP <= 0f)
        {
            // The landing is chosen at the moment of death, from the pose and facing the player
            // has then.
            ChooseCorpseLanding();
            SetAnim(deathState, false, 0.15f);
        }
        OnEvent?.Invoke(HP <= 0f ? "down" : "hit_player");
        return true;
    }

    // Called by ArenaGame each step.
    public void Tick(float dt)
    {
        Vector2 move;
        bool dodge, attack;
        if (HP <= 0f)
        {
            Controls = Control.None;
            ApplyGravity(dt);
            deathTime += dt;
            StepAnim(dt);
            // The corpse settles here only in the editor preview, after the manual animator step.
            if (!Application.isPlaying) SettleCorpse(dt);   // editor preview only - play mode settles in LateUpdate, after the animator
            return;
        }
        if (autopilot)
        {
            Auto(out move, out dodge, out attack);
            Controls = Control.None;
            // The 0.22 dead zone keeps small steering components from showing up as held keys.
            if (move.y > 0.22f) Controls |= Control.W;
            if (move.x < -0.22f) Controls |= Control.A;
            if (move.y < -0.22f) Controls |= Control.S;
            if (move.x > 0.22f) Controls |= Control.D;
            if (dodge) Controls |= Control.Space;
            // Checked against dt because attackCd is lowered by dt further down this same tick, so
            // the LeftClick flag is set only when the swing will really start, as a human press
            // would.
            if (attack && attackCd <= dt && !Dodging)
                Controls |= Control.LeftClick;
        }
        else
        {
            ReadInput(out move, out dodge, out attack);
        }

        Vector3 fwd = cam ? Vector3.ProjectOnPlane(cam.forward, Vector3.up).normalized : Vector3.forward;
        Vector3 right = Vector3.Cross(Vector3.up, fwd);

        Vector3 wish = fwd * move.y + right * move.x;
        // Only over-long input is shortened: W+D gives (1, 1), length 1.41, scaled to 1, so
        // diagonals are not faster. Shorter autopilot vectors keep their length.
        if (wish.sqrMagnitude > 1f)
            wish.Normalize();
        // The boost applies to the forward share only. With forwardSpeedMultiplier 1.5, straight
        // ahead gives 1.5, a forward diagonal (dot 0.71) about 1.35, and sideways or backward 1.
        float scale = Mathf.Lerp(1f, forwardSpeedMultiplier, Mathf.Max(0f, Vector3.Dot(wish, fwd)));

        attackCd -= dt;
        invuln -= dt;
        swing = Mathf.Max(0f, swing - dt);

        if (dodgeT > 0f)   // currently dodging / rolling
        {
            AdvanceDodge(dt);
        }
        else   // not dodging & not rolling
        {
            // A dash needs a direction, so Space while standing still does nothing.
            if (dodge && wish.sqrMagnitude > 0.01f) {   // do the dodge/roll
                dodgeT = dodgeTime;
                dodgeDir = wish.normalized;
                if (attackCombos)
                {
                    ResetCombo();   // a roll cancels mid-combo
                    swing = 0f;
                    attackCd = 0f;
                }
                if (boss) {   // Left/right of the boss by the horizontal cross.
                    Vector3 fromBoss = boss.transform.position - transform.position;
                    // Dashes nearly along the line to the boss (|side| <= 0.1) count toward
                    // neither side.
                    float side = Vector3.Cross(fromBoss.normalized, dodgeDir).y;
                    if (side < -0.1f) LeftDodges++;
                    else if (side > 0.1f) RightDodges++;
                }
                // With the defaults, 0.35 + 0.05 = 0.4 s. Max keeps a longer invulnerability left
                // over from a hit.
                float rollInvulnerability = dodgeInvulnerability > 0f ? dodgeInvulnerability : dodgeTime + 0.05f;
                invuln = Mathf.Max(invuln, rollInvulnerability);
                OnEvent?.Invoke("dodge");
            }
            // With dodgeTravel the roll moves on the tick it starts. The timed dash moves at run
            // speed on that tick and starts dashing on the next.
            if (dodgeT > 0f && dodgeTravel > 0f) {
                transform.rotation = Quaternion.LookRotation(dodgeDir);
                AdvanceDodge(dt);
            }
            else
            {
                MoveAlongFloor(wish * (speed * scale * (swing > 0f ? attackMoveScale : 1f)) * dt);
                if (stepDistance > 0f && swing <= 0f && wish.sqrMagnitude > 0.04f) {
                    stepTravel += wish.magnitude * speed * scale * dt;
                    if (stepTravel >= stepDistance) {
                        stepTravel -= stepDistance;
                        OnEvent?.Invoke("step");
                    }
                } else stepTravel = stepDistance * 0.55f;   // first stride lands promptly

                Vector3 face = wish;
                if (boss && boss.Alive)   // hold the opponent while striking, moving or not
                {
                    if (attack || swing > 0f)
                        face = ToAttackTarget();
                }
                if (face.sqrMagnitude > 0.01f)
                    transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(face), 1f - Mathf.Exp(-14f * dt));
            }
        }
        // Past the clip's cancel time, moving without pressing attack ends the swing. attackCancel
        // 0 (no clip timing) never cancels.
        if (swing > 0f && attackCancel > 0f && attackElapsed >= attackCancel && wish.sqrMagnitude > 0.04f && !attack)
            swing = 0f;
        // Only the curve's difference over this tick is applied, so a whole swing adds up to its
        // end value minus its start value. Within 1.7 of attackTarget there is no push, so the
        // player does not run into it.
        if (swing > 0f && dodgeT <= 0f && comboTravel != null && attackStep >= 1 && attackStep <= comboTravel.Length
            && comboTravel[attackStep - 1] != null
            && (!attackTarget || ToAttackTarget().magnitude > 1.7f))
        {
            AnimationCurve travel = comboTravel[attackStep - 1];
            MoveAlongFloor(transform.forward * (travel.Evaluate(attackElapsed + dt) - travel.Evaluate(attackElapsed)));
        }
        // Advanced after the travel step, so the travel samples run from elapsed to elapsed + dt.
        if (swing > 0f) attackElapsed += dt;
        if (attackCombos && pendingHit >= 0f && dodgeT <= 0f && attackTarget)
        {
            Vector3 fromTarget = ToAttackTarget();
            // Closes in on attackTarget at up to 0.5 units per second while a blow is pending, and
            // stops 1.9 away.
            MoveAlongFloor(fromTarget.normalized * Mathf.Clamp(fromTarget.magnitude - 1.9f, 0f, 0.5f * dt));
        }
        ApplyGravity(dt);
        if (pendingHit >= 0f && Dodging)
        {
            // Dashing away makes the pending swing whiff.
            pendingHit = -1f;
        }
        if (pendingHit >= 0f && dt > 0f)   // 0 = game paused, nothing lands
        {
            // Fires on the tick pendingHit crosses slashLead. A 7/24 ≈ 0.29 s impact with a 0.12
            // lead sounds about 0.17 s after the press.
            if (pendingHit > slashLead && pendingHit - dt <= slashLead)
                OnEvent?.Invoke(attackCombos && attackStep == 3 ? "slash_heavy" : "slash");

            pendingHit -= dt;
            if (pendingHit <= 0f)
            {
                pendingHit = -1f;
                ResolveAttack();
            }
        }
        comboTime = Mathf.Max(0f, comboTime - dt);
        // Presses are only buffered during a swing. The buffer starts the next swing as soon as
        // attackCd runs out.
        if (attackCombos && attack && swing > 0f && dodgeT <= 0f) bufferedAttack = true;
        bool attackStarted = (attack || (attackCombos && bufferedAttack)) && attackCd <= 0f && !Dodging;
        if (attackStarted)
        {
            float impactTime = attackWindup;
            float swingLength = attackAnimationDuration;
            if (attackCombos)
            {
                // The chain advances only inside the comboTime window and wraps from the third
                // swing back to 1.
                attackStep = comboTime > 0f && attackStep < 3 ? attackStep + 1 : 1;
                if (attackStep == 1) comboHits = 0;
                // Fixed timings in 24ths of a second: impacts 0.29 s and 0.375 s (finisher);
                // lengths 0.54, 0.58 and 0.75 s.
                impactTime = (attackStep == 3 ? 9f : 7f) / 24f;
                swingLength = (attackStep == 3 ? 18f : attackStep == 2 ? 14f : 13f) / 24f;
                // E.g. finisher: 0.75 + 0.24 = 0.99 s to press on.
                comboTime = swingLength + 0.24f;   // the next press lands while in flight
                bufferedAttack = false;
            }
            attackCancel = 0f;
            attackElapsed = 0f;
            // All three arrays must cover this step. Otherwise the fixed timings stay in place,
            // and attackCancel stays 0.
            bool clipTiming = attackCombos && comboImpact != null && comboImpact.Length >= attackStep
                && comboCancel != null && comboCancel.Length >= attackStep && comboLength != null && comboLength.Length >= attackStep;
            if (clipTiming)
            {
                impactTime = comboImpact[attackStep - 1];
                attackCancel = comboCancel[attackStep - 1];
                swingLength = comboLength[attackStep - 1];
                comboTime = swingLength + 0.1f;   // window closing the instant the clip fades
            }
            // With clip timing, the next swing may start at the cancel point. Otherwise at least
            // 0.42 s: step 1 gives max(0.42, 0.54) = 0.54, a single swing of 0.28 gives 0.42, and
            // the finisher gets another 0.17.
            attackCd = clipTiming ? attackCancel : Mathf.Max(0.42f, swingLength) + (attackCombos && attackStep == 3 ? 0.17f : 0f);
            swing = swingLength;
            OnEvent?.Invoke("swing");
            // An impact at or inside the lead never crosses slashLead in the countdown, so its
            // slash sound goes out here instead.
            if (impactTime <= slashLead)
                OnEvent?.Invoke(attackCombos && attackStep == 3 ? "slash_heavy" : "slash");
            // An impact time of 0 resolves on the same tick as the press.
            if (impactTime > 0f) pendingHit = impactTime;
            else ResolveAttack();
        }
        hitAnim = Mathf.Max(0f, hitAnim - dt);

        if (anim && !string.IsNullOrEmpty(movementSpeedParameter)) anim.SetFloat(movementSpeedParameter, wish.magnitude * scale);
        if (dodgeT > 0f)
        {
            SetAnim(rollState, false, 0.15f);
        }
        else if (swing > 0f)
        {
            string clip = !attackCombos || attackStep <= 1 ? attackState : (attackStep == 2 ? "Attack2" : "Attack3");
            // Restarts on each new swing so the same clip replays. Without combos and windup, it
            // also restarts while more than 0.26 s of the swing remains.
            SetAnim(clip, attackStarted || (!attackCombos && attackWindup == 0f && swing > 0.26f), 0.06f);
        }
        else if (hitAnim > 0f)
        {
            SetAnim(hitState, false, 0.15f);
        }
        else
        {
            SetAnim(wish.sqrMagnitude > 0.04f ? runState : idleState, false, 0.15f);
        }
        StepAnim(dt);
        if (sword && !anim)
        {
            // Phase runs 0 to 1 over the last 0.28 s of the swing. Pitch peaks at 110 degrees
            // mid-swing, and yaw sweeps from -60 to 60.
            float phase = swing > 0f ? 1f - swing / 0.28f : 0f;
            sword.localRotation = swordRest * Quaternion.Euler(Mathf.Sin(phase * Mathf.PI) * 110f, Mathf.Lerp(-60f, 60f, phase) * (swing > 0f ? 1f : 0f), 0f);
        }
    }

    private void ApplyGravity(float dt)
    {
        // A small constant downward push while grounded keeps the controller on the floor so
        // isGrounded stays true. The fall accelerates at 25 units/s².
        vy = cc.isGrounded ? -2f : vy - 25f * dt;
        cc.Move(Vector3.up * vy * dt);
    }

    // Moves unless the step would leave the arena floor.
    private void MoveAlongFloor(Vector3 offset)
    {
        if (offset.sqrMagnitude <= 0f) return;
        // Probes 0.16 past the step, so the player stops short of the rim instead of at it.
        if (arenaFloor && !ArenaGame.TryFloorHeight(arenaFloor, transform.position + offset + offset.normalized * 0.16f, out _)) return;   // arena rim: block
        cc.Move(offset);
    }

    // Aborts any combo in flight.
    private void ResetCombo()
    {
        comboTime = 0f;
        pendingHit = -1f;
        attackStep = comboHits = 0;
        bufferedAttack = false;
    }

    // Play mode: settle the corpse after the animator has posed it.
    void LateUpdate()
    {
        if (!Application.isPlaying || HP > 0f)
            return;
        SettleCorpse(Time.deltaTime);
    }

    // Eases the character's visual toward the chosen landing spot and its floor height.
    private void SettleCorpse(float dt)
    {
        // Nothing moves for the first 0.28 s. After that the offset eases in fully by 1.18 s.
        if (!corpseProbe || !arenaFloor || !anim || deathTime < 0.28f)
            return;
        float ease = Mathf.InverseLerp(0.28f, 1.18f, deathTime);
        float floor = corpseFloor;
        if (float.IsNaN(floor))
        {
            // Without a chosen landing, it waits until 1.15 s so the probe has reached its final
            // pose, then reads the floor on every call.
            if (deathTime < 1.15f
                || !ArenaGame.TryFloorHeight(arenaFloor, corpseProbe.position, out floor))
                return;
        }
        Vector3 targetOffset = visualRest + Vector3.Lerp(Vector3.zero, corpseOffset, ease);
        // Ease 0.5 with the floor 0.2 below the root lowers the visual by 0.1.
        targetOffset.y += (floor - transform.position.y) * ease;   // root is grounded, so its y is the floor height
        // Moves at most 2.4 units per second, so the settle never jumps.
        anim.transform.localPosition = Vector3.MoveTowards(anim.transform.localPosition, targetOffset, dt * 2.4f);
    }

    // Looks behind the player, in steps of 0.3 up to 1.5, for a spot where the
    // floor is flat enough for the corpse to lie on.
    private void ChooseCorpseLanding()
    {
        if (!corpseProbe || !arenaFloor || !anim)
            return;
        Vector3 pull = -transform.forward;
        // Probes sit 0.32 in front of and 0.55 and 1.3 behind each candidate spot. All three must
        // hit the floor within 0.09 of the middle one. If no step passes, nothing is stored.
        for (int step = 0; step <= 5; step++)
        {
            Vector3 shift = pull * (step * 0.3f);
            Vector3 back = transform.position + shift - pull * 0.32f;
            Vector3 middle = transform.position + shift + pull * 0.55f;
            Vector3 front = transform.position + shift + pull * 1.3f;
            float backY, middleY, frontY;
            if (ArenaGame.TryFloorHeight(arenaFloor, back, out backY)
                && ArenaGame.TryFloorHeight(arenaFloor, middle, out middleY)
                && ArenaGame.TryFloorHeight(arenaFloor, front, out frontY)
                && Mathf.Abs(middleY - backY) <= 0.09f
                && Mathf.Abs(middleY - frontY) <= 0.09f)
            {
                // Kept in the player's local space, because the settle adds it to a local
                // position.
                corpseOffset = transform.InverseTransformVector(shift);
                corpseFloor = middleY;
                return;
            }
        }
    }

    // Dash movement: constant speed, or the roll's distance curve when dodgeTravel is set.
    private void AdvanceDodge(float dt)
    {
        float begin = dodgeT;
        dodgeT -= dt;
        if (dodgeTravel <= 0f)
        {
            MoveAlongFloor(dodgeDir * (dodgeSpeed * dt));
            return;
        }
        // Moves by the change in curve progress. Over the whole roll this adds up to dodgeTravel ×
        // (P(1) − P(0)), which is exactly dodgeTravel for the default curve.
        float start = RollDistanceProgress(1f - begin / dodgeTime);
        float stop = RollDistanceProgress(1f - dodgeT / dodgeTime);
        MoveAlongFloor(dodgeDir * (dodgeTravel * (stop - start)));
    }

    private float RollDistanceProgress(float phase)
    {
        // A curve needs at least two keys before it is used.
        if (rollCurve != null && rollCurve.length > 1) return rollCurve.Evaluate(phase);
        // Default: smooth ease in and out over the middle of the roll.
        float clamped = Mathf.InverseLerp(0.08f, 0.88f, phase); return clamped * clamped * (3f - 2f * clamped);
    }

    // Hits the boss only if the target is actually in reach at the impact.
    private void ResolveAttack()
    {
        if (!boss || !boss.Alive)
            return;
        Vector3 toBoss = ToAttackTarget();
        float targetDistance = toBoss.magnitude;
        // Reach is checked at the moment of impact, not at the press, so stepping out of reach
        // during the windup makes the swing miss.
        if (targetDistance >= MeleeReach)
            return;
        LastHitDistance = targetDistance;
        LastHitStep = attackStep;
        float before = boss.HP;
        boss.TakeHit(attackDamage, transform.position);
        // A guarded blow leaves HP unchanged, so it neither extends the combo count nor plays the
        // heavy hit.
        if (attackCombos && boss.HP < before) {   // a hit that connected, not a guard
            LongestCombo = Mathf.Max(LongestCombo, ++comboHits);
        }
        if (attackCombos && attackStep == 3 && boss.HP < before)
            OnEvent?.Invoke("hit_heavy");
    }

    // Reach of a swing: against the boss itself its radius counts too.
    private float MeleeReach
    {
        get
        {
            // Adds the boss radius, so the boss must be assigned when attackTarget is not.
            if (!attackTarget)
                return attackRange + boss.radius;
            return attackRange;
        }
    }

    // Flat vector from the player to the current target (attackTarget, else the boss).
    private Vector3 ToAttackTarget() {
        // The boss must be set when there is no attackTarget. The height is flattened, so
        // distances are horizontal.
        Vector3 target = (attackTarget ? attackTarget.position : boss.transform.position) - transform.position;
        target.y = 0; return target;
    }

    // Animation
    // Outside play mode the animator and the spring bones are stepped by hand.
    private void StepAnim(float dt)
    {
        // In play mode the Animator updates itself.
        if (!anim || Application.isPlaying)
            return;
        anim.Update(dt);
        if (springs) springs.Step(dt);
    }

    // Cross-fades to a state unless it is already playing and no restart is asked for.
    private void SetAnim(string state, bool restart = false, float fade = 0.15f)
    {
        if (!anim || string.IsNullOrEmpty(state))
            return;
        if (state == animState && !restart)
            return;
        animState = state;
        // Rolls always fade in 0.06 s, whatever fade is passed. They start on layer 0 from the
        // beginning of the clip.
        anim.CrossFadeInFixedTime(state, state == rollState ? 0.06f : fade, 0, 0f);
    }


    // Input + auto-pilot
    private void ReadInput(out Vector2 move, out bool dodge, out bool attack)
    {
        move = Vector2.zero;
        dodge = attack = false;
        Controls = Control.None;
        var kb = Keyboard.current;
        var ms = Mouse.current;
        if (kb != null)
        {
            float w = kb.wKey.isPressed ? 1 : 0, a = kb.aKey.isPressed ? 1 : 0, s = kb.sKey.isPressed ? 1 : 0, d = kb.dKey.isPressed ? 1 : 0;
            // Opposite keys cancel each other to 0.
            move = new Vector2(d - a, w - s);
            dodge = kb.spaceKey.wasPressedThisFrame;
            // A press seen this frame also counts, so a tap shorter than a frame is still
            // reported.
            if (w != 0 || kb.wKey.wasPressedThisFrame) Controls |= Control.W;
            if (a != 0 || kb.aKey.wasPressedThisFrame) Controls |= Control.A;
            if (s != 0 || kb.sKey.wasPressedThisFrame) Controls |= Control.S;
            if (d != 0 || kb.dKey.wasPressedThisFrame) Controls |= Control.D;
            if (dodge || kb.spaceKey.isPressed) Controls |= Control.Space;
        }
        if (ms != null)
        {
            // Only the press edge attacks. Holding the button does not repeat swings.
            attack = ms.leftButton.wasPressedThisFrame;
            if (attack || ms.leftButton.isPressed) Controls |= Control.LeftClick;
            if (ms.rightButton.wasPressedThisFrame || ms.rightButton.isPressed) Controls |= Control.RightClick;
        }
    }

    // Autoplayer: walks to the opponent, dashes its telegraphed blows
    // (alternating sides), keeps away from casts and otherwise strikes
    // whenever the target is within reach.
    private void Auto(out Vector2 move, out bool dodge, out bool attack)
    {
        move = Vector2.zero;
        dodge = attack = false;
        if (!boss || !boss.Alive)
            return;
        Vector3 toTarget = boss.transform.position - transform.position;
        toTarget.y = 0f;
        float dist = toTarget.magnitude;
        // Camera-relative move vector for a world direction.
        Vector3 fwd = cam ? Vector3.ProjectOnPlane(cam.forward, Vector3.up).normalized : Vector3.forward;
        Vector3 right = Vector3.Cross(Vector3.up, fwd);
        Vector2 Local(Vector3 w)
        {
            return new Vector2(Vector3.Dot(w, right), Vector3.Dot(w, fwd));
        }
        // Boss state edges
        bool telegraph = boss.State == ArenaBoss.BossState.Telegraph;
        if (telegraph && !wasTelegraph)
        {
            telegraphsSeen++;
            // In phase 2, every fourth telegraphed blow is not dodged.
            takeOneOnPurpose = boss.Phase2 && telegraphsSeen % 4 == 0;   // in phase 2 every fourth blow is taken
        }
        wasTelegraph = telegraph;
        // After a cast starts, keep away from the boss for a while.
        bool casting = boss.State == ArenaBoss.BossState.Cast;
        // Keeps away for 2.65 s from the start of the cast.
        if (casting && !wasCasting) retreatUntil = GameFeel.Now + 2.65f;
        wasCasting = casting;
        switch (boss.State)
        {
            case ArenaBoss.BossState.Intro:
            case ArenaBoss.BossState.Roar:
                // Backs off at 0.6 speed while closer than 8.
                if (dist < 8f) move = Local(-toTarget.normalized) * 0.6f;
                return;
            case ArenaBoss.BossState.Telegraph:
                // Dashes only 0.18 s into the telegraph and only within the boss's attack range
                // plus 2.5.
                if (!takeOneOnPurpose && boss.StateTime > 0.18f && dist < boss.attackRange + 2.5f)
                {
                    float sign = LeftDodges <= RightDodges ? -1f : 1f;   // alternate so both sides fill
                    // Against an attackTarget the dash leans more sideways than backward.
                    float away = attackTarget ? 0.45f : 1f;
                    Vector3 side = Vector3.Cross(Vector3.up, toTarget.normalized);
                    Vector3 dir = (-toTarget.normalized * away + side * sign).normalized;
                    move = Local(dir);
                    dodge = true;
                }
                return;
            case ArenaBoss.BossState.Cast:
                // Runs straight away until 0.13 s before release, then dashes sideways until 0.12
                // s after it.
                if (boss.StateTime < boss.FireballRelease - 0.13f) {   // clear of the blast region
                    move = Local(-toTarget.normalized);
                    return;
                }
                if (boss.StateTime <= boss.FireballRelease + 0.12f)   // roll through the release frame
                {
                    float sign = LeftDodges <= RightDodges ? -1f : 1f;
                    move = Local(Vector3.Cross(Vector3.up, toTarget.normalized) * sign);
                    dodge = true;
                }
                return;
            case ArenaBoss.BossState.Slam:   // stand still
                return;
        }
        if (boss.State == ArenaBoss.BossState.Chase && GameFeel.Now < retreatUntil)
        {   // keep away while the cast winds down
            move = Local(-toTarget.normalized);
            return;
        }
        Vector3 toAttack = ToAttackTarget();
        // Closes in to a little inside reach (0.15 or 0.3 margin), so the swing starts with the
        // target still in reach at impact.
        if (toAttack.magnitude > MeleeReach - (attackTarget ? 0.15f : 0.3f))
            move = Local(toAttack.normalized);
        else
            attack = true;
    }
}
