/*
 * Checks MicPreviewRingBuffer's playback rules, at 48 kHz mono unless stated otherwise. It plays
 * silence until 40 ms (1920 samples) are queued, and again after it runs dry. It trims a backlog
 * past 5760 samples and empties itself when disabled. With interleaved input it keeps only the
 * first channel and records the source rate. Read pulls a fixed number of samples and returns
 * whatever came out.
 */
using System.Linq;
using Xunit;

namespace Lorrato.RepoNoiseSuppression.Tests
{
    public class MicPreviewRingBufferTests
    {
        private static float[] Read(MicPreviewRingBuffer buffer, int count)
        {
            var destination = new float[count];
            buffer.ReadFloat(destination);
            return destination;
        }

        /// <summary>
        /// Ramp(3) is 1, 2, 3; Ramp(3, 10) is 10, 11, 12.
        /// </summary>
        private static float[] Ramp(int count, int start = 1) => Enumerable.Range(start, count).Select(i => (float)i).ToArray();

        [Fact]
        public void Prebuffers40ms_AndPrebuffersAgainAfterAnUnderrun()
        {
            var buffer = new MicPreviewRingBuffer { IsEnabled = true };
            buffer.WriteFloat(Ramp(1919), 1919, 1, 48000);
            // 1919 samples is one short of 1920, so the reads give silence.
            Assert.All(Read(buffer, 10), s => Assert.Equal(0f, s));

            buffer.WriteFloat(Ramp(1, 1920), 1, 1, 48000);
            // The 1920th sample reaches the threshold, so all 1920 samples play, and the 5 extra
            // reads underrun to zero.
            float[] read = Read(buffer, 1925);
            Assert.Equal(Ramp(1920), read.Take(1920));
            Assert.All(read.Skip(1920), s => Assert.Equal(0f, s));

            buffer.WriteFloat(Ramp(100), 100, 1, 48000);
            // After the underrun, 100 samples are below the threshold again.
            Assert.All(Read(buffer, 10), s => Assert.Equal(0f, s));
        }

        [Fact]
        public void BacklogPast5760_IsCutTo2880()
        {
            var buffer = new MicPreviewRingBuffer { IsEnabled = true };
            buffer.WriteFloat(Ramp(5762, 0), 5762, 1, 48000);
            float[] read = Read(buffer, 2882);
            // Samples 0 to 5761 go in; what plays is 2881 through 5761, the newest 2881 samples,
            // and then silence.
            Assert.Equal(Ramp(2881, 2881), read.Take(2881));
            Assert.Equal(0f, read[2881]);
        }

        [Fact]
        public void Disabling_ClearsTheBuffer()
        {
            var buffer = new MicPreviewRingBuffer { IsEnabled = true };
            buffer.WriteFloat(Ramp(2000), 2000, 1, 48000);
            buffer.IsEnabled = false;
            buffer.IsEnabled = true;
            buffer.WriteFloat(Ramp(1000), 1000, 1, 48000);
            // 1000 samples alone are under 1920; had the first 2000 survived, this read would not
            // be silent.
            Assert.All(Read(buffer, 10), s => Assert.Equal(0f, s));
        }

        [Fact]
        public void Writes_KeepTheFirstChannel_AndTheirRate()
        {
            var buffer = new MicPreviewRingBuffer { IsEnabled = true };
            short[] stereoShorts = Enumerable.Range(0, 2000).Select(i => (short)(i % 2 == 0 ? 16384 : -16384)).ToArray();
            buffer.WriteShort(stereoShorts, 2, 16000);
            float[] stereoFloats = Enumerable.Range(0, 2000).Select(i => i % 2 == 0 ? 0.25f : -1f).ToArray();
            buffer.WriteFloat(stereoFloats, stereoFloats.Length, 2, 16000);

            Assert.Equal(16000, buffer.SourceSampleRate);
            float[] read = Read(buffer, 2000);
            // 16384 / 32768 = 0.5 from the left short channel, then 0.25 from the left float
            // channel; the right channels never appear.
            Assert.All(read.Take(1000), s => Assert.Equal(0.5f, s));
            Assert.All(read.Skip(1000), s => Assert.Equal(0.25f, s));
        }
    }
}
