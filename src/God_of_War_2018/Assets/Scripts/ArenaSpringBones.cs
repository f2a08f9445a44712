using System.Collections.Generic;
using UnityEngine;

// Cape, hair and scarf physics for the character's spring chains: each
// chain lags behind the animated pose with some overshoot and settles.
// Chains are Verlet-simulated in LateUpdate, after the animator, so only
// the finished pose is affected; capsules push the particles back out of
// the body, and a floor height keeps them from sinking below it.
[DefaultExecutionOrder(1000)]
public class ArenaSpringBones : MonoBehaviour
{
    [System.Serializable]
    public class Chain
    {
        public Transform[] bones;       // root -> tip
        public float tipLength = 0.2f;  // tip extent past the last bone (world units)
        [Range(0f, 1f)]
        public float stiffness = 0.08f; // pull toward the rest pose per step (lower = more lag)
        [Range(0f, 1f)]
        public float damping = 0.12f;   // energy lost per step (lower = livelier)
        public float gravity = 9.8f;
        public float radius = 0.04f;    // each bone's collision thickness
        public float maxAngle = 55f;    // bend limit against the rest direction, degrees

        [System.NonSerialized] public Vector3[] current;   // simulated positions
        [System.NonSerialized] public Vector3[] previous;
        [System.NonSerialized] public Vector3[] target;    // rest positions this frame
        [System.NonSerialized] public Quaternion[] rest;   // local rotation the bind pose wants
        [System.NonSerialized] public Vector3 tipLocal;
    }

    [System.Serializable]
    public class Capsule           // torso/limb stand-in for the live character
    {
        public Transform bone;     // capsule runs bone -> bone's first child
        public float radius = 0.1f;
        public float length = 0.3f;
        [System.NonSerialized] public Vector3 tipLocal;
    }

    public List<Chain> chains = new List<Chain>();
    public List<Capsule> colliders = new List<Capsule>();   // body volumes to shove the hanging chains out of
    public int substeps = 3;
    public bool rootIsFloor = true;   // the floor height follows this object's position
    public float floorHeight = float.NegativeInfinity;   // used as is when rootIsFloor is off

    private bool ready;

    /// <summary>
    /// Prepare reads the bones' current local rotations as rest, so enabling during an animation
    /// captures that pose.
    /// </summary>
    void OnEnable()   // re-capture the bind pose when enabled
    {
        ready = false;
    }

    void Prepare()
    {
        foreach (var chain in chains)
        {
            // Every chain needs at least one bone. A single-bone chain also needs a parent for the
            // tip direction.
            int n = chain.bones.Length;
            chain.rest = new Quaternion[n];
            for (int i = 0; i < n; i++)
                chain.rest[i] = chain.bones[i].localRotation;
            Transform tip = chain.bones[n - 1];
            Vector3 lastStep = n > 1
                ? tip.position - chain.bones[n - 2].position
                : tip.position - tip.parent.position;
            // Divided by the scale, so under uniform scale TransformPoint gives back tipLength in
            // world units. For example, at scale 0.01 a tipLength of 0.2 is stored as 20 local
            // units.
            chain.tipLocal = tip.InverseTransformDirection(lastStep.normalized) * chain.tipLength / Mathf.Max(1e-4f, tip.lossyScale.x);
            chain.current = chain.previous = null;
            // One particle per bone, plus one for the tip.
            chain.target = new Vector3[n + 1];
        }
        foreach (var k in colliders)
        {
            Transform first = k.bone.childCount > 0 ? k.bone.GetChild(0) : null;
            Vector3 step = first ? first.position - k.bone.position : k.bone.position - k.bone.parent.position;
            k.tipLocal = k.bone.InverseTransformDirection(step.normalized) * k.length / Mathf.Max(1e-4f, k.bone.lossyScale.x);
        }
        ready = true;
    }

    // During play the chains step every frame after the animator; outside
    // play mode the owner calls Step directly.
    void LateUpdate()
    {
        if (Application.isPlaying)
            Step(Time.deltaTime);
    }

