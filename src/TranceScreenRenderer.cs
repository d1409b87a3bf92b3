/*
 * Drives two per-frame trance displays. TranceScreenProfile takes the preview trance or the local
 * player's trance and writes per-trance multipliers, config gains and presentation values into a
 * screen material, including the audio heartbeat pulse; Flow and Noise name that trance's
 * textures. TranceStatusHud clones the HUD's status-effect template into an extra entry after the
 * game's status icons, showing the trance name, an item icon and the remaining time. The entry is
 * hidden whenever the HUD option is off or no trance is active.
 */
using HarmonyLib;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VikingMushrooms.Model;

namespace VikingMushrooms.Systems;

internal static class TranceScreenProfile
{
    /// <summary>
    /// Preview overrides the real state; a missing state reads as None.
    /// </summary>
    internal static TranceType Current => VisualFxLab.Preview ? VisualFxLab.PreviewTrance : MushroomEffectManager.State?.ActiveTrance ?? TranceType.None;
    internal static void Apply(Material m)
    {
        // Scale multiplies distortion, channel multiplies colour splitting, and delay multiplies
        // afterimage and double vision. Defaults of 1 leave the lab values unchanged for trances
        // that do not override them.
        float scale=1f,channel=1f,delay=1f; float saturation=VisualFxLab.Value("Saturation"),hue=VisualFxLab.Value("Hue"); Color tint=Color.white;
        switch(Current)
        {
            case TranceType.Berserksgangr:scale=.62f;channel=.12f;delay=.30f;hue=-.018f;saturation=1.22f;tint=new(1.42f,.66f,.46f);break;
            case TranceType.VisionOfHel:scale=.65f;channel=3.2f;delay=0f;hue=0f;saturation=.48f;tint=new(.68f,.88f,.57f);break;
            // No distortion for Eitr; channel separation grows with ratio and burst, so ratio .5
            // with no burst gives 1.45.
            case TranceType.EitrOverload:scale=0f;channel=.70f+EitrPresentation.Ratio*1.50f+EitrPresentation.Burst*2f;delay=0f;hue=0f;saturation=1.18f;tint=Color.white;break;
            case TranceType.JotunnBlood:scale=.15f;channel=.08f;delay=.10f;hue=0;saturation=.80f;tint=new(.73f,.89f,1.18f);break;
            case TranceType.AshBody:scale=.45f;channel=.25f;delay=1.40f;hue=0f;saturation=.18f;tint=new(.68f,.85f,1.15f);break;
            // The tint swings between two colours with a period of about 52 seconds (2π / .12).
            case TranceType.Delirium:tint=Color.Lerp(new Color(1.32f,.72f,1.19f),new Color(.65f,1.24f,1.25f),.5f+.5f*Mathf.Sin(Time.time*.12f));break;
        }
        float distortionGain=ModConfig.F("Visual.DistortionGain"),debtRatio=0f;
        PlayerTranceState state=MushroomEffectManager.State;
        // The ratio is computed only for Berserksgangr with a positive maximum, which avoids
        // dividing by zero.
        if(Current==TranceType.Berserksgangr && state!=null && state.BloodDebtMax>0)debtRatio=Mathf.Clamp01(state.BloodDebt/state.BloodDebtMax);
        m.SetFloat("_DistortionStrength",VisualFxLab.Value("Distortion")*distortionGain*scale);
        m.SetFloat("_RadialWarp",VisualFxLab.Value("RadialWarp")*distortionGain*scale);
        // Keeps at least .2 of the breathing, so the zero scale for Eitr still breathes.
        m.SetFloat("_BreathingStrength",VisualFxLab.Value("RadialWarp")*distortionGain*Mathf.Max(.2f,scale));
        m.SetFloat("_RGBSplit",VisualFxLab.Value("RGBSplit")*3f*channel);
        m.SetFloat("_ChromaticStrength",VisualFxLab.Value("Chromatic")*3f*channel);
        m.SetFloat("_AfterimageStrength",Mathf.Min(.4f,VisualFxLab.Value("Afterimage")*1.5f*delay));
        m.SetFloat("_DoubleVisionStrength",VisualFxLab.Value("DoubleVision")*delay);
        bool berserk=Current==TranceType.Berserksgangr,hel=Current==TranceType.VisionOfHel;
        m.SetFloat("_HelPressure",hel&&ModConfig.B("Visual.EnableScreenDistortion")?1+HelPresentation.Pressure*.50f:0f);
        m.SetFloat("_HelSky",hel&&ModConfig.B("Visual.EnableColorGrading")?1:0);
        // Hel and Berserksgangr replace contrast and gamma, and Hel also cancels the double vision
        // written above.
        if(hel){m.SetFloat("_Contrast",1.0f);m.SetFloat("_Gamma",.92f);m.SetFloat("_DoubleVisionStrength",0f);}
        if(berserk){m.SetFloat("_Contrast",1.0f);m.SetFloat("_Gamma",Mathf.Max(1f,VisualFxLab.Value("Gamma")));}
        float vigStress=berserk?BerserkPresentation.CrossingStress:0f;
        m.SetFloat("_Vignette",Mathf.Clamp01(VisualFxLab.Value("Vignette")+vigStress*.35f));
        // Vein strength runs from .55 with no debt to .90 at full debt.
        m.SetFloat("_VeinStrength",berserk?Mathf.Clamp01(.55f+debtRatio*.35f):0f);
        m.SetFloat("_BerserkWaves",berserk&&ModConfig.B("Visual.EnableScreenDistortion")?.025f+vigStress*.018f:0f);
        m.SetFloat("_BloodSky",berserk&&ModConfig.B("Visual.EnableColorGrading")?1:0);
        m.SetFloat("_Heartbeat",TranceAudio.BerserkPulse);
        m.SetFloat("_Saturation",saturation);m.SetFloat("_HueShift",hue);m.SetColor("_Tint",tint);
    }
    internal static string Flow=>Current switch{TranceType.Berserksgangr=>"VM_Berserk_FlowMap_RG",TranceType.VisionOfHel=>"VM_Hel_FlowMap_RG",TranceType.EitrOverload=>"VM_Eitr_FlowMap_RG",TranceType.JotunnBlood=>"VM_Shared_FlowWaves_RG",TranceType.AshBody=>"VM_Ash_SoftFlowMap_RG",_=>"VM_Delirium_FlowMap_RG"};
    internal static string Noise=>Current switch{TranceType.Berserksgangr=>"VM_Berserk_DistortionNoise",TranceType.VisionOfHel=>"VM_Hel_DistortionNoise",TranceType.EitrOverload=>"VM_Eitr_DistortionNoise",TranceType.JotunnBlood=>"VM_Jotunn_GrainNoise",TranceType.AshBody=>"VM_Ash_DistortionNoise",_=>"VM_Delirium_DistortionNoise"};
}

