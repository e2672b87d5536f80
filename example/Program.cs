// Plays the host's part through the stand-ins, as BepInEx and the game do: loads the plugin, lets
// the microphone hear MIC.wav, and either runs voice chat (OUT.wav gets what the voice sends) or
// shows the audio settings page (OUT.wav gets what the mic test plays back locally).
using System;
using System.Collections.Generic;
using Lorrato.RepoNoiseSuppression;
using NAudio.Wave;
using Photon.Voice;
using Photon.Voice.Unity;
using UnityEngine;

// Each loop step feeds 20 ms of microphone audio and advances the host clock by 0.02 s.
const int FrameMs = 20;
const string Usage = "usage: dotnet run --project example -- MIC.wav OUT.wav [--menu] [--float] [--press KEY] [--click TEXT]...";

var files = new List<string>();
var keys = new List<KeyCode>();
var clicks = new List<string>();
bool menu = false;
bool floatVoice = false;
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--menu": menu = true; break;
        case "--float": floatVoice = true; break;
        // --press needs a following KeyCode name, matched ignoring case; without one this case is
        // skipped and the default branch rejects the command line.
        case "--press" when i + 1 < args.Length && Enum.TryParse(args[i + 1], true, out KeyCode key): keys.Add(key); i++; break;
        case "--click" when i + 1 < args.Length: clicks.Add(args[++i]); break;
        default:
            // An unknown option, or --press or --click without a usable value, empties the file
            // list and ends parsing, so the count check prints the usage.
            if (args[i].StartsWith("--"))
            {
                files.Clear();
                i = args.Length;
            }
            else
            {
                files.Add(args[i]);
            }
            break;
    }
}
if (files.Count != 2)
{
    Console.Error.WriteLine(Usage);
    return 2;
}

if (!System.IO.File.Exists(files[0]))
{
    Console.Error.WriteLine(files[0] + ": no such file.");
    return 2;
}

var mic = new List<float>();
WaveFormat micFormat;
using (var reader = new WaveFileReader(files[0]))
{
    micFormat = reader.WaveFormat;
    // Only 16-bit PCM is read; the sample provider yields interleaved floats, which are all
    // gathered into mic before anything runs.
    if (micFormat.Encoding != WaveFormatEncoding.Pcm || micFormat.BitsPerSample != 16)
    {
        Console.Error.WriteLine(files[0] + ": 16-bit PCM WAV needed.");
        return 2;
    }
    ISampleProvider samples = reader.ToSampleProvider();
    var chunk = new float[4096];
    for (int read = samples.Read(chunk); read > 0; read = samples.Read(chunk))
    {
        mic.AddRange(chunk.AsSpan(0, read));
    }
}
int rate = micFormat.SampleRate;
int channels = micFormat.Channels;

// BepInEx loads the plugin: its Awake binds the config, loads the core, patches and builds the host.
new GameObject("BepInEx_Manager").AddComponent<RepoNoiseSuppressionPlugin>();
Microphone.Connect("Stand-in Microphone (" + System.IO.Path.GetFileName(files[0]) + ")", rate, channels);

// The output keeps the input rate. It is mono for the menu test, because the mixed playback frame
// below holds one channel, and otherwise keeps the input's channel count.
using var writer = new WaveFileWriter(files[1], new WaveFormat(rate, 16, menu ? 1 : channels));
if (menu)
{
    new GameObject("Menu Page Settings Audio").AddComponent<MenuPageSettingsAudio>();
}
else
{
    var player = new GameObject("Player Voice");
    player.AddComponent<WebRtcAudioDsp>().NoiseSuppression = true;
    var recorder = player.AddComponent<Recorder>();
    // --float picks the Unity mic type, otherwise Photon's; whichever short or float voice the
    // recorder then holds gets a handler that writes each sent frame to the output.
    recorder.MicrophoneType = floatVoice ? Recorder.MicType.Unity : Recorder.MicType.Photon;
    recorder.SamplingRate = rate;
    recorder.StartRecording();
    if (recorder.Voice is LocalVoiceAudioShort shortSent) shortSent.FrameSent += s => writer.WriteSamples(s, 0, s.Length);
    if (recorder.Voice is LocalVoiceAudioFloat floatSent) floatSent.FrameSent += s => writer.WriteSamples(s, 0, s.Length);
}

keys.ForEach(UnityHost.PressKey);
clicks.ForEach(UnityHost.Click);
// block counts interleaved samples: 48 kHz stereo gives 48000 * 20 / 1000 = 960 per channel, 1920
// in all; at 11025 Hz the division truncates 220.5 to 220.
int block = rate * FrameMs / 1000 * channels;
var playback = new float[rate * FrameMs / 1000];
var mixed = new float[playback.Length];
for (int position = 0; position < mic.Count; position += block)
{
    // The last block is whatever remains, which may be shorter than block, so GetRange never reads
    // past the end.
    Microphone.Capture(mic.GetRange(position, Math.Min(block, mic.Count - position)).ToArray());
    UnityHost.Frame(FrameMs / 1000f);

    if (menu)
    {
        // mixed is zeroed every frame because each source's frame is added into it.
        Array.Clear(mixed);
        // Every AudioSource in the scene is pulled for one mono frame, and the frames are summed
        // without scaling.
        foreach (AudioSource source in UnityEngine.Object.FindObjectsOfType<AudioSource>())
        {
            source.Pull(playback);
            for (int i = 0; i < mixed.Length; i++) mixed[i] += playback[i];
        }
        writer.WriteSamples(mixed, 0, mixed.Length);
    }
}

if (UnityHost.LastPanel.Count > 0)
{
    Console.WriteLine("---- Panel (as last drawn) ----");
    foreach (string line in UnityHost.LastPanel) Console.WriteLine(line);
    Console.WriteLine("-------------------------------");
}

// Telemetry is read while the objects still exist, before DestroyAll below.
RnnoiseTelemetrySnapshot t = VoicePipelineManager.Instance.ActiveEngine.GetTelemetrySnapshot();
Console.WriteLine($"Telemetry: input RMS {t.InputRms:F4} | output RMS {t.OutputRms:F4} | VAD {t.VadProbability:F2} | attenuation {t.NoiseAttenuationDb:F1} dB | frames {t.TotalFramesProcessed}");

// The game exits: every object is destroyed and the plugin's OnDestroy runs.
UnityHost.DestroyAll();
// Length counts the sample bytes written; the using declaration finishes the file when the program
// returns.
Console.WriteLine($"Wrote {files[1]} ({writer.Length} bytes, {writer.WaveFormat.SampleRate} Hz, {writer.WaveFormat.Channels} ch).");
return 0;
