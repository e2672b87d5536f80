/*
 * Drives RnnoiseDspEngine with synthetic signals from Signal and checks how it behaves as a
 * stream. Blocks that are not whole 480-sample frames come out in order, one block late. 16 kHz
 * input keeps its length and loses energy. A disabled, zero-strength or disposed engine leaves
 * shorts as they are. Stereo becomes two matching channels, non-finite samples become zero, 96 kHz
 * output keeps Catmull-Rom continuity across blocks, and a rate change gives the same output as a
 * new engine. ProcessInBlocks drives all the float cases.
 */
using System;
using System.Linq;
using Xunit;
using static Lorrato.RepoNoiseSuppression.Tests.Signal;

namespace Lorrato.RepoNoiseSuppression.Tests
{
    public class EngineTests
    {
        /// <summary>
        /// Copies each block out, processes it as mono in place and writes it back; the last block
        /// is shorter when the length is not a multiple of block.
        /// </summary>
        private static float[] ProcessInBlocks(RnnoiseDspEngine engine, float[] input, int block, int sampleRate)
        {
            float[] output = (float[])input.Clone();
            for (int i = 0; i < output.Length; i += block)
            {
                float[] buffer = output.Skip(i).Take(block).ToArray();
                engine.ProcessFloatInPlace(buffer, sampleRate, 1);
                buffer.CopyTo(output, i);
            }
            return output;
        }

        [Fact]
        public void FramedPath_KeepsEverySampleInOrder_BehindTheFifoLag()
        {
            // 60 blocks of 512 are 64 frames of 480.
            float[] input = NoisyBursts(30720, 48000);
            using var whole = new RnnoiseDspEngine();
            using var framed = new RnnoiseDspEngine();

            float[] reference = ProcessInBlocks(whole, input, 480, 48000);
            float[] output = ProcessInBlocks(framed, input, 512, 48000);

            // The first block is silence while the output FIFO fills; then the stream follows one block behind.
            Assert.All(output.Take(512), s => Assert.Equal(0f, s));
            // output[512 + k] must equal reference[k], so output[512] is reference[0]; the last
            // 512 reference samples have no counterpart in the framed output.
            Assert.Equal(reference.Take(input.Length - 512), output.Skip(512));
            // 64 = 30720 / 480: every input sample went through the denoiser as whole frames.
            Assert.Equal(64, framed.GetTelemetrySnapshot().TotalFramesProcessed);
        }

        [Fact]
        public void SixteenKilohertz_KeepsLength_AndDenoisesNoise()
        {
            using var engine = new RnnoiseDspEngine();
            short[] noise = Noise(16000, 0.05f).Select(s => (short)(s * 32768)).ToArray();
            short[] output = (short[])noise.Clone();
            // 320 samples is 20 ms at 16 kHz.
            for (int i = 0; i < output.Length; i += 320)
            {
                short[] block = output.Skip(i).Take(320).ToArray();
                Assert.True(engine.ProcessShortInPlace(block, 16000, 1));
                block.CopyTo(output, i);
            }

            // RMS is measured from sample 8000 on, the second half-second, and the output's must
            // be under 30% of the input's.
            Assert.True(Rms(output.Skip(8000).Select(s => (float)s)) < 0.3f * Rms(noise.Skip(8000).Select(s => (float)s)));
            RnnoiseTelemetrySnapshot snapshot = engine.GetTelemetrySnapshot();
            Assert.Equal(16000, snapshot.SampleRate);
            Assert.Equal(320, snapshot.LastFrameSampleCount);
            Assert.True(snapshot.NoiseAttenuationDb < 0f);
        }

        /// <summary>
        /// Cases: disabled; enabled with strength -5, which clamps to 0; enabled but disposed. Each
        /// must pass the shorts through unchanged.
        /// </summary>
        [Theory]
        [InlineData(false, 85, false)]
        [InlineData(true, -5, false)]
        [InlineData(true, 85, true)]
        public void Passthrough_LeavesShortsUntouched_AndReportsZeroDb(bool enabled, int strength, bool disposed)
        {
            var engine = new RnnoiseDspEngine { EnableNoiseSuppression = enabled, SuppressionStrength = strength };
            if (disposed) engine.Dispose();
            short[] input = Noise(960, 0.05f).Select(s => (short)(s * 32768)).ToArray();
            short[] buffer = (short[])input.Clone();

            Assert.False(engine.ProcessShortInPlace(buffer, 48000, 1));
            Assert.Equal(input, buffer);
            Assert.Equal(0f, engine.GetTelemetrySnapshot().NoiseAttenuationDb);
            // Only the disposed engine reports that fallback is active.
            Assert.Equal(disposed, engine.GetTelemetrySnapshot().IsFallbackActive);
            Assert.Equal(Math.Clamp(strength, 0, 100), engine.SuppressionStrength);
            // In the disposed case this is a second Dispose, which must not throw.
            engine.Dispose();
        }

        [Fact]
        public void Stereo_IsDownmixedToBothChannels_AndNonFiniteSamplesBecomeZero()
        {
            using var engine = new RnnoiseDspEngine();
            float[] stereo = NoisyBursts(1920, 48000);
            stereo[10] = float.NaN;
            stereo[11] = float.PositiveInfinity;
            // The 1920 floats are 960 left/right pairs.
            Assert.True(engine.ProcessFloatSliceInPlace(stereo, stereo.Length, 48000, 2));
            for (int i = 0; i < stereo.Length; i += 2)
            {
                Assert.True(float.IsFinite(stereo[i]));
                Assert.Equal(stereo[i], stereo[i + 1]);
            }

            // With suppression off, non-finite samples are still replaced by 0 and finite ones
            // pass unchanged.
            engine.EnableNoiseSuppression = false;
            float[] mono = { 0.25f, float.NaN, float.NegativeInfinity, -0.5f };
            engine.ProcessFloatInPlace(mono, 48000, 1);
            Assert.Equal(new[] { 0.25f, 0f, 0f, -0.5f }, mono);
        }

        [Fact]
        public void NinetySixKilohertz_InterpolatesAcrossBlockEdges_FromThePreviousBlocksLastSample()
        {
            using var engine = new RnnoiseDspEngine();
            // One second at 96 kHz, fed in 20 ms blocks of 1920 samples.
            float[] output = ProcessInBlocks(engine, NoisyBursts(96000, 96000), 1920, 96000);

            // Even outputs are the 48 kHz samples; an odd one is the Catmull-Rom midpoint of its four neighbours.
            for (int start = 3840; start < output.Length; start += 1920)
            {
                float midpoint = (-output[start - 2] + 9 * output[start] + 9 * output[start + 2] - output[start + 4]) / 16f;
                Assert.Equal(midpoint, output[start + 1], 1e-5f);
            }
        }

        [Fact]
        public void FormatChange_ResetsStreamState()
        {
            float[] first = NoisyBursts(9600, 48000);
            float[] second = NoisyBursts(3200, 16000);
            using var changed = new RnnoiseDspEngine();
            using var fresh = new RnnoiseDspEngine();

            ProcessInBlocks(changed, first, 960, 48000);
            // After 48 kHz audio, the 16 kHz output must match a fresh engine's output sample for
            // sample.
            Assert.Equal(ProcessInBlocks(fresh, second, 320, 16000), ProcessInBlocks(changed, second, 320, 16000));
        }
    }
}
