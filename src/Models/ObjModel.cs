using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace BuriedTreasures.Models;

/// <summary>
/// A triangle mesh read from Wavefront OBJ text embedded in the plugin DLL, with its faces grouped
/// by material so each group can get its own UVs. Material names are kept so a caller can pick
/// an atlas cell per group.
///
/// Faces beyond the triangle are ear-clip triangulated with their authored winding kept,
/// so files exported as quads or n-gons render the same as triangles.
/// </summary>
internal sealed class ObjModel
{
    private readonly List<Vector3> _positions = new();
    private readonly List<Vector3> _normals = new();
    // Each corner keeps its own normal index: a vertex shared by corners with different normals
    // (a box corner) must not take the first one found. Negative = no normal, faceted fallback.
    private readonly List<Corner[]> _faces = new();
    private readonly List<int> _faceMaterial = new();
    private readonly List<string> _materialNames = new();
    private int _currentMaterial = -1;

    private ObjModel() { }

    public Bounds Bounds { get; private set; }

    /// <summary>
    /// The `usemtl` name a material group was exported under, or null for a missing index.
    /// </summary>
    public string? MaterialNameAt(int index)
        => index >= 0 && index < _materialNames.Count ? _materialNames[index] : null;

    /// <summary>Reads an OBJ model embedded in the plugin.</summary>
    public static ObjModel LoadEmbedded(string resourceName)
    {
        var stream = EmbeddedResources.Open(resourceName);
        if (stream == null)
        {
            throw new System.InvalidOperationException($"The embedded model '{resourceName}' is missing from the DLL.");
        }

        var model = new ObjModel();
        using var reader = new StreamReader(stream);
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            model.ParseLine(line);
        }

        if (model._faces.Count == 0)
        {
            throw new System.InvalidOperationException($"The embedded model '{resourceName}' has no faces.");
        }

