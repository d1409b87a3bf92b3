/*
 * Builds player-following ash rain, cinders, body smoke and embers, plus pooled lava bursts and
 * fading cliff silhouettes, by copying particle branches out of named native templates in the
 * constructor. Every copied group is registered in Groups so Dispose can release it, and a
 * constructor failure disposes what was built and rethrows. Tick must run every frame with the
 * player and two strengths: world drives weather, lava and silhouettes outdoors, and form drives
 * smoke and embers. Lava and silhouette placement both come from SeaSite, which samples visible
 * deep-water points ahead of the camera.
 */
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
namespace VikingMushrooms.Systems;
// Native presentation is world context only; it holds no reward, cap, reach or combat state.
internal sealed class AshWorldEffects
{ List<AshParticles> Groups=new List<AshParticles>(); List<HelNativeVisual> Rocks=new List<HelNativeVisual>();
  List<float> RockBirth=new List<float>(); List<AshParticles> Pools=new List<AshParticles>();
  AshParticles Weather, Cinders, Smoke, Embers, Splash; Transform Parent; MaterialPropertyBlock Tint=new MaterialPropertyBlock();
  /// <summary>
  /// NextLava and NextRock are Time.time deadlines; PoolCursor only grows and picks a pool
  /// round-robin. Find returns the first transform, root included and inactive ones too, whose name
  /// matches exactly, or null for a null root.
  /// </summary>
  float NextLava,NextRock; int PoolCursor; static Transform Find(Transform root,string name)
  { if(!root)return null; foreach(Transform child in root.GetComponentsInChildren<Transform>(true)) if(child.name==name)return child; return null;}
  /// <summary>
  /// Returns null after logging when the template or branch is missing, so every caller null-checks
  /// the result; budget is handed to AshParticles.Create.
  /// </summary>
  AshParticles Add(string source,string branch,int budget)
  { GameObject template=AshNativeSources.Get(source); Transform root=template?template.transform:null;
    if(branch!=null)root=Find(root,branch);
    if(!root){Plugin.Log.LogWarning("Ash visual branch unavailable: "+source+"/"+branch);return null;}
    var p=AshParticles.Create(root,Parent,budget,true); Groups.Add(p); return p;}
  internal AshWorldEffects(Transform parent) { try
  { Parent=parent;
    Weather=Add("Ashlands_AshRain",null,3000);
    // Only the heat distortion subsystem inside the copied ash rain is capped, at 80 particles.
    if(Weather!=null) foreach(ParticleSystem s in Weather.Systems) if(s.name=="vfx_Ashlands_HeatDistortion"){ var m=s.main; m.maxParticles=80;}
    // The burned field effect is also ordinary downward embers, not haze. Keep it in the same
    // player-follow ash emitter.
    Cinders=Add("Ashlands_CinderRain","falling embers fast",100);
    // Spores are small source motes.
    Smoke=Add("Spawner_CharredCross","evil_smoke _world (1)",180);
    if(Smoke!=null)
    { Smoke.Root.transform.localScale=Vector3.one;
      Smoke.Root.transform.rotation=Quaternion.identity;
      Smoke.DarkSmoke(); Smoke.ScaleEmission(3f); Smoke.ScaleEmission(0.08f,"Spores");
      foreach(ParticleSystem s in Smoke.Systems)
      { s.Stop(false,ParticleSystemStopBehavior.StopEmittingAndClear); s.transform.localPosition=Vector3.zero; s.transform.localRotation=Quaternion.identity; s.transform.localScale=Vector3.one;
        // Local scaling and simulation make the plume move with the player; spores stay 0.015 to
        // 0.04 while smoke puffs are 0.19 to 0.66.
        var m=s.main; m.scalingMode=ParticleSystemScalingMode.Local; m.startSize3D=false; m.startSize=s.name=="Spores" ? new ParticleSystem.MinMaxCurve(.015f,.04f) : new ParticleSystem.MinMaxCurve(.19f,.66f);
        m.startLifetime=new ParticleSystem.MinMaxCurve(4f,6f); m.startSpeed=new ParticleSystem.MinMaxCurve(.015f,.04f);
        m.gravityModifier=0;
        // Velocity is disabled while its curves are rewritten and re-enabled afterwards: a slight
        // 0.025 rise plus a 0.12 orbit around the vertical axis.
        m.simulationSpace=ParticleSystemSimulationSpace.Local; var v=s.velocityOverLifetime; v.enabled=false; v.space=ParticleSystemSimulationSpace.Local;
        v.x=new ParticleSystem.MinMaxCurve(0); v.y=new ParticleSystem.MinMaxCurve(.025f); v.z=new ParticleSystem.MinMaxCurve(0);
        v.orbitalX=new ParticleSystem.MinMaxCurve(0); v.orbitalY=new ParticleSystem.MinMaxCurve(.12f); v.orbitalZ=new ParticleSystem.MinMaxCurve(0); v.radial=new ParticleSystem.MinMaxCurve(0);
        v.orbitalOffsetX=new ParticleSystem.MinMaxCurve(0); v.orbitalOffsetY=new ParticleSystem.MinMaxCurve(0); v.orbitalOffsetZ=new ParticleSystem.MinMaxCurve(0);
        v.speedModifier=new ParticleSystem.MinMaxCurve(1f); v.enabled=true;
        var f=s.forceOverLifetime; f.enabled=false;
        // A gentle, slow perlin drift. Limit the speed so it can't streak.
        var noise=s.noise;
        noise.enabled=true; noise.separateAxes=false; noise.strength=new ParticleSystem.MinMaxCurve(.06f); noise.frequency=.3f; noise.scrollSpeed=new ParticleSystem.MinMaxCurve(.08f);
        var lim=s.limitVelocityOverLifetime; lim.enabled=true; lim.separateAxes=false; lim.limit=new ParticleSystem.MinMaxCurve(.1f); lim.dampen=.8f;
        m.prewarm=false;
        // A 0.65 by 1.8 by 0.45 box roughly fills a body around the center point; embers use the
        // same box.
        var sh=s.shape; sh.shapeType=ParticleSystemShapeType.Box; sh.position=Vector3.zero; sh.rotation=Vector3.zero; sh.enabled=true; sh.scale=new Vector3(.65f,1.8f,.45f);
        var c=s.colorOverLifetime; c.enabled=true; Gradient g=new Gradient();
        // Alpha rises from 0 to full over the first 20% of lifetime, eases to 0.8 by 65% and fades
        // out, so no puff pops in or out.
        g.SetKeys(new[]{new GradientColorKey(Color.white,0),new GradientColorKey(Color.white,1)}, new[]{new GradientAlphaKey(0f,0),new GradientAlphaKey(1f,.2f),new GradientAlphaKey(.8f,.65f),new GradientAlphaKey(0f,1)}); c.color=g;
        s.Play(false); }
    }
    Embers=Add("Charred_Melee","fx_charred_chestglow",30);
    if(Embers!=null)
    { Embers.ScaleEmission(.25f); Embers.Root.transform.localScale=Vector3.one; Embers.Root.transform.rotation=Quaternion.identity;
      foreach(ParticleSystem s in Embers.Systems){ s.transform.localScale=Vector3.one; var m=s.main; m.scalingMode=ParticleSystemScalingMode.Local; m.startSize3D=false; m.startSize=new ParticleSystem.MinMaxCurve(.015f,.04f); }
      // fx_charred_chestglow is the native char/ember child.
      foreach(ParticleSystem s in Embers.Systems)
      { s.transform.localPosition=Vector3.zero; s.transform.localRotation=Quaternion.identity;
        var sh=s.shape; sh.enabled=true; sh.shapeType=ParticleSystemShapeType.Box; sh.position=Vector3.zero; sh.rotation=Vector3.zero;
        sh.scale=new Vector3(.65f,1.8f,.45f); }
    }
    // The water is a visual plane, mostly below shore. Lava is reset, bright and brief; never a permanent pond.
    Splash=Add("fx_lavasplash_medium",null,220); if(Splash!=null)Splash.Stop();
    // Two bubbling pools start hidden and are taken in turn by PoolCursor.
    for(int i=0;i<2;i++){ AshParticles pool=Add("fx_lavabubbling",null,260); if(pool!=null){pool.Stop(); pool.Root.SetActive(false); Pools.Add(pool);}}
    // First lava attempt after 2 seconds, first silhouette after 4.
    NextLava=Time.time+2f; NextRock=Time.time+4f;
    int count=0; foreach(AshParticles p in Groups)count+=p.Systems.Count;
    Plugin.Log.LogInfo("Ash Body: "+count+" native particle systems copied; bounded weather, monument smoke, charred embers and lava FX.");
  } catch { Dispose(); throw; } }

