using System.Collections.Generic;
using UnityEngine;

namespace VesselPainter.Paint
{
    /// <summary>
    /// The paint of one renderer: a mask over the mesh's UVs whose four channels hold the coverage
    /// of the four layers, drawn by a child object with the overlay shader. Each texel knows the
    /// point and normal of the surface it covers, so paint is placed in the world.
    /// </summary>
    public class PaintOverlay
    {
        public enum BrushShape
        {
            None,
            Round,
            Square,
            Diamond,
            Star,
            Line,
            Dots
        }

        /// <summary>
        /// Centres along the upright bar of the three dots: the bar from -1 to 1 cut in five
        /// pieces, the first, third and fifth kept.
        /// </summary>
        public static readonly float[] DotCentres = { -0.8f, 0f, 0.8f };

        private const int MaskSize = 256;
        private const float DotHalfSize = 0.2f;
        private const float LineHalfWidth = 0.2f;
        private const float StarInnerRadius = 0.381966f;

        private readonly Texture2D mask;
        private Color32[] texels;
        // Per texel: the covering triangle's index (-1 for none) and the local surface point and
        // normal there.
        private int[] texelTriangle;
        private Vector3[] texelPoint;
        private Vector3[] texelNormal;
        // Highest amount given to each texel in the current stroke.
        private float[] strokeCover;

        public uint CraftId { get; set; }
        public string PartKey { get; set; }
        public string RendererPath { get; set; }
        public MeshRenderer Source { get; private set; }
        public GameObject OverlayObject { get; private set; }
        public Material Material { get; private set; }
        public bool Dirty { get; private set; }

        public PaintOverlay(MeshRenderer target, Shader shader, Color[] palette)
        {
            Source = target;
            mask = new Texture2D(MaskSize, MaskSize, TextureFormat.RGBA32, false);
            mask.name = "VesselPainterMask";
            mask.wrapMode = TextureWrapMode.Clamp;
            texels = mask.GetPixels32();
            Material = new Material(shader);
            Material.SetTexture("_MaskTex", mask);
            SetPalette(palette);
            OverlayObject = new GameObject("VesselPainterOverlay");
            OverlayObject.transform.SetParent(target.transform, false);
            OverlayObject.AddComponent<MeshFilter>();
            OverlayObject.AddComponent<MeshRenderer>().sharedMaterial = Material;
            RefreshSurface();
        }

        /// <summary>
        /// An overlay that Destroy has run on compares equal to null; one whose object died with
        /// its part does not, so pruning can still purge it.
        /// </summary>
        public static bool operator ==(PaintOverlay a, PaintOverlay b)
        {
            bool aNull = ReferenceEquals(a, null) || ReferenceEquals(a.OverlayObject, null);
            bool bNull = ReferenceEquals(b, null) || ReferenceEquals(b.OverlayObject, null);
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(PaintOverlay a, PaintOverlay b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        }

        public void ClearDirty()
        {
            Dirty = false;
        }

        public bool IsEmpty()
        {
            foreach (Color32 texel in texels)
                if (texel.r != 0 || texel.g != 0 || texel.b != 0 || texel.a != 0)
                    return false;
            return true;
        }

        public void Clear()
        {
            RestoreTexels(new Color32[texels.Length]);
        }

        public byte[] EncodeMask()
        {
            return mask.EncodeToPNG();
        }

        /// <summary>
        /// A mask of another size is scaled to ours; bytes that are no image leave the paint as it
        /// is.
        /// </summary>
        public void LoadMask(byte[] data)
        {
            Texture2D loaded = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!loaded.LoadImage(data))
            {
                Log.UserWarning("paint mask of " + Source.name + " could not be read");
                Object.Destroy(loaded);
                return;
            }
            Color32[] source = loaded.GetPixels32();
            for (int y = 0; y < MaskSize; y++)
                for (int x = 0; x < MaskSize; x++)
                    texels[y * MaskSize + x] = source[y * loaded.height / MaskSize * loaded.width
                        + x * loaded.width / MaskSize];
            Object.Destroy(loaded);
            Upload();
        }

