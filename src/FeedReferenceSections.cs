using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace FeedLikeGrandma
{
    /// <summary>
    /// Groups the reference prefabs by owner: the base game first, other owners by name, unknown
    /// last; prefabs by name within each section.
    /// </summary>
    internal static class FeedReferenceSections
    {
        internal static void AppendPrefabSections(StringBuilder builder, IEnumerable<GameObject> prefabs, Action<StringBuilder, GameObject> appendEntry)
        {
            var sections = prefabs
                .GroupBy(prefab => FeedPrefabOwnerResolver.GetOwnerName(prefab.name), StringComparer.OrdinalIgnoreCase)
                .OrderBy(group => group.Key == "Valheim" ? 0 : group.Key == FeedAssetOwnerCatalog.Unknown ? 2 : 1)
                .ThenBy(group => group.Key, StringComparer.OrdinalIgnoreCase);
            foreach (var section in sections)
            {
                builder.AppendLine("# ===== " + section.Key + " =====");
                foreach (GameObject prefab in section.OrderBy(prefab => prefab.name, StringComparer.OrdinalIgnoreCase))
                    appendEntry(builder, prefab);
                builder.AppendLine();
            }
        }
    }
}