  /// <summary>
  /// Makes up to 5 tries at a point min to max metres out along the flat camera forward, turned by
  /// a random yaw in the integer range -65 to 64 degrees. It accepts a point over a water surface
  /// whose terrain lies at least depth below it, with no terrain or piece between the camera and 1
  /// m above the point. It fails indoors or without a main camera.
  /// </summary>
  static bool SeaSite(Player player,float min,float max,float depth,out Vector3 point)
  { point=Vector3.zero; if(!Camera.main||player.InInterior())return false;
    Vector3 f=Vector3.ProjectOnPlane(Camera.main.transform.forward,Vector3.up).normalized;
    for(int i=0;i<5;i++)
    { Vector3 p=player.transform.position+Quaternion.Euler(0,UnityEngine.Random.Range(-65,65),0)*f*UnityEngine.Random.Range(min,max);
      foreach(WaterVolume v in WaterVolume.Instances)if(v&&v.m_waterSurface)
      { Bounds b=v.m_waterSurface.bounds; if(p.x<b.min.x||p.x>b.max.x||p.z<b.min.z||p.z>b.max.z)continue; p.y=v.GetWaterSurface(p,1);
        // Casts down 200 m from 80 m above; a point with no terrain hit is rejected.
        if(!Physics.Raycast(p+Vector3.up*80,Vector3.down,out RaycastHit hit,200,LayerMask.GetMask("terrain"),QueryTriggerInteraction.Ignore))continue;
        // With a surface at y 30 and depth 0.5, terrain at 29.6 is rejected and terrain at 29 is
        // accepted.
        if(hit.point.y>p.y-depth)continue; if(Physics.Linecast(Camera.main.transform.position,p+Vector3.up,LayerMask.GetMask("terrain","piece"),QueryTriggerInteraction.Ignore))continue;
        point=p; return true; } } return false; }
  internal void Tick(Player player,float world,float form)
  { bool ash=!player.InInterior(); float intensity=ash?Mathf.Clamp01(world):0f;
    if(Weather!=null){ Weather.Root.transform.position=player.transform.position; Weather.Strength(intensity); Weather.Root.SetActive(ash); }
    if(Cinders!=null){ Cinders.Root.transform.position=player.transform.position+Vector3.up*8f; Cinders.Strength(intensity); Cinders.Root.SetActive(ash); }
    // One low plume from the center point only while active, independent of human player height.
    if(Smoke!=null){ Smoke.Root.transform.position=player.GetCenterPoint(); Smoke.Strength(form*ModConfig.F("AshBody.SmokeIntensity"),true); }
    if(Embers!=null){Embers.Root.transform.position=player.GetCenterPoint(); Embers.Strength(form);}
    // The lava setting only gates the feature here; when off, pools are hidden and the splash
    // stops.
    bool lava=ash&&intensity>.01f&&ModConfig.F("AshBody.WaterLavaIntensity")>0;
    if(!lava){ foreach(AshParticles pool in Pools)pool.Root.SetActive(false); Splash?.Stop(); }
    // The next attempt comes 4 to 6 seconds later whether or not a site was found.
    if(lava&&Time.time>=NextLava){ NextLava=Time.time+UnityEngine.Random.Range(4,7); if(SeaSite(player,7,32,.5f,out Vector3 p))
    { if(Splash!=null){Splash.Root.transform.position=p;Splash.PlayBurst();}
      // Pools burst at 55% of intensity, e.g. 0.8 gives 0.44.
      if(Pools.Count>0){AshParticles pool=Pools[PoolCursor++%Pools.Count];pool.Root.SetActive(true);pool.Root.transform.position=p;pool.Strength(intensity*.55f);pool.PlayBurst();}}}
    // Pools more than 65 m from the player are hidden.
    foreach(AshParticles pool in Pools)if(pool.Root.activeSelf&&(pool.Root.transform.position-player.transform.position).sqrMagnitude>65*65)pool.Root.SetActive(false);
    // Charred cliff silhouettes: native cliff only, random direction/height/spacing, 3-second emergence, gone while exploring.
    bool rock=ash&&intensity>.01f&&ModConfig.B("Visual.EnablePhantomSilhouettes");
    if(rock&&Time.time>=NextRock)
    { NextRock=Time.time+12f; int slot=-1; for(int i=0;i<Rocks.Count;i++)if(!Rocks[i].Root.activeSelf){slot=i;break;}
      // A new silhouette is created only when no slot is free and fewer than 3 exist; sites lie 38
      // to 90 m out over water at least 5 m deep.
      if(slot>=0||Rocks.Count<3)if(SeaSite(player,38,90,5,out Vector3 p))
      { if(slot<0){ var r=HelNativeVisual.Create(AshNativeSources.Get("cliff_ashlands4"),null,null,null,AshPresentation.IllusionMaterial); if(r!=null&&r.Renderers.Count>0){Rocks.Add(r);RockBirth.Add(0);slot=Rocks.Count-1;r.Root.transform.SetParent(Parent,false);} else r?.Dispose(); }
        if(slot>=0)
        { HelNativeVisual r=Rocks[slot]; r.Root.SetActive(true); r.Root.transform.localScale=Vector3.one; r.Root.transform.position=Vector3.zero; r.Root.transform.rotation=Quaternion.Euler(0,UnityEngine.Random.Range(0,360),0);
          Bounds b=r.Renderers[0].bounds; foreach(Renderer renderer in r.Renderers)b.Encapsulate(renderer.bounds);
          // Scales the height to 16 to 24 m, so bounds 8 m tall give scale 2 to 3; the root is
          // shifted so the scaled bottom sits 3 m below the water point. Max with 1 avoids
          // dividing by a near-zero height.
          float scale=UnityEngine.Random.Range(16,25)/Mathf.Max(1,b.size.y); r.Root.transform.localScale=Vector3.one*scale; r.Root.transform.position=p-Vector3.up*(b.min.y*scale+3f); RockBirth[slot]=Time.time; }
    } }
    for(int i=0;i<Rocks.Count;i++)if(Rocks[i].Root.activeSelf)
    { float age=Time.time-RockBirth[i]; if(!rock||age>55||(Rocks[i].Root.transform.position-player.transform.position).sqrMagnitude>150*150){ Rocks[i].Root.SetActive(false); continue; }
      // Fade is the smaller of a 3-second rise and a 4-second fall, times intensity: age 1.5 gives
      // 0.5, age 53 gives 0.5, anything between is full.
      AshPresentation.FadeIllusion(Rocks[i],Mathf.Min(Mathf.Clamp01(age/3),Mathf.Clamp01((55-age)/4))*intensity);
    }
  }
  /// <summary>
  /// Groups includes the splash and pools, so they are released here as well.
  /// </summary>
  internal void Dispose() { foreach(AshParticles p in Groups)p.Dispose(); Groups.Clear(); foreach(HelNativeVisual r in Rocks)r.Dispose(); Rocks.Clear(); }
}
