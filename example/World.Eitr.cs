/*
 * The stand-in world's part for Eitr Overload: the staffs and their projectiles (the three vanilla
 * projectiles that echo from any staff, a third-party staff with its own projectile, a per-burst
 * staff and a summoning staff whose spawn counts as an emitted spell), the prefabs the arcanum
 * copies (mushrooms, the mage table and its extension, the deer's gaze bones, a greydwarf root,
 * the staff and potion effects, the rupture sound), and the "Greydwarf_camp1" location whose roots
 * the illusions cycle through, loaded through a soft reference.
 */
using System.Linq;
using SoftReferenceableAssets;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;
using SkillType = Skills.SkillType;

namespace Example
{
    public sealed partial class World
    {
        AssetID eitrCamp;

        partial void EitrAssets()
        {
            Attack Bolt(string animation, string projectile, float eitr) => new Attack { m_attackType = Attack.AttackType.Projectile, m_attackAnimation = animation, m_attackStamina = 0f, m_attackEitr = eitr, m_projectileVel = 25f, m_attackProjectile = Projectile(projectile) };
            GameObject ice = Weapon("StaffIceShards", "$item_stafficeshards", ItemType.TwoHandedWeapon, SkillType.ElementalMagic, 0, Bolt("staff_rapidfire", "staff_iceshard_projectile", 4f), length: 1.6f);
            ItemDrop.ItemData.SharedData iceShared = ice.GetComponent<ItemDrop>().m_itemData.m_shared;
            iceShared.m_damages.m_frost = 20f; iceShared.m_attack.m_perBurstResourceUsage = true; iceShared.m_attack.m_projectileBursts = 4; iceShared.m_attack.m_burstInterval = .1f;
            iceShared.m_secondaryAttack = iceShared.m_attack.Clone();
            GameObject lightning = Weapon("StaffLightning", "$item_stafflightning", ItemType.TwoHandedWeapon, SkillType.ElementalMagic, 0, Bolt("staff_lightning", "staff_lightning_projectile", 10f), length: 1.6f);
            lightning.GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_lightning = 40f;
            GameObject meadows = Weapon("RDM_staff_meadows", "$item_rdm_staff_meadows", ItemType.TwoHandedWeapon, SkillType.ElementalMagic, 30, Bolt("staff_fireball", "projectile_meadows", 20f), length: 1.6f);
            meadows.GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_blunt = 10f;
            GameObject spawn = Asset("staff_skeleton_spawn", typeof(SpawnAbility)); prefabs.Add(spawn);
            Weapon("StaffSkeleton", "$item_staffskeleton", ItemType.TwoHandedWeapon, SkillType.BloodMagic, 0,
                new Attack { m_attackType = Attack.AttackType.Projectile, m_attackAnimation = "staff_summon", m_attackStamina = 0f, m_attackEitr = 30f, m_projectileVel = 0f, m_attackProjectile = spawn }, length: 1.6f);

            // The arcanum's sources: the mushrooms of the clusters, the mage table's drips, flare and
            // high part, the staff and potion effects its discharge and mist copy, and a lone root.
            foreach (string name in new[] { "MushroomMagecap", "MushroomBzerker" })
            {
                GameObject item = Db.m_items.First(i => i.name == name);
                if (!item.transform.Find("attach")) Box(Child(item, "attach"), "default", Vector3.one * .2f, Vector3.zero);
            }
            foreach (string name in new[] { "Pickable_Mushroom_Magecap", "Pickable_Mushroom_JotunPuffs", "Pickable_Mushroom_yellow", "Pickable_Mushroom_blue" })
            {
                GameObject pickable = Asset(name);
                Box(Child(pickable, "visual"), "mushroom", new Vector3(.15f, .25f, .15f), new Vector3(0, .12f, 0));
                prefabs.Add(pickable);
            }
            GameObject table = Asset("piece_magetable");
            Box(table, "default", new Vector3(2f, 1f, 1f), new Vector3(0, .5f, 0));
            Particles(Child(table, "Effects"), "drips", 6f);
            prefabs.Add(table);
            GameObject ext = Asset("piece_magetable_ext2");
            GameObject high = Child(Child(ext, "new"), "high");
            Box(high, "basin", new Vector3(1f, 1.2f, 1f), new Vector3(0, .6f, 0));
            Particles(Child(ext.transform.Find("new").gameObject, "flames"), "flare", 12f);
            prefabs.Add(ext);
            GameObject root = Asset("Greydwarf_Root");
            Box(root, "default", new Vector3(.4f, 2f, .4f), new Vector3(0, 1f, 0));
            prefabs.Add(root);
            GameObject staffFire = Asset("vfx_lightningstaff_fire"); Particles(staffFire, "shockwave", 0f); prefabs.Add(staffFire);
            GameObject weaponHit = Asset("fx_lightningweapon_hit"); Particles(weaponHit, "Sparks", 0f); prefabs.Add(weaponHit);
            GameObject potion = Asset("vfx_Potion_eitr_minor"); Particles(potion, "trails", 8f); Particles(potion, "flakes", 8f); prefabs.Add(potion);
            GameObject hitSound = Asset("fx_lightningstaffprojectile_hit"); Sound(hitSound, "sfx", "sfx_lightningstaff_hit"); prefabs.Add(hitSound);

            // The deer's neck and head, where an illusory deer turns to look at the player.
            Transform bone = creatures["Deer"].transform.Find("Visual");
            foreach (string name in new[] { "CG", "Pelvis", "Spine", "Spine1", "Spine2", "Neck", "Neck1", "Head" })
            {
                Transform next = new GameObject(name).transform; next.SetParent(bone, false);
                next.localPosition = name == "CG" ? new Vector3(0, .9f, 0) : new Vector3(0, .1f, .1f);
                bone = next;
            }

            // A greydwarf camp with roots of several sizes and turns; locations load by soft reference.
            GameObject camp = Asset("Greydwarf_camp1");
            camp.transform.localScale = Vector3.one * .5f;
            for (int i = 0; i < 3; i++)
            {
                GameObject r = Child(camp, i == 0 ? "Greydwarf_Root" : $"Greydwarf_Root ({i})");
                r.transform.localPosition = new Vector3(i * 3f, 0, i);
                r.transform.localRotation = Quaternion.Euler(0, 40f * i, 10f * i);
                r.transform.localScale = Vector3.one * (1f + i * .5f);
                Box(r, "default", new Vector3(.4f, 2f, .4f), new Vector3(0, 1f, 0));
            }
            Box(camp, "fireplace", new Vector3(1f, .3f, 1f), Vector3.zero);
            eitrCamp = AssetRegistry.Register(camp);
        }

        partial void EitrScene()
        {
            ZoneSystem.instance.m_locations = ZoneSystem.instance.m_locations.Append(new ZoneSystem.ZoneLocation { m_name = "Greydwarf_camp1", m_prefabName = "Greydwarf_camp1", m_prefab = new SoftReference<GameObject>(eitrCamp) }).ToArray();
        }
    }
}
