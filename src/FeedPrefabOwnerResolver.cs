/*
 * Finds the owner of a prefab name by stripping "(Clone)" and trimming it, then checking the full
 * name and any prefix before a colon against the vanilla catalog and external references. If
 * neither matches, the asset owner catalog decides using the full normalized name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace FeedLikeGrandma
{
    internal static class FeedPrefabOwnerResolver
    {
        internal static string GetOwnerName(string prefabName)
        {
            string normalized = NormalizeName(prefabName);
            // Null, blank or "(Clone)"-only names normalize to empty and return Unknown without
            // any lookup.
            if (normalized.Length == 0)
            {
                return FeedAssetOwnerCatalog.Unknown;
            }

            // For each candidate, a vanilla match is checked before the external owner lookup.
            foreach (string candidate in EnumerateLookupCandidates(normalized))
            {
                if (FeedVanillaPrefabCatalog.IsVanilla(candidate))
                {
                    return "Valheim";
                }
                if (FeedExternalReferenceSupport.TryGetOwnerName(candidate, out string externalOwner))
                {
                    return externalOwner;
                }
            }
            return FeedAssetOwnerCatalog.GetOwnerName(normalized);
        }

        private static IEnumerable<string> EnumerateLookupCandidates(string normalizedName)
        {
            // For example, "Sword:blade" yields both "Sword:blade" and "Sword".
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddCandidate(normalizedName);
            int separatorIndex = normalizedName.IndexOf(':');
            // Index zero is skipped because a leading colon would give an empty prefix.
            if (separatorIndex > 0)
            {
                AddCandidate(normalizedName.Substring(0, separatorIndex));
            }

            foreach (string candidate in seen)
            {
                yield return candidate;
            }

            void AddCandidate(string candidate)
            {
                // Trimming here turns "Axe :x" into the prefix "Axe".
                string normalizedCandidate = NormalizeName(candidate);
                if (normalizedCandidate.Length > 0)
                {
                    seen.Add(normalizedCandidate);
                }
            }
        }

        private static string NormalizeName(string name)
        {
            // Every "(Clone)" is removed, not only a trailing one.
            return (name ?? "").Replace("(Clone)", "").Trim();
        }
    }
}
