// Stand-in for the game's camera, localization and console classes (GameCamera, Localization), which can't be had here.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    private Camera m_camera;
}

public class Localization
{
    private Dictionary<string, string> m_translations = new Dictionary<string, string>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddWord(string key, string text) => m_translations[key] = text;
}
