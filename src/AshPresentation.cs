/*
 * Runs a local-only, render-only set of ash-trance illusions and shuts it down again. Tick drives
 * it each update: Ensure builds a hidden root object once its dependencies are ready, and timed
 * spawns then place burning surtlings, remains and charred stones near the player, along with
 * distant smoke columns, world effects and a soundscape. Every effect fades with Density and
 * World. RenderHeat runs separately as a camera blit and reads the same live visions as heat
 * hotspots. All state is static and shared, and any failure or end of trance calls Clear, which
 * disposes everything and resets the flags so the next activation starts over.
 */
using System.Collections.Generic; using BepInEx.Logging; using HarmonyLib; using UnityEngine; using VikingMushrooms.Model; namespace VikingMushrooms.Systems {
internal static class AshPresentation {
 /// <summary>
 /// Failed latches after an exception in Tick and blocks all work until Clear resets it. Root
 /// doubles as the "built" flag for Ensure.
 /// </summary>
 private static GameObject Root; private static EnvSetup Env; private static bool Failed; private static bool HeatAttempted, HeatFailed;
 private static AshWorldEffects WorldEffects;
 /// <summary>
 /// The Next* fields hold Time.time deadlines for each spawn timer. Visions and Columns are pools
 /// whose entries are reused, not destroyed. Sources caches prefab lookups, including failed ones.
 /// Missing records names that have already been warned about, so each warning is logged once per
 /// activation.
 /// </summary>
 private static ParticleSystem Collapse; private static Material Heat; private static Shader SurfaceShader; private static float NextSurtling, NextCorpse, NextStone, NextColumn, PreviousDensity=1f; private static int CorpseCursor; private static bool CorpsePlaced, CorpseBlocked; private static readonly Vector4[] Hotspots=new Vector4[8]; private static readonly MaterialPropertyBlock Tint=new MaterialPropertyBlock(); private static readonly List<Vision> Visions=new List<Vision>(); private static readonly List<ParticleSystem> Columns=new List<ParticleSystem>(); private static readonly HashSet<string> Missing=new HashSet<string>(); private static readonly Dictionary<string,GameObject> Sources=new Dictionary<string,GameObject>(); private static readonly AshAudioEnvironment Soundscape=new AshAudioEnvironment(); internal static float PreviewDensity=1f;
 internal static EnvSetup Environment { get { return Env; } }
 /// <summary>
 /// True only after Ensure has built Root, no failure has latched, the current trance is AshBody
 /// and the feature is enabled.
 /// </summary>
 internal static bool Active { get { return Root && !Failed && TranceScreenProfile.Current==TranceType.AshBody && ModConfig.B("AshBody.Enabled"); } }
 /// <summary>
 /// In preview mode the value comes from PreviewDensity, otherwise from the mushroom state. With no
 /// state it falls to 0, which also makes World 0.
 /// </summary>
 internal static float Density { get { return VisualFxLab.Preview ? PreviewDensity : (MushroomEffectManager.State == null ? 0f : AshBodySystem.Ratio(MushroomEffectManager.State)); } }
 /// <summary>
 /// World presence is lab intensity (clamped to 0..1) × AshMath.WorldPresence(density) × the
 /// configured multiplier, and 0 whenever Active is false.
 /// </summary>
 internal static float World { get { return Active ? Mathf.Clamp01(VisualFxLab.Intensity) * AshMath.WorldPresence(Density) * ModConfig.F("AshBody.WorldHallucinationIntensity") : 0f; } }

 /// <summary>
 /// Misses are cached as null too, so a prefab that is missing is not searched for again until
 /// Clear empties Sources. The search tries AshNativeSources first and falls back to the ZNetScene
 /// prefab table.
 /// </summary>
 private static GameObject Source(string name) { GameObject value; if(Sources.TryGetValue(name,out value)) return value; value=AshNativeSources.Get(name); if(!value) value=ZNetScene.instance?ZNetScene.instance.GetPrefab(name):null; Sources[name]=value; if(!value&&Missing.Add(name))Plugin.Log.LogWarning("Ash native source unavailable: "+name+"; skipped for this activation."); return value; }

 /// <summary>
 /// Throws if the surface shader can't be loaded or isn't supported, leaving the caller to handle
 /// the failure. Without a native material it returns the bare shader material.
 /// </summary>
 internal static Material Surface(Material native) {
  if(!SurfaceShader)SurfaceShader=FxBundle.Load<Shader>("Assets/AshSurface.shader"); if(!SurfaceShader||!SurfaceShader.isSupported)throw new System.InvalidOperationException("Ash surface shader unavailable");
  Material material=new Material(SurfaceShader){hideFlags=HideFlags.HideAndDontSave};
  if(native){ string[] samplers=new string[]{"_MainTex","_EmissionMap"};
   foreach(string s in samplers) if(native.HasProperty(s)){ material.SetTexture(s,native.GetTexture(s));material.SetTextureScale(s,native.GetTextureScale(s));material.SetTextureOffset(s,native.GetTextureOffset(s)); }
   string[] colors=new string[]{"_Color","_EmissionColor"};
   // _SkinColor is copied after _Color, so on materials that have both it overrides _Color.
   foreach(string s in colors) if(native.HasProperty(s))material.SetColor(s,native.GetColor(s)); if(native.HasProperty("_SkinColor"))material.SetColor("_Color",native.GetColor("_SkinColor"));
  }
  return material;
 }

 /// <summary>
 /// Returns null for a null source. The new material turns on _UseAlpha when the source sits at
 /// render queue 2450 or above, or is tagged TransparentCutout.
 /// </summary>
 internal static Material IllusionMaterial(Material native) {
  if(!native)return null; Shader shader=FxBundle.Load<Shader>("Assets/AshIllusion.shader"); if(!shader||!shader.isSupported)throw new System.InvalidOperationException("Ash illusion shader unavailable");
  Material material=new Material(shader){hideFlags=HideFlags.HideAndDontSave}; material.SetFloat("_UseAlpha",native.renderQueue>=2450||native.GetTag("RenderType",false)=="TransparentCutout"?1:0);
  string[] props=new string[]{"_MainTex","_EmissionMap","_Color","_EmissionColor","_Cutoff"};
  foreach(string p in props) if(native.HasProperty(p)){ if(p=="_MainTex"||p=="_EmissionMap"){material.SetTexture(p,native.GetTexture(p));material.SetTextureScale(p,native.GetTextureScale(p));material.SetTextureOffset(p,native.GetTextureOffset(p));} else if(p=="_Cutoff")material.SetFloat(p,native.GetFloat(p)); else material.SetColor(p,native.GetColor(p)); }
  // A non-null _EmissiveTex replaces whatever _EmissionMap the loop above copied, along with its
  // scale and offset.
  if(native.HasProperty("_EmissiveTex")&&native.GetTexture("_EmissiveTex")){ material.SetTexture("_EmissionMap",native.GetTexture("_EmissiveTex"));material.SetTextureScale("_EmissionMap",native.GetTextureScale("_EmissiveTex"));material.SetTextureOffset("_EmissionMap",native.GetTextureOffset("_EmissiveTex")); }
  // Divides all four channels by the brightest one if that exceeds 1, which caps emission at 1.
  // For example, (4, 2, 1, 1) becomes (1, .5, .25, .25), while (.5, .2, 0, 1) stays as it is.
  Color emission=material.GetColor("_EmissionColor"); material.SetColor("_EmissionColor",emission/Mathf.Max(1f,emission.maxColorComponent)); return material;
 }

 /// <summary>
 /// GetPropertyBlock refills the shared Tint block from each renderer before _Fade is set, so any
 /// other per-renderer values survive the write.
 /// </summary>
 internal static void FadeIllusion(HelNativeVisual model,float fade){ foreach(Renderer renderer in model.Renderers){ if(!renderer)continue; renderer.GetPropertyBlock(Tint); Tint.SetFloat("_Fade",fade); renderer.SetPropertyBlock(Tint); } }

 /// <summary>
 /// A null branch means the prefab root's own ParticleSystem. A missing system is logged once per
 /// prefab/branch pair and gives null, so every caller null-checks the result.
 /// </summary>
 private static ParticleSystem Particle(string prefab,string branch,Transform parent,bool smoke,float rate,float size){ GameObject source=Source(prefab); Transform child=source?(branch==null?source.transform:source.transform.Find(branch)):null; ParticleSystem original=child?child.GetComponent<ParticleSystem>():null; if(!original){if(Missing.Add(prefab+"/"+branch))Plugin.Log.LogWarning("Ash particle unavailable: "+prefab+"/"+branch);return null;} return Particle(original,parent,smoke,rate,size); }
 private static ParticleSystem Particle(ParticleSystem original,Transform parent,bool smoke,float rate,float size){
  // The copy is stopped and cleared before setup so nothing inherited from the prefab is emitted.
  // Smoke gets 64 particles that live 2–4 s, and fire gets 40 that live 1–2.5 s. A rate of 0, as
  // Collapse uses, emits only through explicit Emit calls.
  ParticleSystem system=HelNativeVisual.CopyParticles(original,parent,false); system.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear); ParticleSystem.MainModule main=system.main; main.maxParticles=smoke?64:40; main.startLifetime=new ParticleSystem.MinMaxCurve(smoke?2:1,smoke?4:2.5f); main.startSize=new ParticleSystem.MinMaxCurve(size*.65f,size); main.startSpeed=new ParticleSystem.MinMaxCurve(.04f,.14f); main.startColor=smoke?new Color(.38f,.34f,.3f,.3f):new Color(1,.45f,.14f,.5f); ParticleSystem.EmissionModule emission=system.emission; emission.rateOverTime=rate; ParticleSystem.ShapeModule shape=system.shape; shape.shapeType=ParticleSystemShapeType.Rectangle; shape.scale=new Vector3(.65f,1.25f,.4f); ParticleSystem.VelocityOverLifetimeModule velocity=system.velocityOverLifetime; velocity.y=new ParticleSystem.MinMaxCurve(smoke?.25f:.5f); system.Play(); return system;
 }

 private static bool Ensure(){
  // Returns false without failing while the game scene or the native sources aren't ready, so Tick
  // simply retries on its next call. A missing Ashlands_ashrain environment throws instead, and
  // Tick's catch turns that into a latched failure.
  if(Failed)return false; if(Root)return true; if(!EnvMan.instance||!ZNetScene.instance||!AshNativeSources.Ready())return false; foreach(EnvSetup e in EnvMan.instance.m_environments)if(e.m_name=="Ashlands_ashrain"){Env=e;break;} if(Env==null)throw new System.InvalidOperationException("Native Ashlands_ashrain environment not available");
  Root=new GameObject("VM.Ash.LocalPresentation"); WorldEffects=new AshWorldEffects(Root.transform);
  Collapse=Particle("smokebomb_explosion","smoke particles",Root.transform,true,0,.8f);
  // PreviousDensity starts at the current density so no collapse burst fires on the first tick.
  // The first spawns are staggered: remains after 1 s, surtlings after 3 s, columns after 8 s and
  // stones after 10 s.
  PreviousDensity=Density; NextSurtling=Time.time+3; NextCorpse=Time.time+1; NextStone=Time.time+10; NextColumn=Time.time+8;
  Plugin.Log.LogInfo("Ash Body: native Ashlands environment, render-only illusions and local body phase ready."); return true;
 }

 /// <summary>
 /// Gives up at once indoors or without a main camera. Candidates lie within a 130° cone around the
 /// camera's horizontal forward direction.
 /// </summary>
 private static bool Site(Player player,float min,float max,out Vector3 point){ point=Vector3.zero; if(player.InInterior()||!Camera.main)return false; Vector3 flat=Vector3.ProjectOnPlane(Camera.main.transform.forward,Vector3.up).normalized;
  // Each of five tries casts down from 75 m above a random point and keeps only terrain hits. A
  // hit is rejected when it is steeper than normal.y 0.8, less than 0.3 m above water (water level
  // 30 without a ZoneSystem), has building pieces in an 8×6×8 box above it, or can't be seen from
  // the camera.
  for(int attempt=0;attempt<5;attempt++){ Vector3 origin=player.transform.position+Quaternion.Euler(0,Random.Range(-65,65),0)*flat*Random.Range(min,Mathf.Max(min,max))+Vector3.up*75; RaycastHit hit; if(!Physics.Raycast(origin,Vector3.down,out hit,150,LayerMask.GetMask("terrain"),QueryTriggerInteraction.Ignore))continue; if(hit.normal.y<.8f||hit.point.y<(ZoneSystem.instance?ZoneSystem.instance.m_waterLevel:30)+.3f||Physics.CheckBox(hit.point+Vector3.up*3,new Vector3(4,3,4),Quaternion.identity,LayerMask.GetMask("piece"),QueryTriggerInteraction.Ignore)||Physics.Linecast(Camera.main.transform.position,hit.point+Vector3.up*2,LayerMask.GetMask("terrain","piece"),QueryTriggerInteraction.Ignore))continue; point=hit.point;return true; }
  return false;
 }

 private static bool CorpseSite(Player player,out Vector3 point){
  // A near-vertical camera gives an almost zero horizontal forward, so the player's facing is used
  // instead.
  point=Vector3.zero; if(player.InInterior()||!Camera.main)return false; int mask=LayerMask.GetMask("terrain","static_solid","piece"); Vector3 flat=Vector3.ProjectOnPlane(Camera.main.transform.forward,Vector3.up).normalized; if(flat.sqrMagnitude<.01f)flat=player.transform.forward;
  // Sixteen tries at 3–11 m, casting onto terrain, static solids or pieces. The small sphere 0.65
  // m up rejects spots under overhangs, and a spot within 1.5 m of a live vision (squared distance
  // 2.25) counts as occupied.
  for(int attempt=0;attempt<16;attempt++){ Vector3 origin=player.transform.position+Quaternion.Euler(0,Random.Range(-70f,70f),0)*flat*Random.Range(3f,11f)+Vector3.up*12; RaycastHit hit; if(!Physics.Raycast(origin,Vector3.down,out hit,35,mask,QueryTriggerInteraction.Ignore)||hit.normal.y<.75f||hit.point.y<(ZoneSystem.instance?ZoneSystem.instance.m_waterLevel:30)+.08f||Physics.CheckSphere(hit.point+Vector3.up*.65f,.18f,mask,QueryTriggerInteraction.Ignore)||Physics.Linecast(Camera.main.transform.position,hit.point+Vector3.up*.3f,mask,QueryTriggerInteraction.Ignore))continue; bool occupied=false; foreach(Vision vision in Visions)if(vision.Live&&(vision.Model.Root.transform.position-hit.point).sqrMagnitude<2.25f){occupied=true;break;} if(occupied)continue; point=hit.point; return true; }
  // The log is limited to once per activation by CorpseBlocked, which Clear resets.
  if(!CorpseBlocked){CorpseBlocked=true;Plugin.Log.LogInfo("Ash remains: no visible dry supporting surface in 16 nearby attempts; retrying at the configured interval.");} return false;
 }

 /// <summary>
 /// Skinned renderers are baked so the bounds follow the current pose, not the bind pose; other
 /// renderers add their world bounds. With no renderers the result is an empty Bounds at the
 /// origin. The temporary mesh is destroyed even when baking throws.
 /// </summary>
 private static Bounds PoseBounds(HelNativeVisual model){ bool any=false; Bounds bounds=new Bounds(); Mesh baked=new Mesh(); try{ foreach(Renderer renderer in model.Renderers){ SkinnedMeshRenderer skinned=renderer as SkinnedMeshRenderer; if(skinned!=null){ skinned.BakeMesh(baked); foreach(Vector3 vertex in baked.vertices){Vector3 point=skinned.transform.TransformPoint(vertex); if(!any){bounds=new Bounds(point,Vector3.zero);any=true;}else bounds.Encapsulate(point);} } else if(!any){bounds=renderer.bounds;any=true;} else bounds.Encapsulate(renderer.bounds); } } finally{Object.Destroy(baked);} return bounds; }

 /// <summary>
 /// Counts live visions of the same kind, plus live non-remains visions for the shared phantom cap.
 /// The last dead vision of the requested kind is kept as a candidate for reuse.
 /// </summary>
 private static void Spawn(Player player,int kind){ if(!ModConfig.B("Visual.EnablePhantomSilhouettes"))return; int living=0,same=0; Vision free=null; foreach(Vision vision in Visions) if(vision.Live){if(vision.Kind!=1)living++;if(vision.Kind==kind)same++;}else if(vision.Kind==kind)free=vision;
  // Remains (kind 1) are exempt from the global cap of min(10, Visual.MaxLocalPhantoms). Each
  // remains spawn reads CorpseCursor before incrementing it: even values give the charred skull
  // and odd values the skeleton. A skull model gets seven extra skulls unless (value/2)%3 is 2, so
  // skulls from values 0 and 2 get piles and the one from 4 doesn't. The extras sit on the floor,
  // five around a 0.34 m ring and two 0.18 m higher on a 0.15 m ring.
  int cap=(int)ModConfig.F(kind==0?"AshBody.MaxSurtlingHallucinations":kind==1?"AshBody.MaxCorpseHallucinations":"AshBody.MaxCharredStoneHallucinations"); if(same>=cap||ModConfig.F("Visual.MaxLocalPhantoms")<=0||(kind!=1&&living>=Mathf.Min(10,ModConfig.F("Visual.MaxLocalPhantoms"))))return; float min=kind==0?ModConfig.F("AshBody.SurtlingMinDistance"):kind==1?8:25,max=kind==0?ModConfig.F("AshBody.SurtlingMaxDistance"):kind==1?22:50; Vector3 point; if(kind==1?!CorpseSite(player,out point):!Site(player,min,max,out point))return; if(free==null){ string source=kind==0?"Surtling":kind==2?"Spawner_CharredStone":(CorpseCursor++%2!=0?"crypt_skeleton_laying":"Pickable_Charredskull"); if(Missing.Contains(source+".visual"))return; GameObject prefab=Source(source); if(!prefab)return; HelNativeVisual model=HelNativeVisual.Create(prefab,kind==0?"Visual":null,kind==0?"Idle":null,null,IllusionMaterial); if(model==null||model.Renderers.Count==0){if(model!=null)model.Dispose();Missing.Add(source+".visual");Plugin.Log.LogWarning("Ash remains/vision has no usable renderers: "+source);return;} free=new Vision{Model=model,Kind=kind};Visions.Add(free);model.Root.transform.SetParent(Root.transform,false); free.FloorOffset=-PoseBounds(model).min.y; free.PoseRotation=model.Root.transform.rotation; if(source=="Pickable_Charredskull"&&((CorpseCursor-1)/2)%3!=2)for(int i=0;i<7;i++){HelNativeVisual skull=HelNativeVisual.Create(prefab,null,null,null,IllusionMaterial);if(skull!=null){float floor=-PoseBounds(skull).min.y;skull.Root.transform.SetParent(model.Root.transform,false);float angle=i*2.39996323f,radius=i<5?.34f:.15f;skull.Root.transform.localPosition=new Vector3(Mathf.Cos(angle)*radius,floor-free.FloorOffset+(i<5?0:.18f),Mathf.Sin(angle)*radius);skull.Root.transform.localRotation=Quaternion.Euler(0,Random.Range(0,360),0);free.Pile.Add(skull);}} if(kind==1)Plugin.Log.LogInfo("Ash remains visual ready: "+source+"; renderers="+model.Renderers.Count+"; extra skulls="+free.Pile.Count);
   free.Smoke=Particle("smokebomb_explosion","smoke particles",model.Root.transform,true,kind==2?2:1,kind==2?3:.8f); free.Fire=Particle("Surtling","Visual/flames",model.Root.transform,false,kind==0?10:2,kind==0?.55f:.22f);
   // Reparenting the particles to Root (keeping their world position) lets them stay active while
   // the pooled model is deactivated, so Tick switches them on and off separately.
   if(free.Smoke)free.Smoke.transform.SetParent(Root.transform,true);if(free.Fire)free.Fire.transform.SetParent(Root.transform,true); model.Root.SetActive(false);
  }
  // The model's bottom is lifted to the hit point plus 0.035 m after scaling. For example, a
  // FloorOffset of 0.4 at stone scale 1.1 gives 0.475 m. Surtlings then drop the random yaw and
  // pose rotation to face the player horizontally. Clearing the particles removes trails left at
  // the previous spot.
  Transform t=free.Model.Root.transform;float scale=kind==2?Random.Range(.85f,1.15f):1; t.localScale=Vector3.one*scale;t.rotation=Quaternion.Euler(0,Random.Range(0,360),0)*free.PoseRotation;t.position=point+Vector3.up*(free.FloorOffset*scale+.035f);t.gameObject.SetActive(true); if(kind==0){Vector3 look=player.transform.position-t.position;look.y=0;if(look.sqrMagnitude>0)t.rotation=Quaternion.LookRotation(look);} if(free.Smoke){free.Smoke.transform.position=point+Vector3.up*.4f;free.Smoke.gameObject.SetActive(true);free.Smoke.Clear();}if(free.Fire){free.Fire.transform.position=point+Vector3.up*(kind==0?.7f:.3f);free.Fire.gameObject.SetActive(true);free.Fire.Clear();}
  // These Random.Range calls take ints and exclude the upper bound, so surtlings live 12–21 s and
  // other kinds 25–39 s.
  free.Born=Time.time;free.Life=kind==0?Random.Range(12,22):Random.Range(25,40);free.Live=true; if(kind==1&&!CorpsePlaced){CorpsePlaced=true;Plugin.Log.LogInfo("Ash remains: first nearby placement at "+point+"; distance="+Vector3.Distance(player.transform.position,point).ToString("F1"));}
 }

 internal static void Tick(Player player,float intensity){
  // Ending the trance, a dead player or zero intensity all go through Clear, which also resets
  // Failed. A failure therefore lasts only until the next activation.
  if(!player||player.IsDead()||TranceScreenProfile.Current!=TranceType.AshBody||!ModConfig.B("AshBody.Enabled")){Clear();return;} if(Failed)return; if(intensity<=0){Clear();return;}
  // Strength is density × intensity × AshFormVisualIntensity, clamped to 0..1. For example, .5 ×
  // .8 × 1.5 = .6.
  try{ if(!Ensure())return; float density=Density,strength=Mathf.Clamp01(density*Mathf.Clamp01(intensity)*ModConfig.F("AshBody.AshFormVisualIntensity")); Vector3 center=player.GetCenterPoint(); WorldEffects?.Tick(player,World,strength);
   // The burst of 16 dark smoke particles fires only on the tick where density falls from positive
   // to zero.
   if(PreviousDensity>0&&density<=0&&Collapse){Collapse.transform.position=center;ParticleSystem.MainModule m=Collapse.main;m.startColor=new Color(.035f,.03f,.025f,.4f*VisualFxLab.Potency);Collapse.Emit(16);} PreviousDensity=density;
   // Every 15 s a column that has drifted beyond 140 m is moved to a new site 55–100 m away. While
   // fewer than two columns exist, a new one is created instead. The timer advances even if no
   // site is found.
   if(Time.time>=NextColumn){NextColumn=Time.time+15f;ParticleSystem far=null;foreach(ParticleSystem system in Columns)if((system.transform.position-player.transform.position).sqrMagnitude>140*140){far=system;break;} if((far||Columns.Count<2)&&Site(player,55,100,out Vector3 point)){ if(!far){far=Particle("smokebomb_explosion","smoke particles",Root.transform,true,1,7);if(far){var m=far.main;m.maxParticles=28;m.startLifetime=new ParticleSystem.MinMaxCurve(12,22);var v=far.velocityOverLifetime;v.y=new ParticleSystem.MinMaxCurve(1.5f);Columns.Add(far);}} if(far){far.Clear();far.transform.position=point;}}}
   // Columns emit World particles per second and stop emitting indoors.
   foreach(ParticleSystem system in Columns){var e=system.emission;e.rateOverTime=player.InInterior()?0:World;}
   if(Time.time>=NextSurtling){NextSurtling=Time.time+ModConfig.F("AshBody.SurtlingInterval")*Random.Range(.8f,1.2f);Spawn(player,0);}
   // Intervals are jittered by ±20%. Remains are tried twice per interval, so up to two can appear
   // at once.
   if(Time.time>=NextCorpse){NextCorpse=Time.time+ModConfig.F("AshBody.CorpseInterval")*Random.Range(.8f,1.2f);Spawn(player,1);Spawn(player,1);}
   if(Time.time>=NextStone){NextStone=Time.time+ModConfig.F("AshBody.CharredStoneInterval")*Random.Range(.8f,1.2f);Spawn(player,2);}
   // Visibility ramps in over 2 s, out over the last 3 s, and is scaled by World. For a 20 s life,
   // age 1 gives .5 and age 18.5 gives .5. Visions that expire, are indoors, are more than 100 m
   // away or have silhouettes disabled are deactivated but stay in the list for Spawn to reuse.
   // Surtlings animate only while their first renderer is on screen.
   foreach(Vision vision in Visions) if(vision.Live){ float age=Time.time-vision.Born,visible=Mathf.Min(Mathf.Clamp01(age/2),Mathf.Clamp01((vision.Life-age)/3))*Mathf.Clamp01(World); bool okay=ModConfig.B("Visual.EnablePhantomSilhouettes")&&!player.InInterior()&&((vision.Model.Root.transform.position-player.transform.position).sqrMagnitude<100*100); if(age>=vision.Life||!okay){vision.Live=false;vision.Model.Root.SetActive(false);if(vision.Smoke)vision.Smoke.gameObject.SetActive(false);if(vision.Fire)vision.Fire.gameObject.SetActive(false);continue;} if(vision.Kind==0&&vision.Model.Renderers.Count>0&&vision.Model.Renderers[0].isVisible)vision.Model.Animate();
    FadeIllusion(vision.Model,visible);foreach(HelNativeVisual skull in vision.Pile) FadeIllusion(skull,visible); if(vision.Fire){var m=vision.Fire.main;m.startColor=new Color(1,.38f,.08f,.6f*visible);var fireEmission=vision.Fire.emission;fireEmission.rateOverTime=(vision.Kind==0?10f:2f)*visible;} if(vision.Smoke){var m=vision.Smoke.main;m.startColor=new Color(.3f,.27f,.23f,.3f*visible);var smokeEmission=vision.Smoke.emission;smokeEmission.rateOverTime=2f*visible;} }
   Soundscape.Tick(player,Root.transform,Env,World);
  }catch(System.Exception exception){Clear();Failed=true;Plugin.Log.LogWarning("Ash presentation disabled for this activation: "+exception);}
 }

 /// <summary>
 /// Copies the source straight through whenever the effect is off or has failed, so the camera
 /// image is never lost.
 /// </summary>
 internal static void RenderHeat(Camera camera,RenderTexture source,RenderTexture destination){
  if(!Active||HeatFailed||!ModConfig.B("Visual.EnableScreenDistortion")){Graphics.Blit(source,destination);return;}
  // The heat shader is loaded at most once per activation. Hotspots is zeroed every frame so slots
  // left over from earlier frames don't linger.
  try{ if(!HeatAttempted){HeatAttempted=true;Shader shader=FxBundle.Load<Shader>("Assets/AshHeat.shader");if(!shader||!shader.isSupported){HeatFailed=true;Plugin.Log.LogWarning("Ash heat shader unavailable; localized heat skipped.");Graphics.Blit(source,destination);return;}Heat=new Material(shader){hideFlags=HideFlags.HideAndDontSave};} System.Array.Clear(Hotspots,0,Hotspots.Length);
   // Holds at most 8 hotspots and skips points behind the camera. The radius is divided by depth
   // and clamped to .015–.22 of the viewport, so a 2 m radius at 20 m gives .1.
   int count=0; void Add(Vector3 point,float radius,float weight){ if(count>=8)return; Vector3 screen=camera.WorldToViewportPoint(point); if(screen.z<=0)return; Hotspots[count++]=new Vector4(screen.x,screen.y,Mathf.Clamp(radius/screen.z,.015f,.22f),weight); }
   // The player is added first, so it always gets a slot, weighted by Density. Live visions fill
   // the remaining slots at weight .6.
   if(Player.m_localPlayer)Add(Player.m_localPlayer.GetCenterPoint(),1.3f,Density); foreach(Vision vision in Visions)if(vision.Live)Add(vision.Model.Root.transform.position+Vector3.up,2,.6f);
   Heat.SetVectorArray("_Hotspots",Hotspots);Heat.SetFloat("_Clock",Time.time);Heat.SetFloat("_Strength",Mathf.Clamp01(VisualFxLab.Intensity)*ModConfig.F("AshBody.HeatDistortionIntensity"));Graphics.Blit(source,destination,Heat);
  }catch(System.Exception exception){HeatFailed=true;Plugin.Log.LogWarning("Ash heat disabled for this activation: "+exception.Message);Graphics.Blit(source,destination);}
 }
 /// <summary>
 /// Sound, render scope and world effects are disposed first, then the pooled models. Destroying
 /// Root also removes the Collapse, column and vision particle systems parented to it. The caches,
 /// warning set and flags are reset so Ensure rebuilds from scratch next time.
 /// </summary>
 internal static void Clear(){ Soundscape.Dispose(); AshRenderScope.ClearAll(); WorldEffects?.Dispose(); WorldEffects=null; foreach(Vision vision in Visions){foreach(HelNativeVisual skull in vision.Pile)skull.Dispose();vision.Model.Dispose();}Visions.Clear();Columns.Clear();Sources.Clear();Missing.Clear(); if(Root){Root.SetActive(false);Object.Destroy(Root);} if(Heat)Object.Destroy(Heat);Root=null;Heat=null;Collapse=null;SurfaceShader=null;Env=null;HeatFailed=HeatAttempted=Failed=false;CorpseCursor=0;CorpsePlaced=CorpseBlocked=false;AshNativeSources.Clear();}
 /// <summary>
 /// Kind selects the config keys used: 0 for surtlings, 1 for remains, 2 for charred stones. Live
 /// false marks a pooled entry. Pile holds the extra skulls, which are faded and disposed together
 /// with Model.
 /// </summary>
 private sealed class Vision{public int Kind;public HelNativeVisual Model;public ParticleSystem Smoke,Fire;public float Born,Life;public float FloorOffset;public bool Live;public Quaternion PoseRotation;public readonly List<HelNativeVisual> Pile=new List<HelNativeVisual>();}
}}