        /// <summary>
        /// The four layer colours go to the material.
        /// </summary>
        public void SetPalette(Color[] palette)
        {
            for (int i = 0; i < palette.Length && i < 4; i++)
                Material.SetColor("_Color" + i, palette[i]);
        }

        public void Refresh(Color[] palette)
        {
            SetPalette(palette);
            RefreshSurface();
        }

        /// <summary>
        /// Takes the target's current mesh and maps every texel again onto its triangles by
        /// their UVs; the mask itself is kept.
        /// </summary>
        public void RefreshSurface()
        {
            Mesh mesh = MeshPicker.IsReadable(Source) ? Source.GetComponent<MeshFilter>().sharedMesh : null;
            OverlayObject.GetComponent<MeshFilter>().sharedMesh = mesh;
            texelTriangle = new int[texels.Length];
            texelPoint = new Vector3[texels.Length];
            texelNormal = new Vector3[texels.Length];
            strokeCover = new float[texels.Length];
            for (int i = 0; i < texelTriangle.Length; i++)
                texelTriangle[i] = -1;
            if (mesh == null)
                return;
            Vector3[] vertices = mesh.vertices;
            Vector3[] normals = mesh.normals;
            Vector2[] uvs = mesh.uv;
            int[] triangles = mesh.triangles;
            if (uvs.Length != vertices.Length)
                return;
            for (int t = 0; t + 2 < triangles.Length; t += 3)
                MapTriangle(t, vertices, normals, uvs, triangles);
        }

        // Every texel whose centre lies inside the triangle in UV space gets its surface point.
        private void MapTriangle(int t, Vector3[] vertices, Vector3[] normals, Vector2[] uvs, int[] triangles)
        {
            int i0 = triangles[t], i1 = triangles[t + 1], i2 = triangles[t + 2];
            Vector2 a = uvs[i0] * MaskSize, b = uvs[i1] * MaskSize, c = uvs[i2] * MaskSize;
            float area = (b.x - a.x) * (c.y - a.y) - (c.x - a.x) * (b.y - a.y);
            if (Mathf.Abs(area) < 1e-9f)
                return;
            Vector3 faceNormal = Vector3.Cross(vertices[i1] - vertices[i0], vertices[i2] - vertices[i0]).normalized;
            bool smooth = normals.Length == vertices.Length;
            Vector2 min = Vector2.Min(a, Vector2.Min(b, c));
            Vector2 max = Vector2.Max(a, Vector2.Max(b, c));
            for (int y = Mathf.Max(0, Mathf.FloorToInt(min.y)); y <= Mathf.Min(MaskSize - 1, Mathf.CeilToInt(max.y)); y++)
            {
                for (int x = Mathf.Max(0, Mathf.FloorToInt(min.x)); x <= Mathf.Min(MaskSize - 1, Mathf.CeilToInt(max.x)); x++)
                {
                    Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                    float w1 = ((p.x - a.x) * (c.y - a.y) - (c.x - a.x) * (p.y - a.y)) / area;
                    float w2 = ((b.x - a.x) * (p.y - a.y) - (p.x - a.x) * (b.y - a.y)) / area;
                    float w0 = 1f - w1 - w2;
                    if (w0 < -1e-4f || w1 < -1e-4f || w2 < -1e-4f)
                        continue;
                    int index = y * MaskSize + x;
                    texelTriangle[index] = t / 3;
                    texelPoint[index] = vertices[i0] * w0 + vertices[i1] * w1 + vertices[i2] * w2;
                    texelNormal[index] = smooth
                        ? (normals[i0] * w0 + normals[i1] * w1 + normals[i2] * w2).normalized
                        : faceNormal;
                }
            }
        }

        public void Destroy()
        {
            if (OverlayObject != null)
                Object.Destroy(OverlayObject);
            Object.Destroy(Material);
            Object.Destroy(mask);
            OverlayObject = null;
        }

        public Color32[] SnapshotTexels()
        {
            return (Color32[])texels.Clone();
        }

