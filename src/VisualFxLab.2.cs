/*
 * Provides an in-game window, toggled with F8, that previews trance visuals and tunes
 * screen-effect values without starting a trance. Tick runs each frame: it routes preview
 * intensity to the presentation for the chosen trance and clears state when preview starts, stops
 * or becomes invalid. Draw and Contents build the window with immediate-mode GUI. Value and
 * Intensity take their numbers from the sliders during preview and otherwise from config and the
 * active trance's envelope.
 */
using System;
using System.Linq;
using UnityEngine;
using VikingMushrooms.Model;

namespace VikingMushrooms.Systems;

internal static class VisualFxLab
{
    internal static bool Open;
    internal static bool Preview;
    internal static TranceType PreviewTrance=TranceType.Berserksgangr;
    private static float Level=0.5f;
    private static Vector2 Scroll;
    private static Rect Window=new(30,80,380,700);
    /// <summary>
    /// Names, Defaults and Maximum are parallel arrays indexed alike. The minimum is 0, except
    /// Gamma at 0.6, both in config binding and in the sliders.
    /// </summary>
    private static readonly string[] Names={"CameraSway","CameraRoll","FOVBreathing","Distortion","DistortionSpeed","DistortionScale","RadialWarp","RGBSplit","Chromatic","Hue","Saturation","Contrast","Gamma","DoubleVision","Afterimage","Vignette"};
    private static readonly float[] Defaults={1.2f,.65f,2.5f,.008f,.18f,5f,.012f,.002f,.003f,.1f,1.3f,1.08f,1.08f,.12f,.18f,.15f};
    private static readonly float[] Maximum={3,2,5,.025f,1,20,.04f,.008f,.008f,.5f,2,1.5f,1.6f,.25f,.3f,.5f};
    /// <summary>
    /// This is a copy, so slider edits and reset never change Defaults.
    /// </summary>
    private static float[] Settings=(float[])Defaults.Clone();
    /// <summary>
    /// Unknown keys yield 0. In preview the slider copy is read; otherwise the config entry named
    /// VisualFX. plus the key is used.
    /// </summary>
    internal static float Value(string key)
    {int i=Array.IndexOf(Names,key);return i>=0?(Preview?Settings[i]:ModConfig.F("VisualFX."+key)):0;}
    internal static void BindSettings(Action<string,float,float,float> bind)
    {for(int i=0;i<Names.Length;i++)bind("VisualFX."+Names[i],Defaults[i],Names[i]=="Gamma"?.6f:0,Maximum[i]);}
    internal static float Intensity{get{
        if(!ModConfig.B("General.Enabled")||!Player.m_localPlayer||Player.m_localPlayer.IsDead()) return 0;
        if(Preview)return Level*ModConfig.F("Visual.HallucinationIntensity");
        if(!MushroomEffectManager.TryGet(Player.m_localPlayer,out var s)||s.ActiveTrance==TranceType.None)return 0;
        // Scales the envelope by the time since the trance started, measured against its full
        // duration.
        return TranceEnvelope.Evaluate(Time.time-s.StartedAt,s.EndsAt-s.StartedAt)*ModConfig.F("Visual.HallucinationIntensity");
    }}
    /// <summary>
    /// Holds the preview state from the previous Tick, so the code acts once on the frame where
    /// preview turns on or off.
    /// </summary>
    private static bool HadPreview;

