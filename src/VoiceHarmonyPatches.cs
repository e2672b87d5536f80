using HarmonyLib;
using Photon.Voice.Unity;

namespace Lorrato.RepoNoiseSuppression
{
    /// <summary>
    /// Applied by the plugin with PatchAll(typeof(VoiceHarmonyPatches)) and removed by UnpatchSelf.
    /// Hands the Photon Recorder's local voice to the pipeline and tracks the game's audio settings
    /// page.
    /// </summary>
    [HarmonyPatch]
    public static class VoiceHarmonyPatches
    {
        /// <summary>
        /// Compared with Unity's ==, so a page destroyed without its OnDestroy reaching the patch
        /// still reads as closed.
        /// </summary>
        private static MenuPageSettingsAudio _openAudioPage;

        public static bool IsAudioSettingsMenuOpen() => _openAudioPage != null;

        [HarmonyPatch(typeof(Recorder), "CreateLocalVoiceAudioAndSource")]
        [HarmonyPostfix]
        private static void RecorderVoiceCreatedPostfix(Recorder __instance)
        {
            // The Recorder leaves Voice null when it could not open a microphone.
            if (__instance.Voice != null)
            {
                VoicePipelineManager.Instance?.AttachToGameVoice(__instance, __instance.Voice);
            }
        }

        [HarmonyPatch(typeof(Recorder), "RemoveVoice")]
        [HarmonyPostfix]
        private static void RecorderVoiceRemovedPostfix(Recorder __instance)
        {
            VoicePipelineManager.Instance?.DetachFromGameVoice(__instance);
        }

        [HarmonyPatch(typeof(MenuPageSettingsAudio), "Start")]
        [HarmonyPostfix]
        private static void AudioSettingsOpenedPostfix(MenuPageSettingsAudio __instance)
        {
            _openAudioPage = __instance;
        }

        [HarmonyPatch(typeof(MenuPageSettingsAudio), "OnDestroy")]
        [HarmonyPostfix]
        private static void AudioSettingsClosedPostfix(MenuPageSettingsAudio __instance)
        {
            if (_openAudioPage == __instance)
            {
                _openAudioPage = null;
            }
        }
    }
}
