/*
 * During Eitr overload, a textured quad is drawn in the sky toward the sun, using an AfterSkybox
 * command buffer on the camera passed to Prepare. The material, quad and buffer are created on
 * first use, and again after Clear. Prepare re-records one draw per call, with the quad's
 * position, scale, spin and shader values taken from the environment and trance presentation. When
 * the gate fails, only the buffer's commands are cleared and the resources are kept. An exception
 * latches Failed until Clear.
 */
using UnityEngine;
using UnityEngine.Rendering;
namespace VikingMushrooms.Systems;
internal sealed class EitrCelestialSky
{
    private Camera Camera; private CommandBuffer Buffer; private Material Material; private Mesh Quad; private bool Failed;
    internal void Prepare(Camera camera)
    {
        if (TranceScreenProfile.Current != Model.TranceType.EitrOverload || VisualFxLab.Intensity <= 0f || !ModConfig.B("Visual.EnableColorGrading") || (VisualFxLab.Preview && !EitrPresentation.PreviewSky))
        { if (Buffer != null) Buffer.Clear(); return; }
        if (Failed) return;
        try
        {
            // Switching cameras detaches the buffer and destroys the material. The null Material
            // then forces the rebuild below against the new camera.
            if (Camera != camera) { Clear(); Camera = camera; }
            if (!Material)
            {
                Shader shader = FxBundle.Load<Shader>("Assets/EitrCelestial.shader");
                if (!shader || !shader.isSupported) throw new System.InvalidOperationException("Celestial shader unavailable");
                Material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
                Material.SetTexture("_Solar", VisualAssetCatalog.Texture("VM_Eitr_SkyCircle_Day_Solar"));
                Material.SetTexture("_Lunar", VisualAssetCatalog.Texture("VM_Eitr_SkyCircle_Night_Lunar"));
                Quad = new Mesh { name = "VM.Eitr.CelestialQuad" };
                // A unit square centered on the origin in the XY plane; the TRS matrix below
                // supplies its real size and placement.
                Quad.vertices = new[] { new Vector3(-.5f,-.5f,0), new Vector3(.5f,-.5f,0), new Vector3(.5f,.5f,0), new Vector3(-.5f,.5f,0) };
                Quad.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up }; Quad.triangles = new[] { 0,2,1,0,3,2 }; Quad.RecalculateBounds();
                Buffer = new CommandBuffer { name = "VM.Eitr.CelestialBeforeClouds" };
                Camera.AddCommandBuffer(CameraEvent.AfterSkybox, Buffer);
                Plugin.Log.LogInfo("Eitr celestial seal: AfterSkybox, before native transparent clouds and Yggdrasil (queue 2900)");
            }
            // The negated sun direction points from the camera toward the sun. Without EnvMan the
            // quad sits straight overhead.
            Vector3 toSun = EnvMan.instance ? -EnvMan.instance.GetSunDirection() : Vector3.up; toSun.Normalize();
            // When the sun is within about 11.5° of vertical (|dot| > 0.98), world up is nearly
            // parallel to the view direction. Forward is used as the up hint instead, to keep
            // LookRotation well defined.
            Vector3 up = Mathf.Abs(Vector3.Dot(toSun, Vector3.up)) > .98f ? Vector3.forward : Vector3.up;
            // For example, a far clip of 1000 gives a distance of 300 and a quad height of 900,
            // which stays inside the clip range.
            float distance = camera.farClipPlane * .30f, size = distance * 3f;
            Texture texture = Material.GetTexture("_Solar");
            // The solar texture's aspect ratio sets the quad width for both textures, e.g.
            // 2048×1024 gives width = 2 × size.
            float aspect = texture ? (float)texture.width / texture.height : 1f;
            Material.SetFloat("_Day", EitrPresentation.Day);
            // Presence reaches 1 at intensity 1/3; intensity 0.2 gives 0.6, which the preview
            // opacity then scales when previewing.
            Material.SetFloat("_Presence", Mathf.Clamp01(VisualFxLab.Intensity * 3f) * (VisualFxLab.Preview ? EitrPresentation.PreviewSkyOpacity : 1f));
            // Energy starts at 1.5, adds 0.4 × Ratio, and adds Burst on top.
            Material.SetFloat("_Energy", 1.5f + EitrPresentation.Ratio * .4f + EitrPresentation.Burst);
            Buffer.Clear();
            // LookRotation(-toSun) turns the quad to face the camera. The AngleAxis term spins it
            // about its normal at 1.5° per second of game time.
            Buffer.DrawMesh(Quad, Matrix4x4.TRS(camera.transform.position + toSun * distance, Quaternion.LookRotation(-toSun, up) * Quaternion.AngleAxis(Time.time * 1.5f, Vector3.forward), new Vector3(size * aspect, size, 1f)), Material);
        }
        catch (System.Exception ex) { Clear(); Failed = true; Plugin.Log.LogWarning("Eitr celestial rendering disabled until reset: " + ex.Message); }
    }
    internal void Clear()
    {
        if (Buffer != null) { if (Camera) Camera.RemoveCommandBuffer(CameraEvent.AfterSkybox, Buffer); Buffer.Release(); Buffer = null; }
        if (Material) UnityEngine.Object.Destroy(Material); if (Quad) UnityEngine.Object.Destroy(Quad); Material = null; Quad = null; Camera = null; Failed = false;
    }
}
