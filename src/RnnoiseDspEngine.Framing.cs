using System;

namespace Lorrato.RepoNoiseSuppression
{
    public sealed partial class RnnoiseDspEngine
    {
        /// <summary>
        /// Largest piece taken in one pass. The output FIFO holds at most two pieces and a frame
        /// before it is read, so neither FIFO can overflow.
        /// </summary>
        private const int MaxFifoPiece = (FifoCapacity - RnnoiseFrameSize) / 2;

        /// <summary>
        /// 48 kHz buffers of any length: whole 480-sample frames are cut from the input FIFO and
        /// processed, a partial frame waits for the next call, and exactly length samples come back
        /// from the output FIFO. Until that FIFO first holds a whole buffer the caller gets silence,
        /// so the stream starts at most one buffer late (less than a frame for shorter buffers) and
        /// then keeps its order; a later shortfall is filled with silence.
        /// </summary>
        private unsafe void ProcessFramedAt48k(float[] buffer, int length, int strengthPct, bool preserveVoice)
        {
            for (int offset = 0; offset < length; offset += MaxFifoPiece)
            {
                int count = Math.Min(MaxFifoPiece, length - offset);

                for (int i = 0; i < count; i++)
                {
                    _inFifo[_inFifoWrite] = buffer[offset + i];
                    _inFifoWrite = (_inFifoWrite + 1) & FifoMask;
                }
                _inFifoCount += count;

                fixed (float* frame = _workFrame)
                {
                    while (_inFifoCount >= RnnoiseFrameSize)
                    {
                        for (int i = 0; i < RnnoiseFrameSize; i++)
                        {
                            frame[i] = _inFifo[_inFifoRead];
                            _inFifoRead = (_inFifoRead + 1) & FifoMask;
                        }
                        _inFifoCount -= RnnoiseFrameSize;

                        ProcessSingleFrame480(frame, strengthPct, preserveVoice);

                        for (int i = 0; i < RnnoiseFrameSize; i++)
                        {
                            _outFifo[_outFifoWrite] = frame[i];
                            _outFifoWrite = (_outFifoWrite + 1) & FifoMask;
                        }
                        _outFifoCount += RnnoiseFrameSize;
                    }
                }

                if (!_fifoPrimed && _outFifoCount >= count)
                {
                    _fifoPrimed = true;
                }

                for (int i = 0; i < count; i++)
                {
                    if (_fifoPrimed && _outFifoCount > 0)
                    {
                        buffer[offset + i] = _outFifo[_outFifoRead];
                        _outFifoRead = (_outFifoRead + 1) & FifoMask;
                        _outFifoCount--;
                    }
                    else
                    {
                        buffer[offset + i] = 0f;
                    }
                }
            }
        }
    }
}
