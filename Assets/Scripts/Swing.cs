using System;
using UnityEngine;
using DRAVOLIN.Core;

namespace DRAVOLIN
{
    /// One shared punch of gun recoil: the weapon pivot kicks the muzzle up and sideways, settles
    /// back over <see cref="Duration"/> seconds.
    public class Swing : MonoBehaviour
    {
        public float Duration = 0.25f;
        [Tooltip("Peak rotation of the weapon pivot (negative = muzzle kicks up).")]
        public float Angle = 85f;
        public Transform Blade;  // the pivot that tilts; the muzzle rides it
        public Transform Muzzle; // firing point; the muzzle flash spawns here
        public GameObject MuzzleFx;

        /// <summary>
        /// -1 marks idle; Kicking, Kick01 and Update all key off a non-negative value.
        /// </summary>
        private float _t = -1f;
        private Quaternion _rest;

        /// What the muzzle sounds like for this pivot — taken from the muzzle parent's name on
        /// Awake.
        [NonSerialized] public WeaponKind SoundKind;

        /// The long/heavy rifle: the full crack + the bigger boom, FPS included.
        [NonSerialized] public bool HeavyRifle;
        [Tooltip("Scale of the muzzle effect when the muzzle belongs to the first-person view.")]
        public float FirstPersonFxScale = 0.35f;
        [Tooltip("Scale of the flash at the first-person muzzle (bigger than the smoke: it lasts two frames and is the shot the player sees).")]
        public float FirstPersonFlashScale = 0.7f;

        /// Fires after the kick-and-flash are on — the pump's cue to load its next round.
        public event Action Played;

        private void Awake()
        {
            // Captured once; every kick is applied on top of this pose.
            if (Blade != null) _rest = Blade.localRotation;
            Transform parent = Muzzle != null ? Muzzle.parent : null;
            string me = parent != null ? parent.name : "";
            // Shotgun is tested before Rifle; a name with neither keeps the default SoundKind.
            if (me.Contains("Shotgun")) SoundKind = WeaponKind.Shotgun;
            else if (me.Contains("Rifle")) SoundKind = WeaponKind.Rifle;
        }

        public bool Kicking => _t >= 0f;
        /// <summary>
        /// Rises 0→1→0 over Duration, peaking at 1 when _t is Duration/2.
        /// </summary>
        public float Kick01 => _t >= 0f && Duration > 0f
            ? Mathf.Sin(Mathf.Clamp01(_t / Duration) * Mathf.PI) : 0f;
        public Quaternion RestRotation => _rest;

        public void Play()
        {
            // Calling again mid-kick restarts the curve from zero.
            _t = 0f;
            Played?.Invoke();
            Sfx.PlayGunshot(SoundKind, HeavyRifle,
                Muzzle != null ? Muzzle.position : transform.position, 0.9f);
            // With the muzzle hidden, only the sound plays; no smoke or flash spawns.
            if (MuzzleFx != null && Muzzle != null && Muzzle.gameObject.activeInHierarchy)
            {
                bool fp = MuzzleInView();
                GameObject fx = Instantiate(MuzzleFx, Muzzle.position, Muzzle.rotation);
                if (fp) fx.transform.localScale = Vector3.one * FirstPersonFxScale;
                Destroy(fx, 2.5f);
                ImpactFx.UseMaterialFrom(MuzzleFx);
                ImpactFx.MuzzleFlash(Muzzle.position, Muzzle.forward, fp ? FirstPersonFlashScale : 1f,
                    SoundKind == WeaponKind.Shotgun);
            }
        }

        /// True when the muzzle belongs to the first-person weapon: it sits under the main
        /// camera's parent.
        bool MuzzleInView()
        {
            Camera cam = Camera.main;
            return cam != null && Muzzle != null && cam.transform.parent != null
                && Muzzle.IsChildOf(cam.transform.parent);
        }

        private void Update()
        {
            if (Blade == null || _t < 0f) return;
            _t += Time.deltaTime;
            float f = Mathf.Clamp01(_t / Duration);
            // At f=0.5 with Angle 85: 85° pitch and -34° yaw.
            float a = Mathf.Sin(f * Mathf.PI) * Angle;
            Blade.localRotation = _rest * Quaternion.Euler(a, -a * 0.4f, 0f);
            // Snap exactly to rest at the end so no residual tilt lingers.
            if (f >= 1f) { _t = -1f; Blade.localRotation = _rest; }
        }
    }
}
