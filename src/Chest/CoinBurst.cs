using System.Collections.Generic;
using System.Reflection;
using BuriedTreasures.Models;
using HarmonyLib;
using UnityEngine;

namespace BuriedTreasures.Chest;

/// <summary>Bursts of gold coin particles, built once from a clone of the game's confetti effect.</summary>
internal static class CoinBurst
{
    public const string EffectName = "GoldCoins";
    private const string SourceEffect = "Confetti";

    private static ParticleSystem _system;
    private static Mesh _coinMesh;       // Coin mesh, built once and reused

    /// <summary>True once a burst has been emitted; false means there's no effect to draw with.</summary>
    public static bool Play(Vector3 position, int count)
    {
        // Null means the confetti source wasn't found; callers get false and no coins.
        ParticleSystem system = GetOrBuild();
        if (system == null)
        {
            return false;
        }

        // LookRotation(up) points the system's forward axis up, and the cone shape emits along
        // that axis.
        system.transform.SetPositionAndRotation(position, Quaternion.LookRotation(Vector3.up));
        // At least one coin, even for a zero or negative count.
        system.Emit(Mathf.Max(1, count));
        return true;
    }

    private static ParticleSystem GetOrBuild()
    {
        // Unity's null check also fails for a destroyed object, so the effect is rebuilt after its
        // clone is gone.
        if (_system != null)
        {
            return _system;
        }

        var manager = Object.FindAnyObjectByType<ParticleManager>();
        var holder = manager != null ? ParticleHolderField?.GetValue(manager) as Transform : null;
        Transform source = holder != null ? holder.Find(SourceEffect) : null;
        if (source == null || source.GetComponent<ParticleSystem>() == null)
        {
            Plugin.Log.LogWarning("[Chest] Couldn't find the game's 'Confetti' particle effect to build the coin burst from.");
            return null;
        }

        // The clone sits under the same holder as the game's own effects.
        var clone = Object.Instantiate(source.gameObject, holder);
        clone.name = EffectName;
        _system = clone.GetComponent<ParticleSystem>();
        // Clears anything the copied confetti may already be playing before it is retuned.
        _system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        Retune(_system);
        Reskin(clone.GetComponent<ParticleSystemRenderer>());
        return _system;
    }

    // A short, heavy burst that launches upward, hits the world and tumbles
    private static void Retune(ParticleSystem system)
    {
        var main = system.main;
        main.loop = false;
        main.playOnAwake = false;
        // World space, so coins already in flight don't follow the effect when it is moved for the next burst
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 3.5f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(5f, 9f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.14f);
        main.startRotation3D = true;
        // Start rotations are in radians: each axis gets a random full turn, so no two coins land
        // alike.
        main.startRotationX = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.startRotationY = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.startRotationZ = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.startColor = Color.white;
        // Double gravity makes the coins fall fast and feel heavy.
        main.gravityModifier = 2f;

        // The system's own rate never runs: coins only come from the counted bursts in Play
        var emission = system.emission;
        emission.enabled = false;

        // A cone around the emit normal instead of the confetti's own shape, so launches go up first
        var shape = system.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 30f;               // Degrees off the emit normal for the launch direction
        shape.radius = 0.2f;             // Small launch ring around the emit point
        shape.rotation = Vector3.zero;   // Cone along the emit normal, which points up

        // Noise would wander the launches; the cone already fans them out
        var noise = system.noise;
        noise.enabled = false;

        // Tumble mostly about X and Z, slowly about Y
        var rotation = system.rotationOverLifetime;
        rotation.enabled = true;
        rotation.separateAxes = true;
        // Radians per second; X and Z spin three times faster than Y.
        rotation.x = new ParticleSystem.MinMaxCurve(-12f, 12f);
        rotation.y = new ParticleSystem.MinMaxCurve(-4f, 4f);
        rotation.z = new ParticleSystem.MinMaxCurve(-12f, 12f);

        // Coins collide with the world
        var collision = system.collision;
        collision.enabled = true;
        collision.type = ParticleSystemCollisionType.World;
        collision.mode = ParticleSystemCollisionMode.Collision3D;
        // Little rebound, some damping, and no lifetime lost on impact
        collision.bounce = new ParticleSystem.MinMaxCurve(0.2f, 0.4f);
        collision.dampen = 0.3f;
        // Zero, so a coin that hits the ground lives out its full 2.5 to 3.5 s.
        collision.lifetimeLoss = 0f;
        collision.quality = ParticleSystemCollisionQuality.Medium;
    }

