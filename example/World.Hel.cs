/*
 * The Vision of Hel's part of the stand-in world: the game prefabs the trance copies (the ghost
 * with its smoke, the crow, the chain, the ground fog, the skeleton, Fader's wall of fire), the
 * frost-fire sword whose flames it borrows, and a tree and a rock near the start for the runes.
 */
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;
using SkillType = Skills.SkillType;

namespace Example
{
    public sealed partial class World
    {
        partial void HelAssets()
        {
            // The ghost: a rigged "Visual" that plays "Idle", with the three smokes the phantom copies.
            GameObject ghost = Creature<Character>("Ghost", Character.Faction.Undead, 60f, 1.9f, Anim("Idle", 2f));
            Transform ghostVisual = ghost.transform.Find("Visual");
            foreach (string n in new[] { "black_smoke", "SmallerSmoke", "trails" }) Particles(ghostVisual.gameObject, n, 12f);

            // The crow: a "crow_anim" animator that plays "flying" over a small body.
            GameObject crow = Asset("Crow", typeof(ZNetView));
            GameObject crowAnim = Child(crow, "crow_anim", typeof(Animator));
            crowAnim.GetComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController { name = "Crow_controller", animationClips = new[] { Anim("flying", 1f) } };
            Box(crowAnim, "crow", new Vector3(.15f, .1f, .35f), Vector3.zero);
            prefabs.Add(crow);

            // A chain whose "model" is one link mesh.
            GameObject chain = Asset("Chain", typeof(ZNetView));
            GameObject link = Child(chain, "model", typeof(MeshFilter), typeof(MeshRenderer));
            link.GetComponent<MeshFilter>().sharedMesh = LinkMesh(); link.GetComponent<MeshRenderer>().sharedMaterial = Mat("chain_iron");
            prefabs.Add(chain);

            // Ground fog: one particle system.
            GameObject fog = Asset("vfx_ground_fog");
            Particles(fog, "fog", 4f);
            prefabs.Add(fog);

            // The skeleton: its skinned mesh under "Visual/_skeleton_base/Skeleton", on bones named as the player's.
            GameObject skeleton = Creature<Humanoid>("Skeleton", Character.Faction.Undead, 40f, 1.8f, Anim("Idle", 2f));
            Transform skeletonVisual = skeleton.transform.Find("Visual");
            GameObject skeletonBase = Child(skeletonVisual.gameObject, "_skeleton_base");
            Transform bones = skeletonVisual.Find("body");
            bones.SetParent(skeletonBase.transform, false); bones.name = "Skeleton";

            // Fader's wall of fire: the area damage (stripped by the copy), burning flames, embers, a glowing mesh and a light.
            GameObject wall = Asset("Fader_WallOfFire_AOE", typeof(ZNetView), typeof(Aoe));
            Particles(wall, "Burning", 30f, Mat("fader_fire", "Particles/Standard Unlit2", ("_Color", new Color(1f, .5f, .1f)), ("_EmissionColor", new Color(2f, .8f, .2f))));
            Particles(wall, "embers", 15f);
            Box(wall, "fire_base", new Vector3(2f, .1f, .6f), Vector3.zero, Mat("fader_fire_base", "Standard", ("_Color", new Color(.3f, .1f, 0f)), ("_EmissionColor", new Color(1.5f, .4f, .05f))));
            Child(wall, "Point light", typeof(Light)).GetComponent<Light>().color = new Color(1f, .5f, .2f);
            prefabs.Add(wall);

            // The frost-fire sword, whose "flames" the trance copies onto held weapons.
            GameObject sword = Weapon("SwordGold_FrostFire", "$item_sword_gold_frostfire", ItemType.OneHandedWeapon, SkillType.Swords, 80, Swing("swing_longsword"), Swing("sword_secondary"));
            Particles(sword.transform.Find("attach").gameObject, "flames", 40f);
        }

        partial void HelScene()
        {
            // A tree and a rock within rune reach of the start, either side of the player, on the ground (top at y 32).
            GameObject tree = new GameObject("Beech1", typeof(TreeBase));
            tree.transform.position = new Vector3(7f, 32f, 0f);
            Box(tree, "trunk", new Vector3(.8f, 8f, .8f), new Vector3(0f, 4f, 0f)).AddComponent<BoxCollider>();
            GameObject rock = new GameObject("rock4_forest");
            rock.transform.position = new Vector3(-7f, 32f, -1f);
            Box(rock, "rock", new Vector3(3f, 2.5f, 3f), new Vector3(0f, 1.25f, 0f), null, LayerMask.NameToLayer("static_solid")).AddComponent<BoxCollider>();
        }

        /// <summary>One chain link as a thin plate, longest along y.</summary>
        static Mesh LinkMesh()
        {
            var mesh = new Mesh { name = "chain_link", vertices = new[] { new Vector3(-.15f, -.3f, 0), new Vector3(.15f, -.3f, 0), new Vector3(.15f, .3f, 0), new Vector3(-.15f, .3f, 0), new Vector3(-.15f, -.3f, .05f), new Vector3(.15f, -.3f, .05f), new Vector3(.15f, .3f, .05f), new Vector3(-.15f, .3f, .05f) }, triangles = new[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7 } };
            mesh.RecalculateBounds(); mesh.RecalculateNormals();
            return mesh;
        }
    }
}
