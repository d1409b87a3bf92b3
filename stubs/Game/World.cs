/*
 * Stand-in for the game's world services (not the game): the network session, scene and object views with their
 * key-value store and remote calls (all local here), the camera rig, the HUD and its bars, messages, the
 * environment manager with its day cycle, zones and their locations, heightmaps, water, trees, the ambient audio
 * manager, input buttons, the game version and small utilities, written from what the plug-in calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash of the text that is the same in every run (32-bit FNV-1a).</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked { uint h = 2166136261; foreach (char c in text) { h ^= c; h *= 16777619; } return (int)h; }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static string GetPrefabName(string name) { int i = name.IndexOf("(Clone)", StringComparison.Ordinal); return (i >= 0 ? name.Substring(0, i) : name).Trim(); }
}

public struct GameVersion
{
    public int m_major, m_minor, m_patch;
    public GameVersion(int major, int minor, int patch) { m_major = major; m_minor = minor; m_patch = patch; }
    public override string ToString() => m_major + "." + m_minor + "." + m_patch;
}

public static class Version
{
    /// <summary>The game version the stand-in plays: the one the plug-in was made against.</summary>
    public static GameVersion CurrentVersion { get; set; } = new GameVersion(1, 0, 20);
}

public static class Game
{
    public static float m_eitrRate = 1f;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    readonly long m_uid = 1L;
    DateTime m_start = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public long GetUID() => m_uid;
    /// <summary>The network time: the session's start plus the time played.</summary>
    public DateTime GetTime() => m_start.AddSeconds(Time.time);
    [MethodImpl(MethodImplOptions.NoInlining)] public void Shutdown(bool save = true) { ZNetScene.instance?.Shutdown(); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ShutdownWithoutSave(bool suspendDisconnect = false) { ZNetScene.instance?.Shutdown(); }
}

public class ZDO
{
    readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    long m_owner;
    public ZDO(long owner) { m_owner = owner; }
    public long GetOwner() => m_owner;
    public bool IsOwner() => ZNet.instance ? m_owner == ZNet.instance.GetUID() : true;
    public void Set(string name, string value) => m_values[name] = value;
    public void Set(string name, float value) => m_values[name] = value;
    public void Set(string name, int value) => m_values[name] = value;
    public string GetString(string name, string defaultValue = "") => m_values.TryGetValue(name, out object v) && v is string s ? s : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => m_values.TryGetValue(name, out object v) && v is float f ? f : defaultValue;
}

/// <summary>An object's network view: its key-value store and the remote calls it answers, all on this machine.</summary>
public class ZNetView : MonoBehaviour
{
    ZDO m_zdo;
    Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();
    void Awake() { m_zdo = new ZDO(ZNet.instance ? ZNet.instance.GetUID() : 1L); }
    protected internal override void OnCopied() { m_zdo = null; m_functions = new Dictionary<string, Delegate>(); }
    void OnDestroy() { m_zdo = null; }
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;
    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Unregister(string name) => m_functions.Remove(name);
    /// <summary>Runs the named call on the object's owner (here), with this machine as the sender.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!m_functions.TryGetValue(method, out Delegate f)) return;
        f.DynamicInvoke(new object[] { ZNet.instance ? ZNet.instance.GetUID() : 1L }.Concat(parameters).ToArray());
    }
    public void Destroy() => UnityEngine.Object.Destroy(gameObject);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    /// <summary>Registers every prefab by its name's hash.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs.Concat(m_nonNetViewPrefabs)) if (prefab) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }
    void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null;
    public void Destroy(GameObject go) { if (go) UnityEngine.Object.Destroy(go); }
    /// <summary>Leaving the world removes what was spawned in it; here that is every character.</summary>
    internal void Shutdown() { foreach (Character c in Character.GetAllCharacters().ToList()) if (c) UnityEngine.Object.Destroy(c.gameObject); }
}

/// <summary>The camera rig: each frame it places the camera behind and above the local player.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public Camera m_camera, m_skyCamera;
    public float m_distance = 4f, m_height = 1.8f, m_fov = 65f;
    /// <summary>Stand-in only: the free-fly camera is on.</summary>
    public static bool m_freeFly;
    void Awake() { instance = this; m_camera = GetComponent<Camera>(); if (m_camera) m_camera.fieldOfView = m_fov; }
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool InFreeFly() => m_freeFly;
    void LateUpdate() => UpdateCamera(Time.unscaledDeltaTime);
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateCamera(float dt)
    {
        if (!m_camera || !Player.m_localPlayer) return;
        GetCameraPosition(dt, out Vector3 pos, out Quaternion rot);
        m_camera.transform.SetPositionAndRotation(pos, rot);
        if (m_skyCamera) m_skyCamera.transform.rotation = rot;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Transform p = Player.m_localPlayer.transform;
        rot = Quaternion.LookRotation(p.forward);
        pos = p.position + Vector3.up * m_height - p.forward * m_distance;
    }
}

public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    float m_width;
    void Awake() { if (m_bar) m_width = m_bar.sizeDelta.x; }
    public void SetValue(float value) { if (m_bar) m_bar.sizeDelta = new Vector2(m_width * Mathf.Clamp01(value), m_bar.sizeDelta.y); }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public RectTransform m_statusEffectListRoot, m_statusEffectTemplate;
    public float m_statusEffectSpacing = 55f;
    public int m_effectsPerRow = 8;
    List<RectTransform> m_statusEffects = new List<RectTransform>();
    public RectTransform m_healthBarRoot, m_staminaBar2Root, m_eitrBarRoot, m_adrenalineBarRoot;
    public GuiBar m_healthBarFast, m_healthBarSlow, m_staminaBar2Fast, m_eitrBarFast;
    public TMP_Text m_healthText, m_staminaText, m_eitrText;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>Fills the bars from the local player's health, stamina and eitr.</summary>
    void Update()
    {
        Player p = Player.m_localPlayer; if (!p) return;
        if (m_healthBarFast) m_healthBarFast.SetValue(p.GetHealthPercentage());
        if (m_healthBarSlow) m_healthBarSlow.SetValue(p.GetHealthPercentage());
        if (m_staminaBar2Fast) m_staminaBar2Fast.SetValue(p.GetMaxStamina() > 0 ? p.GetStamina() / p.GetMaxStamina() : 0f);
        if (m_eitrBarFast) m_eitrBarFast.SetValue(p.GetMaxEitr() > 0 ? p.GetEitr() / p.GetMaxEitr() : 0f);
        if (m_eitrBarRoot) m_eitrBarRoot.gameObject.SetActive(p.GetMaxEitr() > 0f);
        if (m_healthText) m_healthText.text = Mathf.CeilToInt(p.GetHealth()).ToString();
        if (m_staminaText) m_staminaText.text = Mathf.CeilToInt(p.GetStamina()).ToString();
        if (m_eitrText) m_eitrText.text = Mathf.CeilToInt(p.GetEitr()).ToString();
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public TMP_Text m_messageCenterText;
    /// <summary>Stand-in only: the top-left messages shown, oldest first.</summary>
    public List<string> m_messages = new List<string>();
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public void ShowMessage(MessageType type, string text)
    {
        if (type == MessageType.Center && m_messageCenterText) m_messageCenterText.text = text; else m_messages.Add(text);
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public bool HasFocus() => false;
}

public static class Menu { public static bool IsVisible() => false; }
public static class InventoryGui { public static bool IsVisible() => false; }

public static class ZInput
{
    static readonly HashSet<string> down = new HashSet<string>();
    static ZInput() { Engine.Ticked += _ => down.Clear(); }
    /// <summary>Stand-in only: the host presses a button; it reads as pressed until this frame's updates are done.</summary>
    public static void Press(string name) => down.Add(name);
    public static bool GetButtonDown(string name) => down.Contains(name);
}

public class EnvSetup
{
    public string m_name = "", m_ambientList = "";
    public Color m_ambColorDay = Color.gray, m_ambColorNight = Color.black, m_sunColorDay = Color.white, m_sunColorNight = Color.gray;
    public Color m_fogColorDay = Color.white, m_fogColorNight = Color.black, m_fogColorSunDay = Color.white, m_fogColorSunNight = Color.gray;
    public float m_fogDensityDay = .001f, m_fogDensityNight = .001f, m_lightIntensityDay = 1.2f, m_lightIntensityNight, m_cloudOpacityDay = 1f, m_rainCloudAlpha, m_ambientVol = .3f;
    public AudioClip m_ambientLoop;
}

/// <summary>The day cycle and environments: a day lasts m_dayLengthSec, starting at noon.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public Light m_dirLight;
    public Renderer m_clouds;
    public float m_dayLengthSec = 1200f, m_startFraction = .5f;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public float GetDayFraction() => Mathf.Repeat(m_startFraction + Time.time / m_dayLengthSec, 1f);
    public static bool IsDaylight() { float f = instance ? instance.GetDayFraction() : .5f; return f > .25f && f < .75f; }
    /// <summary>The direction the sunlight travels: the sun rises in the east at a quarter day and sets in the west at three quarters.</summary>
    public Vector3 GetSunDirection() { float a = (GetDayFraction() - .25f) * Mathf.PI * 2f; return -new Vector3(Mathf.Cos(a), Mathf.Sin(a), .25f).normalized; }
}

public class ZoneSystem : MonoBehaviour
{
    public class ZoneLocation { public string m_name = "", m_prefabName = ""; public SoftReferenceableAssets.SoftReference<GameObject> m_prefab; }
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    public ZoneLocation[] m_locations = new ZoneLocation[0];
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
}

public class Heightmap : MonoBehaviour
{
    [Flags] public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
    static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public Material m_material;
    void Awake() => s_heightmaps.Add(this);
    void OnDestroy() => s_heightmaps.Remove(this);
    public static List<Heightmap> GetAllHeightmaps() => s_heightmaps;
    /// <summary>The colour a biome is painted with in the terrain's vertex colours.</summary>
    public static Color32 GetBiomeColor(Biome biome) => biome switch
    {
        Biome.Swamp => new Color32(255, 0, 0, 0), Biome.Mountain => new Color32(0, 255, 0, 0), Biome.BlackForest => new Color32(0, 0, 255, 0),
        Biome.Plains => new Color32(0, 0, 0, 255), Biome.AshLands => new Color32(255, 0, 0, 255), Biome.DeepNorth => new Color32(0, 255, 0, 0),
        Biome.Mistlands => new Color32(0, 0, 255, 255), _ => new Color32(0, 0, 0, 0)
    };
}

public class WaterVolume : MonoBehaviour
{
    public static List<WaterVolume> Instances { get; } = new List<WaterVolume>();
    public MeshRenderer m_waterSurface;
    void Awake() => Instances.Add(this);
    void OnDestroy() => Instances.Remove(this);
    /// <summary>The surface height at a point: the surface object's height (waves are not modelled).</summary>
    public float GetWaterSurface(Vector3 point, float waveFactor = 1f) => m_waterSurface ? m_waterSurface.transform.position.y : ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30f;
}

public class Water : MonoBehaviour
{
    public static List<Water> Instances { get; } = new List<Water>();
    void Awake() => Instances.Add(this);
    void OnDestroy() => Instances.Remove(this);
}

public class TreeBase : MonoBehaviour { }

public class AudioMan : MonoBehaviour
{
    public class BiomeAmbients { public string m_name = ""; public Heightmap.Biome m_biome; public List<AudioClip> m_randomAmbientClips = new List<AudioClip>(), m_randomAmbientClipsDay = new List<AudioClip>(), m_randomAmbientClipsNight = new List<AudioClip>(); }
    public static AudioMan instance;
    public UnityEngine.Audio.AudioMixerGroup m_ambientMixer;
    public GameObject m_lavaLoopPrefab;
    public List<AudioClip> m_randomLavaNoises = new List<AudioClip>();
    public List<BiomeAmbients> m_randomAmbients = new List<BiomeAmbients>();
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
}