    // Renders each particle as the coin mesh, aligned in the particle system's local space, without emission
    private static void Reskin(ParticleSystemRenderer renderer)
    {
        if (renderer == null)
        {
            return;
        }

        // One mesh shared by every build; it's only made the first time.
        _coinMesh = _coinMesh != null ? _coinMesh : BuildCoinMesh();
        renderer.renderMode = ParticleSystemRenderMode.Mesh;
        renderer.SetMeshes(new[] { _coinMesh });

        // Local alignment lets the 3D start rotation and tumble show on the mesh instead of it
        // facing the camera.
        renderer.alignment = ParticleSystemRenderSpace.Local;
        MaterialTweaks.DisableEmission(renderer);
    }

    // A flat disc with gold faces and a brass rim band
    private static Mesh BuildCoinMesh()
    {
        const int Segments = 14;
        const float Radius = 0.5f;
        const float Half = 0.07f;

        Vector3 Rim(int i, float y)
        {
            // 14 segments put each rim point 2π/14 radians, about 25.7 degrees, apart.
            float angle = i * (Mathf.PI * 2f / Segments);

            // A point on the rim in the XZ plane at height y, so the coin faces up
            return new Vector3(Mathf.Cos(angle) * Radius, y, Mathf.Sin(angle) * Radius);
        }

        var v = new List<Vector3>();
        var n = new List<Vector3>();
        var t = new List<Vector4>();
        var uv = new List<Vector2>();
        var tris = new List<int>();

        // Top and bottom faces: each a fan around a centre vertex, with one flat normal per face
        foreach (float side in new[] { 1f, -1f })
        {
            Vector3 normal = Vector3.up * side;
            int centre = v.Count;
            // The centre sits at +Half or -Half, so the two faces are 0.14 apart, the coin's
            // thickness.
            Vert(normal * Half, normal, Palette.Gold);
            for (int i = 0; i < Segments; i++)
            {
                Vert(Rim(i, Half * side), normal, Palette.Gold);
            }

            // Wind each face so it points outward
            for (int i = 0; i < Segments; i++)
            {
                int a = centre + 1 + i;
                // The modulo closes the fan: the last triangle joins segment 13 back to segment 0.
                int b = centre + 1 + (i + 1) % Segments;
                if (side > 0)
                {
                    // The faces use opposite vertex orders because they point opposite ways;
                    // swapping them would turn a face inward.
                    tris.AddRange(new[] { centre, b, a });
                }
                else
                {
                    tris.AddRange(new[] { centre, a, b });
                }
            }
        }

        // Rim band in brass, with outward normals
        for (int i = 0; i < Segments; i++)
        {
            // Rim(14, ...) lands on the same point as Rim(0, ...), so the band closes without a
            // modulo.
            Vector3 mid = (Rim(i, 0f) + Rim(i + 1, 0f));
            mid = new Vector3(mid.x, 0f, mid.z).normalized;
            int a = v.Count;
            Vert(Rim(i, Half), mid, Palette.Brass);
            Vert(Rim(i + 1, Half), mid, Palette.Brass);
            Vert(Rim(i + 1, -Half), mid, Palette.Brass);
            Vert(Rim(i, -Half), mid, Palette.Brass);
            // Two triangles per rim quad; each quad has its own four vertices so the band keeps a
            // flat normal per segment.
            tris.AddRange(new[] { a, a + 1, a + 2, a, a + 2, a + 3 });
        }

        // Palette entries go into UV channel 0, so a face's colour comes from where it samples the
        // material's texture.
        void Vert(Vector3 vertex, Vector3 normal, Vector2 paletteUv)
        {
            v.Add(vertex);
            n.Add(normal);
            t.Add(MeshTangents.ForNormal(normal));
            uv.Add(paletteUv);
        }

        var mesh = new Mesh { name = "BuriedTreasures_Coin" };
        mesh.SetVertices(v);
        mesh.SetNormals(n);
        mesh.SetTangents(t);
        mesh.SetUVs(0, uv);
        mesh.SetTriangles(tris, 0);
        // Bounds are recomputed after the vertices are set, so the mesh isn't culled by stale
        // bounds.
        mesh.RecalculateBounds();
        return mesh;
    }

    private static readonly FieldInfo ParticleHolderField = AccessTools.Field(typeof(ParticleManager), "_particleHolder");
}
