// Stand-in for the game's camera, localization, audio, file and session classes (GameCamera, Localization,
// LocalizationManager, Utils, FileHelpers, AudioMan, Version, Game), which can't be had here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private Camera m_camera;
    private Quaternion m_tilt = Quaternion.identity;

    private void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
    }

    private void LateUpdate() => ApplyCameraTilt(Player.m_localPlayer, Time.deltaTime);

    // Tilts the camera with the player's body, so a mount's lean reaches the view.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyCameraTilt(Player player, float dt)
    {
        if (player == null) return;
        m_tilt = player.transform.rotation;
        transform.rotation = m_tilt;
    }
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    private string m_language = "English";
    private Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddWord(string key, string text) => m_translations[key] = text;

    // Replaces every "$token" with its translation; unknown tokens are left as they are.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        System.Text.StringBuilder result = new System.Text.StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] != '$') { result.Append(text[i++]); continue; }
            int end = i + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            string key = text.Substring(i + 1, end - i - 1);
            result.Append(m_translations.TryGetValue(key, out string word) ? word : text.Substring(i, end - i));
            i = end;
        }
        return result.ToString();
    }
}

// Stand-in for a localization helper library: Load reads the calling plug-in's embedded translations
// ("<anything>.translations.<Language>.yml", "key: text" lines) for the game's selected language, English
// when there are none for it, and adds each word to the game's localization as the game adds its own.
namespace LocalizationManager
{
    public static class Localizer
    {
        private static readonly Action<Localization, string, string> AddWord =
            HarmonyLib.AccessTools.MethodDelegate<Action<Localization, string, string>>(HarmonyLib.AccessTools.DeclaredMethod(typeof(Localization), "AddWord"));

        public static bool Loaded { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Load()
        {
            System.Reflection.Assembly plugin = System.Reflection.Assembly.GetCallingAssembly();
            string[] names = plugin.GetManifestResourceNames();
            string name = names.FirstOrDefault(n => n.EndsWith(".translations." + Localization.instance.GetSelectedLanguage() + ".yml", StringComparison.Ordinal))
                ?? names.FirstOrDefault(n => n.EndsWith(".translations.English.yml", StringComparison.Ordinal));
            if (name != null)
            {
                using StreamReader reader = new StreamReader(plugin.GetManifestResourceStream(name));
                foreach (KeyValuePair<string, string> word in new YamlDotNet.Serialization.Deserializer().Deserialize<Dictionary<string, string>>(reader))
                    AddWord(Localization.instance, word.Key, word.Value);
            }
            Loaded = true;
        }
    }
}

public static class FileHelpers
{
    public enum FileSource { Auto, Local, Cloud }
}

public static class Utils
{
    public static string SaveDataRoot = Path.Combine(Path.GetTempPath(), "gamedata");

    // "Boar(Clone)" and "Boar (1)" both name the prefab "Boar".
    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOfAny(new[] { '(', ' ' });
        return cut >= 0 ? name.Substring(0, cut) : name;
    }

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return (float)Math.Sqrt(dx * dx + dz * dz);
    }

    public static string GetSaveDataPath(FileHelpers.FileSource source) => SaveDataRoot;
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixer m_masterMixer;
    private static float s_sfxVolume = 1f;

    private void Awake() => instance = this;
    public static float GetSFXVolume() => s_sfxVolume;
    public static void SetSFXVolume(float volume) => s_sfxVolume = volume;
}

// The game's version. Being in the global namespace it also hides System.Version, so it parses and
// prints "major.minor.patch" strings the same way for code that names a version by text.
public class Version
{
    public static int CurrentMajor = 1, CurrentMinor = 0, CurrentPatch = 0;
    public readonly int Major, Minor, Patch;

    public Version(int major, int minor, int patch) { Major = major; Minor = minor; Patch = patch; }
    public Version(string text)
    {
        string[] parts = (text ?? string.Empty).Split('.');
        int Part(int i) => i < parts.Length && int.TryParse(parts[i], out int n) ? n : 0;
        Major = Part(0); Minor = Part(1); Patch = Part(2);
    }

    public static string GetVersionString(bool withBuild = false) => new Version(CurrentMajor, CurrentMinor, CurrentPatch).ToString();
    public override string ToString() => Major + "." + Minor + "." + Patch;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;

    private void Awake() => instance = this;
}
