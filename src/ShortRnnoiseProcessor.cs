/*
 * Runs a Photon Voice 16-bit sample processor through an engine. Each buffer passed to Process
 * goes to the engine with the stored sample rate and channel count. If a preview buffer is
 * attached and enabled, the buffer is then copied into it, and the same array is returned. Any
 * exception is swallowed so audio keeps flowing, and only the first one is logged. Dispose stops
 * further processing and disposes the engine only when this instance was constructed as its owner.
 */
using System;
using Photon.Voice;

namespace Lorrato.RepoNoiseSuppression
{
    public sealed class ShortRnnoiseProcessor : IProcessor<short>, IDisposable
    {
        private readonly RnnoiseDspEngine _engine;
        private readonly MicPreviewRingBuffer _previewBuffer;
        private readonly int _sampleRate;
        private readonly int _channels;
        private readonly bool _ownsEngine;
        private bool _disposed;
        private bool _errorLogged;

        public RnnoiseDspEngine Engine => _engine;
        public int SampleRate => _sampleRate;
        public int Channels => _channels;

        public ShortRnnoiseProcessor(
            RnnoiseDspEngine engine,
            int sampleRate,
            int channels,
            MicPreviewRingBuffer previewBuffer = null,
            bool ownsEngine = false)
        {
            _engine = engine ?? throw new ArgumentNullException(nameof(engine));
            // Non-positive rates default to 48000 and non-positive channel counts to 1, so passing
            // 0 and 0 gives 48000 Hz mono.
            _sampleRate = sampleRate > 0 ? sampleRate : 48000;
            _channels = channels > 0 ? channels : 1;
            _previewBuffer = previewBuffer;
            _ownsEngine = ownsEngine;
        }

        public short[] Process(short[] buf)
        {
            // After disposal, or for a null or empty buffer, the input is returned as-is without
            // touching the engine or the preview.
            if (_disposed || buf == null || buf.Length == 0) return buf;

            try
            {
                _engine.ProcessShortInPlace(buf, _sampleRate, _channels);

                if (_previewBuffer != null && _previewBuffer.IsEnabled)
                {
                    _previewBuffer.WriteShort(buf, _channels, _sampleRate);
                }
            }
            catch (Exception ex)
            {
                // The flag is never reset, so every later error for the life of this instance is
                // silent.
                if (!_errorLogged)
                {
                    _errorLogged = true;
                    RepoNoiseSuppressionPlugin.LogWarningSafe($"[ShortRnnoiseProcessor] Audio processing error (falling back to passthrough): {ex.Message}");
                }
            }

            return buf;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            if (_ownsEngine)
            {
                _engine.Dispose();
            }
        }
    }
}
