/*
 * Builds content hashes that key rendered icons on disk and keeps that disk cache trimmed. Key
 * serializes the game version, color space, caller id, framing, owner, a plugin identity and a
 * description of each mesh renderer's hierarchy, mesh and materials. It returns the SHA-256 digest
 * as 64 hex characters, the form Prune accepts for icon files. DirectoryPath resolves the icon
 * folder and starts a background prune when the folder changes. Touch refreshes used entries so
 * the 90-day prune keeps them.
 */
using BepInEx;
using BepInEx.Bootstrap;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using UnityEngine;

namespace FeedLikeGrandma
{
    internal static class RenderIconCache
    {
        /// <summary>
        /// Summary of all loaded plugins, built once and reused by every later key without a
        /// resolvable owner.
        /// </summary>
        private static string _plugins;
        /// <summary>
        /// Folder the last prune was started for.
        /// </summary>
        private static string _lastFolder;

        internal static string Key(GameObject prefab, string id, string framing, string owner = "")
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter data = new BinaryWriter(stream))
            {
                data.Write(Version.GetVersionString(false));
                data.Write((int)QualitySettings.activeColorSpace);
                data.Write(id);
                data.Write(framing);
                data.Write(owner);
                // An owner naming a loaded plugin with an instance adds only that plugin's version
                // and module version id; any other owner, including the empty default, uses the
                // all-plugin summary.
                if (owner.Length != 0 && Chainloader.PluginInfos.TryGetValue(owner, out PluginInfo info) && info.Instance != null)
                {
                    data.Write(info.Metadata.Version.ToString());
                    data.Write(info.Instance.GetType().Module.ModuleVersionId.ToByteArray());
                }
                else
                {
                    if (_plugins == null)
                    {
                        // Plugin state is global, so compute it only when the first icon key is needed,
                        // including every loaded plugin after a stable ordinal sort.
                        _plugins = string.Join("\n", Chainloader.PluginInfos.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + ":" + p.Value.Metadata.Version + ":" + (p.Value.Instance == null ? "?" : p.Value.Instance.GetType().Module.ModuleVersionId.ToString("N"))));
                    }
                    data.Write(_plugins);
                }
                foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) continue;
                    data.Write(renderer.name);
                    data.Write(renderer.enabled);
                    // Hashes every transform from the renderer up to the prefab root, so moving,
                    // rotating, scaling or hiding any part changes the key.
                    for (Transform item = renderer.transform; item != null; item = item.parent)
                    {
                        data.Write(item.gameObject.activeSelf);
                        Vector(item.localScale);
                        // The root adds its active flag and scale but not its position or
                        // rotation, so where the prefab sits does not change the key.
                        if (item == prefab.transform) break;
                        Vector(item.localPosition);
                        Quaternion r = item.localRotation;
                        data.Write(r.x); data.Write(r.y); data.Write(r.z); data.Write(r.w);
                    }
                    SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
                    Mesh mesh = skinned != null ? skinned.sharedMesh : renderer.GetComponent<MeshFilter>()?.sharedMesh;
                    // Presence flags keep a missing mesh or material from shifting the fields
                    // written after it.
                    data.Write(mesh != null);
                    if (mesh != null)
                    {
                        data.Write(mesh.name);
                        data.Write(mesh.vertexCount);
                        data.Write(mesh.subMeshCount);
                        Vector(mesh.bounds.center);
                        Vector(mesh.bounds.size);
                    }
                    foreach (Material material in renderer.sharedMaterials)
                    {
                        data.Write(material != null);
                        if (material == null) continue;
                        data.Write(material.name);
                        data.Write(material.shader == null ? "" : material.shader.name);
                        // Only the main color and the main texture's name and size are hashed;
                        // other material properties leave the key unchanged.
                        if (material.HasProperty("_Color")) { Color color = material.GetColor("_Color"); data.Write(color.r); data.Write(color.g); data.Write(color.b); data.Write(color.a); }
                        Texture main = material.HasProperty("_MainTex") ? material.GetTexture("_MainTex") : null;
                        if (main != null) { data.Write(main.name); data.Write(main.width); data.Write(main.height); }
                    }
                }
                using (SHA256 sha = SHA256.Create())
                {
                    stream.Position = 0;
                    byte[] digest = sha.ComputeHash(stream);
                    // Removing the dashes from BitConverter's pairs leaves 64 hex characters,
                    // matching the icon pattern used by Prune.
                    return BitConverter.ToString(digest).Replace("-", "");
                }

                void Vector(Vector3 value) { data.Write(value.x); data.Write(value.y); data.Write(value.z); }
            }
        }

        // Refreshes the write time of a cache entry at most once a day so pruning keeps entries
        // that are still in use. Links are left alone and failures are ignored.
        internal static void Touch(string path)
        {
            try
            {
                DateTime now = DateTime.UtcNow;
                if (File.GetLastWriteTimeUtc(path) < now.AddDays(-1) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0) File.SetLastWriteTimeUtc(path, now);
            }
            catch (Exception) { }
        }

        internal static string DirectoryPath()
        {
            string root = Utils.GetSaveDataPath(FileHelpers.FileSource.Local);
            // Throws IOException when no local save path is reported; callers must handle it.
            if (string.IsNullOrWhiteSpace(root)) throw new IOException("Local save directory unavailable");
            string folder = Path.Combine(root, "FeedLikeGrandma");
            // A thread-pool prune starts whenever the folder differs from the previous call's, so
            // the scan does not block the caller; the icon folder itself is not created here.
            if (_lastFolder != folder)
            {
                _lastFolder = folder;
                Task.Run(() => Prune(folder, @"\A[0-9a-fA-F]{64}\.flgicon\z", "cache", "v1", "icons"));
            }
            return Path.Combine(folder, "cache", "v1", "icons");
        }

        private static void Prune(string root, string pattern, params string[] parts)
        {
            try
            {
                string current = root;
                // Each level is checked before descending, and any reparse point stops the prune;
                // a missing level makes GetAttributes throw, which the outer catch turns into a
                // silent no-op.
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) return;
                foreach (string part in parts)
                {
                    current = Path.Combine(current, part);
                    if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) return;
                }
                DateTime now = DateTime.UtcNow;
                foreach (string file in Directory.EnumerateFiles(current))
                    try
                    {
                        string name = Path.GetFileName(file);
                        // Temporary files named by 32 hex digits plus .tmp go after one day, icons
                        // matching pattern after 90 days without a write, and every other name is
                        // kept.
                        bool temporary = System.Text.RegularExpressions.Regex.IsMatch(name, @"\A[0-9a-fA-F]{32}\.tmp\z");
                        if ((!temporary && !System.Text.RegularExpressions.Regex.IsMatch(name, pattern)) ||
                            (File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0 ||
                            File.GetLastWriteTimeUtc(file) >= now.AddDays(temporary ? -1 : -90)) continue;
                        // A failure on one file is ignored and the scan moves on to the next.
                        File.Delete(file);
                    }
                    catch (Exception) { }
            }
            catch (Exception) { }
        }
    }
}
