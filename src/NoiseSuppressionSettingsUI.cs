/*
 * Draws an IMGUI window with settings and meters for noise suppression. It appears while the
 * game's audio settings menu is open, or after the user pins it with a configurable hotkey. Update
 * handles the hotkey, switches microphone preview off when the audio menu closes while the window
 * is not pinned, and smooths telemetry levels. OnGUI positions the window and draws it through
 * DrawWindowContents, which reads and writes the plugin's config entries and calls
 * SyncConfiguration on the pipeline manager after each change. Fonts, textures and styles are
 * built lazily on first draw, and the ones created here are destroyed in OnDestroy.
 */
using UnityEngine;

namespace Lorrato.RepoNoiseSuppression
{
    public sealed class NoiseSuppressionSettingsUI : MonoBehaviour
    {
        /// <summary>
        /// Placeholder size only: OnGUI replaces the whole rect on first draw, with a height of
        /// 475.
        /// </summary>
        private Rect _windowRect = new(0f, 0f, 430f, 470f);
        /// <summary>
        /// True when the window was opened with the hotkey. It keeps the window shown after the
        /// audio menu closes and is the only state in which the X button appears.
        /// </summary>
        private bool _manualVisible;
        /// <summary>
        /// The previous frame's menu state, used to detect the single frame on which the menu goes
        /// from open to closed.
        /// </summary>
        private bool _wasAudioMenuOpen;
        private bool _rectInitialized;

        /// <summary>
        /// Smoothed values shown by the meters and the attenuation label. They advance only while
        /// the window is visible, so on reopening they resume from their last values.
        /// </summary>
        private float _smoothInLevel;
        private float _smoothOutLevel;
        private float _smoothVad;
        private float _smoothAttenDb;

        private Font _uiFont;
        /// <summary>
        /// True only when the font came from the OS font list; the built-in fallback font is left
        /// alone in OnDestroy.
        /// </summary>
        private bool _ownsFont;
        private Texture2D _bgTex;
        private Texture2D _panelTex;
        private Texture2D _barBgTex;
        private Texture2D _barInTex;
        private Texture2D _barOutTex;
        private Texture2D _barVadTex;

        private GUIStyle _windowStyle;
        private GUIStyle _headerStyle;
        private GUIStyle _subHeaderStyle;
        private GUIStyle _labelStyle;
        private GUIStyle _smallStyle;
        private GUIStyle _badgeStyle;
        private GUIStyle _toggleStyle;
        private GUIStyle _buttonStyle;

        private void Update()
        {
            // A missing config entry falls back to F9, and KeyCode.None turns the hotkey off
            // entirely.
            KeyCode toggleKey = RepoNoiseSuppressionPlugin.ToggleUiKeyConfig?.Value ?? KeyCode.F9;
            if (toggleKey != KeyCode.None && Input.GetKeyDown(toggleKey))
            {
                _manualVisible = !_manualVisible;
            }

            bool audioOpen = VoiceHarmonyPatches.IsAudioSettingsMenuOpen();
            // Fires once on the frame the audio menu closes. Unless the window is pinned by
            // hotkey, preview is switched off so it does not stay on once its toggle is no longer
            // on screen.
            if (_wasAudioMenuOpen && !audioOpen && !_manualVisible)
            {
                if (RepoNoiseSuppressionPlugin.EnableMicrophonePreviewConfig != null && RepoNoiseSuppressionPlugin.EnableMicrophonePreviewConfig.Value)
                {
                    RepoNoiseSuppressionPlugin.EnableMicrophonePreviewConfig.Value = false;
                }
            }
            _wasAudioMenuOpen = audioOpen;

            VoicePipelineManager mgr = VoicePipelineManager.Instance;
            // Telemetry is read and smoothed only while the window is visible.
            if (mgr != null && (_manualVisible || audioOpen))
            {
                RnnoiseTelemetrySnapshot snap = mgr.ActiveEngine.GetTelemetrySnapshot();
                // Clamping the frame time keeps the lerp factor bounded. At 60 fps, dt is about
                // 0.0167, which gives 0.27 for the levels. A long hitch is capped at 0.1, which
                // gives 1.6; Mathf.Lerp clamps that to 1, so the value jumps straight to its
                // target.
                float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0.001f, 0.1f);

                // RMS is scaled by 8 before clamping, so the bar is full at an RMS of 0.125, and
                // an RMS of 0.05 shows as 0.4.
                float rawInRms = Mathf.Clamp01(snap.InputRms * 8f);
                float rawOutRms = Mathf.Clamp01(snap.OutputRms * 8f);

                _smoothInLevel = Mathf.Lerp(_smoothInLevel, rawInRms, dt * 16f);
                _smoothOutLevel = Mathf.Lerp(_smoothOutLevel, rawOutRms, dt * 16f);
                _smoothVad = Mathf.Lerp(_smoothVad, Mathf.Clamp01(snap.VadProbability), dt * 14f);
                // Attenuation is smoothed in dB with no clamp, and at the slowest rate of the four
                // values.
                _smoothAttenDb = Mathf.Lerp(_smoothAttenDb, snap.NoiseAttenuationDb, dt * 10f);
            }
        }

