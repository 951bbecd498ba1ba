// Stand-in for Unity's Camera, Screen, Resolution, RefreshRate and Cursor: real perspective projection from the camera's transform and the screen size; screen and cursor as state.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        static readonly List<Camera> _live = new List<Camera>();

        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;

        void OnEnable()
        {
            if (!_live.Contains(this)) _live.Add(this);
        }

        void OnDisable()
        {
            _live.Remove(this);
        }

        // The scripts use no tags, so the main camera is the first enabled one.
        public static Camera main
        {
            get
            {
                _live.RemoveAll(c => c == null);
                return _live.Find(c => c.isActiveAndEnabled);
            }
        }

        float Aspect => Screen.height > 0 ? Screen.width / (float)Screen.height : 1f;

        float TanHalf => MathF.Tan(fieldOfView * 0.5f * MathF.PI / 180f);

        // Viewport (0..1, origin bottom-left) with z = distance along the camera's forward.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 v = Quaternion.Inverse(t.rotation) * (position - t.position);
            float z = v.z;
            if (Math.Abs(z) < 1e-7f) z = 1e-7f;
            float th = TanHalf;
            float nx = v.x / (z * th * Aspect), ny = v.y / (z * th);
            return new Vector3((nx + 1f) * 0.5f, (ny + 1f) * 0.5f, v.z);
        }

        // Pixels (origin bottom-left) with z = distance along the camera's forward.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 vp = WorldToViewportPoint(position);
            return new Vector3(vp.x * Screen.width, vp.y * Screen.height, vp.z);
        }

        // The ray from the near plane through a pixel.
        public Ray ScreenPointToRay(Vector3 position)
        {
            float nx = Screen.width > 0 ? position.x / Screen.width * 2f - 1f : 0f;
            float ny = Screen.height > 0 ? position.y / Screen.height * 2f - 1f : 0f;
            float th = TanHalf;
            var local = new Vector3(nx * th * Aspect, ny * th, 1f);
            Transform t = transform;
            Vector3 origin = t.position + t.rotation * (local * nearClipPlane);
            return new Ray(origin, (t.rotation * local).normalized);
        }
    }

    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;

        public double value => denominator == 0 ? 0.0 : numerator / (double)denominator;
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }

        public override string ToString() => $"{width} x {height} @ {refreshRateRatio.value:0.##}Hz";
    }

    public static class Screen
    {
        static int _width = 1920, _height = 1080;
        static readonly RefreshRate Hz60 = new RefreshRate { numerator = 60, denominator = 1 };

        // The modes of the stand-in display, smallest first as Unity lists them; its native mode is the last.
        static readonly Resolution[] Modes =
        {
            new Resolution { width = 1280, height = 720, refreshRateRatio = Hz60 },
            new Resolution { width = 1600, height = 900, refreshRateRatio = Hz60 },
            new Resolution { width = 1920, height = 1080, refreshRateRatio = Hz60 },
        };

        public static int width => _width;

        public static int height => _height;

        public static bool fullScreen { get; set; } = true;

        public static Resolution[] resolutions => (Resolution[])Modes.Clone();

        public static Resolution currentResolution => Modes[Modes.Length - 1];

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            _width = Math.Max(1, width);
            _height = Math.Max(1, height);
            fullScreen = fullscreen;
        }
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1,
        Confined = 2,
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}
