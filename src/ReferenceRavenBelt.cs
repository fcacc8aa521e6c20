/*
 * Builds a belt's decorative meshes from one embedded image and attaches them under a given root.
 * Load runs once per texture: it decodes the image into a readable texture and clones two
 * materials from the first material found on the "BeltStrength" prefab, one showing the image and
 * one plain tinted rim. UV maps image pixel coordinates, with the origin at the top-left, into
 * texture space, so every panel, the band and the badge sample regions of that same image. Build
 * must call Load before any builder, because UV, Badge and the panels read the static texture and
 * materials it sets.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace UtilityBelt;

internal static class ReferenceRavenBelt
{
    private static Texture2D reference;
    private static Material surface;

    private static void Load()
    {
        // Unity's bool conversion treats a destroyed texture as missing, so a destroyed texture
        // triggers a full reload that also recreates both materials.
        if (reference) return;
        using (Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream("OdinsBelt.Icon.png"))
        using (MemoryStream memory = new())
        {
            stream.CopyTo(memory);
            // The 2x2 size is only a placeholder; LoadImage resizes the texture to the decoded
            // image.
            reference = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // LoadImage is reached by reflection on its assembly-qualified name. Passing false
            // keeps the texture readable, which Badge relies on for GetPixelBilinear. A missing
            // type throws.
            System.Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule", true)
                .GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) })
                .Invoke(null, new object[] { reference, memory.ToArray(), false });
        }
        reference.filterMode = FilterMode.Bilinear;
        reference.wrapMode = TextureWrapMode.Clamp;

        // This searches inactive renderers too and takes the first non-null material. First throws
        // if there is none.
        Material material = PrefabManager.Instance.GetPrefab("BeltStrength")
            .GetComponentsInChildren<MeshRenderer>(true)
            .SelectMany(renderer => renderer.sharedMaterials)
            .First(m => m);
        surface = new Material(material);
        surface.mainTexture = reference;
        surface.color = Color.white;
        // Each property is set only if the shader has it, so other shaders still work.
        if (surface.HasProperty("_BumpMap")) surface.SetTexture("_BumpMap", null);
        if (surface.HasProperty("_Metallic")) surface.SetFloat("_Metallic", 0.25f);
        if (surface.HasProperty("_Glossiness")) surface.SetFloat("_Glossiness", 0.2f);
        // The rim shows only its tint, because the white texture contributes no detail.
        edge = new Material(material);
        edge.mainTexture = Texture2D.whiteTexture;
        edge.color = new Color(0.32f, 0.23f, 0.12f);
    }

    /// <summary>
    /// This flips y because texture v runs bottom-up. Pixel y 0 maps to v 1, and x equal to half
    /// the width maps to u 0.5.
    /// </summary>
    private static Vector2 UV(float x, float y) =>
        new(x / reference.width, 1f - y / reference.height);

    /// <summary>
    /// The shared rim material. Badge's local outline array is also named edge, so Badge names this
    /// field as ReferenceRavenBelt.edge.
    /// </summary>
    private static Material edge;

    /// <summary>
    /// This builds a single-submesh mesh whose normals are computed from the triangles. It parents
    /// the new object with local coordinates kept and hands the mesh to BeltMeshCleanup.
    /// </summary>
    private static void Mesh(Transform parent, string name,
        System.Collections.Generic.List<Vector3> vertices,
        System.Collections.Generic.List<int> triangles,
        System.Collections.Generic.List<Vector2> uv,
        Material material)
    {
        Mesh mesh = new() { name = name };
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        mesh.SetUVs(0, uv);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        GameObject panel = new(name, typeof(MeshFilter), typeof(MeshRenderer));
        panel.transform.SetParent(parent, false);
        panel.GetComponent<MeshFilter>().sharedMesh = mesh;
        panel.GetComponent<MeshRenderer>().sharedMaterial = material;
        panel.AddComponent<BeltMeshCleanup>().Mesh = mesh;
    }

    public static void Build(Transform root)
    {
        Load();
        Band(root);
        Badge(root);

        foreach (int side in new[] { -1, 1 })
        for (int i = 0; i < 3; i++)
        {
            // Straps sit at ±0.9, ±1.25 and ±1.6 radians. For 0.9 rad the position is x =
            // sin·0.204 ≈ 0.160 and z = cos·0.148 ≈ 0.092, on an ellipse, and the strap is yawed
            // by the same angle.
            float angle = side * (0.9f + i * 0.35f);
            Transform strap = new GameObject("Reference bronze strap").transform;
            strap.SetParent(root, false);
            strap.localPosition = new Vector3(Mathf.Sin(angle) * 0.204f, 0f,
                Mathf.Cos(angle) * 0.148f);
            strap.localRotation = Quaternion.Euler(0f, angle * Mathf.Rad2Deg, 0f);
            TexturedPanel(strap, "Original woven bronze strap", 0.030f, 0.110f,
                new Vector2(904, 625), new Vector2(955, 838));
        }
        foreach (int side in new[] { -1, 1 })
        {
            Transform panel = new GameObject("Reference leaf side plate").transform;
            panel.SetParent(root, false);
            // The two side plates mirror each other: x ±0.205, slightly back at z -0.040, yawed
            // ±105°.
            panel.localPosition = new Vector3(side * 0.205f, 0f, -0.040f);
            panel.localRotation = Quaternion.Euler(0f, side * 105f, 0f);
            TexturedPanel(panel, "Original leaf engraving", 0.045f, 0.100f,
                new Vector2(29, 548), new Vector2(125, 793));
        }
    }

    private static void Band(Transform root)
    {
        GameObject generic = SailingProgression.TailwindVisuals.CreateLeatherBand(
            root, 0.196f, 0.012f, 0.108f, surface);
        generic.name = "Shared Sailing Progression leather band";
        generic.transform.localScale = new Vector3(1f, 0.7178217f, 1f);
        // This overwrites the UVs of the band's shared mesh with a strip of the image.
        Mesh band = generic.GetComponent<MeshFilter>().sharedMesh;
        band.uv = band.vertices.Select(p =>
        {
            // The angle of atan2(x, y) is wrapped into [0, 2π). One turn holds 8 repeats of the
            // pixel span 560–770. For example, π/8 gives 1/16 turn, then 0.5 after repeating, so
            // pixel x is 665. Vertices with negative z take pixel row 365, and the others take row
            // 454.
            float angle = Mathf.Atan2(p.x, p.y);
            if (angle < 0f) angle += Mathf.PI * 2f;
            return UV(560f + Mathf.Repeat(angle / (Mathf.PI * 2f) * 8f, 1f) * 210f,
                p.z < 0f ? 365 : 454);
        }).ToArray();
        generic.AddComponent<BeltMeshCleanup>().Mesh = band;
    }

    /// <summary>
    /// This is an even-odd ray-crossing test. Each polygon edge that straddles point.y and lies to
    /// the right of the point flips the result. The straddle check also keeps the divisor nonzero.
    /// </summary>
    private static bool Inside(Vector2 point, Vector2[] polygon)
    {
        bool inside = false;
        for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
        {
            if ((polygon[i].y > point.y) != (polygon[j].y > point.y) &&
                point.x < (polygon[j].x - polygon[i].x) * (point.y - polygon[i].y) /
                    (polygon[j].y - polygon[i].y) + polygon[i].x)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>
    /// This builds a 73×73 vertex grid over image pixels x 210–790 and y 520–1030. Each vertex is
    /// pushed forward by brightness, between z offsets 0.006 and 0.014, so light areas stand out as
    /// relief. It then wraps the outline in a solid rim.
    /// </summary>
    private static void Badge(Transform root)
    {
        Vector2[] edge =
        {
            new(448,528), new(677,536), new(753,580), new(780,645), new(750,749),
            new(722,835), new(680,934), new(583,1016), new(509,1007), new(387,940),
            new(305,862), new(216,904), new(249,819), new(249,747), new(289,650),
            new(344,594)
        };
        System.Collections.Generic.List<Vector3> vertices = new();
        System.Collections.Generic.List<int> triangles = new();
        System.Collections.Generic.List<Vector2> uv = new();
        const int segments = 72;
        for (int row = 0; row <= segments; row++)
        for (int col = 0; col <= segments; col++)
        {
            Vector2 point = new(210f + col / (float)segments * 580f,
                520f + row / (float)segments * 510f);
            Vector2 coordinate = UV(point.x, point.y);
            Color pixel = reference.GetPixelBilinear(coordinate.x, coordinate.y);
            // These are the standard 0.3/0.59/0.11 luma weights.
            float luminance = pixel.r * 0.3f + pixel.g * 0.59f + pixel.b * 0.11f;
            float stack = 0.006f + Mathf.Clamp01(luminance) * 0.008f;
            vertices.Add(new Vector3((col / (float)segments - 0.5f) * 0.195f,
                (0.5f - row / (float)segments) * 0.171f - 0.020f,
                0.157f + stack));
            uv.Add(coordinate);
        }
        for (int row = 0; row < segments; row++)
        for (int col = 0; col < segments; col++)
        {
            Vector2 center = new(210f + (col + 0.5f) / segments * 580f,
                520f + (row + 0.5f) / segments * 510f);
            // Only cells whose center falls inside the outline get triangles. Vertices outside
            // stay in the list but are unused.
            if (!Inside(center, edge)) continue;
            // Row-major indices with 73 per row. Row 0, col 0 gives a=0, b=1, c=73, d=74.
            int a = row * (segments + 1) + col;
            int b = a + 1;
            int c = a + segments + 1;
            int d = c + 1;
            triangles.AddRange(new[] { a, c, b, b, c, d });
        }
        Mesh(root, "Original twin ravens and Odin rune relief", vertices, triangles, uv, surface);

        System.Collections.Generic.List<Vector3> edgeVertices = new();
        System.Collections.Generic.List<int> edgeTriangles = new();
        System.Collections.Generic.List<Vector2> edgeUv = new();
        foreach (Vector2 point in edge)
        {
            // This uses the same pixel-to-local mapping as the grid, so the rim follows the
            // relief's outline.
            Vector2 local = new((point.x - 210f) / 580f - 0.5f,
                0.5f - (point.y - 520f) / 510f);
            edgeVertices.Add(new Vector3(local.x * 0.195f, local.y * 0.171f - 0.020f, 0.164f));
            // Each outline point gets a front vertex at z 0.164 and a back vertex at z 0.145,
            // forming a wall.
            edgeVertices.Add(new Vector3(local.x * 0.195f, local.y * 0.171f - 0.020f, 0.145f));
            edgeUv.Add(UV(point.x, point.y)); edgeUv.Add(UV(point.x, point.y));
        }
        for (int i = 0; i < edge.Length; i++)
        {
            // The modulo joins the last outline point back to the first, closing the rim.
            int vertex = i * 2; int next = ((i + 1) % edge.Length) * 2;
            edgeTriangles.AddRange(new[] { vertex, next, vertex + 1,
                vertex + 1, next, next + 1 });
        }
        Mesh(root, "Solid raven shield edge", edgeVertices, edgeTriangles, edgeUv,
            ReferenceRavenBelt.edge);
    }

    private static void TexturedPanel(Transform root, string name, float width,
        float height, Vector2 min, Vector2 max)
    {
        // This is a quad centered on the parent's origin, offset 0.007 forward.
        var vertices = new System.Collections.Generic.List<Vector3>
        {
            new(-width / 2f, -height / 2f, 0.007f), new(width / 2f, -height / 2f, 0.007f),
            new(width / 2f, height / 2f, 0.007f), new(-width / 2f, height / 2f, 0.007f)
        };
        // Bottom vertices take max.y, the lower pixel row, so the image region appears upright.
        var uv = new System.Collections.Generic.List<Vector2>
        {
            UV(min.x, max.y), UV(max.x, max.y), UV(max.x, min.y), UV(min.x, min.y)
        };
        Mesh(root, name, vertices, new System.Collections.Generic.List<int> { 0, 1, 2, 0, 2, 3 },
            uv, surface);
    }
}
