/*
 * Weapon effect profiles: per weapon and effect (Berserk, Hel), a strand width, a grip cut and the
 * editable parts of the effect (spiral strands and particle emitters). The shipped catalogue in
 * WeaponFxDefaults is merged with the local profiles, which the F8 lab's editor keeps in a JSON
 * file beside the plug-in's settings. Every edit bumps Revision, which the spiral strands,
 * WeaponEmissionGeometry's grip cut and WeaponFxAdjustment follow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace VikingMushrooms.Systems
{
    internal enum WeaponFxEffect { Berserk, Hel }

    internal sealed class WeaponFxFile { public List<WeaponFxProfile> profiles = new List<WeaponFxProfile>(); }

    /// <summary>A negative gripCut keeps the automatic grip cut.</summary>
    internal sealed class WeaponFxProfile
    {
        public string weapon, effect; public float width = 1f, gripCut = -1f;
        public List<WeaponFxPart> parts = new List<WeaponFxPart>();
    }

    /// <summary>A part cloned in the editor names the strand it was cloned from as its template.</summary>
    internal sealed class WeaponFxPart
    {
        public string id, template; public bool deleted; public float width = 1f, opacity = 1f; public bool independentSpiralOpacity;
    }

    /// <summary>What one strand draws with; a negative curvature is automatic.</summary>
    internal sealed class WeaponFxSettings
    {
        public bool enabled = true;
        public float brightness = 1f, opacity = 1f, speed = 1f, turns = 1f, length = 1f, radius = 1f, surfaceOffset, curvature = -1f, scale = 1f, width = 1f;
        public Vector3 rotation, position;
    }

    internal static class WeaponFxCodec
    {
        /// <summary>Lists missing from the text come back empty, never null.</summary>
        internal static WeaponFxFile Decode(string json)
        {
            WeaponFxFile file = JsonConvert.DeserializeObject<WeaponFxFile>(json) ?? new WeaponFxFile();
            file.profiles ??= new List<WeaponFxProfile>();
            file.profiles.RemoveAll(p => p == null);
            foreach (WeaponFxProfile profile in file.profiles) { profile.parts ??= new List<WeaponFxPart>(); profile.parts.RemoveAll(p => p == null); }
            return file;
        }
        internal static string Encode(WeaponFxFile file) => JsonConvert.SerializeObject(file, Formatting.Indented);
        internal static WeaponFxPart ClonePart(WeaponFxPart part) => JsonConvert.DeserializeObject<WeaponFxPart>(JsonConvert.SerializeObject(part));
    }

    internal static class WeaponFxOrientation
    {
        /// <summary>
        /// Carries a frame vector along a curve: the previous vector with its part along the new
        /// axis removed, so the frame turns as little as possible. A zero or parallel previous
        /// vector starts from up, and an axis along up from any perpendicular.
        /// </summary>
        internal static Vector3 Transport(Vector3 previous, Vector3 axis, Vector3 up)
        {
            Vector3 normal = Vector3.ProjectOnPlane(previous, axis);
            if (normal.sqrMagnitude < 1e-6f) normal = Vector3.ProjectOnPlane(up, axis);
            if (normal.sqrMagnitude < 1e-6f) normal = Vector3.Cross(axis, Mathf.Abs(axis.x) < .9f ? Vector3.right : Vector3.forward);
            return normal.normalized;
        }
    }

    internal static class WeaponFxEditor
    {
        internal static int Revision { get; private set; }
        static WeaponFxFile Local, Working;
        /// <summary>Clones that a reset removed: weapon, effect and part id.</summary>
        static readonly HashSet<(string, string, string)> Dropped = new();
        static bool Open; static Rect Window = new Rect(440, 40, 380, 520); static Vector2 Scroll;
        static string LocalPath => Path.Combine(BepInEx.Paths.ConfigPath, Plugin.PluginGuid + ".WeaponFx.json");
        /// <summary>The catalogue with the local profiles merged over it, read once.</summary>
        static WeaponFxFile Profiles => Working ??= WeaponFxDefaults.Merge(WeaponFxDefaults.Fresh(), WeaponFxCodec.Decode(WeaponFxCodec.Encode(Local ??= ReadLocal())));

        static WeaponFxFile ReadLocal()
        {
            try { return File.Exists(LocalPath) ? WeaponFxCodec.Decode(File.ReadAllText(LocalPath)) : new WeaponFxFile(); }
            catch (Exception e) { Plugin.Log.LogWarning("Local weapon effect profiles ignored: " + e.Message); return new WeaponFxFile(); }
        }

        static bool IsBow(string weapon)
        {
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(weapon) : null;
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            return drop && drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
        }

        /// <summary>The path of names from the equipped item's root (or the scene root) down to the surface.</summary>
        internal static string SurfaceId(Transform surface)
        {
            VisEquipment equipment = surface.GetComponentInParent<VisEquipment>();
            string id = Utils.GetPrefabName(surface.name);
            for (Transform t = surface; t.parent && !(equipment && (t.parent == equipment.transform || t.parent == equipment.m_rightHand || t.parent == equipment.m_leftHand)); t = t.parent)
                id = Utils.GetPrefabName(t.parent.name) + "/" + id;
            return id;
        }

        internal static WeaponFxProfile Get(string weapon, string effect)
        {
            WeaponFxProfile profile = Profiles.profiles.Find(x => x.weapon == weapon && x.effect == effect);
            if (profile == null) Profiles.profiles.Add(profile = WeaponFxDefaults.CreateProfile(weapon, effect, IsBow(weapon)));
            return profile;
        }

        internal static WeaponFxPart Part(string weapon, string effect, string id)
        {
            WeaponFxProfile profile = Get(weapon, effect);
            WeaponFxPart part = profile.parts.Find(x => x.id == id);
            if (part == null) profile.parts.Add(part = WeaponFxDefaults.CreatePart(profile, id, IsBow(weapon)));
            return part;
        }

        /// <summary>A strand cloned before a reset stays hidden, and out of the profile, until a part of its name is made again.</summary>
        internal static WeaponFxSettings Effective(string weapon, string effect, string id)
        {
            WeaponFxProfile profile = Get(weapon, effect);
            if (Dropped.Contains((weapon, effect, id)) && !profile.parts.Exists(x => x.id == id)) return new WeaponFxSettings { enabled = false };
            WeaponFxPart part = Part(weapon, effect, id);
            return new WeaponFxSettings { enabled = !part.deleted, width = profile.width * part.width, opacity = part.opacity };
        }

        /// <summary>Keeps a copy of the edited profile among the local ones, then saves.</summary>
        static void Edited(WeaponFxProfile profile)
        {
            WeaponFxDefaults.Merge(Local ??= ReadLocal(), WeaponFxCodec.Decode(WeaponFxCodec.Encode(new WeaponFxFile { profiles = { profile } })));
            Save();
        }

        /// <summary>Writes the local profiles and bumps Revision, so everything that follows the profiles reads them again.</summary>
        static void Save()
        {
            try { Directory.CreateDirectory(Path.GetDirectoryName(LocalPath)); File.WriteAllText(LocalPath, WeaponFxCodec.Encode(Local ??= ReadLocal())); }
            catch (Exception e) { Plugin.Log.LogWarning("Weapon effect profiles not saved: " + e.Message); }
            Revision++;
        }

        internal static void Button() { if (GUILayout.Button(Open ? "Cerrar editor de efectos de arma" : "Editor de efectos de arma")) Open = !Open; }

        internal static void Draw() { if (Open) Window = GUI.Window(764220, Window, Contents, "Viking mushrooms — Weapon FX"); }

        /// <summary>Edits both effects of the weapon in hand: width, grip cut, and each part's visibility, width and opacity; a spiral strand can be cloned.</summary>
        static void Contents(int id)
        {
            ItemDrop.ItemData item = Player.m_localPlayer ? Player.m_localPlayer.GetCurrentWeapon() : null;
            string weapon = item != null && item.m_dropPrefab ? item.m_dropPrefab.name : null;
            if (weapon == null) { GUILayout.Label("Sin arma equipada."); GUI.DragWindow(new Rect(0, 0, 10000, 25)); return; }
            Scroll = GUILayout.BeginScrollView(Scroll);
            foreach (string effect in new[] { nameof(WeaponFxEffect.Berserk), nameof(WeaponFxEffect.Hel) })
            {
                WeaponFxProfile profile = Get(weapon, effect);
                GUILayout.Label(weapon + " · " + effect + " · ancho " + profile.width.ToString("0.00"));
                float width = GUILayout.HorizontalSlider(profile.width, 0f, 4f);
                bool automatic = GUILayout.Toggle(profile.gripCut < 0f, effect + ": corte de empuñadura automático");
                float grip = profile.gripCut;
                if (!automatic) { GUILayout.Label(effect + " · corte de empuñadura " + Mathf.Max(0f, grip).ToString("0.00")); grip = GUILayout.HorizontalSlider(Mathf.Max(0f, grip), 0f, 1f); }
                else grip = -1f;
                if (width != profile.width || grip != profile.gripCut) { profile.width = width; profile.gripCut = grip; Edited(profile); }
                foreach (WeaponFxPart part in profile.parts.ToArray())
                {
                    bool visible = GUILayout.Toggle(!part.deleted, part.id);
                    GUILayout.Label(part.id + " · ancho " + part.width.ToString("0.00"));
                    float partWidth = GUILayout.HorizontalSlider(part.width, 0f, 4f);
                    GUILayout.Label(part.id + " · opacidad " + part.opacity.ToString("0.00"));
                    float opacity = GUILayout.HorizontalSlider(part.opacity, 0f, 1f);
                    if (visible == part.deleted || partWidth != part.width || opacity != part.opacity) { part.deleted = !visible; part.width = partWidth; part.opacity = opacity; Edited(profile); }
                    // Only the Berserk spiral strands are drawn from a template, so only they can be cloned.
                    if (WeaponFxDefaults.IsSpiral(effect, part.template ?? part.id) && GUILayout.Button("Clonar " + part.id))
                    {
                        WeaponFxPart clone = WeaponFxCodec.ClonePart(part); clone.template = part.template ?? part.id; clone.id = part.id + " #" + profile.parts.Count;
                        profile.parts.Add(clone); Edited(profile);
                    }
                }
                if (GUILayout.Button("Restablecer " + effect))
                {
                    foreach (WeaponFxPart part in profile.parts) if (part.template != null) Dropped.Add((weapon, effect, part.id));
                    (Local ??= ReadLocal()).profiles.RemoveAll(x => x.weapon == weapon && x.effect == effect);
                    Profiles.profiles.Remove(profile); Save();
                }
            }
            GUILayout.EndScrollView();
            GUI.DragWindow(new Rect(0, 0, 10000, 25));
        }
    }

    /// <summary>Applies a weapon's profile to one effect root: each particle emitter part's visibility, size and opacity, again after every edit.</summary>
    internal sealed class WeaponFxAdjustment : MonoBehaviour
    {
        private sealed class Emitter { internal ParticleSystem System; internal string Id; internal float Size; internal Color Color; internal bool Plain, Emits; }
        private string Weapon, Effect; private int Seen = -1;
        private readonly List<Emitter> Emitters = new();

        /// <summary>Bare hands (a null item) use the profile of the owner's weapon in hand, the one the editor edits.</summary>
        internal static void Attach(GameObject root, ItemDrop.ItemData item, string effect)
        {
            Humanoid owner = root.GetComponentInParent<Humanoid>();
            item ??= owner ? owner.GetCurrentWeapon() : null;
            WeaponFxAdjustment adjustment = root.AddComponent<WeaponFxAdjustment>();
            adjustment.Weapon = item != null && item.m_dropPrefab ? item.m_dropPrefab.name : Utils.GetPrefabName(root.transform.parent ? root.transform.parent.name : root.name);
            adjustment.Effect = effect;
            foreach (ParticleSystem system in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                string id = WeaponFxEditor.SurfaceId(system.transform); WeaponFxEditor.Part(adjustment.Weapon, effect, id);
                ParticleSystem.MinMaxGradient start = system.main.startColor;
                adjustment.Emitters.Add(new Emitter { System = system, Id = id, Size = system.main.startSizeMultiplier, Color = start.color, Plain = start.mode == ParticleSystemGradientMode.Color, Emits = system.emission.enabled });
            }
            adjustment.Apply();
        }

        /// <summary>Opacity scales a plain start colour's alpha; gradient colours are left as they are.</summary>
        private void Apply()
        {
            Seen = WeaponFxEditor.Revision;
            foreach (Emitter emitter in Emitters)
            {
                if (!emitter.System) continue;
                WeaponFxPart part = WeaponFxEditor.Part(Weapon, Effect, emitter.Id);
                ParticleSystem.MainModule main = emitter.System.main; main.startSizeMultiplier = emitter.Size * part.width;
                if (emitter.Plain) main.startColor = new Color(emitter.Color.r, emitter.Color.g, emitter.Color.b, emitter.Color.a * part.opacity);
                ParticleSystem.EmissionModule emission = emitter.System.emission; emission.enabled = emitter.Emits && !part.deleted;
            }
        }

        private void LateUpdate() { if (Seen != WeaponFxEditor.Revision) Apply(); }
    }
}
