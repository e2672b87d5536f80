/*
 * Cleans up a voice stream with the native RNNoise model and blends the result with a filtered,
 * delayed copy of the input. The public entry points take interleaved short or float buffers,
 * average the channels into mono, run ProcessMonoSpanInPlace, and copy the single result back to
 * every channel. At 48 kHz the audio is cut into 480-sample frames, either directly or through
 * ProcessFramedAt48k. Other rates are cubic-resampled up to 48 kHz, processed, and resampled back
 * to the caller's exact length. Each frame passes a high-pass filter, RNNoise, a VAD-driven speech
 * envelope and a ramped dry/wet mix with soft limiting, under _stateLock.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Lorrato.RepoNoiseSuppression
{
    /// <summary>
    /// 拡張版・音質優先AIノイズ抑制エンジン（1.0.0）。
    /// 20ms先読み (Lookahead) + 遅延Dryミックス + シアー型Wetブレンド + 超滑らかな語尾ホールド制御。
    /// </summary>
    public sealed partial class RnnoiseDspEngine : IDisposable
    {
        /// <summary>
        /// RNNoise works only on 480-sample frames at 48 kHz, which is 10 ms each; every other rate
        /// goes through the resamplers below.
        /// </summary>
        public const int RnnoiseSampleRate = 48000;
        public const int RnnoiseFrameSize = 480;

        // Power-of-two capacity — branch-free index masking
        private const int FifoCapacity = 32768;
        private const int FifoMask = FifoCapacity - 1;
        private const float Int16Scale = 32768f;
        private const float InvInt16Scale = 1f / 32768f;

        private IntPtr _rnnoiseState = IntPtr.Zero;
        private bool _disposed;
        /// <summary>
        /// Volatile because settings are written from the config side while audio threads read
        /// them. Each process call copies enable and strength once, so a whole buffer uses the same
        /// values.
        /// </summary>
        private volatile bool _enabled = true;
        private volatile int _suppressionStrength = 85;
        private volatile bool _preserveVoiceQuality = true;
        /// <summary>
        /// Set when no native state exists or when a processing call throws; ResetStreamState
        /// leaves it unchanged.
        /// </summary>
        private volatile bool _fallbackActive;

        /// <summary>
        /// Resets, frame processing and Dispose all take this lock, so the native handle is never
        /// destroyed or reinitialized while a frame is being processed.
        /// </summary>
        private readonly object _stateLock = new object();

        // Per-frame work buffers
        private readonly float[] _workFrame = new float[RnnoiseFrameSize];
        /// <summary>
        /// _workRnnIn holds the clamped input scaled for RNNoise, _workHpDry the high-passed dry
        /// copy, and _workRnnOut the denoised frame written by the native call.
        /// </summary>
        private readonly float[] _workHpDry = new float[RnnoiseFrameSize];
        private readonly float[] _workRnnIn = new float[RnnoiseFrameSize];
        private readonly float[] _workRnnOut = new float[RnnoiseFrameSize];

        // Lookahead Delay buffers (Dry audio delayed by 20ms to match RNNoise VAD lookahead)
        private readonly float[] _dryDelay0 = new float[RnnoiseFrameSize];
        /// <summary>
        /// Each frame shifts _dryDelay0 into _dryDelay1, so the dry sample mixed at a given index
        /// is two frames (960 samples) older than the frame being processed.
        /// </summary>
        private readonly float[] _dryDelay1 = new float[RnnoiseFrameSize];

        private readonly float[] _inFifo = new float[FifoCapacity];
        private readonly float[] _outFifo = new float[FifoCapacity];
        private int _inFifoRead;
        private int _inFifoWrite;
        private int _inFifoCount;
        private int _outFifoRead;
        private int _outFifoWrite;
        private int _outFifoCount;
        private bool _fifoPrimed;

        // High Pass Filter state
        private float _dryBiquadMem0;
        private float _dryBiquadMem1;

        // VAD & Hangover envelope state
        private float _vadDelay0;
        private float _vadDelay1;
        /// <summary>
        /// _speechEnvelope stays between 0 and 1 and picks between the noise-floor mix (0) and the
        /// speech mix (1). _hangoverFrames counts the frames left at the slow decay rate.
        /// </summary>
        private float _speechEnvelope;
        private int _hangoverFrames;

        private float[] _monoScratch = new float[4096];
        private float[] _resampleUpScratch = new float[8192];
        private float[] _resampleDownScratch = new float[8192];

        // Telemetry volatiles
        private volatile float _telemetryInputRms;
        private volatile float _telemetryOutputRms;
        private volatile float _telemetryInputPeak;
        private volatile float _telemetryOutputPeak;
        private volatile float _telemetryVad;
        private volatile float _telemetrySpeechEnv;
        private volatile float _telemetryAttenuationDb;
        private volatile float _telemetryLastProcessMs;
        private volatile float _telemetryAvgProcessMs;
        private volatile int _telemetryLastFrameSamples;
        private long _totalFramesProcessed;

        public bool EnableNoiseSuppression
        {
            get => _enabled;
            set => _enabled = value;
        }

        public int SuppressionStrength
        {
            get => _suppressionStrength;
            // Clamped on write: 150 becomes 100 and -5 becomes 0.
            set => _suppressionStrength = Math.Max(0, Math.Min(100, value));
        }

        public bool PreserveVoiceQuality
        {
            get => _preserveVoiceQuality;
            set => _preserveVoiceQuality = value;
        }

        public bool IsNativeReady => _rnnoiseState != IntPtr.Zero && !_fallbackActive && !_disposed;

        // Smoothing physical states (gain state-space states)
        private float _prevEffectiveWet = 0.85f;
        /// <summary>
        /// These hold the values the previous frame ended on; the next frame ramps from them, so
        /// the mix has no step at a frame boundary.
        /// </summary>
        private float _prevPostGain = 1.0f;
        /// <summary>
        /// These defaults describe mono 48 kHz, so the first call with any other rate or channel
        /// count resets the stream state.
        /// </summary>
        private int _lastSampleRate = RnnoiseSampleRate;
        private int _lastChannels = 1;

        public RnnoiseDspEngine(string nativeLibraryDir = null)
        {
            InitializeNativeState(nativeLibraryDir);
        }

        ~RnnoiseDspEngine()
        {
            Dispose(false);
        }

        private void InitializeNativeState(string nativeLibraryDir)
        {
            // Any existing handle is destroyed before a new one is created, so repeated calls
            // never keep two native states alive.
            lock (_stateLock)
            {
                if (_rnnoiseState != IntPtr.Zero)
                {
                    NativeRnnoise.DestroyState(_rnnoiseState);
                    _rnnoiseState = IntPtr.Zero;
                }

                if (NativeRnnoise.EnsureInitialized(nativeLibraryDir))
                {
                    _rnnoiseState = NativeRnnoise.CreateState();
                }

                // Fallback follows directly from whether a handle exists. The reset runs either
                // way, so filters, delays and resamplers start clean.
                _fallbackActive = _rnnoiseState == IntPtr.Zero;
                ResetStreamStateInternal();
            }
        }

        public void ResetStreamState()
        {
            // Clears all stream history under the lock; the settings and the fallback flag are
            // kept.
            lock (_stateLock)
            {
                ResetStreamStateInternal();
            }
        }

        private void ResetStreamStateInternal()
        {
            if (_rnnoiseState != IntPtr.Zero)
            {
                NativeRnnoise.InitState(_rnnoiseState);
            }

            Array.Clear(_dryDelay0, 0, RnnoiseFrameSize);
            Array.Clear(_dryDelay1, 0, RnnoiseFrameSize);

            _inFifoRead = 0; _inFifoWrite = 0; _inFifoCount = 0;
            _outFifoRead = 0; _outFifoWrite = 0; _outFifoCount = 0;
            _fifoPrimed = false;

            _dryBiquadMem0 = 0f;
            _dryBiquadMem1 = 0f;

            _vadDelay0 = 0f;
            _vadDelay1 = 0f;
            _speechEnvelope = 0f;
            _hangoverFrames = 0;

            // The wet ramp restarts at the configured strength, e.g. 85 gives 0.85, rather than at
            // the last frame's value.
            _prevEffectiveWet = (_suppressionStrength * 0.01f);
            _prevPostGain = 1.0f;

            // Resampler state resets
            _upPhase = 0.0;
            _upHist0 = _upHist1 = _upHist2 = _upHist3 = 0f;
            _upPrimed = false;
            _downHist0 = _downHist1 = _downHist2 = _downHist3 = 0f;
            _downPrimed = false;
            _antiAliasLpState = 0f;
        }

        public RnnoiseTelemetrySnapshot GetTelemetrySnapshot()
        {
            // Each field is read separately without the lock, so one snapshot can combine values
            // from different frames.
            return new RnnoiseTelemetrySnapshot
            {
                IsNativeLoaded = NativeRnnoise.IsAvailable && _rnnoiseState != IntPtr.Zero,
                IsEnabled = _enabled,
                IsFallbackActive = _fallbackActive || _rnnoiseState == IntPtr.Zero,
                SuppressionStrength = _suppressionStrength,
                PreserveVoiceQuality = _preserveVoiceQuality,
                SampleRate = _lastSampleRate,
                Channels = _lastChannels,
                LastFrameSampleCount = _telemetryLastFrameSamples,
                InputRms = _telemetryInputRms,
                OutputRms = _telemetryOutputRms,
                InputPeak = _telemetryInputPeak,
                OutputPeak = _telemetryOutputPeak,
                VadProbability = _telemetryVad,
                SpeechEnvelope = _telemetrySpeechEnv,
                NoiseAttenuationDb = _telemetryAttenuationDb,
                LastProcessTimeMs = _telemetryLastProcessMs,
                AverageProcessTimeMs = _telemetryAvgProcessMs,
                TotalFramesProcessed = Interlocked.Read(ref _totalFramesProcessed)
            };
        }

        public bool ProcessShortInPlace(short[] buffer, int sampleRate, int channels)
        {
            if (buffer == null || buffer.Length == 0 || sampleRate <= 0 || channels <= 0)
            {
                return false;
            }

            // Integer division drops a trailing partial frame: 1001 stereo samples give 500
            // frames, and the last sample is left as it was.
            int monoLength = buffer.Length / channels;
            if (monoLength <= 0)
            {
                return false;
            }

            EnsureScratchCapacity(monoLength, sampleRate);

            if (channels == 1)
            {
                for (int i = 0; i < monoLength; i++)
                {
                    _monoScratch[i] = buffer[i] * InvInt16Scale;
                }
            }
            else
            {
                // Channels are averaged: a stereo pair of 1000 and 3000 becomes 2000 / 32768 in
                // the mono buffer.
                float invChannelScale = 1.0f / channels;
                for (int i = 0; i < monoLength; i++)
                {
                    int baseIndex = i * channels;
                    float mix = 0f;
                    for (int channelIndex = 0; channelIndex < channels; channelIndex++)
                    {
                        mix += buffer[baseIndex + channelIndex] * InvInt16Scale;
                    }
                    _monoScratch[i] = mix * invChannelScale;
                }
            }

            // On false nothing is written back, so the caller keeps its original samples.
            if (!ProcessMonoSpanInPlace(_monoScratch, monoLength, sampleRate, channels))
            {
                return false;
            }

            if (channels == 1)
            {
                for (int i = 0; i < monoLength; i++)
                {
                    float sampleScaled = _monoScratch[i] * Int16Scale;
                    // Full scale 1.0 scales to 32768, which is outside the short range, so it is
                    // clamped to 32767. Math.Round rounds half to even by default.
                    if (sampleScaled >= 32767.0f) buffer[i] = 32767;
                    else if (sampleScaled <= -32768.0f) buffer[i] = -32768;
                    else buffer[i] = (short)Math.Round(sampleScaled);
                }
            }
            else
            {
                for (int i = 0; i < monoLength; i++)
                {
                    float sampleScaled = _monoScratch[i] * Int16Scale;
                    short finalShort;
                    if (sampleScaled >= 32767.0f) finalShort = 32767;
                    else if (sampleScaled <= -32768.0f) finalShort = -32768;
                    else finalShort = (short)Math.Round(sampleScaled);

                    int baseIndex = i * channels;
                    for (int channelIndex = 0; channelIndex < channels; channelIndex++)
                    {
                        buffer[baseIndex + channelIndex] = finalShort;
                    }
                }
            }

            return true;
        }

        public bool ProcessFloatInPlace(float[] buffer, int sampleRate, int channels)
        {
            if (buffer == null || buffer.Length == 0) return false;
            return ProcessFloatSliceInPlace(buffer, buffer.Length, sampleRate, channels);
        }

        public bool ProcessFloatSliceInPlace(float[] buffer, int totalSamples, int sampleRate, int channels)
        {
            if (buffer == null || totalSamples <= 0 || totalSamples > buffer.Length || sampleRate <= 0 || channels <= 0)
            {
                return false;
            }

            int frames = totalSamples / channels;
            if (frames <= 0)
            {
                return false;
            }

            if (channels == 1)
            {
                // Mono input is processed in place without a copy. Even when this returns false,
                // any NaN or infinite samples in the caller's array have already been set to zero.
                return ProcessMonoSpanInPlace(buffer, frames, sampleRate, 1);
            }

            EnsureScratchCapacity(frames, sampleRate);
            float invChannelScale = 1.0f / channels;

            for (int i = 0; i < frames; i++)
            {
                int baseIndex = i * channels;
                float mix = 0f;
                for (int c = 0; c < channels; c++)
                {
                    mix += buffer[baseIndex + c];
                }
                _monoScratch[i] = mix * invChannelScale;
            }

            if (!ProcessMonoSpanInPlace(_monoScratch, frames, sampleRate, channels))
            {
                return false;
            }

            for (int i = 0; i < frames; i++)
            {
                float processed = _monoScratch[i];
                int baseIndex = i * channels;
                for (int c = 0; c < channels; c++)
                {
                    buffer[baseIndex + c] = processed;
                }
            }

            return true;
        }

        private unsafe bool ProcessMonoSpanInPlace(float[] monoBuffer, int monoLength, int sampleRate, int channels)
        {
            // Returns true only when native processing completed; input and output telemetry and
            // the timing average are updated along the way.
            long start = Stopwatch.GetTimestamp();

            double sumSq = 0.0;
            float peak = 0.0f;
            for (int i = 0; i < monoLength; i++)
            {
                float s = monoBuffer[i];
                // Non-finite samples are zeroed in the buffer itself so they never reach RNNoise
                // or the resamplers.
                if (float.IsNaN(s) || float.IsInfinity(s))
                {
                    s = 0.0f;
                    monoBuffer[i] = 0.0f;
                }
                float a = s < 0f ? -s : s;
                if (a > peak) peak = a;
                sumSq += (double)s * s;
            }

            float inputRms = (float)Math.Sqrt(sumSq / monoLength);
            _telemetryInputRms = inputRms;
            _telemetryInputPeak = peak;
            _telemetryLastFrameSamples = monoLength;

            // Double-checked: a cheap unlocked compare, then a recheck under the lock so only one
            // thread resets. A format change drops all history, since filter and delay memory from
            // the old format would not match.
            if (_lastSampleRate != sampleRate || _lastChannels != channels)
            {
                lock (_stateLock)
                {
                    if (_lastSampleRate != sampleRate || _lastChannels != channels)
                    {
                        ResetStreamStateInternal();
                        _lastSampleRate = sampleRate;
                        _lastChannels = channels;
                    }
                }
            }

            int strengthPct = _suppressionStrength;
            bool enabled = _enabled;
            // Flags are read without the lock for a quick bail-out and checked again inside it,
            // because Dispose can run in between.
            bool fallback = _fallbackActive || _rnnoiseState == IntPtr.Zero || _disposed;

            // Passthrough: input is left as is, output telemetry mirrors the input, and
            // attenuation reads 0 dB.
            if (!enabled || strengthPct <= 0 || fallback)
            {
                _telemetryOutputRms = inputRms;
                _telemetryOutputPeak = peak;
                _telemetryAttenuationDb = 0.0f;
                return false;
            }

            bool processed = false;
            lock (_stateLock)
            {
                if (_disposed || _rnnoiseState == IntPtr.Zero || _fallbackActive)
                {
                    return false;
                }

                try
                {
                    // Direct path: at 48 kHz, a whole number of frames with nothing queued in the
                    // FIFOs is processed in place. For example, 960 samples are two frames.
                    if (sampleRate == RnnoiseSampleRate && (monoLength % RnnoiseFrameSize == 0)
                        && _inFifoCount == 0 && _outFifoCount == 0)
                    {
                        fixed (float* basePtr = monoBuffer)
                        {
                            int frameCount = monoLength / RnnoiseFrameSize;
                            for (int f = 0; f < frameCount; f++)
                            {
                                ProcessSingleFrame480(basePtr + (f * RnnoiseFrameSize), strengthPct, _preserveVoiceQuality);
                            }
                        }
                        processed = true;
                    }
                    else if (sampleRate == RnnoiseSampleRate)
                    {
                        ProcessFramedAt48k(monoBuffer, monoLength, strengthPct, _preserveVoiceQuality);
                        processed = true;
                    }
                    else
                    {
                        // When monoBuffer is _monoScratch, its length was already ensured with the
                        // same arguments, so this call does not reallocate the array under it.
                        EnsureScratchCapacity(monoLength, sampleRate);

                        // The number of 48 kHz samples varies between calls because the upsampler
                        // carries its fractional phase over.
                        int written = UpsampleTo48k(monoBuffer, monoLength, sampleRate, _resampleUpScratch);

                        ProcessFramedAt48k(_resampleUpScratch, written, strengthPct, _preserveVoiceQuality);
                        DownsampleFrom48k(_resampleUpScratch, written, sampleRate, monoBuffer, monoLength);
                        processed = true;
                    }
                }
                catch
                {
                    // Any exception switches the engine to lasting passthrough; frames written
                    // before the throw stay in the buffer.
                    _fallbackActive = true;
                    processed = false;
                }
            }

            if (!processed)
            {
                _telemetryOutputRms = inputRms;
                _telemetryOutputPeak = peak;
                _telemetryAttenuationDb = 0.0f;
                return false;
            }

            double sumSqOut = 0.0;
            float peakOut = 0.0f;
            for (int i = 0; i < monoLength; i++)
            {
                float s = monoBuffer[i];
                if (float.IsNaN(s) || float.IsInfinity(s))
                {
                    s = 0.0f;
                    monoBuffer[i] = 0.0f;
                }
                float a = s < 0f ? -s : s;
                if (a > peakOut) peakOut = a;
                sumSqOut += (double)s * s;
            }

            float outputRms = (float)Math.Sqrt(sumSqOut / monoLength);
            _telemetryOutputRms = outputRms;
            _telemetryOutputPeak = peakOut;

            if (inputRms > 0.00001f)
            {
                // Attenuation in dB: input RMS 0.1 and output 0.01 give -20 dB. A louder output is
                // reported as 0, and near-silent input is skipped.
                float atten = (float)(20.0 * Math.Log10((outputRms + 1e-7) / (inputRms + 1e-7)));
                _telemetryAttenuationDb = atten < 0.0f ? atten : 0.0f;
            }
            else
            {
                _telemetryAttenuationDb = 0.0f;
            }

            long end = Stopwatch.GetTimestamp();
            float msElapsed = (float)((end - start) * 1000.0 / Stopwatch.Frequency);
            _telemetryLastProcessMs = msElapsed;
            // Exponential average giving each call 8% weight; the first timing seeds it.
            _telemetryAvgProcessMs = (_telemetryAvgProcessMs <= 0.0f) ? msElapsed : (_telemetryAvgProcessMs * 0.92f + msElapsed * 0.08f);

            return true;
        }

        /// <summary>
        /// Processes exactly 480 samples at frame480 in place. The caller holds _stateLock and has
        /// checked that native state exists.
        /// </summary>
        private unsafe void ProcessSingleFrame480(float* frame480, int strengthPct, bool preserveVoice)
        {
            // 1. High Pass Filter (state-space DF2)
            float mem0 = _dryBiquadMem0;
            float mem1 = _dryBiquadMem1;

            for (int i = 0; i < RnnoiseFrameSize; i++)
            {
                float input = frame480[i];
                if (float.IsNaN(input) || float.IsInfinity(input)) input = 0f;
                // Clamping to ±2 bounds the value handed to RNNoise at twice 16-bit full scale.
                if (input > 2.0f) input = 2.0f;
                else if (input < -2.0f) input = -2.0f;

                // RNNoise receives the unfiltered clamped input; only the dry path is high-passed.
                _workRnnIn[i] = input * Int16Scale;

                // The numerator 1, -2, 1 puts a double zero at DC, so offsets and low rumble are
                // removed from the dry copy. mem0 and mem1 carry the filter across frames.
                float output = input + mem0;
                mem0 = mem1 + (-2.0f * input - (-1.99599f * output));
                mem1 = (1.0f * input - (0.996f * output));
                _workHpDry[i] = output;
            }

            _dryBiquadMem0 = mem0;
            _dryBiquadMem1 = mem1;

            // 2. Process RNNoise frame
            float vadProbability;
            fixed (float* inPtr = _workRnnIn)
            fixed (float* outPtr = _workRnnOut)
            {
                // The fixed blocks pin both arrays for the native call, which writes the denoised
                // frame and returns the voice probability.
                vadProbability = NativeRnnoise.ProcessFrame(_rnnoiseState, outPtr, inPtr);
            }

            // 3. Compute delayed VAD confidence (20ms lookahead)
            float currentVad = vadProbability;
            // The maximum of this frame's VAD and the previous two matches the two-frame dry
            // delay. A frame scoring 0.9 followed by two at 0.1 keeps currentVad at 0.9 until its
            // own dry audio reaches the mix.
            if (_vadDelay0 > currentVad) currentVad = _vadDelay0;
            if (_vadDelay1 > currentVad) currentVad = _vadDelay1;

            _vadDelay1 = _vadDelay0;
            _vadDelay0 = vadProbability;

            // 4. Speech State Machine & Hangover (Extremely smooth release)
            float speechThreshold = preserveVoice ? 0.35f : 0.52f;

            if (currentVad >= speechThreshold)
            {
                // For a VAD of 0.6 the target is 0.76 in preserve mode and 0.63 otherwise. The
                // envelope only rises here; above the target it is held.
                float targetEnv = (preserveVoice) ? Math.Min(1.0f, 0.25f + currentVad * 0.85f) : Math.Min(1.0f, currentVad * 1.05f);
                if (targetEnv > _speechEnvelope)
                {
                    // Attack closes 85% (or 65%) of the gap per frame: from 0 toward 0.76 it
                    // reaches 0.646 in one frame.
                    _speechEnvelope += ((preserveVoice) ? 0.85f : 0.65f) * (targetEnv - _speechEnvelope);
                }
                // Hangover is reloaded on every speech frame: 16 frames (160 ms) in preserve mode,
                // 5 (50 ms) otherwise.
                _hangoverFrames = (preserveVoice) ? 16 : 5;
            }
            else
            {
                if (_hangoverFrames > 0)
                {
                    _hangoverFrames--;
                    // During hangover the preserve envelope keeps 0.95 per frame, leaving about
                    // 0.44 of its value after all 16 frames; afterwards it falls by 0.80 or 0.50
                    // per frame.
                    _speechEnvelope *= (preserveVoice ? 0.95f : 0.8f);
                }
                else
                {
                    _speechEnvelope *= (preserveVoice ? 0.80f : 0.50f);
                }
            }

            if (_speechEnvelope < 0.001f) _speechEnvelope = 0.0f;

            _telemetryVad = vadProbability;
            _telemetrySpeechEnv = _speechEnvelope;

            // 5. Calculate physical target dry/wet levels (Sheared blend to preserve speech structure)
            float strength = Math.Max(0f, Math.Min(1f, strengthPct * 0.01f));
            float speechFactor = _speechEnvelope;

            // Sheared dry level.
            float targetEffectiveDrySheared;
            // Both branches give 0.5 at strength 0.5, so the dry curve is continuous; above that
            // it falls quadratically, e.g. to 0.045 at 0.85.
            if (strength <= 0.5f)
            {
                targetEffectiveDrySheared = 1.0f - strength;
            }
            else
            {
                targetEffectiveDrySheared = 2.0f * (1.0f - strength) * (1.0f - strength);
            }

            // Dry level when no speech is detected: 0.00405 at strength 0.85. speechFactor blends
            // from it to the sheared level.
            float noiseFloorDry = (1.0f - strength) * (1.0f - strength) * 0.18f;
            float targetEffectiveDry = noiseFloorDry + (targetEffectiveDrySheared - noiseFloorDry) * speechFactor;
            // wetMix is the weight on the RNNoise output in the loop below, and the delayed dry
            // gets 1 - wetMix. At strength 0.85: silence gives 0.996 RNNoise, full speech gives
            // 0.955.
            float wetMix = 1.0f - targetEffectiveDry;

            // Post-gain (Gain FX main control)
            float noiseFloorGain = (preserveVoice) ? (1.0f - 0.9f * strength) : (1.0f - 0.97f * strength);
            float speechFloorGain = (preserveVoice) ? (1.0f + 0.04f * strength) : (1.0f - 0.08f * strength);
            // Post-gain scales only the RNNoise output. At strength 0.85 it runs from 0.235 in
            // noise to 1.034 in speech with preserve mode, or from 0.1755 to 0.932 without.
            float targetPostGain = noiseFloorGain + (speechFloorGain - noiseFloorGain) * speechFactor;

            float fromWet = _prevEffectiveWet;
            // Per-sample steps move alpha and g linearly from last frame's values. The last sample
            // gets 479/480 of the way, and the next frame starts exactly at the target.
            float dWet = (wetMix - fromWet) * (1.0f / RnnoiseFrameSize);
            float fromPostGain = _prevPostGain;
            float dGain = (targetPostGain - fromPostGain) * (1.0f / RnnoiseFrameSize);

            // 6. Combine wet/dry mix with delayed Dry
            for (int i = 0; i < RnnoiseFrameSize; i++)
            {
                // The dry sample is read before the two delay slots shift, so it is the one stored
                // two frames ago.
                float dryDelayed = _dryDelay1[i];
                _dryDelay1[i] = _dryDelay0[i];
                _dryDelay0[i] = _workHpDry[i];

                float wetSample = _workRnnOut[i] * InvInt16Scale;

                float alpha = fromWet + dWet * i;
                float g = fromPostGain + dGain * i;

                float mixedSample = dryDelayed * (1.0f - alpha) + (wetSample * g) * alpha;
                frame480[i] = SoftLimit(mixedSample);
            }

            _prevEffectiveWet = wetMix;
            _prevPostGain = targetPostGain;
            Interlocked.Increment(ref _totalFramesProcessed);
        }

        /// <summary>
        /// Identity up to 0.92; above that the excess is tanh-compressed toward 1.0 with slope 1 at
        /// the threshold. An input of 1.0 gives about 0.981, and 2.0 gives 1.0.
        /// </summary>
        private static float SoftLimit(float x)
        {
            float abs = x < 0f ? -x : x;
            const float threshold = 0.92f;
            if (abs <= threshold) return x;

            float sign = x < 0f ? -1f : 1f;
            float excess = abs - threshold;
            float denom = 1.0f - threshold;
            float comp = threshold + denom * (float)Math.Tanh(excess / denom);
            return sign * Math.Min(1.0f, comp);
        }

        /// <summary>
        /// Grows buffers to twice the need (at least 4096 or 8192) and never shrinks them. A grown
        /// array is new, so anything in the old one is lost.
        /// </summary>
        private void EnsureScratchCapacity(int monoLength, int sampleRate)
        {
            if (_monoScratch.Length < monoLength)
            {
                _monoScratch = new float[Math.Max(monoLength * 2, 4096)];
            }

            // Worst-case 48 kHz length plus 64 spare: 480 samples at 16 kHz need 1440 + 64 = 1504,
            // and rates below 8 kHz are sized as 8 kHz.
            int required48k = (int)Math.Ceiling(monoLength * (double)RnnoiseSampleRate / Math.Max(8000, sampleRate)) + 64;
            if (_resampleUpScratch.Length < required48k)
            {
                _resampleUpScratch = new float[Math.Max(required48k * 2, 8192)];
            }

            if (_resampleDownScratch.Length < monoLength + 64)
            {
                _resampleDownScratch = new float[Math.Max((monoLength + 64) * 2, 8192)];
            }
        }

        // ======================= CONTINUOUS RESAMPLERS (UP/DOWN) =======================
        private double _upPhase = 0.0;
        private float _upHist0, _upHist1, _upHist2, _upHist3;
        private bool _upPrimed;

        /// <summary>
        /// Streams input through a four-sample history with a phase accumulator. Phase and history
        /// persist between calls so consecutive buffers join without a seam; returns the count of
        /// 48 kHz samples written.
        /// </summary>
        private int UpsampleTo48k(float[] input, int inputLength, int inputSampleRate, float[] output48k)
        {
            if (inputLength <= 0) return 0;
            if (!_upPrimed)
            {
                // The first call fills the history with the first sample, so the output starts at
                // that level instead of ramping from zero.
                _upHist0 = _upHist1 = _upHist2 = _upHist3 = input[0];
                _upPhase = 0.0;
                _upPrimed = true;
            }

            // Phase advance per output, in input samples: 1/3 at 16 kHz, so each input yields
            // about three outputs.
            double ratio = inputSampleRate / (double)RnnoiseSampleRate;
            int outCount = 0;
            int inIdx = 0;

            while (true)
            {
                // Each whole unit of phase shifts one input sample into the history.
                while (_upPhase >= 1.0 && inIdx < inputLength)
                {
                    _upHist0 = _upHist1;
                    _upHist1 = _upHist2;
                    _upHist2 = _upHist3;
                    _upHist3 = input[inIdx++];
                    _upPhase -= 1.0;
                }

                // Stops when the next output needs input this buffer doesn't have; the leftover
                // phase waits for the next call.
                if (_upPhase >= 1.0 && inIdx >= inputLength) break;

                float f = (float)_upPhase;
                output48k[outCount++] = CubicHermite(_upHist0, _upHist1, _upHist2, _upHist3, f);
                _upPhase += ratio;
            }

            return outCount;
        }

        private float _downHist0, _downHist1, _downHist2, _downHist3;
        private bool _downPrimed;
        private float _antiAliasLpState;

        /// <summary>
        /// Low-pass filters the 48 kHz data in place and then resamples it to exactly
        /// exactOutputLength samples, whatever count the upsampler produced.
        /// </summary>
        private void DownsampleFrom48k(float[] input48k, int input48kLength, int targetSampleRate, float[] output, int exactOutputLength)
        {
            if (exactOutputLength <= 0) return;
            if (input48kLength <= 0)
            {
                Array.Clear(output, 0, exactOutputLength);
                return;
            }

            // One-pole coefficient for a corner at 45% of the target rate. At 16 kHz, 2π·7200 ≈
            // 45239 gives 45239 / 93239 ≈ 0.485; at 48 kHz or above it is 1 and the filter passes
            // the signal unchanged.
            float alpha = (targetSampleRate < RnnoiseSampleRate)
                ? (float)Math.Min(1.0, (2.0 * Math.PI * (targetSampleRate * 0.45)) / (RnnoiseSampleRate + 2.0 * Math.PI * (targetSampleRate * 0.45)))
                : 1.0f;

            float lpState = _antiAliasLpState;
            // The filter overwrites input48k, and its state carries into the next call.
            for (int i = 0; i < input48kLength; i++)
            {
                lpState += alpha * (input48k[i] - lpState);
                input48k[i] = lpState;
            }
            _antiAliasLpState = lpState;

            if (!_downPrimed)
            {
                _downHist0 = _downHist1 = _downHist2 = _downHist3 = input48k[0];
                _downPrimed = true;
            }

            // The step fits the whole input onto the output, e.g. 1442 samples into 480 gives
            // about 3.004.
            double step = input48kLength / (double)exactOutputLength;
            double pos = 0.0;

            for (int i = 0; i < exactOutputLength; i++)
            {
                int idx = (int)pos;
                float f = (float)(pos - idx);

                // Before index 0 the previous call's last filtered sample is used, and past the
                // end the last sample repeats.
                float y0 = GetSampleClamped(input48k, input48kLength, idx - 1, _downHist3);
                float y1 = GetSampleClamped(input48k, input48kLength, idx, _downHist3);
                float y2 = GetSampleClamped(input48k, input48kLength, idx + 1, input48k[input48kLength - 1]);
                float y3 = GetSampleClamped(input48k, input48kLength, idx + 2, input48k[input48kLength - 1]);

                output[i] = SoftLimit(CubicHermite(y0, y1, y2, y3, f));
                pos += step;
            }

            if (input48kLength >= 2)
            {
                _downHist2 = input48k[input48kLength - 2];
                _downHist3 = input48k[input48kLength - 1];
            }
            else
            {
                _downHist2 = _downHist3 = input48k[input48kLength - 1];
            }
        }

        private static float GetSampleClamped(float[] buf, int len, int index, float fallbackBefore)
        {
            if (index < 0) return fallbackBefore;
            if (index >= len) return buf[len - 1];
            return buf[index];
        }

        /// <summary>
        /// Catmull-Rom cubic: returns y1 at t = 0 and y2 at t = 1, with end slopes taken from the
        /// outer points.
        /// </summary>
        private static float CubicHermite(float y0, float y1, float y2, float y3, float t)
        {
            float c0 = y1;
            float c1 = 0.5f * (y2 - y0);
            float c2 = y0 - 2.5f * y1 + 2.0f * y2 - 0.5f * y3;
            float c3 = (0.5f * (y3 - y0)) + (1.5f * (y1 - y2));
            return (((c3 * t + c2) * t + c1) * t + c0);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Idempotent and run under _stateLock, so the native state is freed once and never during
        /// a frame; the finalizer path takes the same lock.
        /// </summary>
        private void Dispose(bool disposing)
        {
            lock (_stateLock)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;

                if (_rnnoiseState != IntPtr.Zero)
                {
                    NativeRnnoise.DestroyState(_rnnoiseState);
                    _rnnoiseState = IntPtr.Zero;
                }
            }
        }
    }
}
