/*
 * Lists the texture names in the effects bundle and picks per-trance subsets of them by name.
 * Prefix maps the current screen trance to a name prefix, and Role classifies each name by
 * substrings. Pool combines the two to return the matching trance and shared names. Texture loads
 * a name from FxBundle and caches the result.
 */
using System.Collections.Generic;
using UnityEngine;
using VikingMushrooms.Model;
namespace VikingMushrooms.Systems;
internal static class VisualAssetCatalog
{
    internal static readonly string[] Names = new[]{
        "VM_Ash_DistortionNoise","VM_Ash_GhostMask","VM_Ash_ParticleAtlas","VM_Ash_Smoke_01","VM_Ash_Smoke_02","VM_Ash_SmokeCurl","VM_Ash_SoftFlowMap_RG","VM_Ash_SpectralStreak","VM_Ash_VignetteMask",
        "VM_Berserk_DistortionNoise","VM_Berserk_EmberAtlas","VM_Berserk_EyesGlow","VM_Berserk_FlowMap_RG","VM_Berserk_RedStreak","VM_Berserk_RuneStrength","VM_Berserk_RuneWar","VM_Berserk_VignetteMask",
        "VM_Delirium_DistortionNoise","VM_Delirium_FlowMap_RG","VM_Delirium_ImpossibleShape","VM_Delirium_KaleidoMask","VM_Delirium_LightOrb","VM_Delirium_ParticleAtlas","VM_Delirium_RadialMask","VM_Delirium_Rune_01","VM_Delirium_Rune_02","VM_Delirium_Rune_03","VM_Delirium_RuneCluster","VM_Delirium_SpiralMask",
        "VM_Eitr_Arc","VM_Eitr_DistortionNoise","VM_Eitr_FlowMap_RG","VM_Eitr_Fracture","VM_Eitr_ParticleAtlas","VM_Eitr_RadialMask","VM_Eitr_Rune_01","VM_Eitr_Rune_02","VM_Eitr_Rune_03","VM_Eitr_RuneCircle_01","VM_Eitr_RuneCircle_02","VM_Eitr_SpectralMushroom",
        "VM_Jotunn_DebrisAtlas","VM_Jotunn_DistantGiantSilhouette","VM_Jotunn_DustAtlas","VM_Jotunn_GrainNoise","VM_Jotunn_GroundCracks","VM_Jotunn_RadialMask","VM_Jotunn_StoneRune_01","VM_Jotunn_StoneRune_02","VM_Jotunn_StoneRune_03",
        "VM_Shared_CloudNoise_01","VM_Shared_FlowSoftSwirl_RG","VM_Shared_FlowWaves_RG","VM_Shared_GlowOrb","VM_Shared_OrganicNoise_01","VM_Shared_OrganicNoise_02","VM_Shared_RadialMask","VM_Shared_SoftMotesAtlas","VM_Shared_VignetteSoft",
        "VM_Hel_DistortionNoise","VM_Hel_EyesCluster","VM_Hel_EyesMedium","VM_Hel_EyesSmall","VM_Hel_FlowMap_RG","VM_Hel_FogSoft_01","VM_Hel_FogSoft_02","VM_Hel_RuneDeath","VM_Hel_RunePassage","VM_Hel_SpectralDustAtlas","VM_Hel_VignetteMask","VM_Hel_Wisp"
    };
    /// <summary>
    /// A cached entry is reused only while Unity still treats the texture as alive. Null or
    /// destroyed entries are loaded again and overwritten.
    /// </summary>
    private static readonly Dictionary<string,Texture2D> Cache = new();
    internal static Texture2D Texture(string name)
    {
        if(Cache.TryGetValue(name,out var t)&&t) return t;
        t=FxBundle.Load<Texture2D>($"Assets/Textures/{name}.png");
        Cache[name]=t;return t;
    }
    /// <summary>
    /// Any trance not listed, including none, falls back to the Delirium set.
    /// </summary>
    internal static string Prefix=>TranceScreenProfile.Current==TranceType.VisionOfHel?"VM_Hel_":TranceScreenProfile.Current==TranceType.Berserksgangr?"VM_Berserk_":TranceScreenProfile.Current==TranceType.EitrOverload?"VM_Eitr_":TranceScreenProfile.Current==TranceType.JotunnBlood?"VM_Jotunn_":TranceScreenProfile.Current==TranceType.AshBody?"VM_Ash_":"VM_Delirium_";
    /// <summary>
    /// The checks run in order, so VM_Hel_FlowMap_RG is flow and VM_Ash_DistortionNoise is noise.
    /// Names that match nothing, such as VM_Hel_Wisp, are apparitions.
    /// </summary>
    internal static string Role(string name)=>name.Contains("Flow")?"flow":name.Contains("Noise")?"noise":name.Contains("Mask")||name.Contains("Vignette")?"mask":name.Contains("Atlas")?"atlas":"apparition";
    /// <summary>
    /// Builds a new list on each call, in Names order. Shared names join every trance's pool.
    /// </summary>
    internal static List<string> Pool(string role)
        {var items=new List<string>();foreach(var n in Names)if((n.StartsWith(Prefix)||n.StartsWith("VM_Shared_"))&&Role(n)==role)items.Add(n);return items;}
}