        private void OnGUI()
        {
            bool audioOpen = VoiceHarmonyPatches.IsAudioSettingsMenuOpen();
            if (!_manualVisible && !audioOpen) return;

            EnsureStyles();

            // Re-places the window on first draw, or when its top-left corner is within 100 px of,
            // or past, the right or bottom edge, for example after the resolution shrinks.
            if (!_rectInitialized || _windowRect.x > Screen.width - 100f || _windowRect.y > Screen.height - 100f)
            {
                float w = 430f;
                float h = 475f;
                // Puts the window 36 px from the right edge and centred vertically, never closer
                // than 20 px to the top or left. On a 1920x1080 screen this gives x=1454 and
                // y=302.5.
                float startX = Mathf.Max(20f, Screen.width - w - 36f);
                float startY = Mathf.Max(20f, (Screen.height - h) * 0.5f);
                _windowRect = new Rect(startX, startY, w, h);
                _rectInitialized = true;
            }

            // GUI.Window returns the rect moved by any drag this frame, and storing it back is
            // what makes dragging persist.
            _windowRect = GUI.Window(948271, _windowRect, DrawWindowContents, string.Empty, _windowStyle);
        }

        private void DrawWindowContents(int windowId)
        {
            bool ja = NoiseSuppressionLocalization.IsJapanese(Time.unscaledTime);
            VoicePipelineManager mgr = VoicePipelineManager.Instance;
            // With no manager, a default snapshot gives zero readings and, because IsNativeLoaded
            // is false, the fallback status.
            RnnoiseTelemetrySnapshot snap = mgr != null ? mgr.ActiveEngine.GetTelemetrySnapshot() : default;

            GUILayout.BeginVertical();

            GUILayout.BeginHorizontal();
            GUILayout.Label(NoiseSuppressionLocalization.Title(ja), _headerStyle);
            GUILayout.FlexibleSpace();

            // The label shows the stored mode; only the automatic mode also shows which language
            // it resolved to.
            string langLabel = NoiseSuppressionLocalization.LanguageMode switch
            {
                UiLanguageMode.Japanese => "JP",
                UiLanguageMode.English => "EN",
                _ => ja ? "AUTO(JP)" : "AUTO(EN)"
            };

            if (GUILayout.Button(langLabel, _buttonStyle, GUILayout.Width(76f), GUILayout.Height(22f)))
            {
                // Steps to the next mode by integer value, wrapping to 0 through modulo 3.
                NoiseSuppressionLocalization.LanguageMode = (UiLanguageMode)(((int)NoiseSuppressionLocalization.LanguageMode + 1) % 3);
            }

            // The close button exists only when the window is pinned by hotkey. When the audio
            // menu alone is showing the window, leaving the menu hides it.
            if (_manualVisible && GUILayout.Button("X", _buttonStyle, GUILayout.Width(26f), GUILayout.Height(22f)))
            {
                _manualVisible = false;
            }
            GUILayout.EndHorizontal();

            GUILayout.Label(NoiseSuppressionLocalization.Subtitle(ja), _subHeaderStyle);
            GUILayout.Space(6f);

            DrawStatusBox(ja, mgr, snap);
            GUILayout.Space(8f);

            // Each control reads the current config value and draws it. It writes back only when
            // the user changed the value and the entry exists, then asks the manager to resync. A
            // missing entry shows its default but cannot be changed.
            bool currentEnabled = RepoNoiseSuppressionPlugin.EnableNoiseSuppressionConfig?.Value ?? true;
            bool toggledEnabled = GUILayout.Toggle(currentEnabled, "  " + NoiseSuppressionLocalization.EnableToggleLabel(ja), _toggleStyle);
            if (toggledEnabled != currentEnabled && RepoNoiseSuppressionPlugin.EnableNoiseSuppressionConfig != null)
            {
                RepoNoiseSuppressionPlugin.EnableNoiseSuppressionConfig.Value = toggledEnabled;
                mgr?.SyncConfiguration();
            }

            GUILayout.Space(6f);

            int currentStrength = RepoNoiseSuppressionPlugin.SuppressionStrengthConfig?.Value ?? 85;
            GUILayout.BeginHorizontal();
            GUILayout.Label(NoiseSuppressionLocalization.StrengthSliderLabel(ja, currentStrength), _labelStyle);
            GUILayout.FlexibleSpace();
            // The preset buttons and the slider all go through SetStrength, so every path clamps
            // and syncs the same way.
            if (GUILayout.Button("0%", _buttonStyle, GUILayout.Width(38f), GUILayout.Height(20f))) SetStrength(0, mgr);
            if (GUILayout.Button("50%", _buttonStyle, GUILayout.Width(42f), GUILayout.Height(20f))) SetStrength(50, mgr);
            if (GUILayout.Button("85%", _buttonStyle, GUILayout.Width(42f), GUILayout.Height(20f))) SetStrength(85, mgr);
            if (GUILayout.Button("100%", _buttonStyle, GUILayout.Width(48f), GUILayout.Height(20f))) SetStrength(100, mgr);
            GUILayout.EndHorizontal();

            // Slider output is rounded to whole percent, so a drag that rounds back to the current
            // value writes nothing.
            int newStrength = Mathf.RoundToInt(GUILayout.HorizontalSlider(currentStrength, 0f, 100f));
            if (newStrength != currentStrength)
            {
                SetStrength(newStrength, mgr);
            }

            GUILayout.Space(8f);

            bool currentPreserve = RepoNoiseSuppressionPlugin.PreserveVoiceQualityConfig?.Value ?? true;
            bool toggledPreserve = GUILayout.Toggle(currentPreserve, "  " + NoiseSuppressionLocalization.PreserveVoiceToggleLabel(ja), _toggleStyle);
            if (toggledPreserve != currentPreserve && RepoNoiseSuppressionPlugin.PreserveVoiceQualityConfig != null)
            {
                RepoNoiseSuppressionPlugin.PreserveVoiceQualityConfig.Value = toggledPreserve;
                mgr?.SyncConfiguration();
            }

            GUILayout.Space(6f);

            bool currentPreview = RepoNoiseSuppressionPlugin.EnableMicrophonePreviewConfig?.Value ?? false;
            bool toggledPreview = GUILayout.Toggle(currentPreview, "  " + NoiseSuppressionLocalization.MicPreviewToggleLabel(ja), _toggleStyle);
            if (toggledPreview != currentPreview && RepoNoiseSuppressionPlugin.EnableMicrophonePreviewConfig != null)
            {
                RepoNoiseSuppressionPlugin.EnableMicrophonePreviewConfig.Value = toggledPreview;
                mgr?.SyncConfiguration();
            }
            GUILayout.Label(NoiseSuppressionLocalization.MicPreviewWarning(ja), _smallStyle);

            GUILayout.Space(10f);

            // The bars use smoothed, scaled values, while the text shows the raw snapshot without
            // the factor of 8. An RMS of 0.05 therefore reads 5.0% beside a bar that settles at
            // 40%.
            DrawMeterBar(NoiseSuppressionLocalization.InputLevelLabel(ja), _smoothInLevel, $"{snap.InputRms * 100f:F1}%", _barInTex);
            GUILayout.Space(4f);
            DrawMeterBar(NoiseSuppressionLocalization.OutputLevelLabel(ja), _smoothOutLevel, $"{snap.OutputRms * 100f:F1}%", _barOutTex);
            GUILayout.Space(4f);
            DrawMeterBar(NoiseSuppressionLocalization.VadLevelLabel(ja), _smoothVad, $"{snap.VadProbability * 100f:F0}%", _barVadTex);

            GUILayout.Space(4f);
            GUILayout.Label(NoiseSuppressionLocalization.AttenuationLabel(ja, _smoothAttenDb), _labelStyle);

            GUILayout.Space(6f);
            // A zero sample rate or frame count in the snapshot is replaced by the engine's
            // constants, so the details line never shows 0.
            GUILayout.Label(NoiseSuppressionLocalization.FormatDetails(
                ja, 
                snap.SampleRate > 0 ? snap.SampleRate : RnnoiseDspEngine.RnnoiseSampleRate, 
                snap.LastFrameSampleCount > 0 ? snap.LastFrameSampleCount : RnnoiseDspEngine.RnnoiseFrameSize, 
                snap.AverageProcessTimeMs, 
                snap.TotalFramesProcessed, 
                mgr?.IsWebRtcNsBypassed ?? false), _smallStyle);

            KeyCode active = RepoNoiseSuppressionPlugin.ToggleUiKeyConfig?.Value ?? KeyCode.F9;
            GUILayout.Label(NoiseSuppressionLocalization.HotkeyHint(ja, active.ToString()), _smallStyle);

            GUILayout.EndVertical();
            // Only the top 32 px strip starts a drag, so pressing sliders and buttons lower down
            // does not move the window.
            GUI.DragWindow(new Rect(0f, 0f, 430f, 32f));
        }

