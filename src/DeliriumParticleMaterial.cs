/*
 * Builds an alpha-blended copy of a particle material taken from the game's incinerator prefab,
 * and fades it later through its _Color alpha. Create searches the prefab's lighting AOE renderers
 * for a supported "Particles/Standard Unlit2" material and, on the same pass, for the texture of a
 * material whose name starts with "fog". It returns null when no network scene, prefab, AOE object
 * or matching material exists. Callers must handle that null before using Fade.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace VikingMushrooms.Systems {
  internal static class DeliriumParticleMaterial {
    internal static Material Create(Material source,bool lightning) {
      GameObject prefab=ZNetScene.instance ? ZNetScene.instance.GetPrefab("incinerator") : null;
      Incinerator incinerator=prefab ? prefab.GetComponent<Incinerator>() : null;
      GameObject aoe=incinerator ? incinerator.m_lightingAOEs : null;
      Material particle=null; Texture fogTexture=null;
      if(aoe) {
        // When several renderers match, the last one seen wins for both the material and the fog
        // texture.
        foreach(ParticleSystemRenderer renderer in
          aoe.GetComponentsInChildren<ParticleSystemRenderer>(true)) {
          Material m=renderer.sharedMaterial;
          if(m==null || m.shader==null) continue;
          if(m.shader.name=="Particles/Standard Unlit2" && m.shader.isSupported) particle=m;
          if(m.name.StartsWith("fog") && m.HasProperty("_MainTex")) fogTexture=m.GetTexture("_MainTex");
        }
      }
      if(!particle) return null;
      // The copy is changed from here on, so the prefab's shared material stays untouched.
      Material result=new(particle);
      result.DisableKeyword("_EMISSION"); result.DisableKeyword("_ALPHATEST_ON");
      result.DisableKeyword("_ALPHAPREMULTIPLY_ON"); result.DisableKeyword("_FADING_ON");
      result.DisableKeyword("_DISTORTION_ON"); result.DisableKeyword("_COLOROVERLAY_ON");
      result.DisableKeyword("_COLORCOLOR_ON"); result.DisableKeyword("_COLORADDSUBDIFF_ON");
      result.EnableKeyword("_ALPHABLEND_ON");
      // Standard alpha blending (SrcAlpha, OneMinusSrcAlpha) with no depth writes and no back-face
      // culling. Emission, soft particles, camera fading and distortion are turned off.
      Set(result,"_Mode",2); Set(result,"_SrcBlend",(float)BlendMode.SrcAlpha);
      Set(result,"_DstBlend",(float)BlendMode.OneMinusSrcAlpha);
      Set(result,"_ZWrite",0); Set(result,"_Cull",0); Set(result,"_ColorMode",0);
      Set(result,"_EmissionEnabled",0); Set(result,"_SoftParticlesEnabled",0);
      Set(result,"_CameraFadingEnabled",0); Set(result,"_DistortionEnabled",0);
      if(result.HasProperty("_Color")) result.SetColor("_Color",Color.white);
      if(result.HasProperty("_TintColor")) result.SetColor("_TintColor",Color.white);
      if(result.HasProperty("_EmissionColor")) result.SetColor("_EmissionColor",Color.black);
      // Non-lightning materials prefer the fog texture. Lightning materials, or the case where no
      // fog texture was found, use the source's _MainTex, and white when the source lacks one.
      Texture texture=!lightning && fogTexture ? fogTexture :
        (source && source.HasProperty("_MainTex")
          ? source.GetTexture("_MainTex") : Texture2D.whiteTexture);
      result.SetTexture("_MainTex",texture ? texture : Texture2D.whiteTexture);
      result.SetTextureScale("_MainTex",Vector2.one); result.SetTextureOffset("_MainTex",Vector2.zero);
      // Queue 3020 draws after Unity's default transparent queue of 3000.
      result.renderQueue=3020;
      return result;
    }
    /// <summary>
    /// Writes only properties the shader declares, so the same settings work on shader variants
    /// that lack some of them.
    /// </summary>
    private static void Set(Material m,string key,float value) {
      if(m.HasProperty(key)) m.SetFloat(key,value);
    }
    internal static void Fade(Material material,float alpha) {
      if(material && material.HasProperty("_Color"))
        material.SetColor("_Color",new Color(1f,1f,1f,alpha));
    }
  }
}
