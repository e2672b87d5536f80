/*
 * Decides whether the UI shows Japanese or English and supplies each label in both languages. A
 * forced LanguageMode wins. In Auto mode the language is read from the game's locale code through
 * reflection, or else from the OS UI culture. The Auto result is cached for one second of the
 * caller's unscaled time. Every text method takes the resulting flag and picks one of two literals
 * or formats.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;

namespace Lorrato.RepoNoiseSuppression
{
    public static class NoiseSuppressionLocalization
    {
        public static UiLanguageMode LanguageMode { get; set; } = UiLanguageMode.Auto;

        /// <summary>
        /// Resolved once by reflection. If the method is missing this is null, and detection falls
        /// back to the OS culture.
        /// </summary>
        private static readonly System.Reflection.MethodInfo LocaleGetCodeMethod =
            AccessTools.Method(typeof(SemiFunc), "LocaleGetCode");

        private static float _nextCheckTime = 0f;
        /// <summary>
        /// Reported as Japanese until the first detection runs.
        /// </summary>
        private static bool _cachedIsJapanese = true;

        public static bool IsJapanese(float currentUnscaledTime = 0f)
        {
            if (LanguageMode == UiLanguageMode.Japanese) return true;
            if (LanguageMode == UiLanguageMode.English) return false;

            // A time of zero or less skips the cache. Example: a call at 10.0 detects and sets the
            // next check to 11.0, a call at 10.5 returns the cached value, and a call at 11.0
            // detects again.
            if (currentUnscaledTime <= 0f || currentUnscaledTime >= _nextCheckTime)
            {
                _nextCheckTime = currentUnscaledTime + 1.0f;
                _cachedIsJapanese = DetectGameJapanese();
            }
            return _cachedIsJapanese;
        }

        private static bool DetectGameJapanese()
        {
            try
            {
                if (LocaleGetCodeMethod != null)
                {
                    // Static call with no arguments. A non-string, empty or throwing result falls
                    // through to the culture check.
                    if (LocaleGetCodeMethod.Invoke(null, null) is string code && !string.IsNullOrEmpty(code))
                    {
                        // Any code beginning with "ja" in any case, such as "ja-JP", counts as
                        // Japanese.
                        return code.StartsWith("ja", StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
            catch
            {
                // Fallback safely
            }

            try
            {
                return string.Equals(System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, "ja", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // If even the culture lookup throws, Japanese is assumed.
                return true;
            }
        }

        public static string Title(bool ja) => ja ? "AI ノイズ抑制 (RNNoise)" : "AI Noise Suppression (RNNoise)";
        public static string Subtitle(bool ja) => ja ? "R.E.P.O. リアルタイム音声ノイズ除去" : "R.E.P.O. Real-Time Voice Denoiser";
        public static string EnableToggleLabel(bool ja) => ja ? "ノイズ抑制を有効化" : "Enable Noise Suppression";
        /// <summary>
        /// pct is inserted as given, so the caller supplies the 0–100 value.
        /// </summary>
        public static string StrengthSliderLabel(bool ja, int pct) => ja ? $"抑制強度: {pct}%" : $"Suppression Strength: {pct}%";
        public static string PreserveVoiceToggleLabel(bool ja) => ja ? "声質優先モード (語尾・小声保護)" : "Preserve Voice Quality (20ms Lookahead)";
        public static string MicPreviewToggleLabel(bool ja) => ja ? "マイクテスト (自分の声を聴く)" : "Mic Test (Hear Processed Voice)";
        public static string MicPreviewWarning(bool ja) => ja ? "※ハウリング防止のためヘッドホン推奨（通常時はOFFにしてください）" : "* Use headphones to avoid feedback loop (keep OFF during normal play)";
        
        public static string InputLevelLabel(bool ja) => ja ? "入力音量 (処理前)" : "Mic Input (Raw)";
        public static string OutputLevelLabel(bool ja) => ja ? "出力音量 (処理後)" : "VC Output (Clean)";
        public static string VadLevelLabel(bool ja) => ja ? "音声検出確率 (RNNoise VAD)" : "Voice Activity (RNNoise VAD)";
        /// <summary>
        /// Shown with one decimal: 12.345 becomes "12.3".
        /// </summary>
        public static string AttenuationLabel(bool ja, float db) => ja ? $"ノイズ減衰量: {db:F1} dB" : $"Noise Reduction: {db:F1} dB";
        
        public static string StatusHeader(bool ja) => ja ? "現在の動作状態" : "Operating Status";
        public static string StatusActiveInGame(bool ja) => ja ? "稼働中 (ゲーム内VC接続済)" : "ACTIVE (In-Game VC Connected)";
        public static string StatusActiveMenu(bool ja) => ja ? "稼働中 (設定メニュー・マイクテスト)" : "ACTIVE (Audio Settings Mic Test)";
        public static string StatusStandby(bool ja) => ja ? "待機中 (VC開始時に自動適用)" : "STANDBY (Auto-attaches on VC start)";
        public static string StatusBypassed(bool ja) => ja ? "OFF (オリジナル音声をそのまま送信)" : "BYPASSED (Sending original mic audio)";
        public static string StatusFallback(bool ja) => ja ? "フォールバック (標準VC音声で継続中)" : "FALLBACK (Native DLL unavailable)";
        
        /// <summary>
        /// procMs is shown with two decimals, and webrtcBypassed only chooses between two status
        /// labels.
        /// </summary>
        public static string FormatDetails(bool ja, int sampleRate, int frameSamples, float procMs, long totalFrames, bool webrtcBypassed)
        {
            if (ja)
            {
                string webrtcStatus = webrtcBypassed ? "WebRTC二重抑制: 自動回避済" : "WebRTC標準";
                return $"周波数: {sampleRate} Hz | フレーム: {frameSamples} samples | 処理時間: {procMs:F2} ms | {webrtcStatus} | 累計: {totalFrames} frames";
            }
            else
            {
                string webrtcStatus = webrtcBypassed ? "WebRTC Double-NS: Bypassed" : "WebRTC Default";
                return $"Rate: {sampleRate} Hz | Frame: {frameSamples} smp | DSP Time: {procMs:F2} ms | {webrtcStatus} | Frames: {totalFrames}";
            }
        }
        
        /// <summary>
        /// keyName is inserted inside square brackets exactly as passed.
        /// </summary>
        public static string HotkeyHint(bool ja, string keyName) => ja 
            ? $"[{keyName}] キーでパネル表示切替 / オーディオ設定画面と連動表示" 
            : $"Press [{keyName}] to toggle panel / Auto-shown in Audio Settings";
    }
}
