/*
 * Holds the orb system's state enums, turns the configured recipe text into crafting requirements,
 * and decodes captured-creature payloads stored as Base64 ZPackage data. Recipe parsing skips
 * unknown items with a warning instead of failing. Payload decoding accepts serialization versions
 * 3 and 4 and returns false, rather than throwing, on bad input.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

namespace FeedLikeGrandma
{
    internal static partial class TamingOrbSystem
    {
        private enum CaptureEligibility
        {
            Allowed,
            Invalid,
            Dead,
            PlayerSpawned,
            NotTamed
        }

        /// <summary>
        /// Explicit byte values start at 1, so a default zero matches no member.
        /// </summary>
        private enum OrbPendingAction : byte
        {
            Capture = 1,
            Release = 2
        }

        /// <summary>
        /// As with the pending action, numbering starts at 1, so zero is not a valid phase.
        /// </summary>
        private enum OrbPendingPhase : byte
        {
            Preparing = 1,
            Committing = 2,
            Spawning = 3
        }

        private enum OrbCaptureClientPhase
        {
            Requesting,
            Committing
        }

        private enum OrbCaptureServerPhase
        {
            Preparing,
            Prepared,
            Committing,
            Completed
        }

        /// <summary>
        /// Parses comma-separated name:amount entries lazily, so nothing runs until the result is
        /// enumerated. For example, 'Wood:5, Resin' yields Wood x5 and Resin x1. An amount that is
        /// zero, negative or unparsable becomes 1, and anything after the second colon is ignored.
        /// </summary>
        private static IEnumerable<Piece.Requirement> BuildRequirements(ObjectDB objectDb, string recipeText)
        {
            if (string.IsNullOrWhiteSpace(recipeText))
            {
                yield break;
            }

            foreach (string entry in recipeText.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = entry.Trim().Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                {
                    continue;
                }

                string itemName = parts[0].Trim();
                int amount = 1;
                if (parts.Length > 1)
                {
                    // If parsing fails, TryParse sets amount to 0, and the next line raises it to
                    // 1.
                    int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out amount);
                    amount = Mathf.Max(1, amount);
                }

                GameObject requirementPrefab = FindItemPrefab(objectDb, itemName);
                ItemDrop requirementItem = requirementPrefab == null ? null : requirementPrefab.GetComponent<ItemDrop>();
                if (requirementItem == null)
                {
                    // Unknown ingredients are skipped, so the recipe can end up with fewer
                    // requirements than the text lists.
                    FeedLikeGrandmaPlugin.Log.LogWarning($"FLG_TamingOrb recipe ingredient '{itemName}' was not found.");
                    continue;
                }

                // The amount is fixed, with no extra per level, and m_recover is set on every
                // requirement.
                yield return new Piece.Requirement
                {
                    m_resItem = requirementItem,
                    m_amount = amount,
                    m_amountPerLevel = 0,
                    m_recover = true
                };
            }
        }

        private sealed partial class CapturedTamePayload
        {
            /// <summary>
            /// New payloads default to version 4; when reading, only versions 3 and 4 are accepted.
            /// </summary>
            public int SerializationVersion { get; init; } = 4;
            public string Prefab { get; init; } = string.Empty;
            public string Name { get; init; } = string.Empty;
            public string Inventory { get; init; } = string.Empty;
            public string CllcInfusion { get; init; } = string.Empty;
            public string CllcExtraEffect { get; init; } = string.Empty;
            public string CuisineState { get; init; } = string.Empty;

            /// <summary>
            /// Reads the fields in a fixed order from the decoded package. Version 4 carries an
            /// extra CuisineState string, and it must end exactly at the package end with a state
            /// FeedCuisineCompatibility accepts. Version 3 gets an empty CuisineState and has no
            /// trailing-data check. Any exception from Base64 decoding or reading becomes a false
            /// result, logged as a warning unless logWarnings is false.
            /// </summary>
            public static bool TryDeserialize(string text, out CapturedTamePayload payload, bool logWarnings = true)
            {
                payload = null;
                try
                {
                    var package = new ZPackage(Convert.FromBase64String(text));
                    int serializationVersion = package.ReadInt();
                    if (serializationVersion != 3 && serializationVersion != 4)
                    {
                        return false;
                    }
                    payload = new CapturedTamePayload
                    {
                        SerializationVersion = serializationVersion,
                        Prefab = package.ReadString(),
                        Name = package.ReadString(),
                        Level = package.ReadInt(),
                        Health = package.ReadSingle(),
                        MaxHealth = package.ReadSingle(),
                        HasSaddle = package.ReadBool(),
                        Inventory = package.ReadString(),
                        LastFedAgeTicks = package.ReadLong(),
                        SpawnAgeTicks = package.ReadLong(),
                        StarProgress = package.ReadSingle(),
                        GrowthElapsed = package.ReadSingle(),
                        CllcEffect = package.ReadInt(),
                        SaddleStamina = package.ReadSingle(),
                        CllcInfusion = package.ReadString(),
                        CllcExtraEffect = package.ReadString(),
                        OdinHorseHasArmor = package.ReadBool(),
                        CuisineState = serializationVersion == 4
                            ? package.ReadString()
                            : string.Empty
                    };
                    // When version 4 data is rejected here, payload is reset to null before
                    // returning false.
                    if (serializationVersion == 4
                        && (package.GetPos() != package.Size()
                            || !FeedCuisineCompatibility.IsValidState(payload.CuisineState)))
                    {
                        payload = null;
                        return false;
                    }

                    // A blank Prefab returns false while payload stays set, so callers must go by
                    // the return value, not by whether payload is null.
                    return !string.IsNullOrWhiteSpace(payload.Prefab);
                }
                catch (Exception error)
                {
                    if (logWarnings)
                    {
                        FeedLikeGrandmaPlugin.Log.LogWarning("Failed to read FLG_TamingOrb payload: " + error.Message);
                    }

                    return false;
                }
            }
        }
    }
}
