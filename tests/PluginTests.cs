/*
 * Runs the noise-suppression plugin end to end inside a fresh PluginHost per test, disposed by
 * `using` at the end of each test. The tests check config binding and Harmony patching, attachment
 * to game voice for both mic types, live config changes, the audio-settings mic test and the F9
 * panel. They share static state: the plugin's config entries, PluginHost.Manager and
 * SemiFunc.LocaleCode.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Photon.Voice;
using Photon.Voice.Unity;
using UnityEngine;
using Xunit;
using static Lorrato.RepoNoiseSuppression.Tests.Signal;

namespace Lorrato.RepoNoiseSuppression.Tests
{
    public class PluginTests
    {
        [Fact]
        public void Start_BindsConfig_TurnsSavedPreviewOff_LoadsCore_PatchesAndRebuildsHost()
        {
            // The saved config turns preview on and sets strength 40. Strength 40 is kept, but
            // preview must come back off; keys absent from the text must take their defaults.
            using var host = new PluginHost("[2. Microphone Test]\nEnableMicrophonePreview = true\n[1. General]\nSuppressionStrength = 40\n");

            Assert.True(RepoNoiseSuppressionPlugin.EnableNoiseSuppressionConfig.Value);
            Assert.Equal(40, RepoNoiseSuppressionPlugin.SuppressionStrengthConfig.Value);
            Assert.True(RepoNoiseSuppressionPlugin.PreserveVoiceQualityConfig.Value);
            Assert.False(RepoNoiseSuppressionPlugin.EnableDebugLoggingConfig.Value);
            Assert.Equal(KeyCode.F9, RepoNoiseSuppressionPlugin.ToggleUiKeyConfig.Value);
            Assert.False(RepoNoiseSuppressionPlugin.EnableMicrophonePreviewConfig.Value);
            // Reading the file proves the forced-off preview was written back to disk, not only
            // changed in memory.
            Assert.Contains("EnableMicrophonePreview = False", File.ReadAllText(host.ConfigPath));
            Assert.True(NativeRnnoise.IsAvailable);
            Assert.True(Harmony.HasAnyPatches(RepoNoiseSuppressionPlugin.PluginGuid));

            VoicePipelineManager first = PluginHost.Manager;
            Assert.Equal(40, first.ActiveEngine.SuppressionStrength);
            Assert.NotNull(first.GetComponent<NoiseSuppressionSettingsUI>());

            // Destroying the manager and running one frame must yield a different, non-null
            // manager, so the host is rebuilt rather than lost.
            Object.Destroy(first.gameObject);
            UnityHost.Frame(0.02f);
            Assert.NotNull(PluginHost.Manager);
            Assert.NotSame(first, PluginHost.Manager);
        }

        /// <summary>
        /// Photon mics produce LocalVoiceAudioShort and Unity mics LocalVoiceAudioFloat, so both
        /// sample paths are covered.
        /// </summary>
        [Theory]
        [InlineData(Recorder.MicType.Photon, typeof(LocalVoiceAudioShort))]
        [InlineData(Recorder.MicType.Unity, typeof(LocalVoiceAudioFloat))]
        public void GameVoice_IsDenoised_WithWebRtcNsBypassedUntilRecordingStops(Recorder.MicType micType, System.Type voiceType)
        {
            using var host = new PluginHost();
            var (recorder, dsp, sent) = PluginHost.StartVoice(micType);
            Assert.IsType(voiceType, recorder.Voice);
            Assert.True(PluginHost.Manager.IsAttachedToGameVoice);
            Assert.True(PluginHost.Manager.IsWebRtcNsBypassed);
            Assert.False(dsp.NoiseSuppression);
            Assert.Equal("Test Mic", PluginHost.Manager.ActiveMicrophoneDevice);

            // This is one second of noise at PluginHost.Rate.
            float[] noise = Noise(PluginHost.Rate, 0.05f);
            PluginHost.Feed(noise);

            // Output length must equal input length, so no samples are dropped or held back.
            Assert.Equal(noise.Length, sent.Count);
            // Only the second half is measured, so early output is not judged; it must fall below
            // 30% of the input's RMS.
            Assert.True(Rms(sent.Skip(noise.Length / 2)) < 0.3f * Rms(noise.Skip(noise.Length / 2)));
            // One second of input yields 100 frames, so each frame is a hundredth of Rate.
            Assert.Equal(100, PluginHost.Manager.ActiveEngine.GetTelemetrySnapshot().TotalFramesProcessed);

            // Stopping the recorder must detach the pipeline and hand noise suppression back to
            // the recorder's DSP.
            recorder.StopRecording();
            Assert.False(PluginHost.Manager.IsAttachedToGameVoice);
            Assert.False(PluginHost.Manager.IsWebRtcNsBypassed);
            Assert.True(dsp.NoiseSuppression);
        }

        [Fact]
        public void ConfigChanges_ReachTheEngine_AndStrengthZeroOrDisabledSendsTheOriginal()
        {
            using var host = new PluginHost();
            var (_, _, sent) = PluginHost.StartVoice(Recorder.MicType.Unity);
            RnnoiseDspEngine engine = PluginHost.Manager.ActiveEngine;
            float[] noise = Noise(PluginHost.Block * 5, 0.05f);

            // Config changes reach the engine at once, with no frame in between, and strength 0
            // with quality off must send the input unchanged.
            RepoNoiseSuppressionPlugin.SuppressionStrengthConfig.Value = 0;
            RepoNoiseSuppressionPlugin.PreserveVoiceQualityConfig.Value = false;
            Assert.Equal(0, engine.SuppressionStrength);
            Assert.False(engine.PreserveVoiceQuality);
            PluginHost.Feed(noise);
            Assert.Equal(noise, sent);

            RepoNoiseSuppressionPlugin.SuppressionStrengthConfig.Value = 85;
            // Strength is raised to 85 first, so the unchanged output below comes from the disable
            // switch alone.
            RepoNoiseSuppressionPlugin.EnableNoiseSuppressionConfig.Value = false;
            Assert.False(engine.EnableNoiseSuppression);
            // Clearing makes the comparison cover only the second feed.
            sent.Clear();
            PluginHost.Feed(noise);
            Assert.Equal(noise, sent);
        }

        [Fact]
        public void AudioSettingsPage_RunsTheMicTest_PlaysProcessedMic_AndClosingStopsIt()
        {
            using var host = new PluginHost();
            var page = new GameObject("Audio Settings").AddComponent<MenuPageSettingsAudio>();
            // Feeding one silent block with the page present is enough to mark the menu open and
            // the menu mic active.
            PluginHost.Feed(new float[PluginHost.Block]);
            Assert.True(VoiceHarmonyPatches.IsAudioSettingsMenuOpen());
            Assert.True(PluginHost.Manager.IsMenuMicActive);

            RepoNoiseSuppressionPlugin.EnableMicrophonePreviewConfig.Value = true;
            float[] noise = Noise(PluginHost.Rate, 0.05f);
            float[] played = PluginHost.Feed(noise);

            Assert.Equal(noise.Length, played.Length);
            float playedRms = Rms(played.Skip(noise.Length / 2));
            // The lower bound proves something audible was played, and the upper bound proves it
            // was denoised.
            Assert.InRange(playedRms, 1e-5f, 0.3f * Rms(noise));

            Object.Destroy(page.gameObject);
            UnityHost.Frame(0.02f);
            Assert.False(VoiceHarmonyPatches.IsAudioSettingsMenuOpen());
            Assert.False(PluginHost.Manager.IsMenuMicActive);
            // The panel came with the page, not the hotkey, so the mic test goes off with it.
            Assert.False(RepoNoiseSuppressionPlugin.EnableMicrophonePreviewConfig.Value);
            // Closing the page must leave no AudioSource behind.
            Assert.Empty(Object.FindObjectsOfType<AudioSource>());
        }

        [Fact]
        public void Panel_OpensWithF9_ShowsEachState_SetsStrength_AndCyclesLanguage()
        {
            using var host = new PluginHost();
            SemiFunc.LocaleCode = "en";
            UnityHost.Frame(0.02f);
            // Nothing is drawn until F9 is pressed.
            Assert.Empty(UnityHost.Drawn);

            UnityHost.PressKey(KeyCode.F9);
            UnityHost.Frame(0.02f);
            AssertDrawn("Operating Status: STANDBY");

            var (recorder, _, _) = PluginHost.StartVoice(Recorder.MicType.Photon);
            UnityHost.Frame(0.02f);
            AssertDrawn("Operating Status: ACTIVE (In-Game VC Connected)");
            AssertDrawn("WebRTC Double-NS: Bypassed");

            UnityHost.Click("50%");
            UnityHost.Frame(0.02f);
            Assert.Equal(50, RepoNoiseSuppressionPlugin.SuppressionStrengthConfig.Value);
            Assert.Equal(50, PluginHost.Manager.ActiveEngine.SuppressionStrength);

            // Two frames pass after the toggle before the status is checked.
            UnityHost.Click("Enable Noise Suppression");
            UnityHost.Frame(0.02f);
            UnityHost.Frame(0.02f);
            AssertDrawn("Operating Status: BYPASSED");

            // Re-enabling, stopping voice and opening the audio page leaves the mic test as the
            // only active source.
            UnityHost.Click("Enable Noise Suppression");
            recorder.StopRecording();
            new GameObject("Audio Settings").AddComponent<MenuPageSettingsAudio>();
            UnityHost.Frame(0.02f);
            UnityHost.Frame(0.02f);
            AssertDrawn("Operating Status: ACTIVE (Audio Settings Mic Test)");

            // Clicking the current language label advances to the next one, so each step clicks
            // labels[i - 1] and expects labels[i], wrapping from EN back to AUTO(EN).
            string[] labels = { "AUTO(EN)", "JP", "EN", "AUTO(EN)" };
            for (int i = 1; i < labels.Length; i++)
            {
                UnityHost.Click(labels[i - 1]);
                UnityHost.Frame(0.02f);
                UnityHost.Frame(0.02f);
                AssertDrawn("[" + labels[i] + "]");
            }
            // Resetting the static locale keeps this test from affecting later ones.
            SemiFunc.LocaleCode = null;
        }

        /// <summary>
        /// Passes when any drawn line contains the text as a substring.
        /// </summary>
        private static void AssertDrawn(string text) => Assert.Contains(UnityHost.Drawn, line => line.Contains(text));
    }
}
