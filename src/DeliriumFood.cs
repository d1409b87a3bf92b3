/*
 * Adds a crafted soup item to the item database by cloning an existing soup prefab, giving it its
 * own stats, art and a cauldron recipe, and registers the same prefab with the network scene so
 * instances can be resolved by name hash. The prefab and recipe are built once and kept across
 * scene loads; each database registration only refreshes the recipe's station and ingredients from
 * that database. Two Harmony patches drive both registrations.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace VikingMushrooms.Systems
{
    internal static class DeliriumFood
    {
        internal const string Id = "VM_DeliriumSoup";
        private static GameObject Root, Prefab; private static Recipe Recipe; private static bool Building;

        /// <summary>
        /// Matches by drop prefab name, so any item whose drop prefab is named like Id counts.
        /// </summary>
        internal static bool Is(ItemDrop.ItemData item) => item?.m_dropPrefab && item.m_dropPrefab.name == Id;

        internal static void Register(ObjectDB db)
        {
            // Building guards against re-entry while this method runs, and an existing entry with
            // the same name makes the call do nothing.
            if (!db || Building || db.m_items.Any(p => p && p.name == Id)) return;
            GameObject source = db.m_items.FirstOrDefault(p => p && p.name == "SealSoup");
            Recipe vanilla = db.m_recipes.FirstOrDefault(r => r && r.m_item && r.m_item.gameObject.name == "SealSoup");
            if (!source || !vanilla || !vanilla.m_craftingStation) return;
            ItemDrop[] items = new[] { "Mushroom", "MushroomYellow", "MushroomMagecap", "MushroomJotunPuffs", "MushroomSmokePuff", "MushroomBzerker", "Sap" }.
                Select(id => db.m_items.FirstOrDefault(p => p && p.name == id)?.GetComponent<ItemDrop>()).ToArray();
            // All seven ingredients must resolve, otherwise nothing is registered.
            if (items.Any(i => !i)) return;
            Building = true;
            try
            {
                if (!Prefab)
                {
                    // The root is inactive, so the clone placed under it stays inactive in the
                    // hierarchy even after SetActive(true) below.
                    Root = new GameObject("VM.FoodPrefabs"); Root.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(Root);
                    Prefab = UnityEngine.Object.Instantiate(source, Root.transform, false); Prefab.name = Id; Prefab.SetActive(true);
                    // Item data and its shared data are copied before editing, so renaming and
                    // restatting the clone leaves the source soup's definition untouched.
                    ItemDrop drop = Prefab.GetComponent<ItemDrop>(); drop.m_itemData = drop.m_itemData.Clone(); drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(drop.m_itemData.m_shared, null); drop.m_itemData.m_dropPrefab = Prefab;
                    ItemDrop.ItemData.SharedData data = drop.m_itemData.m_shared; data.m_name = "Valhallar Megin"; data.m_description = "Un preparado de seis hongos y savia de Yggdrasil que promete acercar al mortal al poder de los dioses. Algunos regresan diciendo haber visto el mundo desde fuera de su propio cuerpo."; data.m_food = 70f; data.m_foodStamina = 70f; data.m_foodEitr = 70f; data.m_foodBurnTime = DeliriumRules.FoodDuration; data.m_foodRegen = 5f; data.m_consumeStatusEffect = null;
                    Texture2D art = LoadArt("SealSoup-base.png"), emission = LoadArt("SealSoup-emission.png"), icon = LoadArt("SealSoup-icon.png");
                    if (!emission) emission = DefaultEmission();
                    if (icon) data.m_icons = new[] { Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(.5f, .5f)) };
                    foreach (Renderer renderer in Prefab.GetComponentsInChildren<Renderer>(true)) if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                        {
                            Material[] materials = renderer.sharedMaterials;
                            // Each material is copied before textures are swapped, so the source
                            // soup's renderers keep their original look.
                            for (int i = 0; i < materials.Length; i++) if (materials[i]) { Material m = new Material(materials[i]); materials[i] = m; if (art && m.HasProperty("_MainTex")) m.SetTexture("_MainTex", art); if (emission && m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", emission); if (emission && m.HasProperty("_EmissiveTex")) m.SetTexture("_EmissiveTex", emission); if (m.HasProperty("_EmissionColor")) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", new Color(.35f, .65f, 1.2f)); } }
                            renderer.sharedMaterials = materials;
                        }
                    Recipe = ScriptableObject.CreateInstance<Recipe>(); Recipe.name = "Recipe_VM_DeliriumSoup"; Recipe.m_item = drop; Recipe.m_amount = 1; Recipe.m_minStationLevel = 5;
                }
                // Station and ingredients are reassigned on every call because they must reference
                // items of the database being registered.
                Recipe.m_craftingStation = vanilla.m_craftingStation;
                // The five mushrooms at indices 0 to 4 cost 3 each; MushroomBzerker and Sap at
                // indices 5 and 6 cost 1 each.
                Recipe.m_resources = items.Select((item, i) => new Piece.Requirement { m_resItem = item, m_amount = i < 5 ? 3 : 1, m_recover = true }).ToArray();
                db.m_items.Add(Prefab); if (!db.m_recipes.Contains(Recipe)) db.m_recipes.Add(Recipe);
                // Also covers a scene that already exists, since the Awake postfix only runs for
                // scenes created later.
                if (ZNetScene.instance) RegisterNetwork(ZNetScene.instance, (System.Collections.Generic.Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(ZNetScene.instance));
                Plugin.Log.LogInfo("Delirio food registered: SealSoup variant; cauldron level 5; 70/70/70; 2100 seconds.");
            }
            finally { Building = false; }
        }

        private static Texture2D LoadArt(string name)
        {
            // Reads an embedded PNG; a missing resource or failed decode returns null, and on
            // failure the partly made texture is destroyed and a warning logged, so callers keep
            // the original art.
            using (Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream("VikingMushrooms.FX.VM_Food_" + name)) { if (stream == null) return null; Texture2D texture = null; try { texture = new Texture2D(2, 2, TextureFormat.RGBA32, true); using (MemoryStream memory = new MemoryStream()) { stream.CopyTo(memory); if (!texture.LoadImage(memory.ToArray(), true)) throw new InvalidDataException("Invalid PNG"); } texture.name = "VM.Delirio." + name; texture.wrapMode = TextureWrapMode.Clamp; return texture; } catch (Exception ex) { if (texture) UnityEngine.Object.Destroy(texture); Plugin.Log.LogWarning("Delirio food art ignored: " + name + ": " + ex.Message); return null; } }
        }

        private static Texture2D DefaultEmission()
        {
            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, true); texture.name = "VM.Delirio.Emission";
            Color[] pixels = new Color[64 * 64];
            // Draws a coloured disc of radius √72 ≈ 8.5 px centred at (31.5, 53.5) on black, with
            // hue cycling along x: at x = 31 the hue is 8/17 ≈ 0.47.
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) { float dx = x - 31.5f, dy = y - 53.5f; pixels[y * 64 + x] = dx * dx + dy * dy < 72f ? Color.HSVToRGB(Mathf.Repeat((x - 23) / 17f, 1f), .85f, 1f) : Color.black; }
            texture.SetPixels(pixels); texture.Apply(true, true); texture.wrapMode = TextureWrapMode.Clamp; return texture;
        }

        internal static void RegisterNetwork(ZNetScene scene, System.Collections.Generic.Dictionary<int, GameObject> named)
        {
            if (!Prefab) return;
            if (!scene.m_prefabs.Contains(Prefab)) scene.m_prefabs.Add(Prefab);
            // Overwrites any prefab already stored under the same hash.
            named[Id.GetStableHashCode()] = Prefab;
        }
    }

    /// <summary>
    /// Runs before the database refreshes its lookups, so the added item and recipe are included.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "UpdateRegisters")]
    internal static class DeliriumFoodDatabasePatch { private static void Prefix(ObjectDB __instance) => DeliriumFood.Register(__instance); }
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class DeliriumFoodNetworkPatch { private static void Postfix(ZNetScene __instance, System.Collections.Generic.Dictionary<int, GameObject> ___m_namedPrefabs) => DeliriumFood.RegisterNetwork(__instance, ___m_namedPrefabs); }
}
