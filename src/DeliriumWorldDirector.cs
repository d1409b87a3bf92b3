/*
 * Shows the local trance visuals. Tick runs each frame with the player and an intensity. It lazily
 * builds a root object through Ensure, keeps up to 26 phantom mushrooms cycling through six
 * clusters, sometimes sends walking dwarf figures, moves colored fog, and records afterimages of
 * moving renderers into a ring of 18 pose echoes. LateTick runs afterwards and refills a camera
 * command buffer that redraws nearby enemies with aura materials, plus a fading reveal pass while
 * crouched. Scan, run every half second or on a crouch change, decides which renderers leave
 * echoes and which enemies get auras. Clear destroys every material and visual created here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
namespace VikingMushrooms.Systems;
// Local-only fiction: nothing here writes ZDO state, items, or combat data.
internal static class DeliriumWorldDirector
{
  /// <summary>
  /// The flags choose how Tick drives an apparition: Crow moves along Velocity, Gnome hands control
  /// to its Encounter, Echo only animates, and no flag means a mushroom whose Index picks its
  /// species and cluster. Mat is destroyed together with the apparition.
  /// </summary>
  private sealed class Apparition { internal HelNativeVisual Visual; internal Material Mat; internal Vector3 Origin, Velocity; internal float Start, End, Scale; internal bool Echo, Gnome, Crow; internal int Index; internal DeliriumGnome Encounter; internal List<HelNativeVisual> Gear; }
  /// <summary>
  /// Mat is drawn for the enemy every frame and Reveal only while crouched. Seen records whether
  /// the last Scan still found the character, so auras that were not found can be pruned.
  /// </summary>
  private sealed class Aura { internal Character Character; internal Renderer[] Parts; internal Material Mat, Reveal; internal Color Color; internal bool Seen; }
  private static readonly List<Apparition> Things = new();
  private static readonly List<Aura> Auras = new();
  private static readonly List<HelPoseEcho> Residuals = new();
  private static readonly List<Material> ResidualMaterials = new();
  /// <summary>
  /// These hold the bounds center and rotation from the last echo sample of each renderer, for
  /// comparison 0.1 s later. Scan drops entries whose renderer is no longer in Moving.
  /// </summary>
  private static readonly Dictionary<Renderer, Vector3> Previous = new();
  private static readonly Dictionary<Renderer, Quaternion> PreviousRotation = new();
  private static readonly List<Renderer> Moving = new();
  /// <summary>
  /// This is a fixed buffer for OverlapSphereNonAlloc, so at most 64 colliders are examined per
  /// scan.
  /// </summary>
  private static readonly Collider[] Nearby = new Collider[64];
  private static readonly List<Renderer> ObjectParts = new();
  /// <summary>
  /// Six clusters of three mushrooms share one center and one lifetime. A ClusterEnds entry already
  /// in the past, including zero, makes the next placed sibling choose a fresh center.
  /// </summary>
  private static readonly Vector3[] ClusterCenters = new Vector3[6];
  private static readonly float[] ClusterStarts = new float[6], ClusterEnds = new float[6];
  /// <summary>
  /// The order matters: for the first 18 mushrooms, Mushroom picks the entry at sequence / 3, so
  /// each cluster is a single species.
  /// </summary>
  private static readonly string[] Species = ["Mushroom", "MushroomYellow", "MushroomMagecap", "MushroomJotunPuffs", "MushroomSmokePuff", "MushroomBzerker"];
  private static readonly List<HelNativeVisual> Orbiters = new();
  /// <summary>
  /// One shared block carries the apparition fade colors and is then cleared for the echo updates
  /// at the end of Tick.
  /// </summary>
  private static readonly MaterialPropertyBlock Block = new();
  private static readonly string[] GnomeSuits = ["DvergerSuitSupport", "DvergerSuitIce", "DvergerSuitFire", "DvergerSuitArbalest_Ashlands"];
  private static bool Crouched;
  private static float CrouchStarted;
  private static GameObject Root;
  private static ParticleSystem Fog;
  private static ParticleSystem BodyFog;
  private static Camera Camera;
  private static CommandBuffer Buffer;
  /// <summary>
  /// The Next fields are Time.time deadlines, and zero means due at once. Seed shifts every hue, so
  /// each setup gets its own palette.
  /// </summary>
  private static float NextGnome, NextScan, NextEcho, Seed;
  private static int MushroomIndex, ResidualIndex;
  /// <summary>
  /// This uses Unity's object-to-bool conversion, so it is false once Root has been destroyed.
  /// </summary>
  internal static bool Active => Root;
  /// <summary>
  /// Repeat wraps any hue into 0 to 1, so 1.25 acts as 0.25. Each channel is doubled, so a full
  /// channel reaches 2, and alpha is fixed at 0.65.
  /// </summary>
  internal static Color ColorAt(float hue)
  { Color color = Color.HSVToRGB(Mathf.Repeat(hue, 1), 0.72f, 1f); return new(color.r * 2f, color.g * 2f, color.b * 2f, .65f); }
  /// <summary>
  /// Returns null when the bundled shader fails to load or is unsupported, so callers must check
  /// the result. The materials are HideAndDontSave and must be destroyed explicitly.
  /// </summary>
  internal static Material Material(Color color, int mode = 4, bool through = false)
  {
    Shader shader = FxBundle.Load<Shader>("Assets/DeliriumSpectral.shader");
    if (!shader || !shader.isSupported) return null;
    Material material = new(shader) { hideFlags = HideFlags.HideAndDontSave };
    material.SetFloat("_VMHMode", mode);
    material.SetFloat("_VMHDepth", through ? 8 : 4);
    material.SetColor("_VMHColor", color);
    return material;
  }
  /// <summary>
  /// Each apparition releases its encounter, gear, visual and material before the lists are
  /// emptied. Timers are reset to zero, and clearing ClusterEnds makes every cluster re-center on
  /// the next setup.
  /// </summary>
  internal static void Clear()
  {
    DeliriumRunes.Clear();
    foreach (HelNativeVisual orbiter in Orbiters) orbiter.Dispose();
    Orbiters.Clear(); BodyFog = null;
    foreach (Apparition thing in Things) { thing.Encounter?.Dispose(); if (thing.Gear != null) foreach (HelNativeVisual gear in thing.Gear) gear.Dispose(); thing.Visual?.Dispose(); if (thing.Mat) UnityEngine.Object.Destroy(thing.Mat); }
    Things.Clear();
    foreach (Aura aura in Auras) { if (aura.Mat) UnityEngine.Object.Destroy(aura.Mat); if (aura.Reveal) UnityEngine.Object.Destroy(aura.Reveal); }
    Auras.Clear(); Crouched = false; CrouchStarted = 0;
    foreach (HelPoseEcho echo in Residuals) echo.Dispose();
    Residuals.Clear();
    foreach (Material material in ResidualMaterials) if (material) UnityEngine.Object.Destroy(material);
    ResidualMaterials.Clear();
    // The buffer is detached from the camera before it is released.
    if (Camera && Buffer != null) Camera.RemoveCommandBuffer(CameraEvent.BeforeImageEffects, Buffer);
    Buffer?.Release(); Buffer = null; Camera = null;
    if (Root) UnityEngine.Object.Destroy(Root);
    Root = null; Fog = null; Moving.Clear(); Previous.Clear(); PreviousRotation.Clear();
    NextGnome = NextEcho = NextScan = 0; MushroomIndex = ResidualIndex = 0;
    Array.Clear(ClusterEnds, 0, ClusterEnds.Length);
  }
  /// <summary>
  /// A throwaway material tests the shader first. If the shader is unusable, this returns false,
  /// Root stays null and Tick does nothing. The first dwarf attempt is scheduled 120 to 300 s
  /// ahead. The fog falls back to loaded assets that belong to no scene.
  /// </summary>
  private static bool Ensure()
  {
    if (Root) return true;
    Material probe = Material(ColorAt(0));
    if (!probe) return false;
    UnityEngine.Object.Destroy(probe);
    Root = new("VM.Delirio.LocalVisuals"); Seed = UnityEngine.Random.value; NextGnome = Time.time + UnityEngine.Random.Range(DeliriumRules.GnomeMinCooldown, DeliriumRules.GnomeMaxCooldown);
    GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("vfx_ground_fog") : null;
    if (!prefab) prefab = Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(item => !item.scene.IsValid() && item.name == "vfx_ground_fog");
    if (prefab)
    {
      ParticleSystem source = prefab.GetComponentInChildren<ParticleSystem>(true);
      if (source) Fog = HelNativeVisual.CopyParticles(source, Root.transform, true);
    }
    // The 18 echo slots form a ring indexed by ResidualIndex modulo the count. A burst of captures
    // overwrites the oldest slots.
    for (int i = 0; i < 18; i++)
    {
      // Adding .618034 per step spreads the hues: i = 2 gives Seed + 1.236, which wraps to Seed +
      // 0.236.
      Material material = Material(ColorAt(Seed + i * .618034f), 2);
      ResidualMaterials.Add(material);
      Residuals.Add(new(Root.transform, material));
    }
    return true;
  }
  /// <summary>
  /// The ray starts 50 m above the point and runs 160 m, so it finds surfaces from 50 m above to
  /// 110 m below. On a miss it returns false and result keeps the input.
  /// </summary>
  private static bool Ground(Vector3 position, out Vector3 result)
  {
    if (Physics.Raycast(position + Vector3.up * 50f, Vector3.down, out RaycastHit hit, 160f, LayerMask.GetMask("terrain", "Default", "static_solid"), QueryTriggerInteraction.Ignore)) { result = hit.point; return true; }
    result = position; return false;
  }
  /// <summary>
  /// Picks a spot 9 to 19 m ahead of the camera's horizontal facing, up to 8 m to either side, then
  /// snaps it to the ground. It lifts the visual so its lowest bound rests on the ground.
  /// </summary>
  private static void Place(Apparition a, Vector3 center, int index)
  {
    // Index 7 falls in cluster 2. Indices from 18 upward are placed alone with their own spot and
    // lifetime.
    bool mushroom = index < 18; int cluster = mushroom ? index / 3 : index;
    float yaw = UnityEngine.Random.Range(0f, 360f);
    Vector3 forward = Camera.main ? Vector3.ProjectOnPlane(Camera.main.transform.forward, Vector3.up).normalized : Vector3.forward, lateral = Vector3.Cross(Vector3.up, forward);
    Vector3 spawn = center + forward * UnityEngine.Random.Range(9f, 19f) + lateral * UnityEngine.Random.Range(-8f, 8f);
    a.Start = Time.time; a.End = Time.time + UnityEngine.Random.Range(35f, 60f);
    if (mushroom)
    {
      // The first sibling placed after the cluster expires sets a new center and lifetime. Later
      // siblings join that center and copy its Start and End, so the three fade together.
      if (Time.time >= ClusterEnds[cluster]) { ClusterCenters[cluster] = spawn; ClusterStarts[cluster] = a.Start; ClusterEnds[cluster] = a.End; }
      Vector2 jitter = UnityEngine.Random.insideUnitCircle * UnityEngine.Random.Range(.5f, 2.6f);
      spawn = ClusterCenters[cluster] + new Vector3(jitter.x, 0, jitter.y); a.Start = ClusterStarts[cluster]; a.End = ClusterEnds[cluster];
    }
    if (!Ground(spawn, out Vector3 ground)) ground = spawn;
    a.Origin = ground;
    a.Visual.Root.transform.SetPositionAndRotation(ground, Quaternion.Euler(0f, yaw, 0f));
    a.Visual.Root.transform.localScale = Vector3.one * a.Scale;
    // The bounds are measured after scaling and positioning. If the mesh bottom sits 0.3 m below
    // the ground, the origin rises 0.3 m.
    Bounds bounds = a.Visual.Renderers[0].bounds;
    foreach (Renderer renderer in a.Visual.Renderers) bounds.Encapsulate(renderer.bounds);
    a.Origin += Vector3.up * (ground.y - bounds.min.y); a.Visual.Root.transform.position = a.Origin;
  }
  /// <summary>
  /// Each call adds at most one mushroom. Three species use pickable scene prefabs with a "visual"
  /// child; the others use item prefabs. If anything fails, MushroomIndex is not advanced, so the
  /// same sequence is tried again on the next tick.
  /// </summary>
  private static void Mushroom(Vector3 center)
  {
    int sequence = MushroomIndex;
    // Sequence 10 gives species 3, MushroomJotunPuffs. Sequence 20 gives 20 % 6 = 2,
    // MushroomMagecap.
    int species = sequence < 18 ? sequence / 3 : sequence % Species.Length;
    string name = Species[species % Species.Length];
    string prefabName = name == "MushroomMagecap" ? "Pickable_Mushroom_Magecap" : name == "MushroomJotunPuffs" ? "Pickable_Mushroom_JotunPuffs" : name == "MushroomSmokePuff" ? "Pickable_SmokePuff" : null;
    GameObject prefab = prefabName != null ? (ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefabName) : null) : (ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null);
    if (!prefab) return;
    Material material = Material(ColorAt(Seed + sequence * .618034f));
    HelNativeVisual visual = HelNativeVisual.Create(prefab, prefabName != null ? "visual" : prefab.transform.Find("attach") ? "attach" : null, null, material, original => NativeMaterial(material, original));
    if (visual == null || visual.Renderers.Count == 0) { visual?.Dispose(); UnityEngine.Object.Destroy(material); return; }
    Bounds bounds = visual.Renderers[0].bounds;
    foreach (Renderer renderer in visual.Renderers) bounds.Encapsulate(renderer.bounds);
    // size is the target height. From sequence 18 on, every third mushroom is a 3.5 to 5 giant.
    // Otherwise 30% are small, 50% are medium and 20% are large.
    float size, roll = UnityEngine.Random.value;
    if (sequence >= 18 && sequence % 3 == 0) size = UnityEngine.Random.Range(3.5f, 5f);
    else if (roll < .30f) size = UnityEngine.Random.Range(.4f, .85f);
    else if (roll < .80f) size = UnityEngine.Random.Range(.9f, 1.8f);
    else size = UnityEngine.Random.Range(2.8f, 5f);
    MushroomIndex++;
    // Scale is the target height divided by the measured height, and Max guards against
    // zero-height bounds. A 1.2 target on a 0.3 mesh gives a scale of 4.
    Apparition a = new() { Visual = visual, Mat = material, Scale = size / Mathf.Max(.01f, bounds.size.y), Index = sequence };
    visual.Root.transform.SetParent(Root.transform, false); Things.Add(a);
    Place(a, center, sequence);
  }
  /// <summary>
  /// Returns the first clip whose name matches exactly, ignoring case, and then the first whose
  /// name starts with requested. In locomotion mode it returns the first clip containing "run".
  /// Returns null without an animator, controller or match.
  /// </summary>
  private static string Clip(GameObject source, string requested, bool locomotion = false)
  {
    Animator animator = source.GetComponentInChildren<Animator>(true);
    if (!animator || !animator.runtimeAnimatorController) return null;
    foreach (AnimationClip clip in animator.runtimeAnimatorController.animationClips)
      if (clip && (locomotion ? clip.name.IndexOf("run", StringComparison.OrdinalIgnoreCase) >= 0 : clip.name.Equals(requested, StringComparison.OrdinalIgnoreCase))) return clip.name;
    if (!locomotion && !string.IsNullOrEmpty(requested))
      foreach (AnimationClip clip in animator.runtimeAnimatorController.animationClips)
        if (clip && clip.name.StartsWith(requested, StringComparison.OrdinalIgnoreCase)) return clip.name;
    return null;
  }
  /// <summary>
  /// Each call clones the template and copies the original's main texture into _VMHTexture, so the
  /// phantom keeps the source's texture pattern.
  /// </summary>
  private static Material NativeMaterial(Material template, Material original)
  {
    Material material = new(template);
    if (original && original.HasProperty("_MainTex")) material.SetTexture("_VMHTexture", original.GetTexture("_MainTex"));
    return material;
  }

  /// <summary>
  /// If Root does not exist, null is passed as the parent.
  /// </summary>
  internal static void Smoke(Vector3 point, Color color)
    => DeliriumGnome.Burst(point, color, Root ? Root.transform : null);
  /// <summary>
  /// Forcing skips the 65% roll, but an existing dwarf still blocks a new spawn.
  /// </summary>
  internal static void PreviewGnomes() { if (Ensure()) Gnomes(DeliriumAstral.Position, true); }

  /// <summary>
  /// The next attempt is rescheduled first, so skipped or failed attempts also wait 120 to 300 s.
  /// </summary>
  private static void Gnomes(Vector3 center, bool force = false)
  {
    NextGnome = Time.time + UnityEngine.Random.Range(DeliriumRules.GnomeMinCooldown, DeliriumRules.GnomeMaxCooldown);
    if (!force && UnityEngine.Random.value >= DeliriumRules.GnomeChance) return;
    if (Things.Any(t => t.Gnome)) return;
    GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("DvergerMage") : null;
    if (!prefab) return;
    string run = Clip(prefab, "Armature|Run Staff") ?? Clip(prefab, "Run Staff");
    if (run == null) { Plugin.Log.LogWarning("Delirio: Dverger locomotion clip unavailable; apparition skipped."); return; }
    // The integer Range excludes its upper bound, so one or two figures appear. The second is
    // tinted half a hue away.
    int count = UnityEngine.Random.Range(1, 3); float hue = UnityEngine.Random.value;
    for (int index = 0; index < count; index++)
    {
      Material mat = Material(ColorAt(hue + index * .5f));
      HelNativeVisual visual = HelNativeVisual.Create(prefab, null, run, mat, original => NativeMaterial(mat, original));
      if (visual == null) { UnityEngine.Object.Destroy(mat); continue; }
      // The integer Ranges give whole degrees from 0 to 359 and distances from 10 to 19 m. On a
      // ground miss, the spawn point stays unchanged.
      Vector3 spawn = center + Quaternion.Euler(0, UnityEngine.Random.Range(0, 360), 0) * Vector3.forward * UnityEngine.Random.Range(10, 20);
      Ground(spawn, out spawn);
      // Crossing the inward direction with up gives a tangent, so figures walk around the center
      // at 1.4 m/s.
      Vector3 velocity = Vector3.Cross((center - spawn).normalized, Vector3.up) * 1.4f;
      visual.Root.transform.SetParent(Root.transform, false);
      visual.Root.transform.SetPositionAndRotation(spawn, Quaternion.LookRotation(velocity));
      visual.Root.transform.localScale = Vector3.one * .5f;
      VisEquipment nativeEquipment = prefab.GetComponent<VisEquipment>();
      // This finds the renderer named like the prefab's VisEquipment body model. Gear can only be
      // bound to that body's skeleton.
      SkinnedMeshRenderer body = visual.Renderers.OfType<SkinnedMeshRenderer>().FirstOrDefault(r => nativeEquipment && nativeEquipment.m_bodyModel && r.name == nativeEquipment.m_bodyModel.name);
      int suit = UnityEngine.Random.Range(0, GnomeSuits.Length); List<HelNativeVisual> equipment = new();
      // Both a random suit and one of two beards must attach. Otherwise everything made for this
      // figure is disposed and the figure is skipped.
      if (!body || !GnomeGear(GnomeSuits[suit], body, mat, equipment) || !GnomeGear(UnityEngine.Random.value < .5f ? "DvergerHairMale" : "DvergerHairMale_Redbeard", body, mat, equipment))
      { foreach (HelNativeVisual item in equipment) item.Dispose(); visual.Dispose(); UnityEngine.Object.Destroy(mat); Plugin.Log.LogWarning("Delirio dvergr skipped: native suit or beard unavailable."); continue; }
      // Appending the gear renderers lets Tick's fade cover them too.
      foreach (HelNativeVisual item in equipment) visual.Renderers.AddRange(item.Renderers);
      DeliriumGnome encounter = new(visual, Root.transform, mat, Clip(prefab, "Idle"));
      // A figure lasts 35 s unless its encounter finishes earlier.
      Things.Add(new() { Visual = visual, Mat = mat, Gear = equipment, Encounter = encounter, Origin = spawn, Velocity = velocity, Start = Time.time, End = Time.time + 35f, Scale = .5f, Gnome = true });
    }
  }
  /// <summary>
  /// Tries the scene prefab first, then the item prefab. The gear is bound to the body's root bone
  /// and bones so it deforms with the figure. A visual is added to owned only on success, so the
  /// caller can dispose a partial set.
  /// </summary>
  private static bool GnomeGear(string name, SkinnedMeshRenderer body, Material mat, List<HelNativeVisual> owned)
  {
    GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
    if (!prefab && ObjectDB.instance) prefab = ObjectDB.instance.GetItemPrefab(name);
    if (!prefab) return false;
    HelNativeVisual visual = HelNativeVisual.Create(prefab, "attach_skin", null, mat, original => NativeMaterial(mat, original));
    if (visual == null || visual.Renderers.Count == 0) { visual?.Dispose(); return false; }
    owned.Add(visual); visual.Root.transform.SetParent(body.transform.parent, false);
    foreach (SkinnedMeshRenderer renderer in visual.Renderers.OfType<SkinnedMeshRenderer>()) { renderer.rootBone = body.rootBone; renderer.bones = body.bones; }
    return true;
  }
  /// <summary>
  /// Rebuilds Moving in three passes: the player's own renderers first, then skinned renderers of
  /// characters, capped at 24 entries, then physics objects, capped at 32. Only characters within
  /// 30 m (900 = 30²) are considered. Enemies among them get or keep an Aura.
  /// </summary>
  private static void Scan(Player player)
  {
    NextScan = Time.time + .5f; Moving.Clear();
    GameObject self = player.GetVisual();
    if (self)
      foreach (Renderer renderer in self.GetComponentsInChildren<Renderer>())
        if (renderer && renderer.enabled && (renderer is SkinnedMeshRenderer || (renderer is MeshRenderer && renderer.GetComponent<MeshFilter>())) && Moving.Count < 24)
          Moving.Add(renderer);
    // Auras not marked again below are destroyed, for example for enemies that died or moved past
    // 30 m.
    foreach (Aura aura in Auras) aura.Seen = false;
    foreach (Character character in Character.GetAllCharacters())
    {
      if (!character || character.IsDead() || (character.transform.position - player.transform.position).sqrMagnitude > 900f) continue;
      Renderer[] parts = character.GetComponentsInChildren<Renderer>();
      // Skinned renderers join Moving for the player and for characters within 15 m (225 = 15²) of
      // the astral position.
      if (character == player || (character.transform.position - DeliriumAstral.Position).sqrMagnitude < 225f)
        foreach (Renderer renderer in parts)
          if (renderer is SkinnedMeshRenderer && !Moving.Contains(renderer) && Moving.Count < 24) Moving.Add(renderer);
      if (!BaseAI.IsEnemy(player, character)) continue;
      Aura aura = Auras.Find(a => a.Character == character);
      if (aura == null)
      {
        // The hue stays stable for each character. Repeat maps negative IDs into range: -5 becomes
        // 992.
        Color color = ColorAt(Seed + Mathf.Repeat(character.GetInstanceID(), 997) * .618034f);
        aura = new() { Character = character, Color = color, Mat = Material(color, 0), Reveal = Material(color, 0, true) };
        aura.Reveal.SetFloat("_VMHDepth", 5f); Auras.Add(aura);
      }
      // Parts are refreshed on every scan, so renderers added to the character since the last scan
      // are drawn.
      aura.Parts = parts; aura.Seen = true;
    }
    for (int i = Auras.Count - 1; i >= 0; i--)
      if (!Auras[i].Seen) { if (Auras[i].Mat) UnityEngine.Object.Destroy(Auras[i].Mat); if (Auras[i].Reveal) UnityEngine.Object.Destroy(Auras[i].Reveal); Auras.RemoveAt(i); }
    // This searches within 12 m of the astral position and skips characters. Since Moving holds at
    // most 24 entries by this point, rigid bodies get at least 8 slots.
    int found = Physics.OverlapSphereNonAlloc(DeliriumAstral.Position, 12f, Nearby, Physics.AllLayers, QueryTriggerInteraction.Ignore);
    for (int i = 0; i < found && Moving.Count < 32; i++)
    {
      Rigidbody body = Nearby[i] ? Nearby[i].attachedRigidbody : null;
      if (!body || body.GetComponent<Character>()) continue;
      body.GetComponentsInChildren(false, ObjectParts);
      foreach (Renderer renderer in ObjectParts)
        if ((renderer is MeshRenderer || renderer is SkinnedMeshRenderer) && !Moving.Contains(renderer) && Moving.Count < 32) Moving.Add(renderer);
    }
    // Clearing the buffers stops them from holding references until the next scan.
    Array.Clear(Nearby, 0, Nearby.Length); ObjectParts.Clear();
    // The keys are copied first, because removing from a dictionary while enumerating it would
    // throw.
    foreach (Renderer renderer in Previous.Keys.ToArray())
      if (!renderer || !Moving.Contains(renderer)) { Previous.Remove(renderer); PreviousRotation.Remove(renderer); }
  }
  /// <summary>
  /// Returns early if the player is missing or the shader is unusable. The order of steps matters:
  /// Block is used for apparition fades before it is cleared for the echoes.
  /// </summary>
  internal static void Tick(Player player, float intensity)
  {
    if (!player || !Ensure()) return;
    Vector3 center = DeliriumAstral.Position;
    // Hiding the root hides every visual, but the lists and timers keep running.
    Root.SetActive(ModConfig.B("Visual.EnablePhantomSilhouettes"));
    Orbit(player);
    DeliriumRunes.Tick(center, intensity);
    // One mushroom is added per tick until 26 exist. Crows are flagged Echo and are not counted.
    if (ModConfig.B("Visual.EnablePhantomSilhouettes") && Things.Count(t => !t.Echo && !t.Gnome) < 26) Mushroom(center);
    if (Root.activeSelf && Time.time >= NextGnome) Gnomes(center);
    for (int i = Things.Count - 1; i >= 0; i--)
    {
      Apparition t = Things[i];
      // Expired mushrooms are placed again under the same index instead of being destroyed.
      // Echoes, crows, dwarves and apparitions whose root is gone are fully disposed. The reverse
      // loop keeps RemoveAt safe for the remaining indices.
      if (!t.Visual.Root || Time.time >= t.End) { if (!t.Echo && !t.Gnome && t.Visual.Root) Place(t, center, t.Index); else { t.Encounter?.Dispose(); if (t.Gear != null) foreach (HelNativeVisual gear in t.Gear) gear.Dispose(); t.Visual.Dispose(); if (t.Mat) UnityEngine.Object.Destroy(t.Mat); Things.RemoveAt(i); } continue; }
      // The fade rises over 0.67 s after Start and falls over the last 0.5 s. At 0.3 s of age it
      // is 0.45.
      float fade = Mathf.Min(Mathf.Clamp01((Time.time - t.Start) * 1.5f), Mathf.Clamp01((t.End - Time.time) * 2f));
      if (t.Mat)
      {
        // Only alpha changes, through the property block. With a fade of 1 and intensity 0.5,
        // alpha is 0.575.
        Color color = t.Mat.GetColor("_VMHColor"); color.a = fade * Mathf.Lerp(.35f, .8f, intensity);
        Block.SetColor("_VMHColor", color);
        foreach (Renderer renderer in t.Visual.Renderers) if (renderer) renderer.SetPropertyBlock(Block);
      }
      // The crow moves 5 m forward and 3 m up per second, so over its 4.5 s life it travels about
      // 22.5 m forward and 13.5 m up.
      if (t.Crow) { t.Visual.Root.transform.position = t.Origin + t.Velocity * (Time.time - t.Start); t.Visual.Animate(); }
      else if (t.Gnome) { if (t.Encounter.Tick(center)) t.End = Time.time; }
      else if (t.Echo) t.Visual.Animate();
      else
      {
        Vector3 diff = t.Origin - center;
        // 1764 is 42², so mushrooms more than 42 m from the center fade out over 0.6 s. Their
        // whole cluster shares that end, so the cluster re-centers when it is placed again.
        if (diff.sqrMagnitude > 1764f)
        {
          t.End = Mathf.Min(t.End, Time.time + .6f);
          if (t.Index < 18)
          {
            int cluster = t.Index / 3; ClusterEnds[cluster] = t.End;
            foreach (Apparition sibling in Things) if (!sibling.Echo && !sibling.Gnome && sibling.Index < 18 && sibling.Index / 3 == cluster) sibling.End = t.End;
          }
        }
      }
    }
    if (Fog)
    {
      Fog.transform.position = center;
      ParticleSystem.MainModule main = Fog.main;
      // The hue drifts 0.012 per second, a full cycle in about 83 s. The two fog colors sit 0.4
      // apart in hue.
      Color low = ColorAt(Seed + Time.time * .012f), high = ColorAt(Seed + Time.time * .012f + .4f);
      low.a = high.a = .1f * intensity; main.startColor = new(low, high);
    }
    // A crouch change forces an immediate scan. Entering a crouch starts the reveal timer and
    // tries to spawn a crow.
    if (Crouched != player.IsCrouching())
    {
      Crouched = player.IsCrouching();
      if (Crouched) { CrouchStarted = Time.time; SpawnCrouchCrow(player); }
      Scan(player);
    }
    else if (Time.time >= NextScan) Scan(player);
    // Sampling runs every 0.1 s. The crow leaves 0.5 s trails on every sample. Other renderers
    // leave 0.28 s echoes only after moving more than 5 cm (.0025 = .05²) or turning more than 4
    // degrees.
    if (Time.time >= NextEcho)
    {
      NextEcho = Time.time + .1f;
      foreach (Apparition a in Things)
        if (a.Crow)
          foreach (Renderer renderer in a.Visual.Renderers)
            if (renderer && renderer.enabled) { int i = ResidualIndex++ % Residuals.Count; Residuals[i].Capture(renderer, .5f, ResidualMaterials[i]); }
      for (int i = Moving.Count - 1; i >= 0; i--)
      {
        Renderer renderer = Moving[i];
        // Skipped renderers keep their old sample, so once visible again they are compared with
        // their last visible pose.
        if (!renderer || !renderer.enabled || !renderer.isVisible) continue;
        Vector3 position = renderer.bounds.center;
        if (Previous.TryGetValue(renderer, out Vector3 before))
        {
          Quaternion rotation;
          if ((before - position).sqrMagnitude > .0025f || (PreviousRotation.TryGetValue(renderer, out rotation) && Quaternion.Angle(rotation, renderer.transform.rotation) > 4))
          {
            int index = ResidualIndex++ % Residuals.Count;
            Residuals[index].Capture(renderer, .28f, ResidualMaterials[index]);
          }
        }
        // A renderer's first sample only stores a baseline and leaves no echo.
        Previous[renderer] = position; PreviousRotation[renderer] = renderer.transform.rotation;
      }
    }
    // Every echo is updated every frame, not only on sample ticks.
    Block.Clear(); foreach (HelPoseEcho echo in Residuals) echo.Update(Block);
  }
  /// <summary>
  /// Keeps one command buffer on the current main camera and refills it every frame. The buffer is
  /// cleared even without a local player, so old draws do not linger.
  /// </summary>
  internal static void LateTick()
  {
    if (!Root) return;
    Camera camera = Camera.main;
    if (!camera) return;
    // When the main camera changes, the old buffer is detached and released before a new one is
    // attached.
    if (Camera != camera)
    {
      if (Camera && Buffer != null) Camera.RemoveCommandBuffer(CameraEvent.BeforeImageEffects, Buffer);
      Buffer?.Release();
      Camera = camera; Buffer = new() { name = "VM.Delirio.Clairvoyance" };
      Camera.AddCommandBuffer(CameraEvent.BeforeImageEffects, Buffer);
    }
    Buffer.Clear();
    if (!Player.m_localPlayer) return;
    foreach (Aura aura in Auras)
    {
      // This uses the same 30 m limit as Scan. Parts can be up to half a second old, so each
      // renderer is checked again.
      if (!aura.Character || aura.Character.IsDead() || (aura.Character.transform.position - Player.m_localPlayer.transform.position).sqrMagnitude > 900f) continue;
      foreach (Renderer renderer in aura.Parts)
      {
        if (!renderer || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
        Mesh mesh = renderer is SkinnedMeshRenderer skinned ? skinned.sharedMesh : renderer.GetComponent<MeshFilter>()?.sharedMesh;
        if (!mesh) continue;
        for (int sub = 0; sub < mesh.subMeshCount; sub++)
        {
          Buffer.DrawRenderer(renderer, aura.Mat, sub, 0);
          if (Crouched)
          {
            Color color = aura.Color;
            // Opacity comes from time spent crouched and the enemy's distance, and draws whose
            // alpha is zero are skipped.
            color.a *= DeliriumRules.RevealOpacity(Time.time - CrouchStarted, Vector3.Distance(aura.Character.transform.position, Player.m_localPlayer.transform.position));
            aura.Reveal.SetColor("_VMHColor", color); if (color.a > 0) Buffer.DrawRenderer(renderer, aura.Reveal, sub, 0);
          }
        }
      }
    }
  }
  /// <summary>
  /// Spawns only while the root is shown and no crow exists. The Echo flag keeps the crow out of
  /// the mushroom count and makes it disposed, not recycled.
  /// </summary>
  private static void SpawnCrouchCrow(Player player)
  {
    if (!Root.activeSelf || Things.Any(t => t.Crow)) return;
    GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Crow") : null;
    if (!prefab) prefab = Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(g => !g.scene.IsValid() && g.name == "Crow");
    if (!prefab) return;
    Material mat = Material(ColorAt(Seed + .35f), 2); HelNativeVisual visual = HelNativeVisual.Create(prefab, "crow_anim", "flying", mat, _ => new(mat));
    if (visual == null) { UnityEngine.Object.Destroy(mat); return; }
    // The flight vector is 5 m of horizontal facing plus 3 m up, starting from the player's center
    // point.
    Vector3 velocity = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized * 5f + Vector3.up * 3f, origin = player.GetCenterPoint();
    visual.Root.transform.SetParent(Root.transform, false); visual.Root.transform.SetPositionAndRotation(origin, Quaternion.LookRotation(-velocity));
    Things.Add(new() { Visual = visual, Mat = mat, Origin = origin, Velocity = velocity, Start = Time.time, End = Time.time + 4.5f, Echo = true, Crow = true });
    TranceAudio.OneShot("VM_Hel_Crow", .18f, native: true);
  }
  /// <summary>
  /// When the astral state ends, the orbiters and body fog are removed. On the first active tick,
  /// up to four mushrooms and a small fog cloud are built.
  /// </summary>
  private static void Orbit(Player player)
  {
    if (!DeliriumAstral.Active)
    {
      foreach (HelNativeVisual mushroom in Orbiters) mushroom.Dispose(); Orbiters.Clear();
      if (BodyFog) UnityEngine.Object.Destroy(BodyFog.gameObject); BodyFog = null; return;
    }
    if (!Orbiters.Any())
    {
      for (int i = 0; i < 4; i++)
      {
        // The integer Range picks a species from 0 to 5.
        GameObject prefab = ObjectDB.instance.GetItemPrefab(Species[UnityEngine.Random.Range(0, 6)]);
        if (!prefab) continue;
        Material mat = Material(ColorAt(Seed + i * .25f));
        HelNativeVisual orbiter = HelNativeVisual.Create(prefab, "attach", null, mat, _ => new(mat));
        // Only copies made by the callback are kept. The template itself is destroyed right after
        // Create.
        UnityEngine.Object.Destroy(mat);
        if (orbiter == null || orbiter.Renderers.Count == 0) { orbiter?.Dispose(); continue; }
        Bounds bounds = orbiter.Renderers[0].bounds; foreach (Renderer renderer in orbiter.Renderers) bounds.Encapsulate(renderer.bounds);
        // This sets a 0.16 height: a 0.4 mesh gets a scale of 0.4.
        orbiter.Root.transform.localScale = Vector3.one * (.16f / Mathf.Max(.01f, bounds.size.y));
        orbiter.Root.transform.SetParent(Root.transform, true); Orbiters.Add(orbiter);
      }
      GameObject fogPrefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("vfx_ground_fog") : null;
      if (fogPrefab)
      {
        ParticleSystem source = fogPrefab.GetComponentInChildren<ParticleSystem>(true);
        if (source)
        {
          BodyFog = HelNativeVisual.CopyParticles(source, Root.transform, true);
          ParticleSystem.MainModule main = BodyFog.main; main.startSize = new(.3f, 1f); main.maxParticles = 30;
          ParticleSystem.ShapeModule shape = BodyFog.shape; shape.scale = new(1f, .4f, 1f);
        }
      }
    }
    for (int i = 0; i < Orbiters.Count; i++)
    {
      // Orbiters are a quarter turn apart and circle at 0.7 rad/s, about 9 s per turn. They orbit
      // 0.45 m from the head and bob 0.1 around 0.4 m above it.
      float phase = Time.time * .7f + i * Mathf.PI * .5f;
      Orbiters[i].Root.transform.position = player.GetHeadPoint() + new Vector3(Mathf.Cos(phase) * .45f, .4f + Mathf.Sin(phase * 1.7f) * .1f, Mathf.Sin(phase) * .45f);
      Orbiters[i].Root.transform.rotation = Quaternion.Euler(0, -phase * Mathf.Rad2Deg, 0);
    }
    if (BodyFog)
    {
      BodyFog.transform.position = player.GetCenterPoint();
      ParticleSystem.MainModule main = BodyFog.main;
      // The body fog keeps fixed hues, Seed and Seed + 0.5, at alpha 0.2.
      Color low = ColorAt(Seed), high = ColorAt(Seed + .5f); low.a = high.a = .2f; main.startColor = new(low, high);
    }
  }
}