        public void RestoreTexels(Color32[] snapshot)
        {
            System.Array.Copy(snapshot, texels, texels.Length);
            Upload();
            Dirty = true;
        }

        public void CopyTexelsFrom(PaintOverlay source)
        {
            RestoreTexels(source.texels);
        }

        /// <summary>
        /// Ends a stroke: its texels may be painted again by the next one.
        /// </summary>
        public void ClearStrokeCover()
        {
            System.Array.Clear(strokeCover, 0, strokeCover.Length);
        }

        /// <summary>
        /// Distance from a world point to the nearest triangle of the renderer's mesh; infinity
        /// for a mesh that can't be read.
        /// </summary>
        public static float DistanceToMesh(MeshRenderer renderer, Vector3 point)
        {
            if (!MeshPicker.IsReadable(renderer))
                return float.PositiveInfinity;
            Mesh mesh = renderer.GetComponent<MeshFilter>().sharedMesh;
            Matrix4x4 toWorld = renderer.transform.localToWorldMatrix;
            Vector3[] vertices = mesh.vertices;
            int[] triangles = mesh.triangles;
            float best = float.PositiveInfinity;
            for (int t = 0; t + 2 < triangles.Length; t += 3)
            {
                Vector3 a = toWorld.MultiplyPoint3x4(vertices[triangles[t]]);
                Vector3 b = toWorld.MultiplyPoint3x4(vertices[triangles[t + 1]]);
                Vector3 c = toWorld.MultiplyPoint3x4(vertices[triangles[t + 2]]);
                best = Mathf.Min(best, Vector3.Distance(point, ClosestOnTriangle(point, a, b, c)));
            }
            return best;
        }

        // The foot on the plane when it falls inside, else the nearest point of the three edges.
        private static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 n = Vector3.Cross(b - a, c - a);
            if (n.sqrMagnitude > 1e-12f)
            {
                Vector3 foot = p - n * (Vector3.Dot(p - a, n) / n.sqrMagnitude);
                if (Vector3.Dot(Vector3.Cross(b - a, foot - a), n) >= 0f
                    && Vector3.Dot(Vector3.Cross(c - b, foot - b), n) >= 0f
                    && Vector3.Dot(Vector3.Cross(a - c, foot - c), n) >= 0f)
                    return foot;
            }
            Vector3 best = ClosestOnSegment(p, a, b);
            Vector3 other = ClosestOnSegment(p, b, c);
            if ((other - p).sqrMagnitude < (best - p).sqrMagnitude)
                best = other;
            other = ClosestOnSegment(p, c, a);
            return (other - p).sqrMagnitude < (best - p).sqrMagnitude ? other : best;
        }

