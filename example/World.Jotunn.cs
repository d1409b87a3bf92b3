/*
 * Jotunn Blood's part of the stand-in world: the effect prefabs its presentation copies (the stone
 * golem's footstep dust, the troll's ground-slam ring, the golem and sledge hit sounds), the charred
 * giant with its greatsword swing and the sword it holds, and the seven zone locations whose prefabs
 * it turns into stone relics (loaded through soft references).
 */
using System.Collections.Generic;
using System.Linq;
using SoftReferenceableAssets;
using UnityEngine;

namespace Example
{
    public sealed partial class World
    {
        readonly List<ZoneSystem.ZoneLocation> jotunnLocations = new List<ZoneSystem.ZoneLocation>();

        partial void JotunnAssets()
        {
            GameObject footstep = Asset("vfx_stonegolem_footstep", typeof(ParticleSystem));
            footstep.GetComponent<ParticleSystemRenderer>().sharedMaterial = Mat("stonegolem_dust", "Particles/Standard Unlit2", ("_Color", Color.gray));
            prefabs.Add(footstep);
            GameObject slam = Asset("vfx_troll_groundslam");
            Particles(slam, "poff_ring", 40f);
            prefabs.Add(slam);

            GameObject golemHit = Asset("sfx_stonegolem_attack_hit", typeof(AudioSource), typeof(ZSFX));
            golemHit.GetComponent<ZSFX>().m_audioClips = new[] { Clip("stonegolem_attack_hit_01"), Clip("stonegolem_attack_hit_02") };
            prefabs.Add(golemHit);
            GameObject demolisher = Asset("fx_sledge_demolisher_hit");
            Sound(demolisher, "sfx", "sledge_hit_heavy", "sledge_demolisher_hit");
            Particles(demolisher, "debris", 20f);
            prefabs.Add(demolisher);
            GameObject ironHit = Asset("sfx_sledge_iron_hit", typeof(AudioSource), typeof(ZSFX));
            ironHit.GetComponent<ZSFX>().m_audioClips = new[] { Clip("sledge_iron_hit") };
            prefabs.Add(ironHit);

            // The giant: its greatsword swing raises the right arm's sword overhead and brings it
            // down in front of it, and the sword goes in the "Attach.r" bone of the right hand.
            AnimationClip swing = Anim("Attack Swing Greatsword", 2.2f, "OnAttackTrigger");
            swing.SetCurve("Armature/Hips/Spine/Spine1/Spine2/RightArm", typeof(Transform), "localEulerAnglesRaw.x", AnimationCurve.Linear(0f, 0f, swing.length, 200f));
            GameObject giant = Creature<Humanoid>("Charred_Melee_Dyrnwyn", Character.Faction.Demon, 1500f, 2.4f, Anim("Idle", 2f), swing);
            Child(giant.transform.Find("Visual/Armature/Hips/Spine/Spine1/Spine2/RightArm/RightForeArm/RightHand").gameObject, "Attach.r");
            GameObject sword = Asset("charred_dyrnwyn_greatsword_swing");
            GameObject attach = Child(sword, "attach");
            Box(attach, "blade", new Vector3(.12f, 1.6f, .03f), new Vector3(0f, .95f, 0f));
            Box(attach, "hilt", new Vector3(.3f, .05f, .05f), new Vector3(0f, .12f, 0f));
            Particles(sword, "trail", 30f);
            prefabs.Add(sword);

            // The locations: ruins of giants and their swords, and frozen ships, each a few meshes;
            // the first has a lower level of detail that is not copied.
            GameObject skull = Location("Mistlands_Giant1", ("giant_skull", new Vector3(6f, 5f, 7f), new Vector3(0f, 2f, 0f)), ("giant_ribs", new Vector3(10f, 6f, 3f), new Vector3(0f, 3f, 8f)));
            GameObject lod1 = Box(skull, "giant_skull_LOD1", new Vector3(6f, 5f, 7f), new Vector3(0f, 2f, 0f));
            LODGroup lods = skull.AddComponent<LODGroup>();
            lods.SetLODs(new[] { new LOD(.5f, skull.GetComponentsInChildren<MeshRenderer>(true).Where(r => r.gameObject != lod1).ToArray<Renderer>()), new LOD(.1f, new Renderer[] { lod1.GetComponent<MeshRenderer>() }) });
            Location("Mistlands_Giant2", ("giant_arm", new Vector3(3f, 14f, 3f), new Vector3(2f, 6f, 0f)), ("giant_hand", new Vector3(5f, 2f, 4f), new Vector3(2f, 1f, 3f)));
            Location("Mistlands_Swords1", ("sword_blade", new Vector3(1.2f, 20f, .3f), new Vector3(0f, 8f, 0f)), ("sword_guard", new Vector3(5f, .8f, .8f), new Vector3(0f, 18f, 0f)));
            Location("Mistlands_Swords2", ("sword_blade", new Vector3(1f, 16f, .3f), new Vector3(-3f, 6f, 0f)), ("sword_blade_broken", new Vector3(1f, 6f, .3f), new Vector3(4f, 2f, 1f)));
            for (int i = 1; i <= 3; i++)
                Location("FrozenShip0" + i + "_DN", ("hull", new Vector3(6f, 3f, 20f), new Vector3(0f, -1f, 0f)), ("mast", new Vector3(.5f, 12f, .5f), new Vector3(0f, 6f, 0f)), ("ice", new Vector3(9f, 1f, 24f), new Vector3(0f, -2f, 0f)));
        }

        /// <summary>A location prefab of boxes, registered for soft references.</summary>
        GameObject Location(string name, params (string part, Vector3 size, Vector3 at)[] parts)
        {
            GameObject go = Asset(name);
            foreach (var (part, size, at) in parts) Box(go, part, size, at);
            jotunnLocations.Add(new ZoneSystem.ZoneLocation { m_name = name, m_prefabName = name, m_prefab = new SoftReference<GameObject>(AssetRegistry.Register(go)) });
            return go;
        }

        partial void JotunnScene()
        {
            ZoneSystem.instance.m_locations = ZoneSystem.instance.m_locations.Concat(jotunnLocations).ToArray();
        }
    }
}
