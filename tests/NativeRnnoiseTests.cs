/*
 * Calls NativeRnnoise directly. A created state turns one 480-sample frame into a VAD value in [0,
 * 1] and some non-zero output. After DestroyState, the same handle, a zero handle and an arbitrary
 * one all return 0 and leave the output untouched. Process scales a NoisyBursts frame by 32768 and
 * pins both arrays for the native call.
 */
using System;
using Xunit;

namespace Lorrato.RepoNoiseSuppression.Tests
{
    public class NativeRnnoiseTests
    {
        private static unsafe float Process(IntPtr state, float[] output)
        {
            float[] input = Signal.NoisyBursts(480, 48000);
            for (int i = 0; i < input.Length; i++) input[i] *= 32768f;
            fixed (float* outPtr = output)
            fixed (float* inPtr = input)
            {
                return NativeRnnoise.ProcessFrame(state, outPtr, inPtr);
            }
        }

        [Fact]
        public void Handles_ProcessUntilDestroyed_AndBadHandlesLeaveOutputUnwritten()
        {
            Assert.True(NativeRnnoise.EnsureInitialized());
            IntPtr state = NativeRnnoise.CreateState();
            Assert.NotEqual(IntPtr.Zero, state);

            var output = new float[480];
            float vad = Process(state, output);
            Assert.InRange(vad, 0f, 1f);
            Assert.Contains(output, s => s != 0f);

            NativeRnnoise.DestroyState(state);
            foreach (IntPtr handle in new[] { state, IntPtr.Zero, new IntPtr(int.MaxValue) })
            {
                // Filling the output with 7 shows that the call wrote nothing.
                Array.Fill(output, 7f);
                Assert.Equal(0f, Process(handle, output));
                Assert.All(output, s => Assert.Equal(7f, s));
            }
        }
    }
}
