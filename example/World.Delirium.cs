/*
 * The Delirium trance's part of the stand-in world. Prefabs its hallucinations copy (each built
 * here only if another part has not): the mushroom items' models under "attach", the ground fog,
 * the pickable mushrooms (a "visual" child), the dvergr mage with a staff run and an idle clip,
 * its suits and beards (an "attach_skin" child), the goblin's voice and death puff, the crow
 * ("crow_anim" playing "flying"), and the spawn sound and puff of the phantom echoes. The game's
 * Puke status, which ends a projection at its deadline. The player's body animations that the
 * astral spirit replays: the Movement state, the bow aim and the weapons' primary and secondary
 * swing triggers. Also the host's look at what the player sees and hears (the look command), with
 * its eye on the camera.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace Example
{
    public sealed partial class World
    {
        partial void DeliriumAssets()
        {
            // A prefab another trance's part already built is kept as it is.
            bool Have(string name) => prefabs.Any(p => p && p.name == name);

            // The mushrooms' models sit under "attach", where the projection's orbiting mushrooms copy them from.
            foreach (string id in new[] { "Mushroom", "MushroomYellow", "MushroomMagecap", "MushroomJotunPuffs", "MushroomSmokePuff", "MushroomBzerker" })
            {
                Transform item = Db.m_items.First(i => i.name == id).transform;
                if (!item.Find("attach")) item.Find("model").SetParent(Child(item.gameObject, "attach").transform, false);
            }

            SE_Puke puke = ScriptableObject.CreateInstance<SE_Puke>();
            puke.name = "Puke"; puke.m_name = "$se_puke_name"; puke.m_ttl = 60f;
            Db.m_StatusEffects.Add(puke);

            // The spirit starts its attacks from the Movement state, on the weapon's trigger, and aims a bow in "bow aim".
            RuntimeAnimatorController body = creatures["Player"].GetComponentInChildren<Animator>(true).runtimeAnimatorController;
            body.animationClips = body.animationClips.Concat(new[] { Anim("Movement", 1f), Anim("bow aim", 1f), Anim("swing_sledge", 1.2f, "OnAttackTrigger"), Anim("bow_fire", .6f, "OnAttackTrigger"), Anim("staff_fireball", 1f, "OnAttackTrigger"), Anim("sword_secondary", 1.1f, "OnAttackTrigger") }).ToArray();
            foreach (string attack in new[] { "swing_longsword", "swing_sledge", "bow_fire", "staff_fireball", "sword_secondary" }) body.AddTransition(attack, attack);
            // Lying down in a bed plays the sleeping clip.
            body.AddTransition("attach_bed", "Laying Sleeping", .25f);

            if (!Have("vfx_ground_fog")) { GameObject fog = Asset("vfx_ground_fog"); Particles(fog, "fog", 4f); prefabs.Add(fog); }
            foreach (string pickable in new[] { "Pickable_Mushroom_Magecap", "Pickable_Mushroom_JotunPuffs", "Pickable_SmokePuff" })
                if (!Have(pickable))
                {
                    GameObject go = Asset(pickable);
                    Box(Child(go, "visual"), "mushroom", new Vector3(.15f, .25f, .15f), new Vector3(0f, .125f, 0f));
                    prefabs.Add(go);
                }

            GameObject mage = Creature<Humanoid>("DvergerMage", Character.Faction.Dverger, 200f, 1.3f, Anim("Idle", 2f), Anim("Run Staff", .8f));
            mage.AddComponent<VisEquipment>().m_bodyModel = mage.transform.Find("Visual/body").gameObject;
            foreach (string gear in new[] { "DvergerSuitSupport", "DvergerSuitIce", "DvergerSuitFire", "DvergerSuitArbalest_Ashlands", "DvergerHairMale", "DvergerHairMale_Redbeard" })
            {
                GameObject go = Asset(gear);
                GameObject skin = Child(Child(go, "attach_skin"), gear.StartsWith("DvergerHair") ? "beard" : "suit", typeof(SkinnedMeshRenderer));
                var renderer = skin.GetComponent<SkinnedMeshRenderer>();
                GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
                renderer.sharedMesh = cube.GetComponent<MeshFilter>().sharedMesh; renderer.sharedMaterial = Mat(gear);
                UnityEngine.Object.DestroyImmediate(cube);
                prefabs.Add(go);
            }
            GameObject laugh = Asset("sfx_goblin_idle"); Sound(laugh, "sfx", "goblin_idle_01", "goblin_idle_02"); prefabs.Add(laugh);
            GameObject vanish = Asset("vfx_goblin_death"); Particles(vanish, "smoke", 0f); Particles(vanish, "sparks", 0f); prefabs.Add(vanish);

            if (!Have("Crow"))
            {
                GameObject crow = Asset("Crow");
                GameObject wings = Child(crow, "crow_anim", typeof(Animator));
                wings.GetComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController { name = "Crow_controller", animationClips = new[] { Anim("flying", 1f) } };
                Box(wings, "body", new Vector3(.2f, .15f, .4f), Vector3.zero);
                prefabs.Add(crow);
            }
            GameObject spawn = Asset("sfx_spawn"); Sound(spawn, "sfx", "spawn"); prefabs.Add(spawn);
            GameObject puff = Asset("vfx_spawn_small"); Particles(puff, "smoke", 0f); Particles(puff, "flash", 0f); prefabs.Add(puff);
        }

        partial void DeliriumScene()
        {
            Camera.gameObject.AddComponent<DrawnProbe>();
        }

        /// <summary>
        /// What the player sees and hears: where the player is and whether it lies attached or
        /// dodges, its status effects; the camera and its command buffers; the player's materials as
        /// the camera last drew them; each creature near the player with its health and whether it
        /// is pinned; the world's sounds with their pitch and filters; the messages on screen.
        /// </summary>
        public string Look()
        {
            static string V(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", v.x, v.y, v.z);
            var s = new StringBuilder();
            Player p = Player;
            s.Append("player at " + V(p.transform.position));
            if (p.IsAttached()) s.Append(" attached to " + (p.GetAttachPoint() ? p.GetAttachPoint().name : "?"));
            if (p.InDodge()) s.Append(" dodging");
            if (p.IsDead()) s.Append(" dead");
            s.AppendLine("; effects: " + string.Join(", ", p.GetSEMan().GetStatusEffects().Select(e => e.name)));
            Transform view = Camera.transform;
            var buffers = Camera.GetCommandBuffers(CameraEvent.BeforeImageEffects).Select(b => b.name + " (" + b.drawCount + " draws)");
            s.AppendLine("camera at " + V(view.position) + " looking " + V(view.forward) + "; buffers: " + string.Join(", ", buffers));
            s.AppendLine("player drawn with: " + Camera.GetComponent<DrawnProbe>()?.Drawn);
            foreach (Character c in Character.GetAllCharacters().Where(c => c && !c.IsPlayer() && c.gameObject.activeInHierarchy && Vector3.Distance(c.transform.position, p.transform.position) < 40f))
            {
                Rigidbody body = c.GetComponent<Rigidbody>();
                bool held = body && (body.constraints & RigidbodyConstraints.FreezePosition) == RigidbodyConstraints.FreezePosition;
                s.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0} at {1} health {2:0.##}/{3:0.##}{4}{5}", c.name, V(c.transform.position), c.GetHealth(), c.GetMaxHealth(), c.IsDead() ? " dead" : "", held ? " held" : ""));
            }
            foreach (AudioSource a in UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Where(a => !a.transform.root.name.StartsWith("VM.") && !a.transform.root.name.StartsWith("VikingMushrooms.")))
            {
                AudioLowPassFilter low = a.GetComponent<AudioLowPassFilter>(); AudioEchoFilter echo = a.GetComponent<AudioEchoFilter>();
                s.AppendLine(string.Format(CultureInfo.InvariantCulture, "sound {0}: pitch {1:0.###}{2}{3}", a.name, a.pitch,
                    low && low.enabled ? $", low-pass {low.cutoffFrequency:0} Hz" : "", echo && echo.enabled ? $", echo {echo.delay:0} ms" : ""));
            }
            foreach (TMP_Text text in MessageHud.instance.GetComponentsInChildren<TMP_Text>().Where(t => t.isActiveAndEnabled && !string.IsNullOrEmpty(t.text)))
                s.AppendLine("message: " + text.text);
            return s.ToString().TrimEnd();
        }
    }

    /// <summary>The host's eye on the main camera: the player's materials as the camera draws them this frame.</summary>
    public sealed class DrawnProbe : MonoBehaviour
    {
        public string Drawn { get; private set; }
        void OnPreRender()
        {
            Player p = Player.m_localPlayer;
            Drawn = p ? string.Join(", ", p.GetComponentsInChildren<Renderer>().Where(r => r.enabled).SelectMany(r => r.sharedMaterials).Select(m => !m ? "none" : m.name.Length > 0 ? m.name : m.shader ? m.shader.name : "?").Distinct()) : "";
        }
    }
}
