/*
 * Holds the player's look, view, sound, graphics and screen preferences in static fields that are
 * read from PlayerPrefs on first access. Each setter clamps the new value, returns early if it is
 * unchanged, stores it in PlayerPrefs, applies any side effect on audio, quality or screen, and
 * then raises `Changed`. Values are written to disk only when `Save` is called. `ApplyAll` runs
 * after the first scene loads and restores the saved choices. Music volume is not stored here: it
 * passes straight through to `MusicDirector.Volume`.
 */
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>The player's settings: look, view, sound, graphics and screen. Pure presentation, so changing
    /// one never needs the host to agree to anything, and every value is remembered in PlayerPrefs.</summary>
    public static class GameSettings
    {
        /// <summary>
        /// Every range is applied both when loading and in each setter, so a value edited outside
        /// the game is still clamped when read.
        /// </summary>
        public const float MinMouseSensitivity  = 0.2f;
        public const float MaxMouseSensitivity  = 3f;
        public const float DefaultMouseSensitivity = 1f;

        public const float MinFieldOfView = 60f;
        public const float MaxFieldOfView = 100f;
        public const float DefaultFieldOfView = 75f;

        // The sensitivity while sighted
        public const float MinAimSensitivity = 0.2f;
        public const float MaxAimSensitivity = 1.5f;
        public const float DefaultAimSensitivity = 0.7f;

        // The pan speed of the overhead view, as a multiplier
        public const float MinCameraSpeed = 0.5f;
        public const float MaxCameraSpeed = 3f;
        public const float DefaultCameraSpeed = 1f;

        // PlayerPrefs keys. Named once rather than as raw strings at the call sites, because a Settings screen
        // and a first-run default have to agree on spelling.
        const string KeyMouse    = "kk.set.mouseSensitivity";
        const string KeyInvertY  = "kk.set.invertY";
        const string KeyFov      = "kk.set.fieldOfView";
        const string KeyAim      = "kk.set.aimSensitivity";
        const string KeyCamera   = "kk.set.cameraSpeed";
        const string KeyMaster   = "kk.set.masterVolume";
        const string KeyEffects  = "kk.set.effectsVolume";
        const string KeyQuality    = "kk.set.quality";
        const string KeyFullscreen = "kk.set.fullscreen";
        const string KeyResolution = "kk.set.resolution";

        /// <summary>
        /// Until this is set, the field initialisers act only as placeholders. `EnsureLoaded`
        /// overwrites every field on first access.
        /// </summary>
        static bool _loaded;
        static bool _invertY;
        static bool _fullscreen;
        static int _quality;
        /// <summary>
        /// This is an index into `Screen.resolutions`, not a width or height.
        /// </summary>
        static int _resolution;
        static float _mouse = DefaultMouseSensitivity;
        static float _fov = DefaultFieldOfView;
        static float _aim = DefaultAimSensitivity;
        static float _master = 1f;
        static float _effects = 1f;
        static float _camera = DefaultCameraSpeed;

        /// <summary>Changed whenever any setting does — the Settings panel's labels listen, so a read and the
        /// value it shows can never disagree.</summary>
        public static event System.Action Changed;

        /// <summary>
        /// Only the loaded flag is cleared, so the next read reloads from PlayerPrefs. All
        /// `Changed` subscribers are dropped.
        /// </summary>
        internal static void ResetStatics()
        {
            _loaded = false;
            Changed = null;
        }

        /// <summary>One read fills them all, once, because nothing else writes PlayerPrefs for these.</summary>
        static void EnsureLoaded()
        {
            if (_loaded) return;
            _loaded = true;
            // A stored value out of range is pulled back in. Example: a stored 5 becomes 3.
            _mouse = Mathf.Clamp(PlayerPrefs.GetFloat(KeyMouse, DefaultMouseSensitivity),
                MinMouseSensitivity, MaxMouseSensitivity);
            // Only a stored 1 counts as inverted.
            _invertY = PlayerPrefs.GetInt(KeyInvertY, 0) == 1;
            _fov = Mathf.Clamp(PlayerPrefs.GetFloat(KeyFov, DefaultFieldOfView), MinFieldOfView, MaxFieldOfView);
            _aim = Mathf.Clamp(PlayerPrefs.GetFloat(KeyAim, DefaultAimSensitivity),
                MinAimSensitivity, MaxAimSensitivity);
            _camera = Mathf.Clamp(PlayerPrefs.GetFloat(KeyCamera, DefaultCameraSpeed),
                MinCameraSpeed, MaxCameraSpeed);
            _master = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyMaster, 1f));
            _effects = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyEffects, 1f));
            // The editor's quality comes from Project Settings, not from last session's global default
            _quality = ClampQuality(Application.isEditor
                ? QualitySettings.GetQualityLevel() : PlayerPrefs.GetInt(KeyQuality,
                    QualitySettings.GetQualityLevel()));
            // Until chosen, the mode the game is running in
            _fullscreen = PlayerPrefs.GetInt(KeyFullscreen, Screen.fullScreen ? 1 : 0) == 1;
            // Without a saved key, the game uses the index of the mode it is running in, not index
            // 0.
            _resolution = PlayerPrefs.HasKey(KeyResolution)
                ? ClampResolution(PlayerPrefs.GetInt(KeyResolution, 0)) : CurrentResolutionIndex();
        }

        static void Raise() => Changed?.Invoke();

        /// <summary>1.00 leaves the look speed as it is.</summary>
        public static float MouseSensitivity
        {
            get
            {
                EnsureLoaded();
                return _mouse;
            }
            set
            {
                EnsureLoaded();
                float v = Mathf.Clamp(value, MinMouseSensitivity, MaxMouseSensitivity);
                // Approximate equality skips the write and the event, so dragging a slider over
                // the same value does not raise `Changed` every frame.
                if (Mathf.Approximately(v, _mouse))
                {
                    return;
                }
                _mouse = v;
                PlayerPrefs.SetFloat(KeyMouse, v);
                Raise();
            }
        }

        public static bool InvertY
        {
            get
            {
                EnsureLoaded();
                return _invertY;
            }
            set
            {
                EnsureLoaded();
                if (value == _invertY)
                {
                    return;
                }
                _invertY = value;
                PlayerPrefs.SetInt(KeyInvertY, value ? 1 : 0);
                Raise();
            }
        }

        /// <summary>The look factor applied while a sight is down.</summary>
        public static float AimSensitivity
        {
            get
            {
                EnsureLoaded();
                return _aim;
            }
            set
            {
                EnsureLoaded();
                float v = Mathf.Clamp(value, MinAimSensitivity, MaxAimSensitivity);
                if (Mathf.Approximately(v, _aim))
                {
                    return;
                }
                _aim = v;
                PlayerPrefs.SetFloat(KeyAim, v);
                Raise();
            }
        }

        /// <summary>The multiplier on the overhead view's pan rate.</summary>
        public static float CameraSpeed
        {
            get
            {
                EnsureLoaded();
                return _camera;
            }
            set
            {
                EnsureLoaded();
                float v = Mathf.Clamp(value, MinCameraSpeed, MaxCameraSpeed);
                if (Mathf.Approximately(v, _camera))
                {
                    return;
                }
                _camera = v;
                PlayerPrefs.SetFloat(KeyCamera, v);
                Raise();
            }
        }

        /// <summary>A view preference only, so it never needs to travel.</summary>
        public static float FieldOfView
        {
            get
            {
                EnsureLoaded();
                return _fov;
            }
            set
            {
                EnsureLoaded();
                float v = Mathf.Clamp(value, MinFieldOfView, MaxFieldOfView);
                if (Mathf.Approximately(v, _fov))
                {
                    return;
                }
                _fov = v;
                PlayerPrefs.SetFloat(KeyFov, v);
                Raise();
            }
        }

        // ---- Graphics and sound -------

        public static int Quality
        {
            get
            {
                EnsureLoaded();
                return _quality;
            }
            set
            {
                EnsureLoaded();
                int v = ClampQuality(value);
                // Returns early only if the cached level and the live engine level both match. A
                // level changed elsewhere can therefore be reapplied by setting the same value
                // again.
                if (v == _quality && v == QualitySettings.GetQualityLevel())
                {
                    return;
                }
                _quality = v;
                PlayerPrefs.SetInt(KeyQuality, v);
                ApplyQuality();
                Raise();
            }
        }

        public static bool Fullscreen
        {
            get
            {
                EnsureLoaded();
                return _fullscreen;
            }
            set
            {
                EnsureLoaded();
                if (value == _fullscreen)
                {
                    return;
                }
                _fullscreen = value;
                PlayerPrefs.SetInt(KeyFullscreen, value ? 1 : 0);
                ApplyScreen();
                Raise();
            }
        }

        public static int ResolutionIndex
        {
            get
            {
                EnsureLoaded();
                return _resolution;
            }
            set
            {
                EnsureLoaded();
                int v = ClampResolution(value);
                // The first explicit choice is saved even if it equals the derived index. This
                // lets `ApplyAll` later see the key.
                if (v == _resolution && PlayerPrefs.HasKey(KeyResolution))
                {
                    return;
                }
                _resolution = v;
                PlayerPrefs.SetInt(KeyResolution, v);
                ApplyScreen();
                Raise();
            }
        }

        public static float MasterVolume
        {
            get
            {
                EnsureLoaded();
                return _master;
            }
            set
            {
                EnsureLoaded();
                float v = Mathf.Clamp01(value);
                if (Mathf.Approximately(v, _master))
                {
                    return;
                }
                _master = v;
                PlayerPrefs.SetFloat(KeyMaster, v);
                // Master volume takes effect immediately through the audio listener. Effects
                // volume below is only stored, for readers to use.
                AudioListener.volume = v;
                Raise();
            }
        }

        public static float EffectsVolume
        {
            get
            {
                EnsureLoaded();
                return _effects;
            }
            set
            {
                EnsureLoaded();
                float v = Mathf.Clamp01(value);
                if (Mathf.Approximately(v, _effects))
                {
                    return;
                }
                _effects = v;
                PlayerPrefs.SetFloat(KeyEffects, v);
                Raise();
            }
        }

        public static float MusicVolume
        {
            // No PlayerPrefs key or load step is used for music here. Reading and writing go
            // through `MusicDirector`.
            get => MusicDirector.Volume;
            set
            {
                float v = Mathf.Clamp01(value);
                if (Mathf.Approximately(v, MusicDirector.Volume))
                {
                    return;
                }
                MusicDirector.Volume = v;
                Raise();
            }
        }

        // Applied once the first scene has loaded
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void ApplyOnStartup() => ApplyAll();

        /// <summary>Every setting as this player's saved choices. Headless builds skip it; the editor adopts the
        /// master volume but keeps its own quality level.</summary>
        public static void ApplyAll()
        {
            if (Application.isBatchMode)
            {
                return;
            }
            EnsureLoaded();
            AudioListener.volume = _master;
            // A player who never chose a quality keeps the build's default. The editor keeps its
            // Project Settings level.
            if (PlayerPrefs.HasKey(KeyQuality) && !Application.isEditor)
            {
                ApplyQuality();
            }
            // Screen mode is applied only once either screen setting has been saved.
            if (PlayerPrefs.HasKey(KeyResolution) || PlayerPrefs.HasKey(KeyFullscreen))
            {
                ApplyScreen();
            }
        }

        /// <summary>Writes the remembered values to disk.</summary>
        public static void Save() => PlayerPrefs.Save();

        static void ApplyQuality()
        {
            if (_quality != QualitySettings.GetQualityLevel())
            {
                // Passing true also applies the expensive changes that come with the new level.
                QualitySettings.SetQualityLevel(_quality, true);
            }
        }

        static void ApplyScreen()
        {
            // Resolution is never changed in the editor or in headless builds.
            if (Application.isEditor || Application.isBatchMode)
            {
                return;
            }
            var resolutions = Screen.resolutions;
            // With no listed modes, only the fullscreen flag can be applied.
            if (resolutions == null || resolutions.Length == 0)
            {
                Screen.fullScreen = _fullscreen;
                return;
            }
            // Clamped again because the mode list can be shorter than it was when the index was
            // saved.
            var r = resolutions[ClampResolution(_resolution)];
            Screen.SetResolution(r.width, r.height, _fullscreen);
        }

        static int ClampQuality(int i)
        {
            int n = QualitySettings.names.Length;
            // With no quality levels defined, every index becomes 0.
            return n == 0 ? 0 : Mathf.Clamp(i, 0, n - 1);
        }

        static int ClampResolution(int i)
        {
            var r = Screen.resolutions;
            int n = r == null ? 0 : r.Length;
            return n == 0 ? 0 : Mathf.Clamp(i, 0, n - 1);
        }

        /// <summary>The nearest match: identical modes repeat at several refresh rates, and a monitor can be
        /// running at an entry the list no longer flags as current.</summary>
        static int CurrentResolutionIndex()
        {
            var r = Screen.resolutions;
            if (r == null || r.Length == 0)
            {
                return 0;
            }
            // Searching from the end returns the highest index among entries that match the window
            // size.
            for (int i = r.Length - 1; i >= 0; i--)
            {
                if (r[i].width == Screen.width && r[i].height == Screen.height)
                {
                    return i;
                }
            }
            // If the window matches no entry, the monitor's current mode is tried next.
            var cur = Screen.currentResolution;
            for (int i = r.Length - 1; i >= 0; i--)
            {
                if (r[i].width == cur.width && r[i].height == cur.height)
                {
                    return i;
                }
            }
            // If nothing matches, the last entry in the list is used.
            return r.Length - 1;
        }
    }
}
