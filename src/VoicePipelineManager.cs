using System;
using Photon.Voice;
using Photon.Voice.Unity;
using UnityEngine;

namespace Lorrato.RepoNoiseSuppression
{
    /// <summary>
    /// Lives on the plugin's runtime host. Owns the one engine and preview buffer, attaches a
    /// processor to the game's outgoing voice, runs the audio settings mic test, and plays the
    /// preview back while the mic test is on.
    /// </summary>
    public sealed class VoicePipelineManager : MonoBehaviour
    {
        /// <summary>
        /// Asked of Unity's Microphone for the menu mic test; the clip's own frequency is used.
        /// </summary>
        private const int MenuMicRequestedRate = 48000;

        public static VoicePipelineManager Instance { get; private set; }

        /// <summary>
        /// Created in Awake and never null while the manager lives; the panel calls it unguarded.
        /// </summary>
        public RnnoiseDspEngine ActiveEngine { get; private set; }

        public bool IsAttachedToGameVoice => _attachedRecorder != null;
        public bool IsMenuMicActive => _menuMicClip != null;
        public bool IsWebRtcNsBypassed => _bypassedDsp != null;
        public string ActiveMicrophoneDevice { get; private set; }

        private MicPreviewRingBuffer _previewBuffer;

        private Recorder _attachedRecorder;
        private IDisposable _attachedProcessor;
        private WebRtcAudioDsp _bypassedDsp;

        private string _menuMicDevice;
        private AudioClip _menuMicClip;
        private int _menuMicReadPosition;
        private FloatRnnoiseProcessor _menuMicProcessor;

        private AudioSource _previewSource;

        private void Awake()
        {
            Instance = this;
            ActiveEngine = new RnnoiseDspEngine(RepoNoiseSuppressionPlugin.PluginDirectory);
            _previewBuffer = new MicPreviewRingBuffer();
            SyncConfiguration();
        }

        /// <summary>
        /// Copies the config into the engine and the preview buffer. Entries not yet bound keep the
        /// engine's current values.
        /// </summary>
        public void SyncConfiguration()
        {
            ActiveEngine.EnableNoiseSuppression = RepoNoiseSuppressionPlugin.EnableNoiseSuppressionConfig?.Value ?? ActiveEngine.EnableNoiseSuppression;
            ActiveEngine.SuppressionStrength = RepoNoiseSuppressionPlugin.SuppressionStrengthConfig?.Value ?? ActiveEngine.SuppressionStrength;
            ActiveEngine.PreserveVoiceQuality = RepoNoiseSuppressionPlugin.PreserveVoiceQualityConfig?.Value ?? ActiveEngine.PreserveVoiceQuality;

            bool preview = RepoNoiseSuppressionPlugin.EnableMicrophonePreviewConfig?.Value ?? false;
            _previewBuffer.IsEnabled = preview;
            if (preview)
            {
                StartPreviewPlayback();
            }
            else
            {
                StopPreviewPlayback();
            }

            RepoNoiseSuppressionPlugin.LogDebugSafe($"[VoicePipelineManager] Applied config: enabled={ActiveEngine.EnableNoiseSuppression}, strength={ActiveEngine.SuppressionStrength}%, preserveVoice={ActiveEngine.PreserveVoiceQuality}, micPreview={preview}.");
        }

        /// <summary>
        /// Called by VoiceHarmonyPatches once the Recorder has created its local voice.
        /// </summary>
        internal void AttachToGameVoice(Recorder recorder, LocalVoice voice)
        {
            DetachFromGameVoice(_attachedRecorder);

            int sampleRate = voice.Info.SamplingRate;
            int channels = voice.Info.Channels;
            ActiveEngine.ResetStreamState();

            switch (voice)
            {
                case LocalVoiceAudioShort shortVoice:
                    var shortProcessor = new ShortRnnoiseProcessor(ActiveEngine, sampleRate, channels, _previewBuffer, ownsEngine: false);
                    shortVoice.AddPostProcessor(shortProcessor);
                    _attachedProcessor = shortProcessor;
                    break;
                case LocalVoiceAudioFloat floatVoice:
                    var floatProcessor = new FloatRnnoiseProcessor(ActiveEngine, sampleRate, channels, _previewBuffer, ownsEngine: false);
                    floatVoice.AddPostProcessor(floatProcessor);
                    _attachedProcessor = floatProcessor;
                    break;
                default:
                    RepoNoiseSuppressionPlugin.LogWarningSafe("[VoicePipelineManager] Unsupported local voice type " + voice.GetType().Name + "; voice chat audio stays unprocessed.");
                    return;
            }

            _attachedRecorder = recorder;
            StopMenuMic();
            ActiveMicrophoneDevice = string.IsNullOrEmpty(recorder.MicrophoneDevice) ? DefaultMicrophoneDevice() : recorder.MicrophoneDevice;

            // The game's own WebRTC noise suppression is switched off while attached, so the voice
            // is not denoised twice.
            WebRtcAudioDsp dsp = recorder.GetComponent<WebRtcAudioDsp>();
            if (dsp != null && dsp.NoiseSuppression)
            {
                dsp.NoiseSuppression = false;
                _bypassedDsp = dsp;
            }

            RepoNoiseSuppressionPlugin.LogInfoSafe($"[VoicePipelineManager] Attached to game voice ({voice.GetType().Name}, {sampleRate} Hz, {channels} ch, mic: {ActiveMicrophoneDevice}, WebRTC NS bypassed: {IsWebRtcNsBypassed}).");
        }