        /// <summary>
        /// Clamps to 0 to 100. When the config entry is missing it does nothing, not even a resync.
        /// </summary>
        private static void SetStrength(int val, VoicePipelineManager mgr)
        {
            if (RepoNoiseSuppressionPlugin.SuppressionStrengthConfig != null)
            {
                RepoNoiseSuppressionPlugin.SuppressionStrengthConfig.Value = Mathf.Clamp(val, 0, 100);
                mgr?.SyncConfiguration();
            }
        }

        private void DrawStatusBox(bool ja, VoicePipelineManager mgr, RnnoiseTelemetrySnapshot snap)
        {
            string status;
            Color c;

            // The checks run in priority order. A missing native library or active fallback wins
            // over bypass, and bypass (disabled or strength at or below 0) wins over the
            // attachment states, so an attached pipeline at 0% shows as bypassed.
            if (!snap.IsNativeLoaded || snap.IsFallbackActive)
            {
                status = NoiseSuppressionLocalization.StatusFallback(ja);
                c = new Color(1f, 0.45f, 0.35f);
            }
            else if (!snap.IsEnabled || snap.SuppressionStrength <= 0)
            {
                status = NoiseSuppressionLocalization.StatusBypassed(ja);
                c = new Color(0.85f, 0.75f, 0.35f);
            }
            else if (mgr != null && mgr.IsAttachedToGameVoice)
            {
                status = NoiseSuppressionLocalization.StatusActiveInGame(ja);
                c = new Color(0.35f, 0.95f, 0.55f);
            }
            else if (mgr != null && mgr.IsMenuMicActive)
            {
                status = NoiseSuppressionLocalization.StatusActiveMenu(ja);
                c = new Color(0.35f, 0.9f, 0.95f);
            }
            else
            {
                status = NoiseSuppressionLocalization.StatusStandby(ja);
                c = new Color(0.55f, 0.85f, 1f);
            }

            // The status colour applies only to the status line and is restored before the device
            // line, so the small text keeps its normal tint.
            Color oldClr = GUI.color;
            GUILayout.BeginVertical(_badgeStyle);
            GUI.color = c;
            GUILayout.Label($"● {NoiseSuppressionLocalization.StatusHeader(ja)}: {status}", _labelStyle);
            GUI.color = oldClr;

            if (mgr != null && !string.IsNullOrEmpty(mgr.ActiveMicrophoneDevice))
            {
                GUILayout.Label((ja ? "使用マイク: " : "Microphone: ") + mgr.ActiveMicrophoneDevice, _smallStyle);
            }
            GUILayout.EndVertical();
        }

