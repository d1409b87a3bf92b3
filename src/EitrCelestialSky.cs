/*
 * Draws a spinning textured quad, using _Solar and _Lunar textures, through a command buffer that
 * runs after the skybox, for one camera at a time. Prepare builds the material, quad and buffer on
 * first use, then on each call places the quad opposite the sun direction and updates the shader's
 * day, presence and energy values. When the trance or colour grading is off, or a preview hides
 * the sky, the buffer is only emptied. An exception tears everything down and latches Failed until
 * Clear is called from outside.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using VikingMushrooms.Model;

namespace VikingMushrooms.Systems
{
    internal sealed class EitrCelestialSky
    {
        private UnityEngine.Camera Camera; private CommandBuffer Buffer; private Material Material; private Mesh Quad; private bool Failed;
        internal void Prepare(UnityEngine.Camera camera)
        {
            if (TranceScreenProfile.Current != TranceType.EitrOverload || VisualFxLab.Intensity <= 0 || !ModConfig.B("Visual.EnableColorGrading")
                || (VisualFxLab.Preview && !EitrPresentation.PreviewSky)) { if (Buffer != null) Buffer.Clear(); return; }
            if (Failed) return; // no per-frame exception path
            try
            {
                // A new camera discards resources bound to the old one, which leaves Material
                // empty so everything is rebuilt below.
                if (Camera != camera) { Clear(); Camera = camera; }
                if (!Material)
                {
                    Shader shader = FxBundle.Load<Shader>("Assets/EitrCelestial.shader"); if (!shader || !shader.isSupported) throw new InvalidOperationException("Celestial shader unavailable");
                    Material = new UnityEngine.Material(shader) { hideFlags = HideFlags.HideAndDontSave };
                    Material.SetTexture("_Solar", VisualAssetCatalog.Texture("VM_Eitr_SkyCircle_Day_Solar"));
                    Material.SetTexture("_Lunar", VisualAssetCatalog.Texture("VM_Eitr_SkyCircle_Night_Lunar"));
                    Quad = new Mesh { name = "VM.Eitr.CelestialQuad" };
                    // A unit square centred on the origin in the XY plane, so the TRS scale below
                    // sets its size directly.
                    Quad.vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(.5f, .5f, 0), new Vector3(-.5f, .5f, 0) };
                    Quad.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
                    Quad.triangles = new[] { 0, 2, 1, 0, 3, 2 };
                    Quad.RecalculateBounds();
                    Buffer = new CommandBuffer { name = "VM.Eitr.CelestialBeforeClouds" };
                    Camera.AddCommandBuffer(CameraEvent.AfterSkybox, Buffer);
                    Plugin.Log.LogInfo("Eitr celestial seal: AfterSkybox, before native transparent clouds and Yggdrasil (queue 2900)");
                }
                Vector3 direction = EnvMan.instance ? -EnvMan.instance.GetSunDirection() : Vector3.up; direction.Normalize();
                // Within about 11.5 degrees of vertical, world up would make LookRotation
                // degenerate, so forward is used instead.
                Vector3 up = Mathf.Abs(Vector3.Dot(direction, Vector3.up)) > .98f ? Vector3.forward : Vector3.up;
                // Size uses texture pixel aspect.
                float distance = camera.farClipPlane * .3f, diameter = distance * 3f;
                Texture texture = Material.GetTexture("_Solar");
                // Example: a far clip of 1000 gives distance 300 and diameter 900, and a 2:1 solar
                // texture makes the quad 1800 by 900.
                float aspect = texture ? (float)texture.width / texture.height : 1f;
                Material.SetFloat("_Day", EitrPresentation.Day); Material.SetFloat("_Presence", VisualFxLab.Saturated(VisualFxLab.Intensity * 3f) * (VisualFxLab.Preview ? EitrPresentation.PreviewSkyOpacity : 1f));
                Material.SetFloat("_Energy", 1.5f + EitrPresentation.Ratio * .4f + EitrPresentation.Burst);
                // The quad's +Z points back at the camera, and the quad spins 1.5 degrees per
                // second of game time around that axis.
                Buffer.Clear(); Buffer.DrawMesh(Quad, Matrix4x4.TRS(camera.transform.position + direction * distance,
                    Quaternion.LookRotation(-direction, up) * Quaternion.AngleAxis(Time.time * 1.5f, Vector3.forward),
                    new Vector3(diameter * aspect, diameter, 1f)), Material);
            }
            catch (Exception exception) { Clear(); Failed = true; Plugin.Log.LogWarning("Eitr celestial rendering disabled until reset: " + exception.Message); }
        }
        internal void Clear()
        {
            if (Buffer != null) { if (Camera) Camera.RemoveCommandBuffer(CameraEvent.AfterSkybox, Buffer); Buffer.Release(); Buffer = null; }
            if (Material) UnityEngine.Object.Destroy(Material); if (Quad) UnityEngine.Object.Destroy(Quad); Material = null; Quad = null; Camera = null; Failed = false;
        }
    }
}
