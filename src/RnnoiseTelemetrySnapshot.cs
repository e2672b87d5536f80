namespace Lorrato.RepoNoiseSuppression
{
    /// <summary>
    /// One read of the engine's settings and meters, filled by RnnoiseDspEngine.GetTelemetrySnapshot.
    /// The default value reads as "not loaded" with every meter at zero.
    /// </summary>
    public struct RnnoiseTelemetrySnapshot
    {
        public bool IsNativeLoaded;
        public bool IsEnabled;
        public bool IsFallbackActive;
        public int SuppressionStrength;
        public bool PreserveVoiceQuality;
        public int SampleRate;
        public int Channels;
        public int LastFrameSampleCount;
        public float InputRms;
        public float OutputRms;
        public float InputPeak;
        public float OutputPeak;
        public float VadProbability;
        public float SpeechEnvelope;
        public float NoiseAttenuationDb;
        public float LastProcessTimeMs;
        public float AverageProcessTimeMs;
        public long TotalFramesProcessed;
    }
}