        private static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float length = ab.sqrMagnitude;
            return length < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / length);
        }

        /// <summary>
        /// Paints the brush at every world point into the channel (0 to 3 a layer, 4 the eraser).
        /// A texel takes the strongest sample that reaches it; within a stroke it is raised only
        /// past what the stroke already gave it. The shape lies in each point's right/up frame
        /// (a plain sphere without frames), facing the camera or, with surface projection, in the
        /// tangent plane; texels facing away or outside the selection, mapped back through back,
        /// are left alone.
        /// </summary>
        public void PaintPath(Vector3[] worldPoints, int channel, float radius, float strength,
            bool stroke, float hardness, PaintSelection selection, Matrix4x4 back, BrushShape shape,
            Vector3[] rights, Vector3[] ups, Vector3[] normals, Vector3 cameraForward,
            bool surfaceProjection, Vector3? cameraOrigin)
        {
            if (worldPoints == null || worldPoints.Length == 0 || radius <= 0f)
                return;
            Bounds reach = new Bounds(worldPoints[0], Vector3.zero);
            foreach (Vector3 point in worldPoints)
                reach.Encapsulate(point);
            reach.Expand(radius * 4f);
            Matrix4x4 toWorld = Source.transform.localToWorldMatrix;
            bool changed = false;
            for (int i = 0; i < texels.Length; i++)
            {
                if (texelTriangle[i] < 0)
                    continue;
                Vector3 p = toWorld.MultiplyPoint3x4(texelPoint[i]);
                if (!reach.Contains(p))
                    continue;
                Vector3 n = toWorld.MultiplyVector(texelNormal[i]).normalized;
                if (cameraOrigin.HasValue && !surfaceProjection && Vector3.Dot(n, cameraOrigin.Value - p) <= 0f)
                    continue;
                float amount = 0f;
                for (int k = 0; k < worldPoints.Length; k++)
                {
                    float d = BrushDistance(p, n, worldPoints[k], radius, shape,
                        rights != null ? rights[k] : Vector3.zero, ups != null ? ups[k] : Vector3.zero,
                        normals != null && surfaceProjection ? normals[k] : Vector3.zero, cameraForward);
                    amount = Mathf.Max(amount, strength * Falloff(d, hardness));
                }
                if (amount <= 0f || (selection != null
                        && !selection.Contains(back.MultiplyPoint3x4(p), back.MultiplyVector(n))))
                    continue;
                if (stroke)
                {
                    if (amount <= strokeCover[i])
                        continue;
                    float before = strokeCover[i];
                    strokeCover[i] = amount;
                    amount = before >= 1f ? 0f : (amount - before) / (1f - before);
                }
                changed |= Apply(i, channel, amount);
            }
            if (changed)
                Upload();
        }

        /// <summary>
        /// Fills the surface connected to the triangle nearest the point, skipping triangles
        /// already in done (which it joins), with the channel at strength inside the selection.
        /// Triangles count as connected when they share a vertex position.
        /// </summary>
        public bool FillRegion(Vector3 point, int channel, float strength, HashSet<int> done,
            PaintSelection selection, Matrix4x4 back)
        {
            if (!MeshPicker.IsReadable(Source))
                return false;
            Mesh mesh = Source.GetComponent<MeshFilter>().sharedMesh;
            Matrix4x4 toWorld = Source.transform.localToWorldMatrix;
            Vector3[] vertices = mesh.vertices;
            int[] triangles = mesh.triangles;
            int count = triangles.Length / 3;
            Dictionary<Vector3, List<int>> byCorner = new Dictionary<Vector3, List<int>>();
            int start = -1;
            float nearest = float.PositiveInfinity;
            for (int t = 0; t < count; t++)
            {
                for (int k = 0; k < 3; k++)
                {
                    List<int> list;
                    Vector3 corner = vertices[triangles[t * 3 + k]];
                    if (!byCorner.TryGetValue(corner, out list))
                        byCorner[corner] = list = new List<int>();
                    list.Add(t);
                }
                float distance = Vector3.Distance(point, ClosestOnTriangle(point,
                    toWorld.MultiplyPoint3x4(vertices[triangles[t * 3]]),
                    toWorld.MultiplyPoint3x4(vertices[triangles[t * 3 + 1]]),
                    toWorld.MultiplyPoint3x4(vertices[triangles[t * 3 + 2]])));
                if (distance < nearest)
                {
                    nearest = distance;
                    start = t;
                }
            }
            if (start < 0 || done.Contains(start))
                return false;
            HashSet<int> region = new HashSet<int> { start };
            Stack<int> open = new Stack<int>();
            open.Push(start);
            while (open.Count > 0)
            {
                int t = open.Pop();
                for (int k = 0; k < 3; k++)
                    foreach (int next in byCorner[vertices[triangles[t * 3 + k]]])
                        if (!done.Contains(next) && region.Add(next))
                            open.Push(next);
            }
            done.UnionWith(region);
            bool changed = false;
            for (int i = 0; i < texels.Length; i++)
            {
                if (texelTriangle[i] < 0 || !region.Contains(texelTriangle[i]))
                    continue;
                Vector3 p = toWorld.MultiplyPoint3x4(texelPoint[i]);
                Vector3 n = toWorld.MultiplyVector(texelNormal[i]).normalized;
                if (selection == null || selection.Contains(back.MultiplyPoint3x4(p), back.MultiplyVector(n)))
                    changed |= Apply(i, channel, strength);
            }
            if (changed)
                Upload();
            return changed;
        }

        // Distance from the brush centre in radii, measured in the shape; above 1 is outside.
        private static float BrushDistance(Vector3 p, Vector3 n, Vector3 centre, float radius, BrushShape shape,
            Vector3 right, Vector3 up, Vector3 surfaceNormal, Vector3 cameraForward)
        {
            Vector3 offset = (p - centre) / radius;
            if (right == Vector3.zero || up == Vector3.zero)
                return offset.magnitude;
            // Depth is measured along the surface normal, or the view direction, and a texel more
            // than one radius in front of or behind the brush plane is out of reach.
            Vector3 depthAxis = surfaceNormal != Vector3.zero ? surfaceNormal.normalized
                : cameraForward != Vector3.zero ? cameraForward.normalized : Vector3.Cross(right, up).normalized;
            if (Mathf.Abs(Vector3.Dot(offset, depthAxis)) > 1f)
                return float.MaxValue;
            if (surfaceNormal != Vector3.zero && Vector3.Dot(n, surfaceNormal) <= 0f)
                return float.MaxValue;
            return ShapeDistance(Vector3.Dot(offset, right.normalized), Vector3.Dot(offset, up.normalized), shape);
        }

        private static float ShapeDistance(float x, float y, BrushShape shape)
        {
            switch (shape)
            {
                case BrushShape.Square:
                    return Mathf.Max(Mathf.Abs(x), Mathf.Abs(y));
                case BrushShape.Diamond:
                    return Mathf.Abs(x) + Mathf.Abs(y);
                case BrushShape.Star:
                    return StarDistance(x, y);
                case BrushShape.Line:
                    return Mathf.Max(Mathf.Abs(x) / LineHalfWidth, Mathf.Abs(y));
                case BrushShape.Dots:
                    float best = float.MaxValue;
                    foreach (float centre in DotCentres)
                        best = Mathf.Min(best, Mathf.Max(Mathf.Abs(x), Mathf.Abs(y - centre)) / DotHalfSize);
                    return best;
                default:
                    return Mathf.Sqrt(x * x + y * y);
            }
        }

        // The radius over the star's outline radius in that direction; the outline runs from a
        // point at radius 1 to the notch at the inner radius 36 degrees on.
        private static float StarDistance(float x, float y)
        {
            float length = Mathf.Sqrt(x * x + y * y);
            if (length < 1e-6f)
                return 0f;
            float angle = Mathf.Repeat(Mathf.Atan2(y, x) * Mathf.Rad2Deg - 90f, 72f);
            if (angle > 36f)
                angle = 72f - angle;
            float notch = 36f * Mathf.Deg2Rad;
            Vector2 edge = new Vector2(StarInnerRadius * Mathf.Cos(notch) - 1f, StarInnerRadius * Mathf.Sin(notch));
            Vector2 dir = new Vector2(Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad));
            float outline = edge.y / (dir.x * edge.y - dir.y * edge.x);
            return length / outline;
        }

        // Full amount up to the hardness, then a linear fade to the edge.
        private static float Falloff(float distance, float hardness)
        {
            if (distance > 1f)
                return 0f;
            if (distance <= hardness)
                return 1f;
            return Mathf.Clamp01((1f - distance) / Mathf.Max(1e-4f, 1f - hardness));
        }

        // A layer covers what lies under it by the amount; the eraser removes every layer by it.
        private bool Apply(int index, int channel, float amount)
        {
            amount = Mathf.Clamp01(amount);
            Color32 old = texels[index];
            float[] layers = { old.r / 255f, old.g / 255f, old.b / 255f, old.a / 255f };
            for (int k = 0; k < 4; k++)
                layers[k] = k == channel ? layers[k] + (1f - layers[k]) * amount : layers[k] * (1f - amount);
            Color32 now = new Color(layers[0], layers[1], layers[2], layers[3]);
            if (now.r == old.r && now.g == old.g && now.b == old.b && now.a == old.a)
                return false;
            texels[index] = now;
            Dirty = true;
            return true;
        }

        private void Upload()
        {
            mask.SetPixels32(texels);
            mask.Apply(false);
        }
    }
}
