// Stand-in for Valheim (assembly_valheim): the local player's centre messages and the game's language.
using System;
using UnityEngine;

public sealed class MessageHud
{
    public enum MessageType { Center = 2 }
}

public sealed class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    private void Awake()
    {
        if (!m_localPlayer) m_localPlayer = this;
    }

    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine("[" + type + "] " + msg);
}

public sealed class Localization
{
    public static Localization instance { get; } = new Localization();
    public static event Action OnLanguageChange;
    private string language = "English";

    public string GetSelectedLanguage() => language;

    /// <summary>The player's choice in Valheim's settings.</summary>
    public void SetLanguage(string value)
    {
        language = value;
        OnLanguageChange?.Invoke();
    }
}
