using DRAVOLIN.Core;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>
    /// Plays the game's music: cue for cue with what is on screen. Two
    /// AudioSources cross-fade between cues and the whole mix follows a 0..1
    /// volume that every player can drag on the main menu. Lives on its own
    /// object so it survives the scene changes between the menu, the field and
    /// the train – the track keeps playing and only changes with the mood.
    /// </summary>
    /// <remarks>
    /// Tracks live under Assets/Resources/Music.
    /// </remarks>
    public class MusicDirector : MonoBehaviour
    {
        /// <summary>
        /// The one live director. Create makes no second object while this is set, and ResetStatics
        /// clears it so the next session can build a new one.
        /// </summary>
        static MusicDirector _instance;

        /// <summary>What is playing now, for the menu's dev readout.</summary>
        public static MusicMood Mood => _instance ? _instance._mood : default;

        /// <summary>Mix volume 0..1, stored across runs.</summary>
        public static float Volume
        {
            get => PlayerPrefs.GetFloat(VolumeKey, DefaultVolume);
            // The value is clamped before it is stored, and every set is saved at once. The getter
            // does not clamp, so a value written under VolumeKey by other code comes back
            // unchanged.
            set { PlayerPrefs.SetFloat(VolumeKey, Mathf.Clamp01(value)); PlayerPrefs.Save(); }
        }

        public const string VolumeKey = "kk.musicVolume";
        public const float DefaultVolume = 0.45f;

        static readonly string[] GameTracks =
            { "Music/Game_TruthInTheStones", "Music/Game_CambodianOdyssey" };
        const float FadeSeconds = 2.5f;

        /// <summary>Clear the static handle for the next play session.</summary>
        internal static void ResetStatics()
        {
            _instance = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Create()
        {
            // Batch-mode runs get no music object at all.
            if (_instance != null || Application.isBatchMode) return;
            var go = new GameObject("MusicDirector");
            // Kept across scene loads, so the current track carries over from the menu to the
            // field to the train.
            Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<MusicDirector>();
        }

        AudioSource _a, _b;   // cross-fade pair
        MusicMood _mood;
        int _gameIndex;
        /// <summary>
        /// _fade starts at 1, meaning no cross-fade is running: _a plays at full volume and _b is
        /// silent.
        /// </summary>
        float _next, _fade = 1f;
        /// <summary>
        /// Holds the time until which danger stays picked: 20 s after the last check that found a
        /// low king.
        /// </summary>
        float _dangerUntil;   // a danger pick is held this long so it never flutters

        void Awake()
        {
            _a = MakeSource();
            _b = MakeSource();
        }

        AudioSource MakeSource()
        {
            var s = gameObject.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.spatialBlend = 0;        // flat stereo – this is not a 3D voice
            // Keeps the music playing while AudioListener.pause is set.
            s.ignoreListenerPause = true;
            s.priority = 0;
            return s;
        }

        void Update()
        {
            // Fade toward the live volume, and finish a cross-fade by stopping
            // the quiet source so one track never bleeds through under another.
            if (_fade < 1f)
            {
                // Uses unscaled time so a paused timeScale does not freeze the fade. At 60 fps
                // each frame adds about 1/150, so a fade takes 2.5 s.
                _fade = Mathf.Min(1f, _fade + Time.unscaledDeltaTime / FadeSeconds);
                // After the swap in Play, _b holds the outgoing track, so it is stopped once it is
                // silent.
                if (_fade >= 1f) _b.Stop();
            }
            // Volume is read from PlayerPrefs every frame, so a change on the menu slider is heard
            // right away.
            float vol = Volume;
            _a.volume = vol * _fade;
            _b.volume = vol * (1f - _fade);

            // One game track ends: start the next so the battle never goes
            // silent while a marshal is alive.
            if (_mood == MusicMood.Game && !_a.isPlaying && _fade >= 1f)
                Play(GameTracks[_gameIndex++ % GameTracks.Length], loop: false);

            // Register reads are cheap; deciding less often keeps scene seams out
            // of the calls and stops a brief clear-out from jumping the mood.
            if (Time.unscaledTime < _next) return;
            // Each mood decision is followed by a 0.5 s wait, so moods are checked at most twice a
            // second.
            _next = Time.unscaledTime + 0.5f;

            var mood = CurrentMood();
            // An unchanged mood leaves the current track alone. A looping cue is never restarted
            // by this check.
            if (mood == _mood) return;
            _mood = mood;
            Debug.Log($"[KK-MUSIC] {mood}");
            switch (mood)
            {
                case MusicMood.Menu: Play("Music/Menu_NeoWestern", loop: true); break;
                case MusicMood.Lobby:    Play("Music/Lobby_WesternStreets", loop: true); break;
                // Entering Game takes the next track in the rotation, so with two tracks a second
                // match starts on the other one.
                case MusicMood.Game:     Play(GameTracks[_gameIndex++ % GameTracks.Length], loop: false); break;
                case MusicMood.Train:    Play("Music/Train_DentaneosuchusHunt", loop: true); break;
                case MusicMood.Danger:   Play("Music/Danger_SauropodSpotting", loop: true); break;
                // Any other mood fades to silence.
                default:                 Play(null, false); break;
            }
        }

        /// <summary>
        /// Works out the current mood from what the registers say. Order decides
        /// ties: the menu and the lobby can never coexist with a running match,
        /// and the game keeps playing right up to the victory banner, where the
        /// train back then calms into its own theme.
        /// </summary>
        MusicMood CurrentMood()
        {
            var match = MatchState.Instance;
            bool inMatch = match != null && PlayerAvatar.Local != null;
            bool matchEnding = inMatch && match.Winner != Team.None;

            // A king near death flips the field into a short loop that wears
            // thin on its own – so late danger stays unmissable for that long.
            bool danger = false;
            if (inMatch && !matchEnding)
            {
                foreach (var u in Unit.All)
                {
                    if (u != null && u.Alive && u.Kind == UnitKind.King
                        && MusicRules.MarshalInDanger(u.Health, u.MaxHealth)) danger = true;
                }
                // Every check that sees a low king pushes the hold out again. Danger ends 20 s
                // after the last such check.
                if (danger) _dangerUntil = Time.unscaledTime + 20f;
                danger = Time.unscaledTime < _dangerUntil;
            }

            bool trainNear = inMatch
                && MusicRules.TrainNear(match.TrainIn);

            return MusicRules.Pick(
                MainMenuScreen.Showing,
                LobbyScreen.Showing || GameHud.LobbyVisible,
                inMatch, matchEnding, trainNear, danger);
        }

        /// <summary>Loads a track and cross-fades to it; null fades to silence.</summary>
        void Play(string resource, bool loop)
        {
            var clip = resource != null ? Resources.Load<AudioClip>(resource) : null;
            // Asking for the clip that is already playing does nothing. A null request always
            // swaps and fades out.
            if (clip != null && _a.clip == clip && _a.isPlaying) return;   // already there
            // Fade the old one and the new one against each other.
            (_b, _a) = (_a, _b);
            // Stopping the new _a cuts off anything still fading on it from an earlier, unfinished
            // cross-fade.
            _a.Stop();
            _a.clip = clip;
            _a.loop = loop;
            _a.volume = 0;
            if (clip != null) _a.Play();
            // Restarts the cross-fade. Update raises both volumes from here.
            _fade = 0f;
        }
    }
}
