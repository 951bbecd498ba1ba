/*
 * Plays every sound effect in the game as short-lived 3D or 2D AudioSource objects, choosing
 * between clips loaded from Resources and clips synthesised here at 22050 Hz mono. Weapon, cannon
 * and gatling calls pick a variant from a clip pool and fall back to the generated gunshot or boom
 * when a pool clip is not loaded. Gunshots and blasts go through a report path that measures
 * distance from a cached listener position, delays by travel time, cross-fades a near and a
 * distant clip and adds an echo. Loud reports raise the Loud event with a loudness of 1 to 2, and
 * ResetStatics returns the caches, cooldowns, listener state and event subscribers to their
 * starting values.
 */
namespace DRAVOLIN
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// Sound effects. Real recorded audio (Resources/Audio, CC0 Kenney) preferred; procedural
    /// fallback. Effect variants are picked by WeaponSoundRules; every placement rule
    /// (distance delay, whizz gating) comes from SoundRules.
    /// </summary>
    public static class Sfx
    {
        /// <summary>
        /// Sample rate of every generated clip; the Make methods turn sample index i into seconds
        /// as i / Rate, so changing it changes clip lengths in samples, not in seconds.
        /// </summary>
        internal const int Rate = 22050;
        private static AudioClip _gunshot, _hit, _kill, _bell, _whistle;
        private static readonly Dictionary<string, AudioClip> _recorded = new Dictionary<string, AudioClip>();
        private static readonly Dictionary<string, AudioClip> _weapon = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Keyed by the pool array itself: string[] keeps reference equality, so two arrays with
        /// the same names get separate histories.
        /// </summary>
        private static readonly Dictionary<string[], int> _lastPick = new Dictionary<string[], int>();
        /// <summary>
        /// Unscaled time before which another bad-news bell is dropped; 0 lets the first one
        /// through.
        /// </summary>
        private static float _nextBadNews;
        public const float BadNewsGapSeconds = 20f;

        /// <summary>
        /// Each generated clip is built on first read and cached, and rebuilt if the field is null
        /// again, as after ResetStatics.
        /// </summary>
        public static AudioClip Whistle => _whistle != null ? _whistle : _whistle = MakeWhistle();

        public static AudioClip Gunshot => _gunshot != null ? _gunshot : _gunshot = MakeGunshot();

        public static AudioClip Hit => _hit != null ? _hit : _hit = MakeBlips("Hit", new[] { 1900f }, 0.05f);

        public static AudioClip Kill => _kill != null ? _kill : _kill = MakeBlips("Kill", new[] { 1300f, 1950f }, 0.07f);

        public static AudioClip Bell => _bell != null ? _bell : _bell = MakeBell();

        /// <summary>
        /// GameSettings.EffectsVolume clamped to 0..1; every play path multiplies by it, so 0 mutes
        /// effects.
        /// </summary>
        internal static float Effects => Mathf.Clamp01(GameSettings.EffectsVolume);

        // Recorded clip by Resources name (recordings live in Resources/Audio/Kenney). Null when
        // missing, so callers can fall back to the procedural versions.
        internal static AudioClip Recorded(string name)
        {
            // A name that failed to load is stored as null and fails this test, so Resources.Load
            // runs again on the next request for it.
            if (_recorded.TryGetValue(name, out AudioClip cached) && cached != null)
            {
                return cached;
            }
            cached = Resources.Load<AudioClip>("Audio/Kenney/" + name);
            _recorded[name] = cached;
            return cached;
        }

        // Short-range spatial sound: one source at the position, no echo, no distant variant.
        public static void PlayNear(AudioClip clip, Vector3 position, float volume = 0.6f, float maxDistance = 25f)
        {
            if (clip == null || Application.isBatchMode)
            {
                return;
            }
            // Pitch varies by up to 5% either way; minimum distance 2 keeps the sound at full
            // volume only very close to the source.
            Spawn(clip, position, volume * Effects, 1f + UnityEngine.Random.Range(-0.05f, 0.05f), 2f, maxDistance, 0f);
        }

        /// <summary>
        /// UiClick and Reload share the same recorded clip.
        /// </summary>
        public static AudioClip UiClick => Recorded("metalClick");

        public static AudioClip UiPage => Recorded("drawKnife2");

        public static AudioClip MapOpen => Recorded("drawKnife3");

        public static AudioClip DryFire => Recorded("metalLatch");

        public static AudioClip Heal => Recorded("clothBelt");

        public static AudioClip Reload => Recorded("metalClick");

        // --- Weapon audio: kind-coded variant pools ------------------------

        // Weapon clip by Resources name (Audio/Weapons), cached. Null when missing.
        internal static AudioClip WeaponClip(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (_weapon.TryGetValue(name, out AudioClip cached) && cached != null)
            {
                return cached;
            }
            cached = Resources.Load<AudioClip>("Audio/Weapons/" + name);
            _weapon[name] = cached;
            return cached;
        }

        // A random clip from a pool, never repeating the previous pick (rule:
        // DRAVOLIN.Core.WeaponSoundRules). Null when the pick is not loaded.
        public static AudioClip Pick(string[] group)
        {
            if (group == null || group.Length == 0)
            {
                return null;
            }
            // TryGetValue leaves last at 0 for an unseen pool, which would block index 0, so the
            // next check replaces it with -1.
            _lastPick.TryGetValue(group, out int last);
            if (!_lastPick.ContainsKey(group))
            {
                last = -1;
            }
            // The index comes from WeaponSoundRules, given the pool size, the previous index and a
            // random value, and is stored before loading so a missing clip still counts as the
            // last pick.
            int index = Core.WeaponSoundRules.Pick(group.Length, last, UnityEngine.Random.value);
            _lastPick[group] = index;
            return WeaponClip(group[index]);
        }
        /// <summary>
        /// Returns a random gain from WeaponSoundRules.Gain applied to a value in -1.5..1.5, and
        /// sets a pitch within 4% of 1.
        /// </summary>
        private static float Jitter(out float pitch)
        {
            pitch = 1f + UnityEngine.Random.Range(-0.04f, 0.04f);
            return Core.WeaponSoundRules.Gain(UnityEngine.Random.Range(-1.5f, 1.5f));
        }

        public static void PlayGunshot(Core.WeaponKind kind, bool heavyRifle, Vector3 position, float volume = 0.9f)
        {
            if (Application.isBatchMode)
            {
                return;
            }
            if (kind == Core.WeaponKind.Knife)
            {
                // Melee: a knife swing instead of a report.
                PlayNear(Pick(Core.WeaponSoundRules.KnifeSwing), position, 0.7f, 18f);
                return;
            }
            // Despite the name, this holds one clip picked from the kind's shot pool, or null.
            AudioClip group = Pick(Core.WeaponSoundRules.ShotGroup(kind, heavyRifle));
            if (group == null)
            {
                // With no pool clip, the generated gunshot goes through PlayAt, which raises Loud
                // itself, so the event is not raised twice.
                PlayAt(Gunshot, position, volume, 0.08f);
                return;
            }
            // Loud is raised before the volume check, so listeners are alerted even with effects
            // at zero.
            Loud?.Invoke(position, 1f);
            volume *= Effects * Jitter(out float pitch);
            if (volume <= 0.001f)
            {
                return;
            }
            // The picked variant becomes the near clip of the report; the distant layer and echo
            // stay the generated ones.
            PlayShot(false, position, volume, pitch, group);
        }

        // Reload sound for a weapon — a variant from its reload pool, else the generic click.
        public static AudioClip ReloadOf(Core.WeaponKind kind)
        {
            // Falls back to the generic Reload click when the pool is empty or its pick is not
            // loaded.
            return Pick(Core.WeaponSoundRules.ReloadGroup(kind)) ?? Reload;
        }

        public static AudioClip DryFireVariant => Pick(Core.WeaponSoundRules.DryFire) ?? DryFire;

        // Cannon report: a variant from the cannon pool, else the CannonShot clip via PlayAt.
        public static void PlayCannonShot(Vector3 position)
        {
            AudioClip group = Pick(Core.WeaponSoundRules.CannonFire);
            if (group == null)
            {
                // CannonShot returns the generated Boom when the recorded report is missing, and
                // PlayAt then treats it as a blast and sends it through PlayShot.
                PlayAt(CannonShot, position, 1f, 0.04f);
                return;
            }
            if (Application.isBatchMode)
            {
                return;
            }
            // Cannon fire reports loudness 2, twice a rifle shot.
            Loud?.Invoke(position, 2f);
            float volume = Effects * Jitter(out float pitch);
            // Plays as one source, with no distance cross-fade or echo, audible out to 450 units.
            Spawn(group, position, volume, pitch, 8f, 450f, 0f);
        }

        public static void PlayCannonImpact(Vector3 position)
        {
            // The generated boom always plays and raises Loud; a recorded impact variant, when
            // loaded, is layered on top.
            PlayAt(Boom, position, 0.8f, 0.08f);
            AudioClip group = Pick(Core.WeaponSoundRules.CannonImpact);
            if (group == null || Application.isBatchMode)
            {
                return;
            }
            float volume = Effects * Jitter(out float pitch);
            Spawn(group, position, volume, pitch, 6f, 300f, 0f);
        }

        // Coroutine burst: start -> loop -> end on one source. False in batch mode, without a
        // host, or when a clip is missing.
        public static bool PlayGatlingBurst(MonoBehaviour host, Vector3 position, float seconds)
        {
            if (Application.isBatchMode || host == null)
            {
                return false;
            }
            // Start and end clips are fixed names; only the loop comes from a pool, so each burst
            // can loop a different variant.
            AudioClip start = WeaponClip("gatling_start");
            AudioClip loop = Pick(Core.WeaponSoundRules.GatlingLoop);
            AudioClip end = WeaponClip("gatling_end");
            if (start == null || loop == null || end == null)
            {
                return false;
            }
            Loud?.Invoke(position, 1.5f);
            // The coroutine runs on the host, so disabling or destroying the host stops the burst
            // partway.
            host.StartCoroutine(GatlingBurst(position, seconds, start, loop, end));
            return true;
        }

        private static IEnumerator GatlingBurst(Vector3 position, float seconds, AudioClip start,
            AudioClip loop, AudioClip end)
        {
            // Gain and pitch are drawn once and kept for all three stages so the burst sounds like
            // one weapon.
            float volume = Effects * Jitter(out float pitch);
            GameObject go = new GameObject("SfxGatling");
            go.transform.position = position;
            AudioSource src = go.AddComponent<AudioSource>();
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 6f;
            src.maxDistance = 260f;
            src.dopplerLevel = 0f;
            src.volume = Mathf.Clamp01(volume);
            src.pitch = pitch;
            src.clip = start;
            src.Play();
            // Start length in real seconds is clip length divided by pitch, capped at the burst
            // length. Example: a 0.8 s start at pitch 1 in a 3 s burst gives startLen 0.8, a 0.736
            // s wait, then 2.2 s of loop.
            float startLen = Mathf.Min(start.length / pitch, seconds);
            // Waiting 92% of the start clip brings the loop in just before the start clip ends, so
            // the burst has no gap.
            yield return new WaitForSeconds(startLen * 0.92f);
            // The GameObject may have been destroyed during the wait; Unity's null check catches
            // that and ends the burst.
            if (go == null)
            {
                yield break;
            }
            float loopLen = seconds - startLen;
            // Bursts barely longer than the start clip skip the loop and go straight to the end
            // clip; for a 0.5 s burst with a 0.8 s start, loopLen is 0.
            if (loopLen > 0.05f)
            {
                src.clip = loop;
                src.loop = true;
                src.Play();
                yield return new WaitForSeconds(loopLen);
                if (go == null)
                {
                    yield break;
                }
            }
            src.loop = false;
            src.clip = end;
            src.Play();
            // Destroy is timed from the end clip alone, scaled by pitch, with 0.2 s to spare.
            UnityEngine.Object.Destroy(go, end.length / pitch + 0.2f);
        }

        public static void PlayAt(AudioClip clip, Vector3 position, float volume = 1f, float pitchJitter = 0.08f)
        {
            if (clip == null || Application.isBatchMode)
            {
                return;
            }
            // The report types are told apart by clip identity with the cached generated clips, so
            // only those instances take the special paths; passing Gunshot or Boom creates them
            // before this check.
            bool shot = ReferenceEquals(clip, _gunshot);
            bool boom = ReferenceEquals(clip, _boom);
            bool cannon = clip != null && ReferenceEquals(clip, _cannonShot);
            if (Loud != null && (shot || boom || cannon))
            {
                // Blasts and cannon report loudness 2, plain gunshots 1, and the event fires even
                // when effects volume is zero.
                Loud(position, boom || cannon ? 2f : 1f); // alert listeners
            }
            volume *= Effects;
            if (volume <= 0.001f)
            {
                return; // effects off
            }
            float pitch = 1f + UnityEngine.Random.Range(-pitchJitter, pitchJitter);
            if (shot || boom)
            {
                PlayShot(boom, position, volume, pitch);
                return;
            }
            if (cannon)
            {
                Spawn(clip, position, volume, pitch, 8f, 450f, 0f); // heavy artillery thunder
                return;
            }
            // Any other clip plays as one 3D source, full volume within 4 units, audible to 220.
            Spawn(clip, position, volume, pitch, 4f, 220f, 0f);
        }

        // A report as heard from the ear: the near clip and the distant variant cross-faded by
        // distance, both delayed by travel time, plus a room echo. Nothing beyond farMax.
        private static void PlayShot(bool boom, Vector3 position, float volume, float pitch, AudioClip nearClip = null)
        {
            // Without a listener or main camera the distance is taken as 0, so the shot is treated
            // as right at the ear.
            float distance = Ear(out Vector3 ear) ? Vector3.Distance(ear, position) : 0f;
            // Blasts and shots use separate hearing ranges from SoundRules; nearMax and farMax
            // become the min and max distance of every spawned source.
            float nearMax = boom ? Core.SoundRules.BoomMinDistance : Core.SoundRules.ShotMinDistance, farMax = boom ? Core.SoundRules.BoomMaxDistance : Core.SoundRules.ShotMaxDistance;
            if (distance > farMax)
            {
                return; // beyond hearing
            }
            float delay = Core.SoundRules.TravelDelay(distance);
            // blend runs from near (0) to distant (1); each layer is skipped when its share would
            // be under 1%, and the two gains always sum to volume.
            float blend = Core.SoundRules.DistantBlend(distance);
            if (blend < 0.99f)
            {
                // A picked weapon variant replaces the generated gunshot as the near layer; a
                // blast always uses Boom.
                Spawn(nearClip != null ? nearClip : (boom ? Boom : Gunshot), position, volume * (1f - blend),
                    pitch, nearMax, farMax, delay);
            }
            if (blend > 0.01f)
            {
                // The distant layer keeps the same travel delay as the near one so both arrive
                // together.
                Spawn(boom ? BoomDistant : GunshotDistant, position, volume * blend, pitch,
                    nearMax, farMax, delay);
            }
            // Room echo, scaled and delayed by distance.
            float echoVolume = Core.SoundRules.EchoVolume(distance) * (boom ? 1.4f : 1f);
            // The echo plays pitched down (72% for blasts, 97% for shots), louder by 1.4 times for
            // blasts, and starts after the travel delay plus its own echo delay.
            Spawn(Echo, position, volume * echoVolume, pitch * (boom ? 0.72f : 0.97f), nearMax, farMax,
                delay + Core.SoundRules.EchoDelay(distance));
        }

        // A spatial sound at an arbitrary point with linear falloff to maxDistance.
        public static void PlayLocal(AudioClip clip, Vector3 position, float volume, float maxDistance)
        {
            if (clip == null || Application.isBatchMode)
            {
                return;
            }
            volume *= Effects;
            if (volume <= 0.001f)
            {
                return;
            }
            // Unlike Spawn, this source is never pitch-shifted or delayed, so the plain clip
            // length is enough for the Destroy timer.
            var go = new GameObject("SfxNear") { transform = { position = position } };
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.volume = Mathf.Clamp01(volume);
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear; // silent beyond maxDistance
            // Full-volume radius is a fifth of the range, capped at 15: a 25 range gives 5, a 200
            // range gives 15.
            src.minDistance = Mathf.Min(15f, maxDistance * 0.2f);
            src.maxDistance = maxDistance;
            src.dopplerLevel = 0f;
            src.Play();
            UnityEngine.Object.Destroy(go, clip.length + 0.1f);
        }

        // At position, scene-root so it outlives the object that triggered it (corpse, projectile).
        // delay offsets the start; the object is held open past it so the sound is never cut short.
        private static void Spawn(AudioClip clip, Vector3 position, float volume, float pitch, float minDistance,
            float maxDistance, float delay)
        {
            // A near-silent layer creates no object at all, which is what lets PlayShot pass a
            // zero share freely.
            if (clip == null || volume <= 0.001f)
            {
                return;
            }
            // Created at scene root with no parent, so destroying the object that caused the sound
            // does not stop it.
            var go = new GameObject("Sfx") { transform = { position = position } };
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.volume = Mathf.Clamp01(volume);
            src.pitch = pitch;
            src.spatialBlend = 1f; // 3D: immersion is the point
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = minDistance;
            src.maxDistance = maxDistance;
            src.dopplerLevel = 0f;
            if (delay > 0.001f)
            {
                // PlayDelayed keeps sound travel time without a coroutine; the delay counts in
                // real seconds on the audio clock.
                src.PlayDelayed(delay);
            }
            else
            {
                src.Play();
            }
            // Lifetime covers the delay plus the clip stretched by low pitch, with the divisor
            // held at 0.5 or more. Example: delay 0.3, a 0.45 s clip at pitch 0.9 gives 0.3 + 0.5
            // + 0.1 = 0.9 s.
            UnityEngine.Object.Destroy(go, delay + clip.length / Mathf.Max(0.5f, pitch) + 0.1f);
        }

        // Bad news is throttled to one bell per BadNewsGapSeconds; other news always plays.
        public static void PlayNews(bool bad, float volume)
        {
            if (bad)
            {
                // Unscaled time keeps the throttle running while the game is paused. Example: a
                // bad bell at 5 s sets the next to 25 s, so one at 12 s is dropped and one at 25 s
                // plays.
                if (Time.unscaledTime < _nextBadNews)
                {
                    return;
                }
                // Only a bell that actually plays moves the window; good news never touches it.
                _nextBadNews = Time.unscaledTime + BadNewsGapSeconds;
            }
            // Bad news rings at 80% of the given volume.
            PlayUi(Bell, volume * (bad ? 0.8f : 1f));
        }

        /// <summary>
        /// Non-spatial playback: spatial blend 0, so position and distance do not matter and the
        /// object stays at the origin.
        /// </summary>
        public static void PlayUi(AudioClip clip, float volume = 0.6f)
        {
            if (clip == null || Application.isBatchMode)
            {
                return;
            }
            volume *= Effects;
            if (volume <= 0.001f)
            {
                return;
            }
            var go = new GameObject("SfxUi");
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.volume = volume;
            src.spatialBlend = 0f;
            src.Play();
            UnityEngine.Object.Destroy(go, clip.length + 0.1f);
        }

        // Fired with the position and loudness of a loud sound.
        public static event Action<Vector3, float> Loud;

        /// <summary>
        /// Clears every cache, timer, listener reference and Loud subscriber held in static fields,
        /// then resets the Footsteps statics as well.
        /// </summary>
        internal static void ResetStatics()
        {
            // Nulling the clip fields makes the lazy properties synthesise them again on next use.
            _fuse = _boom = _whistle = _bell = _kill = _hit = _gunshot = null;
            _nextBadNews = 0f;
            _whizz = _echo = _boomFar = _gunshotFar = null;
            _recorded.Clear();
            _weapon.Clear();
            _lastPick.Clear();
            Loud = null;
            _listener = null;
            // -1 never equals Time.frameCount, so the next Ear call refreshes.
            _earFrame = -1;
            _earOk = false;
            _nextListenerSearch = 0f;
            _nextWhizz = 0f;
            Footsteps.ResetStatics();
        }

        /// <summary>
        /// Per-frame cache of the ear position, shared by PlayShot and Whizz.
        /// </summary>
        private static AudioListener _listener;
        private static Vector3 _ear;
        private static bool _earOk;
        private static int _earFrame = -1;
        private static float _nextListenerSearch;

        // The player's ear, refreshed at most once per frame and re-found only when the cached
        // audio listener is gone: Camera.main is a tagged-object FIND every call, and the whizz
        // asks on every dodged round.
        internal static bool Ear(out Vector3 position)
        {
            if (_earFrame != Time.frameCount)
            {
                _earFrame = Time.frameCount;
                // Unity's null check also treats a destroyed listener as missing, so a camera swap
                // makes it look again.
                if (_listener == null || !_listener.isActiveAndEnabled)
                {
                    Camera cam = Camera.main;
                    AudioListener found = cam != null ? cam.GetComponent<AudioListener>() : null;
                    if (found == null || !found.isActiveAndEnabled)
                    {
                        // The full scene search over all AudioListeners runs at most once per
                        // unscaled second while no listener is found.
                        if (Time.unscaledTime >= _nextListenerSearch)
                        {
                            _nextListenerSearch = Time.unscaledTime + 1f;
                            foreach (AudioListener candidate in UnityEngine.Object.FindObjectsByType<AudioListener>())
                            {
                                if (candidate.isActiveAndEnabled)
                                {
                                    found = candidate;
                                    break;
                                }
                            }
                        }
                    }
                    _listener = found != null && found.isActiveAndEnabled ? found : null;
                }
                if (_listener != null)
                {
                    _ear = _listener.transform.position;
                    _earOk = true;
                }
                else
                {
                    // With no active listener, the main camera's position still serves as the ear
                    // when one exists.
                    Camera cam = Camera.main;
                    _earOk = cam != null;
                    if (_earOk)
                    {
                        _ear = cam.transform.position;
                    }
                }
            }
            // When nothing is found, the last ear position is returned with false, and callers
            // skip the sound.
            position = _ear;
            return _earOk;
        }

        // --- Round proximity: crack-whizz ---------

        // Audible for this tracer: the geometry math (core) picks its closest point to the
        // player; the shared gates decide.
        public static void Whizz(Vector3 from, Vector3 to, bool fliesOn = false)
        {
            // A 0.06 s cooldown allows at most one whizz per window however many rounds pass.
            if (Application.isBatchMode || Time.unscaledTime < _nextWhizz || !Ear(out Vector3 ear))
            {
                return;
            }
        // fliesOn: a 40 m tolerance for the path distance, and passed on to the gate.
        float pass = DRAVOLIN.Core.SoundRules.PathDistance(from.x, from.y, from.z, to.x, to.y, to.z, ear.x, ear.y, ear.z, fliesOn ? DRAVOLIN.Core.SoundRules.WhizzFlyOn : 0f, out float along);
        // SoundRules decides from the pass distance and the ear's distance to both ends whether
        // this round is heard.
        if (!DRAVOLIN.Core.SoundRules.Whizzes(pass, Vector3.Distance(ear, from), Vector3.Distance(ear, to), fliesOn))
        {
                return;
            }
            _nextWhizz = Time.unscaledTime + 0.06f;
            Vector3 delta = to - from;
            // along is the distance from the start to the closest point on the path, so the whizz
            // plays where the round passed the ear; a zero-length path plays at the start.
            Vector3 closest = delta.sqrMagnitude > 1e-6f ? from + delta.normalized * along : from;
            float volume = Core.SoundRules.WhizzVolume(pass) * Effects;
            // Pitch varies by up to 12%; the source is full volume within 3 units.
            Spawn(WhizzClip, closest, volume, 1f + UnityEngine.Random.Range(-0.12f, 0.12f), 3f, BadNewsGapSeconds, 0f);
        }

        private static float _nextWhizz;
        private static AudioClip _whizz;
        private static AudioClip _boom, _fuse, _gunshotFar, _boomFar, _echo;
        public static AudioClip WhizzClip => _whizz != null ? _whizz : _whizz = MakeWhizz();

        public static AudioClip Boom => _boom != null ? _boom : _boom = MakeBoom();

        // Recorded cannon report, else the procedural boom.
        private static AudioClip _cannonShot;
        public static AudioClip CannonShot
        {
            get
            {
                if (_cannonShot == null)
                {
                    // A failed load leaves the field null, so the load is tried again on each
                    // read.
                    _cannonShot = Resources.Load<AudioClip>("Audio/CannonShot");
                }
                return _cannonShot != null ? _cannonShot : Boom;
            }
        }

        public static AudioClip Fuse => _fuse != null ? _fuse : _fuse = MakeFuse();

        public static AudioClip GunshotDistant => _gunshotFar != null ? _gunshotFar : _gunshotFar = MakeGunshotDistant();

        public static AudioClip BoomDistant => _boomFar != null ? _boomFar : _boomFar = MakeBoomDistant();

        public static AudioClip Echo => _echo != null ? _echo : _echo = MakeEcho();

        // --- Procedural clips ---

        // Blast: a sine dropping from 55 Hz to 30 Hz, a long low-passed noise body and a short
        // brighter noise burst.
        private static AudioClip MakeBoom()
        {
            // 2.4 s at 22050 Hz is 52920 samples.
            int samples = (int)(Rate * 2.4f);
            float[] data = new float[samples];
            var rng = new System.Random(5);
            float lp = 0f, lp2 = 0f;
            for (int i = 0; i < samples; i++)
            {
                float t = i / (float)Rate;
                float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
                // Two one-pole low-passes of the same noise: coefficient 0.02 gives the dark body,
                // 0.15 the brighter burst.
                lp += (noise - lp) * 0.02f;   // body LP
                lp2 += (noise - lp2) * 0.15f;
                // Quick drop 55 Hz -> 30 Hz over 0.4 s.
                float sah = Mathf.Sin(2f * Mathf.PI * (55f - 25f * Mathf.Clamp01(t / 0.4f)) * t) * Mathf.Exp(-t * 5f);
                float body = Mathf.Exp(-t * 1.6f);
                // The body noise is scaled by 6 under a slow decay and the burst by 1.2 under a
                // fast one; the sum can exceed 1, hence the clamp.
                data[i] = Mathf.Clamp(sah * 0.9f + lp * 6f * body + lp2 * 1.2f * Mathf.Exp(-t * 9f), -1f, 1f);
            }
            return Clip("Boom", data);
        }

        // The far report of the blast: a soft attack, a low falling sine and a doubly
        // low-passed rumble.
        private static AudioClip MakeBoomDistant()
        {
            int samples = (int)(Rate * 2.8f);
            float[] data = new float[samples];
            var rng = new System.Random(6);
            float lp = 0f, lp2 = 0f;
            for (int i = 0; i < samples; i++)
            {
                float t = i / (float)Rate;
                float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
                lp += (noise - lp) * 0.015f;
                // The second filter smooths the first, giving two low-pass stages in series.
                lp2 += (lp - lp2) * 0.03f;
                float attack = Mathf.Clamp01(t / 0.03f);           // soft attack
                float body = Mathf.Sin(2f * Mathf.PI * (42f - 12f * Mathf.Clamp01(t / 0.5f)) * t) * Mathf.Exp(-t * 3.5f);
                // The rumble is multiplied by 30 to make up for the filter loss; Normalize then
                // scales the whole clip to a 0.95 peak.
                data[i] = (body * 0.7f + lp2 * Mathf.Exp(-t * 1.3f) * 30f) * attack;
            }
            return Clip("BoomDistant", Normalize(data, 0.95f));
        }

        // Fuse sizzle: one second of hiss with rare random crackles.
        private static AudioClip MakeFuse()
        {
            int samples = Rate;
            float[] data = new float[samples];
            var rng = new System.Random(9);
            float lp = 0f;
            for (int i = 0; i < samples; i++)
            {
                // Hiss body.
                lp = (float)(rng.NextDouble() * 2.0 - 1.0) - lp * 0.6f;
                // A crackle chance of 0.004 per sample averages about 88 crackles in the
                // one-second clip.
                float crackle = rng.NextDouble() < 0.004 ? (float)(rng.NextDouble() * 2.0 - 1.0) * 0.9f : 0f;
                data[i] = Mathf.Clamp(lp * 0.18f + crackle, -1f, 1f);
            }
            return Clip("Fuse", data);
        }

        // Whistle: two swells (0-1 s and 1.25-2.6 s) of three tones drifting up to 2% sharp,
        // with a little noise under them, sample-generated.
        private static AudioClip MakeWhistle()
        {
            int samples = (int)(Rate * 2.6f);
            float[] data = new float[samples];
            var rng = new System.Random(11);
            float lp = 0f;
            for (int i = 0; i < samples; i++)
            {
                float t = i / (float)Rate;
                // The first swell rises over 0.12 s and falls to zero at 1 s; the second rises
                // from 1.25 s and fades over its last 0.45 s, leaving silence from 1.0 to 1.25 s.
                float first = Mathf.Clamp01(t / 0.12f) * Mathf.Clamp01((1f - t) / 0.15f);
                float second = Mathf.Clamp01((t - 1.25f) / 0.12f) * Mathf.Clamp01((2.6f - t) / 0.45f);
                float burstTime = Mathf.Max(first, second);
                if (burstTime <= 0f)
                {
                    data[i] = 0f;
                    continue;
                }
                // t % 1.25 restarts the drift at the second swell; at t = 0.15 the tones sit 1%
                // sharp, reaching 2% by 0.3 s.
                float drift = 1f + 0.02f * Mathf.Clamp01((t % 1.25f) / 0.3f);
                lp += ((float)(rng.NextDouble() * 2.0 - 1.0) - lp) * 0.25f;
                float s1 = Mathf.Sin(2f * Mathf.PI * BootFreq1 * drift * t) * 0.45f;
                float s2 = Mathf.Sin(2f * Mathf.PI * BootFreq2 * drift * t) * 0.35f;
                float s3 = Mathf.Sin(2f * Mathf.PI * BootFreq3 * drift * t) * 0.25f;
                // Tones plus noise, both under the swell envelope.
                data[i] = Mathf.Clamp(((s1 + s2 + s3) * 0.55f + lp * 0.25f) * burstTime, -1f, 1f);
            }
            return Clip("Whistle", data);
        }

        /// <summary>
        /// Tone frequencies in Hz for the three whistle sines.
        /// </summary>
        private const float BootFreq1 = 370f;
        private const float BootFreq2 = 466f;
        private const float BootFreq3 = 554f;

        // Sharp crack: noise whose low-pass closes over the first ~0.17 s, plus a 68 Hz thump.
        private static AudioClip MakeGunshot()
        {
            int samples = (int)(Rate * 0.45f);
            float[] data = new float[samples];
            var rng = new System.Random(7);
            float lp = 0f;
            for (int i = 0; i < samples; i++)
            {
                float t = i / (float)Rate;
                float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
                // The filter coefficient falls from 0.9 to 0.08 as t * 6 reaches 1, darkening the
                // noise after the first instant.
                lp += (noise - lp) * Mathf.Lerp(0.9f, 0.08f, Mathf.Clamp01(t * 6f));
                float snapExp = lp * Mathf.Exp(-t * 16f);
                float low = Mathf.Sin(2f * Mathf.PI * 68f * t) * Mathf.Exp(-t * 22f) * 0.9f;
                data[i] = Mathf.Clamp((snapExp + low) * 0.85f, -1f, 1f);
            }
            return Clip("Gunshot", data);
        }

        // Same report distant: body lowpassed with a softened attack, crack gone — what the
        // player hears of shots beyond earshot of the muzzle.
        private static AudioClip MakeGunshotDistant()
        {
            int samples = (int)(Rate * 0.9f);
            float[] data = new float[samples];
            var rng = new System.Random(8);
            float lp = 0f, lp2 = 0f;
            for (int i = 0; i < samples; i++)
            {
                float t = i / (float)Rate;
                float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
                lp += (noise - lp) * 0.07f;
                lp2 += (lp - lp2) * 0.09f;
                // The 6 ms linear attack removes the sharp onset of the close report.
                float attack = Mathf.Clamp01(t / 0.006f);
                float body = lp2 * Mathf.Exp(-t * 6.5f) * 9f;
                float thump = Mathf.Sin(2f * Mathf.PI * 52f * t) * Mathf.Exp(-t * 10f) * 0.7f;
                data[i] = (body + thump) * attack;
            }
            // The body gain of 9 makes the raw peak unpredictable, so Normalize sets it to 0.85.
            return Clip("GunshotDistant", Normalize(data, 0.85f));
        }

        // The room tail: early reflections (the room bouncing the report back at you) then a
        // diffuse low-passed fade — precomputed, mono custom clip like everything else here.
        private static AudioClip MakeEcho()
        {
            int samples = (int)(Rate * 1.8f);
            float[] data = new float[samples];
            var rng = new System.Random(10);
            float lp = 0f, darken = 0f;
            // Reflection start times in seconds with matching weights; each ramps in over 25 ms
            // and decays by exp(-7 dt).
            float[] reflections = { 0.000f, 0.210f, 0.470f, 0.830f };
            float[] weights = { 1.0f, 0.6f, 0.38f, 0.22f };
            for (int i = 0; i < samples; i++)
            {
                float t = i / (float)Rate;
                float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
                lp += (noise - lp) * 0.1f;
                // Two low-passes in series darken the noise that carries the reflection envelope.
                darken += (lp - darken) * 0.12f;
                float early = 0f;
                for (int k = 0; k < reflections.Length; k++)
                {
                    float dt = t - reflections[k];
                    if (dt > 0f)
                    {
                        early += weights[k] * Mathf.Clamp01(dt / 0.025f) * Mathf.Exp(-dt * 7f);
                    }
                }
                early += 0.3f * Mathf.Clamp01(t / 0.05f) * Mathf.Exp(-t * 2f); // diffusion continues
                // Fades linearly to zero over the last 0.2 s so the clip ends without a click.
                float envelope = Mathf.Clamp01((1.8f - t) / 0.2f);
                data[i] = (darken * early) * envelope;
            }
            return Clip("Echo", Normalize(data, 0.6f));
        }

        // Crack-whizz: a round passing the player's ear — 0.2 s of band-passed noise plus a tone
        // falling 2600 -> 900 Hz, rising over the first 40% of the clip, then decaying.
        private static AudioClip MakeWhizz()
        {
            int samples = (int)(Rate * 0.2f);
            float[] data = new float[samples];
            var rng = new System.Random(12);
            float hp = 0f, lp = 0f, phase = 0f;
            for (int i = 0; i < samples; i++)
            {
                // t is normalised time, 0 to 1 across 0.2 s, so every ramp below is a fraction of
                // the clip.
                float t = i / (float)Rate / 0.2f; // 0..1 over the clip
                float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
                float fast = Mathf.Lerp(0.55f, 0.15f, t);
                // The first filter's coefficient narrows over the clip; subtracting the slower
                // second filter leaves a band of mid frequencies.
                hp += (noise - hp) * fast;
                lp += (hp - lp) * 0.05f;
                float mix = hp - lp; // mid-band crack
                // Phase is accumulated per sample so the falling frequency stays continuous
                // without the warping of sin(2 pi f(t) t).
                phase += 2f * Mathf.PI * Mathf.Lerp(2600f, 900f, t) / Rate;
                float tone = Mathf.Sin(phase) * 0.35f; // the descent
                // A smooth rise to full by t = 0.4 (0.08 s), then exp(-9 (t - 0.4)), down to about
                // 0.005 at the end.
                float envelope = t < 0.4f ? Mathf.SmoothStep(0f, 1f, t / 0.4f) : Mathf.Exp(-(t - 0.4f) * 9f);
                data[i] = (mix * 0.9f + tone) * envelope;
            }
            return Clip("Whizz", Normalize(data, 0.8f));
        }

        /// <summary>
        /// Tone pips in sequence, one segment of each seconds per frequency, each restarting at t =
        /// 0 and decaying by exp(-40 t). Hit is one 1102-sample pip; Kill is two of 1543 samples.
        /// </summary>
        private static AudioClip MakeBlips(string name, float[] freqs, float each)
        {
            int seg = (int)(Rate * each);
            var data = new float[seg * freqs.Length];
            for (int n = 0; n < freqs.Length; n++)
            {
                for (int i = 0; i < seg; i++)
                {
                    float t = i / (float)Rate;
                    data[n * seg + i] = Mathf.Sin(2f * Mathf.PI * freqs[n] * t) * Mathf.Exp(-t * 40f) * 0.6f;
                }
            }
            return Clip(name, data);
        }

        /// <summary>
        /// Three partials at 660, 990 and 1320 Hz (ratios 1, 1.5, 2) decaying by exp(-3.2 t), down
        /// to about 2% at 1.2 s.
        /// </summary>
        private static AudioClip MakeBell()
        {
            int samples = (int)(Rate * 1.2f);
            var data = new float[samples];
            for (int i = 0; i < samples; i++)
            {
                float t = i / (float)Rate;
                float env = Mathf.Exp(-t * 3.2f);
                data[i] = (Mathf.Sin(2f * Mathf.PI * 660f * t) * 0.5f
                         + Mathf.Sin(2f * Mathf.PI * 990f * t) * 0.25f
                         + Mathf.Sin(2f * Mathf.PI * 1320f * t) * 0.12f) * env * 0.6f;
            }
            return Clip("Bell", data);
        }

        /// <summary>
        /// Scales in place so the largest absolute sample equals peak and returns the same array.
        /// Example: max 1.7, peak 0.85 gives scale 0.5. Near-silent data is returned unchanged.
        /// </summary>
        internal static float[] Normalize(float[] data, float peak)
        {
            float max = 0f;
            foreach (float v in data)
            {
                max = Mathf.Max(max, Mathf.Abs(v));
            }
            if (max > 1e-6f)
            {
                float scale = peak / max;
                for (int i = 0; i < data.Length; i++)
                {
                    data[i] *= scale;
                }
            }
            return data;
        }

        internal static AudioClip Clip(string name, float[] data)
        {
            // A mono, non-streamed clip whose length in samples is the array length, at the shared
            // Rate.
            AudioClip clip = AudioClip.Create(name, data.Length, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
