using UnityEngine;

namespace VesselPainter.Paint
{
    /// <summary>
    /// Ray picks against a renderer's own mesh triangles, so the painted point is the visible
    /// surface rather than the part's collider.
    /// </summary>
    public static class MeshPicker
    {
        /// <summary>
        /// A MeshFilter with a shared mesh whose vertices and triangles can be read.
        /// </summary>
        public static bool IsReadable(MeshRenderer renderer)
        {
            if (renderer == null)
                return false;
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            return filter != null && filter.sharedMesh != null && filter.sharedMesh.isReadable;
        }

        /// <summary>
        /// Nearest hit of the world ray on the mesh, both faces counted. The normal is the mesh's
        /// vertex normals blended at the hit, or the face normal turned towards the ray when the
        /// mesh has none.
        /// </summary>
        public static bool TryPick(Ray ray, MeshRenderer renderer, out Vector3 point,
            out float distance, out Vector3 normal)
        {
            point = Vector3.zero;
            normal = Vector3.zero;
            distance = float.MaxValue;
            if (!IsReadable(renderer))
                return false;
            Mesh mesh = renderer.GetComponent<MeshFilter>().sharedMesh;
            Matrix4x4 toWorld = renderer.transform.localToWorldMatrix;
            Vector3[] vertices = mesh.vertices;
            Vector3[] normals = mesh.normals;
            int[] triangles = mesh.triangles;
            bool smooth = normals.Length == vertices.Length;
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                Vector3 a = toWorld.MultiplyPoint3x4(vertices[triangles[i]]);
                Vector3 b = toWorld.MultiplyPoint3x4(vertices[triangles[i + 1]]);
                Vector3 c = toWorld.MultiplyPoint3x4(vertices[triangles[i + 2]]);
                // Moeller-Trumbore: u and v are the barycentric weights of b and c.
                Vector3 ab = b - a;
                Vector3 ac = c - a;
                Vector3 p = Vector3.Cross(ray.direction, ac);
                float det = Vector3.Dot(ab, p);
                if (Mathf.Abs(det) < 1e-12f)
                    continue;
                Vector3 s = ray.origin - a;
                float u = Vector3.Dot(s, p) / det;
                if (u < 0f || u > 1f)
                    continue;
                Vector3 q = Vector3.Cross(s, ab);
                float v = Vector3.Dot(ray.direction, q) / det;
                if (v < 0f || u + v > 1f)
                    continue;
                float t = Vector3.Dot(ac, q) / det;
                if (t < 0f || t >= distance)
                    continue;
                distance = t;
                point = ray.GetPoint(t);
                if (smooth)
                {
                    normal = toWorld.MultiplyVector(normals[triangles[i]] * (1f - u - v)
                        + normals[triangles[i + 1]] * u + normals[triangles[i + 2]] * v).normalized;
                }
                else
                {
                    normal = Vector3.Cross(ab, ac).normalized;
                    if (Vector3.Dot(normal, ray.direction) > 0f)
                        normal = -normal;
                }
            }
            return distance < float.MaxValue;
        }
    }
}
