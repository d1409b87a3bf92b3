/*
 * Berserksgangr's part of the stand-in world: the Bjorn the spirit is copied from (its attack
 * clips, the bones the spirit's reach is measured on, and its default attack items with their
 * start sounds), the eye sockets of the boar the spectral boars and eyes are copied from, and the
 * blood sword whose "Swirls" and "blood drip" particle systems the blood weapons clone.
 */
using System.Linq;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;
using SkillType = Skills.SkillType;

namespace Example
{
    public sealed partial class World
    {
        static readonly (string item, string clip, Attack.AttackType type)[] BjornAttacks =
        {
            ("bjorn_swipe_l", "Attack Swipe L", Attack.AttackType.Horizontal), ("bjorn_swipe_r", "Attack Swipe R", Attack.AttackType.Horizontal),
            ("bjorn_bite", "Attack Bite", Attack.AttackType.Horizontal), ("bjorn_claws", "Attack Claws", Attack.AttackType.Horizontal), ("bjorn_slam", "Attack Slam", Attack.AttackType.Area),
        };

        partial void BerserkAssets()
        {
            GameObject bjorn = Creature<Humanoid>("Bjorn", Character.Faction.ForestMonsters, 600f, 2.2f,
                new[] { Anim("Idle", 2f) }.Concat(BjornAttacks.Select(a => Anim(a.clip, 1.2f, "Hit"))).ToArray());
            Transform armature = bjorn.transform.Find("Visual/Armature");
            Transform root = Child(armature.gameObject, "Root").transform; Child(root.gameObject, "CoG").transform.localPosition = new Vector3(0f, 1.1f, 0f);
            Transform[] feet = bjorn.GetComponentsInChildren<Transform>(true).Where(t => t.name == "LeftFoot" || t.name == "RightFoot").ToArray();
            foreach (Transform foot in feet) Child(foot.gameObject, foot.name == "LeftFoot" ? "Front_Toe.L" : "Front_Toe.R").transform.localPosition = new Vector3(0f, 0f, .5f);
            Transform head = bjorn.GetComponentsInChildren<Transform>(true).First(t => t.name == "Head");
            Child(head.gameObject, "Nose").transform.localPosition = new Vector3(0f, 0f, .45f);
            GameObject sfx = Asset("sfx_bjorn_attack"); Sound(sfx, "sfx", "bjorn_attack"); prefabs.Add(sfx);
            bjorn.GetComponent<Humanoid>().m_defaultItems = BjornAttacks.Select(a =>
            {
                GameObject item = Asset(a.item, typeof(ItemDrop));
                ItemDrop.ItemData data = item.GetComponent<ItemDrop>().m_itemData;
                data.m_dropPrefab = item; data.m_shared.m_name = a.item; data.m_shared.m_itemType = ItemType.OneHandedWeapon; data.m_shared.m_skillType = SkillType.Unarmed;
                data.m_shared.m_attack = Swing(a.clip, a.type, 2.5f);
                data.m_shared.m_attack.m_startEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = sfx } };
                prefabs.Add(item);
                return item;
            }).ToArray();

            // Eye sockets on the boar's head, where the copies get their glowing eyes.
            Transform boarHead = creatures["Boar"].GetComponentsInChildren<Transform>(true).First(t => t.name == "Head");
            Child(boarHead.gameObject, "Eye.L").transform.localPosition = new Vector3(-.06f, .03f, .1f);
            Child(boarHead.gameObject, "Eye.R").transform.localPosition = new Vector3(.06f, .03f, .1f);

            GameObject blood = Weapon("SwordNiedhoggBlood", "$item_sword_niedhogg_blood", ItemType.OneHandedWeapon, SkillType.Swords, 120, Swing("swing_longsword"), Swing("sword_secondary"));
            GameObject attach = blood.transform.Find("attach").gameObject;
            Particles(attach, "Swirls", 20f);
            Particles(attach, "blood drip", 6f);
        }
    }
}