internal static class TranceStatusHud
{
    /// <summary>
    /// Reflection handle to the HUD's private list of status-effect entries, read to place the
    /// trance entry after them.
    /// </summary>
    private static readonly System.Reflection.FieldInfo Effects=AccessTools.Field(typeof(Hud),"m_statusEffects");
    private static RectTransform Root,Template;
    private static Image Icon;
    private static TMP_Text Timer,Title;
    /// <summary>
    /// LastSeconds and LastStart avoid rewriting the timer text each frame and reset when a new
    /// trance starts.
    /// </summary>
    private static int LastSeconds=-1;
    private static double LastStart=-1;
    internal static void Clear()
    {if(Root)Object.Destroy(Root.gameObject);Template=null;Root=null;Icon=null;Title=null;Timer=null;LastSeconds=-1;LastStart=-1;}
    internal static void Tick()
{Hud hud=Hud.instance;if(!hud||!ModConfig.B("Hud.Enabled")||!ModConfig.B("Hud.ShowTranceStatus")||!MushroomEffectManager.TryGet(Player.m_localPlayer,out PlayerTranceState state)||state.ActiveTrance==TranceType.None){if(Root)Root.gameObject.SetActive(false);return;}
if(!hud.m_statusEffectTemplate||!hud.m_statusEffectListRoot)return;
// Rebuilds the clone when it is missing or the HUD has replaced its template.
if(Root==null||Template!=hud.m_statusEffectTemplate){Clear();Template=hud.m_statusEffectTemplate;Root=Object.Instantiate(Template,hud.m_statusEffectListRoot);Root.name="VikingMushrooms.TranceStatus";
// Removes animators, turns off raycasts and blanks every text. Timer is found by child name, and
// Title is the first other text.
foreach(Animator animator in Root.GetComponentsInChildren<Animator>(true)){animator.enabled=false;Object.Destroy(animator);}foreach(Graphic graphic in Root.GetComponentsInChildren<Graphic>(true))graphic.raycastTarget=false;foreach(TMP_Text text in Root.GetComponentsInChildren<TMP_Text>(true))text.text="";Icon=Root.Find("Icon")?.GetComponent<Image>();Timer=Root.Find("TimeText")?.GetComponent<TMP_Text>();foreach(TMP_Text text in Root.GetComponentsInChildren<TMP_Text>(true))if(text!=Timer){Title=text;break;}Transform cooldown=Root.Find("Cooldown");if(cooldown)cooldown.gameObject.SetActive(false);}
if(Root.parent!=hud.m_statusEffectListRoot)Root.SetParent(hud.m_statusEffectListRoot,false);
Root.gameObject.SetActive(hud.m_statusEffectListRoot.gameObject.activeInHierarchy);
// Seven existing effects with five per row give row 1 and column 2, so the entry sits at x = -4 -
// 2 × spacing and y = -spacing.
List<RectTransform> effects=Effects.GetValue(hud) as List<RectTransform>; int count=effects?.Count??0; int rows=count/Mathf.Max(1,hud.m_effectsPerRow); int column=count%Mathf.Max(1,hud.m_effectsPerRow);
Root.anchoredPosition=new Vector2(-4f-column*hud.m_statusEffectSpacing,-rows*hud.m_statusEffectSpacing);
// When it shares a row with the last icon, the entry is snapped one spacing to that icon's left
// instead.
if(count>0&&column>0&&effects[count-1])Root.anchoredPosition=effects[count-1].anchoredPosition+Vector2.left*hud.m_statusEffectSpacing;
Root.localScale=Template.localScale;
if(Title)Title.text=state.ActiveTrance==TranceType.Berserksgangr?"Berserksgangr":state.ActiveTrance==TranceType.EitrOverload?"Eitr Overload":state.ActiveTrance==TranceType.JotunnBlood?"Jotunn Blood":state.ActiveTrance==TranceType.AshBody?"Ash Body":state.ActiveTrance!=TranceType.VisionOfHel?state.ActiveTrance.ToString():(ModConfig.S("General.Language")=="en"?"Vision of Hel":"Visión de Hel");
// The trance value minus one indexes the registry arrays; a blank config name falls back to the
// default prefab.
int index=(int)state.ActiveTrance-1;string prefabName=ModConfig.S("Items."+PrefabRegistry.Keys[index]+"Prefab");if(string.IsNullOrWhiteSpace(prefabName))prefabName=PrefabRegistry.Defaults[index];GameObject itemPrefab=ObjectDB.instance?ObjectDB.instance.GetItemPrefab(prefabName):null;ItemDrop item=itemPrefab?itemPrefab.GetComponent<ItemDrop>():null;if(Icon&&item){Icon.sprite=item.m_itemData.GetIcon();Icon.color=Color.white;}
// Rounds up and formats as m:ss, so 125 seconds shows 2:05; the text is rewritten only when the
// second changes.
int seconds=Mathf.CeilToInt(Mathf.Max(0f,state.FoodSecondsRemaining));if(LastStart!=state.StartedAt){LastSeconds=-1;LastStart=state.StartedAt;}if(Timer){Timer.gameObject.SetActive(true);Timer.enableAutoSizing=false;Timer.fontSize=Mathf.Max(14f,Timer.fontSize);Timer.alpha=1f;if(seconds!=LastSeconds)Timer.text=$"{seconds/60}:{seconds%60:00}";LastSeconds=seconds;}}
}
