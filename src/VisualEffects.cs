/*
 * Draws a blood-debt meter above the player's health bar by cloning the HUD health bar's graphics
 * once, then re-syncing the clone's layout, images, fill widths and labels every tick. The same
 * file holds the trance rules: berserker damage that adds blood debt, ash-body damage prevention
 * paid from regenerating density, Jotunn running momentum spent on hits, and delirium's random
 * benefit and drawback rolls. It also holds a director that occasionally places one fading,
 * render-only apparition in front of the camera during delirium. All state is static, so each
 * system keeps one shared instance for the local player.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using VikingMushrooms.Model;
using Object = UnityEngine.Object;

namespace VikingMushrooms.Systems;

internal static class BloodDebtHud
{
    /// <summary>
    /// True only while the clone exists and is active in the scene hierarchy, so a hidden health
    /// bar also hides the meter.
    /// </summary>
    internal static bool Visible => Root && Root.gameObject.activeInHierarchy;

    /// <summary>
    /// Maps each original health-bar RectTransform to its clone, so each tick can copy layout and
    /// image style, and SetBar can find the clone of a GuiBar's fill.
    /// </summary>
    private static readonly Dictionary<RectTransform, RectTransform> Rects = new();
    /// <summary>
    /// Private full-bar width read by reflection; SetBar falls back to the source rect width when
    /// this lookup returns null.
    /// </summary>
    private static readonly FieldInfo FullWidth = AccessTools.Field(typeof(GuiBar), "m_width");
    private static RectTransform Source;
    private static RectTransform Root;
    private static TextMeshProUGUI Number;
    private static TextMeshProUGUI Caption;
    private static GuiBar Fast;
    private static GuiBar Slow;
    private static TMP_Text TextSource;
    /// <summary>
    /// Trailing fill fraction for the slow bar, eased toward the real fraction each tick.
    /// </summary>
    private static float Smooth;

    /// <summary>
    /// Destroying Root destroys every clone under it, so emptying Rects afterwards drops only stale
    /// keys and values.
    /// </summary>
    internal static void Clear()
    {
        if (Root) Object.Destroy(Root.gameObject);
        Source = null; Root = null; Slow = null; Fast = null; TextSource = null; Caption = null; Number = null;
        Rects.Clear(); Smooth = 0f;
    }

    private static void Layout(RectTransform from, RectTransform to)
    {
        to.anchorMin = from.anchorMin; to.anchorMax = from.anchorMax; to.pivot = from.pivot;
        to.sizeDelta = from.sizeDelta; to.anchoredPosition3D = from.anchoredPosition3D;
        to.localRotation = from.localRotation; to.localScale = from.localScale;
    }

    private static void ImageStyle(Image from, Image to)
    {
        to.sprite = from.sprite; to.overrideSprite = from.overrideSprite; to.type = from.type;
        to.preserveAspect = from.preserveAspect; to.fillCenter = from.fillCenter; to.fillMethod = from.fillMethod;
        to.fillOrigin = from.fillOrigin; to.fillClockwise = from.fillClockwise; to.fillAmount = from.fillAmount;
        to.color = from.color; to.material = from.material; to.raycastTarget = false; to.enabled = from.enabled;
    }

    /// <summary>
    /// Recursively clones a UI subtree, copying only RectTransform layout plus Image, RawImage,
    /// Mask and RectMask2D, and registers every pair in Rects. Copies get a "VM_" name prefix,
    /// raycasting off so they never catch clicks, and the source's own active flag.
    /// </summary>
    private static RectTransform CopyGraphics(RectTransform from, Transform parent)
    {
        var to = new GameObject("VM_" + from.name, typeof(RectTransform)).GetComponent<RectTransform>();
        to.SetParent(parent, false); Layout(from, to); Rects[from] = to;
        if (from.TryGetComponent(out Image image)) ImageStyle(image, to.gameObject.AddComponent<Image>());
        if (from.TryGetComponent(out RawImage raw))
        {
            var copy = to.gameObject.AddComponent<RawImage>();
            copy.texture = raw.texture; copy.uvRect = raw.uvRect; copy.color = raw.color; copy.material = raw.material;
            copy.raycastTarget = false;
        }
        if (from.TryGetComponent(out Mask mask))
            to.gameObject.AddComponent<Mask>().showMaskGraphic = mask.showMaskGraphic;
        if (from.TryGetComponent(out RectMask2D rectMask))
        {
            var copy = to.gameObject.AddComponent<RectMask2D>();
            copy.padding = rectMask.padding; copy.softness = rectMask.softness;
        }

        foreach (Transform child in from)
            if (child is RectTransform childRect) CopyGraphics(childRect, to);
        to.gameObject.SetActive(from.gameObject.activeSelf);
        return to;
    }

    /// <summary>
    /// Labels are centred on Root's middle; Tick sets their size, offset, font and text each frame.
    /// </summary>
    private static TextMeshProUGUI MakeText(string name)
    {
        var text = new GameObject(name, typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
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

    /// <summary>
    /// Hides the meter when the HUD or resource meters are off, the local player has no trance
    /// state, the player is neither in berserker trance nor carrying debt, or any required HUD part
    /// is missing.
    /// </summary>
    internal static void Tick()
    {
        Hud hud = Hud.instance;
        PlayerTranceState State = null;
        if (!ModConfig.B("Hud.Enabled") || !ModConfig.B("Hud.ShowResourceMeters") || !MushroomEffectManager.TryGet(Player.m_localPlayer, out State) || (State.ActiveTrance != TranceType.Berserksgangr && State.BloodDebt <= 0) || !hud || !hud.m_healthBarRoot || !hud.m_healthBarFast || !hud.m_healthText)
        {
            if (Root) Root.gameObject.SetActive(false);
            return;
        }

        // Rebuilds the clone whenever the HUD swaps any tracked bar or text object, or the clone
        // was destroyed from outside.
        if (Source != hud.m_healthBarRoot || Fast != hud.m_healthBarFast || Slow != hud.m_healthBarSlow || TextSource != hud.m_healthText || !Root)
        {
            Clear();
            Source = hud.m_healthBarRoot;
            Fast = hud.m_healthBarFast;
            Slow = hud.m_healthBarSlow;
            TextSource = hud.m_healthText;
            Root = CopyGraphics(Source, Source.parent);
            Root.name = "VikingMushrooms.BloodDebt";
            Root.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            Number = MakeText("DebtNumber");
            Caption = MakeText("DebtCaption");
            // Starts the slow bar at the current debt fraction so it does not sweep up from zero
            // on rebuild.
            Smooth = State.BloodDebt / Mathf.Max(1, State.BloodDebtMax);
        }

        if (Root.parent != Source.parent) Root.SetParent(Source.parent, false);
        // Re-copying layout every tick also resets Root's anchored position to the source's, which
        // is why the upward offset below does not build up across frames.
        foreach (var pair in Rects)
            if (pair.Key && pair.Value)
            {
                Layout(pair.Key, pair.Value);
                // Root is skipped here because its active state is set from the source's hierarchy
                // state further down.
                if (pair.Key != Source) pair.Value.gameObject.SetActive(pair.Key.gameObject.activeSelf);
                if (pair.Key.TryGetComponent(out Image from) && pair.Value.TryGetComponent(out Image to))
                    ImageStyle(from, to);
            }

        // Lifts the meter one scaled bar height plus the configured gap, e.g. a 20-unit bar at
        // scale 1 with gap 4 puts it 24 units above the health bar.
        Root.anchoredPosition += new Vector2(0, Source.rect.height * Mathf.Abs(Source.localScale.y) + ModConfig.F("Hud.DebtBarGap"));
        Root.gameObject.SetActive(Source.gameObject.activeInHierarchy);
        // Example: debt 30 of max 120 gives 0.25; the .01 floor keeps a zero max from dividing by
        // zero.
        float fraction = Mathf.Clamp01(State.BloodDebt / Mathf.Max(.01f, State.BloodDebtMax));
        // Eases at 1.5 per second of unscaled time, so a full 0 to 1 change takes about 0.67 s and
        // still moves while the game is paused or slowed.
        Smooth = Mathf.MoveTowards(Smooth, fraction, Time.unscaledDeltaTime * 1.5f);
        // The fast bar shows the exact fraction while the slow bar trails behind it, giving a
        // delayed-drain look.
        SetBar(Fast, fraction);
        SetBar(Slow, Smooth);
        Font(TextSource, Number);
        Font(TextSource, Caption);
        float height = Mathf.Max(Source.rect.height, TextSource.fontSize + 4);
        Number.rectTransform.sizeDelta = new Vector2(Mathf.Max(Source.rect.width, 60), height);
        // The "0" format rounds to a whole number, e.g. debt 37.6 displays as "-38".
        Number.text = $"-{State.BloodDebt:0}";
        Caption.rectTransform.sizeDelta = new Vector2(Mathf.Max(220, Source.rect.width), height);
        // Puts the caption just above the number: half the bar height plus half the label height
        // plus 2 units.
        Caption.rectTransform.anchoredPosition = new Vector2(0, Source.rect.height * .5f + height * .5f + 2);
        Caption.fontSize = Mathf.Min(TextSource.fontSize, 14);
        // Any language setting other than "en" gets the Spanish strings.
        var spanish = ModConfig.S("General.Language") != "en";
        // While a last-breath countdown runs, the caption shows it with one decimal instead of the
        // debt title.
        Caption.text = State.LastBreathRemaining > 0 ? $"{(spanish ? "Último Aliento" : "Last Breath")} {State.LastBreathRemaining:0.0}s" : spanish ? "Deuda de Sangre" : "Blood Debt";
        if (ModConfig.B("Hud.DebtAvoidOverlap")) AvoidBars(hud);
    }

    /// <summary>
    /// Pushes the meter upward until its bounds, measured in the health bar's parent space, no
    /// longer overlap any active extra resource bar. It only moves upward, and it runs as many
    /// passes as there are bars, so a lift past one bar that lands on another one already checked
    /// is caught again.
    /// </summary>
    private static void AvoidBars(Hud hud)
    {
        RectTransform[] bars = { hud.m_staminaBar2Root, hud.m_eitrBarRoot, hud.m_adrenalineBarRoot };
        for (var pass = 0; pass < bars.Length; pass++)
            foreach (RectTransform bar in bars)
            {
                if (!bar || !bar.gameObject.activeInHierarchy || bar == Source) continue;
                Bounds mine = RectTransformUtility.CalculateRelativeRectTransformBounds(Source.parent, Root);
                Bounds other = RectTransformUtility.CalculateRelativeRectTransformBounds(Source.parent, bar);
                // Rectangles that merely touch edges count as not overlapping.
                if (mine.max.x <= other.min.x || mine.min.x >= other.max.x || mine.max.y <= other.min.y || mine.min.y >= other.max.y) continue;
                // Moves the meter's bottom to the other bar's top plus the configured gap.
                Root.anchoredPosition += new Vector2(0, other.max.y - mine.min.y + ModConfig.F("Hud.DebtBarGap"));
            }
    }

    /// <summary>
    /// Resizes only the cloned fill found through Rects, never the game's own bar; a null bar, such
    /// as a missing slow bar, or an unmapped fill is ignored.
    /// </summary>
    private static void SetBar(GuiBar source, float fraction)
    {
        if (!source || !source.m_bar || !Rects.TryGetValue(source.m_bar, out RectTransform rect)) return;
        var width = FullWidth != null ? (float)FullWidth.GetValue(source) : Source.rect.width;
        rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Max(0, width) * fraction);
    }
}

internal static class BerserkerSystem
{
    /// <summary>
    /// Returns 0 when max debt is zero or less, instead of dividing.
    /// </summary>
    internal static float Ratio(PlayerTranceState s) => s.BloodDebtMax > 0 ? Mathf.Clamp01(s.BloodDebt / s.BloodDebtMax) : 0;
    /// <summary>
    /// With the rule enabled: an empty chest slot passes, a chest whose drop prefab has no name
    /// fails, and otherwise the prefab name fails on an exact, case-sensitive match with any
    /// trimmed entry in the comma-separated block list.
    /// </summary>
    internal static bool ChestAllowed(Player player)
    {
        if (!ModConfig.B("Berserker.RequireNoMetalChest")) return true;
        var chest = AccessTools.Field(typeof(Humanoid), "m_chestItem").GetValue(player) as ItemDrop.ItemData;
        if (chest == null) return true;
        var item = chest.m_dropPrefab ? chest.m_dropPrefab.name : "";
        if (item.Length == 0) return false;
        foreach (var blocked in ModConfig.S("Berserker.BlockedChestPrefabs").Split(','))
            if (string.Equals(item, blocked.Trim(), StringComparison.Ordinal)) return false;
        return true;
    }
    /// <summary>
    /// Starts the last-breath countdown only if debt remains and no countdown is already running,
    /// so calling it again does not restart the timer.
    /// </summary>
    internal static void End(PlayerTranceState s) { if (s.BloodDebt > 0 && s.LastBreathRemaining <= 0) s.LastBreathRemaining = ModConfig.F("Berserker.LastBreathSeconds"); }
    internal static float Damage(Player player, PlayerTranceState s, float damage)
    {
        // The health floor never exceeds max health, even if the config sets it higher.
        var floor = Mathf.Min(player.GetMaxHealth(), ModConfig.F("Berserker.HealthFloor"));
        var dealt = TranceMath.Damage(player.GetHealth(), damage, floor, ref s.BloodDebt);
        // Reaching the debt cap marks the trance fatal and cancels this hit's damage entirely.
        if (s.BloodDebt >= s.BloodDebtMax) { s.Fatal = true; return 0; }
        return dealt;
    }
}

internal static class AshBodySystem
{
    /// <summary>
    /// Records the hit time first so regeneration pauses. The unprevented part goes to the
    /// hallucination system, and the prevented amount is returned to the caller.
    /// </summary>
    internal static float Damage(PlayerTranceState s, float damage)
    {
        s.LastDamage = Time.time;
        var prevented = TranceMath.Prevent(damage, ModConfig.F("AshBody.DamagePreventionFraction"), ModConfig.F("AshBody.DensityCostPerPreventedDamage"), ref s.Density);
        HallucinationSystem.Ash(damage - prevented);
        return prevented;
    }
    internal static void Tick(PlayerTranceState s, float dt)
    {
        // Density regenerates only after RegenDelay seconds without damage, capped at DensityMax.
        if (Time.time - s.LastDamage >= ModConfig.F("AshBody.RegenDelay")) s.Density = Mathf.Min(ModConfig.F("AshBody.DensityMax"), s.Density + ModConfig.F("AshBody.RegenPerSecond") * dt);
    }
}

internal static class JotunnBloodSystem
{
    internal static void Tick(Player p, PlayerTranceState s, float dt)
    {
        var v = p.GetVelocity(); v.y = 0;
        // Momentum builds only while running on the ground with horizontal speed above 1 m/s
        // (squared magnitude above 1); otherwise it starts decaying once MomentumDecayDelay has
        // passed since the last such motion.
        if (p.IsRunning() && v.sqrMagnitude > 1 && p.IsOnGround()) { s.LastMotion = Time.time; s.Momentum = Mathf.Min(ModConfig.F("Jotunn.MomentumMax"), s.Momentum + ModConfig.F("Jotunn.MomentumGainPerSecond") * dt); }
        else if (Time.time - s.LastMotion >= ModConfig.F("Jotunn.MomentumDecayDelay")) s.Momentum = Mathf.Max(0, s.Momentum - ModConfig.F("Jotunn.MomentumDecayPerSecond") * dt);
    }

    internal static void Hit(Player p, PlayerTranceState s, HitData hit)
    {
        var secondary = (bool)AccessTools.Field(typeof(Humanoid), "m_currentAttackIsSecondary").GetValue(p);
        // Momentum counts for a secondary attack, or for a running hit with at least a quarter of
        // max momentum. Example: max 100 with momentum 50 while running gives ready 0.5.
        var ready = (secondary || (p.IsRunning() && s.Momentum >= ModConfig.F("Jotunn.MomentumMax") * .25f)) ? s.Momentum / ModConfig.F("Jotunn.MomentumMax") : 0;
        // Push force is raised by at least 10% even with no momentum, while stagger is unchanged
        // when ready is 0.
        hit.m_pushForce *= 1.1f + ModConfig.F("Jotunn.MaxBonusPush") * ready;
        hit.m_staggerMultiplier *= 1f + ModConfig.F("Jotunn.MaxBonusStagger") * ready;
        // A charged hit spends all momentum at once.
        if (ready > 0) { s.Momentum = 0; HallucinationSystem.Momentum(ready); }
    }
}

internal static class DeliriumSystem
{
    private static readonly System.Random Rng = new();

    internal static void Roll(PlayerTranceState s)
    {
        // Next(1, 6) yields 1 to 5, so enum value 0 is never rolled; hallucinations use 1 to 6.
        s.DeliriumBenefit = (DeliriumBenefit)Rng.Next(1, 6);
        // With the option on, the drawback is re-rolled until it is not the exact inverse of the
        // benefit.
        do s.DeliriumDrawback = (DeliriumDrawback)Rng.Next(1, 6);
        while (ModConfig.B("Delirium.AvoidExactInversePairs") && TranceMath.Inverse(s.DeliriumBenefit, s.DeliriumDrawback));
        s.DeliriumHallucination = (DeliriumHallucination)Rng.Next(1, 7);
    }

    /// <summary>
    /// Both helpers return 0 unless delirium is the active trance and the rolled benefit or
    /// drawback matches the one asked about.
    /// </summary>
    internal static float Benefit(PlayerTranceState s, DeliriumBenefit b, float magnitude) => s.ActiveTrance == TranceType.Delirium && s.DeliriumBenefit == b ? magnitude * ModConfig.F("Delirium.BenefitMagnitudeScale") : 0;
    internal static float Drawback(PlayerTranceState s, DeliriumDrawback d, float magnitude) => s.ActiveTrance == TranceType.Delirium && s.DeliriumDrawback == d ? magnitude * ModConfig.F("Delirium.DrawbackMagnitudeScale") : 0;
}

internal static class DeliriumWorldDirector
{
    internal static bool Active => Root;
    private static GameObject Root;
    private static readonly List<Mesh> Meshes = new();
    private static Material Material;
    private static float Start;
    private static float End;
    /// <summary>
    /// Earliest Time.time at which the next apparition may spawn.
    /// </summary>
    private static float Next;
    /// <summary>
    /// Previous apparition kind (0 to 2); -1 means none yet.
    /// </summary>
    private static int Last = -1;
    private static Vector3 Origin;
    private static bool Bird;
    private static bool Billboard;
    private static bool Atlas;
    /// <summary>
    /// Counts spawn attempts. Modulo 3 it picks the kind, and divided by 3 it rotates through the
    /// texture pool.
    /// </summary>
    private static int EventIndex;
    private static Color Tint;
    /// <summary>
    /// Carries the fading tint to every part renderer without changing the shared material.
    /// </summary>
    private static readonly MaterialPropertyBlock Properties = new();
    private static readonly List<MeshRenderer> Renderers = new();

    /// <summary>
    /// Unlike Dispose, this also resets the spawn cooldown and previous kind, so a new apparition
    /// can appear immediately.
    /// </summary>
    internal static void Clear()
    {
        Dispose();
        Next = 0;
        Last = -1;
    }
    /// <summary>
    /// Destroys only meshes created here; shared prefab meshes are never added to Meshes.
    /// </summary>
    private static void Dispose()
    {
        if (Root) { Root.SetActive(false); Object.Destroy(Root); }
        Root = null;
        foreach (var mesh in Meshes) if (mesh) Object.Destroy(mesh);
        Meshes.Clear();
        Renderers.Clear();
        if (Material) Object.Destroy(Material);
        Material = null;
    }

    internal static void Tick(Player player, float intensity)
    {
        // Any disabling condition removes the current apparition immediately rather than letting
        // it fade.
        if (!player || intensity <= 0 || ModConfig.F("Visual.MaxLocalPhantoms") < 1 || !ModConfig.B("Visual.EnablePhantomSilhouettes")) { Dispose(); return; }
        if (Root)
        {
            var age = Time.time - Start;
            var remaining = End - Time.time;
            if (remaining <= 0) { Dispose(); return; }
            // Fades in over the first 0.8 s and out over the last 0.8 s; e.g. age 0.4 with 3 s
            // left gives SmoothStep of 0.5, which is 0.5.
            var fade = Mathf.SmoothStep(0, 1, Mathf.Min(age / .8f, remaining / .8f));
            Root.transform.position = Origin + Vector3.up * Mathf.Sin(age * .7f) * (Bird ? .35f : .06f);
            // Orients the billboard along the camera-to-apparition direction each frame.
            if (Billboard && Camera.main) Root.transform.rotation = Quaternion.LookRotation(Root.transform.position - Camera.main.transform.position);
            Tint.a = fade * intensity * .65f;
            Properties.SetColor("_Color", Tint);
            if (Atlas)
            {
                // Plays a 4x4 atlas at 12 frames per second. Frame 5 is column 1, row 1 from the
                // top, giving offset (0.25, 0.5), because UV rows count from the bottom.
                var frame = Mathf.FloorToInt(age * 12) % 16;
                Material.SetTextureScale("_MainTex", new Vector2(.25f, .25f));
                Material.SetTextureOffset("_MainTex", new Vector2(frame % 4 * .25f, (3 - frame / 4) * .25f));
            }
            foreach (var renderer in Renderers) if (renderer) renderer.SetPropertyBlock(Properties);
            return;
        }
        // Only one apparition exists at a time; spawning needs intensity of at least 0.16, an
        // elapsed cooldown and a main camera.
        if (intensity < .16f || Time.time < Next || !Camera.main) return;
        // At intensity 1 the wait is 6 to 11 s; at 0.16 the divisor is 0.706, stretching it to
        // about 8.5 to 15.6 s.
        Next = Time.time + UnityEngine.Random.Range(6f, 11f) / Mathf.Lerp(.65f, 1, intensity);
        var selected = EventIndex++ % 3;
        // Kinds are 0 for a plain billboard, 1 for a creature mesh and 2 for an animated atlas
        // billboard; a repeat of the last kind is bumped to the next one.
        if (selected == Last) selected = (selected + 1) % 3; Last = selected;
        Bird = false;
        Billboard = selected != 1;
        Atlas = selected == 2;
        // Tints with the current trance's screen colour, blended 40% toward white.
        Tint = Color.Lerp(HallucinationSystem.Profile(new PlayerTranceState { ActiveTrance = TranceScreenProfile.Current }), Color.white, .4f);
        // Picks a spot 10 to 16 m ahead along the camera's flattened forward direction and 5 to 8
        // m to a random side.
        Vector3 point = player.transform.position + Vector3.ProjectOnPlane(Camera.main.transform.forward, Vector3.up).normalized * UnityEngine.Random.Range(10, 17) + Camera.main.transform.right * (UnityEngine.Random.value < .5f ? -1 : 1) * UnityEngine.Random.Range(5, 9);
        // Drops a ray from 15 m above through 40 m onto terrain or structures. A miss cancels this
        // spawn, but the cooldown has already advanced.
        if (!Physics.Raycast(point + Vector3.up * 15, Vector3.down, out RaycastHit hit, 40, LayerMask.GetMask("terrain", "static_solid", "piece"))) return;
        // Billboards hover 2 m above the hit point; creature meshes sit just above it.
        point = hit.point + Vector3.up * (Bird ? 2.5f : Billboard ? 2f : .05f);
        try
        {
            var shader = FxBundle.Load<Shader>("Assets/Spectral.shader");
            if (!shader || !shader.isSupported) return;
            Material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            Root = new GameObject("VikingMushrooms.RenderOnlyApparition");
            Root.transform.position = Origin = point;
            Start = Time.time;
            End = Start + UnityEngine.Random.Range(2.5f, 4);
            if (Billboard) Rune(); else Fauna(selected);
            // A spawn that produced no renderer is torn down at once.
            if (Renderers.Count == 0) Dispose();
        }
        catch (Exception error) { Dispose(); Plugin.Log.LogWarning("Delirium apparition skipped: " + error.Message); }
    }

    /// <summary>
    /// Re-creates a prefab part under Root at the pose it has relative to the prefab root, with
    /// per-axis scale taken as the ratio of the two world scales. Every submesh gets the shared
    /// spectral material, shadows and probes are off, and the renderer is registered for tint
    /// updates.
    /// </summary>
    private static MeshRenderer Part(Mesh mesh, Transform source, Transform model)
    {
        var part = new GameObject("RenderOnly", typeof(MeshFilter), typeof(MeshRenderer));
        part.transform.SetParent(Root.transform, false);
        if (source)
        {
            part.transform.localPosition = model.InverseTransformPoint(source.position);
            part.transform.localRotation = Quaternion.Inverse(model.rotation) * source.rotation;
            var sourceScale = source.lossyScale;
            var modelScale = model.lossyScale;
            part.transform.localScale = new Vector3(sourceScale.x / modelScale.x, sourceScale.y / modelScale.y, sourceScale.z / modelScale.z);
        }
        part.GetComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = part.GetComponent<MeshRenderer>();
        var materials = new Material[mesh.subMeshCount];
        for (var i = 0; i < materials.Length; i++) materials[i] = Material;
        renderer.sharedMaterials = materials;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.lightProbeUsage = LightProbeUsage.Off;
        renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        Renderers.Add(renderer);
        return renderer;
    }

    private static void Rune()
    {
        var files = VisualAssetCatalog.Pool(Atlas ? "atlas" : "apparition"); if (files.Count == 0) return;
        // Rotates through the texture pool once per full cycle of the three kinds.
        var texture = VisualAssetCatalog.Texture(files[EventIndex / 3 % files.Count]); if (!texture) return;
        Material.SetTexture("_MainTex", texture); Material.SetFloat("_UseTexture", 1);
        // A 1.2 m square quad facing its local Z axis, with UVs covering the whole texture.
        var mesh = new Mesh { vertices = new[] { new Vector3(-.6f, -.6f, 0), new Vector3(.6f, -.6f, 0), new Vector3(.6f, .6f, 0), new Vector3(-.6f, .6f, 0) }, uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up }, triangles = new[] { 0, 2, 1, 0, 3, 2 } };
        mesh.RecalculateNormals(); mesh.RecalculateBounds(); Meshes.Add(mesh); Part(mesh, null, null);
    }

    private static void Fauna(int kind)
    {
        GameObject prefab = null;
        // Chooses the creature by current trance, falling back to the deer prefab when the chosen
        // one is missing.
        var creature = TranceScreenProfile.Current == TranceType.JotunnBlood ? "Troll" : TranceScreenProfile.Current == TranceType.Berserksgangr ? "Wolf" : TranceScreenProfile.Current == TranceType.VisionOfHel ? "Skeleton" : TranceScreenProfile.Current == TranceType.EitrOverload ? "Greydwarf" : "Deer";
        if (ZNetScene.instance) prefab = ZNetScene.instance.GetPrefab(creature) ?? ZNetScene.instance.GetPrefab("Deer");
        if (!prefab) return;
        Root.transform.rotation = Quaternion.Euler(0, UnityEngine.Random.Range(0, 360), 0);
        Root.transform.localScale = prefab.transform.lossyScale;
        foreach (var renderer in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            if (renderer.sharedMesh && renderer.sharedMesh.vertexCount <= 100_000 && Renderers.Count < 4)
            {
                // Bakes the skinned mesh into a new static mesh that Dispose will destroy; both
                // loops together stop at four parts and skip meshes over 100,000 vertices.
                var mesh = new Mesh(); Meshes.Add(mesh); renderer.BakeMesh(mesh); Part(mesh, renderer.transform, prefab.transform);
            }
        foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true))
            if (filter.sharedMesh && filter.sharedMesh.vertexCount <= 100_000 && Renderers.Count < 4 && filter.GetComponent<MeshRenderer>()) Part(filter.sharedMesh, filter.transform, prefab.transform);
    }
}
