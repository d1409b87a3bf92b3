/*
 * The Ash Body part of the stand-in world. Assets: the native Ashlands effects and props the trance
 * copies by name (ash and cinder rain, charred cross smoke, a charred warrior's chest glow, lava
 * bubbling and splash, an Ashlands cliff, a charred skull, a laying skeleton, a charred stone, the
 * smoke bomb's smoke, a Surtling's rigged body and flames) and the audio manager's lava loop.
 * Scene: the "Ashlands_ashrain" environment, the clouds, and the audio manager's ambient and ocean
 * loops, lava loop and random lava and Ashlands sounds. The sea they burn over (a bay ahead-right of
 * the player, with its seabed and heightmap material) is part of the ground in World.cs.
 */
using UnityEngine;

namespace Example
{
    public sealed partial class World
    {
        GameObject lavaLoop;

        partial void AshAssets()
        {
            // Weather that follows the player: the ash rain (with its heat shimmer) and the cinder rain.
            GameObject ashRain = Asset("Ashlands_AshRain");
            Particles(ashRain, "ash_flakes", 60f); Particles(ashRain, "vfx_Ashlands_HeatDistortion", 20f);
            GameObject cinderRain = Asset("Ashlands_CinderRain");
            Particles(cinderRain, "falling embers fast", 30f);
            // The body smoke and embers come from the charred cross's smoke and a charred warrior's chest glow.
            GameObject cross = Asset("Spawner_CharredCross");
            GameObject evil = Child(cross, "evil_smoke _world (1)");
            Particles(evil, "Smoke", 8f); Particles(evil, "Spores", 40f);
            GameObject charred = Asset("Charred_Melee");
            Particles(charred, "fx_charred_chestglow", 12f);
            // Lava over water: the bubbling pool and the splash.
            GameObject bubbling = Asset("fx_lavabubbling");
            Particles(bubbling, "bubbles", 20f); Particles(bubbling, "glow", 6f);
            GameObject splash = Asset("fx_lavasplash_medium");
            Particles(splash, "splash", 40f); Particles(splash, "sparks", 25f);
            // Props shown as illusions: the cliff silhouette, remains and charred stones.
            GameObject cliff = Asset("cliff_ashlands4");
            Box(cliff, "cliff", new Vector3(14f, 9f, 10f), new Vector3(0, 4.5f, 0), Mat("ashlands_cliff", "Custom/Piece", ("_MainTex", new Texture2D(4, 4) { name = "ashlands_cliff_d" }), ("_Color", Color.gray)));
            GameObject skull = Asset("Pickable_Charredskull");
            Box(skull, "skull", new Vector3(.22f, .2f, .26f), new Vector3(0, .1f, 0), Mat("charredskull", "Custom/Creature", ("_Color", new Color(.2f, .18f, .16f))));
            GameObject skeleton = Asset("crypt_skeleton_laying");
            Box(skeleton, "skeleton", new Vector3(.5f, .25f, 1.7f), new Vector3(0, .12f, 0), Mat("skeleton", "Custom/Piece", ("_Color", new Color(.8f, .78f, .7f))));
            GameObject stone = Asset("Spawner_CharredStone");
            Box(stone, "stone", new Vector3(1.2f, 2.4f, .5f), new Vector3(0, 1.2f, 0), Mat("charredstone", "Custom/Piece", ("_Color", new Color(.15f, .14f, .13f))));
            // The smoke bomb's smoke (collapse, visions, columns) and a Surtling with its flames.
            GameObject smokebomb = Asset("smokebomb_explosion");
            Particles(smokebomb, "smoke particles", 30f);
            GameObject surtling = Asset("Surtling");
            Particles(Visual(surtling, 1.1f, Anim("Idle", 1.5f)), "flames", 15f);
            prefabs.AddRange(new[] { ashRain, cinderRain, cross, charred, bubbling, splash, cliff, skull, skeleton, stone, smokebomb, surtling });

            // The audio manager's lava loop (not a network prefab).
            lavaLoop = Asset("sfx_lava_loop");
            Sound(lavaLoop, "sfx", "lava_loop");
        }

        partial void AshScene()
        {
            EnvMan env = EnvMan.instance;
            env.m_environments.Add(new EnvSetup
            {
                m_name = "Ashlands_ashrain", m_ambientList = "Ashlands", m_ambientLoop = Clip("ashlands_ambient_loop", 4f), m_ambientVol = .5f,
                m_ambColorDay = new Color(.45f, .3f, .25f), m_ambColorNight = new Color(.2f, .1f, .08f),
                m_sunColorDay = new Color(1f, .55f, .35f), m_sunColorNight = new Color(.5f, .2f, .1f),
                m_fogColorDay = new Color(.35f, .25f, .22f), m_fogColorNight = new Color(.15f, .08f, .06f),
                m_fogColorSunDay = new Color(.8f, .4f, .2f), m_fogColorSunNight = new Color(.3f, .1f, .05f),
                m_fogDensityDay = .02f, m_fogDensityNight = .03f, m_lightIntensityDay = 1f, m_lightIntensityNight = .3f,
                m_cloudOpacityDay = .9f, m_rainCloudAlpha = .7f,
            });
            GameObject clouds = new GameObject("Clouds", typeof(MeshRenderer));
            clouds.GetComponent<MeshRenderer>().sharedMaterial = Mat("clouds", "Custom/Clouds", ("_Rain", 0f), ("_Opacity", .4f));
            env.m_clouds = clouds.GetComponent<MeshRenderer>();

            AudioMan audio = AudioMan.instance;
            AudioSource Loop(string name, string clip, float volume)
            {
                AudioSource s = Child(audio.gameObject, name, typeof(AudioSource)).GetComponent<AudioSource>();
                s.clip = Clip(clip, 4f); s.loop = true; s.volume = volume; s.Play();
                return s;
            }
            Loop("ambient_loop", "meadows_day_loop", .4f);
            Loop("ocean_ambient_loop", "ocean_loop", .6f);
            audio.m_lavaLoopPrefab = lavaLoop;
            audio.m_randomLavaNoises.AddRange(new[] { Clip("lava_bubble_01"), Clip("lava_bubble_02") });
            audio.m_randomAmbients.Add(new AudioMan.BiomeAmbients { m_name = "Meadows", m_biome = Heightmap.Biome.Meadows, m_randomAmbientClips = { Clip("meadows_bird") } });
            audio.m_randomAmbients.Add(new AudioMan.BiomeAmbients
            {
                m_name = "Ashlands", m_biome = Heightmap.Biome.AshLands,
                m_randomAmbientClips = { Clip("ashlands_gust") }, m_randomAmbientClipsDay = { Clip("ashlands_crackle") }, m_randomAmbientClipsNight = { Clip("ashlands_howl") },
            });
        }
    }
}
