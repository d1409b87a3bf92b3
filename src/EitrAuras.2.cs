/*
 * While the Eitr overload trance is active, nearby living characters get aura outlines drawn into
 * a command buffer on the main camera, after forward alpha. LateTick checks the trance, the local
 * player, intensity and config on every call, and tears everything down through Clear when any
 * check fails. About once a second it rebuilds the target list: characters within 24 m, nearest
 * first, up to a configured count. Each target keeps at most four renderers and four submeshes per
 * renderer. On every call the buffer is cleared and re-recorded with fresh tints. An exception
 * stops drawing until Clear runs again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
namespace VikingMushrooms.Systems;
internal static class EitrAuras
{
    private sealed class Part { internal Renderer Renderer; internal int Submeshes; }
    private sealed class Target { internal Character Character; internal readonly List<Part> Parts = new List<Part>(); }
    private static readonly List<Target> Targets = new List<Target>();
    /// <summary>
    /// Failed latches after an exception so the try block is not retried every frame. NextScan is
    /// the Time.time at which the next rescan is due, and 0 forces one immediately.
    /// </summary>
    private static Camera Camera; private static CommandBuffer Buffer; private static Material Aura, PlayerAura; private static float NextScan; private static bool Failed;
    internal static void Clear()
    {
        // The buffer is detached before it is released; the Camera check skips the detach if that
        // camera object is already destroyed.
        if (Buffer != null) { if (Camera) Camera.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, Buffer); Buffer.Release(); }
        if (Aura) UnityEngine.Object.Destroy(Aura); if (PlayerAura) UnityEngine.Object.Destroy(PlayerAura); Camera = null; Buffer = null; PlayerAura = null;
        Aura = null; Targets.Clear(); NextScan = 0f; Failed = false;
    }
    internal static void LateTick()
    {
        var player = Player.m_localPlayer;
        // Clear also resets Failed, so a failure only lasts until one of these conditions turns
        // off the effect.
        if (TranceScreenProfile.Current != Model.TranceType.EitrOverload || !player || player.IsDead() || VisualFxLab.Intensity <= 0f || !ModConfig.B("EitrVisual.CreatureAuras")) { Clear(); return; }
        if (Failed) return;
        try
        {
            if (!Camera.main) return;
            // Resources are rebuilt when Camera.main changes, or after Clear has nulled Buffer.
            if (Camera != Camera.main || Buffer == null)
            {
                // Clear runs first so the old buffer is removed from the previous camera before
                // the new one is attached.
                Clear(); Camera = Camera.main;
                Shader shader = FxBundle.Load<Shader>("Assets/BerserkSpectral.shader");
                if (!shader || !shader.isSupported) throw new System.InvalidOperationException("Native contour shader unavailable");
                Aura = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
                Aura.SetFloat("_VM_AuraOnly", 1f); Aura.SetFloat("_Shell", 0f);
                // PlayerAura copies Aura after its two floats are set, so it inherits them and
                // only adds the player flag.
                PlayerAura = new Material(Aura); PlayerAura.SetFloat("_VM_PlayerContour", 1f);
                Buffer = new CommandBuffer { name = "VM.Eitr.CreatureContours" }; Camera.AddCommandBuffer(CameraEvent.AfterForwardAlpha, Buffer);
            }
            if (Time.time >= NextScan)
            {
                // Rescans are throttled to one per second, and the target list is replaced
                // wholesale rather than diffed.
                NextScan = Time.time + 1f; Targets.Clear();
                var scanned = new List<Character>();
                foreach (Character c in Character.GetAllCharacters())
                    if (c && !c.IsDead() && (c.transform.position - player.transform.position).sqrMagnitude < 576f) scanned.Add(c);
                // Sorting by squared distance, ascending, means the cap below keeps the nearest
                // characters. The local player passes the 576 (24²) radius at distance 0, so it
                // normally comes first.
                scanned.Sort((a, b) => (a.transform.position - player.transform.position).sqrMagnitude.CompareTo((b.transform.position - player.transform.position).sqrMagnitude));
                // If the configured value rounds to 0 or less, the loop breaks at once and nothing
                // is targeted.
                int maximum = Mathf.RoundToInt(ModConfig.F("EitrVisual.MaxAuraCreatures"));
                foreach (Character c in scanned)
                {
                    if (Targets.Count >= maximum) break;
                    Target target = new Target { Character = c };
                    foreach (Renderer renderer in c.GetComponentsInChildren<Renderer>(true))
                    {
                        // The include-inactive flag also collects disabled children; those are
                        // filtered out at draw time instead.
                        if (target.Parts.Count >= 4) break;
                        // Only skinned renderers and mesh renderers with a MeshFilter yield a
                        // mesh; any other renderer type gives null and is skipped.
                        Mesh mesh = renderer is SkinnedMeshRenderer skin ? skin.sharedMesh : renderer is MeshRenderer ? renderer.GetComponent<MeshFilter>()?.sharedMesh : null;
                        // Meshes of 100000 vertices or more are ignored, and only the first four
                        // submeshes are drawn.
                        if (mesh && mesh.vertexCount < 100000) target.Parts.Add(new Part { Renderer = renderer, Submeshes = Mathf.Min(mesh.subMeshCount, 4) });
                    }
                    // A target is added even with no usable parts, and it still counts toward the
                    // maximum.
                    Targets.Add(target);
                }
            }
            Buffer.Clear();
            // Other creatures get 0.42 of the intensity; the player's own contour gets a fainter
            // 0.25.
            Aura.SetColor("_VM_AuraTint", EitrPresentation.Tint(VisualFxLab.Intensity * 0.42f));
            PlayerAura.SetColor("_VM_AuraTint", EitrPresentation.Tint(VisualFxLab.Intensity * 0.25f));
            foreach (Target target in Targets)
            {
                // The draw radius is 26 m (676 = 26²), wider than the 24 m scan, so a target that
                // drifts slightly out between scans is still drawn.
                if (!target.Character || target.Character.IsDead() || (target.Character.transform.position - player.transform.position).sqrMagnitude > 676f) continue;
                foreach (Part part in target.Parts)
                {
                    Renderer renderer = part.Renderer;
                    // isVisible is false when no camera renders the renderer, so culled parts add
                    // no draw calls.
                    if (!renderer || !renderer.enabled || !renderer.gameObject.activeInHierarchy || !renderer.isVisible) continue;
                    for (int submesh = 0; submesh < part.Submeshes; submesh++)
                        Buffer.DrawRenderer(renderer, target.Character == player ? PlayerAura : Aura, submesh, 0);
                }
            }
        }
        catch (Exception ex) { Clear(); Failed = true; Plugin.Log.LogWarning("Eitr contours stopped until reset: " + ex.Message); }
    }
}