    // Verlet pass: each particle keeps its momentum, is pulled toward the
    // animated pose and pushed out of the body, then constrained to its
    // bone length and bend limit.
    public void Step(float dt)
    {
        if (!ready)
            Prepare();
        if (dt <= 0f)
            return;
        // sub only scales gravity. With substeps at 0 or below, no simulation pass runs.
        float sub = dt / Mathf.Max(1, substeps);
        if (rootIsFloor)
            floorHeight = transform.position.y;
        foreach (var chain in chains)
        {
            var bones = chain.bones;
            int n = bones.Length;
            // Every chain starts bind-pose so the FK rotations can be re-derived from scratch.
            for (int i = 0; i < n; i++)
                bones[i].localRotation = chain.rest[i];
            for (int i = 0; i < n; i++)
                chain.target[i] = bones[i].position;
            chain.target[n] = bones[n - 1].TransformPoint(chain.tipLocal);
            if (chain.current == null)   // first step, or after a pose reset: start at rest
            {
                chain.current = (Vector3[])chain.target.Clone();
                chain.previous = (Vector3[])chain.target.Clone();
            }
            float limit = chain.maxAngle * Mathf.Deg2Rad;
            for (int s = 0; s < substeps; s++)
            {
                // The root particle is pinned to the animated root.
                chain.current[0] = chain.previous[0] = chain.target[0];
                for (int i = 1; i <= n; i++)
                {
                    Vector3 pos = chain.current[i];
                    Vector3 velocity = (pos - chain.previous[i]) * (1f - chain.damping);
                    chain.previous[i] = pos;
                    // Stiffness tapers to 45% at the tip: 0.08 at the root particle, 0.044 at the
                    // tip.
                    float stiffness = chain.stiffness * (1f - 0.55f * (i - 1) / Mathf.Max(1, n - 1));
                    // The Verlet acceleration term is g·sub².
                    pos += velocity + (chain.target[i] - pos) * stiffness + Vector3.down * chain.gravity * sub * sub;
                    foreach (var k in colliders)   // shove the hanging chain out of the body volume
                        PushOut(ref pos, k, chain.radius);
                    // The floor clamp uses half the radius, so particles may sink partly into the
                    // floor.
                    if (pos.y < floorHeight + chain.radius * 0.5f)
                        pos.y = floorHeight + chain.radius * 0.5f;
                    // Distance and angle constraints.
                    Vector3 restDir = chain.target[i] - chain.target[i - 1];
                    float length = restDir.magnitude;
                    Vector3 dir = pos - chain.current[i - 1];
                    // For a near-zero direction the particle keeps its old position, and since
                    // previous was already updated, its velocity is dropped.
                    if (dir.sqrMagnitude > 1e-10f)
                    {
                        float bend = Vector3.Angle(restDir, dir) * Mathf.Deg2Rad;
                        if (bend > limit)   // swing past the bend limit around to it
                            dir = Vector3.Slerp(restDir.normalized, dir.normalized, limit / bend);
                        chain.current[i] = chain.current[i - 1] + dir.normalized * length;
                    }
                }
            }
            // Root to tip: each rotation moves the children, so each boneStep is read after the
            // parent has turned.
            for (int i = 0; i < n; i++)
            {
                Vector3 boneStep = (i + 1 < n ? bones[i + 1].position : bones[i].TransformPoint(chain.tipLocal)) - bones[i].position;
                Vector3 simStep = chain.current[i + 1] - chain.current[i];
                if (boneStep.sqrMagnitude < 1e-10f || simStep.sqrMagnitude < 1e-10f)
                    continue;
                bones[i].rotation = Quaternion.FromToRotation(boneStep, simStep) * bones[i].rotation;
            }
        }
    }

    // Keep a chain particle out of a capsule (sphere swept along the
    // bone's long axis).
    static void PushOut(ref Vector3 p, Capsule k, float particleRadius)
    {
        Vector3 a = k.bone.position;
        Vector3 b = k.bone.TransformPoint(k.tipLocal);
        // The projection is clamped to the segment, so the ends act as spheres.
        float t = Mathf.Clamp01(Vector3.Dot(p - a, b - a) / Mathf.Max(1e-8f, (b - a).sqrMagnitude));
        Vector3 closest = a + (b - a) * t;
        Vector3 away = p - closest;
        float limit = k.radius + particleRadius;
        if (away.sqrMagnitude < limit * limit)
            p = closest + (away.sqrMagnitude > 1e-10f ? away.normalized : Vector3.up) * limit;
    }
}
