// Stand-in for the game's own classes that the plugin reaches: SemiFunc's language code and the
// audio settings menu page. The host sets the code and opens the page by creating it; destroying
// the page closes it.
using System.Runtime.CompilerServices;
using UnityEngine;

public static class SemiFunc
{
    /// <summary>Host side: the game's language code, null until the game has one.</summary>
    public static string LocaleCode { get; set; }

    public static string LocaleGetCode() => LocaleCode;
}

public class MenuPageSettingsAudio : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
    }
}
