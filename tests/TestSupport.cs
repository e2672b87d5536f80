/*
 * Starts the plugin in a temporary game folder with one connected microphone, starts a voice
 * recorder with WebRTC noise suppression on, and feeds microphone audio one 20 ms block per host
 * frame, collecting what every AudioSource plays. Signal builds seeded test audio and measures its
 * RMS. The constructor changes the process's current directory, so Dispose must run to exit the
 * game, restore the directory and delete the folder. Because of that shared state, tests run one
 * at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lorrato.RepoNoiseSuppression;
using Photon.Voice;
using Photon.Voice.Unity;
using UnityEngine;
using Xunit;

// The plugin, the pipeline and the stand-in host keep static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lorrato.RepoNoiseSuppression.Tests
{
    /// <summary>
    /// Starts the plugin as BepInEx does, in a game folder of its own, with one microphone
    /// connected; Dispose exits the game.
    /// </summary>
    internal sealed class PluginHost : IDisposable
    {
        public const int Rate = 48000;
        /// <summary>
        /// 48000 / 50 = 960 samples, which is 20 ms at 48 kHz and matches the 0.02 s frame step in
        /// Feed.
        /// </summary>
        public const int Block = Rate / 50;
        private readonly string _previousDirectory = Directory.GetCurrentDirectory();
        private readonly string _gameDirectory = Directory.CreateTempSubdirectory("rns-test").FullName;

        public PluginHost(string savedConfig = null)
        {
            Directory.SetCurrentDirectory(_gameDirectory);
            // The saved config is written before the plugin component is added, under the
            // temporary folder rather than the real working directory.
            if (savedConfig != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
                File.WriteAllText(ConfigPath, savedConfig);
            }
            Microphone.Connect("Test Mic", Rate, 1);
            new GameObject("BepInEx_Manager").AddComponent<RepoNoiseSuppressionPlugin>();
        }

        public string ConfigPath => Path.Combine(_gameDirectory, "BepInEx", "config", RepoNoiseSuppressionPlugin.PluginGuid + ".cfg");

        public static VoicePipelineManager Manager => VoicePipelineManager.Instance;

        /// <summary>A player whose WebRTC noise suppression is on starts voice chat.</summary>
        public static (Recorder, WebRtcAudioDsp, List<float>) StartVoice(Recorder.MicType micType)
        {
            var player = new GameObject("Player");
            var dsp = player.AddComponent<WebRtcAudioDsp>();
            dsp.NoiseSuppression = true;
            var recorder = player.AddComponent<Recorder>();
            recorder.MicrophoneType = micType;
            recorder.StartRecording();

            var sent = new List<float>();
            // Short samples are divided by 32768 so both voice types report floats in one range;
            // for example, 16384 becomes 0.5.
            if (recorder.Voice is LocalVoiceAudioShort shortVoice) shortVoice.FrameSent += f => sent.AddRange(f.Select(s => s / 32768f));
            if (recorder.Voice is LocalVoiceAudioFloat floatVoice) floatVoice.FrameSent += f => sent.AddRange(f);
            return (recorder, dsp, sent);
        }

        /// <summary>The microphone hears the samples, 20 ms a frame; returns what the preview plays meanwhile.</summary>
        public static float[] Feed(float[] mic)
        {
            var played = new List<float>();
            var pulled = new float[Block];
            for (int i = 0; i < mic.Length; i += Block)
            {
                // When mic.Length is not a multiple of 960, Take returns the shorter remainder for
                // the last block.
                Microphone.Capture(mic.Skip(i).Take(Block).ToArray());
                UnityHost.Frame(0.02f);
                foreach (AudioSource source in UnityEngine.Object.FindObjectsOfType<AudioSource>())
                {
                    // The same buffer is reused for each source, and its contents are appended in
                    // turn, so two sources add two blocks per frame.
                    source.Pull(pulled);
                    played.AddRange(pulled);
                }
            }
            return played.ToArray();
        }

        public void Dispose()
        {
            UnityHost.DestroyAll();
            Directory.SetCurrentDirectory(_previousDirectory);
            Directory.Delete(_gameDirectory, true);
        }
    }

    internal static class Signal
    {
        /// <summary>Seeded white noise of this RMS.</summary>
        public static float[] Noise(int length, float rms, int seed = 1)
        {
            var random = new Random(seed);
            // Uniform noise on [-peak, peak] has an RMS of peak/√3, so rms 0.01 gives a peak of
            // about 0.0173.
            float peak = rms * (float)Math.Sqrt(3.0);
            return Enumerable.Range(0, length).Select(_ => (float)(random.NextDouble() * 2 - 1) * peak).ToArray();
        }

        /// <summary>Noise with a loud 300 Hz tone switched on and off every 0.25 s.</summary>
        public static float[] NoisyBursts(int length, int sampleRate)
        {
            float[] x = Noise(length, 0.01f);
            for (int i = 0; i < length; i++)
            {
                // A quarter second is 12000 samples at 48000, so samples 0–11999 are noise only
                // and samples 12000–23999 carry the tone.
                if (i / (sampleRate / 4) % 2 == 1) x[i] += 0.3f * (float)Math.Sin(2 * Math.PI * 300 * i / sampleRate);
            }
            return x;
        }

        public static float Rms(IEnumerable<float> x) => (float)Math.Sqrt(x.Average(s => (double)s * s));
    }
}
