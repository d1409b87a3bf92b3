/*
 * Stand-in for the game's items (not the game): ItemDrop with its ItemData and shared data, the item database
 * ObjectDB with recipes and status effects, crafting requirements, cooking stations, smelters and fermenters,
 * the inventory and skills, written from what the plug-in reads. ObjectDB.UpdateRegisters rebuilds the name
 * lookups as the game's does, so items added before it are found afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Models items, the item database, recipes, processing stations, a grid inventory and timed status
/// effects as plain data with a few lookups. ObjectDB and StatusEffect both match on the stable
/// hash of an object's name: the item prefab through a dictionary, the status effect by a linear
/// scan of the list. Inventory places each new item in the first empty cell, scanning x across a
/// row before moving down a row. It removes an item from its list once the item's stack falls to
/// zero or below. A status effect whose lifetime is zero or less never reports itself done.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>The copy made by Instantiate gets its own item data pointing at the same shared data, as in the game.</summary>
    protected internal override void OnCopied() { m_itemData = m_itemData.Clone(); }

    public class ItemData
    {
        public enum ItemType { None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23 }
        public enum AnimationState { Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, LeftTorch, Atgeir, TwoHandedAxe, FishingRod, Crossbow, Knives, Staves, Greatsword, MagicItem, DualAxes }

        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1, m_quality = 1, m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;

        public ItemData Clone() { var c = (ItemData)MemberwiseClone(); return c; }
        public bool IsEquipable() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.Bow or ItemType.Shield or ItemType.Helmet or ItemType.Chest or ItemType.Legs or ItemType.Shoulder or ItemType.Utility or ItemType.Tool or ItemType.TwoHandedWeapon or ItemType.TwoHandedWeaponLeft or ItemType.Torch or ItemType.Ammo;
        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.Bow or ItemType.TwoHandedWeapon or ItemType.TwoHandedWeaponLeft or ItemType.Torch;
        public bool HavePrimaryAttack() => m_shared.m_attack != null && !string.IsNullOrEmpty(m_shared.m_attack.m_attackAnimation);
        /// <summary>The weapon's damage at its quality: each level above the first adds the per-level damage.</summary>
        public HitData.DamageTypes GetDamage()
        {
            HitData.DamageTypes d = m_shared.m_damages;
            if (m_quality > 1) d.Add(m_shared.m_damagesPerLevel, m_quality - 1);
            return d;
        }
        public float GetDrawStaminaDrain() => m_shared.m_attack != null ? m_shared.m_attack.m_drawStaminaDrain : 0f;
        public float GetDrawEitrDrain() => m_shared.m_attack != null ? m_shared.m_attack.m_drawEitrDrain : 0f;
        public Sprite GetIcon() => m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
        public int m_variant;

        public class SharedData
        {
            public string m_name = "", m_description = "", m_ammoType = "";
            public ItemType m_itemType = ItemType.Misc;
            public AnimationState m_animationState = AnimationState.OneHanded;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public Sprite[] m_icons = new Sprite[0];
            public float m_food, m_foodStamina, m_foodEitr, m_foodBurnTime, m_foodRegen;
            public int m_maxStackSize = 1, m_toolTier;
            public float m_attackForce = 30f, m_backstabBonus = 4f;
            public bool m_blockable = true, m_dodgeable = true;
            public HitData.DamageTypes m_damages, m_damagesPerLevel;
            public Attack m_attack = new Attack(), m_secondaryAttack = new Attack();
            public StatusEffect m_consumeStatusEffect;
            public EffectList m_hitEffect = new EffectList(), m_startEffect = new EffectList(), m_triggerEffect = new EffectList(), m_trailStartEffect = new EffectList();
        }
    }
}

public struct Vector2i { public int x, y; public Vector2i(int x, int y) { this.x = x; this.y = y; } }

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    void Awake() { instance = this; UpdateRegisters(); }
    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Rebuilds the item lookup by name hash from m_items.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items) if (item) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject go) ? go : null;
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(se => se && se.NameHash() == nameHash);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1, m_minStationLevel = 1;
    public bool m_enabled = true, m_requireOnlyOneIngredient;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    [Serializable]
    public class Requirement { public ItemDrop m_resItem; public int m_amount = 1, m_amountPerLevel; public bool m_recover = true; }
}

public class CraftingStation : MonoBehaviour { public string m_name = ""; }

public class CookingStation : MonoBehaviour
{
    [Serializable] public class ItemConversion { public ItemDrop m_from, m_to; }
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class Smelter : MonoBehaviour
{
    [Serializable] public class ItemConversion { public ItemDrop m_from, m_to; }
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class Fermenter : MonoBehaviour
{
    [Serializable] public class ItemConversion { public ItemDrop m_from, m_to; public int m_producedItems = 4; }
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class Inventory
{
    readonly string m_name; readonly int m_width, m_height;
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Inventory(string name, int w, int h) { m_name = name; m_width = w; m_height = h; }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    /// <summary>Puts an item in the first free slot, row by row; false when the inventory is full.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) { item.m_gridPos = new Vector2i(x, y); m_inventory.Add(item); return true; }
        return false;
    }
    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (--item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }
    /// <summary>The equipped ammunition of that type, else the first such item.</summary>
    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null)
    {
        var ammo = m_inventory.Where(i => (i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) && i.m_shared.m_ammoType == ammoName
            && (matchPrefabName == null || (i.m_dropPrefab && i.m_dropPrefab.name == matchPrefabName))).ToList();
        return ammo.FirstOrDefault(i => i.m_equipped) ?? ammo.FirstOrDefault();
    }
}

public class Skills
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107, Ride = 110, All = 999 }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public float m_ttl;
    protected float m_time;
    public int NameHash() => name.GetStableHashCode();
    public bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public void ResetTime() => m_time = 0f;
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public StatusEffect CreateCopy() => (StatusEffect)CloneObject();
}

public class SE_Stats : StatusEffect { }
/// <summary>Sickness after a projection: the game's puke status.</summary>
public class SE_Puke : SE_Stats { }
