/*
 * Drives the refraction overlay by feeding a material two refraction maps, a fixed detail map and
 * a random transform for each. Map A blends into map B over time. Every 32 seconds B becomes A and
 * a new B is picked. Clear sets A to -1, so the next Apply starts a fresh pair.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
namespace VikingMushrooms.Systems
{
    internal static class EitrRefraction
    {
        private static readonly string[] Maps = {
            "VM_Eitr_RefractionMap_01_Faceted", "VM_Eitr_RefractionMap_02_LargePrisms",
            "VM_Eitr_RefractionMap_04_SoftCrystal" };
        private static int A = -1, B; private static float Started;
        private static Vector4 TransformA, TransformB, TransformDetail;
        private static Vector4 RandomTransform()
        { float a = Random.Range(0, 6.2831855f), c = Random.Range(0.7f, 0.95f);
            return new Vector4(Mathf.Cos(a) * c, Mathf.Sin(a) * c, Random.Range(-.035f, .035f), Random.Range(-.035f, .035f)); }
        internal static void Clear() { A = -1; }
        internal static void Apply(Material material, Camera camera)
        {
            // Adding an offset of 1 to Length-1 keeps B different from A. With three maps, A=2 and
            // offset 2 give B=(2+2)%3=1.
            if (A < 0) { A = Random.Range(0, Maps.Length); B = (A + Random.Range(1, Maps.Length)) % Maps.Length;
                TransformA = RandomTransform(); TransformB = RandomTransform(); TransformDetail = RandomTransform(); Started = Time.time; }
            float age = Time.time - Started;
            // On rollover the old B and its transform carry over as A, so the visible image does
            // not jump. The detail transform is kept.
            if (age >= 32f) { A = B; TransformA = TransformB; B = (A + Random.Range(1, Maps.Length)) % Maps.Length; TransformB = RandomTransform(); Started = Time.time; age = 0f; }
            material.SetTexture("_EitrMapA", VisualAssetCatalog.Texture(Maps[A]));
            material.SetTexture("_EitrMapB", VisualAssetCatalog.Texture(Maps[B]));
            material.SetTexture("_EitrMapDetail", VisualAssetCatalog.Texture("VM_Eitr_RefractionMap_03_FractalPrisms"));
            material.SetVector("_EitrMapTransformA", TransformA);
            material.SetVector("_EitrMapTransformB", TransformB);
            material.SetVector("_EitrMapTransformDetail", TransformDetail);
            // The blend stays 0 until age 18, then rises smoothly to 1 at age 32. At age 25,
            // (25-18)/14=0.5 and SmoothStep gives 0.5.
            material.SetFloat("_EitrMapBlend", Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - 18f) / 14f)));
            material.SetFloat("_EitrScreenAspect", camera.aspect);
            material.SetFloat("_EitrMapDrift", Mathf.Sin(Time.time * 0.045f) * .012f);
        }
    }
}
