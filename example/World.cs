/*
 * The stand-in world, built in plain data: the item database with the mushrooms, foods, weapons
 * and armour the plug-in looks up; the creatures and effect prefabs it copies; the scene's
 * services (network, camera, HUD, environments, zones, audio); ground, water, trees and rocks;
 * and the local player. Each object has just the children and components the plug-in reads.
 * Building happens in two steps, as in the game: the item database exists before plug-ins load
 * (the main menu), and the world is entered after (Enter).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ItemType = ItemDrop.ItemData.ItemType;
using SkillType = Skills.SkillType;

namespace Example
{
    public sealed partial class World
    {
        /// <summary>
        /// The item database lives on "_GameMain". Item adds each item to its m_items list, and
        /// Recipe and Creatures later find items there by name with First, which throws if the name
        /// is absent.
        /// </summary>
        public ObjectDB Db { get; }
        public Player Player { get; private set; }
        public Camera Camera { get; private set; }
        /// <summary>
        /// These are the prefabs that Enter hands to ZNetScene. Asset does not add to this list by
        /// itself, so each builder that wants a prefab found by ZNetScene.GetPrefab calls
        /// prefabs.Add explicitly.
        /// </summary>
        readonly List<GameObject> prefabs = new List<GameObject>();
        /// <summary>
        /// Filled by Creature and keyed by prefab name. A repeated name replaces the earlier entry.
        /// EitrAssets reads creatures["Deer"], so Creatures must run before it.
        /// </summary>
        readonly Dictionary<string, GameObject> creatures = new Dictionary<string, GameObject>();

        /// <summary>
        /// The order of these 19 names sets the bone indices of every skinned body: vertex weights
        /// use index i for Bones[i]. Every name must be one that Visual creates, or its dictionary
        /// lookup throws.
        /// </summary>
        static readonly string[] Bones = { "Hips", "Spine", "Spine1", "Spine2", "Neck", "Head", "Jaw", "LeftArm", "LeftForeArm", "LeftHand", "RightArm", "RightForeArm", "RightHand", "LeftUpLeg", "LeftLeg", "LeftFoot", "RightUpLeg", "RightLeg", "RightFoot" };

        /// <summary>The main menu: the item database and every prefab.</summary>
        public World()
        {
            // Components added to an inactive object do not get Awake until it is activated. The
            // database therefore wakes at the SetActive(true) below, with every item already in
            // place.
            GameObject main = new GameObject("_GameMain"); main.SetActive(false);
            Db = main.AddComponent<ObjectDB>();
            // Items must come first, because Creatures looks up "PlayerUnarmed" in Db.m_items.
            Items(); Creatures(); Effects();
            // The trance parts run after the base builders because they read what those builders
            // made, for example EitrAssets reading the deer from creatures.
            BerserkAssets(); HelAssets(); EitrAssets(); JotunnAssets(); AshAssets(); DeliriumAssets(); InterfaceAssets();
            main.SetActive(true);
            // The network scene lists the items as they are before plug-ins load.
            prefabs.AddRange(Db.m_items);
        }

        // Each trance's part of the world, in World.<Trance>.cs: its prefabs and items (before the
        // plug-in loads) and its objects in the scene (after the world is entered).
        partial void BerserkAssets(); partial void HelAssets(); partial void EitrAssets(); partial void JotunnAssets(); partial void AshAssets(); partial void DeliriumAssets(); partial void InterfaceAssets();
        partial void BerserkScene(); partial void HelScene(); partial void EitrScene(); partial void JotunnScene(); partial void AshScene(); partial void DeliriumScene(); partial void InterfaceScene();

        /// <summary>Entering the world: the database registers again, then the scene's services, the ground and the player appear.</summary>
        public void Enter()
        {
            // The database's registration runs a second time here, after the constructor, now that
            // the world is being entered.
            Db.UpdateRegisters();
            new GameObject("_ZNet", typeof(ZNet));
            // ZNetScene is kept inactive until m_prefabs holds the whole list, so it wakes with
            // every prefab already registered.
            GameObject sceneGo = new GameObject("_ZNetScene"); sceneGo.SetActive(false);
            ZNetScene scene = sceneGo.AddComponent<ZNetScene>(); scene.m_prefabs.AddRange(prefabs);
            sceneGo.SetActive(true);
            // Environment creates ZoneSystem and AudioMan. EitrScene and JotunnScene append to
            // ZoneSystem.instance.m_locations, so Environment must run before the trance scene
            // parts.
            Environment(); Ground(); CameraRig(); Interface();
            BerserkScene(); HelScene(); EitrScene(); JotunnScene(); AshScene(); DeliriumScene(); InterfaceScene();
            // The player is placed last, at y 32, which is the top of the main terrain collider
            // (centre 27 plus half of its 10 m height).
            Player = Instantiate("Player", new Vector3(0f, 32f, 0f), Quaternion.identity).GetComponent<Player>();
            Player.m_localPlayer = Player;
            // Instantiate names copies "Player(Clone)", so the local player gets the bare prefab
            // name back.
            Player.name = "Player";
        }

        /// <summary>Places a copy of a creature the given distance in front of the player, facing it; null for a name that is no creature.</summary>
        public Character Spawn(string creature, float distance)
        {
            // Only prefabs that were in the list handed to ZNetScene in Enter can be found here.
            GameObject prefab = ZNetScene.instance.GetPrefab(creature);
            // The Unity bool test treats both a missing prefab and one without a Character as
            // false. Items and effects therefore give null too.
            if (!prefab || !prefab.GetComponent<Character>()) return null;
            Transform p = Player.transform;
            // For example, a player at (0, 32, 0) facing +z with distance 5 gives (0, 32, 5), and
            // LookRotation(-forward) turns the copy back towards the player.
            Vector3 at = p.position + p.forward * distance;
            return Instantiate(creature, at, Quaternion.LookRotation(-p.forward)).GetComponent<Character>();
        }

        static GameObject Instantiate(string prefab, Vector3 at, Quaternion rotation)
        {
            GameObject copy = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, rotation);
            // Copies are named "name(Clone)" after the requested prefab name.
            copy.name = prefab + "(Clone)";
            return copy;
        }

        // ---- building blocks ----

        /// <summary>A prefab under the inactive assets root; its components are added there, so none of them wakes (as a prefab's never do).</summary>
        static GameObject Asset(string name, params Type[] components)
        {
            var go = new GameObject(name);
            // The object is parented under the inactive assets root before any component is added.
            // If the order were reversed, the components would wake on an active object.
            go.transform.SetParent(Engine.Assets.transform, false);
            foreach (Type type in components) go.AddComponent(type);
            return go;
        }

        static GameObject Child(GameObject parent, string name, params Type[] components)
        {
            var go = new GameObject(name);
            // Under an asset, the child's components stay asleep. Under an active scene object,
            // they wake as they are added.
            go.transform.SetParent(parent.transform, false);
            foreach (Type t in components) go.AddComponent(t);
            return go;
        }

        static Material Mat(string name, string shader = "Standard", params (string name, object value)[] props)
        {
            var m = new Material(Shader.Find(shader)) { name = name };
            // Only Color, float and Texture values are applied. A value of any other type is
            // passed over without effect.
            foreach (var (p, v) in props)
                switch (v) { case Color c: m.SetColor(p, c); break; case float f: m.SetFloat(p, f); break; case Texture t: m.SetTexture(p, t); break; }
            return m;
        }

        /// <summary>A box-shaped mesh object under parent, of the given size, with a material.</summary>
        static GameObject Box(GameObject parent, string name, Vector3 size, Vector3 at, Material material = null, int layer = 0)
        {
            // The cube primitive has unit size, so the local scale below makes its dimensions
            // equal to size.
            GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            box.name = name; box.layer = layer;
            box.transform.SetParent(parent.transform, false);
            // The at value is the box's centre in parent space. For example, size (2, 1, 1) at (0,
            // .5, 0) puts the mage table's bottom face on its origin.
            box.transform.localPosition = at; box.transform.localScale = size;
            // Without a material, each box gets a new one named after the box.
            box.GetComponent<MeshRenderer>().sharedMaterial = material ?? Mat(name);
            return box;
        }

        static ParticleSystem Particles(GameObject parent, string name, float rate = 10f, Material material = null)
        {
            GameObject go = Child(parent, name, typeof(ParticleSystem));
            var ps = go.GetComponent<ParticleSystem>();
            // The emission module is a struct, but it writes through to its particle system, so
            // setting the rate on the local copy changes the system.
            var emission = ps.emission; emission.rateOverTime = rate;
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = material ?? Mat(name + "_mat", "Particles/Standard Unlit2", ("_Color", Color.white), ("_TintColor", Color.white));
            return ps;
        }

        static AudioClip Clip(string name, float seconds = 1f)
        {
            // The clip is mono at 44100 Hz and not streamed. Its sample count is 44100 × seconds,
            // truncated: the default 1 s gives 44100 samples, and 0.5 s gives 22050.
            AudioClip clip = AudioClip.Create(name, (int)(44100 * seconds), 1, 44100, false);
            return clip;
        }

        static ZSFX Sound(GameObject parent, string name, params string[] clips)
        {
            // The sound is a child holding an AudioSource and a ZSFX, so one prefab can carry
            // several of them under different names.
            ZSFX sfx = Child(parent, name, typeof(AudioSource), typeof(ZSFX)).GetComponent<ZSFX>();
            sfx.m_audioClips = clips.Select(c => Clip(c)).ToArray();
            return sfx;
        }

        static AnimationClip Anim(string name, float length, params string[] events)
            => new AnimationClip { name = name, length = length, events = events.Select(e => new AnimationEvent { functionName = e, time = length * .5f }).ToArray() };

        /// <summary>
        /// A rigged body under a "Visual" child: bones in a chain from the hips, a skinned "body"
        /// mesh with one box a bone, an animator whose controller plays the given clips, and the
        /// animation event relay.
        /// </summary>
        static GameObject Visual(GameObject root, float height, params AnimationClip[] clips)
        {
            GameObject visual = Child(root, "Visual", typeof(Animator), typeof(CharacterAnimEvent));
            var animator = visual.GetComponent<Animator>();
            animator.runtimeAnimatorController = new RuntimeAnimatorController { name = root.name + "_controller", animationClips = clips };
            animator.avatar = new Avatar();
            var bones = new Dictionary<string, Transform>();
            // The bones hang under "Armature". Paths such as
            // "Visual/Armature/Hips/Spine/Spine1/Spine2/RightArm/RightForeArm/RightHand" in
            // Creatures and JotunnAssets depend on this exact layout.
            Transform hips = Child(visual, "Armature").transform;
            Transform Bone(string name, Transform parent, Vector3 at) { var t = new GameObject(name).transform; t.SetParent(parent, false); t.localPosition = at; bones[name] = t; return t; }
            float h = height;
            // The hips sit at half the height. The three spine bones (.08 each), the neck (.1) and
            // the head (.06) put the head at .9 of the height, the same height as the eye set in
            // Creature. At 1.8 m that is 1.62 m.
            Transform b = Bone("Hips", hips, new Vector3(0, h * .5f, 0));
            Transform spine = Bone("Spine", b, new Vector3(0, h * .08f, 0)), spine1 = Bone("Spine1", spine, new Vector3(0, h * .08f, 0)), spine2 = Bone("Spine2", spine1, new Vector3(0, h * .08f, 0));
            Transform neck = Bone("Neck", spine2, new Vector3(0, h * .1f, 0)), head = Bone("Head", neck, new Vector3(0, h * .06f, 0)); Bone("Jaw", head, new Vector3(0, -h * .02f, h * .04f));
            foreach (string side in new[] { "Left", "Right" })
            {
                // Left bones mirror right ones through the sign of x.
                float x = side == "Left" ? -1 : 1;
                // The arms branch from Spine2. The hand ends .12 + .14 + .13 = .39 of the height
                // out from the spine.
                Transform arm = Bone(side + "Arm", spine2, new Vector3(x * h * .12f, h * .06f, 0)), fore = Bone(side + "ForeArm", arm, new Vector3(x * h * .14f, 0, 0));
                Bone(side + "Hand", fore, new Vector3(x * h * .13f, 0, 0));
                // The feet end at .5 - .05 - .22 - .22 = .01 of the height, just above the
                // creature's origin.
                Transform up = Bone(side + "UpLeg", b, new Vector3(x * h * .06f, -h * .05f, 0)), leg = Bone(side + "Leg", up, new Vector3(0, -h * .22f, 0));
                Bone(side + "Foot", leg, new Vector3(0, -h * .22f, h * .03f));
            }
            GameObject body = Child(visual, "body", typeof(SkinnedMeshRenderer));
            var skin = body.GetComponent<SkinnedMeshRenderer>();
            Transform[] boneList = Bones.Select(n => bones[n]).ToArray();
            var vertices = new List<Vector3>(); var weights = new List<BoneWeight>(); var triangles = new List<int>();
            for (int i = 0; i < boneList.Length; i++)
            {
                // Each bone gets a cube with half-size .05 of the height, centred on the bone in
                // Visual's local space. At 1.8 m the cube is 18 cm across.
                Vector3 c = visual.transform.InverseTransformPoint(boneList[i].position); float r = h * .05f;
                int start = vertices.Count;
                // The bits of k pick each corner's sign: bit 0 for x, bit 1 for y, bit 2 for z. So
                // k = 5 gives (+r, -r, +r). Every vertex is weighted fully to its own bone.
                for (int k = 0; k < 8; k++) { vertices.Add(c + new Vector3((k & 1) == 0 ? -r : r, (k & 2) == 0 ? -r : r, (k & 4) == 0 ? -r : r)); weights.Add(new BoneWeight { boneIndex0 = i, weight0 = 1f }); }
                // The 36 indices make 12 triangles. Offsetting them by start makes each cube use
                // only its own 8 vertices.
                foreach (int t in new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }) triangles.Add(start + t);
            }
            var mesh = new Mesh { name = root.name + "_body", vertices = vertices.ToArray(), triangles = triangles.ToArray(), boneWeights = weights.ToArray() };
            // Each bind pose maps Visual-space vertices into the bone's space as the bones now
            // stand. This makes the undeformed skin match the rest pose, so all bones must be
            // placed before this line.
            mesh.bindposes = boneList.Select(t => t.worldToLocalMatrix * visual.transform.localToWorldMatrix).ToArray();
            mesh.RecalculateBounds(); mesh.RecalculateNormals();
            skin.sharedMesh = mesh; skin.bones = boneList; skin.rootBone = bones["Hips"]; skin.sharedMaterial = Mat(root.name + "_skin");
            skin.localBounds = mesh.bounds;
            return visual;
        }

        /// <summary>A creature prefab: character, network view, body, collider, synced animator, eye and rigged visual.</summary>
        GameObject Creature<T>(string name, Character.Faction faction, float health, float height, params AnimationClip[] clips) where T : Character
        {
            GameObject go = Asset(name, typeof(ZNetView), typeof(Rigidbody), typeof(CapsuleCollider), typeof(ZSyncAnimation), typeof(T));
            go.layer = LayerMask.NameToLayer("character");
            // The capsule's centre is at half the height, so its bottom rests on the origin. At
            // 1.8 m the radius is .36 and the centre is at .9.
            var capsule = go.GetComponent<CapsuleCollider>(); capsule.height = height; capsule.radius = height * .2f; capsule.center = new Vector3(0, height * .5f, 0);
            // Mass scales with height: 50 at 1.8 m, and about 66.7 for the 2.4 m giant.
            go.GetComponent<Rigidbody>().mass = 50f * height / 1.8f;
            var c = go.GetComponent<T>(); c.m_name = name; c.m_faction = faction; c.m_health = health;
            Visual(go, height, clips);
            // The eye sits at the head bone's height, .9 of the creature's height, and slightly
            // forward.
            c.m_eye = Child(go, "EyePos").transform; c.m_eye.localPosition = new Vector3(0, height * .9f, height * .05f);
            prefabs.Add(go); creatures[name] = go;
            return go;
        }

        // ---- items ----

        GameObject Item(string id, string name, ItemType type, Action<ItemDrop.ItemData.SharedData> set = null)
        {
            GameObject go = Asset(id, typeof(ItemDrop));
            ItemDrop.ItemData data = go.GetComponent<ItemDrop>().m_itemData;
            // Each item is its own drop prefab.
            data.m_dropPrefab = go;
            data.m_shared.m_name = name; data.m_shared.m_itemType = type;
            data.m_shared.m_icons = new[] { Sprite.Create(new Texture2D(4, 4) { name = id + "_icon" }, new Rect(0, 0, 4, 4), new Vector2(.5f, .5f)) };
            // The set callback runs before the model box is added, and the item joins the database
            // only after that. A later item with the same id is never found by First.
            set?.Invoke(data.m_shared);
            Box(go, "model", Vector3.one * .3f, Vector3.zero);
            Db.m_items.Add(go);
            return go;
        }

        GameObject Food(string id, string name, float health, float stamina, float eitr, float burn)
            => Item(id, name, ItemType.Consumable, s => { s.m_food = health; s.m_foodStamina = stamina; s.m_foodEitr = eitr; s.m_foodBurnTime = burn; s.m_foodRegen = 2f; s.m_maxStackSize = 50; });

        /// <summary>A weapon with an "attach" visual: a blade (or shaft) mesh, held at its grip end.</summary>
        GameObject Weapon(string id, string name, ItemType type, SkillType skill, float damage, Attack attack, Attack secondary = null, float length = 1f)
        {
            GameObject go = Item(id, name, type, s =>
            {
                s.m_skillType = skill; s.m_attack = attack; s.m_secondaryAttack = secondary ?? new Attack();
                // Bows get the Bow state and elemental magic gets Staves. Everything else,
                // including the two-handed sledge and the blood-magic staff, gets OneHanded.
                s.m_animationState = type == ItemType.Bow ? ItemDrop.ItemData.AnimationState.Bow : skill == SkillType.ElementalMagic ? ItemDrop.ItemData.AnimationState.Staves : ItemDrop.ItemData.AnimationState.OneHanded;
                // The damage type follows the skill. SledgeIron (Clubs, 60) gets 60 blunt,
                // StaffFireball gets 60 fire, and StaffSkeleton (BloodMagic, 0) gets 0 slash.
                if (skill == SkillType.ElementalMagic) s.m_damages.m_fire = damage; else if (skill == SkillType.Clubs || skill == SkillType.Unarmed) s.m_damages.m_blunt = damage; else s.m_damages.m_slash = damage;
            });
            GameObject attach = Child(go, "attach");
            // The blade is centred at half its length, so its grip end sits at the attach origin.
            // A 1.6 m staff is centred at .8 m.
            Box(attach, "default", new Vector3(.06f, length, .02f), new Vector3(0, length * .5f, 0));
            return go;
        }

        static Attack Swing(string animation, Attack.AttackType type = Attack.AttackType.Horizontal, float range = 1.5f)
            => new Attack { m_attackType = type, m_attackAnimation = animation, m_attackRange = range, m_attackStamina = 10f };

        void Items()
        {
            Food("Mushroom", "$item_mushroomcommon", 15, 15, 0, 900);
            Food("MushroomYellow", "$item_mushroomyellow", 10, 30, 0, 600);
            Food("MushroomMagecap", "$item_magecap", 25, 25, 25, 900);
            Food("MushroomJotunPuffs", "$item_jotunpuffs", 25, 25, 0, 900);
            Food("MushroomSmokePuff", "$item_smokepuff", 15, 15, 15, 900);
            Food("MushroomBzerker", "$item_mushroombzerker", 5, 5, 5, 900);
            Food("SealSoup", "$item_sealsoup", 40, 40, 40, 1800);
            Food("MagicallyStuffedShroom", "$item_magicallystuffedmushroom", 25, 12, 60, 1500);
            Food("Carrot", "$item_carrot", 10, 32, 0, 900);
            Item("Sap", "$item_sap", ItemType.Material);
            Item("ChickenEgg", "$item_chicken_egg", ItemType.Material);

            // Each weapon's damage number lands in the type chosen by its skill inside Weapon.
            Weapon("SwordIron", "$item_sword_iron", ItemType.OneHandedWeapon, SkillType.Swords, 49, Swing("swing_longsword"), Swing("sword_secondary", Attack.AttackType.Horizontal));
            Weapon("SledgeIron", "$item_sledge_iron", ItemType.TwoHandedWeapon, SkillType.Clubs, 60, Swing("swing_sledge", Attack.AttackType.Area, 3f), length: 1.4f);
            Weapon("SwordWood", "$item_sword_wood", ItemType.OneHandedWeapon, SkillType.Swords, 8, Swing("swing_longsword"));
            Weapon("PlayerUnarmed", "$item_unarmed", ItemType.OneHandedWeapon, SkillType.Unarmed, 8, Swing("swing_longsword"));
            Weapon("BowHuntsman", "$item_bow_huntsman", ItemType.Bow, SkillType.Bows, 40,
                new Attack { m_attackType = Attack.AttackType.Projectile, m_attackAnimation = "bow_fire", m_bowDraw = true, m_drawDurationMin = 1f, m_drawAnimationState = "bow_aim", m_attackStamina = 0f, m_projectileVel = 60f, m_attackProjectile = Projectile("bow_projectile") });
            Weapon("StaffFireball", "$item_stafffireball", ItemType.TwoHandedWeapon, SkillType.ElementalMagic, 60,
                new Attack { m_attackType = Attack.AttackType.Projectile, m_attackAnimation = "staff_fireball", m_attackStamina = 0f, m_attackEitr = 25f, m_projectileVel = 25f, m_attackProjectile = Projectile("staff_fireball_projectile") }, length: 1.6f);
            Item("ArmorIronChest", "$item_chest_iron", ItemType.Chest);
            Item("ArmorLeatherChest", "$item_chest_leather", ItemType.Chest);

            // The cauldron is built after its ingredients and results exist, because Recipe looks
            // each of them up with First.
            GameObject cauldron = Asset("piece_cauldron", typeof(CraftingStation)); cauldron.GetComponent<CraftingStation>().m_name = "$piece_cauldron"; prefabs.Add(cauldron);
            // Each pair is an item id and the amount needed: seal soup takes 2 carrots and 1 egg.
            Recipe(cauldron, "SealSoup", ("Carrot", 2), ("ChickenEgg", 1));
            Recipe(cauldron, "MagicallyStuffedShroom", ("MushroomMagecap", 3), ("Carrot", 1));
        }

        void Recipe(GameObject station, string item, params (string id, int amount)[] resources)
        {
            Recipe r = ScriptableObject.CreateInstance<Recipe>();
            // The recipe's item and each requirement point at the ItemDrop components of database
            // prefabs, not at copies.
            r.name = "Recipe_" + item; r.m_item = Db.m_items.First(i => i.name == item).GetComponent<ItemDrop>(); r.m_craftingStation = station.GetComponent<CraftingStation>();
            r.m_resources = resources.Select(x => new Piece.Requirement { m_resItem = Db.m_items.First(i => i.name == x.id).GetComponent<ItemDrop>(), m_amount = x.amount }).ToArray();
            Db.m_recipes.Add(r);
        }

        /// <summary>A projectile prefab: it flies, hits and carries a trail of particles.</summary>
        GameObject Projectile(string name)
        {
            GameObject go = Asset(name, typeof(global::Projectile));
            // Every projectile carries a "trail" particle child emitting 20 per second.
            Particles(go, "trail", 20f);
            prefabs.Add(go);
            return go;
        }

        // ---- the scene ----

        void Environment()
        {
            GameObject env = new GameObject("_Environment");
            // EnvMan stays inactive until its sun and its single "Clear" environment are set, then
            // wakes with them.
            env.SetActive(false);
            EnvMan man = env.AddComponent<EnvMan>();
            man.m_dirLight = Child(env, "Sun", typeof(Light)).GetComponent<Light>();
            man.m_environments.Add(new EnvSetup { m_name = "Clear" });
            env.SetActive(true);
            GameObject zones = new GameObject("_ZoneSystem", typeof(ZoneSystem));
            new GameObject("_AudioMan", typeof(AudioMan));
        }

        void Ground()
        {
            GameObject terrain = new GameObject("Terrain", typeof(BoxCollider), typeof(Heightmap)) { layer = LayerMask.NameToLayer("terrain") };
            // The main terrain spans x from -4096 to 4 and z from -4096 to 4096, with its top at y
            // 32.
            var box = terrain.GetComponent<BoxCollider>(); box.center = new Vector3(-2046f, 27f, 0); box.size = new Vector3(4100f, 10f, 8192f);
            // The coast: land ahead-left and behind the player, and a bay ahead-right (x and z past 4 m)
            // whose seabed lies 6 m under the sea surface; the terrain's material is the game's heightmap one.
            Material ground = Mat("Heightmap", "Custom/Heightmap", ("_DiffuseArrayTex", new Texture2D(4, 4) { name = "diffuse_array" }), ("_ClearedMaskTex", new Texture2D(4, 4) { name = "cleared_mask" }));
            terrain.GetComponent<Heightmap>().m_material = ground;
            // The shore covers x from 4 to 4096 and z from -4096 to 4, with its top at 32. The
            // seabed covers x and z from 4 to 4096, with its top at 19 + 5 = 24, which is 6 m
            // below the water at 30.
            foreach (var (name, center, size) in new[] { ("Terrain (shore)", new Vector3(2050f, 27f, -2046f), new Vector3(4092f, 10f, 4100f)), ("Terrain (seabed)", new Vector3(2050f, 19f, 2050f), new Vector3(4092f, 10f, 4092f)) })
            {
                GameObject part = new GameObject(name, typeof(BoxCollider), typeof(Heightmap)) { layer = LayerMask.NameToLayer("terrain") };
                part.GetComponent<BoxCollider>().center = center; part.GetComponent<BoxCollider>().size = size; part.GetComponent<Heightmap>().m_material = ground;
            }
            GameObject sea = new GameObject("WaterVolume", typeof(WaterVolume));
            // The water surface is a thin box at y 30 over the same x and z span as the seabed,
            // and its renderer is what the water volume refers to.
            sea.GetComponent<WaterVolume>().m_waterSurface = Box(sea, "WaterSurface", new Vector3(4092f, .01f, 4092f), new Vector3(2050f, 30f, 2050f), Mat("water", "Custom/Water")).GetComponent<MeshRenderer>();
        }

        void CameraRig()
        {
            // The MainCamera tag is what lets Camera.main find this camera.
            GameObject main = new GameObject("Main Camera", typeof(Camera), typeof(AudioListener)) { tag = "MainCamera" };
            GameObject sky = new GameObject("SkyCamera", typeof(Camera));
            // A lower depth renders first, so the sky camera draws beneath the main camera's
            // image.
            sky.GetComponent<Camera>().depth = -2f;
            Camera = main.GetComponent<Camera>();
            GameCamera rig = main.AddComponent<GameCamera>();
            rig.m_skyCamera = sky.GetComponent<Camera>();
        }

        /// <summary>The HUD: health, stamina, eitr and adrenaline bars, the status-effect list and its template, and the message centre.</summary>
        void Interface()
        {
            GameObject canvasGo = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));
            // The hud object stays inactive until every Hud field is wired, and wakes at the
            // SetActive(true) further on.
            GameObject hudGo = Child(canvasGo, "hud", typeof(RectTransform)); hudGo.SetActive(false);
            Stretch(hudGo);
            Hud hud = hudGo.AddComponent<Hud>();
            hud.m_healthBarRoot = Bar(hudGo, "HealthBar", new Vector2(-300, 80), new Color(.8f, .1f, .1f), out hud.m_healthBarFast, out hud.m_healthBarSlow, out hud.m_healthText);
            // Only the health bar's slow fill is kept. The other bars discard theirs.
            hud.m_staminaBar2Root = Bar(hudGo, "StaminaBar2", new Vector2(0, 80), new Color(1f, .8f, .1f), out hud.m_staminaBar2Fast, out _, out hud.m_staminaText);
            hud.m_eitrBarRoot = Bar(hudGo, "EitrBar", new Vector2(-300, 108), new Color(.5f, .4f, 1f), out hud.m_eitrBarFast, out _, out hud.m_eitrText);
            hud.m_adrenalineBarRoot = Bar(hudGo, "AdrenalineBar", new Vector2(0, 40), Color.white, out _, out _, out _);
            // The adrenaline bar exists but starts hidden.
            hud.m_adrenalineBarRoot.gameObject.SetActive(false);
            RectTransform list = Child(hudGo, "StatusEffects", typeof(RectTransform)).GetComponent<RectTransform>();
            // The status list is anchored top-right, 200 px in from the right edge and 60 px down.
            list.anchorMin = list.anchorMax = new Vector2(1, 1); list.anchoredPosition = new Vector2(-200, -60);
            hud.m_statusEffectListRoot = list;
            GameObject template = Child(hudGo, "StatusEffectTemplate", typeof(RectTransform));
            template.GetComponent<RectTransform>().sizeDelta = new Vector2(48, 48);
            Child(template, "Icon", typeof(Image));
            Child(template, "TimeText", typeof(TextMeshProUGUI));
            Child(template, "Name", typeof(TextMeshProUGUI));
            Child(template, "Cooldown", typeof(Image));
            // The template is hidden so that only copies of it show.
            template.SetActive(false);
            hud.m_statusEffectTemplate = template.GetComponent<RectTransform>();
            hudGo.SetActive(true);
            // MessageHud follows the same order: it is added while inactive, wired, then woken.
            GameObject messages = Child(canvasGo, "MessageHud", typeof(RectTransform)); messages.SetActive(false);
            MessageHud messageHud = messages.AddComponent<MessageHud>();
            GameObject center = Child(messages, "CenterText", typeof(TextMeshProUGUI));
            messageHud.m_messageCenterText = center.GetComponent<TextMeshProUGUI>();
            messages.SetActive(true);
            new GameObject("Chat", typeof(Chat));
        }

        static void Stretch(GameObject go)
        {
            // Zero anchors to one with zero size delta makes the object fill its parent.
            var r = go.GetComponent<RectTransform>(); r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.sizeDelta = Vector2.zero;
        }

        /// <summary>A bar at the bottom of the screen: background, fast and slow fills (each a GuiBar over an image) and a value text.</summary>
        static RectTransform Bar(GameObject hud, string name, Vector2 at, Color color, out GuiBar fast, out GuiBar slow, out TMP_Text text)
        {
            GameObject root = Child(hud, name, typeof(RectTransform));
            // The bar is anchored at the bottom centre. For example, the health bar at (-300, 80)
            // sits 300 px left of centre and 80 px up, and every bar is 200 × 24 px.
            var rect = root.GetComponent<RectTransform>(); rect.anchorMin = rect.anchorMax = new Vector2(.5f, 0f); rect.anchoredPosition = at; rect.sizeDelta = new Vector2(200, 24);
            Child(root, "bkg", typeof(Image)).GetComponent<Image>().color = new Color(0, 0, 0, .6f);
            GuiBar Fill(string n, Color c)
            {
                GameObject holder = Child(root, n, typeof(RectTransform));
                GameObject bar = Child(holder, "bar", typeof(Image));
                // Anchored and pivoted at its left middle, the fill's width grows from the left
                // edge.
                var br = bar.GetComponent<RectTransform>(); br.anchorMin = br.anchorMax = new Vector2(0f, .5f); br.pivot = new Vector2(0f, .5f); br.sizeDelta = new Vector2(200, 20);
                bar.GetComponent<Image>().color = c;
                // The holder is inactive while GuiBar is added, so m_bar is set before it wakes.
                holder.SetActive(false);
                GuiBar g = holder.AddComponent<GuiBar>(); g.m_bar = br;
                holder.SetActive(true);
                return g;
            }
            // The slow fill is made first, so the later fast fill draws over it. The slow fill's
            // colour is 60% of the bar's colour.
            slow = Fill("SlowBar", color * .6f); fast = Fill("FastBar", color);
            text = Child(root, "Text", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            return rect;
        }

        // ---- creatures and effects ----

        void Creatures()
        {
            // The player is 1.8 m tall with 25 health. Its swing clip raises OnAttackTrigger at
            // .45 s.
            GameObject player = Creature<Player>("Player", Character.Faction.Players, 25f, 1.8f, Anim("Idle", 2f), Anim("Laying Sleeping", 4f), Anim("Standing Up", 2.5f), Anim("In Water", 1.5f), Anim("swing_longsword", .9f, "OnAttackTrigger"));
            player.AddComponent<PlayerController>();
            VisEquipment vis = player.AddComponent<VisEquipment>();
            // These paths follow the bone chain built by Visual, so the hands are the same
            // transforms the skin is bound to.
            vis.m_rightHand = player.transform.Find("Visual/Armature/Hips/Spine/Spine1/Spine2/RightArm/RightForeArm/RightHand");
            vis.m_leftHand = player.transform.Find("Visual/Armature/Hips/Spine/Spine1/Spine2/LeftArm/LeftForeArm/LeftHand");
            vis.m_bodyModel = player.transform.Find("Visual/body").gameObject;
            // This line needs "PlayerUnarmed", which is why Items runs before Creatures.
            player.GetComponent<Player>().m_unarmedWeapon = Db.m_items.First(i => i.name == "PlayerUnarmed").GetComponent<ItemDrop>();

            Creature<Humanoid>("Greydwarf", Character.Faction.ForestMonsters, 40f, 1.6f, Anim("Idle", 2f), Anim("Attack", 1f, "Hit"));
            Creature<Character>("Boar", Character.Faction.ForestMonsters, 10f, .8f, Anim("Idle", 2f), Anim("run", 1f));
            Creature<Character>("Deer", Character.Faction.AnimalsVeg, 10f, 1.4f, Anim("DIdle 1", 3f));
        }

        void Effects()
        {
            GameObject incinerator = Asset("incinerator", typeof(Incinerator));
            GameObject aoe = Child(incinerator, "lightning_AOE");
            // Six particle systems and a lightning sound share one "lightning_AOE" child, and that
            // child is the object the incinerator refers to.
            foreach (string n in new[] { "lightning", "Lighting", "Lighting_rod", "glow", "Sparcs", "shockwave_plane" }) Particles(aoe, n, 30f);
            Sound(aoe, "sfx", "sfx_lightning_hit");
            incinerator.GetComponent<Incinerator>().m_lightingAOEs = aoe;
            prefabs.Add(incinerator);
        }
    }
}