    internal static void Tick()
    {
        if(!ModConfig.B("General.EnableFxLab")){
            if(Open||Preview)Clear();
            return;
        }
        // Closing the window also ends preview.
        if(Input.GetKeyDown(KeyCode.F8)){Open=!Open;if(!Open)Preview=false;}
        if(!Player.m_localPlayer||Player.m_localPlayer.IsDead()||!ModConfig.B("General.Enabled"))Clear();
        // Entering preview clears real hallucinations, and leaving it clears every preview
        // presentation and the audio.
        if(!HadPreview&&Preview)HallucinationSystem.Clear();
        if(HadPreview&&!Preview){LocalPhantoms.Clear();DeliriumWorldDirector.Clear();BerserkPresentation.Clear();HelPresentation.Clear();EitrPresentation.Clear();TranceAudio.Clear();}
        HadPreview=Preview;
        if(!Preview)return;
        if(PreviewTrance==TranceType.Berserksgangr){BerserkPresentation.Tick(Player.m_localPlayer,Intensity);TranceAudio.TickPreview(PreviewTrance,Intensity);return;}
        if(PreviewTrance==TranceType.VisionOfHel){BerserkPresentation.Clear();HelPresentation.Tick(Player.m_localPlayer,Intensity);TranceAudio.TickPreview(PreviewTrance,Intensity);return;}
        if(PreviewTrance==TranceType.EitrOverload){EitrPresentation.Tick(Player.m_localPlayer,Intensity);TranceAudio.TickPreview(PreviewTrance,Intensity);return;}
        // Trances without their own branch preview through the Delirium world director, with
        // trance audio off.
        BerserkPresentation.Clear();
        DeliriumWorldDirector.Tick(Player.m_localPlayer,Intensity);TranceAudio.Clear();
    }
    internal static void Clear(){HadPreview=Preview=Open=false;LocalPhantoms.Clear();DeliriumWorldDirector.Clear();BerserkPresentation.Clear();HelPresentation.Clear();EitrPresentation.Clear();TranceAudio.Clear();PsychedelicCameraController.Restore();PsychedelicImageEffect.Clear();}
    internal static void Draw()
    {
        // The window height is capped at 760 and kept 100 pixels below the screen height.
        if(!Open)return;Window.height=Mathf.Min(760,Screen.height-100);Window=GUI.Window(764219,Window,Contents,"Viking mushrooms — FX Lab (F8)");
    }
    private static void Contents(int id)
    {
        GUILayout.Label("Prototipo visual local; no activa gameplay.\nAbre el menú de pausa para usar el cursor.");
        Preview=GUILayout.Toggle(Preview,"Vista previa");
        // Only released trances get a button. Switching clears the previous presentations so they
        // don't linger.
        foreach(TranceType t in Enum.GetValues(typeof(TranceType))) if(PrefabRegistry.IsReleased(t)&&GUILayout.Button((PreviewTrance==t?"> ":"")+t))
        {PreviewTrance=t;DeliriumWorldDirector.Clear();BerserkPresentation.Clear();HelPresentation.Clear();EitrPresentation.Clear();TranceAudio.Clear();}
        GUILayout.Label("Intensidad "+Level.ToString("0.00"));Level=GUILayout.HorizontalSlider(Level,0,1);
        GUILayout.BeginHorizontal();
        // The quick level buttons also start preview, so a click shows the result at once.
        foreach(float v in new[]{0,.25f,.5f,.75f,1f})if(GUILayout.Button(v.ToString("0.00"))){Level=v;Preview=true;}
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        var labels=new[]{"Inicio","Ascenso","Pico","Descenso"};var levels=new[]{.15f,.45f,.9f,.2f};
        for(int i=0;i<labels.Length;i++)if(GUILayout.Button(labels[i])){Level=levels[i];Preview=true;}
        GUILayout.EndHorizontal();
        if(PreviewTrance==TranceType.EitrOverload)
        {
            GUILayout.Label("Sobrecarga "+(EitrPresentation.PreviewOverload*100).ToString("0")+"%");EitrPresentation.PreviewOverload=GUILayout.HorizontalSlider(EitrPresentation.PreviewOverload,0,1);
            GUILayout.Label("Refracción "+EitrPresentation.PreviewRefraction.ToString("0.00"));EitrPresentation.PreviewRefraction=GUILayout.HorizontalSlider(EitrPresentation.PreviewRefraction,0,2);
            GUILayout.Label("Opacidad del cielo "+EitrPresentation.PreviewSkyOpacity.ToString("0.00"));EitrPresentation.PreviewSkyOpacity=GUILayout.HorizontalSlider(EitrPresentation.PreviewSkyOpacity,0,2);
            GUILayout.Label("Frecuencia de runas/fracturas "+EitrPresentation.PreviewRuneDensity.ToString("0.00"));EitrPresentation.PreviewRuneDensity=GUILayout.HorizontalSlider(EitrPresentation.PreviewRuneDensity,0.1f,2);
            EitrPresentation.PreviewSky=GUILayout.Toggle(EitrPresentation.PreviewSky,"Círculos del cielo");EitrPresentation.PreviewMarks=GUILayout.Toggle(EitrPresentation.PreviewMarks,"Runas y fracturas");EitrPresentation.PreviewMushrooms=GUILayout.Toggle(EitrPresentation.PreviewMushrooms,"Setas nativas");EitrPresentation.PreviewAnimals=GUILayout.Toggle(EitrPresentation.PreviewAnimals,"Animales ilusorios");
            // Triggers a rupture and resets the preview overload slider to zero.
            if(GUILayout.Button("Probar ruptura")){EitrPresentation.Rupture();EitrPresentation.PreviewOverload=0;}
        }
        GUILayout.Label(PsychedelicImageEffect.Status);
        Scroll=GUILayout.BeginScrollView(Scroll);
        for(int i=0;i<Names.Length;i++)
        {GUILayout.Label(Names[i]+" "+Settings[i].ToString("0.000"));Settings[i]=GUILayout.HorizontalSlider(Settings[i],Names[i]=="Gamma"?.6f:0,Maximum[i]);}
        GUILayout.EndScrollView();
        // Restores the default slider values and stops preview; the next Tick then clears the
        // preview presentations.
        if(GUILayout.Button("Restablecer / detener preview")){Settings=(float[])Defaults.Clone();Preview=false;}
        // Only the top 25-pixel strip drags the window.
        GUI.DragWindow(new Rect(0,0,Window.width,25));
    }
}
