using System.Collections.Generic;
using DRAVOLIN.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DRAVOLIN
{
    /// <summary>
    /// Third-person camera used after the local trainer has died, so the player can keep following the fight.
    /// Lives on the player avatar and only moves the local main camera while it is parented to the avatar's
    /// head. Nothing here is networked.
    ///
    /// Two phases. Fresh death: start over the body, then swoop out to a point behind and above it, eased
    /// so the first frames don't whip. Afterwards, once there is a teammate to follow: chase a living one,
    /// cycled with left click (previous with right). While nobody is left to follow, the death look stays.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public class DeathCam : MonoBehaviour
    {
        /// <summary>Distance behind the followed unit, height of the camera above it, and the height it looks at.</summary>
        public float Back = 4.2f, Up = 2.4f, LookHeight = 1.5f;

        /// <summary>Name of the unit being watched, for the HUD. Null when not watching.</summary>
        public static string WatchingName { get; private set; }

        /// <summary>True while this client is watching someone else's fight.</summary>
        public static bool Spectating => WatchingName != null;

        internal static void ResetStatics() { WatchingName = null; }

        PlayerAvatar _me;
        Unit _target;
        bool _active, _snap;
        Vector3 _pos;                    // the smoothed camera position
        Vector3 _fellAt;
        bool _fellSet;
        readonly System.Collections.Generic.List<Unit> _mates = new System.Collections.Generic.List<Unit>();

        void Awake() { _me = GetComponent<PlayerAvatar>(); }
        void OnDisable() { Stop(); }

        /// <summary>
        /// The class runs late (execution order 1000), so its camera placement follows other
        /// scripts' LateUpdate moves.
        /// </summary>
        void LateUpdate()
        {
            var cam = Camera.main;
            // Right after death the camera hangs over the body.
            if (InDeathLook(cam)) { DeathLook(cam); return; }
            if (!ShouldSpectate(cam)) { Stop(); return; }

            Gather();

            var m = Mouse.current;
            // While a menu is open those clicks choose from it; they don't move the camera too.
            bool menu = PauseMenu.IsOpen || HowToPlay.IsOpen;
            var step = 0;
            if (m != null && !menu)
            {
                if (m.leftButton.wasPressedThisFrame) step = +1;
                else if (m.rightButton.wasPressedThisFrame) step = -1;
            }

            // If whoever we were watching has gone (died, left the list), or a click asked for another,
            // move to the next living one. With nobody left, `_target` stays null.
            if (_target == null || !_target.Alive || !_mates.Contains(_target) || step != 0)
            {
                // With no target, the search starts from -1. A negative result from Cycle leaves
                // no target.
                int from = _target != null ? _mates.IndexOf(_target) : -1;
                int to = CombatReport.Cycle(from, _mates.Count, step != 0 ? step : +1);
                var next = to >= 0 ? _mates[to] : null;
                // A new target snaps the camera instead of gliding across the map.
                if (next != _target) _snap = true;
                _target = next;
            }
            if (_target == null) { Stop(); return; }

            Follow(cam);
        }

        /// <summary>True when the local, human trainer has been dead longer than the death look and the
        /// main camera still sits on their head.</summary>
        bool ShouldSpectate(Camera cam)
        {
            var m = MatchState.Instance;
            if (_me == null || !_me.IsOwner || m == null || m.Winner != Team.None) return false;

            // Only a dead trainer, and only once the death look is over.
            if (_me.Role != Role.Gunslinger || !_me.Dead || _me.DeadFor < LookSeconds) return false;
            // A bot's camera is left alone.
            if (_me.Motor == null || _me.Motor.BotControlled) return false;
            return cam != null && _me.Motor.Head != null && cam.transform.IsChildOf(_me.Motor.Head);
        }

        /// <summary>The death look lasts at least this long, and ends after it only once there is a
        /// teammate to follow.</summary>
        public static float LookSeconds => Mathf.Max(1.5f, 2.2f);

        bool InDeathLook(Camera cam)
        {
            var m = MatchState.Instance;
            // Not dead (or the match is over): forget where the body fell.
            if (_me == null || !_me.IsOwner || m == null || m.Winner != Team.None || !_me.Dead)
            {
                _fellSet = false;
                return false;
            }

            if (_me.Role != Role.Gunslinger || _me.Motor == null || _me.Motor.BotControlled) return false;
            // Past LookSeconds the death look still holds while _mates is empty. DeathLook refills
            // it each frame after that point.
            if (_me.DeadFor >= LookSeconds && _mates.Count > 0) return false;
            return cam != null && _me.Motor.Head != null && cam.transform.IsChildOf(_me.Motor.Head);
        }

        /// <summary>The death look: out behind and above the body, eased in so it swoops rather than
        /// snaps, and only ever changes the local camera.</summary>
        void DeathLook(Camera cam)
        {
            // On the first frame the fall point is fixed and the swoop starts from where the
            // camera already is.
            if (!_fellSet) { _fellAt = transform.position; _fellSet = true; _pos = cam.transform.position; }
            if (_me.DeadFor >= LookSeconds) Gather();

            // behind the body and up
            var off = -transform.forward;
            off.y = 0;
            // Falls back to world back when the body faces almost straight up or down.
            if (off.sqrMagnitude < 0.01f) off = -Vector3.forward;
            float t = Mathf.Clamp01(_me.DeadFor / 1.2f);             // swoop out over the first 1.2 seconds
            // At t = 0 the camera is 0.5 back and 1.7 up. At t = 1 it is 3.5 back and 3.2 up.
            var target = _fellAt + off.normalized * Mathf.Lerp(0.5f, 3.5f, t) + Vector3.up * Mathf.Lerp(1.7f, 3.2f, t);
            // Exponential smoothing keeps the glide the same at any frame rate.
            _pos = Vector3.Lerp(_pos, target, 1f - Mathf.Exp(-6f * Time.deltaTime));

            // look down at the body
            var to = _fellAt + Vector3.up * 0.4f - _pos;
            // LookRotation of a near-zero vector is avoided by keeping the current rotation.
            cam.transform.SetPositionAndRotation(_pos, to.sqrMagnitude > 1e-3f ? Quaternion.LookRotation(to) : cam.transform.rotation);
            cam.fieldOfView = GameSettings.FieldOfView;
            _active = true;
        }

        /// <summary>Living teammates to follow: other players' units first, then the team's guards, each
        /// group in ObjectId order.</summary>
        void Gather()
        {
            _mates.Clear();
            var team = _me.Team;
            foreach (var p in PlayerAvatar.All)
            {
                if (p == null || p == _me || p.Team != team || p.Unit == null || !p.Unit.Alive) continue;
                // A king only counts once descended.
                if (p.Role == Role.Marshal)
                {
                    var king = p.GetComponent<KingCommand>();
                    if (king == null || !king.Descended) continue;
                }
                _mates.Add(p.Unit);
            }
            // Players are sorted before the guards are added, so players always come first.
            _mates.Sort((a, b) => a.ObjectId.CompareTo(b.ObjectId));   // same order everywhere, not Units' order
            int n = _mates.Count;
            foreach (var u in Unit.All)
                if (u != null && u.Alive && u.Team == team && u.Kind == UnitKind.Guard) _mates.Add(u);
            // Guards are sorted among themselves only, and only when there are two or more.
            if (_mates.Count - n > 1) _mates.Sort(n, _mates.Count - n, Comparer<Unit>.Create((a, b) => a.ObjectId.CompareTo(b.ObjectId)));
        }

        void Follow(Camera cam)
        {
            var aim = _target.transform;
            var lookAt = aim.position + Vector3.up * LookHeight;
            var off = -aim.forward; off.y = 0;
            if (off.sqrMagnitude < 0.01f) off = -Vector3.forward;
            off.Normalize();
            var target = aim.position + off * Back + Vector3.up * Up;

            // Pull in when something other than a unit lies between the target and the camera.
            var toEye = target - lookAt;
            var dist = toEye.magnitude;
            if (dist > 0.01f)
            {
                var hits = Physics.RaycastAll(lookAt, toEye / dist, dist, Physics.AllLayers, QueryTriggerInteraction.Ignore);
                float open = dist;
                foreach (var h in hits)
                    if (h.collider.GetComponentInParent<Unit>() == null && h.distance < open) open = h.distance;  // units don't block
                // Stops 0.3 short of the blocker, but never closer than 0.4 to the look point.
                if (open < dist) target = lookAt + toEye / dist * Mathf.Max(0.4f, open - 0.3f);
            }

            float dt = Time.deltaTime;
            // The first frame of following, or a new target, places the camera directly.
            _pos = _active && !_snap ? Vector3.Lerp(_pos, target, 1f - Mathf.Exp(-8f * dt)) : target;   // snap when the target changes, smooth otherwise
            _active = true; _snap = false;
            var to = lookAt - _pos;
            var rot = to.sqrMagnitude > 1e-3f ? Quaternion.LookRotation(to) : cam.transform.rotation;
            cam.transform.SetPositionAndRotation(_pos, rot);
            cam.fieldOfView = GameSettings.FieldOfView;
            WatchingName = NameOf(_target);
        }

        /// <summary>Who the comrade on screen is: a player's display name, otherwise a guard's nickname or kind.</summary>
        static string NameOf(Unit u)
        {
            var p = u.GetComponent<PlayerAvatar>();
            if (p != null) return p.DisplayName;
            var g = u.GetComponent<GuardAI>();
            if (g != null) return Loc.T(g.Notches > 0 ? g.Nickname : Roster.NameOf(Roster.ToRecruit(g.Kind)));
            return Loc.T(KillFeed.KindName(u.Kind));
        }

        void Stop()
        {
            // Any exit out of spectating (respawn, match over, or nobody left to follow) clears it.
            // Only the local owner clears it.
            if (WatchingName != null && _me != null && _me.IsOwner) WatchingName = null;
            _target = null;
            // The camera is reset only if this script moved it.
            if (!_active) return;
            _active = false;
            var cam = Camera.main;
            if (cam == null || _me == null || _me.Motor == null || _me.Motor.Head == null) return;
            // If the camera has been reparented elsewhere, it is left as it is.
            if (!cam.transform.IsChildOf(_me.Motor.Head)) return;
            // back to first person
            cam.transform.localPosition = Vector3.zero;
            cam.transform.localRotation = Quaternion.identity;
        }
    }
}
