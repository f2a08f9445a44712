/*
 * Shows and moves a boss fireball: Charge grows an orb and its light at a fixed point, Launch aims
 * it in a straight line, and Tick advances it each frame. Tick sphere-casts along each frame's
 * step, skipping the owner's colliders and the player's own colliders, and tests the player
 * separately against a body point. On a hit, or once its flight time runs out, it returns true,
 * plays a short burst and then deactivates itself. Position, direction and the two timers are
 * shared between Tick and the two display helpers, so Launch must run before Tick moves anything.
 */
using UnityEngine;

/// <summary>
/// A fireball that charges at its origin, flies in a straight line and bursts on the first thing it meets.
/// </summary>
public class ArenaFireball : MonoBehaviour
{
    public Transform orb;
    public Transform[] embers;
    public Light glow;
    /// <summary>
    /// At 12 units per second over the 2 seconds set by Launch, a fireball flies at most 24 units.
    /// </summary>
    const float Speed = 12f, Radius = .37f;
    Vector3 position, direction;
    /// <summary>
    /// remaining is the flight seconds left and burst is the burst seconds left, counting down from
    /// 0.2; while both are zero Tick does nothing but return false.
    /// </summary>
    float remaining, burst, damage;

    static readonly int FlameTime = Shader.PropertyToID("_ArenaFlameTime");

    public void Clear()
    {
        remaining = burst = 0;
        gameObject.SetActive(false);
    }

    /// <summary>
    /// The fraction runs from 0 to 1, scaling the orb from 0.12 to 0.88 and the light from 2 to 26
    /// while the trailing embers stay hidden.
    /// </summary>
    public void Charge(Vector3 origin, float fraction)
    {
        gameObject.SetActive(true);
        orb.position = origin;
        orb.localScale = Vector3.one * Mathf.Lerp(.12f, .88f, fraction);
        glow.transform.position = origin;
        glow.intensity = Mathf.Lerp(2, 26, fraction);
        foreach (var e in embers) e.gameObject.SetActive(false);
    }

    public void Launch(Vector3 origin, Vector3 aim, float hitDamage)
    {
        position = origin;
        direction = (aim - origin).normalized;
        damage = hitDamage;
        remaining = 2;
        gameObject.SetActive(true);
        foreach (var e in embers) e.gameObject.SetActive(true);
        ShowFlight();
    }

    /// Returns true on the frame it bursts, on the player, on the scene or at the end of its flight.
    /// The owner's colliders are ignored.
    public bool Tick(float dt, ArenaBoss owner, ArenaPlayer player)
    {
        // A zero or negative step advances neither the burst nor the flight.
        if (dt <= 0) return false;
        if (gameObject.activeSelf) Shader.SetGlobalFloat(FlameTime, GameFeel.Now);
        // The burst keeps animating on later Ticks after the hit frame has returned true. As burst
        // drops from 0.2 to 0, the orb grows from 0.82 to 2.45, the light fades from 35 to 0, and
        // the embers spread outward; the object is then cleared.
        if (burst > 0)
        {
            burst = Mathf.Max(0, burst - dt);
            orb.localScale = Vector3.one * Mathf.Lerp(2.45f, .82f, burst / .2f);
            glow.intensity = 35 * burst / .2f;
            ShowBurst(1 - burst / .2f);
            if (burst <= 0) Clear();
        }
        if (remaining <= 0) return false;

        // Clamping to the time left stops the last step from overshooting: with 0.01 s left and dt
        // 0.016, the step is 0.12 units, not 0.192.
        float step = Speed * Mathf.Min(dt, remaining);
        remaining = Mathf.Max(0, remaining - dt);
        float hitDistance = step;
        bool hitEnvironment = false;
        foreach (var h in Physics.SphereCastAll(position, Radius, direction, step, ~0, QueryTriggerInteraction.Ignore))
        {
            // Keeps the nearest hit within the step and ignores every collider under the boss that
            // fired it.
            if (h.distance > hitDistance || h.transform.IsChildOf(owner.transform)) continue;
            // Player colliders are skipped here because the player is tested below against a body
            // point that drops while dodging.
            if (player && h.transform.IsChildOf(player.transform)) continue;
            hitDistance = h.distance;
            hitEnvironment = true;
        }

        bool struckPlayer = false;
        if (player && player.HP > 0)
        {
            Vector3 body = player.transform.position + Vector3.up * (player.Dodging ? .55f : .92f);
            // Finds the point on this frame's path nearest the body. A body 0.5 off the path gives
            // 0.25, which is under 0.73 squared (about 0.53), so it counts as a hit.
            float along = Mathf.Clamp(Vector3.Dot(body - position, direction), 0, hitDistance);
            if ((position + direction * along - body).sqrMagnitude < .73f * .73f)
            {
                hitDistance = along;
                hitEnvironment = struckPlayer = true;
            }
        }

        position += direction * hitDistance;
        ShowFlight();
        // Flight continues unless something was struck; running out of time also ends in a burst.
        if (!hitEnvironment && remaining > 0) return false;

        remaining = 0;
        burst = .2f;
        // Only a struck player takes damage, and the 0.09 s hit-stop plays only when TakeHit
        // returns true.
        if (struckPlayer && player.TakeHit(damage)) GameFeel.HitStop(.09f);
        return true;
    }

    void ShowFlight()
    {
        orb.position = glow.transform.position = position;
        // The orb pulses between 0.74 and 0.90 scale while in flight.
        orb.localScale = Vector3.one * (.82f + .08f * Mathf.Sin(GameFeel.Now * 32));
        glow.intensity = 29;
        Vector3 side = Vector3.Cross(direction, Vector3.up).normalized;
        for (int i = 0; i < embers.Length; i++)
        {
            // Ember i sits (i+1)·0.24 units behind the orb and circles the path at radius 0.08 +
            // 0.023·(i+1); the first ember is 0.24 behind at radius 0.103.
            float trail = i + 1, phase = trail * 1.65f + GameFeel.Now * 21;
            embers[i].position = position - direction * (trail * .24f) +
                (side * Mathf.Sin(phase) + Vector3.up * Mathf.Cos(phase)) * (.08f + trail * .023f);
            embers[i].rotation = Quaternion.LookRotation(direction);
            embers[i].localScale = new Vector3(1, 1, 1.7f) * Mathf.Lerp(.51f, .08f, trail / embers.Length);
        }
    }

    void ShowBurst(float progress)
    {
        for (int i = 0; i < embers.Length; i++)
        {
            float angle = i * Mathf.PI * 2 / embers.Length;
            // Embers are spread evenly around a circle, with upward tilts cycling 0.4, 0.52 and
            // 0.64; they fly from 0.32 to 1.75 units out and shrink to nothing as progress reaches
            // 1.
            Vector3 dir = new Vector3(Mathf.Cos(angle), .4f + .12f * (i % 3), Mathf.Sin(angle));
            embers[i].position = position + dir * Mathf.Lerp(.32f, 1.75f, progress);
            embers[i].rotation = Quaternion.LookRotation(dir);
            embers[i].localScale = new Vector3(.21f, .21f, .52f) * (1 - progress);
        }
    }
}
