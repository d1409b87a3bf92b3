/*
 * Runs the Ash Body trance: a density pool that absorbs attacks and regenerates after a delay,
 * plus a local soundscape. AshBodySystem feeds the pure AshMath formulas with live config values,
 * the owner's dodge state and the trance's potency, writing density and last-damage time back into
 * the shared PlayerTranceState. AshAudioEnvironment is ticked each frame with an intensity; it
 * builds its sources lazily, mutes the game's ambient and ocean loops while active, and restores
 * their mute flags when it stops or is disposed.
 */
using System;
using UnityEngine;

namespace VikingMushrooms.Systems {
  internal sealed class AshAudioEnvironment {
    GameObject Root; AudioSource Ambient, Lava, Event, Ocean; AudioMan Manager;
    float NextEvent, NextScan; bool LavaEvent;
    /// <summary>
    /// Every source starts at volume 0 and is faded up by Tick; spatial 0 plays flat, 1 fully
    /// positional, and all route into the game's ambient mixer group.
    /// </summary>
    AudioSource Source(string name, bool loop, float spatial) { var s=new GameObject(name).AddComponent<AudioSource>();
      s.transform.SetParent(Root.transform,false);
      s.playOnAwake=false; s.loop=loop; s.spatialBlend=spatial; s.dopplerLevel=0; s.minDistance=8; s.maxDistance=70;
      s.outputAudioMixerGroup=Manager.m_ambientMixer; s.volume=0; return s; }
    readonly System.Collections.Generic.Dictionary<AudioSource, bool> Muted=new System.Collections.Generic.Dictionary<AudioSource, bool>();
    /// <summary>
    /// The original mute flag is recorded only on the first call, so muting twice still restores
    /// the earlier setting.
    /// </summary>
    void Mute(AudioSource source){ if(!source)return; if(!Muted.ContainsKey(source))Muted.Add(source,source.mute); source.mute=true; }
    void Unmute(AudioSource source){ bool original; if(source&&Muted.TryGetValue(source,out original)){source.mute=original;Muted.Remove(source);} }
    void Restore(){ foreach(var item in Muted){ if(item.Key)item.Key.mute=item.Value; } Muted.Clear(); }
    /// <summary>
    /// Rebuilds when the root is gone or AudioMan was replaced, disposing first so old mutes are
    /// restored; without AudioMan, Root stays null and Tick returns early.
    /// </summary>
    void Ensure(Transform parent, EnvSetup env) { if(Root&&Manager==AudioMan.instance)return; Dispose();
      Manager=AudioMan.instance; if(!Manager)return; Root=new GameObject("VM.Ash.Soundscape"); Root.transform.SetParent(parent,false);
      Ambient=Source("VM.Ash.Ambient",true,0f); Ambient.clip=env.m_ambientLoop;
      Lava=Source("VM.Ash.LavaLoop",true,.75f); Lava.minDistance=40; Lava.maxDistance=128; Lava.rolloffMode=AudioRolloffMode.Linear;
      var prefab=Manager.m_lavaLoopPrefab;
      if(prefab){ foreach(var sfx in prefab.GetComponentsInChildren<ZSFX>(true)){ if(sfx.m_audioClips!=null&&sfx.m_audioClips.Length>0){Lava.clip=sfx.m_audioClips[0];break;} }
        if(!Lava.clip){var source=prefab.GetComponentInChildren<AudioSource>(true); if(source)Lava.clip=source.clip;}}
      Event=Source("VM.Ash.AmbientEvent",false,1f); NextEvent=Time.time+3f; NextScan=0;
      Plugin.Log.LogInfo("Ash soundscape: environment="+(Ambient.clip?Ambient.clip.name:"unavailable")+"; native lava="+(Lava.clip?Lava.clip.name:"unavailable")); }
    internal void Tick(Player player, Transform parent, EnvSetup env, float intensity) {
      // A disabling setting or zero intensity restores muted game sources and stops playback but
      // keeps the objects for reuse.
      if(!ModConfig.B("Visual.EnablePhantomAudio")||ModConfig.F("Audio.Volume")<=0||ModConfig.F("AshBody.AudioVolume")<=0||intensity<=0){Restore();if(Ambient)Ambient.Stop();if(Lava)Lava.Stop();if(Event)Event.Stop();return;}
      // Example: Audio.Volume 0.25 times AshBody.AudioVolume 0.45 at full intensity gives a target
      // of 0.1125.
      Ensure(parent,env); if(!Root)return; float target=ModConfig.F("Audio.Volume")*ModConfig.F("AshBody.AudioVolume")*Mathf.Clamp01(intensity);
      // The game's sources are looked up at most once a second; the daytime loop is muted only
      // when an ambient clip replaces it.
      if(Time.time>=NextScan){ NextScan=Time.time+1; var oceanTransform=Manager.transform.Find("ocean_ambient_loop"); Ocean=oceanTransform?oceanTransform.GetComponent<AudioSource>():null;
        if(Ambient.clip){var daytime=Manager.transform.Find("ambient_loop"); if(daytime)Mute(daytime.GetComponent<AudioSource>());} }
      bool water=ModConfig.F("AshBody.WaterLavaIntensity")>0&&!player.InInterior();
      if(Lava.clip&&water)Mute(Ocean); else Unmute(Ocean);
      if(Ambient.clip){Ambient.volume=Mathf.MoveTowards(Ambient.volume,target*Mathf.Clamp01(env.m_ambientVol),Time.deltaTime*.3f);if(!Ambient.isPlaying)Ambient.Play();}
      float ocean=Ocean&&water?Ocean.volume:0;
      // The lava loop sits at the ocean source and follows its volume, so it replaces ocean sound
      // where the ocean is heard; indoors or with WaterLavaIntensity at 0 it fades to 0.
      if(Lava.clip){Lava.transform.position=Ocean?Ocean.transform.position:player.transform.position;Lava.volume=Mathf.MoveTowards(Lava.volume,target*ocean,Time.deltaTime*.35f);if(!Lava.isPlaying)Lava.Play();}
      Event.volume=target*.7f;
      if(Time.time<NextEvent||Event.isPlaying)return;
      // Integer Random.Range excludes the upper bound, so events come 8 to 15 whole seconds apart;
      // LavaEvent flips each time, so lava noises are tried on every other event.
      NextEvent=Time.time+UnityEngine.Random.Range(8,16);Clips.Clear();LavaEvent=!LavaEvent;
      bool eligibleLava=LavaEvent&&ocean>.01f&&Manager.m_randomLavaNoises!=null;
      if(eligibleLava)Clips.AddRange(Manager.m_randomLavaNoises);
      // Falls back to the first ambient set flagged for the Ash Lands biome or matching the
      // environment's list name, taking its general plus day or night clips.
      if(Clips.Count==0)foreach(var biome in Manager.m_randomAmbients){if((biome.m_biome&Heightmap.Biome.AshLands)!=0||(!string.IsNullOrEmpty(env.m_ambientList)&&biome.m_name==env.m_ambientList)){Clips.AddRange(biome.m_randomAmbientClips);Clips.AddRange(EnvMan.IsDaylight()?biome.m_randomAmbientClipsDay:biome.m_randomAmbientClipsNight);break;}}
      Clips.RemoveAll(clip=>!clip);if(Clips.Count==0)return;Event.clip=Clips[UnityEngine.Random.Range(0,Clips.Count)];
      Vector2 v=UnityEngine.Random.insideUnitCircle.normalized*UnityEngine.Random.Range(6,15);Event.transform.position=player.transform.position+new Vector3(v.x,1,v.y);Event.Play(); }
    /// <summary>
    /// Deactivating before Destroy silences the sources at once, since Destroy takes effect only at
    /// frame end.
    /// </summary>
    internal void Dispose(){Restore();if(Root){Root.SetActive(false);UnityEngine.Object.Destroy(Root);}Root=null;Ambient=Lava=Event=Ocean=null;Manager=null;Clips.Clear();}
    readonly System.Collections.Generic.List<AudioClip> Clips = new System.Collections.Generic.List<AudioClip>();
  }
    internal static class AshBodySystem {
        /// <summary>
        /// During a dodge the effective ratio is pinned at 1 whatever the stored density.
        /// </summary>
        internal static bool Dodging => MushroomEffectManager.Owner && MushroomEffectManager.Owner.InDodge(); internal static float Ratio(PlayerTranceState s)=>AshMath.EffectiveRatio(s.Density,ModConfig.F("AshBody.DensityMax"),Dodging);
        internal static bool Regenerating(PlayerTranceState s) => !Dodging && s.Density < ModConfig.F("AshBody.DensityMax") && Time.time - s.LastDamage >= ModConfig.F("AshBody.RegenDelay") * s.Potency;
        /// <summary>
        /// Every incoming attack restarts the regeneration delay, avoided or not.
        /// </summary>
        internal static bool AvoidAttack(PlayerTranceState s){s.LastDamage=Time.time; return AshMath.AvoidAttack(ref s.Density,ModConfig.F("AshBody.DensityMax"),s.Potency,Dodging,UnityEngine.Random.value);}
        internal static void Tick(PlayerTranceState s,float dt){if(!Dodging)s.Density=AshMath.Regenerate(s.Density,ModConfig.F("AshBody.DensityMax"),Time.time-s.LastDamage,ModConfig.F("AshBody.RegenDelay"),ModConfig.F("AshBody.RegenPerSecond"),dt,s.Potency);}
    }
    public static class AshMath {
        private static float Finite(float v) { return float.IsNaN(v) || float.IsInfinity(v) ? 0 : v; }
        public static float Ratio(float density, float max) { return max <= 0 ? 0 : Math.Max(0, Math.Min(1, Finite(density) / max)); }
        /// <summary>
        /// Chance falls in 20% steps: ratio 1 gives step 0 and full chance, 0.7 gives step 1 and
        /// 0.8, 0.2 gives step 4 and 0.2, then scaled by potency. The epsilon keeps ratio 0.8 at
        /// step 1 despite float rounding; empty density returns 0.
        /// </summary>
        public static float AvoidChance(float density, float max, float potency) { float r=Ratio(density,max); if(r<=0)return 0; int step=(int)Math.Floor((1-r)*5+0.000001); return (1-step*0.2f)*Math.Max(0,Math.Min(1,Finite(potency))); }
        public static float EffectiveRatio(float density,float max,bool dodging)=>dodging?1:Ratio(density,max);
        /// <summary>
        /// A dodge avoids at no density cost; otherwise chance uses density before the hit, then
        /// density drops by 10% of max times potency (max 100, potency 1: 100 to 90). A chance of 1
        /// avoids regardless of the roll.
        /// </summary>
        public static bool AvoidAttack(ref float density, float max, float potency, bool dodging, float roll) { if(dodging)return true; float chance=AvoidChance(density,max,potency); density=Math.Max(0,Math.Min(Math.Max(0,Finite(max)),Finite(density))-Math.Max(0,Finite(max))*0.1f*Math.Max(0,Math.Min(1,Finite(potency)))); return chance>=1||(chance>0&&Math.Max(0,Math.Min(1,Finite(roll)))<chance); }
        public static float Regenerate(float density, float max, float sinceDamage, float delay, float rate, float dt, float potency) {
            max=Math.Max(0,Finite(max));potency=Math.Max(0,Math.Min(1,Finite(potency)));
            density=Math.Max(0,Math.Min(Math.Max(0,Finite(max)),Finite(density)));
            // Waits delay times potency seconds since damage, then adds rate times potency per
            // second with dt capped at 1; delay 4 and rate 12 at potency 0.75 give a 3 second wait
            // and 9 per second.
            return sinceDamage < Math.Max(0,delay) * potency ? density : Math.Min(max, density + Math.Max(0,Finite(rate)) * potency * Math.Max(0,Math.Min(1,Finite(dt)))); }
        /// <summary>
        /// Maps ratio 0..1 onto 0.65..1, so presence never drops below 0.65.
        /// </summary>
        public static float WorldPresence(float ratio) { return 0.65f + 0.35f * Math.Max(0, Math.Min(1, Finite(ratio))); }
    }
}
