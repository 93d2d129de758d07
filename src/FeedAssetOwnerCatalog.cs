using System;
using System.IO;
using UnityEngine;

namespace FeedLikeGrandma
{
    /// <summary>
    /// Last guess for a prefab's owner: the name of a loaded asset bundle that holds an asset with
    /// the prefab's name.
    /// </summary>
    internal static class FeedAssetOwnerCatalog
    {
        internal const string Unknown = "Unknown / Untracked";

        internal static string GetOwnerName(string prefabName)
        {
            if (string.IsNullOrWhiteSpace(prefabName)) return Unknown;
            foreach (AssetBundle bundle in AssetBundle.GetAllLoadedAssetBundles())
            {
                foreach (string asset in bundle.GetAllAssetNames())
                {
                    if (string.Equals(Path.GetFileNameWithoutExtension(asset), prefabName, StringComparison.OrdinalIgnoreCase))
                        return bundle.name;
                }
            }
            return Unknown;
        }
    }
}
