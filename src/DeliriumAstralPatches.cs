/*
 * Harmony patches route the local player's input, item use, camera pose, damage and projectile
 * hits into DeliriumAstral whenever it reports Blocks or Enabled, and they cancel or rewrite the
 * game's own handling. DeliriumAttackVisual builds a tinted copy of the player body and weapon
 * that plays one attack. At the clip's impact time it launches a line-drawn arrow or orb toward
 * the aim point and then fades out. DeliriumProjectileContext publishes data about each hit in a
 * thread-static slot for the duration of Projectile.OnHit. DeliriumAudioEnvironment slows and
 * filters every scene audio source while it is ticked, and its Clear undoes that.
 * DeliriumBodyScope recolours the player's materials for one camera render during a dodge.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
namespace VikingMushrooms.Systems;
/// <summary>
/// Held and pressed flags are merged before Controls receives them. Only afterwards is every ref
/// argument cleared so the real body stands still; clearing first would hand Controls only zeroes.
/// </summary>
[HarmonyPatch(typeof(Player), "SetControls")] internal static class DeliriumControlsPatch { private static void Prefix(Player __instance,ref Vector3 movedir,ref bool attack,ref bool attackHold,ref bool secondaryAttack,ref bool secondaryAttackHold,ref bool block,ref bool blockHold,ref bool jump,ref bool crouch,ref bool run,ref bool autoRun,ref bool dodge){if(!DeliriumAstral.Blocks(__instance))return;DeliriumAstral.Controls(__instance,movedir,attack||attackHold,secondaryAttack||secondaryAttackHold,run);movedir=Vector3.zero;attack=attackHold=secondaryAttack=secondaryAttackHold=block=blockHold=jump=crouch=run=autoRun=dodge=false;}}
/// <summary>
/// A false result makes the game treat input as unavailable while blocked.
/// </summary>
[HarmonyPatch(typeof(Player),"TakeInput")] internal static class DeliriumInteractionPatch { private static void Postfix(Player __instance,ref bool __result){ if(DeliriumAstral.Blocks(__instance)) __result=false; } }
[HarmonyPatch(typeof(Player),"AutoPickup")] internal static class DeliriumPickupPatch { private static bool Prefix(Player __instance){ return !DeliriumAstral.Blocks(__instance); } }
/// <summary>
/// While blocked, the original UseItem is skipped; a non-null item used by a Player is passed to
/// Equip instead, and calls from other humanoids are simply dropped.
/// </summary>
[HarmonyPatch(typeof(Humanoid),"UseItem")] internal static class DeliriumUsePatch { private static bool Prefix(Humanoid __instance,ItemDrop.ItemData item){if(!DeliriumAstral.Blocks(__instance))return true;if(__instance is Player player&&item!=null)DeliriumAstral.Equip(player,item);return false;}}
/// <summary>
/// FrameSequence runs on every camera position update and may rewrite pos and rot.
/// </summary>
[HarmonyPatch(typeof(GameCamera),"GetCameraPosition")] internal static class DeliriumCameraPatch { private static void Postfix(float dt,ref Vector3 pos,ref Quaternion rot){DeliriumAstral.FrameSequence(ref pos,ref rot,dt);}}
/// <summary>
/// Failures in Echo go to Fail, so the original Damage always still runs.
/// </summary>
[HarmonyPatch(typeof(Character),"Damage")] internal static class DeliriumEchoPatch { private static void Prefix(Character __instance,HitData hit){ try { DeliriumAstral.Echo(__instance,hit); } catch(Exception ex) { DeliriumAstral.Fail(ex); } } }
/// <summary>
/// Damage is skipped only for an Enabled player in a dodge who is hit by an attacker that is an
/// enemy. A hit with no attacker, or from a non-enemy, still lands.
/// </summary>
[HarmonyPatch(typeof(Character),"RPC_Damage")] internal static class DeliriumDodgePatch { private static bool Prefix(Character __instance,HitData hit){if(!(__instance is Player player)||!DeliriumAstral.Enabled(player)||!player.InDodge()||hit==null)return true;Character attacker=hit.GetAttacker();return !attacker||!BaseAI.IsEnemy(player,attacker); } }
[HarmonyPatch(typeof(GameCamera),"UpdateCamera")] internal static class DeliriumAstralFacingPatch { private static void Postfix(){DeliriumAstral.FaceCamera();} }
/// <summary>
/// The draw-progress value shown on the HUD becomes BowCharge while blocked.
/// </summary>
[HarmonyPatch(typeof(Humanoid),"GetAttackDrawPercentage")] internal static class DeliriumAstralDrawHud { private static void Postfix(Humanoid __instance,ref float __result){if(DeliriumAstral.Blocks(__instance))__result=DeliriumAstral.BowCharge;}}
internal sealed class DeliriumAttackVisual:IDisposable
{
 /// <summary>
 /// CompletedAt stays at -1 until the clip ends after resolving. Launched marks that the impact
 /// moment has passed. Resolved marks that the missile has ended or the hit was cancelled. Block is
 /// reused to write a fading alpha.
 /// </summary>
 private HelNativeVisual Body,Weapon;private Material Mat,ShotMaterial;private GameObject Missile;private bool Bow;private readonly MaterialPropertyBlock Block=new();private GameObject Projectile;private ItemDrop.ItemData SoundWeapon;private Attack SoundAttack;private Transform Hand;private float Speed,Age,CompletedAt=-1f;private Vector3 Aim;private bool Launched,Resolved;internal bool HitReady{get;private set;}internal bool HoldAfterAttack;
 private bool Guarding;
 internal Vector3 Position=>Body.Root.transform.position;
 /// <summary>
 /// Guard resolves any pending hit as a miss first. TickGuard animates only when PlayGuard
 /// succeeded.
 /// </summary>
 internal void Guard(ItemDrop.ItemData weapon){CancelHit();Guarding=Body.PlayGuard(weapon);} internal void TickGuard(){if(Guarding)Body.Animate();} internal void SetAim(Vector3 target){Aim=target;}
 /// <summary>
 /// The timeout is clip length plus max(15, 64/Speed+5): Speed 2 gives 37 s and Speed 40 gives 15
 /// s. The normal end is a resolved echo whose clip has finished and that is either held or 0.35 s
 /// into its fade.
 /// </summary>
 internal bool Done=>Age>Body.ClipLength+Mathf.Max(15f,64f/Speed+5f)||(Resolved&&Body.PlaybackTime>=Body.ClipLength&&(HoldAfterAttack||(CompletedAt>=0f&&Age-CompletedAt>=0.35f)));
 internal Vector3 Origin=>Body.Root.transform.position+Vector3.up*1.2f;
 /// <summary>
 /// Create returns null if no material is made or the attack cannot play; on an exception it
 /// disposes the partial copy and rethrows. Children of joints named like the player's grips are
 /// hidden. A weapon copy goes in the right grip, or the left for bows, using the prefab's
 /// "equipoffset" pose when present. Speed is floored at 2.
 /// </summary>
 internal static DeliriumAttackVisual Create(Player player,ItemDrop.ItemData weapon,Attack attack,Vector3 position,Color color,GameObject projectile,float speed,bool ascension=false)
 {DeliriumAttackVisual v=new();try{v.Mat=DeliriumWorldDirector.Material(color,2,false);if(!v.Mat)return null;v.Body=HelNativeVisual.Create(player.GetVisual(),null,null,v.Mat,_=>new Material(v.Mat));if(v.Body==null||!v.Body.PlayAttack(weapon,attack,true)){v.Dispose();return null;}v.Bow=weapon.m_shared.m_itemType==ItemDrop.ItemData.ItemType.Bow;v.Body.Root.transform.position=position;v.Projectile=projectile;v.Speed=Mathf.Max(2f,speed);VisEquipment equipment=player.GetComponent<VisEquipment>();Transform rightGrip=equipment?equipment.m_rightHand:null;Transform leftGrip=equipment?equipment.m_leftHand:null;Transform[] joints=v.Body.Root.GetComponentsInChildren<Transform>(true);foreach(Transform t in joints)if((rightGrip&&t.name==rightGrip.name)||(leftGrip&&t.name==leftGrip.name))foreach(Transform child in t)child.gameObject.SetActive(false);Transform joint=weapon.m_shared.m_itemType==ItemDrop.ItemData.ItemType.Bow?leftGrip:rightGrip;v.Hand=System.Linq.Enumerable.FirstOrDefault(joints,t=>joint&&t.name==joint.name);if(v.Hand&&weapon.m_dropPrefab){v.Weapon=HelNativeVisual.Create(weapon.m_dropPrefab,weapon.m_dropPrefab.transform.Find("attach")?"attach":null,null,v.Mat,_=>new Material(v.Mat));if(v.Weapon!=null){v.Weapon.Root.transform.SetParent(v.Hand,false);Transform mount=weapon.m_dropPrefab.transform.Find("equipoffset");if(mount){v.Weapon.Root.transform.localPosition=mount.localPosition;v.Weapon.Root.transform.localRotation=mount.localRotation;}}}v.SoundWeapon=weapon;v.SoundAttack=attack;DeliriumEchoPresentation.Appear(position,color,ascension);DeliriumEchoPresentation.Weapon(position,weapon.m_shared.m_startEffect,attack.m_startEffect);return v;}catch{v.Dispose();throw;}}
 /// <summary>
 /// The aim follows a live target's center, otherwise the last SetAim value. Only yaw is applied.
 /// At impact time, which happens once, trigger effects play; without a projectile the hit resolves
 /// at once. The shot colour is _VMHColor with RGB times 4 and alpha 0.9.
 /// </summary>
 internal void Tick(Character target)
 {Age+=Time.deltaTime;if(target)Aim=target.GetCenterPoint();Vector3 flat=Vector3.ProjectOnPlane(Aim-Origin,Vector3.up);if(flat.sqrMagnitude>.001f)Body.Root.transform.rotation=Quaternion.LookRotation(flat);Body.Animate();if(!Resolved&&!Launched&&Body.PlaybackTime>=Body.ClipImpactTime){Launched=true;HitReady=true;DeliriumEchoPresentation.Weapon(Origin,SoundWeapon.m_shared.m_triggerEffect,SoundAttack.m_triggerEffect,SoundWeapon.m_shared.m_trailStartEffect,SoundAttack.m_trailStartEffect);if(!Projectile)Resolve(true);else{Missile=new GameObject(Bow?"VM.Delirio.Arrow":"VM.Delirio.SpellOrb");Missile.transform.position=Hand?Hand.position:Origin;Shader arcane=FxBundle.Load<Shader>("Assets/EitrArcane.shader");ShotMaterial=arcane?new Material(arcane):new Material(Mat);if(arcane){ShotMaterial.SetFloat("_EitrMode",2);Color shotColor=Mat.GetColor("_VMHColor");shotColor.r*=4;shotColor.g*=4;shotColor.b*=4;shotColor.a=0.9f;ShotMaterial.SetColor("_EitrColor",shotColor);}
   // A bow shot is a 0.95 m shaft plus a V-shaped head. An orb is three circles of radius 0.2 in
   // the XY, XZ and YZ planes; 33 points at 2π/32 steps make the last point repeat the first and
   // close each ring.
   if(Bow){ShotLine("shaft",new[]{new Vector3(0,0,-.65f),new Vector3(0,0,.3f)},.07f);ShotLine("head",new[]{new Vector3(-.17f,0,0),new Vector3(0,0,.3f),new Vector3(.17f,0,0)},.065f);}else for(int plane=0;plane<3;plane++){Vector3[] ring=new Vector3[33];for(int i=0;i<33;i++){float a=i*Mathf.PI*2/32,c=Mathf.Cos(a)*.2f,s=Mathf.Sin(a)*.2f;ring[i]=plane==0?new Vector3(c,s,0):plane==1?new Vector3(c,0,s):new Vector3(0,c,s);}ShotLine("orb",ring,.14f);}TrailRenderer trail=Missile.AddComponent<TrailRenderer>();trail.sharedMaterial=ShotMaterial;trail.time=.35f;trail.startWidth=Bow?.14f:.35f;trail.endWidth=0;trail.minVertexDistance=.05f;var light=Missile.AddComponent<Light>();light.color=Mat.GetColor("_VMHColor");light.range=3;light.intensity=1.5f;light.shadows=LightShadows.None;}}
   // The missile moves up to Speed·dt toward Aim, which can still move, so the missile homes. A
   // linecast hitting terrain, static_solid or piece resolves a hit without moving, and so does
   // coming within 0.2 m. The fade alpha is 1-(Age-CompletedAt)/0.35, so 0.175 s after completion
   // it is 0.5.
   if(Missile && !Resolved){Vector3 before=Missile.transform.position,end=Aim,now=Vector3.MoveTowards(before,end,Speed*Time.deltaTime);Vector3 fwd=end-before;if(fwd.sqrMagnitude>.001f)Missile.transform.rotation=Quaternion.LookRotation(end-before);if(Physics.Linecast(before,now,LayerMask.GetMask("terrain","static_solid","piece"),QueryTriggerInteraction.Ignore))Resolve(true);else{Missile.transform.position=now;Vector3 delta=now-end;if(delta.sqrMagnitude<.04f)Resolve(true);}}if(Resolved&&Body.PlaybackTime>=Body.ClipLength&&CompletedAt<0)CompletedAt=Age;float alpha=!HoldAfterAttack&&CompletedAt>=0?Mathf.Clamp01(1-(Age-CompletedAt)/.35f):1;Color color=Mat.GetColor("_VMHColor");color.a*=alpha;Block.SetColor("_VMHColor",color);foreach(var r in Body.Renderers)if(r)r.SetPropertyBlock(Block);if(Weapon!=null)foreach(var r in Weapon.Renderers)if(r)r.SetPropertyBlock(Block);
 }
 /// <summary>
 /// Points are in local space under the missile, so the lines move and turn with it.
 /// </summary>
 private void ShotLine(string name,Vector3[] points,float width){GameObject part=new(name);part.transform.SetParent(Missile.transform,false);LineRenderer line=part.AddComponent<LineRenderer>();line.useWorldSpace=false;line.sharedMaterial=ShotMaterial;line.positionCount=points.Length;line.SetPositions(points);line.widthMultiplier=width;line.startColor=line.endColor=Color.white;line.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;}
 internal void CancelHit(){if(!Resolved)Resolve(false);}
 /// <summary>
 /// HitReady now reports whether the attack counts as a hit, and the missile is gone.
 /// </summary>
 private void Resolve(bool hit){Resolved=true;HitReady=hit;if(Missile)UnityEngine.Object.Destroy(Missile);Missile=null;}
 /// <summary>
 /// Destroys the missile and both materials this object created, plus the body and weapon copies.
 /// </summary>
 public void Dispose(){if(Missile)UnityEngine.Object.Destroy(Missile);if(ShotMaterial)UnityEngine.Object.Destroy(ShotMaterial);Weapon?.Dispose();Body?.Dispose();if(Mat)UnityEngine.Object.Destroy(Mat);}
}
[HarmonyPatch(typeof(Projectile),"OnHit")] internal static class DeliriumProjectileContext
{
 /// <summary>
 /// Prefix stores the previous value in __state and Finalizer restores it, so nested OnHit calls
 /// get the outer context back.
 /// </summary>
 [ThreadStatic] internal static Context Current;
 internal sealed class Context{internal ItemDrop.ItemData Weapon,Ammo;internal GameObject Prefab;internal float Speed;}
 /// <summary>
 /// A context is set only for projectiles owned by the local player while Enabled. "(Clone)" is
 /// stripped to find the prefab by name; ProjectileFor is the fallback. Speed comes from the
 /// current velocity magnitude.
 /// </summary>
 private static void Prefix(Projectile __instance,Character ___m_owner,ItemDrop.ItemData ___m_weapon,ItemDrop.ItemData ___m_ammo,Vector3 ___m_vel,out Context __state)
 {__state=Current;Current=null;if(___m_owner!=Player.m_localPlayer||!Player.m_localPlayer||!DeliriumAstral.Enabled(Player.m_localPlayer))return;string name=__instance.name.Replace("(Clone)","").Trim();GameObject exact=ZNetScene.instance?ZNetScene.instance.GetPrefab(name):null;Current=new(){Weapon=___m_weapon,Ammo=___m_ammo,Prefab=exact?exact:DeliriumAstral.ProjectileFor(___m_weapon?.m_shared.m_attack,___m_ammo),Speed=___m_vel.magnitude};}
 /// <summary>
 /// Runs whether or not OnHit throws, and passes any exception on unchanged.
 /// </summary>
 private static Exception Finalizer(Exception __exception,Context __state){Current=__state;return __exception;}
}
internal static class DeliriumAudioEnvironment
{
 /// <summary>
 /// LateTick applies only after a Tick since the last Clear. NextScan limits scene scans to one
 /// every 0.2 unscaled seconds.
 /// </summary>
 private static bool Active;private static float NextScan;
 /// <summary>
 /// Base is the source's own pitch, Applied is the pitch last written here, and Bypass is the
 /// original bypassEffects.
 /// </summary>
 private sealed class SourceState{internal AudioSource Source;internal float Base,Applied;internal bool Bypass;}
 /// <summary>
 /// Low and Echo hold only filters added here; they stay null when the object already had one, so
 /// Clear leaves existing filters alone.
 /// </summary>
 private sealed class Filters{internal GameObject Root;internal AudioLowPassFilter Low;internal AudioEchoFilter Echo;}
 private static readonly List<SourceState> Sources=[];private static readonly List<Filters> Groups=[];
 internal static void Tick(){Active=true;Apply();}
 internal static void LateTick(){if(Active)Apply();}
 private static void Apply()
 {
  // Sources carrying DeliriumSpawnAudio are never tracked, and already tracked sources are
  // skipped.
  if(Time.unscaledTime>=NextScan){NextScan=Time.unscaledTime+.2f;foreach(AudioSource source in UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None)){if(!source||source.GetComponent<DeliriumSpawnAudio>()||Sources.Exists(s=>s.Source==source))continue;
     // There is one group per GameObject because filters affect every source on that object.
     // Cutoff is 1500 Hz, with a 320 ms echo at 0.35 decay.
     Sources.Add(new(){Source=source,Base=source.pitch,Applied=source.pitch,Bypass=source.bypassEffects});if(!Groups.Exists(g=>g.Root==source.gameObject)){Filters g=new(){Root=source.gameObject};if(!source.GetComponent<AudioLowPassFilter>()){g.Low=source.gameObject.AddComponent<AudioLowPassFilter>();g.Low.cutoffFrequency=1500;g.Low.lowpassResonanceQ=1;}if(!source.GetComponent<AudioEchoFilter>()){g.Echo=source.gameObject.AddComponent<AudioEchoFilter>();g.Echo.delay=320;g.Echo.decayRatio=.35f;g.Echo.wetMix=.48f;g.Echo.dryMix=.85f;}Groups.Add(g);}
    }
   Groups.RemoveAll(g=>!g.Root);
  }
  // A pitch other than Applied means something else changed it, so it becomes the new Base. For
  // example, base 1 is applied as 0.62; if the game sets 1.2, the new pitch is 0.744. Effects are
  // unbypassed so the filters are heard.
  for(int i=Sources.Count-1;i>=0;i--){var s=Sources[i];if(!s.Source){Sources.RemoveAt(i);continue;}if(Mathf.Abs(s.Source.pitch-s.Applied)>.0001f)s.Base=s.Source.pitch;s.Applied=s.Base*.62f;s.Source.pitch=s.Applied;s.Source.bypassEffects=false;}
 }
 internal static void Clear()
 {
  Active=false;NextScan=0;
  // Pitch is restored only if it still equals the value written here, so pitch changes made by
  // others survive.
  foreach(var s in Sources)if(s.Source){if(Mathf.Abs(s.Source.pitch-s.Applied)<.0001f)s.Source.pitch=s.Base;s.Source.bypassEffects=s.Bypass;}Sources.Clear();
  // Filters are disabled before Destroy because Destroy takes effect only at the end of the frame.
  foreach(var g in Groups){if(g.Low){g.Low.enabled=false;UnityEngine.Object.Destroy(g.Low);}if(g.Echo){g.Echo.enabled=false;UnityEngine.Object.Destroy(g.Echo);}}Groups.Clear();
 }
}
/// <summary>
/// Camera component that recolours the local player only for the render of the camera it sits on.
/// </summary>
public sealed class DeliriumBodyScope : MonoBehaviour
{private static DeliriumBodyScope Instance;private readonly List<Renderer> Renderers=new();private readonly List<Swap> Swaps=new();private Material Material;private int Count;
 private sealed class Swap{internal Renderer Renderer;internal readonly List<Material> Before=new(),After=new();}
 /// <summary>
 /// Runs only while Enabled. A scope on a different camera is cleared before the component is added
 /// to the new one.
 /// </summary>
 internal static void Attach(Camera camera){if(camera==null||!DeliriumAstral.Enabled(Player.m_localPlayer))return;if(Instance&&Instance.gameObject!=camera.gameObject)Clear();if(!Instance)Instance=camera.gameObject.AddComponent<DeliriumBodyScope>();}
 internal static void Clear(){if(Instance){Instance.Restore();Destroy(Instance);}Instance=null;}
 /// <summary>
 /// The previous swap is undone first. During a dodge, every slot of each enabled mesh renderer
 /// gets one shared material whose colour cycles at Time.time·0.2. Swap entries are reused and
 /// Count marks how many are in use. An error restores the materials, logs, and disables the
 /// component.
 /// </summary>
 private void OnPreCull(){Restore();Player player=Player.m_localPlayer;if(!player||!DeliriumAstral.Enabled(player)||!player.InDodge())return;if(!Material)Material=DeliriumWorldDirector.Material(DeliriumWorldDirector.ColorAt(Time.time*.2f),2,false);if(!Material)return;Material.SetColor("_VMHColor",DeliriumWorldDirector.ColorAt(Time.time*.2f));player.GetComponentsInChildren(false,Renderers);try{foreach(Renderer renderer in Renderers)if(renderer&&renderer.enabled&&(renderer is SkinnedMeshRenderer||renderer is MeshRenderer)){if(Count==Swaps.Count)Swaps.Add(new());Swap swap=Swaps[Count++];swap.Renderer=renderer;renderer.GetSharedMaterials(swap.Before);swap.After.Clear();foreach(Material _ in swap.Before)swap.After.Add(Material);renderer.SetSharedMaterials(swap.After);}}
 catch(Exception ex){Restore();Plugin.Log.LogWarning("Delirio dodge materials restored: "+ex.Message);enabled=false;}}
 /// <summary>
 /// Writes back each Before list and resets Count so the next frame reuses the entries.
 /// </summary>
 private void Restore(){for(int i=0;i<Count;i++)if(Swaps[i].Renderer)Swaps[i].Renderer.SetSharedMaterials(Swaps[i].Before);Count=0;}
 /// <summary>
 /// The swap is undone after each render and on disable; OnDestroy also destroys the material
 /// created here.
 /// </summary>
 private void OnPostRender()=>Restore();private void OnDisable()=>Restore();private void OnDestroy(){Restore();if(Material)Destroy(Material);}
}
