/*
 * Bakes one tameable prefab into a single small mesh for display in the orb, centred on its bounds
 * and scaled so the farthest vertex sits at distance 1. Get checks a per-prefab cache and
 * otherwise calls Build. Build takes renderers from SelectParts, combines their submeshes with
 * matching materials and normalizes the vertices. One unsupported part makes the whole bake return
 * null, and that null is cached too; Clear destroys the baked meshes.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FeedLikeGrandma
{
    // Taming Orb geometry baked from the visible renderers of one tameable prefab.
    // Failed bakes are cached as null, so capture keeps its neutral placeholder without
    // retrying a failed bake every frame.
    internal sealed class OrbMiniature
    {
        /// <summary>
        /// Keyed by prefab reference; a null value still hits in TryGetValue, so Get returns null
        /// without rebuilding.
        /// </summary>
        private static readonly Dictionary<GameObject, OrbMiniature> Cache = new Dictionary<GameObject, OrbMiniature>();

        internal readonly Mesh Mesh;
        /// <summary>
        /// One material per submesh of Mesh, in the same order, or a single material when all
        /// submeshes were merged.
        /// </summary>
        internal readonly Material[] Materials;
        private OrbMiniature(Mesh mesh, Material[] materials) { Mesh = mesh; Materials = materials; }

        internal static OrbMiniature Get(GameObject prefab)
        {
            if (Cache.TryGetValue(prefab, out OrbMiniature miniature)) return miniature;
            OrbMiniature result = null;
            try { result = Build(prefab); }
            catch (System.Exception exception) { FeedLikeGrandmaPlugin.Log.LogDebug($"Could not bake {prefab.name} for the orb: {exception.Message}"); }
            Cache[prefab] = result;
            return result;
        }

        internal static void Clear()
        {
            // Only meshes are destroyed; the materials come from the prefabs' sharedMaterials and
            // are left alone.
            foreach (OrbMiniature miniature in Cache.Values) if (miniature != null && miniature.Mesh) Object.Destroy(miniature.Mesh);
            Cache.Clear();
        }

        // A renderer counts only when it is an enabled mesh or skinned mesh renderer and every
        // object up to the root is active.
        private static bool Visible(Renderer renderer, Transform root)
        {
            if (!renderer || !renderer.enabled || !(renderer is MeshRenderer || renderer is SkinnedMeshRenderer)) return false;
            // Stops at the root without checking it, so the root's own active flag is ignored; a
            // null parent means the renderer is not under root and counts as hidden.
            for (Transform t = renderer.transform; t != root; t = t.parent)
                if (!t || !t.gameObject.activeSelf) return false;
            return true;
        }

        private static HashSet<Renderer> SelectParts(GameObject prefab)
        {
            Transform root = prefab.transform;
            HashSet<Renderer> parts = new HashSet<Renderer>();
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true)) if (Visible(renderer, root)) parts.Add(renderer);
            // Each LOD group with two or more levels overrides the first pass: every renderer it
            // lists is removed, then only one level's renderers are added back.
            foreach (LODGroup group in prefab.GetComponentsInChildren<LODGroup>(true))
            {
                if (!group.enabled || group.lodCount < 2) continue;
                LOD[] lods = group.GetLODs(); Renderer[] best = null;
                // best ends as the last level in GetLODs order with a visible renderer; e.g.
                // levels 0, 1, 2 with level 2 hidden give level 1.
                foreach (LOD lod in lods) foreach (Renderer renderer in lod.renderers) if (renderer) { parts.Remove(renderer); if (Visible(renderer, root)) best = lod.renderers; }
                if (best != null) foreach (Renderer renderer in best) if (Visible(renderer, root)) parts.Add(renderer);
            }
            return parts;
        }

        private static OrbMiniature Build(GameObject prefab)
        {
            HashSet<Renderer> parts = SelectParts(prefab); if (parts.Count == 0) return null;
            List<CombineInstance> instances = new List<CombineInstance>(); List<Material> materials = new List<Material>(); List<Mesh> temporary = new List<Mesh>();
            Mesh result = null;
            try
            {
                // Multiplying by the root's world-to-local matrix puts every part in root space,
                // so the root's own pose does not affect the result.
                int entries = 0; Matrix4x4 worldToRoot = prefab.transform.worldToLocalMatrix;
                foreach (Renderer renderer in parts)
                {
                    SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
                    Mesh mesh = skinned ? skinned.sharedMesh : renderer.GetComponent<MeshFilter>()?.sharedMesh;
                    if (!mesh || mesh.vertexCount == 0 || mesh.subMeshCount == 0) return null;
                    // Caps the bake at 8 submesh instances and 32768 vertex entries counted per
                    // submesh; e.g. a 10000-vertex mesh with 3 submeshes uses 30000, so a
                    // following single-submesh mesh may have at most 2768 vertices.
                    if (instances.Count + mesh.subMeshCount > 8 || mesh.vertexCount > (32768 - entries) / mesh.subMeshCount) return null;
                    entries += mesh.vertexCount * mesh.subMeshCount;
                    // Skinned parts are baked with scale into a temporary mesh that the finally
                    // block destroys.
                    if (skinned) { mesh = new Mesh(); temporary.Add(mesh); skinned.BakeMesh(mesh, true); }
                    if (!mesh.isReadable || mesh.vertexCount == 0 || mesh.subMeshCount == 0) return null;
                    Material[] assigned = renderer.sharedMaterials;
                    if (assigned.Length < mesh.subMeshCount) return null;
                    Matrix4x4 transform = worldToRoot * (skinned ? Matrix4x4.TRS(renderer.transform.position, renderer.transform.rotation, Vector3.one) : renderer.transform.localToWorldMatrix);
                    for (int index = 0; index < mesh.subMeshCount; index++)
                    {
                        Material material = assigned[index];
                        // Any missing, unsupported or late-queue material (above 2500) or
                        // non-triangle submesh rejects the whole prefab instead of dropping that
                        // part.
                        if (!material || !material.shader || !material.shader.isSupported || material.renderQueue > 2500 || mesh.GetTopology(index) != MeshTopology.Triangles) return null;
                        materials.Add(material); instances.Add(new CombineInstance { mesh = mesh, subMeshIndex = index, transform = transform });
                    }
                }

                // When all submeshes share one material they are merged into one submesh, which
                // the count check below relies on.
                bool shared = materials.TrueForAll(m => m == materials[0]);
                result = new Mesh { name = "FLG Miniature " + prefab.name };
                result.CombineMeshes(instances.ToArray(), shared, true);
                if (result.vertexCount == 0 || result.subMeshCount != (shared ? 1 : materials.Count)) return null;
                Vector3[] vertices = result.vertices; result.RecalculateBounds(); Vector3 center = result.bounds.center; float maximum = 0f;
                for (int i = 0; i < vertices.Length; i++) { vertices[i] -= center; float d = vertices[i].sqrMagnitude; if (float.IsNaN(d) || float.IsInfinity(d)) return null; maximum = Mathf.Max(maximum, d); }
                if (maximum <= 0) return null;
                // E.g. a farthest vertex 2 units from the center gives maximum 4 and scale 0.5,
                // moving it to distance 1.
                float scale = 1f / Mathf.Sqrt(maximum); for (int i = 0; i < vertices.Length; i++) vertices[i] *= scale;
                // UploadMeshData(true) frees the CPU copy, so the mesh is no longer readable
                // afterwards.
                result.vertices = vertices; result.RecalculateBounds(); result.UploadMeshData(true);
                // Clearing result hands the mesh to the miniature so the finally block does not
                // destroy it.
                OrbMiniature miniature = new OrbMiniature(result, shared ? new[] { materials[0] } : materials.ToArray()); result = null; return miniature;
            }
            finally
            {
                foreach (Mesh mesh in temporary) Object.Destroy(mesh);
                if (result) Object.Destroy(result);
            }
        }
    }
}
