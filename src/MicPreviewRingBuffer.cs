/*
 * Holds one channel of the player's processed mic audio so the mic-test output can play it back,
 * with writers and the reader sharing the buffer under one lock. WriteShort and WriteFloat take
 * the first channel of each interleaved frame, turn it into float and push it. ReadFloat gives
 * silence until enough samples have queued, then drains them, and it falls back to silence and
 * waiting after an underrun. A backlog cap keeps playback close to the live voice. Turning
 * IsEnabled off drops all queued audio.
 */
using System;

namespace Lorrato.RepoNoiseSuppression
{
    /// <summary>
    /// 自分が発言したマイク音声（NSフィルター＋ローカルFX処理済み）を一時的に保持し、
    /// マイクテスト出力時の再生側へ供給するためのリングバッファ。
    /// テスト無効時は書き込みを停止します。
    /// </summary>
    public sealed class MicPreviewRingBuffer
    {
        private const int Capacity = 48000; // 最大1秒分の余裕を持たせた循環バッファ（Mono想定）
        private const int PrebufferSamples = 1920; // プレビュー再生開始のための先行プリバッファ（40ms分）

        private readonly object _sync = new object();
        private readonly float[] _buffer = new float[Capacity];

        private int _readIndex = 0;
        private int _writeIndex = 0;
        private int _count = 0;
        /// <summary>
        /// While true, ReadFloat outputs silence and consumes nothing. It is set again when a read
        /// runs dry, so playback waits for a fresh prebuffer.
        /// </summary>
        private bool _buffering = true;

        /// <summary>
        /// Volatile because the write and read paths, and the property, read these fields before
        /// taking the lock.
        /// </summary>
        private volatile bool _enabled = false;
        private volatile int _sourceSampleRate = 48000;

        /// <summary>
        /// リングバッファへの書き込みを許可するかどうか。無効化するとバッファを消去します。
        /// </summary>
        public bool IsEnabled
        {
            get => _enabled;
            set
            {
                // Setting the same value again is a no-op, so repeated "false" writes do not clear
                // the buffer.
                if (_enabled == value)
                {
                    return;
                }

                _enabled = value;
                if (!value)
                {
                    Clear();
                }
            }
        }

        /// <summary>
        /// 現在のバッファのサンプリングレート（Hz、最後に書き込まれたデータのレートを反映）。
        /// </summary>
        public int SourceSampleRate => _sourceSampleRate;

        /// <summary>
        /// バッファ内の再生済みデータを消去し、先行プリバッファ状態からやり直します。
        /// </summary>
        public void Clear()
        {
            lock (_sync)
            {
                _readIndex = 0;
                _writeIndex = 0;
                _count = 0;
                _buffering = true;
                // Clears the stored samples as well, so no old audio stays in the array.
                Array.Clear(_buffer, 0, Capacity);
            }
        }

        /// <summary>
        /// 16bit short[] サンプルバッファから、
        /// プレビュー用に先頭チャンネルのみを抽出して書き込みます（スレッドセーフ）。
        /// </summary>
        public void WriteShort(short[] samples, int channels, int sampleRate)
        {
            if (!_enabled || samples == null || samples.Length == 0 || channels <= 0)
            {
                return;
            }

            // Set outside the lock, so the last caller's rate wins. A zero or negative rate is
            // stored as 48000.
            _sourceSampleRate = sampleRate > 0 ? sampleRate : 48000;
            // A trailing partial frame is ignored: 7 samples with 2 channels give 3 frames, read
            // from indices 0, 2 and 4.
            int frameCount = samples.Length / channels;

            lock (_sync)
            {
                for (int i = 0; i < frameCount; i++)
                {
                    // Divides by 32768, so -32768 maps to exactly -1.0 and 32767 to just under
                    // 1.0.
                    PushSampleLocked(samples[i * channels] / 32768.0f);
                }
            }
        }

        /// <summary>
        /// float[] サンプルバッファから、プレビュー用に先頭チャンネルのみを抽出して書き込みます。
        /// </summary>
        public void WriteFloat(float[] samples, int count, int channels, int sampleRate)
        {
            if (!_enabled || samples == null || count <= 0 || channels <= 0)
            {
                return;
            }

            _sourceSampleRate = sampleRate > 0 ? sampleRate : 48000;
            // Bounded by the array length as well as count: length 960, count 1000 and 2 channels
            // give 480 frames.
            int frameCount = Math.Min(samples.Length, count) / channels;

            lock (_sync)
            {
                for (int i = 0; i < frameCount; i++)
                {
                    PushSampleLocked(samples[i * channels]);
                }
            }
        }

        private void PushSampleLocked(float sample)
        {
            // 容量オーバー時は古いサンプルを破棄（リングバッファ）して最新の音声を保持する
            if (_count >= Capacity)
            {
                _readIndex = (_readIndex + 1) % Capacity;
                _count--;
            }

            // 再生側の消費が遅れて5760サンプルを超えて溜まった場合は、
            // 遅延の蓄積を防ぐため再生ヘッドを前進させて残りを2880サンプルまで詰める。
            if (_count > 5760)
            {
                // The oldest samples are skipped by moving the read index. Example: 5761 queued
                // gives drop 2881, leaving 2880, and this push makes it 2881.
                int drop = _count - 2880;
                _readIndex = (_readIndex + drop) % Capacity;
                _count -= drop;
            }

            _buffer[_writeIndex] = sample;
            _writeIndex = (_writeIndex + 1) % Capacity;
            _count++;

            // Playback is released once 1920 samples are queued.
            if (_buffering && _count >= PrebufferSamples)
            {
                _buffering = false;
            }
        }

        /// <summary>
        /// 再生側から呼ばれます。
        /// バッファにデータがなければ0フィルタ（無音）を返します。
        /// </summary>
        public void ReadFloat(float[] destination)
        {
            if (destination == null || destination.Length == 0)
            {
                return;
            }

            // Checked outside the lock, so a disabled buffer returns silence without touching
            // shared state.
            if (!_enabled)
            {
                Array.Clear(destination, 0, destination.Length);
                return;
            }

            lock (_sync)
            {
                // No partial output during prebuffering: the whole block is zero.
                if (_buffering || _count == 0)
                {
                    Array.Clear(destination, 0, destination.Length);
                    return;
                }

                for (int i = 0; i < destination.Length; i++)
                {
                    if (_count > 0)
                    {
                        destination[i] = _buffer[_readIndex];
                        _readIndex = (_readIndex + 1) % Capacity;
                        _count--;
                    }
                    else
                    {
                        destination[i] = 0f;
                        // On underrun the rest of the block is zero-filled and prebuffering starts
                        // again.
                        _buffering = true;
                    }
                }
            }
        }
    }
}
