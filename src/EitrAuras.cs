/*
 * Draws a contour shader over nearby characters while the local player is alive in the Eitr
 * overload trance, with visuals on and auras enabled. A command buffer on the main camera, run
 * after forward alpha, is refilled on every LateTick from a target list that is rescanned only
 * once per second. Any other state calls Clear, which also resets Failed, so an exception stops
 * the effect only until the trance or a setting switches it off. A camera change rebuilds the
 * materials and the buffer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using VikingMushrooms.Model;

namespace VikingMushrooms.Systems
{
    internal static class EitrAuras
    {
        /// <summary>
        /// Target objects are pooled by index in Targets, and each keeps reusing its Parts list
        /// across scans.
        /// </summary>
        private sealed class Target
        {
            internal Character Character;
            internal readonly List<Part> Parts = new List<Part>();
        }

        private struct Part
        {
            internal Renderer Renderer;
            /// <summary>
            /// The number of submeshes drawn, capped at 4.
            /// </summary>
            internal int Submeshes;
        }

        private static readonly List<Target> Targets = new List<Target>();
        private static readonly List<Character> Nearby = new List<Character>();
        private static readonly List<Renderer> ScanRenderers = new List<Renderer>();
        private static Camera Camera;
        private static CommandBuffer Buffer;
        private static Material Aura, PlayerAura;
        private static float NextScan; private static bool Failed;

        internal static void Clear()
        {
            if (Buffer != null) { if (Camera) Camera.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, Buffer); Buffer.Release(); }
            if (Aura) UnityEngine.Object.Destroy(Aura);
            if (PlayerAura) UnityEngine.Object.Destroy(PlayerAura);
            Camera = null; Buffer = null; PlayerAura = null; Aura = null; Targets.Clear(); Nearby.Clear(); ScanRenderers.Clear(); NextScan = 0; Failed = false;
        }

        internal static void LateTick()
        {
            Player player = Player.m_localPlayer;
            if (TranceScreenProfile.Current != TranceType.EitrOverload || !player || player.IsDead() || VisualFxLab.Intensity <= 0f || !ModConfig.B("EitrVisual.CreatureAuras")) { Clear(); return; }
            if (Failed) return;
            try
            {
                if (!Camera.main) return;
                if (Camera != Camera.main || Buffer == null)
                {
                    Clear(); Camera = Camera.main; Shader shader = FxBundle.Load<Shader>("Assets/BerserkSpectral.shader");
                    if (!shader || !shader.isSupported) throw new InvalidOperationException("Native contour shader unavailable");
                    Aura = new Material(shader) { hideFlags = HideFlags.HideAndDontSave }; Aura.SetFloat("_VM_AuraOnly", 1f); Aura.SetFloat("_Shell", 0f);
                    PlayerAura = new Material(Aura); PlayerAura.SetFloat("_VM_PlayerContour", 1f);
                    Buffer = new CommandBuffer { name = "VM.Eitr.CreatureContours" };
                    Camera.AddCommandBuffer(CameraEvent.AfterForwardAlpha, Buffer);
                }
                if (Time.time >= NextScan)
                {
                    // The scan radius of 24 (576 squared) is below the draw cutoff of 26 (676), so
                    // a target that drifts slightly out between scans is still drawn until the
                    // next scan drops it.
                    NextScan = Time.time + 1; Nearby.Clear(); int used = 0; float range2 = 24 * 24;
                    foreach (Character character in Character.GetAllCharacters())
                        if (character && !character.IsDead() && (character.transform.position - player.transform.position).sqrMagnitude < range2) Nearby.Add(character);
                    // Sorting nearest first means the limit keeps the closest characters; the
                    // local player, if listed, sorts first at distance zero.
                    Nearby.Sort((a, b) => (a.transform.position - player.transform.position).sqrMagnitude.CompareTo((b.transform.position - player.transform.position).sqrMagnitude));
                    // A limit of zero or less leaves no targets.
                    int limit = Mathf.RoundToInt(ModConfig.F("EitrVisual.MaxAuraCreatures"));
                    foreach (Character character in Nearby)
                    {
                        if (used >= limit) break;
                        if (used == Targets.Count) Targets.Add(new Target()); Target target = Targets[used++]; target.Character = character; target.Parts.Clear();
                        // Inactive renderers are included because activity is rechecked when
                        // drawing. Only the first 4 with a shared mesh under 100000 vertices are
                        // kept, whether skinned or using a mesh filter.
                        character.GetComponentsInChildren(true, ScanRenderers);
                        foreach (Renderer renderer in ScanRenderers)
                        {
                            if (target.Parts.Count >= 4) break;
                            Mesh mesh = null; SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer; if (skinned != null) mesh = skinned.sharedMesh;
                            else if (renderer is MeshRenderer) { MeshFilter filter = renderer.GetComponent<MeshFilter>(); if (filter != null) mesh = filter.sharedMesh; }
                            if (mesh && mesh.vertexCount < 100000) target.Parts.Add(new Part { Renderer = renderer, Submeshes = Mathf.Min(mesh.subMeshCount, 4) });
                        }
                    }
                    // Trims pooled targets beyond this scan's count so that stale characters are
                    // not drawn.
                    if (used < Targets.Count) Targets.RemoveRange(used, Targets.Count - used);
                    Nearby.Clear(); ScanRenderers.Clear();
                }
                // Both tints are recomputed every tick from intensity, with the player's contour
                // at .25 against .42 for others.
                Buffer.Clear(); Aura.SetColor("_VM_AuraTint", EitrPresentation.Tint(VisualFxLab.Intensity * .42f)); PlayerAura.SetColor("_VM_AuraTint", EitrPresentation.Tint(VisualFxLab.Intensity * .25f));
                float maxRange = 26 * 26;
                foreach (Target target in Targets)
                {
                    if (!target.Character || target.Character.IsDead() || (target.Character.transform.position - player.transform.position).sqrMagnitude > maxRange) continue;
                    foreach (Part part in target.Parts)
                    {
                        Renderer renderer = part.Renderer;
                        // Renderers that are destroyed, disabled, inactive or not visible to any
                        // camera are skipped this tick but stay cached.
                        if (!renderer || !renderer.enabled || !renderer.gameObject.activeInHierarchy || !renderer.isVisible) continue;
                        // Every submesh is drawn with shader pass 0, and the local player's body
                        // uses PlayerAura.
                        for (int submesh = 0; submesh < part.Submeshes; submesh++) Buffer.DrawRenderer(renderer, target.Character == player ? PlayerAura : Aura, submesh, 0);
                    }
                }
            }
            catch (Exception exception) { Clear(); Failed = true; Plugin.Log.LogWarning("Eitr contours stopped until reset: " + exception.Message); }
        }
    }
}