        model.FindBounds();
        return model;
    }

    /// <summary>Whole model as one mesh with one UV, for items that are a single material group.</summary>
    public Mesh ToMesh(string name, Matrix4x4 fileToMesh, Vector2 uv)
        => Build(name, fileToMesh, _ => uv, faceSubmesh: null);

    /// <summary>
    /// Whole model as one mesh, with each material group's vertices carrying the UV the caller
    /// picks for that group.
    /// </summary>
    public Mesh ToMeshByMaterial(string name, Matrix4x4 fileToMesh, System.Func<int, Vector2> materialUv)
        => Build(name, fileToMesh, faceIndex => materialUv(_faceMaterial[faceIndex]), faceSubmesh: null);

    /// <summary>
    /// Whole model as one mesh whose material groups are spread over submeshes as the caller picks,
    /// so each submesh can get its own material.
    /// </summary>
    public Mesh ToMeshByMaterial(string name, Matrix4x4 fileToMesh, System.Func<int, Vector2> materialUv,
        int submeshCount, System.Func<int, int> materialSubmesh)
        => Build(name, fileToMesh, faceIndex => materialUv(_faceMaterial[faceIndex]), submeshCount,
            faceIndex => materialSubmesh(_faceMaterial[faceIndex]));

    private Mesh Build(string name, Matrix4x4 fileToMesh, System.Func<int, Vector2> faceUv, int submeshCount = 1,
        System.Func<int, int>? faceSubmesh = null)
    {
        // A negative determinant mirrors the geometry, which flips the winding; the corner swap
        // below restores front faces.
        var mirrored = fileToMesh.determinant < 0f;
        var vertices = new List<Vector3>();
        var normals = new List<Vector3>();
        var uvs = new List<Vector2>();
        // One triangle list per submesh.
        var triangleLists = new List<int>[System.Math.Max(1, submeshCount)];
        for (var i = 0; i < triangleLists.Length; i++)
        {
            triangleLists[i] = new List<int>();
        }

        // Corners with the same position, normal and material group share one mesh vertex; a shared
        // vertex takes one UV, so corners of different groups never share. Corners without a normal
        // get the key -1 and always get a vertex of their own.
        var vertexOfCorner = new Dictionary<long, int>();
        var face = new List<Vector3>();
        var triangle = new List<int>();
        for (var faceIndex = 0; faceIndex < _faces.Count; faceIndex++)
        {
            var corners = _faces[faceIndex];
            face.Clear();
            foreach (var corner in corners)
            {
                face.Add(_positions[corner.Position]);
            }
            var faceNormal = NewellNormal(face);
            Triangulate(face, faceNormal, triangle);
            var meshFaceNormal = fileToMesh.MultiplyVector(faceNormal).normalized;
            var uv = faceUv(faceIndex);

            int VertexOf(Corner corner)
            {
                // Mixed radix: with 10 normals and 3 materials, position 4, normal 2, material 1
                // gives (4*11+2)*4+1+1 = 186, unique per triple.
                var key = corner.Normal >= 0
                    ? ((long)corner.Position * (_normals.Count + 1) + corner.Normal) * (_materialNames.Count + 1)
                        + _faceMaterial[faceIndex] + 1
                    : -1L;
                if (key >= 0 && vertexOfCorner.TryGetValue(key, out var shared))
                {
                    return shared;
                }
                var index = vertices.Count;
                vertices.Add(fileToMesh.MultiplyPoint3x4(_positions[corner.Position]));
                // A corner without a normal takes its face's normal: the flat look.
                normals.Add(corner.Normal >= 0
                    ? fileToMesh.MultiplyVector(_normals[corner.Normal]).normalized
                    : meshFaceNormal);
                uvs.Add(uv);
                if (key >= 0)
                {
                    vertexOfCorner[key] = index;
                }
                return index;
            }

            // An out-of-range submesh from the caller is clamped to the first or last list rather
            // than throwing.
            var target = triangleLists[faceSubmesh == null
                ? 0
                : Mathf.Clamp(faceSubmesh(faceIndex), 0, triangleLists.Length - 1)];
            for (var i = 0; i < triangle.Count; i += 3)
            {
                var a = triangle[i];
                var b = triangle[i + 1];
                var c = triangle[i + 2];
                if (mirrored)
                {
                    (b, c) = (c, b);
                }
                target.Add(VertexOf(corners[a]));
                target.Add(VertexOf(corners[b]));
                target.Add(VertexOf(corners[c]));
            }
        }

        // A tangent per vertex, built around its normal, for materials with a normal map.
        var tangents = new List<Vector4>(normals.Count);
        foreach (var normal in normals)
        {
            tangents.Add(MeshTangents.ForNormal(normal));
        }

        var mesh = new Mesh { name = name };
        // The 16-bit index format addresses at most 65535 vertices, so larger meshes need 32-bit
        // indices.
        if (vertices.Count > ushort.MaxValue)
        {
            mesh.indexFormat = IndexFormat.UInt32;
        }
        mesh.SetVertices(vertices);
        mesh.SetNormals(normals);
        mesh.SetTangents(tangents);
        mesh.SetUVs(0, uvs);
        mesh.subMeshCount = triangleLists.Length;
        for (var i = 0; i < triangleLists.Length; i++)
        {
            mesh.SetTriangles(triangleLists[i], i);
        }
        mesh.RecalculateBounds();
        return mesh;
    }

    private void ParseLine(string line)
    {
        var tokens = line.Split(Whitespace, System.StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0)
        {
            return;
        }

        switch (tokens[0])
        {
            case "v":
                _positions.Add(ParseVector(tokens));
                break;
            case "vn":
                _normals.Add(ParseVector(tokens));
                break;
            case "f":
                ParseFace(tokens);
                break;
            case "usemtl":
                // A bare usemtl with no name groups under the empty name, which is also the
                // default group.
                SetMaterial(tokens.Length > 1 ? tokens[1] : "");
                break;
        }
    }

    private void SetMaterial(string materialName)
    {
        var index = _materialNames.IndexOf(materialName);
        if (index < 0)
        {
            index = _materialNames.Count;
            _materialNames.Add(materialName);
        }
        _currentMaterial = index;
    }

    private void ParseFace(string[] tokens)
    {
        // Fewer than three corners make no face.
        if (tokens.Length < 4)
        {
            return;
        }
        // Faces before any usemtl go into an empty-named group so every face has a material index.
        if (_currentMaterial < 0)
        {
            SetMaterial("");
        }
        var corners = new Corner[tokens.Length - 1];
        for (var i = 1; i < tokens.Length; i++)
        {
            var fields = tokens[i].Split('/');
            var position = ResolveIndex(fields[0], _positions.Count);
            // A missing or empty normal field (forms like "v" or "v/vt") gives -1, so the corner
            // is shaded flat.
            var normal = fields.Length > 2 && fields[2].Length > 0 ? ResolveIndex(fields[2], _normals.Count) : -1;
            corners[i - 1] = new Corner(position, normal);
        }
        _faces.Add(corners);
        _faceMaterial.Add(_currentMaterial);
    }

    // Locale-independent, so the file's decimal points parse the same under every culture.
    private static Vector3 ParseVector(string[] tokens)
        => new(ParseFloat(tokens[1]), ParseFloat(tokens[2]), ParseFloat(tokens[3]));

    private static float ParseFloat(string token)
        => float.Parse(token, NumberStyles.Float, CultureInfo.InvariantCulture);

    private static int ResolveIndex(string token, int count)
    {
        var value = int.Parse(token, NumberStyles.Integer, CultureInfo.InvariantCulture);
        // OBJ indices start at 1; negative ones count back from the entries read so far, so -1 is
        // the last one.
        return value >= 0 ? value - 1 : count + value;
    }

    private void FindBounds()
    {
        // Seeded with a real corner instead of the origin, so the box is not stretched to include
        // zero.
        var bounds = new Bounds(_positions[_faces[0][0].Position], Vector3.zero);
        foreach (var corners in _faces)
        {
            foreach (var corner in corners)
            {
                bounds.Encapsulate(_positions[corner.Position]);
            }
        }
        Bounds = bounds;
    }

    /// <summary>
    /// Flat-shaded face normal from the summed cross products of a fan around the first corner, which
    /// keeps its sign for concave faces. Degenerate faces get Vector3.forward.
    /// </summary>
    private static Vector3 NewellNormal(List<Vector3> polygon)
    {
        var normal = Vector3.zero;
        var origin = polygon[0];
        // With 4 corners this sums the two fan triangles (0,1,2) and (0,2,3); twice the area,
        // direction kept.
        for (var i = 1; i < polygon.Count - 1; i++)
        {
            normal += Vector3.Cross(polygon[i] - origin, polygon[i + 1] - origin);
        }
        return normal.sqrMagnitude > 1e-20f ? normal.normalized : Vector3.forward;
    }

    /// <summary>
    /// Ear clipping in two dimensions: the polygon is projected onto its own plane first, and an ear
    /// is taken only where the boundary turns the authored face's way, so triangles come out with the
    /// face's winding instead of a winding guessed from a normal.
    /// </summary>
    private static void Triangulate(List<Vector3> polygon, Vector3 normal, List<int> result)
    {
        result.Clear();
        var count = polygon.Count;
        if (count == 3)
        {
            result.Add(0);
            result.Add(1);
            result.Add(2);
            return;
        }

        // A frame on the polygon's plane; the seed axis is picked so it does not lie along the normal.
        var seed = Mathf.Abs(normal.x) < 0.9f ? Vector3.right : Vector3.up;
        var u = Vector3.Cross(normal, seed).normalized;
        var v = Vector3.Cross(normal, u);

        var points = new Vector2[count];
        var remaining = new List<int>(count);
        for (var i = 0; i < count; i++)
        {
            points[i] = new Vector2(Vector3.Dot(polygon[i], u), Vector3.Dot(polygon[i], v));
            remaining.Add(i);
        }

        while (remaining.Count > 3)
        {
            var clipped = false;
            for (var i = 0; i < remaining.Count; i++)
            {
                var prev = remaining[(i + remaining.Count - 1) % remaining.Count];
                var current = remaining[i];
                var next = remaining[(i + 1) % remaining.Count];
                // Positive twice-area means a counter-clockwise turn in the projected frame, which
                // is the face's own winding.
                if (Area2(points[prev], points[current], points[next]) <= 0f)
                {
                    continue; // reflex or collinear corner: not an ear
                }
                if (AnyInside(points, remaining, prev, current, next))
                {
                    continue;
                }
                result.Add(prev);
                result.Add(current);
                result.Add(next);
                remaining.RemoveAt(i);
                clipped = true;
                break;
            }
            if (!clipped)
            {
                break; // degenerate input; fall back to a fan below
            }
        }

        // Runs for the last triangle, and as a fan over whatever is left when no ear could be
        // found.
        for (var i = 1; i < remaining.Count - 1; i++)
        {
            result.Add(remaining[0]);
            result.Add(remaining[i]);
            result.Add(remaining[i + 1]);
        }
    }

    private static float Area2(Vector2 a, Vector2 b, Vector2 c)
        => (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);

    private static bool AnyInside(Vector2[] points, List<int> remaining, int a, int b, int c)
    {
        foreach (var index in remaining)
        {
            if (index == a || index == b || index == c)
            {
                continue;
            }
            var point = points[index];
            var d1 = Area2(points[a], points[b], point);
            var d2 = Area2(points[b], points[c], point);
            var d3 = Area2(points[c], points[a], point);
            // Points on an edge count as inside, so a corner touching the candidate blocks the
            // ear.
            if (d1 >= 0f && d2 >= 0f && d3 >= 0f)
            {
                return true;
            }
        }
        return false;
    }

    private static readonly char[] Whitespace = { ' ', '\t' };

    private readonly struct Corner
    {
        public Corner(int position, int normal)
        {
            Position = position;
            Normal = normal;
        }

        public readonly int Position;
        public readonly int Normal;
    }
}
