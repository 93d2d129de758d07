/*
 * Turns YAML text into a RawFeedConfig whose root mapping holds "defaults", "foodNumbers" and any
 * number of prefab names, each mapped to a feeding rule. Parse walks the root keys and hands each
 * value to ParseDefaults, ParseFoodNumbers or ParseRule. Rule fields either go to tuple parsers,
 * which split the value with ReadTupleParts and convert each part with ParseFloat, ParseInt or
 * ParseBool, or to the food-list path: ParseFoodEntries, then the AddFoodEntry overloads, then
 * TryParseFoodToken. Bad structure or bad values add a message to the caller's warning or error
 * list through one shared Diagnostics wrapper, and parsing goes on with a fallback of 0, false,
 * null or an empty object. Numbers use invariant culture, and most are clamped to be non-negative.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using YamlDotNet.RepresentationModel;

namespace FeedLikeGrandma
{
    internal static class FeedingYamlParser
    {
        /// <summary>
        /// Always returns a config, even when errors were recorded, so callers must check the error
        /// list rather than rely on an exception. Only the first YAML document in the text is read.
        /// </summary>
        public static RawFeedConfig Parse(string yamlText, List<string> warnings, List<string> errors)
        {
            Diagnostics diagnostics = new Diagnostics(warnings, errors);
            RawFeedConfig config = new RawFeedConfig();

            // Blank or whitespace-only text gives an empty default config and adds no messages.
            if (string.IsNullOrWhiteSpace(yamlText))
                return config;

            YamlStream stream = new YamlStream();
            stream.Load(new StringReader(yamlText));

            // A stream with no documents, or a root that is a scalar or a sequence, gives null
            // here and is reported as one error.
            YamlMappingNode root = stream.Documents.Count == 0 ? null : stream.Documents[0].RootNode as YamlMappingNode;
            if (root == null)
            {
                diagnostics.Error("YAML root must be a mapping of defaults, foodNumbers, and prefab names.");
                return config;
            }

            foreach (var child in root.Children)
            {
                // Only "defaults" and "foodNumbers" are matched case-insensitively. Every other
                // non-empty key is treated as a prefab name and is stored with its trimmed
                // original casing.
                string key = ReadScalar(child.Key).Trim();
                if (key.Length == 0)
                {
                    diagnostics.Error(Location(child.Key) + ": top-level key cannot be empty.");
                    continue;
                }

                if (key.Equals("defaults", StringComparison.OrdinalIgnoreCase))
                {
                    ParseDefaults(config, child.Value, diagnostics);
                    continue;
                }

                if (key.Equals("foodNumbers", StringComparison.OrdinalIgnoreCase))
                {
                    ParseFoodNumbers(config.FoodNumbers, child.Value, "foodNumbers", diagnostics);
                    continue;
                }

                // The rule is parsed before the duplicate check, so errors inside an earlier and a
                // later definition are both reported, and the later one replaces the stored rule.
                RawFeedingRule rule = ParseRule(key, child.Value, diagnostics);
                if (config.Rules.ContainsKey(key))
                    diagnostics.Warning(Location(child.Key) + ": prefab '" + key + "' was defined more than once. The last definition won.");
                config.Rules[key] = rule;
            }

            return config;
        }

        /// <summary>
        /// Accepts only a "feed" field. If "feed" appears twice, the later value replaces
        /// config.Defaults. If it never appears, Defaults keeps whatever RawFeedConfig set up.
        /// </summary>
        private static void ParseDefaults(RawFeedConfig config, YamlNode node, Diagnostics diagnostics)
        {
            YamlMappingNode mapping = node as YamlMappingNode;
            if (mapping == null)
            {
                diagnostics.Error(Location(node) + ": defaults must be a mapping.");
                return;
            }

            foreach (var child in mapping.Children)
            {
                string field = ReadScalar(child.Key).Trim();
                if (field.Equals("feed", StringComparison.OrdinalIgnoreCase))
                    config.Defaults = ParseFeedValues(child.Value, "defaults.feed", diagnostics);
                else
                    diagnostics.Error(Location(child.Key) + ": unknown defaults field '" + field + "'.");
            }
        }

        /// <summary>
        /// The rule is returned even when the node is not a mapping, so the caller still stores an
        /// empty rule under the prefab name. Field names go through NormalizeField, so
        /// "mount_stamina", "Mount-Stamina" and "mountStamina" all reach the "mountstamina" case.
        /// </summary>
        private static RawFeedingRule ParseRule(string prefabName, YamlNode node, Diagnostics diagnostics)
        {
            RawFeedingRule rule = new RawFeedingRule { PrefabName = prefabName };
            YamlMappingNode mapping = node as YamlMappingNode;
            if (mapping == null)
            {
                diagnostics.Error(Location(node) + ": prefab '" + prefabName + "' must contain a mapping.");
                return rule;
            }

            foreach (var child in mapping.Children)
            {
                string field = ReadScalar(child.Key).Trim();
                string normalized = NormalizeField(field);

                switch (normalized)
                {
                    case "feed":
                        // Unlike the other tuple fields, a malformed feed value gives an empty
                        // RawFeedValues object rather than null.
                        rule.Feed = ParseFeedValues(child.Value, prefabName + ".feed", diagnostics);
                        break;
                    case "consumeitems":
                        // The flag is set before parsing, so even an empty list marks an override.
                        // Entries are appended to rule.Foods without clearing it, so a repeated
                        // consumeItems key merges into the earlier list, and same-name entries are
                        // replaced with a warning.
                        rule.HasConsumeItemsOverride = true;
                        ParseConsumeItems(rule, child.Value, diagnostics);
                        break;
                    case "levelupitems":
                        ParseLevelUpItems(rule, child.Value, prefabName + ".levelUpItems", diagnostics);
                        break;
                    case "tame":
                        rule.Tame = ParseTameValues(child.Value, prefabName + ".tame", diagnostics);
                        break;
                    case "procreation":
                        rule.Procreation = ParseProcreationValues(child.Value, prefabName + ".procreation", diagnostics);
                        break;
                    case "grow":
                        rule.Grow = ParseGrowValues(child.Value, prefabName + ".grow", diagnostics);
                        break;
                    case "egggrow":
                        rule.EggGrow = ParseEggGrowValues(child.Value, prefabName + ".eggGrow", diagnostics);
                        break;
                    case "mountstamina":
                        rule.MountStamina = ParseMountStaminaValues(child.Value, prefabName + ".mountStamina", diagnostics);
                        break;
                    case "restrictedbiome":
                    case "restrictedbiomes":
                        rule.HasRestrictedBiomeOverride = true;
                        // Clearing first makes a repeated biome field replace the earlier list.
                        // For example, "[Meadows, 'meadows', BlackForest]" becomes Meadows and
                        // BlackForest, because duplicates are dropped case-insensitively and the
                        // first spelling is kept.
                        rule.RestrictedBiomes.Clear();
                        rule.RestrictedBiomes.AddRange(ParseStringList(child.Value)
                            .Select(value => Unquote(value).Trim())
                            .Where(value => value.Length > 0)
                            .Distinct(StringComparer.OrdinalIgnoreCase));
                        break;
                    default:
                        diagnostics.Error(Location(child.Key) + ": unknown field '" + field + "' for prefab '" + prefabName + "'.");
                        break;
                }
            }

            return rule;
        }

        private static void ParseConsumeItems(RawFeedingRule rule, YamlNode node, Diagnostics diagnostics)
        {
            ParseFoodEntries(rule.Foods, rule.PrefabName, node, diagnostics);
        }

        /// <summary>
        /// A YAML sequence sends each child node to the node overload. Any other value is read as
        /// text by ParseStringList, and each resulting string uses the parent node for error
        /// locations.
        /// </summary>
        private static void ParseFoodEntries(List<RawFoodEntry> foods, string context, YamlNode node, Diagnostics diagnostics)
        {
            YamlSequenceNode sequence = node as YamlSequenceNode;
            if (sequence != null)
            {
                foreach (var entry in sequence.Children)
                    AddFoodEntry(foods, context, entry, diagnostics);
                return;
            }

            foreach (string entry in ParseStringList(node))
                AddFoodEntry(foods, context, entry, node, diagnostics);
        }

        /// <summary>
        /// Accepts three entry shapes. A one-pair mapping such as "- Raspberry: 3" is read as name
        /// and value. An inner sequence such as "- [Raspberry, 3]" uses its first two items and
        /// ignores the rest. Anything else is read as text and split at a comma.
        /// </summary>
        private static void AddFoodEntry(List<RawFoodEntry> foods, string context, YamlNode node, Diagnostics diagnostics)
        {
            YamlMappingNode mapping = node as YamlMappingNode;
            if (mapping != null && mapping.Children.Count == 1)
            {
                var first = mapping.Children.First();
                AddFoodEntry(foods, context, ReadScalar(first.Key).Trim(), ReadScalar(first.Value).Trim(), node, diagnostics);
                return;
            }

            YamlSequenceNode sequence = node as YamlSequenceNode;
            if (sequence != null)
            {
                List<string> parts = sequence.Children.Select(child => ReadScalar(child).Trim()).ToList();
                if (parts.Count >= 2)
                {
                    AddFoodEntry(foods, context, parts[0], parts[1], node, diagnostics);
                    return;
                }
            }

            AddFoodEntry(foods, context, ReadScalar(node).Trim(), node, diagnostics);
        }

        /// <summary>
        /// For text like "Raspberry, 3", the name is "Raspberry" and the value is "3". "'Bread,
        /// fresh'" is not split because its comma sits inside quotes, so the name is "Bread,
        /// fresh". In "A, 1, 2" only "1" is kept as the value.
        /// </summary>
        private static void AddFoodEntry(List<RawFoodEntry> foods, string context, string entryText, YamlNode node, Diagnostics diagnostics)
        {
            string foodName;
            string valueText = null;
            if (TrySplitCommaValue(entryText, out foodName, out string commaValue))
            {
                foodName = Unquote(foodName).Trim();
                valueText = commaValue;
            }
            else
            {
                foodName = Unquote(entryText).Trim();
            }

            AddFoodEntry(foods, context, foodName, valueText, node, diagnostics);
        }

        /// <summary>
        /// A null value means no explicit amount was given. An entry's identity is its prefab name,
        /// compared case-insensitively, plus its quality, so "Raspberry" and "Raspberry@2" are
        /// separate entries.
        /// </summary>
        private static void AddFoodEntry(List<RawFoodEntry> foods, string ruleName, string foodName, string valueText, YamlNode node, Diagnostics diagnostics)
        {
            if (string.IsNullOrWhiteSpace(foodName))
            {
                diagnostics.Error(Location(node) + ": food item name cannot be empty.");
                return;
            }

            // A bad "@quality" suffix was already reported inside TryParseFoodToken, so the entry
            // is skipped here without a second message.
            if (!TryParseFoodToken(foodName, node, diagnostics, out string prefabName, out int? requiredQuality))
                return;

            float? value = null;
            if (!string.IsNullOrWhiteSpace(valueText))
                value = Math.Max(0f, ParseFloat(valueText, ruleName + "." + FormatFoodKey(prefabName, requiredQuality), node, diagnostics));

            int existing = foods.FindIndex(entry =>
                entry.PrefabName.Equals(prefabName, StringComparison.OrdinalIgnoreCase) &&
                entry.RequiredQuality == requiredQuality);
            if (existing >= 0)
            {
                diagnostics.Warning(Location(node) + ": food '" + FormatFoodKey(prefabName, requiredQuality) + "' was defined more than once for '" + ruleName + "'. The last value won.");
                // The old entry is removed and the new one appended, so a redefined food moves to
                // the end of the list.
                foods.RemoveAt(existing);
            }

            foods.Add(new RawFoodEntry { PrefabName = prefabName, RequiredQuality = requiredQuality, Value = value });
        }

        /// <summary>
        /// Each key is a Character level and each value is a food list. A separate list is built
        /// for every key, so a repeated level replaces the earlier list instead of merging with it.
        /// </summary>
        private static void ParseLevelUpItems(RawFeedingRule rule, YamlNode node, string context, Diagnostics diagnostics)
        {
            YamlMappingNode mapping = node as YamlMappingNode;
            if (mapping == null)
            {
                diagnostics.Error(Location(node) + ": " + context + " must be a mapping of current Character level to consumeItems.");
                return;
            }

            foreach (var child in mapping.Children)
            {
                // A key that is not an integer is reported and becomes 0, and any value below 1 is
                // raised to 1. So "0", "-3" and "abc" all land on level 1 and can set off the
                // duplicate warning below.
                int level = Math.Max(1, ParseInt(child.Key, context + ".level", diagnostics));
                List<RawFoodEntry> foods = new List<RawFoodEntry>();
                // The context uses the clamped level, for example "Boar.levelUpItems.2".
                ParseFoodEntries(foods, string.Format("{0}.levelUpItems.{1}", rule.PrefabName, level), child.Value, diagnostics);

                if (rule.LevelUpItems.ContainsKey(level))
                {
                    diagnostics.Warning(string.Format(
                        "{0}: levelUpItems for Character level {1} was defined more than once for prefab '{2}'. The last definition won.",
                        Location(child.Key), level, rule.PrefabName));
                }

                rule.LevelUpItems[level] = foods;
            }
        }

        /// <summary>
        /// Only a sequence is accepted. "- Raspberry" stores 1, "- Raspberry, 3" stores 3, and "-
        /// Raspberry@2, 0.5" stores 0.5 under the key "Raspberry@2".
        /// </summary>
        private static void ParseFoodNumbers(Dictionary<string, float> foodNumbers, YamlNode node, string context, Diagnostics diagnostics)
        {
            YamlSequenceNode sequence = node as YamlSequenceNode;
            if (sequence != null)
            {
                foreach (var child in sequence.Children)
                    AddFoodNumber(foodNumbers, child, context, diagnostics);
                return;
            }

            diagnostics.Error(Location(node) + ": " + context + " must be a sequence. Use entries like '- Raspberry' or '- Raspberry, 3'.");
        }

        /// <summary>
        /// Each item is read as scalar text only. Unlike food entries, a repeated key overwrites
        /// the earlier number here with no warning.
        /// </summary>
        private static void AddFoodNumber(Dictionary<string, float> foodNumbers, YamlNode node, string context, Diagnostics diagnostics)
        {
            string text = ReadScalar(node).Trim();
            bool hasExplicitValue = TrySplitCommaValue(text, out string foodName, out string valueText);
            string prefabName;
            int? requiredQuality;
            if (!TryParseFoodToken(Unquote(hasExplicitValue ? foodName : text).Trim(), node, diagnostics, out prefabName, out requiredQuality))
                return;

            string key = FormatFoodKey(prefabName, requiredQuality);
            // A value that fails to parse is reported and stored as 0. Negative values are clamped
            // to 0.
            foodNumbers[key] = hasExplicitValue ? Math.Max(0f, ParseFloat(valueText, context + "." + key, node, diagnostics)) : 1f;
        }

        /// <summary>
        /// Builds the key shared by foodNumbers and the duplicate messages. ("Raspberry", 2) gives
        /// "Raspberry@2", and a null quality gives just "Raspberry". Invariant culture keeps the
        /// digits culture-independent.
        /// </summary>
        internal static string FormatFoodKey(string prefabName, int? requiredQuality)
        {
            return requiredQuality.HasValue
                ? prefabName + "@" + requiredQuality.Value.ToString(CultureInfo.InvariantCulture)
                : prefabName;
        }

        /// <summary>
        /// Splits at the last '@', so "Odd@Name@3" gives the base "Odd@Name" with quality 3. A name
        /// with no '@' passes through unquoted and trimmed, with a null quality.
        /// </summary>
        private static bool TryParseFoodToken(string foodName, YamlNode node, Diagnostics diagnostics, out string prefabName, out int? requiredQuality)
        {
            prefabName = Unquote(foodName).Trim();
            requiredQuality = null;
            if (prefabName.Length == 0)
            {
                diagnostics.Error(Location(node) + ": food item name cannot be empty.");
                return false;
            }

            int separator = prefabName.LastIndexOf('@');
            if (separator < 0)
                return true;

            string basePrefab = prefabName.Substring(0, separator).Trim();
            string qualityText = prefabName.Substring(separator + 1).Trim();
            int quality;
            // "Raspberry@0", "Raspberry@" and "@2" all fail here. The error quotes the text as it
            // was written, and the caller skips the entry.
            if (basePrefab.Length == 0 || !int.TryParse(qualityText, NumberStyles.Integer, CultureInfo.InvariantCulture, out quality) || quality <= 0)
            {
                diagnostics.Error(Location(node) + ": food item '" + foodName + "' must use ItemName@quality with a positive integer quality.");
                prefabName = string.Empty;
                return false;
            }

            prefabName = basePrefab;
            requiredQuality = quality;
            return true;
        }

        /// <summary>
        /// Accepts a YAML sequence, "[1, 2, 3, 4, 5]" or "1, 2, 3, 4, 5". The count must be exactly
        /// five. Each value that fails to parse becomes 0 after an error, and negative values are
        /// clamped to 0.
        /// </summary>
        private static RawFeedValues ParseFeedValues(YamlNode node, string field, Diagnostics diagnostics)
        {
            List<string> parts = ReadTupleParts(node);
            if (parts.Count != 5)
            {
                diagnostics.Error(Location(node) + ": field '" + field + "' must contain 5 values: levelupconstant, tamingconstant, growthconstant, healconstant, fedconstant.");
                return new RawFeedValues();
            }

            return new RawFeedValues
            {
                LevelUpConstant = Math.Max(0f, ParseFloat(parts[0], field + ".levelupconstant", node, diagnostics)),
                TamingConstant = Math.Max(0f, ParseFloat(parts[1], field + ".tamingconstant", node, diagnostics)),
                GrowthConstant = Math.Max(0f, ParseFloat(parts[2], field + ".growthconstant", node, diagnostics)),
                HealConstant = Math.Max(0f, ParseFloat(parts[3], field + ".healconstant", node, diagnostics)),
                FedConstant = Math.Max(0f, ParseFloat(parts[4], field + ".fedconstant", node, diagnostics))
            };
        }

        /// <summary>
        /// "[300, 600, no, yes]" gives FedDuration 300, TamingTime 600, StartsTamed false and
        /// Commandable true. A wrong count gives null, which leaves the rule without tame values.
        /// </summary>
        private static RawTameValues ParseTameValues(YamlNode node, string field, Diagnostics diagnostics)
        {
            List<string> parts = ReadTupleParts(node);
            if (parts.Count != 4)
            {
                diagnostics.Error(Location(node) + ": field '" + field + "' must contain 4 values: fedDuration, tamingTime, startsTamed, commandable.");
                return null;
            }

            return new RawTameValues
            {
                FedDuration = Math.Max(0f, ParseFloat(parts[0], field + ".fedDuration", node, diagnostics)),
                TamingTime = Math.Max(0f, ParseFloat(parts[1], field + ".tamingTime", node, diagnostics)),
                StartsTamed = ParseBool(parts[2], field + ".startsTamed", node, diagnostics),
                Commandable = ParseBool(parts[3], field + ".commandable", node, diagnostics)
            };
        }

        /// <summary>
        /// maxCreatures is parsed as an integer, so "2.5" is reported and becomes 0, while
        /// totalCheckRange accepts decimals.
        /// </summary>
        private static RawProcreationValues ParseProcreationValues(YamlNode node, string field, Diagnostics diagnostics)
        {
            List<string> parts = ReadTupleParts(node);
            if (parts.Count != 2)
            {
                diagnostics.Error(Location(node) + ": field '" + field + "' must contain 2 values: maxCreatures, totalCheckRange.");
                return null;
            }

            return new RawProcreationValues
            {
                MaxCreatures = Math.Max(0, ParseInt(parts[0], field + ".maxCreatures", node, diagnostics)),
                TotalCheckRange = Math.Max(0f, ParseFloat(parts[1], field + ".totalCheckRange", node, diagnostics))
            };
        }

        /// <summary>
        /// A bare "120" has no comma and yields one part. An empty value also yields one empty
        /// part, which then fails as a number and becomes 0.
        /// </summary>
        private static RawGrowValues ParseGrowValues(YamlNode node, string field, Diagnostics diagnostics)
        {
            List<string> parts = ReadTupleParts(node);
            if (parts.Count != 1)
            {
                diagnostics.Error(Location(node) + ": field '" + field + "' must contain 1 value: growTime.");
                return null;
            }

            return new RawGrowValues { GrowTime = Math.Max(0f, ParseFloat(parts[0], field + ".growTime", node, diagnostics)) };
        }

        private static RawEggGrowValues ParseEggGrowValues(YamlNode node, string field, Diagnostics diagnostics)
        {
            List<string> parts = ReadTupleParts(node);
            if (parts.Count != 1)
            {
                diagnostics.Error(Location(node) + ": field '" + field + "' must contain 1 value: growTime.");
                return null;
            }

            return new RawEggGrowValues { GrowTime = Math.Max(0f, ParseFloat(parts[0], field + ".growTime", node, diagnostics)) };
        }

        private static RawMountStaminaValues ParseMountStaminaValues(YamlNode node, string field, Diagnostics diagnostics)
        {
            List<string> parts = ReadTupleParts(node);
            if (parts.Count != 3)
            {
                diagnostics.Error(Location(node) + ": field '" + field + "' must contain 3 values: attackStaminaCost, jumpStaminaCost, attackCooldown.");
                return null;
            }

            return new RawMountStaminaValues
            {
                AttackStaminaCost = Math.Max(0f, ParseFloat(parts[0], field + ".attackStaminaCost", node, diagnostics)),
                JumpStaminaCost = Math.Max(0f, ParseFloat(parts[1], field + ".jumpStaminaCost", node, diagnostics)),
                AttackCooldown = Math.Max(0f, ParseFloat(parts[2], field + ".attackCooldown", node, diagnostics))
            };
        }

        /// <summary>
        /// Unlike ReadTupleParts, this drops empty items, and it splits at commas only inside
        /// brackets. "[A, B]" gives two items, but "A, B" stays one item that the food-entry path
        /// later splits into name and value.
        /// </summary>
        private static List<string> ParseStringList(YamlNode node)
        {
            YamlSequenceNode sequence = node as YamlSequenceNode;
            if (sequence != null)
                return sequence.Children.Select(child => ReadScalar(child).Trim()).Where(value => value.Length > 0).ToList();

            string text = ReadScalar(node).Trim();
            if (text.Length == 0)
                return new List<string>();

            if (text.StartsWith("[", StringComparison.Ordinal) && text.EndsWith("]", StringComparison.Ordinal))
                return SplitCommaText(text.Substring(1, text.Length - 2)).Select(part => Unquote(part).Trim()).Where(value => value.Length > 0).ToList();

            return new List<string> { Unquote(text) };
        }

        /// <summary>
        /// Empty parts are kept so positions stay fixed. "1,,3" gives three parts, and the empty
        /// middle one is then reported as not a number. Outer brackets are optional.
        /// </summary>
        private static List<string> ReadTupleParts(YamlNode node)
        {
            YamlSequenceNode sequence = node as YamlSequenceNode;
            if (sequence != null)
                return sequence.Children.Select(child => ReadScalar(child).Trim()).ToList();

            string text = ReadScalar(node).Trim();
            if (text.StartsWith("[", StringComparison.Ordinal) && text.EndsWith("]", StringComparison.Ordinal))
                text = text.Substring(1, text.Length - 2);

            return SplitCommaText(text).Select(part => Unquote(part).Trim()).ToList();
        }

        private static int ParseInt(YamlNode node, string field, Diagnostics diagnostics)
        {
            return ParseInt(ReadScalar(node), field, node, diagnostics);
        }

        /// <summary>
        /// Quoted numbers such as "'5'" are accepted after unquoting. On failure it records an
        /// error and returns 0, which callers then clamp.
        /// </summary>
        private static int ParseInt(string valueText, string field, YamlNode node, Diagnostics diagnostics)
        {
            int result;
            if (int.TryParse(Unquote(valueText).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
                return result;

            diagnostics.Error(Location(node) + ": field '" + field + "' must be an integer.");
            return 0;
        }

        private static float ParseFloat(YamlNode node, string field, Diagnostics diagnostics)
        {
            return ParseFloat(ReadScalar(node), field, node, diagnostics);
        }

        /// <summary>
        /// NumberStyles.Float allows a sign, a decimal point and an exponent, so "1e3" gives 1000.
        /// The check below is needed because invariant culture also accepts "NaN" and "Infinity"
        /// text, and those are turned into an error and 0.
        /// </summary>
        private static float ParseFloat(string valueText, string field, YamlNode node, Diagnostics diagnostics)
        {
            float result;
            if (float.TryParse(Unquote(valueText).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
            {
                if (float.IsNaN(result) || float.IsInfinity(result))
                {
                    diagnostics.Error(Location(node) + ": field '" + field + "' must be a finite number.");
                    return 0f;
                }
                return result;
            }

            diagnostics.Error(Location(node) + ": field '" + field + "' must be a number.");
            return 0f;
        }

        /// <summary>
        /// bool.TryParse covers "true" and "false" in any casing. The switch adds yes/no, on/off,
        /// 1/0 and y/n. Anything else is reported and read as false.
        /// </summary>
        private static bool ParseBool(string valueText, string field, YamlNode node, Diagnostics diagnostics)
        {
            string value = Unquote(valueText).Trim();
            bool result;
            if (bool.TryParse(value, out result))
                return result;

            switch (value.ToLowerInvariant())
            {
                case "yes":
                case "on":
                case "1":
                case "y":
                    return true;
                case "no":
                case "off":
                case "0":
                case "n":
                    return false;
            }

            diagnostics.Error(Location(node) + ": field '" + field + "' must be true or false.");
            return false;
        }

        private static string ReadScalar(YamlNode node)
        {
            YamlScalarNode scalar = node as YamlScalarNode;
            // A scalar with a null value, such as an empty "key:", is read as "". Non-scalar nodes
            // fall back to their ToString text.
            return scalar == null ? (node.ToString() ?? string.Empty) : scalar.Value ?? string.Empty;
        }

        private static string NormalizeField(string field)
        {
            return field.Replace("_", string.Empty)
                .Replace("-", string.Empty)
                .Trim()
                .ToLowerInvariant();
        }

        /// <summary>
        /// Returns true only when there are at least two comma parts and the first part is not
        /// empty. Anything after the second part is ignored, so ", 3" returns false.
        /// </summary>
        private static bool TrySplitCommaValue(string text, out string key, out string value)
        {
            List<string> parts = SplitCommaText(text);
            if (parts.Count < 2)
            {
                key = string.Empty;
                value = string.Empty;
                return false;
            }

            key = parts[0].Trim();
            value = parts[1].Trim();
            return key.Length > 0;
        }

        /// <summary>
        /// The split respects quotes: a comma inside '...' or "..." does not split, and an
        /// apostrophe inside double quotes does not toggle single-quote mode. There is always at
        /// least one part, so "" gives [""] and "a," gives ["a", ""]. Quotes are left for Unquote
        /// to strip.
        /// </summary>
        private static List<string> SplitCommaText(string text)
        {
            List<string> parts = new List<string>();
            bool inSingleQuotes = false;
            bool inDoubleQuotes = false;
            int start = 0;

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\'' && !inDoubleQuotes)
                    inSingleQuotes = !inSingleQuotes;
                else if (c == '"' && !inSingleQuotes)
                    inDoubleQuotes = !inDoubleQuotes;
                else if (c == ',' && !inSingleQuotes && !inDoubleQuotes)
                {
                    parts.Add(text.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }

            parts.Add(text.Substring(start).Trim());
            return parts;
        }

        /// <summary>
        /// Strips one matching pair of outer quotes and turns each doubled apostrophe into a single
        /// one, so "'Grandma''s Pie'" becomes "Grandma's Pie". Text with unmatched quotes, or
        /// shorter than two characters, is returned trimmed.
        /// </summary>
        private static string Unquote(string text)
        {
            text = text.Trim();
            if (text.Length >= 2)
            {
                if ((text[0] == '"' && text[text.Length - 1] == '"') || (text[0] == '\'' && text[text.Length - 1] == '\''))
                    return text.Substring(1, text.Length - 2).Replace("''", "'");
            }
            return text;
        }

        private static string Location(YamlNode node)
        {
            // Error messages start with "Line N" from the node's start mark, or with "YAML" when
            // no positive line is known.
            return node.Start.Line <= 0 ? "YAML" : "Line " + node.Start.Line;
        }

        /// <summary>
        /// Holds references to the caller's own lists, so messages appear there in the order they
        /// are found. Both lists must be non-null, because Add is called on them directly.
        /// </summary>
        private sealed class Diagnostics
        {
            private readonly List<string> _warnings;
            private readonly List<string> _errors;

            internal Diagnostics(List<string> warnings, List<string> errors)
            {
                _warnings = warnings;
                _errors = errors;
            }

            internal void Warning(string message)
            {
                _warnings.Add(message);
            }

            internal void Error(string message)
            {
                _errors.Add(message);
            }
        }
    }
}
