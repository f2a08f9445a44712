using UnityEngine;

// LavaFlow: procedural lava flicker.
// UV scroll on base + emission maps + emission pulse via _EmissionColor multiply.
// Mutates ONE material instance (renderer.material) — never writes the
// sharedMaterial asset.

[RequireComponent(typeof(Renderer))]
public class LavaFlow : MonoBehaviour
{
    public Vector2 speed = new Vector2(0.004f, 0.0025f);  // UV offset/sec
    public float pulseSpeed = 0.6f;    // cycles/sec
    public float pulseAmount = 0.25f;  // ±fraction around base

    Material mat;
    Color baseEmission;

    void Start()
    {
        // renderer.material = per-instance clone (leaks in editor; acceptable).
        mat = GetComponent<Renderer>().material;
        // Captured once so the pulse scales the original colour instead of compounding frame to
        // frame.
        baseEmission = mat.GetColor("_EmissionColor");
    }

    void Update()
    {
        Vector2 offset = speed * Time.time;
        mat.SetTextureOffset("_BaseMap", offset);
        mat.SetTextureOffset("_EmissionMap", offset);
        // pulseAmount 0.25 swings the multiplier between 0.75 and 1.25; pulseSpeed 0.6 is one
        // cycle about every 1.67 s.
        float m = 1f + Mathf.Sin(Time.time * pulseSpeed * Mathf.PI * 2f) * pulseAmount;
        mat.SetColor("_EmissionColor", baseEmission * m);
    }
}
