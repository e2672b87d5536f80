/*
 * Boots the noise-suppression mod under BepInEx. Awake stores the instance and logger, resolves
 * the plugin folder and binds the config entries. It then tries to load the native RNNoise library
 * from that folder and logs the outcome, applies the Harmony patches declared on
 * VoiceHarmonyPatches, and creates a persistent host object carrying VoicePipelineManager and
 * NoiseSuppressionSettingsUI. Changes to the audio and logging settings are forwarded to
 * VoicePipelineManager.Instance.SyncConfiguration. Update rebuilds the host if it disappears,
 * OnDestroy destroys it, removes the patches and clears Instance, and the static log helpers
 * tolerate a missing logger.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Lorrato.RepoNoiseSuppression
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class RepoNoiseSuppressionPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID also names the Harmony instance, so UnpatchSelf in OnDestroy removes only the
        /// patches made under this id.
        /// </summary>
        public const string PluginGuid = "lorrato.repo.noisesuppression";
        public const string PluginName = "RepoNoiseSuppression";
        public const string PluginVersion = "1.0.0";

        private Harmony _harmony;
        private GameObject _runtimeHost;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this plugin.
        /// </summary>
        public static RepoNoiseSuppressionPlugin Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; }
        public static string PluginDirectory { get; private set; }

        // ======================= PUBLIC CONFIGURATIONS =======================
        public static ConfigEntry<bool> EnableNoiseSuppressionConfig { get; private set; }
        public static ConfigEntry<int> SuppressionStrengthConfig { get; private set; }
        public static ConfigEntry<bool> PreserveVoiceQualityConfig { get; private set; }
        public static ConfigEntry<bool> EnableDebugLoggingConfig { get; private set; }

        // Microphone testing options (Microphone Preview disabled by default)
        public static ConfigEntry<bool> EnableMicrophonePreviewConfig { get; private set; }

        // Real-time UI settings
        public static ConfigEntry<KeyCode> ToggleUiKeyConfig { get; private set; }

        // ======================= INITIALIZATION =======================
        private void Awake()
        {
            Instance = this;
            // Log is assigned first so the *Safe helpers work for every later step of
            // initialization.
            Log = Logger;

            try
            {
                // An empty Location and any exception while resolving it both fall back to the
                // BepInEx plugins folder, so the native library search always gets a directory.
                string location = typeof(RepoNoiseSuppressionPlugin).Assembly.Location;
                PluginDirectory = !string.IsNullOrEmpty(location)
                    ? Path.GetDirectoryName(location)
                    : Paths.PluginPath;
            }
            catch
            {
                PluginDirectory = Paths.PluginPath;
            }

            BindConfiguration();

            // A failed load does not stop startup: the patches and the runtime host are still
            // installed, and the warning states that voice audio passes through unprocessed.
            if (NativeRnnoise.EnsureInitialized(PluginDirectory))
            {
                Logger.LogInfo($"[{PluginName}] Loaded native RNNoise library (" + NativeRnnoise.LoadedLibraryPath + ", " +
                               $"frameSize={NativeRnnoise.FrameSize}, stateSize={NativeRnnoise.StateSize} bytes).");
            }
            else
            {
                Logger.LogWarning($"[{PluginName}] Native RNNoise library could not be loaded; falling back to passthrough VC audio. Reason: " + NativeRnnoise.LoadError);
            }

            _harmony = new Harmony(PluginGuid);
            // PatchAll with a type applies only the patches declared on that class.
            _harmony.PatchAll(typeof(VoiceHarmonyPatches));

            EnsureRuntimeHost();
            Logger.LogInfo($"[{PluginName}] v{PluginVersion} initialized successfully.");
        }

        private void Update()
        {
            // Unity's overloaded == is also true for a destroyed object, so a host removed by
            // scene or game code is rebuilt on the next frame.
            if (_runtimeHost == null)
            {
                EnsureRuntimeHost();
            }
        }

        private void OnDestroy()
        {
            // Each teardown step has its own try, so a failure while destroying the host still
            // lets the patches be removed.
            try
            {
                if (_runtimeHost != null)
                {
                    Destroy(_runtimeHost);
                    _runtimeHost = null;
                }
            }
            catch { }

            try
            {
                _harmony?.UnpatchSelf();
            }
            catch { }

            // Instance is cleared only if no other plugin instance has replaced it since.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        // ======================= CONFIGURATION BINDINGS =======================
        private void BindConfiguration()
        {
            EnableNoiseSuppressionConfig = Config.Bind(
                "1. General",
                "EnableNoiseSuppression",
                true,
                "Enable real-time RNNoise AI noise suppression on outgoing microphone voice chat. / ゲーム内VCの送信マイク音声にRNNoise AIノイズ抑制を適用します。");

            // AcceptableValueRange makes BepInEx clamp stored and assigned values to 0–100.
            SuppressionStrengthConfig = Config.Bind(
                "1. General",
                "SuppressionStrength",
                85,
                new ConfigDescription(
                    "Noise suppression strength (0 = Off / dry signal, 100 = Maximum RNNoise suppression). / ノイズ抑制強度 (0～100%)。",
                    new AcceptableValueRange<int>(0, 100)));

            PreserveVoiceQualityConfig = Config.Bind(
                "1. General",
                "PreserveVoiceQuality",
                true,
                "Prioritize natural human voice formants, whispers, and word endings using 20ms lookahead VAD and smooth hangover. / 声質優先モード（20ms先読みVADとスムーズなリリースにより小声や語尾の途切れを防ぎます）。");

            // ---------------- Microphone Testing Options (Disabled by default) ----------------
            EnableMicrophonePreviewConfig = Config.Bind(
                "2. Microphone Test",
                "EnableMicrophonePreview",
                false,
                "Play your own noise-suppressed microphone audio locally for testing. Keep OFF during normal play to avoid feedback/echo. / マイクテスト用プレビュー再生（通常プレイ時はハウリング防止のためOFFにしてください）。");

            // Always start each launch with Microphone Preview OFF
            if (EnableMicrophonePreviewConfig.Value)
            {
                // Assigning Value raises SettingChanged, but the handlers are attached only at the
                // end of this method, so this reset does not call SyncConfiguration.
                EnableMicrophonePreviewConfig.Value = false;
            }

            ToggleUiKeyConfig = Config.Bind(
                "3. UI",
                "ToggleUiKey",
                KeyCode.F9,
                "Hotkey to toggle the in-game AI Noise Suppression settings & live meter window. (Also opens automatically in Settings -> Audio). / ゲーム内ノイズ抑制設定パネルの表示切替キー（オーディオ設定画面でも自動表示されます）。");

            EnableDebugLoggingConfig = Config.Bind(
                "4. Diagnostics",
                "EnableDebugLogging",
                false,
                "Enable verbose diagnostic logging in BepInEx LogOutput.log. / 詳細なデバッグログ出力を有効化します。");

            // ToggleUiKey gets no handler here, so changing it never triggers SyncConfiguration.
            EnableNoiseSuppressionConfig.SettingChanged += OnAnyConfigChanged;
            SuppressionStrengthConfig.SettingChanged += OnAnyConfigChanged;
            PreserveVoiceQualityConfig.SettingChanged += OnAnyConfigChanged;
            EnableMicrophonePreviewConfig.SettingChanged += OnAnyConfigChanged;
            EnableDebugLoggingConfig.SettingChanged += OnAnyConfigChanged;
        }

        private static void OnAnyConfigChanged(object sender, EventArgs e)
        {
            // If the pipeline manager does not exist yet, the change is dropped here rather than
            // queued.
            VoicePipelineManager.Instance?.SyncConfiguration();
        }

        private void EnsureRuntimeHost()
        {
            // Idempotent: Awake and Update both call this, and it builds the host only when none
            // is alive.
            if (_runtimeHost != null)
            {
                return;
            }

            _runtimeHost = new GameObject("RepoNoiseSuppression_RuntimeHost");
            // DontDestroyOnLoad keeps the host and its components across scene loads.
            DontDestroyOnLoad(_runtimeHost);

            _runtimeHost.AddComponent<VoicePipelineManager>();
            _runtimeHost.AddComponent<NoiseSuppressionSettingsUI>();
        }

        internal static void LogInfoSafe(string message)
        {
            // Null-conditional calls make these helpers silent no-ops before Awake has assigned
            // Log.
            Log?.LogInfo(message);
        }

        internal static void LogWarningSafe(string message)
        {
            Log?.LogWarning(message);
        }

        internal static void LogErrorSafe(string message)
        {
            Log?.LogError(message);
        }

        internal static void LogDebugSafe(string message)
        {
            // Debug lines go out at Info level with a [Debug] prefix. Nothing is logged before the
            // config entry is bound or while it is off.
            if (EnableDebugLoggingConfig?.Value == true)
            {
                Log?.LogInfo("[Debug] " + message);
            }
        }
    }
}
