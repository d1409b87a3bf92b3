/*
 * The shared interface's part of the world: the game's sound prefabs whose clips the trance audio
 * borrows when Visual.PreferValheimAssets is on (an ambience for Berserksgangr, ghosts for Vision of
 * Hel and the other trances, crows for the crow one-shot, and the eitr potion sound whose mixer
 * group the audio rig joins), and the host's looks at what the interface drives: the camera with
 * its screen pass, the sounds, and what the plug-in still has in the scene after leaving it.
 */
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Example
{
    public sealed partial class World
    {
        partial void InterfaceAssets()
        {
            SoundPrefab("sfx_draugr_idle", "draugr_idle");
            SoundPrefab("sfx_ghosts_idle", "ghosts_idle");
            SoundPrefab("sfx_crow_idle", "crow_idle");
            SoundPrefab("sfx_Potion_eitr_minor", "potion_eitr_minor").GetComponent<AudioSource>().outputAudioMixerGroup = new UnityEngine.Audio.AudioMixerGroup { name = "SFX" };
        }

        /// <summary>A sound prefab: an audio source and the ZSFX that holds its clips, on one object.</summary>
        GameObject SoundPrefab(string name, params string[] clips)
        {
            GameObject go = Asset(name, typeof(AudioSource), typeof(ZSFX));
            go.GetComponent<AudioSource>().playOnAwake = false;
            go.GetComponent<ZSFX>().m_audioClips = clips.Select(c => Clip(c)).ToArray();
            prefabs.Add(go);
            return go;
        }

        /// <summary>The main camera's field of view and rotation, the behaviours on it, and the screen pass last drawn through a material.</summary>
        public string CameraReport()
        {
            Vector3 e = Camera.transform.eulerAngles;
            string line = "camera fov " + N(Camera.fieldOfView) + " rotation (" + N(Mathf.DeltaAngle(0, e.x)) + ", " + N(Mathf.DeltaAngle(0, e.y)) + ", " + N(Mathf.DeltaAngle(0, e.z)) + ")"
                + "; effects: " + string.Join(", ", Camera.GetComponents<MonoBehaviour>().Where(b => b && b.enabled).Select(b => b.GetType().Name));
            Material m = Graphics.frameMaterials.FirstOrDefault(x => x.shader.name == "Assets/PsychedelicScreen.shader");
            if (!m) return line + "\nscreen: none";
            Color tint = m.GetColor("_Tint");
            return line + "\nscreen: " + m.shader.name + " flow " + m.GetTexture("_FlowMap")?.name + " noise " + m.GetTexture("_NoiseTex")?.name
                + string.Concat(new[] { "_Intensity", "_DistortionStrength", "_RGBSplit", "_Saturation", "_HueShift", "_Vignette", "_VeinStrength", "_Heartbeat" }.Select(p => " " + p + " " + N(m.GetFloat(p))))
                + " _Tint (" + N(tint.r) + ", " + N(tint.g) + ", " + N(tint.b) + ")";
        }

        /// <summary>Every active audio source with a clip: its object, clip, volume and whether it plays.</summary>
        public string AudioReport()
        {
            var sources = Engine.Objects.Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<AudioSource>()).Where(s => s && s.clip);
            return "audio: " + string.Join(", ", sources.Select(s => s.gameObject.name + "/" + s.clip.name + " " + N(s.volume) + (s.isPlaying ? " playing" : "") + (s.outputAudioMixerGroup ? " to " + s.outputAudioMixerGroup.name : "")));
        }

        /// <summary>Leaving the world (ZNet.Shutdown, or ShutdownWithoutSave without saving), then what the plug-in left in the scene.</summary>
        public string Logout(bool save)
        {
            if (save) ZNet.instance.Shutdown(); else ZNet.instance.ShutdownWithoutSave();
            Engine.Step(Host.Frame);
            return (save ? "logged out" : "logged out without saving") + "; " + Leftovers();
        }

        /// <summary>The local player's object is removed from the scene, then what the plug-in left in it.</summary>
        public string Despawn()
        {
            Object.Destroy(Player.gameObject);
            Engine.Step(Host.Frame); Engine.Step(Host.Frame);
            return "player removed; " + Leftovers();
        }

        static string Leftovers() => "plug-in objects left: " + string.Join(", ", Engine.Objects.Where(g => g.name.StartsWith("VM.") || g.name.StartsWith("VikingMushrooms.")).Select(g => g.name).Distinct());

        static string N(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
