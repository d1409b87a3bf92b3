/*
 * Gives each echo projectile its own trail using the arcane shader from the FX bundle. The trail
 * material belongs to this instance, is retinted every frame and is destroyed with the component.
 */
using UnityEngine;
using VikingMushrooms.Model;
namespace VikingMushrooms.Systems
{
    public sealed class EitrEchoVisual : MonoBehaviour
    {
        private Material TrailMaterial;
        private void Awake()
        {
            Shader shader = FxBundle.Load<Shader>("Assets/EitrArcane.shader");
            // With no shader no trail is added and TrailMaterial stays null, so Update and
            // OnDestroy do nothing.
            if (!shader) return;
            TrailMaterial = new Material(shader);
            TrailMaterial.SetFloat("_EitrMode", 2f); TrailMaterial.SetColor("_EitrColor", EitrPresentation.Tint(0.65f));
            TrailRenderer trail = gameObject.AddComponent<TrailRenderer>();
            trail.sharedMaterial = TrailMaterial; trail.time = 0.45f; trail.startWidth = 0.22f; trail.endWidth = 0f;
            trail.minVertexDistance = 0.08f; trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
        /// <summary>
        /// Retints every frame so the trail follows the current EitrPresentation.Tint value.
        /// </summary>
        private void Update() { if (TrailMaterial) TrailMaterial.SetColor("_EitrColor", EitrPresentation.Tint(0.65f)); }
        private void OnDestroy() { if (TrailMaterial) Object.Destroy(TrailMaterial); }
    }
}
