/*
 * Holds the trance rules as pure numeric functions, a pool of rune decals drawn around a centre
 * point, and a networked hold that pins a creature in place. DeliriumRunes is driven by repeated
 * Tick calls. These lazily build shared shader materials, spawn one rune every 1.8 seconds into a
 * fixed set of twelve slots, and fade each rune in and out over its life. DeliriumTargetHold is
 * added to every non-player character by the Awake patch at the end. Peers send it hold requests
 * over an RPC, and the owning instance keeps a time-limited lease per sender. It freezes the
 * rigidbody while any lease is live.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using BepInEx.Bootstrap;
using VikingMushrooms.Model;

namespace VikingMushrooms.Systems {
  public static class DeliriumRules {
    public const float FoodDuration=2100f,EchoCooldown=6.3f,GnomeMinCooldown=120f,
      GnomeMaxCooldown=300f,GnomeChance=.65f,AscensionSeconds=900f,
      AscensionStart=3f/7f,AscensionDeadline=.925f;
    /// <summary>
    /// Buckets a roll in [0,1]: below .75 gives Delirium, and each next .05 band gives the next
    /// type, up to AshBody at .95 and above. For example .77 gives Berserksgangr. A NaN or
    /// out-of-range roll throws.
    /// </summary>
    public static TranceType Choose(double roll) {
      if(double.IsNaN(roll) || roll<0 || roll>1) throw new ArgumentOutOfRangeException("roll");
      if(roll<.75) return TranceType.Delirium;
      if(roll<.80) return TranceType.Berserksgangr;
      if(roll<.85) return TranceType.VisionOfHel;
      if(roll<.90) return TranceType.EitrOverload;
      if(roll<.95) return TranceType.JotunnBlood;
      return TranceType.AshBody;
    }
    /// <summary>
    /// A reveal wave spreads outward at 15 units per second and each point eases in over 0.6
    /// seconds with a smoothstep. For example, at distance 6 and elapsed 0.7: (0.7-0.4)/0.6=0.5,
    /// which smooths to 0.5.
    /// </summary>
    public static float RevealOpacity(float elapsed,float distance) {
      float raw=Math.Max(0,Math.Min(1,(elapsed-Math.Max(0,distance)/15f)/.6f));
      return raw*raw*(3-2*raw);
    }
    /// <summary>
    /// Frame-rate independent easing factor with a time constant of .28 when accelerating and .38
    /// otherwise. For dt=.28 while accelerating it gives 1-e^-1≈.63. A negative dt gives 0.
    /// </summary>
    public static float FlightBlend(float dt,bool accelerating) {
      return 1-(float)Math.Exp(-Math.Max(0,dt)/(accelerating?.28:.38));
    }
    public static bool IsImpactEvent(string name) {
      return name=="Hit" || name=="OnAttackTrigger";
    }
    public static bool IsTrainingWeapon(string name) {
      return name=="AtgeirWood" || name=="AxeWood" || name=="BattleaxeWood" ||
        name=="KnifeWood" || name=="MaceWood" || name=="SledgeWood" || name=="SpearWood" ||
        name=="SwordWood" || name=="THSwordWood";
    }
    /// <summary>
    /// Larger horizontal extent plus 1.3, with a floor of 2. For example (1.5,1) gives 2.8 and
    /// (.5,.4) gives 2.
    /// </summary>
    public static float EchoRadius(float extentX,float extentZ) {
      return Math.Max(2,Math.Max(extentX,extentZ)+1.3f);
    }
    /// <summary>
    /// Fits a circle of radius sqrt((ring+1)²+(height/2)²) into the half field of view, narrowed by
    /// aspect when aspect is below 1, and adds a 12% margin. The angle is clamped to at least .15
    /// rad. For example ring 3, height 2, fov 90 and aspect 1.77 give 4.12/sin45°*1.12≈6.5.
    /// </summary>
    public static float SequenceCameraDistance(float ring,float height,float verticalFov,
      float aspect) {
      double a=Math.Atan(Math.Tan(verticalFov*Math.PI/360)*Math.Min(1,aspect));
      return (float)(Math.Sqrt((ring+1)*(ring+1)+height*height*.25)/Math.Sin(Math.Max(.15,a))*1.12);
    }
    /// <summary>
    /// Only counts 1 and 2 are valid; any other count throws.
    /// </summary>
    public static float EchoFraction(int count) {
      switch(count) {
        case 2: return .30f;
        case 1: return .60f;
        default: throw new ArgumentOutOfRangeException("count");
      }
    }
  }

  internal static class DeliriumRunes {
    private sealed class Slot {
      internal GameObject Root; internal Renderer Renderer;
      internal Vector3 Position; internal Quaternion Rotation;
      internal float Born,Life; internal int Art; internal bool Floating;
    }

    /// <summary>
    /// Fixed pool of twelve rune slots; when all twelve are active, a spawn tick adds nothing.
    /// </summary>
    private static readonly Slot[] Slots=new Slot[12];
    private static readonly Material[] Materials=new Material[4];
    private static readonly Color[] Colors=new[] {
      new Color(4.8f,0.5f,6f,0.95f),new Color(0.3f,3.6f,6f,0.95f),
      new Color(1.2f,6f,0.7f,0.95f),new Color(6f,0.45f,0.25f,0.95f)};
    private static readonly MaterialPropertyBlock Block=new MaterialPropertyBlock();
    private static GameObject Root; private static Mesh Quad;
    private static float Next; private static int ArtIndex;

    /// <summary>
    /// Builds the root, quad and four materials once. It checks the shader and all four textures
    /// before creating anything, so a missing asset leaves no partial state and Tick simply retries
    /// later.
    /// </summary>
    private static bool Ensure() {
      if(Root) return true;
      // A root destroyed from outside (a scene unload) leaves stale slots, quad and materials.
      if(!ReferenceEquals(Root,null)) Clear();
      Shader shader=FxBundle.Load<Shader>("Assets/EitrArcane.shader");
      if(!shader) return false;
      for(int i=0;i<4;i++) if(!FxAssets.Texture("VM_Delirio_Rune_"+i)) return false;
      Root=new GameObject("VM.Delirio.Runes");
      Quad=new Mesh {
        name="VM.Delirio.RuneQuad",
        vertices=new[] {
          new Vector3(-.5f,-.5f,0),new Vector3(.5f,-.5f,0),
          new Vector3(.5f,.5f,0),new Vector3(-.5f,.5f,0) },
        uv=new[] { Vector2.zero,Vector2.right,Vector2.one,Vector2.up },
        triangles=new[] { 0,2,1,0,3,2 }
      };
      Quad.RecalculateNormals(); Quad.RecalculateBounds();
      for(int i=0;i<4;i++) {
        Materials[i]=new Material(shader);
        Materials[i].SetFloat("_EitrMode",0);
        Materials[i].SetTexture("_EitrTex",FxAssets.Texture("VM_Delirio_Rune_"+i));
      }
      return true;
    }

    internal static void Tick(Vector3 center,float intensity) {
      // Turning the effect off, or passing zero intensity, destroys everything, so the next active
      // Tick rebuilds from scratch.
      if(!ModConfig.B("Visual.EnablePhantomSilhouettes") || intensity<=0) {
        Clear(); return;
      }
      if(!Ensure() || !Camera.main) return;
      // Next advances even when no slot is free, so spawn attempts stay 1.8 seconds apart.
      if(Time.time>=Next) {
        Next=Time.time+1.8f;
        for(int i=0;i<Slots.Length;i++)
          if(Slots[i]==null || !Slots[i].Root.activeSelf) {
            Spawn(i,center); break;
          }
      }
      foreach(Slot slot in Slots) {
        if(slot==null || !slot.Root.activeSelf) continue;
        float elapsed=Time.time-slot.Born;
        if(elapsed>=slot.Life) { slot.Root.SetActive(false); continue; }
        if(slot.Floating) {
          // Offsetting the phase by birth time keeps floating runes from bobbing in step with each
          // other.
          float p=elapsed+slot.Born*.37f;
          slot.Root.transform.position=slot.Position+Vector3.up*(Mathf.Sin(p*.8f)*.32f)+
            slot.Rotation*Vector3.right*(Mathf.Sin(p*.47f)*.16f);
          slot.Root.transform.rotation=slot.Rotation*Quaternion.Euler(
            Mathf.Sin(p*.6f)*7,Mathf.Sin(p*.43f)*9,Mathf.Sin(p*.35f)*6);
        }
        // Fades in over the first 3.2 seconds and out over the last 3.5 seconds. This is
        // multiplied by a distance fade with 45 as its range parameter. For example, Life 20 and
        // elapsed 1.6 give min(.5,5.26)=.5.
        float reveal=Mathf.SmoothStep(0,1,Mathf.Clamp01(Mathf.Min(elapsed/3.2f,(slot.Life-elapsed)/3.5f)))
          *TranceMath.EitrDistanceFade(Vector3.Distance(center,slot.Position),45);
        Color color=Colors[slot.Art];
        // At full intensity the colour keeps its alpha, and at very low intensity it drops to 65%.
        color.a*=reveal*Mathf.Lerp(.65f,1f,Mathf.Clamp01(intensity));
        Block.Clear(); Block.SetColor("_EitrColor",color);
        Block.SetFloat("_EitrReveal",Mathf.Clamp01(elapsed/3.2f));
        Block.SetFloat("_EitrFloating",slot.Floating?1:0);
        slot.Renderer.SetPropertyBlock(Block);
      }
    }

    /// <summary>
    /// Casts up to 22 units from one unit above the centre, along camera forward jittered by a
    /// random vector. Hits on anything belonging to a Character are rejected. A surface hit gives a
    /// decal lifted .04 along the normal. Otherwise the rune floats 5 to 13 units out, facing the
    /// camera.
    /// </summary>
    private static void Spawn(int index,Vector3 center) {
      Vector3 direction=(Camera.main.transform.forward+UnityEngine.Random.insideUnitSphere*.8f).normalized;
      Vector3 position,normal;
      bool floating;
      if(Physics.Raycast(center+Vector3.up,direction,out RaycastHit hit,22,
        LayerMask.GetMask("terrain","static_solid","piece","Default")) &&
        !hit.collider.GetComponentInParent<Character>()) {
        position=hit.point+hit.normal*.04f; normal=hit.normal; floating=false;
      } else {
        position=center+Vector3.up+direction*UnityEngine.Random.Range(5,13);
        normal=Camera.main.transform.position-position; floating=true;
      }
      Slot slot=Slots[index];
      if(slot==null) {
        slot=new Slot {
          Root=new GameObject("VM.Delirio.Rune",
            typeof(MeshFilter),typeof(MeshRenderer))
        };
        Slots[index]=slot;
        slot.Root.transform.SetParent(Root.transform,false);
        slot.Root.GetComponent<MeshFilter>().sharedMesh=Quad;
        slot.Renderer=slot.Root.GetComponent<MeshRenderer>();
      }
      // Art cycles 0,1,2,3 in turn, so consecutive runes use different textures and colours.
      slot.Art=(ArtIndex++)%4; slot.Position=position;
      // Surface runes get any roll around their normal, and floating ones stay within 15 degrees
      // of upright.
      slot.Rotation=Quaternion.LookRotation(normal)*Quaternion.AngleAxis(
        floating?UnityEngine.Random.Range(-15f,15f):UnityEngine.Random.Range(0,360),
        Vector3.forward);
      slot.Floating=floating; slot.Born=Time.time;
      slot.Life=UnityEngine.Random.Range(18f,34f);
      slot.Root.transform.SetPositionAndRotation(position,slot.Rotation);
      float height=UnityEngine.Random.Range(.9f,1.9f);
      Texture texture=Materials[slot.Art].GetTexture("_EitrTex");
      // Width follows the texture's aspect. For example, a 256×512 texture at height 1.2 gives
      // width .6.
      slot.Root.transform.localScale=new Vector3(
        height*texture.width/texture.height,height,1);
      HelNativeVisual.Setup(slot.Renderer,Materials[slot.Art],1);
      // Starts fully transparent so nothing shows before the next Tick sets the real colour.
      Block.Clear(); Block.SetColor("_EitrColor",Color.clear);
      slot.Renderer.SetPropertyBlock(Block);
      slot.Root.SetActive(true);
    }

    /// <summary>
    /// Destroying Root also removes every slot object under it. Nulling the slots lets Spawn create
    /// fresh ones after Ensure rebuilds.
    /// </summary>
    internal static void Clear() {
      if(Root) UnityEngine.Object.Destroy(Root);
      Root=null;
      if(Quad) UnityEngine.Object.Destroy(Quad);
      Quad=null;
      for(int i=0;i<4;i++) {
        if(Materials[i]) UnityEngine.Object.Destroy(Materials[i]);
        Materials[i]=null;
      }
      Array.Clear(Slots,0,Slots.Length); Next=0; ArtIndex=0;
    }
  }

  internal sealed class DeliriumTargetHold : MonoBehaviour {
    private const string Rpc="VM_AstralHold";
    /// <summary>
    /// Expiry time per sender's peer id. Each holding peer keeps its own lease, and repeated
    /// requests only extend it.
    /// </summary>
    private readonly Dictionary<long,float> leases=new Dictionary<long,float>();
    private readonly List<long> expired=new List<long>();
    private Character target; private ZNetView view; private Rigidbody body;
    private bool held; private RigidbodyConstraints constraints; private Vector3 position;
    void Awake() {
      target=GetComponent<Character>(); view=GetComponent<ZNetView>();
      body=GetComponent<Rigidbody>();
      if(view && view.IsValid())
        view.Register<bool>(Rpc,(long sender,bool active) => Receive(sender,active));
    }
    internal static void Request(Character target,bool active) {
      if(!target || target is Player) return;
      ZNetView view=target.GetComponent<ZNetView>();
      if(view && view.IsValid()) view.InvokeRPC(Rpc,active);
    }
    /// <summary>
    /// Only the instance that owns the target acts on requests. A release drops just that sender's
    /// lease. A hold is granted only if the sender owns a living player who is within 100 units of
    /// the target and counts as its enemy. The lease then lasts 2 seconds unless it is renewed.
    /// </summary>
    private void Receive(long sender,bool active) {
      if(!isActiveAndEnabled || !view || !view.IsValid() || !view.IsOwner() ||
        !target || target is Player) return;
      if(!active) {
        leases.Remove(sender);
        if(leases.Count==0) Release();
        return;
      }
      if(target.IsDead()) return;
      foreach(Player player in Player.GetAllPlayers()) {
        ZNetView playerView=player ? player.GetComponent<ZNetView>() : null;
        if(!playerView || !playerView.IsValid() || playerView.GetZDO().GetOwner()!=sender || player.IsDead()) continue;
        if((player.transform.position-target.transform.position).sqrMagnitude>100*100) continue;
        if(!BaseAI.IsEnemy(player,target)) continue;
        leases[sender]=Time.time+2f;
        Apply(); return;
      }
    }
    /// <summary>
    /// Each physics step drops leases that are past their time and either re-pins the body or lets
    /// it go. Losing ownership or the target dying ends all holds at once.
    /// </summary>
    private void FixedUpdate() {
      if(!held && leases.Count==0) return;
      if(!view || !view.IsValid() || !view.IsOwner() || !target || target.IsDead()) {
        leases.Clear(); Release(); return;
      }
      expired.Clear();
      foreach(KeyValuePair<long,float> lease in leases)
        if(lease.Value<=Time.time) expired.Add(lease.Key);
      foreach(long sender in expired) leases.Remove(sender);
      if(leases.Count==0) Release(); else Apply();
    }
    private void Apply() {
      if(!body) return;
      // Constraints and position are captured only when a hold begins, so repeated Apply calls pin
      // to the same spot and Release restores the original constraints.
      if(!held) { constraints=body.constraints; position=body.position; held=true; }
      body.constraints=constraints | RigidbodyConstraints.FreezePositionX |
        RigidbodyConstraints.FreezePositionY | RigidbodyConstraints.FreezePositionZ;
      body.position=position; body.linearVelocity=Vector3.zero;
      target.SetMoveDir(Vector3.zero);
    }
    private void Release() {
      if(held && body) { body.constraints=constraints; body.linearVelocity=Vector3.zero; }
      held=false;
    }
    void OnDisable() { leases.Clear(); Release(); }
    void OnDestroy() { Release(); if(view) view.Unregister(Rpc); }
  }

  /// <summary>
  /// Gives every non-player character a hold component once. The GetComponent check prevents
  /// duplicates.
  /// </summary>
  [HarmonyPatch(typeof(Character),"Awake")]
  internal static class DeliriumTargetHoldSetup {
    private static void Postfix(Character __instance) {
      if(!(__instance is Player) && !__instance.GetComponent<DeliriumTargetHold>())
        __instance.gameObject.AddComponent<DeliriumTargetHold>();
    }
  }
}