        /// <summary>
        /// Called when the Recorder stops or removes its voice; a recorder that is not attached is
        /// ignored.
        /// </summary>
        internal void DetachFromGameVoice(Recorder recorder)
        {
            if (_attachedRecorder is null || !ReferenceEquals(recorder, _attachedRecorder))
            {
                return;
            }

            _attachedProcessor?.Dispose();
            _attachedProcessor = null;

            if (_bypassedDsp != null)
            {
                _bypassedDsp.NoiseSuppression = true;
            }
            _bypassedDsp = null;
            _attachedRecorder = null;
            ActiveMicrophoneDevice = null;
            RepoNoiseSuppressionPlugin.LogInfoSafe("[VoicePipelineManager] Detached from game voice.");
        }

        private void Update()
        {
            bool wantMenuMic = VoiceHarmonyPatches.IsAudioSettingsMenuOpen() && !IsAttachedToGameVoice;
            if (wantMenuMic && _menuMicClip == null)
            {
                StartMenuMic();
            }
            else if (!wantMenuMic && _menuMicClip != null)
            {
                StopMenuMic();
            }

            if (_menuMicClip != null)
            {
                PumpMenuMic();
            }

            // The preview plays at the rate of what was last written, which is known only once a
            // voice or the menu mic has fed the buffer.
            if (_previewSource != null && _previewSource.clip.frequency != _previewBuffer.SourceSampleRate)
            {
                StopPreviewPlayback();
                StartPreviewPlayback();
            }
        }

        private void StartMenuMic()
        {
            string device = DefaultMicrophoneDevice();
            AudioClip clip = Microphone.Start(device, true, 1, MenuMicRequestedRate);
            if (clip == null)
            {
                return;
            }

            ActiveEngine.ResetStreamState();
            _menuMicDevice = device;
            _menuMicClip = clip;
            _menuMicReadPosition = Microphone.GetPosition(device);
            _menuMicProcessor = new FloatRnnoiseProcessor(ActiveEngine, clip.frequency, clip.channels, _previewBuffer, ownsEngine: false);
            ActiveMicrophoneDevice = device;
            RepoNoiseSuppressionPlugin.LogInfoSafe($"[VoicePipelineManager] Audio settings mic test started ({device}, {clip.frequency} Hz).");
        }

        private void StopMenuMic()
        {
            if (_menuMicClip == null)
            {
                return;
            }

            // Once the game's voice records, ending the device would cut its microphone off too.
            if (!IsAttachedToGameVoice)
            {
                Microphone.End(_menuMicDevice);
            }
            _menuMicProcessor.Dispose();
            _menuMicProcessor = null;
            _menuMicClip = null;
            _menuMicDevice = null;
            ActiveMicrophoneDevice = null;
            RepoNoiseSuppressionPlugin.LogInfoSafe("[VoicePipelineManager] Audio settings mic test stopped.");
        }

        /// <summary>
        /// Runs everything the microphone recorded since the last frame through the processor.
        /// </summary>
        private void PumpMenuMic()
        {
            int position = Microphone.GetPosition(_menuMicDevice);
            int available = (position - _menuMicReadPosition + _menuMicClip.samples) % _menuMicClip.samples;
            if (available <= 0)
            {
                return;
            }

            var block = new float[available * _menuMicClip.channels];
            _menuMicClip.GetData(block, _menuMicReadPosition);
            _menuMicReadPosition = position;
            _menuMicProcessor.Process(block);
        }

        private void StartPreviewPlayback()
        {
            if (_previewSource != null)
            {
                return;
            }

            int rate = _previewBuffer.SourceSampleRate;
            _previewSource = gameObject.AddComponent<AudioSource>();
            _previewSource.clip = AudioClip.Create("RepoNoiseSuppression_MicPreview", rate, 1, rate, true, _previewBuffer.ReadFloat);
            _previewSource.loop = true;
            _previewSource.Play();
        }

        private void StopPreviewPlayback()
        {
            if (_previewSource == null)
            {
                return;
            }

            _previewSource.Stop();
            Destroy(_previewSource);
            _previewSource = null;
        }

        private static string DefaultMicrophoneDevice() => Microphone.devices.Length > 0 ? Microphone.devices[0] : null;

        private void OnDestroy()
        {
            DetachFromGameVoice(_attachedRecorder);
            StopMenuMic();
            StopPreviewPlayback();
            ActiveEngine.Dispose();

            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
