/*
 * Draws a red debt meter by cloning the health bar's visual hierarchy next to it, without its
 * scripts. Tick builds the clone when it is missing or when the HUD swaps its health bar objects.
 * On every call it re-syncs the copies' layout and image style from the originals, sets the fill
 * widths from the trance state and updates the two labels. A Canvas.willRenderCanvases handler
 * then moves the clone so it sits on top of the real bar. All state is static and shared between
 * these steps, and Clear tears it down and detaches the render handler.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VikingMushrooms.Model;

namespace VikingMushrooms.Systems;

internal static class BloodDebtHud
{
    /// <summary>
    /// Maps each original RectTransform to its copy. It is filled recursively by CopyGraphics, and
    /// the health bar root itself is a key whose value is Root. Per-frame syncing and bounds
    /// measuring iterate this map.
    /// </summary>
    private static readonly Dictionary<RectTransform, RectTransform> Rects = new();
    /// <summary>
    /// The GuiBar's private full width, read by reflection. SetBar falls back to the source rect
    /// width when the field is not found.
    /// </summary>
    private static readonly FieldInfo FullWidth = AccessTools.Field(typeof(GuiBar), "m_width");
    /// <summary>
    /// Scratch buffer reused by every GetWorldCorners call to avoid allocating four corners per
    /// rect.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];

    private static RectTransform Source, Root;
    private static TextMeshProUGUI Number, Caption;
    private static GuiBar Fast, Slow;
    private static TMP_Text TextSource;
    private static float Smooth, Ratio;

    internal static bool Visible => Root && Root.gameObject.activeInHierarchy;

    internal static void Clear()
    {
        // Detach before destroying, so the render callback never runs against a half-cleared
        // state. Removing a handler that was never added does nothing.
        Canvas.willRenderCanvases -= PlaceAboveHealth;
        if (Root)
            Object.Destroy(Root.gameObject);
        Source = Root = null;
        Slow = Fast = null;
        TextSource = null;
        Caption = Number = null;
        Rects.Clear();
        // Ratio is not reset here. It is rewritten on the next Tick before it is used.
        Smooth = 0f;
    }

    /// <summary>
    /// Copies every placement property. A copy under the same kind of parent therefore lands
    /// exactly where the original is, including Root, which starts overlapping the health bar.
    /// </summary>
    private static void Layout(RectTransform from, RectTransform to)
    {
        to.anchorMin = from.anchorMin;
        to.anchorMax = from.anchorMax;
        to.pivot = from.pivot;
        to.sizeDelta = from.sizeDelta;
        to.anchoredPosition3D = from.anchoredPosition3D;
        to.localRotation = from.localRotation;
        to.localScale = from.localScale;
    }

    private static void ImageStyle(Image from, Image to)
    {
        to.sprite = from.sprite;
        to.overrideSprite = from.overrideSprite;
        to.type = from.type;
        to.preserveAspect = from.preserveAspect;
        to.fillCenter = from.fillCenter;
        to.fillMethod = from.fillMethod;
        to.fillOrigin = from.fillOrigin;
        to.fillClockwise = from.fillClockwise;
        to.fillAmount = from.fillAmount;
        to.color = from.color;
        to.material = from.material;
        // The copy never blocks clicks, whatever the original's setting.
        to.raycastTarget = false;
        to.enabled = from.enabled;
    }

    /// <summary>
    /// Depth-first clone that keeps only Image, RawImage, Mask and RectMask2D. Text and scripts
    /// such as GuiBar are not copied. Each pair is registered in Rects before its children are
    /// visited.
    /// </summary>
    private static RectTransform CopyGraphics(RectTransform from, Transform parent)
    {
        RectTransform copy = new GameObject("VM_" + from.name, typeof(RectTransform)).GetComponent<RectTransform>();
        copy.SetParent(parent, false);
        Layout(from, copy);
        Rects[from] = copy;
        if (from.TryGetComponent(out Image image))
            ImageStyle(image, copy.gameObject.AddComponent<Image>());
        if (from.TryGetComponent(out RawImage raw))
        {
            RawImage target = copy.gameObject.AddComponent<RawImage>();
            target.texture = raw.texture;
            target.uvRect = raw.uvRect;
            target.color = raw.color;
            target.material = raw.material;
            target.raycastTarget = false;
        }
        if (from.TryGetComponent(out Mask mask))
            copy.gameObject.AddComponent<Mask>().showMaskGraphic = mask.showMaskGraphic;
        if (from.TryGetComponent(out RectMask2D rectMask))
        {
            RectMask2D target = copy.gameObject.AddComponent<RectMask2D>();
            target.padding = rectMask.padding;
            target.softness = rectMask.softness;
        }
        foreach (Transform child in from)
            if (child is RectTransform childRect)
                CopyGraphics(childRect, copy);
        // Active state is applied last, from activeSelf, so hidden originals produce hidden
        // copies.
        copy.gameObject.SetActive(from.gameObject.activeSelf);
        return copy;
    }

    /// <summary>
    /// Labels are centred on Root, so their positions are offsets from the middle of the cloned
    /// bar.
    /// </summary>
    private static TextMeshProUGUI MakeText(string name)
    {
        TextMeshProUGUI text = new GameObject(name, typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        text.transform.SetParent(Root, false);
        text.raycastTarget = false;
        text.rectTransform.anchorMin = text.rectTransform.anchorMax = new Vector2(.5f, .5f);
        text.rectTransform.pivot = new Vector2(.5f, .5f);
        text.alignment = TextAlignmentOptions.Center;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        return text;
    }

    private static void Font(TMP_Text from, TMP_Text to)
    {
        to.font = from.font;
        to.fontSharedMaterial = from.fontSharedMaterial;
        to.fontSize = from.fontSize;
        to.fontStyle = from.fontStyle;
        to.color = from.color;
    }

    internal static void Tick()
    {
        Hud hud = Hud.instance;
        PlayerTranceState state = null;
        // The meter is hidden unless both HUD options are on and the local player has trance state
        // with either Berserksgangr active or debt above zero. It is also hidden when any needed
        // health bar part is gone. Once this check passes, state is non-null below.
        if (!(ModConfig.B("Hud.Enabled") && ModConfig.B("Hud.ShowResourceMeters") && MushroomEffectManager.TryGet(Player.m_localPlayer, out state) && (state.ActiveTrance == TranceType.Berserksgangr || state.BloodDebt > 0f)) || !hud || !hud.m_healthBarRoot || !hud.m_healthBarFast || !hud.m_healthText)
        {
            if (Root)
                Root.gameObject.SetActive(false);
            return;
        }
        // Rebuild when the HUD replaced any referenced health bar piece or the clone was
        // destroyed.
        if (Source != hud.m_healthBarRoot || Fast != hud.m_healthBarFast || Slow != hud.m_healthBarSlow || TextSource != hud.m_healthText || !Root)
        {
            Clear();
            Source = hud.m_healthBarRoot;
            Fast = hud.m_healthBarFast;
            Slow = hud.m_healthBarSlow;
            TextSource = hud.m_healthText;
            Root = CopyGraphics(Source, Source.parent);
            Root.name = "VikingMushrooms.BloodDebt";
            // ignoreLayout keeps a parent layout group from reflowing the clone. Its position is
            // set by PlaceAboveHealth instead.
            Root.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            Number = MakeText("DebtNumber");
            Caption = MakeText("DebtCaption");
            // Starting the slow bar at the current fraction stops it sweeping in from zero after a
            // rebuild.
            Smooth = state.BloodDebt / Mathf.Max(1f, state.BloodDebtMax);
            Canvas.willRenderCanvases += PlaceAboveHealth;
        }
        if (Root.parent != Source.parent)
            Root.SetParent(Source.parent, false);
        // Resyncing every frame lets the copies follow health bar resizing and animation. Root's
        // own visibility is decided separately below, from the bar's activeInHierarchy.
        foreach (KeyValuePair<RectTransform, RectTransform> pair in Rects)
            if (pair.Key && pair.Value)
            {
                Layout(pair.Key, pair.Value);
                if (pair.Key != Source)
                    pair.Value.gameObject.SetActive(pair.Key.gameObject.activeSelf);
                // ImageStyle also copies the original's colour. SetBar must therefore run after
                // this loop so that the red tint wins.
                if (pair.Key.TryGetComponent(out Image a) && pair.Value.TryGetComponent(out Image b))
                    ImageStyle(a, b);
            }
        Root.gameObject.SetActive(Source.gameObject.activeInHierarchy);
        // For example, debt 30 with a maximum of 120 gives 0.25.
        float ratio = Mathf.Clamp01(state.BloodDebt / Mathf.Max(.01f, state.BloodDebtMax));
        Ratio = ratio;
        // The slow bar closes at most 1.5 of a full bar per real second, so a full drop takes
        // about 0.67 s. Using unscaled time keeps it moving when the time scale changes.
        Smooth = Mathf.MoveTowards(Smooth, ratio, Time.unscaledDeltaTime * 1.5f);
        SetBar(Fast, ratio);
        SetBar(Slow, Smooth);
        Font(TextSource, Number);
        Font(TextSource, Caption);
        // Rows are at least the font size plus 4, so the text is not clipped on thin bars.
        float h = Mathf.Max(Source.rect.height, TextSource.fontSize + 4f);
        Number.rectTransform.sizeDelta = new Vector2(Mathf.Max(Source.rect.width, 60f), h);
        // Debt is rounded to whole numbers, so 12.6 shows as "-13".
        Number.text = string.Format("-{0:0}", state.BloodDebt);
        Caption.rectTransform.sizeDelta = new Vector2(Mathf.Max(220f, Source.rect.width), h);
        // Lifts the caption above the number row: half the bar height plus half the row height
        // plus 2.
        Caption.rectTransform.anchoredPosition = new Vector2(0f, Source.rect.height * .5f + h * .5f + 2f);
        Caption.fontSize = Mathf.Min(TextSource.fontSize, 14f);
        // Any language value other than "en" shows the Spanish captions.
        bool es = ModConfig.S("General.Language") != "en";
        // While Last Breath runs, the caption becomes a countdown with one decimal, for example
        // 4.27 shows as "Last Breath 4.3s".
        Caption.text = state.LastBreathRemaining > 0f
            ? (es ? "Último Aliento" : "Last Breath") + string.Format(" {0:0.0}s", state.LastBreathRemaining)
            : es ? "Deuda de Sangre" : "Blood Debt";
        // Placing immediately avoids a frame where the freshly laid-out clone overlaps the health
        // bar.
        PlaceAboveHealth();
    }

    /// <summary>
    /// Returns the union, in the parent's local space, of the corners of every active, enabled,
    /// non-transparent Graphic among the originals or the copies. The labels are not in Rects, so
    /// they never count. If nothing qualifies, the root's own rect is used.
    /// </summary>
    private static Bounds GraphicBounds(bool copy)
    {
        bool any = false;
        Bounds bounds = default;
        foreach (KeyValuePair<RectTransform, RectTransform> pair in Rects)
        {
            RectTransform rect = copy ? pair.Value : pair.Key;
            if (!rect || !rect.gameObject.activeInHierarchy)
                continue;
            Graphic graphic = rect.GetComponent<Graphic>();
            if (!graphic || !graphic.enabled || graphic.color.a <= 0f)
                continue;
            rect.GetWorldCorners(Corners);
            foreach (Vector3 corner in Corners)
            {
                Vector3 point = Source.parent.InverseTransformPoint(corner);
                if (!any)
                {
                    bounds = new Bounds(point, Vector3.zero);
                    any = true;
                }
                else
                    bounds.Encapsulate(point);
            }
        }
        if (!any)
        {
            (copy ? Root : Source).GetWorldCorners(Corners);
            bounds = new Bounds(Source.parent.InverseTransformPoint(Corners[0]), Vector3.zero);
            for (int n = 1; n < 4; n++)
                bounds.Encapsulate(Source.parent.InverseTransformPoint(Corners[n]));
        }
        return bounds;
    }

    /// <summary>
    /// Runs just before canvases render, after any layout that moved the health bar. It re-lays out
    /// every copy, which resets Root onto the health bar, so the upward shift below never
    /// accumulates across frames.
    /// </summary>
    private static void PlaceAboveHealth()
    {
        if (!Root || !Source || !Source.parent || !Root.gameObject.activeInHierarchy) return;
        foreach (KeyValuePair<RectTransform, RectTransform> pair in Rects)
            if (pair.Key && pair.Value)
                Layout(pair.Key, pair.Value);
        // Layout also reset the bar copies' widths, so the fills are applied again before
        // measuring.
        SetBar(Fast, Ratio);
        SetBar(Slow, Smooth);
        Bounds original = GraphicBounds(false);
        Bounds copy = GraphicBounds(true);
        // Shifts the clone so its lowest visible graphic touches the top of the real bar's highest
        // one. For example, an original top of 20 and a copy bottom of -20 give a lift of 40.
        Root.anchoredPosition += new Vector2(0, original.max.y - copy.min.y);
        if (ModConfig.B("Hud.DebtAvoidOverlap") && Hud.instance) AvoidBars(Hud.instance);
    }

    private static void AvoidBars(Hud hud)
    {
        RectTransform[] bars = { hud.m_staminaBar2Root, hud.m_eitrBarRoot, hud.m_adrenalineBarRoot };
        for (int pass = 0; pass < bars.Length; pass++)
        foreach (RectTransform bar in bars)
        {
            if (!bar || !bar.gameObject.activeInHierarchy || bar == Source)
                continue;
            Bounds a = RectTransformUtility.CalculateRelativeRectTransformBounds(Source.parent, Root);
            Bounds b = RectTransformUtility.CalculateRelativeRectTransformBounds(Source.parent, bar);
            if (a.max.x <= b.min.x || a.min.x >= b.max.x || a.max.y <= b.min.y || a.min.y >= b.max.y)
                continue;
            Root.anchoredPosition += new Vector2(0f, b.max.y - a.min.y + ModConfig.F("Hud.DebtBarGap"));
        }
    }

    /// <summary>
    /// Resizes the copy of the bar's fill rect to full width times fraction, for example 200 × 0.25
    /// = 50. It then tints that copy and every Image below it, using a brighter red for the fast
    /// bar.
    /// </summary>
    private static void SetBar(GuiBar source, float fraction)
    {
        if (!source || !source.m_bar || !Rects.TryGetValue(source.m_bar, out RectTransform copy))
            return;
        float width = FullWidth != null ? (float)FullWidth.GetValue(source) : Source.rect.width;
        copy.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Max(0f, width) * fraction);
        Color color = source == Fast ? new Color(1f, .005f, .025f, 1f) : new Color(.82f, .005f, .02f, 1f);
        foreach (KeyValuePair<RectTransform, RectTransform> pair in Rects)
            if (pair.Value && (pair.Value == copy || pair.Value.IsChildOf(copy)) && pair.Value.TryGetComponent(out Image image))
                image.color = color;
    }
}
