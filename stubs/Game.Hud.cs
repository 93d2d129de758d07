// Stand-in for the game's HUD classes (Hud, MessageHud, EnemyHud, DamageText), which can't be had here.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

/// <summary>
/// Each frame the hover name takes the hover text of the character or egg under the local player's
/// crosshair.
/// </summary>
public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public TMP_Text m_hoverName;
    private void Awake() => instance = this;
    private void Update() => UpdateCrosshair(Player.m_localPlayer, 0f);

    // The hover text of the creature or egg under the crosshair, or none.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        GameObject hover = player != null ? player.GetHoverObject() : null;
        Character character = hover != null ? hover.GetComponentInParent<Character>() : null;
        EggGrow egg = hover != null ? hover.GetComponent<EggGrow>() : null;
        m_hoverName.text = character != null ? character.GetHoverText() : egg != null ? egg.GetHoverText() : string.Empty;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public string LastMessage { get; private set; }
    public MessageType LastType { get; private set; }
    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showOnlyOnce = false, bool flashMessage = false)
    {
        LastType = type;
        // Only records the last message, unlike the game's HUD, which shows it; icon and flags are
        // ignored.
        LastMessage = amount > 0 ? text + " x" + amount : text;
    }
}

public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    private readonly HashSet<Character> m_huds = new HashSet<Character>();
    private void Awake() => instance = this;
    public void AddCharacterHud(Character c) => m_huds.Add(c);
    public void RemoveCharacterHud(Character c) => m_huds.Remove(c);
    public bool HaveHud(Character c) => m_huds.Contains(c);
}

public class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus }

    public static DamageText instance;
    public readonly List<(TextType Type, Vector3 Position, string Text)> m_shown = new List<(TextType, Vector3, string)>();
    private void Awake() => instance = this;
    public void ShowText(TextType type, Vector3 pos, string text, bool player = false) => m_shown.Add((type, pos, text));
}
