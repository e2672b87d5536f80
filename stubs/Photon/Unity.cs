// Stand-in for Photon Voice 2's Unity components: the Recorder, which captures the microphone into
// a local voice, and WebRtcAudioDsp, of which only the noise suppression switch is kept (the WebRTC
// audio processing itself is not rebuilt).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Photon.Voice.Unity
{
    public class Recorder : MonoBehaviour
    {
        public enum MicType
        {
            /// <summary>Unity's Microphone API, giving a float voice.</summary>
            Unity,
            /// <summary>Photon's own capture, giving a 16-bit voice.</summary>
            Photon
        }

        private AudioClip _micClip;
        private int _readPosition;

        public MicType MicrophoneType { get; set; } = MicType.Unity;
        /// <summary>Null or empty records the default device.</summary>
        public string MicrophoneDevice { get; set; }
        public int SamplingRate { get; set; } = 48000;
        /// <summary>Milliseconds of audio in each frame pushed into the voice.</summary>
        public int FrameDuration { get; set; } = 20;
        public LocalVoice Voice { get; private set; }
        public bool IsRecording => Voice != null;

        public void StartRecording()
        {
            if (!IsRecording)
            {
                CreateLocalVoiceAudioAndSource();
            }
        }

        public void StopRecording()
        {
            if (IsRecording)
            {
                RemoveVoice();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CreateLocalVoiceAudioAndSource()
        {
            _micClip = Microphone.Start(MicrophoneDevice, true, 1, SamplingRate);
            if (_micClip == null)
            {
                return;
            }

            _readPosition = Microphone.GetPosition(MicrophoneDevice);
            var info = new VoiceInfo(_micClip.frequency, _micClip.channels);
            Voice = MicrophoneType == MicType.Unity ? new LocalVoiceAudioFloat(info) : new LocalVoiceAudioShort(info);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RemoveVoice()
        {
            Microphone.End(MicrophoneDevice);
            _micClip = null;
            Voice = null;
        }

        private void Update()
        {
            if (Voice == null)
            {
                return;
            }

            int frameSamples = _micClip.frequency * FrameDuration / 1000;
            int position = Microphone.GetPosition(MicrophoneDevice);
            while ((position - _readPosition + _micClip.samples) % _micClip.samples >= frameSamples)
            {
                var frame = new float[frameSamples * _micClip.channels];
                _micClip.GetData(frame, _readPosition);
                _readPosition = (_readPosition + frameSamples) % _micClip.samples;

                if (Voice is LocalVoiceAudioFloat floatVoice)
                {
                    floatVoice.PushData(frame);
                }
                else
                {
                    ((LocalVoiceAudioShort)Voice).PushData(Array.ConvertAll(frame, s => (short)Math.Clamp(Math.Round(s * 32768f), -32768, 32767)));
                }
            }
        }

        private void OnDestroy() => StopRecording();
    }

    public class WebRtcAudioDsp : MonoBehaviour
    {
        public bool NoiseSuppression { get; set; }
    }
}
