/*
 * Drives two per-frame presentation layers for an active trance. SecondaryResourceHud builds one
 * meter on first use: a backing image with a fill child and a label. On each Tick it re-anchors
 * that meter against the vanilla HUD bar the trance selects, and hides it when the HUD, the config
 * or the trance state is missing. TranceAudio builds an audio rig once: a looping bed, an event
 * channel for one-shots, a filtered drum and four heartbeat loops. Its Tick reloads clips whenever
 * the trance or the asset preference changes, then eases each volume toward a target taken from
 * strength. One-shots and ambient events share the Event source and its cooldowns, and Clear tears
 * everything down so the next Tick rebuilds from scratch.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VikingMushrooms.Model;

namespace VikingMushrooms.Systems;

static class SecondaryResourceHud
{
    /// <summary>
    /// Root owns Back and the Fill and Label children, so destroying Root removes the whole meter;
    /// a null Root is what makes Tick rebuild it.
    /// </summary>
    static RectTransform Root, Fill; static UnityEngine.UI.Image Back, Foreground; static TMPro.TextMeshProUGUI Label;

    /// <summary>
    /// Destroys the meter hierarchy and drops the references so the next Tick recreates it, and
    /// also clears the density layout helper's state.
    /// </summary>
    internal static void Clear()
    {
        if (Root) UnityEngine.Object.Destroy(Root.gameObject);
        Fill = null; Root = null; Label = null; DensityHudLayout.Clear();
    }

    /// <summary>
    /// Runs every frame; each early exit calls Hide rather than Clear, so the built meter is kept,
    /// only deactivated, until a supported trance returns.
    /// </summary>
    internal static void Tick()
    {
        var hud = Hud.instance;
        if (!hud || !ModConfig.B("Hud.Enabled") || !ModConfig.B("Hud.ShowResourceMeters")
            || !MushroomEffectManager.TryGet(Player.m_localPlayer, out var state)) { Hide(); return; }
        RectTransform bar; GuiBar gui; TMPro.TMP_Text text; float value, max; string name; Color color;
        // Any language setting other than "en" selects the Spanish texts for Overload and for the
        // rupture and depletion suffixes; Momentum and Density read the same either way.
        var spanish = ModConfig.S("General.Language") != "en";
        // Each supported trance borrows one vanilla bar for placement, its GuiBar for the sprite
        // and its text for the font; any other trance hides the meter.
        switch (state.ActiveTrance)
        {
            case TranceType.EitrOverload:
                bar = hud.m_eitrBarRoot; gui = hud.m_eitrBarFast; text = hud.m_eitrText;
                value = state.Overload; max = state.OverloadMax; name = spanish ? "Sobrecarga" : "Overload";
                color = new Color(.6f,.4f,1); break;
            case TranceType.JotunnBlood:
                bar = hud.m_staminaBar2Root; gui = hud.m_staminaBar2Fast; text = hud.m_staminaText;
                value = state.Momentum; max = ModConfig.F("Jotunn.MomentumMax"); name = "Momentum";
                color = new Color(.6f,.55f,.44f); break;
            case TranceType.AshBody:
                bar = hud.m_healthBarRoot; gui = hud.m_healthBarFast; text = hud.m_healthText;
                // Density is rebuilt from the ratio, so with DensityMax 200 and a ratio of .4 the
                // meter holds 80.
                max = ModConfig.F("AshBody.DensityMax"); value = AshBodySystem.Ratio(state)*max; name = "Density";
                color = AshBodySystem.Regenerating(state) ? new Color(.8f,.65f,.43f) : new Color(.6f,.56f,.5f); break;
            default: Hide(); return;
        }
        // Any of the borrowed vanilla elements may be absent; the meter is then hidden rather than
        // placed against nothing.
        if (!bar || !gui || !text) { Hide(); return; }
        if (!Root)
        {
            Root = new GameObject("VikingMushrooms.Resource", typeof(RectTransform)).GetComponent<RectTransform>();
            Back = Root.gameObject.AddComponent<UnityEngine.UI.Image>(); Back.raycastTarget = false;
            // ignoreLayout keeps a layout group on the borrowed parent from moving or resizing the
            // meter.
            Root.gameObject.AddComponent<UnityEngine.UI.LayoutElement>().ignoreLayout = true;
            Fill = new GameObject("Fill", typeof(RectTransform)).GetComponent<RectTransform>();
            Fill.SetParent(Root, false);
            Foreground = Fill.gameObject.AddComponent<UnityEngine.UI.Image>(); Foreground.raycastTarget = false;
            Label = new GameObject("Label", typeof(RectTransform)).AddComponent<TMPro.TextMeshProUGUI>();
            Label.transform.SetParent(Root, false); Label.raycastTarget = false;
            Label.alignment = TMPro.TextAlignmentOptions.Center; Label.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
        }
        // Placement is copied from the vanilla bar every frame, so the meter follows HUD rescaling
        // and moves; the offset on the next lines puts it 24 units below the bar's lower edge,
        // measured from the bar's pivot.
        Root.SetParent(bar.parent, false); Root.anchorMin=bar.anchorMin; Root.anchorMax=bar.anchorMax; Root.pivot=bar.pivot;
        Root.localScale = bar.localScale; Root.localRotation=bar.localRotation;
        Root.sizeDelta = new Vector2(bar.rect.width, 6f);
        Root.anchoredPosition = bar.anchoredPosition + Vector2.down*(bar.rect.height*bar.pivot.y+24f);
        // Everything set above is replaced in this branch: the root canvas becomes the parent,
        // anchor and pivot move to bottom centre, scale is unit, and width and bottom offset come
        // from config, with a height of 12 instead of 6.
        if (state.ActiveTrance == TranceType.AshBody)
        {
            // Keep the density meter at a fixed footprint instead of following the player's health bar.
            var sourceCanvas = bar.GetComponentInParent<Canvas>();
            if (sourceCanvas) Root.SetParent(sourceCanvas.rootCanvas.transform, false);
            Root.anchorMin = Root.anchorMax = new Vector2(.5f,0f);
            Root.pivot = new Vector2(.5f,0f);
            Root.localScale = Vector3.one; Root.localRotation = Quaternion.identity;
            Root.sizeDelta = new Vector2(ModConfig.F("Hud.DensityWidth"),12f);
            Root.anchoredPosition = new Vector2(0f, ModConfig.F("Hud.DensityBottomOffset"));
        }
        // Reusing the vanilla bar's sprite with Sliced drawing keeps its border style; when no
        // sprite is found, both images draw as plain coloured rectangles.
        var source = gui.m_bar ? gui.m_bar.GetComponent<UnityEngine.UI.Image>() : null;
        Sprite sprite = source ? source.sprite : null;
        Back.sprite = sprite; Foreground.sprite = sprite;
        Back.type = Foreground.type = UnityEngine.UI.Image.Type.Sliced;
        Back.color = new(.08f,.08f,.08f,.8f); Foreground.color = color;
        // Fill spans from the left edge to the value fraction, and the .01 floor on max avoids a
        // divide by zero; Overload 30 of 120 gives an anchorMax x of .25, and values above max are
        // clamped to a full bar.
        Fill.anchorMin = Vector2.zero; Fill.anchorMax = new(Mathf.Clamp01(value/Mathf.Max(.01f,max)),1); Fill.offsetMin=Fill.offsetMax=Vector2.zero;
        Label.font = text.font; Label.fontSharedMaterial = text.fontSharedMaterial;
        // The label takes the vanilla text's font, but its size is held between 14 and 18.
        Label.fontSize = Mathf.Max(14f, Mathf.Min(text.fontSize, 18f)); Label.color = Color.white;
        Label.rectTransform.sizeDelta = new(Mathf.Max(100f,Root.rect.width),20f);
        Label.rectTransform.anchoredPosition = new(0f,14f);
        // Overload shows a floored percentage plus a rupture suffix while RuptureUntil is still
        // ahead of the current time. Density shows a percentage with a depleted suffix at zero or
        // a plus while regenerating. Momentum shows its raw value rounded to a whole number.
        Label.text = state.ActiveTrance == TranceType.EitrOverload
            ? name+" "+Mathf.FloorToInt(Mathf.Clamp01(value/Mathf.Max(.01f,max))*100)+"%"+(state.RuptureUntil>Time.time?(spanish?" · Ruptura":" · Rupture"):"")
            : state.ActiveTrance == TranceType.AshBody
                ? name+" "+Mathf.FloorToInt(Mathf.Clamp01(value/Mathf.Max(.01f,max))*100)+"%"+(value<=0?(spanish?" · Agotada":" · Depleted"):AshBodySystem.Regenerating(state)?" +":"")
                : name+" "+value.ToString("0");
        // The meter shows only while the borrowed bar's parent is active in the hierarchy; for
        // AshBody, DensityHudLayout.Place must also return true.
        var visible = bar.parent.gameObject.activeInHierarchy;
        Root.gameObject.SetActive(visible && (state.ActiveTrance!=TranceType.AshBody || DensityHudLayout.Place(Root)));
    }
    static void Hide(){ if(Root) Root.gameObject.SetActive(false); }
}

/// <summary>
/// All state is static, so one rig serves both live trances and preview; BerserkPulse follows the
/// loudness of the heartbeat layer now playing.
/// </summary>
static class TranceAudio
{
    internal static float BerserkPulse { get; private set; }
    // Preview the audible phantom pressure without mutating the simulated effect.
    static readonly PlayerTranceState PreviewState = new();
    /// <summary>
    /// Preview reuses one shared state object whose only change here is ActiveTrance, and passes
    /// the caller's intensity on as strength.
    /// </summary>
    internal static void TickPreview(TranceType trance, float intensity) { PreviewState.ActiveTrance = trance; Tick(PreviewState,intensity); }
    /// <summary>
    /// Bed carries the looping ambience, Event every one-shot, Drum the Berserk strikes and
    /// Heartbeats four looping layers; NextDrum and NextNative are Time.time deadlines.
    /// </summary>
    static GameObject Root; static AudioSource Bed, Event, Drum; static float NextDrum; static AudioSource[] Heartbeats;
    /// <summary>
    /// Scratch buffer reused each frame to read heartbeat samples without a new allocation.
    /// </summary>
    static readonly float[] BeatSamples = new float[512];
    /// <summary>
    /// Indexed in step with Heartbeats: slot i always gets HeartbeatNames[i], which is the order
    /// the crossfade walks through as strength rises.
    /// </summary>
    static readonly string[] HeartbeatNames = { "heartbeat_slow_0","heartbeat_slow_reverb","heartbeat_fast_0","heartbeat_fast_reverb" };
    static readonly string[] AstralSounds = { "VM_Delirium_FateEcho","VM_Delirium_Prophetic_Omen","VM_Delirium_Rune_Warp","VM_Delirium_Time_Echo" };
    /// <summary>
    /// Holds the indices into AstralSounds not yet played, so Delirium goes through all four before
    /// any repeats.
    /// </summary>
    static readonly List<int> AstralBag = new();
    /// <summary>
    /// Played maps each clip to the time before which it may not play again.
    /// </summary>
    static readonly Dictionary<AudioClip,float> Played = new(); static TranceType Current; static float NextNative;
    /// <summary>
    /// WasActive, Current and PreferNative together decide when Tick must reload the clips;
    /// PreviousClip and GlobalCooldown gate Play.
    /// </summary>
    static bool WasActive; static AudioClip NativeAmbient,EitrExplosionClip; static bool PreferNative;
    static AudioClip PreviousClip; static float GlobalCooldown;

    /// <summary>
    /// Builds the rig only once; the Root check makes repeated calls cheap, and Clear nulls Root so
    /// the next call rebuilds.
    /// </summary>
    static void Ensure()
    {
        if (Root) return;
        Root = new GameObject("VikingMushrooms.LocalAudio");
        Bed = Root.AddComponent<AudioSource>(); Event = Root.AddComponent<AudioSource>();
        var drumObject = new GameObject("VM.DeepWarDrum");
        drumObject.transform.SetParent(Root.transform,false);
        // The drum lives on its own child object, so the low-pass and reverb filters added to it
        // shape only the drum and not the sources on Root.
        Drum = drumObject.AddComponent<AudioSource>(); Drum.playOnAwake=false; Drum.spatialBlend=0f; Drum.volume=0f;
        var low = drumObject.AddComponent<UnityEngine.AudioLowPassFilter>();
        low.cutoffFrequency=1400f; low.lowpassResonanceQ=1f;
        var reverb = drumObject.AddComponent<UnityEngine.AudioReverbFilter>();
        reverb.reverbPreset=UnityEngine.AudioReverbPreset.User; reverb.dryLevel=-300f; reverb.room=-2000f;
        reverb.roomHF=-3000f; reverb.decayTime=2.8f; reverb.decayHFRatio=.35f; reverb.reflectionsLevel=-2200f; reverb.reverbLevel=-1700f;
        Bed.playOnAwake=false; Event.playOnAwake=false; Bed.spatialBlend=Event.spatialBlend=0f;
        // All four heartbeat layers start silent; only Tick ever raises their volume, by easing.
        Heartbeats = new AudioSource[4];
        for (var index = 0; index < Heartbeats.Length; index++)
        {
            var source = Root.AddComponent<AudioSource>();
            source.playOnAwake=false; source.loop=true; source.spatialBlend=0f; source.volume=0f;
            Heartbeats[index] = source;
        }
        Bed.loop=true; Bed.volume=0f; Event.volume=0f;
        // If the vanilla prefab or its AudioSource can't be found, the sources keep their default
        // output.
        var vanilla = ZNetScene.instance ? ZNetScene.instance.GetPrefab("sfx_Potion_eitr_minor") : null;
        // Route the mod's 2D audio through the vanilla potion sound's mixer group.
        var source2D = vanilla ? vanilla.GetComponentInChildren<AudioSource>(true) : null;
    if (source2D) { Bed.outputAudioMixerGroup=Event.outputAudioMixerGroup=source2D.outputAudioMixerGroup; Drum.outputAudioMixerGroup=source2D.outputAudioMixerGroup; foreach(var source in Heartbeats) source.outputAudioMixerGroup=source2D.outputAudioMixerGroup; }
    }
    /// <summary>
    /// Null means the trance has no bundled loop; unlisted trances, Delirium among them, fall to
    /// the default name, though Tick leaves the Delirium bed empty.
    /// </summary>
    static string Loop(TranceType t) => t switch { TranceType.Berserksgangr=>"VM_Berserk_WarHeartbeat_Loop", TranceType.VisionOfHel=>"VM_Hel_AncestorWhisper_Loop", TranceType.EitrOverload=>null, TranceType.JotunnBlood=>null, TranceType.AshBody=>"VM_Ash_ColdWind_Loop", _=>"VM_Delirium_RitualCircle_Loop" };

    internal static void Tick(PlayerTranceState s, float strength)
    {
        // Turning off phantom audio, or setting intensity or volume to zero, destroys the rig and
        // resets all cooldowns instead of just muting.
        if (!ModConfig.B("Visual.EnablePhantomAudio") || ModConfig.F("Visual.HallucinationIntensity")<=0 || ModConfig.F("Audio.Volume")<=0) { Clear(); return; }
        Ensure();
        if (s.ActiveTrance == TranceType.Delirium) DeliriumAudioEnvironment.Tick(); else DeliriumAudioEnvironment.Clear();
        // Reload branch: runs on first activation, on a trance change and when PreferValheimAssets
        // is toggled. It schedules the first ambient event 4 seconds out and the first drum 1
        // second out, and fetches a native ambient only for trances other than Delirium, Eitr and
        // Jotunn. The Bed gets its bundled loop only when neither a native ambient nor an
        // exclusion applies, and only Berserksgangr loads the heartbeat layers, which start
        // playing silently.
        if (!WasActive || Current!=s.ActiveTrance || PreferNative!=ModConfig.B("Visual.PreferValheimAssets")) { Current=s.ActiveTrance; WasActive=true; NextNative=Time.time+4; PreferNative=ModConfig.B("Visual.PreferValheimAssets"); NativeAmbient=Current is TranceType.Delirium or TranceType.EitrOverload or TranceType.JotunnBlood ? null : FxAssets.NativeSound(Current, null); Bed.Stop(); Drum.Stop(); NextDrum=Time.time+1; Drum.clip= Current is TranceType.Berserksgangr ? FxAssets.Wave("VM_Norse_FrameDrum_Hit") : null; Bed.clip=Current is TranceType.Delirium or TranceType.Berserksgangr or TranceType.EitrOverload or TranceType.JotunnBlood || NativeAmbient ? null : FxAssets.Wave(Loop(Current)); for(var index=0;index<Heartbeats.Length;index++){var source=Heartbeats[index];source.Stop();source.volume=0;source.clip=Current==TranceType.Berserksgangr?FxAssets.Wave(HeartbeatNames[index]):null;if(source.clip)source.Play();} if (Bed.clip) Bed.Play(); }
        // Ambience follows the preview strength, or the configured intensity times the hallucination strength.
        var volume = ModConfig.F("Audio.Volume") * (VisualFxLab.Preview ? strength : ModConfig.F("Visual.HallucinationIntensity") * HallucinationSystem.Strength(s));
        // heartbeat runs from 0 to 3 and marks a position among the four layers; at strength .5 it
        // is 1.5, so layers 1 and 2 each target half weight and layers 0 and 3 none.
        var heartbeat = Mathf.Clamp01(strength)*3f;
        for(var index=0;index<Heartbeats.Length;index++)
        {
            // Two adjacent layers: low/high variants fade and play serially across the trance.
            var target = Current==TranceType.Berserksgangr ? Mathf.Max(0f,1f-Mathf.Abs(heartbeat-index)) : 0f;
            // Volume changes by at most .12 per real second, so a layer going from silent to .65
            // takes over five seconds and the crossfade lags behind strength.
            Heartbeats[index].volume = Mathf.MoveTowards(Heartbeats[index].volume, volume*.65f*target, Time.unscaledDeltaTime*.12f);
        }
        // The layer nearest the heartbeat position is sampled; at a position of 1.2 that is layer
        // 1.
        var active = Mathf.Clamp(Mathf.RoundToInt(heartbeat), 0, 3);
        var activeSource = Heartbeats[active];
        var level = 0f;
        // Reads 512 samples at the layer's playhead, with the offset held at least 256 samples
        // before the clip's end, and keeps the largest absolute sample as level; without a playing
        // clip, level stays 0.
        if(activeSource.clip && activeSource.isPlaying && activeSource.clip.GetData(BeatSamples,Mathf.Min(activeSource.timeSamples,Mathf.Max(0,activeSource.clip.samples-256))))
            foreach(var sample in BeatSamples) level = Mathf.Max(level,Mathf.Abs(sample));
        // Peaks of .25 or more give a full pulse; the value moves at most 8 per unscaled second,
        // so outside Berserksgangr it falls to 0 within a fraction of a second.
        BerserkPulse=Mathf.MoveTowards(BerserkPulse,Mathf.Clamp01(level*4),Time.unscaledDeltaTime*8);
        // A Norse frame drum struck at irregular intervals rather than a constant track element.
        if (Current==TranceType.Berserksgangr && Drum.clip && Time.time>=NextDrum && !Drum.isPlaying)
        { NextDrum=Time.time+UnityEngine.Random.Range(2.6f,4.4f); Drum.pitch=UnityEngine.Random.Range(.40f,.48f); Drum.volume=volume*Mathf.Lerp(.16f,.38f,strength)*UnityEngine.Random.Range(.85f,1f); Drum.Play(); }
        // While a strike rings, its jittered start volume drifts toward the unjittered target at
        // .15 per second. Strikes come 2.6 to 4.4 seconds apart, counted from each strike, and are
        // pitched down to between .40 and .48.
        if (Drum.isPlaying) Drum.volume=Mathf.MoveTowards(Drum.volume, volume*Mathf.Lerp(.16f,.38f,strength),Time.unscaledDeltaTime*.15f);
        // Bed volume targets .15 to .45 of the overall volume as strength goes from 0 to 1.
        Bed.volume = Mathf.MoveTowards(Bed.volume, volume * (.15f + strength*.30f), Time.unscaledDeltaTime * .30f);
        // Berserksgangr raises the bed pitch from .8 to 1.45 across the strength range, while
        // other trances only span .95 to 1.05.
        Bed.pitch = Current==TranceType.Berserksgangr ? .8f+strength*.65f : .95f+strength*.10f;
        // Ambient events wait for their deadline and for a free Event channel, so a running
        // one-shot or rupture delays them.
        if (Time.time < NextNative || Event.isPlaying) return;
        // Integer arguments select the integer Random.Range, so the next attempt comes a whole 12
        // to 21 seconds later.
        NextNative = Time.time+UnityEngine.Random.Range(12,22);
        if(Current==TranceType.Delirium)
        {
            // The bag refills only when empty, and each pick removes its index even if the clip
            // fails to load, so every astral sound is tried once per cycle.
            if(AstralBag.Count==0) for(var index=0;index<AstralSounds.Length;index++) AstralBag.Add(index);
            var selected=UnityEngine.Random.Range(0,AstralBag.Count);
            var clip=FxAssets.Wave(AstralSounds[AstralBag[selected]]);
            AstralBag.RemoveAt(selected);
            if(clip) Play(clip,volume*.40f,true);
        }
        else if(NativeAmbient) Play(NativeAmbient,volume*.40f,true);
    }
    // A brief event from the current trance's native sounds, falling back to the bundled clip.
    internal static void OneShot(string fallback,float scale=1,bool native=true)
    {
        // Same enable gate as Tick, but here a disabled state only skips the sound instead of
        // destroying the rig.
        if (!ModConfig.B("Visual.EnablePhantomAudio") || ModConfig.F("Visual.HallucinationIntensity")<=0 || ModConfig.F("Audio.Volume")<=0) return;
        // A one-shot is dropped, not queued, while Event is busy.
        Ensure(); if (Event.isPlaying) return;
        // With native set, the current screen profile's native sound is tried first; passing false
        // goes straight to the bundled clip named by fallback.
        var clip = native?FxAssets.NativeSound(TranceScreenProfile.Current,fallback):null;
        if(!clip) clip = FxAssets.Wave(fallback);
        // Volume is global volume times hallucination intensity, potency and scale, clamped to 1
        // in Play, which may still refuse the clip through its cooldowns.
        if(clip) Play(clip,ModConfig.F("Audio.Volume")*ModConfig.F("Visual.HallucinationIntensity")*VisualFxLab.Potency*scale,true);
    }
    /// <summary>
    /// Every event except the rupture passes through here; a clip plays only after the global
    /// cooldown and its own per-clip cooldown have both run out.
    /// </summary>
    static void Play(AudioClip clip,float volume,bool peripheral)
    {
        if(Time.time<GlobalCooldown || (Played.TryGetValue(clip,out var nextTime)&&Time.time<nextTime)) return;
        // The same clip asked for twice in a row is never played; the request instead starts a
        // fresh global pause and forgets the previous clip, so a later request can succeed.
        if(PreviousClip==clip) { GlobalCooldown=Time.time+UnityEngine.Random.Range(8,15); PreviousClip=null; return; }
        PreviousClip=clip;
        // Integer ranges again: a played clip is locked for 22 to 39 whole seconds, and all events
        // for 8 to 14.
        Played[clip]=Time.time+UnityEngine.Random.Range(22,40);
        GlobalCooldown=Time.time+UnityEngine.Random.Range(8,15);
        Event.clip=clip;
        Event.volume=Mathf.Clamp01(volume);
        // Peripheral sounds go to a random side at a pan of .65 rather than to the centre.
        Event.panStereo=peripheral?(UnityEngine.Random.value<.5f?-.65f:.65f):0f;
        Event.pitch=UnityEngine.Random.Range(.92f,1.02f); Event.Play();
    }
    /// <summary>
    /// Bypasses Play's cooldowns and cuts off whatever Event is playing, so the blast is always
    /// heard when a clip exists.
    /// </summary>
    internal static void EitrRupture()
    {
        if (!ModConfig.B("Visual.EnablePhantomAudio") || ModConfig.F("Visual.HallucinationIntensity")<=0 || ModConfig.F("Audio.Volume")<=0) return;
        Ensure();
        // The first non-null ZSFX clip from the first prefab that has one is cached, and Clear
        // does not reset it, so the search repeats only while no clip has been found.
        if (EitrExplosionClip==null && ZNetScene.instance)
        {
            // Take a clip from the lightning staff hit, else from the fireball staff explosion.
            foreach(var name in new[]{"fx_lightningstaffprojectile_hit","fx_fireball_staff_explosion"}) { var prefab=ZNetScene.instance.GetPrefab(name); if(!prefab)continue; foreach(var sfx in prefab.GetComponentsInChildren<ZSFX>(true)) foreach(var candidate in sfx.m_audioClips) if(candidate && !EitrExplosionClip) { EitrExplosionClip=candidate; break; } if(EitrExplosionClip) break; }
        }
        var clip=EitrExplosionClip;
        if(!clip) return;
        // Pitch and pan are reset because Play leaves random values on the shared Event source.
        Event.Stop(); Event.loop=false; Event.clip=clip; Event.pitch=1; Event.panStereo=0;
        Event.volume=Mathf.Clamp01(ModConfig.F("Audio.Volume")*ModConfig.F("Visual.HallucinationIntensity")*VisualFxLab.Potency); Event.Play();
    }
    /// <summary>
    /// Stops and destroys the rig and resets every timer, cooldown and bag, so the next Tick
    /// rebuilds the sources and reruns the reload branch; BerserkPulse drops straight to 0.
    /// </summary>
    internal static void Clear()
    {
        DeliriumAudioEnvironment.Clear();
        if (Root) { Bed.Stop(); Event.Stop(); UnityEngine.Object.Destroy(Root); }
        Root=null;Drum=null;Event=null;Bed=null;Heartbeats=null;NativeAmbient=null;Current=TranceType.None;WasActive=false;BerserkPulse=NextDrum=0;Played.Clear();PreviousClip=null;GlobalCooldown=0;AstralBag.Clear();
    }
}
