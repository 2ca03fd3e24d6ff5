using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace WalkMode
{
    /// <summary>
    /// The walk: the mouse looks around, W/A/S/D walk on the level at walking speed, Escape
    /// leaves. Mouse motion is read from the cursor or from raw input, and the camera is either
    /// set by projection from the walker's eye, yaw and pitch, or moved by Rhino's own mouse
    /// navigation.
    /// </summary>
    internal sealed class WalkGetter : IDisposable
    {
        /// <summary>Read raw mouse input instead of the cursor's offset from the view centre.</summary>
        internal static bool UseRawInput;
        /// <summary>Turn the camera with MouseRotateCamera instead of setting its projection.</summary>
        internal static bool UseMouseNav;

        const double WalkSpeed = 1.4;            // metres per second
        const double MaxStepSeconds = 0.1;
        const double DegreesPerPixel = 0.1;
        const double MaxPitch = 89.0 * Math.PI / 180.0;
        const int VK_ESCAPE = 0x1B, VK_W = 0x57, VK_S = 0x53, VK_A = 0x41, VK_D = 0x44;
        const uint RIDEV_REMOVE = 0x01, RIDEV_INPUTSINK = 0x100;
        // RAWINPUTHEADER: dwType, dwSize, hDevice, wParam.
        static readonly int HeaderSize = 8 + 2 * IntPtr.Size;

        static volatile bool s_running;

        [StructLayout(LayoutKind.Sequential)]
        struct RAWINPUTDEVICE { public ushort usUsagePage, usUsage; public uint dwFlags; public IntPtr hwndTarget; }

        [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vk);
        [DllImport("user32.dll")] static extern bool GetCursorPos(out Point p);
        [DllImport("user32.dll")] static extern bool SetCursorPos(int x, int y);
        [DllImport("user32.dll")] static extern bool ClientToScreen(IntPtr hWnd, ref Point p);
        [DllImport("user32.dll")]
        static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] devices, uint count, int size);
        [DllImport("user32.dll")]
        static extern uint GetRawInputBuffer(IntPtr data, ref uint size, int headerSize);

        readonly RhinoView _view;
        readonly RhinoViewport _vp;
        readonly bool _raw;
        readonly double _m;
        readonly double _distance;
        double _yaw, _pitch;
        Point3d _eye;

        /// <summary>True while RunWalk's loop runs; read from other threads.</summary>
        internal static bool IsRunning { get { return s_running; } }

        internal WalkGetter(RhinoDoc doc, RhinoView view)
        {
            _view = view;
            _vp = view.ActiveViewport;
            Vector3d dir = _vp.CameraDirection;
            dir.Unitize();
            _yaw = Math.Atan2(dir.X, dir.Y);
            _pitch = Math.Asin(Math.Max(-1.0, Math.Min(1.0, dir.Z)));
            _eye = _vp.CameraLocation;
            _m = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
            _distance = Math.Max(_vp.CameraLocation.DistanceTo(_vp.CameraTarget), 10.0 * _m);
            _raw = UseRawInput;
            if (_raw) RegisterMouse(RIDEV_INPUTSINK, view.Handle);
        }

        public void Dispose()
        {
            if (_raw) RegisterMouse(RIDEV_REMOVE, IntPtr.Zero);
        }

        static void RegisterMouse(uint flags, IntPtr window)
        {
            var device = new RAWINPUTDEVICE { usUsagePage = 1, usUsage = 2, dwFlags = flags, hwndTarget = window };
            RegisterRawInputDevices(new[] { device }, 1, Marshal.SizeOf<RAWINPUTDEVICE>());
        }

        /// <summary>Runs the walk until Escape; the camera stays where the walk took it.</summary>
        internal void RunWalk()
        {
            Rectangle b = _vp.Bounds;
            var centre = new Point(b.X + b.Width / 2, b.Y + b.Height / 2);
            Point screen = centre;
            ClientToScreen(_view.Handle, ref screen);
            SetCursorPos(screen.X, screen.Y);

            var clock = Stopwatch.StartNew();
            double last = 0;
            s_running = true;
            try
            {
                while (true)
                {
                    RhinoApp.Wait();
                    // The pressed bit catches an Escape let go again before this poll.
                    if ((GetAsyncKeyState(VK_ESCAPE) & 0x8001) != 0) break;

                    int dx, dy;
                    if (_raw)
                        ReadRaw(out dx, out dy);
                    else
                    {
                        Point p;
                        GetCursorPos(out p);
                        dx = p.X - screen.X;
                        dy = p.Y - screen.Y;
                        if (dx != 0 || dy != 0) SetCursorPos(screen.X, screen.Y);
                    }

                    // A long stall moves the walker no further than a tenth of a second's walk.
                    double now = clock.Elapsed.TotalSeconds;
                    double seconds = Math.Min(now - last, MaxStepSeconds);
                    last = now;
                    int forward = Held(VK_W) - Held(VK_S);
                    int sideways = Held(VK_D) - Held(VK_A);
                    if (dx == 0 && dy == 0 && forward == 0 && sideways == 0)
                    {
                        Thread.Sleep(1);
                        continue;
                    }

                    double step = WalkSpeed * _m * seconds;
                    if (UseMouseNav)
                    {
                        if (dx != 0 || dy != 0)
                            _vp.MouseRotateCamera(centre, new Point(centre.X + dx, centre.Y + dy));
                        Vector3d level = _vp.CameraDirection;
                        level.Z = 0;
                        level.Unitize();
                        if (forward != 0 || sideways != 0)
                            _vp.SetCameraLocation(_vp.CameraLocation + Walk(level, forward, sideways) * step, true);
                    }
                    else
                    {
                        // Right turns right, up looks up.
                        _yaw += dx * DegreesPerPixel * Math.PI / 180.0;
                        _pitch = Math.Max(-MaxPitch, Math.Min(MaxPitch, _pitch - dy * DegreesPerPixel * Math.PI / 180.0));
                        _eye = _eye + Walk(new Vector3d(Math.Sin(_yaw), Math.Cos(_yaw), 0), forward, sideways) * step;
                        ApplyCamera(_vp, _eye, _yaw, _pitch, _distance, 0.1 * _m);
                    }
                    RedrawNow(_view);
                }
            }
            finally { s_running = false; }
        }

        static int Held(int vk) { return (GetAsyncKeyState(vk) & 0x8000) != 0 ? 1 : 0; }

        /// <summary>The level walking direction: forward along level, sideways to its right.</summary>
        static Vector3d Walk(Vector3d level, int forward, int sideways)
        {
            return level * forward + new Vector3d(level.Y, -level.X, 0) * sideways;
        }

        /// <summary>Sums the motion of the raw mouse records queued since the last call.</summary>
        static void ReadRaw(out int dx, out int dy)
        {
            dx = dy = 0;
            uint size = 0;
            GetRawInputBuffer(IntPtr.Zero, ref size, HeaderSize);
            if (size == 0) return;
            IntPtr buffer = Marshal.AllocHGlobal((int)size);
            try
            {
                uint count = GetRawInputBuffer(buffer, ref size, HeaderSize);
                int offset = 0;
                for (uint i = 0; i < count && count != uint.MaxValue; i++)
                {
                    // RAWMOUSE follows the header: lLastX and lLastY sit 12 and 16 bytes into it.
                    dx += Marshal.ReadInt32(buffer, offset + HeaderSize + 12);
                    dy += Marshal.ReadInt32(buffer, offset + HeaderSize + 16);
                    // Records are 8-byte aligned; dwSize is the second field of the header.
                    offset += (Marshal.ReadInt32(buffer, offset + 4) + 7) & ~7;
                }
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }

        /// <summary>
        /// Puts the camera at eye looking along yaw (from +Y towards +X) and pitch, with its target
        /// dist ahead, the near plane at near and the far plane at least a million times further.
        /// </summary>
        internal static void ApplyCamera(RhinoViewport vp, Point3d eye, double yaw, double pitch,
            double dist, double near)
        {
            var dir = new Vector3d(Math.Cos(pitch) * Math.Sin(yaw), Math.Cos(pitch) * Math.Cos(yaw), Math.Sin(pitch));
            vp.SetCameraLocations(eye + dir * dist, eye);
            var info = new ViewportInfo(vp);
            info.SetFrustumNearFar(near, Math.Max(info.FrustumFar, near * 1e6));
            vp.SetViewProjection(info, true);
        }

        internal static void RedrawNow(RhinoView view)
        {
            view.Redraw();
        }
    }
}
