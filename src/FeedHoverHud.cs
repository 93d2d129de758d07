/*
 * Draws rows of food icons above a creature's hover text, and extends the game's hover texts
 * through Harmony postfixes. The crosshair postfix hands the player to FeedSystem after each
 * crosshair update. Update is the entry point: it takes the Hud and the rows to show, and keeps
 * one HoverFoodIconHud for each Hud and root object, rebuilding it when either changes.
 * HoverFoodIconHud owns a vertical stack of two horizontal rows: a level-up row with a trailing
 * text label, and a daily row. The HoverFoodIcon objects in those rows are pooled and only ever
 * grow in number. Each layer caches what it last drew and skips work when nothing it compares has
 * changed, and Shutdown drops the UI and the cached font.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FeedLikeGrandma
{
    /// <summary>
    /// Carries the two food lists to draw and the creature level used for the level-up label. Show
    /// compares the lists by reference, so a list whose contents change under the same instance is
    /// not redrawn unless the level, language or icon size also changes.
    /// </summary>
    internal readonly struct FeedHoverFoodRows
    {
        internal FeedHoverFoodRows(
            IReadOnlyList<ResolvedFoodEntry> levelUpFoods,
            IReadOnlyList<ResolvedFoodEntry> dailyFoods,
            int currentLevel)
        {
            LevelUpFoods = levelUpFoods;
            DailyFoods = dailyFoods;
            CurrentLevel = currentLevel;
        }

        internal IReadOnlyList<ResolvedFoodEntry> LevelUpFoods { get; }

        internal IReadOnlyList<ResolvedFoodEntry> DailyFoods { get; }

        internal int CurrentLevel { get; }

        /// <summary>
        /// Sum of both row lengths; Update treats zero as nothing to show and hides the icons. Both
        /// lists must be non-null, since Count is read on each.
        /// </summary>
        internal int TotalCount
        {
            get { return this.LevelUpFoods.Count + this.DailyFoods.Count; }
        }
    }

    internal static class FeedHoverHud
    {
        /// <summary>
        /// Horizontal gap between neighboring icons in a row, applied when a row is created and
        /// again on each redraw.
        /// </summary>
        private const float IconSpacing = 6f;

        /// <summary>
        /// Vertical lift added above the hover text's top-left corner, so with the root's
        /// bottom-left pivot the icon stack starts 6 units above the text; also the y of the
        /// fallback position when no hover text is found.
        /// </summary>
        private const float IconOffsetY = 6f;

        /// <summary>
        /// Font found by ResolveHudFont, kept until Shutdown clears it.
        /// </summary>
        private static TMP_FontAsset _cachedHudFont;

        /// <summary>
        /// The single live icon HUD; Update creates it lazily and replaces it through DestroyHud
        /// when its Hud or root object changes.
        /// </summary>
        private static HoverFoodIconHud _hud;

        /// <summary>
        /// Called with the current Hud and the rows for the hovered creature, or null when there
        /// are none. A missing Hud or root destroys the icons. A Hud that differs from the one the
        /// icons were built for causes a rebuild first. Null or empty rows then only hide the root,
        /// keeping the built objects for reuse.
        /// </summary>
        internal static void Update(Hud hud, FeedHoverFoodRows? rows)
        {
            if (hud == null || hud.m_rootObject == null)
            {
                DestroyHud();
                return;
            }

            if (_hud == null || !_hud.IsValidFor(hud))
            {
                DestroyHud();
                _hud = new HoverFoodIconHud(hud);
            }

            if (!rows.HasValue || rows.Value.TotalCount == 0)
            {
                _hud.Hide();
                return;
            }

            _hud.Show(rows.Value);
        }

        internal static void Shutdown()
        {
            // Forgetting the font as well means a later Update resolves it again from scratch.
            DestroyHud();
            _cachedHudFont = null;
        }

        private static void DestroyHud()
        {
            // Destroying the root GameObject also removes every row, icon and label parented under
            // it.
            _hud?.Destroy();
            _hud = null;
        }

        /// <summary>
        /// Copies the font and shared material from the preferred text when it has a font, so new
        /// text matches the game's hover name. Otherwise it falls back to ResolveHudFont and leaves
        /// the material unchanged. A null result there leaves the target's own font in place.
        /// </summary>
        private static void ApplyHudFont(TMP_Text target, TMP_Text preferred = null)
        {
            if (preferred != null && preferred.font != null)
            {
                target.font = preferred.font;
                if (preferred.fontSharedMaterial != null)
                {
                    target.fontSharedMaterial = preferred.fontSharedMaterial;
                }

                return;
            }

            TMP_FontAsset font = ResolveHudFont();
            if (font != null)
            {
                target.font = font;
            }
        }

        /// <summary>
        /// Tries sources in a fixed order and caches the first hit: the hover name's font, a loaded
        /// font asset with the exact name below, the TextMeshPro default, the font of any loaded
        /// text, then any loaded font asset. Returns null without caching when none exists, so the
        /// search repeats on the next call.
        /// </summary>
        private static TMP_FontAsset ResolveHudFont()
        {
            if (_cachedHudFont != null)
            {
                return _cachedHudFont;
            }

            if (Hud.instance != null && Hud.instance.m_hoverName != null && Hud.instance.m_hoverName.font != null)
            {
                return _cachedHudFont = Hud.instance.m_hoverName.font;
            }

            // FindObjectsOfTypeAll also returns loaded assets that are not in the scene, and this
            // same array is reused by the last fallback loop below.
            TMP_FontAsset[] fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            for (int i = 0; i < fonts.Length; i++)
            {
                TMP_FontAsset font = fonts[i];
                if (font != null && font.name == "Valheim-AveriaSansLibre")
                {
                    return _cachedHudFont = font;
                }
            }

            if (TMP_Settings.defaultFontAsset != null)
            {
                return _cachedHudFont = TMP_Settings.defaultFontAsset;
            }

            TMP_Text[] texts = Resources.FindObjectsOfTypeAll<TMP_Text>();
            for (int i = 0; i < texts.Length; i++)
            {
                TMP_Text text = texts[i];
                if (text != null && text.font != null)
                {
                    return _cachedHudFont = text.font;
                }
            }

            for (int i = 0; i < fonts.Length; i++)
            {
                if (fonts[i] != null)
                {
                    return _cachedHudFont = fonts[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Float equality with a fixed tolerance of 0.001. A NaN on either side makes the result
        /// false, which the icon cache relies on for its first draw.
        /// </summary>
        private static bool Approximately(float left, float right)
        {
            return Mathf.Abs(left - right) < 0.001f;
        }

        /// <summary>
        /// One instance per Hud: a root with a vertical layout holding the level-up row above the
        /// daily row, each shrunk to its preferred size. The _shown fields record what the last
        /// Show drew, so unchanged frames skip rebuilding, and _nextAnchorUpdateTime throttles
        /// repositioning.
        /// </summary>
        private sealed class HoverFoodIconHud
        {
            private readonly Hud _ownerHud;
            private readonly GameObject _ownerRoot;
            private readonly GameObject _root;
            private readonly RectTransform _rootTransform;
            private readonly GameObject _levelUpRow;
            private readonly RectTransform _levelUpRowTransform;
            private readonly List<HoverFoodIcon> _levelUpIcons = new List<HoverFoodIcon>();
            private readonly HoverFoodRowLabel _levelUpLabel;
            private readonly GameObject _dailyRow;
            private readonly RectTransform _dailyRowTransform;
            private readonly List<HoverFoodIcon> _dailyIcons = new List<HoverFoodIcon>();
            private IReadOnlyList<ResolvedFoodEntry> _shownLevelUpFoods;
            private IReadOnlyList<ResolvedFoodEntry> _shownDailyFoods;
            private int _shownCurrentLevel;
            private string _shownLanguage = string.Empty;
            private float _shownIconSize = -1f;
            /// <summary>
            /// False until the first redraw, which forces Show to build content even if every
            /// compared value happens to match the initial defaults.
            /// </summary>
            private bool _contentShown;
            /// <summary>
            /// Measured in unscaled time, so repositioning keeps its pace while game time is paused
            /// or slowed.
            /// </summary>
            private float _nextAnchorUpdateTime;

            /// <summary>
            /// Builds the object tree under the Hud's root with center anchors and a bottom-left
            /// pivot, so the anchored position names where the stack's lower-left corner sits. The
            /// level-up label is created right after its row and before any icon. The root and both
            /// rows start inactive until Show.
            /// </summary>
            internal HoverFoodIconHud(Hud ownerHud)
            {
                _ownerHud = ownerHud;
                _ownerRoot = ownerHud.m_rootObject;
                _root = new GameObject(
                    "FeedLikeGrandmaHoverIcons",
                    typeof(RectTransform),
                    typeof(VerticalLayoutGroup),
                    typeof(ContentSizeFitter));
                _rootTransform = _root.GetComponent<RectTransform>();
                _rootTransform.SetParent(_ownerRoot.transform, false);
                _rootTransform.anchorMin = new Vector2(0.5f, 0.5f);
                _rootTransform.anchorMax = new Vector2(0.5f, 0.5f);
                _rootTransform.pivot = new Vector2(0f, 0f);

                VerticalLayoutGroup layout = _root.GetComponent<VerticalLayoutGroup>();
                layout.childAlignment = TextAnchor.UpperLeft;
                layout.childForceExpandWidth = false;
                layout.childForceExpandHeight = false;
                layout.spacing = GetRowSpacing();

                ContentSizeFitter fitter = _root.GetComponent<ContentSizeFitter>();
                fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
                fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

                _levelUpRow = CreateRow("LevelUp", _rootTransform, out _levelUpRowTransform);
                _levelUpLabel = HoverFoodRowLabel.Create(_levelUpRowTransform);
                _dailyRow = CreateRow("Daily", _rootTransform, out _dailyRowTransform);
                _root.SetActive(false);
            }

            /// <summary>
            /// Valid only while the same Hud and the same root object it was built under are
            /// current and its own root still exists. Unity's overloaded equality makes destroyed
            /// objects compare equal to null here.
            /// </summary>
            internal bool IsValidFor(Hud hud)
            {
                return hud != null &&
                       _ownerHud == hud &&
                       _ownerRoot == hud.m_rootObject &&
                       _root != null &&
                       _rootTransform != null;
            }

            /// <summary>
            /// Redraws content only when a compared value changed. It repositions whenever the root
            /// was inactive or content changed, and otherwise at most every 0.1 seconds. It then
            /// activates the root. Validity is checked against Hud.instance, so nothing happens
            /// when the Hud passed to Update is not the current instance.
            /// </summary>
            internal void Show(FeedHoverFoodRows rows)
            {
                if (!IsValidFor(Hud.instance))
                {
                    return;
                }

                // Language and icon size are part of the comparison because the label text is
                // localized and every icon and label is sized from iconSize.
                float iconSize = FeedLikeGrandmaPlugin.FoodIconSize.Value;
                string language = Localization.instance == null
                    ? string.Empty
                    : Localization.instance.GetSelectedLanguage();
                bool contentChanged = !_contentShown ||
                                      !ReferenceEquals(_shownLevelUpFoods, rows.LevelUpFoods) ||
                                      !ReferenceEquals(_shownDailyFoods, rows.DailyFoods) ||
                                      _shownCurrentLevel != rows.CurrentLevel ||
                                      !string.Equals(_shownLanguage, language, StringComparison.Ordinal) ||
                                      !Approximately(_shownIconSize, iconSize);
                if (contentChanged)
                {
                    _root.GetComponent<VerticalLayoutGroup>().spacing = GetRowSpacing();
                    // At level 2 the label is formatted with "2" and "3", the current and next
                    // level. At level 0 or below it is empty, which hides the label.
                    string levelUpLabel = rows.CurrentLevel > 0
                        ? FeedLocalization.Format(
                            "$flg_food_icon_level_label",
                            rows.CurrentLevel.ToString(CultureInfo.InvariantCulture),
                            (rows.CurrentLevel + 1).ToString(CultureInfo.InvariantCulture))
                        : string.Empty;
                    // Only the level-up row gets a label; the daily row passes null, which ShowRow
                    // skips.
                    ShowRow(_levelUpRow, _levelUpRowTransform, _levelUpIcons, rows.LevelUpFoods, _levelUpLabel, levelUpLabel, iconSize);
                    ShowRow(_dailyRow, _dailyRowTransform, _dailyIcons, rows.DailyFoods, null, string.Empty, iconSize);
                    _shownLevelUpFoods = rows.LevelUpFoods;
                    _shownDailyFoods = rows.DailyFoods;
                    _shownCurrentLevel = rows.CurrentLevel;
                    _shownLanguage = language;
                    _shownIconSize = iconSize;
                    _contentShown = true;
                }

                // Hover text can move or change width while the same content is shown, so the
                // anchor is refreshed on a timer and not only on content changes.
                if (!_root.activeSelf || contentChanged || Time.unscaledTime >= _nextAnchorUpdateTime)
                {
                    _rootTransform.anchoredPosition = GetHoverTextIconAnchor();
                    _nextAnchorUpdateTime = Time.unscaledTime + 0.1f;
                }

                SetActiveIfChanged(_root, rows.TotalCount > 0);
            }

            internal void Hide()
            {
                SetActiveIfChanged(_root, false);
            }

            internal void Destroy()
            {
                if (_root != null)
                {
                    // Unity completes the destruction at the end of the frame, and the children go
                    // with the root.
                    UnityEngine.Object.Destroy(_root);
                }
            }

            /// <summary>
            /// Rows shrink to their content like the root, but lay children out left to right,
            /// vertically centered, and start hidden.
            /// </summary>
            private static GameObject CreateRow(string name, RectTransform parent, out RectTransform rowTransform)
            {
                GameObject row = new GameObject(
                    "FeedLikeGrandma" + name + "FoodRow",
                    typeof(RectTransform),
                    typeof(HorizontalLayoutGroup),
                    typeof(ContentSizeFitter));
                rowTransform = row.GetComponent<RectTransform>();
                rowTransform.SetParent(parent, false);

                HorizontalLayoutGroup layout = row.GetComponent<HorizontalLayoutGroup>();
                layout.childAlignment = TextAnchor.MiddleLeft;
                layout.childForceExpandWidth = false;
                layout.childForceExpandHeight = false;
                layout.spacing = IconSpacing;

                ContentSizeFitter fitter = row.GetComponent<ContentSizeFitter>();
                fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
                fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
                row.SetActive(false);
                return row;
            }

            /// <summary>
            /// Grows the icon pool to the number of foods, then shows the first foods.Count icons
            /// with their entries and hides the rest; with 5 icons pooled and 3 foods, icons 3 and
            /// 4 are hidden. The row is active only when it has foods, so an empty level-up row
            /// hides its label along with it.
            /// </summary>
            private static void ShowRow(
                GameObject rowObject,
                RectTransform rowTransform,
                List<HoverFoodIcon> icons,
                IReadOnlyList<ResolvedFoodEntry> foods,
                HoverFoodRowLabel label,
                string labelText,
                float iconSize)
            {
                if (rowObject is null || rowTransform is null)
                {
                    return;
                }

                EnsureIconCount(rowTransform, icons, foods.Count);
                rowObject.GetComponent<HorizontalLayoutGroup>().spacing = IconSpacing;
                for (int i = 0; i < icons.Count; i++)
                {
                    bool active = i < foods.Count;
                    SetActiveIfChanged(icons[i].GameObject, active);
                    if (active)
                    {
                        icons[i].RectTransform.sizeDelta = Vector2.one * iconSize;
                        icons[i].SetFood(foods[i], iconSize);
                    }
                }

                // The label updates after the icons and moves itself to the end of the row, so it
                // stays on the right even when new icons were just appended.
                label?.SetText(labelText, iconSize);
                SetActiveIfChanged(rowObject, foods.Count > 0);
            }

            /// <summary>
            /// Only ever adds; surplus icons stay in the list and are hidden by ShowRow. Each new
            /// icon is named by its index in the pool.
            /// </summary>
            private static void EnsureIconCount(RectTransform parent, List<HoverFoodIcon> icons, int count)
            {
                while (icons.Count < count)
                {
                    icons.Add(HoverFoodIcon.Create(parent, icons.Count));
                }
            }

            /// <summary>
            /// With the 6-unit gap this returns 6 × 0.35 = 2.1, and it is never less than 1.
            /// </summary>
            private static float GetRowSpacing()
            {
                const float defaultGap = 6f;
                return Mathf.Max(1f, defaultGap * 0.35f);
            }

            /// <summary>
            /// Skips the call when the state already matches; a null object is ignored.
            /// </summary>
            private static void SetActiveIfChanged(GameObject gameObject, bool active)
            {
                if (gameObject != null && gameObject.activeSelf != active)
                {
                    gameObject.SetActive(active);
                }
            }

            /// <summary>
            /// Finds the top-left of the rendered hover text in the Hud root's local space, lifted
            /// by IconOffsetY. Falls back to (0, 6) when the Hud, its hover text or a RectTransform
            /// is missing.
            /// </summary>
            private static Vector2 GetHoverTextIconAnchor()
            {
                Hud hud = Hud.instance;
                if (hud == null || hud.m_hoverName == null || hud.m_rootObject == null)
                {
                    return new Vector2(0f, IconOffsetY);
                }

                RectTransform parent = hud.m_rootObject.transform as RectTransform;
                RectTransform hoverRect = hud.m_hoverName.rectTransform;
                if (parent == null || hoverRect == null)
                {
                    return new Vector2(0f, IconOffsetY);
                }

                // Forces TextMeshPro to rebuild its mesh, so textBounds reflects the text set this
                // frame and not an older layout.
                hud.m_hoverName.ForceMeshUpdate();
                Bounds textBounds = hud.m_hoverName.textBounds;
                Vector3 hoverTextTopLeft;
                // Bounds with near-zero size, as for empty text, give no usable corner, so the
                // rect's own world corners are used instead; index 1 of GetWorldCorners is the
                // top-left.
                if (textBounds.size.sqrMagnitude > 0.001f)
                {
                    // textBounds is in the hover text's local space, so its left and top edges are
                    // turned into a world point first.
                    hoverTextTopLeft = hoverRect.TransformPoint(new Vector3(
                        textBounds.min.x,
                        textBounds.max.y,
                        0f));
                }
                else
                {
                    Vector3[] corners = new Vector3[4];
                    hoverRect.GetWorldCorners(corners);
                    hoverTextTopLeft = corners[1];
                }

                // Converting the world point into the root's local space gives coordinates in the
                // space the icon root is parented in.
                Vector3 localPoint = parent.InverseTransformPoint(hoverTextTopLeft);
                return new Vector2(
                    localPoint.x,
                    localPoint.y + IconOffsetY);
            }

        }

        /// <summary>
        /// The orange bold text at the end of the level-up row, sized from the icon size and cached
        /// by text and size.
        /// </summary>
        private sealed class HoverFoodRowLabel
        {
            private readonly GameObject _gameObject;
            private readonly RectTransform _rectTransform;
            private readonly TextMeshProUGUI _text;
            private readonly LayoutElement _layoutElement;
            private string _lastText = string.Empty;
            /// <summary>
            /// -1 never matches a real icon size, so the first non-empty text always lays out.
            /// </summary>
            private float _lastIconSize = -1f;

            private HoverFoodRowLabel(
                GameObject gameObject,
                RectTransform rectTransform,
                TextMeshProUGUI text,
                LayoutElement layoutElement)
            {
                _gameObject = gameObject;
                _rectTransform = rectTransform;
                _text = text;
                _layoutElement = layoutElement;
            }

            /// <summary>
            /// Creates the label under the given row with auto-sizing between 8 and 18, no wrapping
            /// and no raycasts. It uses the hover name's font when present and adds a dark shadow
            /// one unit down and to the right.
            /// </summary>
            internal static HoverFoodRowLabel Create(RectTransform parent)
            {
                GameObject labelObject = new GameObject(
                    "FeedLikeGrandmaLevelUpLabel",
                    typeof(RectTransform),
                    typeof(CanvasRenderer),
                    typeof(LayoutElement));
                RectTransform labelTransform = labelObject.GetComponent<RectTransform>();
                labelTransform.SetParent(parent, false);
                TextMeshProUGUI text = labelObject.AddComponent<TextMeshProUGUI>();
                text.alignment = TextAlignmentOptions.MidlineLeft;
                text.color = new Color(1f, 0.62f, 0.16f, 1f);
                text.enableAutoSizing = true;
                text.fontSizeMin = 8f;
                text.fontSizeMax = 18f;
                text.fontStyle = FontStyles.Bold;
                text.textWrappingMode = TextWrappingModes.NoWrap;
                text.raycastTarget = false;
                ApplyHudFont(text, Hud.instance != null ? Hud.instance.m_hoverName : null);

                Shadow shadow = labelObject.AddComponent<Shadow>();
                shadow.effectColor = new Color(0f, 0f, 0f, 0.9f);
                shadow.effectDistance = new Vector2(1f, -1f);

                return new HoverFoodRowLabel(
                    labelObject,
                    labelTransform,
                    text,
                    labelObject.GetComponent<LayoutElement>());
            }

            /// <summary>
            /// Hides the label for null, empty or whitespace text, and clears the cache so the next
            /// real text lays out again. Otherwise it sets the font to 34% of the icon size,
            /// clamped to 8..18; 32 gives 10.88 and 64 gives 18. It then measures the text and
            /// fixes the width to the rounded-up preferred width, with a height of at least the
            /// icon size.
            /// </summary>
            internal void SetText(string text, float iconSize)
            {
                bool active = !string.IsNullOrWhiteSpace(text);
                if (_gameObject.activeSelf != active)
                {
                    _gameObject.SetActive(active);
                }

                if (!active)
                {
                    _lastText = string.Empty;
                    _lastIconSize = -1f;
                    return;
                }

                if (string.Equals(_lastText, text, StringComparison.Ordinal) &&
                    Approximately(_lastIconSize, iconSize))
                {
                    // Even when unchanged, the label is moved last, because icons appended by
                    // EnsureIconCount would otherwise land after it.
                    _rectTransform.SetAsLastSibling();
                    return;
                }

                float labelSize = Mathf.Clamp(iconSize * 0.34f, 8f, 18f);
                _text.fontSizeMax = labelSize;
                _text.fontSize = labelSize;
                _text.text = text;
                // The mesh rebuild makes preferredWidth and preferredHeight reflect the new text
                // and size before they are read.
                _text.ForceMeshUpdate();
                float width = Mathf.Ceil(_text.preferredWidth);
                float height = Mathf.Max(iconSize, Mathf.Ceil(_text.preferredHeight));
                _layoutElement.minWidth = width;
                _layoutElement.preferredWidth = width;
                _layoutElement.minHeight = height;
                _layoutElement.preferredHeight = height;
                _rectTransform.sizeDelta = new Vector2(width, height);
                _rectTransform.SetAsLastSibling();
                _lastText = text;
                _lastIconSize = iconSize;
            }
        }

        /// <summary>
        /// One pooled icon: an image fitted to a square of the icon size, a white quality badge in
        /// the upper right and a yellow value badge along the bottom. The _last fields cache what
        /// was drawn.
        /// </summary>
        private sealed class HoverFoodIcon
        {
            private readonly Image _image;
            private readonly LayoutElement _layoutElement;
            private readonly TextMeshProUGUI _qualityText;
            private readonly TextMeshProUGUI _valueText;
            private Sprite _lastSprite;
            private int? _lastRequiredQuality;
            /// <summary>
            /// NaN fails every Approximately check, so the first SetFood always draws, even for a
            /// null sprite with no required quality.
            /// </summary>
            private float _lastValue = float.NaN;
            private float _lastIconSize = -1f;

            private HoverFoodIcon(
                GameObject gameObject,
                RectTransform rectTransform,
                Image image,
                LayoutElement layoutElement,
                TextMeshProUGUI qualityText,
                TextMeshProUGUI valueText)
            {
                GameObject = gameObject;
                RectTransform = rectTransform;
                _image = image;
                _layoutElement = layoutElement;
                _qualityText = qualityText;
                _valueText = valueText;
            }

            internal GameObject GameObject { get; }

            internal RectTransform RectTransform { get; }

            /// <summary>
            /// The image keeps the sprite's aspect ratio inside the square and ignores raycasts,
            /// and the layout element never stretches. The quality badge covers x 0.45..1 and y
            /// 0.55..1 of the icon; the value badge covers the full width and y 0..0.45.
            /// </summary>
            internal static HoverFoodIcon Create(RectTransform parent, int index)
            {
                GameObject iconObject = new GameObject(
                    $"FeedLikeGrandmaIcon{index}",
                    typeof(RectTransform),
                    typeof(CanvasRenderer),
                    typeof(Image),
                    typeof(LayoutElement));
                RectTransform rectTransform = iconObject.GetComponent<RectTransform>();
                rectTransform.SetParent(parent, false);

                Image image = iconObject.GetComponent<Image>();
                image.preserveAspect = true;
                image.raycastTarget = false;

                LayoutElement layoutElement = iconObject.GetComponent<LayoutElement>();
                layoutElement.flexibleWidth = 0f;
                layoutElement.flexibleHeight = 0f;

                TextMeshProUGUI qualityText = CreateBadgeText(
                    rectTransform,
                    "Quality",
                    new Vector2(0.45f, 0.55f),
                    Vector2.one,
                    TextAlignmentOptions.TopRight,
                    Color.white);
                TextMeshProUGUI valueText = CreateBadgeText(
                    rectTransform,
                    "Value",
                    Vector2.zero,
                    new Vector2(1f, 0.45f),
                    TextAlignmentOptions.BottomRight,
                    new Color(1f, 0.82f, 0.18f, 1f));
                return new HoverFoodIcon(iconObject, rectTransform, image, layoutElement, qualityText, valueText);
            }

            /// <summary>
            /// Skips all work when the sprite reference, required quality, value and icon size all
            /// match the last draw. Otherwise it sets the size, sprite and badge texts. Badge font
            /// size uses the same 34% rule clamped to 8..18, and the quality badge shows only when
            /// a required quality exists.
            /// </summary>
            internal void SetFood(ResolvedFoodEntry food, float iconSize)
            {
                if (ReferenceEquals(_lastSprite, food.Icon) &&
                    _lastRequiredQuality == food.RequiredQuality &&
                    Approximately(_lastValue, food.Value) &&
                    Approximately(_lastIconSize, iconSize))
                {
                    return;
                }

                _layoutElement.minWidth = iconSize;
                _layoutElement.minHeight = iconSize;
                _layoutElement.preferredWidth = iconSize;
                _layoutElement.preferredHeight = iconSize;
                RectTransform.sizeDelta = Vector2.one * iconSize;
                _image.sprite = food.Icon;
                // White leaves the sprite's own colors untinted.
                _image.color = Color.white;

                float badgeSize = Mathf.Clamp(iconSize * 0.34f, 8f, 18f);
                ConfigureBadgeSize(_qualityText, badgeSize);
                ConfigureBadgeSize(_valueText, badgeSize);
                _qualityText.gameObject.SetActive(food.RequiredQuality.HasValue);
                _qualityText.text = food.RequiredQuality.HasValue
                    ? food.RequiredQuality.Value.ToString(CultureInfo.InvariantCulture)
                    : string.Empty;
                _valueText.text = FormatFoodValue(food.Value);
                _lastSprite = food.Icon;
                _lastRequiredQuality = food.RequiredQuality;
                _lastValue = food.Value;
                _lastIconSize = iconSize;
            }

            /// <summary>
            /// Builds a text child stretched between the given anchors, inset 1 unit on the left
            /// and 2 on the right. The object stays inactive while its components are added and
            /// configured, and is activated once finished.
            /// </summary>
            private static TextMeshProUGUI CreateBadgeText(
                RectTransform parent,
                string name,
                Vector2 anchorMin,
                Vector2 anchorMax,
                TextAlignmentOptions alignment,
                Color color)
            {
                GameObject badgeObject = new GameObject(
                    "FeedLikeGrandma" + name + "Badge",
                    typeof(RectTransform),
                    typeof(CanvasRenderer));
                badgeObject.SetActive(false);
                RectTransform badgeRect = badgeObject.GetComponent<RectTransform>();
                badgeRect.SetParent(parent, false);
                badgeRect.anchorMin = anchorMin;
                badgeRect.anchorMax = anchorMax;
                badgeRect.offsetMin = new Vector2(1f, 0f);
                badgeRect.offsetMax = new Vector2(-2f, 0f);

                TextMeshProUGUI text = badgeObject.AddComponent<TextMeshProUGUI>();
                text.alignment = alignment;
                text.color = color;
                text.enableAutoSizing = true;
                text.fontSizeMin = 6f;
                text.fontSizeMax = 18f;
                text.fontStyle = FontStyles.Bold;
                text.textWrappingMode = TextWrappingModes.NoWrap;
                text.raycastTarget = false;
                ApplyHudFont(text, Hud.instance != null ? Hud.instance.m_hoverName : null);

                Shadow shadow = badgeObject.AddComponent<Shadow>();
                shadow.effectColor = new Color(0f, 0f, 0f, 0.9f);
                shadow.effectDistance = new Vector2(1f, -1f);

                badgeObject.SetActive(true);
                return text;
            }

            /// <summary>
            /// Sets both the auto-size cap and the base size to the same value; with auto-sizing
            /// on, the text can still shrink down to 6 to fit.
            /// </summary>
            private static void ConfigureBadgeSize(TextMeshProUGUI text, float maxSize)
            {
                text.fontSizeMax = maxSize;
                text.fontSize = maxSize;
            }

            /// <summary>
            /// Values within 0.001 of a whole number print as an integer, so 7.0004 gives "7".
            /// Others keep at most one decimal: 1.5 gives "1.5" and 1.04 gives "1".
            /// </summary>
            private static string FormatFoodValue(float value)
            {
                bool integer = Mathf.Abs(value - Mathf.Round(value)) < 0.001f;
                return integer
                    ? Mathf.RoundToInt(value).ToString(CultureInfo.InvariantCulture)
                    : value.ToString("0.#", CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>
    /// Harmony postfix: runs after the original method and replaces its return value through the
    /// ref parameter.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.GetHoverText))]
    internal static class CharacterGetHoverTextPatch
    {
        private static void Postfix(Character __instance, ref string __result)
        {
            // The creature's taming, fed, growth and level progress go under the game's hover text.
            __result = FeedSystem.AugmentHoverText(__instance, __result);
        }
    }

    [HarmonyPatch(typeof(EggGrow), nameof(EggGrow.GetHoverText))]
    internal static class EggGrowGetHoverTextPatch
    {
        // A single egg shows how long it has left to hatch, or that it needs more cover.
        private static void Postfix(EggGrow __instance, ref string __result) => __result = FeedSystem.AugmentEggGrowHoverText(__instance, __result);
    }

    /// <summary>
    /// UpdateCrosshair is patched by its name as a string. Harmony supplies the player argument by
    /// matching the original method's parameter name.
    /// </summary>
    [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
    internal static class HudUpdateCrosshairPatch
    {
        private static void Postfix(Player player)
        {
            // After the game sets the hover text, the hovered creature's foods follow as icon rows.
            FeedSystem.UpdateHoverIcons(player);
        }
    }
}
