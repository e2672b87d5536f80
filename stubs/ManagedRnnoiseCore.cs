// Stand-in for the embedded managed Xiph RNNoise core that NativeRnnoise loads. The real core is a
// trained recurrent network; this one tracks the noise floor of the frame energy instead, reports a
// voice-activity probability from the frame's level over that floor, and scales the frame by a gain
// that falls as the frame nears the floor.
using System;

namespace Lorrato.RepoNoiseSuppression
{
    public sealed class ManagedRnnoiseCore
    {
        private const int FrameSize = 480;
        /// <summary>How fast the floor may climb while the level stays above it: 2 dB per second.</summary>
        private const float FloorRiseDbPerFrame = 0.02f;
        /// <summary>The gain on a frame at the floor, about -30 dB.</summary>
        private const float MinGain = 0.03f;

        private bool _hasFloor;
        private float _noiseFloorDb;

        public void Reset()
        {
            _hasFloor = false;
            _noiseFloorDb = 0f;
        }

        /// <summary>
        /// One 480-sample frame in 16-bit scale; output comes first. Returns the voice-activity
        /// probability in 0..1.
        /// </summary>
        public unsafe float ProcessFrame(float* output480, float* input480)
        {
            double energy = 0.0;
            for (int i = 0; i < FrameSize; i++)
            {
                energy += (double)input480[i] * input480[i];
            }

            // +1 keeps the log finite on digital silence.
            float levelDb = (float)(10.0 * Math.Log10(energy / FrameSize + 1.0));
            if (!_hasFloor || levelDb < _noiseFloorDb)
            {
                _noiseFloorDb = levelDb;
                _hasFloor = true;
            }
            else
            {
                _noiseFloorDb = Math.Min(levelDb, _noiseFloorDb + FloorRiseDbPerFrame);
            }

            float snrDb = levelDb - _noiseFloorDb;
            // Half at 9 dB over the floor, near 0 at the floor and near 1 from 18 dB up.
            float vad = (float)(1.0 / (1.0 + Math.Exp(-(snrDb - 9.0) / 2.0)));
            // Energy above the floor over all energy, as in spectral subtraction.
            float gain = Math.Max(MinGain, (float)(1.0 - Math.Pow(10.0, -snrDb / 10.0)));

            for (int i = 0; i < FrameSize; i++)
            {
                output480[i] = input480[i] * gain;
            }

            return vad;
        }
    }
}
