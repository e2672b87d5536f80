// Stand-in for Photon Voice 2's core local voice types. There is no network: a frame pushed into a
// local voice runs its post-processors in order and is handed to FrameSent as what the voice
// sends.
using System;
using System.Collections.Generic;

namespace Photon.Voice
{
    public interface IProcessor<T> : IDisposable
    {
        /// <summary>Returns the processed frame, or null to drop it.</summary>
        T[] Process(T[] buf);
    }

    public class VoiceInfo
    {
        public VoiceInfo(int samplingRate, int channels)
        {
            SamplingRate = samplingRate;
            Channels = channels;
        }

        public int SamplingRate { get; }
        public int Channels { get; }
    }

    public abstract class LocalVoice
    {
        protected LocalVoice(VoiceInfo info)
        {
            Info = info;
        }

        public VoiceInfo Info { get; }
    }

    public class LocalVoiceAudio<T> : LocalVoice
    {
        private readonly List<IProcessor<T>> _postProcessors = new List<IProcessor<T>>();

        protected LocalVoiceAudio(VoiceInfo info) : base(info)
        {
        }

        /// <summary>Stand-in side: receives each frame the voice would send over the network.</summary>
        public event Action<T[]> FrameSent;

        public void AddPostProcessor(params IProcessor<T>[] processors) => _postProcessors.AddRange(processors);

        public void PushData(T[] buf)
        {
            foreach (IProcessor<T> processor in _postProcessors)
            {
                buf = processor.Process(buf);
                if (buf == null)
                {
                    return;
                }
            }
            FrameSent?.Invoke(buf);
        }
    }

    public class LocalVoiceAudioShort : LocalVoiceAudio<short>
    {
        public LocalVoiceAudioShort(VoiceInfo info) : base(info)
        {
        }
    }

    public class LocalVoiceAudioFloat : LocalVoiceAudio<float>
    {
        public LocalVoiceAudioFloat(VoiceInfo info) : base(info)
        {
        }
    }
}
