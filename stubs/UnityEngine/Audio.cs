// Stand-in for Unity's audio: AudioClip, AudioSource and Microphone. There is no sound device:
// the host connects a microphone and gives it the samples it captures (Microphone.Connect and
// Capture), and pulls what a playing AudioSource streams (AudioSource.Pull).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);

        private readonly float[] _data;
        private readonly PCMReaderCallback _reader;

        private AudioClip(string name, int lengthSamples, int channels, int frequency, PCMReaderCallback reader)
        {
            this.name = name;
            samples = lengthSamples;
            this.channels = channels;
            this.frequency = frequency;
            _reader = reader;
            _data = new float[lengthSamples * channels];
        }

        public int samples { get; }
        public int channels { get; }
        public int frequency { get; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
        {
            return new AudioClip(name, lengthSamples, channels, frequency, pcmreadercallback);
        }

        /// <summary>Copies data.Length interleaved values from offsetSamples on, wrapping at the end as a looping clip does.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = _data[(offsetSamples * channels + i) % _data.Length];
            }
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            for (int i = 0; i < data.Length; i++)
            {
                _data[(offsetSamples * channels + i) % _data.Length] = data[i];
            }
            return true;
        }

        internal void Read(float[] data)
        {
            if (_reader != null)
            {
                _reader(data);
            }
            else
            {
                Array.Clear(data, 0, data.Length);
            }
        }
    }

    public sealed class AudioSource : MonoBehaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;

        /// <summary>Host side: the next data.Length interleaved values this source plays, silence while stopped.</summary>
        public void Pull(float[] data)
        {
            if (isPlaying && clip != null)
            {
                clip.Read(data);
            }
            else
            {
                Array.Clear(data, 0, data.Length);
            }
        }
    }

    public static class Microphone
    {
        private sealed class Recording
        {
            public AudioClip Clip;
            public int Position;
        }

        private static readonly Dictionary<string, Recording> Recordings = new Dictionary<string, Recording>();
        private static int _deviceFrequency;
        private static int _deviceChannels;

        public static string[] devices { get; private set; } = Array.Empty<string>();

        /// <summary>Host side: plugs in the one microphone, which captures at its own rate whatever rate is asked.</summary>
        public static void Connect(string deviceName, int frequency, int channels)
        {
            devices = new[] { deviceName };
            _deviceFrequency = frequency;
            _deviceChannels = channels;
            Recordings.Clear();
        }

        /// <summary>Host side: what the microphone hears next, interleaved, written into every recording clip.</summary>
        public static void Capture(float[] samples)
        {
            foreach (Recording recording in Recordings.Values)
            {
                recording.Clip.SetData(samples, recording.Position);
                recording.Position = (recording.Position + samples.Length / _deviceChannels) % recording.Clip.samples;
            }
        }

        /// <summary>Records into a looping clip of lengthSec seconds; null when no such device is connected.</summary>
        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            string device = Resolve(deviceName);
            if (device == null)
            {
                return null;
            }

            var clip = AudioClip.Create("Microphone", lengthSec * _deviceFrequency, _deviceChannels, _deviceFrequency, false, null);
            Recordings[device] = new Recording { Clip = clip };
            return clip;
        }

        public static void End(string deviceName)
        {
            string device = Resolve(deviceName);
            if (device != null)
            {
                Recordings.Remove(device);
            }
        }

        public static int GetPosition(string deviceName)
        {
            string device = Resolve(deviceName);
            return device != null && Recordings.TryGetValue(device, out Recording recording) ? recording.Position : 0;
        }

        // Null or empty names the default device, as in Unity.
        private static string Resolve(string deviceName)
        {
            if (string.IsNullOrEmpty(deviceName))
            {
                return devices.Length > 0 ? devices[0] : null;
            }
            return Array.IndexOf(devices, deviceName) >= 0 ? deviceName : null;
        }
    }
}