        private void DrawMeterBar(string label, float normalizedValue, string rightText, Texture2D fillTex)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, _smallStyle, GUILayout.Width(210f));
            GUILayout.FlexibleSpace();
            GUILayout.Label(rightText, _smallStyle, GUILayout.Width(55f));
            GUILayout.EndHorizontal();

            // Reserves a 390x10 layout slot. The background fills its full width, and the fill
            // width scales with the clamped value.
            Rect barRect = GUILayoutUtility.GetRect(390f, 10f);
            GUI.DrawTexture(barRect, _barBgTex);

            float fillWidth = Mathf.Clamp01(normalizedValue) * barRect.width;
            // A fill of one pixel or less is skipped, so a near-silent meter shows empty rather
            // than a sliver.
            if (fillWidth > 1f)
            {
                GUI.DrawTexture(new Rect(barRect.x, barRect.y, fillWidth, barRect.height), fillTex);
            }
        }

        private void EnsureStyles()
        {
            // Tries a list of OS fonts at size 14. If that throws or returns null, a built-in font
            // is used instead and is not marked as owned.
            if (_uiFont == null)
            {
                try
                {
                    _uiFont = Font.CreateDynamicFontFromOSFont(new[] { "Yu Gothic UI", "Meiryo", "MS Gothic", "Arial", "Liberation Sans" }, 14);
                    _ownsFont = _uiFont != null;
                }
                catch
                {
                    _uiFont = null;
                }

                if (_uiFont == null)
                {
                    _uiFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf") ?? Resources.GetBuiltinResource<Font>("Arial.ttf");
                }
            }

            // All six textures are created together, so checking the first one tells whether all
            // of them exist.
            if (_bgTex == null)
            {
                _bgTex = MakeTex(new Color(0.08f, 0.1f, 0.14f, 0.95f));
                _panelTex = MakeTex(new Color(0.14f, 0.17f, 0.22f, 0.95f));
                _barBgTex = MakeTex(new Color(0.18f, 0.2f, 0.25f, 1f));
                _barInTex = MakeTex(new Color(0.3f, 0.7f, 0.95f, 1f));
                _barOutTex = MakeTex(new Color(0.3f, 0.92f, 0.55f, 1f));
                _barVadTex = MakeTex(new Color(0.95f, 0.75f, 0.25f, 1f));
            }

            // The styles copy from GUI.skin, which Unity allows only inside OnGUI; that is why
            // EnsureStyles runs from OnGUI. All eight are built together behind this single null
            // check.
            if (_windowStyle == null)
            {
                _windowStyle = new GUIStyle(GUI.skin.window)
                {
                    font = _uiFont,
                    padding = new RectOffset(14, 14, 12, 12)
                };
                // Setting onNormal as well keeps the dark background when the window has focus.
                _windowStyle.normal.background = _bgTex;
                _windowStyle.onNormal.background = _bgTex;

                _headerStyle = new GUIStyle(GUI.skin.label)
                {
                    font = _uiFont,
                    fontSize = 15,
                    fontStyle = FontStyle.Bold,
                    normal = { textColor = new Color(0.95f, 0.97f, 1f) }
                };

                _subHeaderStyle = new GUIStyle(GUI.skin.label)
                {
                    font = _uiFont,
                    fontSize = 11,
                    normal = { textColor = new Color(0.68f, 0.76f, 0.88f) }
                };

                _labelStyle = new GUIStyle(GUI.skin.label)
                {
                    font = _uiFont,
                    fontSize = 12,
                    fontStyle = FontStyle.Bold,
                    normal = { textColor = Color.white }
                };

                _smallStyle = new GUIStyle(GUI.skin.label)
                {
                    font = _uiFont,
                    fontSize = 11,
                    wordWrap = true,
                    normal = { textColor = new Color(0.78f, 0.82f, 0.88f) }
                };

                _badgeStyle = new GUIStyle(GUI.skin.box)
                {
                    font = _uiFont,
                    padding = new RectOffset(8, 8, 6, 6),
                    normal = { background = _panelTex }
                };

                _toggleStyle = new GUIStyle(GUI.skin.toggle)
                {
                    font = _uiFont,
                    fontSize = 12,
                    fontStyle = FontStyle.Bold,
                    normal = { textColor = Color.white },
                    onNormal = { textColor = new Color(0.45f, 0.98f, 0.72f) },
                    hover = { textColor = Color.white },
                    onHover = { textColor = new Color(0.45f, 0.98f, 0.72f) }
                };

                _buttonStyle = new GUIStyle(GUI.skin.button)
                {
                    font = _uiFont,
                    fontSize = 11,
                    fontStyle = FontStyle.Bold
                };
            }
        }

        private static Texture2D MakeTex(Color col)
        {
            // A 2x2 single-colour texture is stretched into a solid fill by DrawTexture and style
            // backgrounds. HideAndDontSave keeps it out of the hierarchy and out of asset
            // unloading, so it must be destroyed explicitly, as OnDestroy does.
            Texture2D tex = new(2, 2, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            tex.SetPixels(new[] { col, col, col, col });
            tex.Apply();
            return tex;
        }

        private void OnDestroy()
        {
            // The built-in fallback font is skipped because this component did not create it.
            if (_ownsFont && _uiFont != null) Destroy(_uiFont);
            if (_bgTex != null) Destroy(_bgTex);
            if (_panelTex != null) Destroy(_panelTex);
            if (_barBgTex != null) Destroy(_barBgTex);
            if (_barInTex != null) Destroy(_barInTex);
            if (_barOutTex != null) Destroy(_barOutTex);
            if (_barVadTex != null) Destroy(_barVadTex);
        }
    }
}
