// Stand-in of RhinoCommon's document, view, viewport and display conduits: one document with one
// perspective view, whose camera really moves and whose Redraw runs every enabled conduit. Nothing is
// rendered.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    public enum UnitSystem { Millimeters, Meters }

    public static class RhinoMath
    {
        /// <summary>How many to-units make one from-unit.</summary>
        public static double UnitScale(UnitSystem from, UnitSystem to) { return Metres(from) / Metres(to); }

        static double Metres(UnitSystem units) { return units == UnitSystem.Meters ? 1.0 : 0.001; }
    }

    public sealed class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; } = new RhinoDoc();
        public ViewTable Views { get; } = new ViewTable();
        public UnitSystem ModelUnitSystem { get { return UnitSystem.Millimeters; } }
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed class ViewTable
    {
        public RhinoView ActiveView { get; } = new RhinoView();
    }
}

namespace Rhino.DocObjects
{
    /// <summary>A copy of a viewport's camera and clipping planes.</summary>
    public sealed class ViewportInfo
    {
        internal Point3d Location, Target;
        internal Vector3d Direction;
        internal double Near;

        public ViewportInfo(RhinoViewport viewport)
        {
            Location = viewport.CameraLocation;
            Direction = viewport.CameraDirection;
            Target = viewport.CameraTarget;
            viewport.GetFrustum(out _, out _, out _, out _, out Near, out double far);
            FrustumFar = far;
        }

        public double FrustumFar { get; private set; }

        public void SetFrustumNearFar(double near, double far) { Near = near; FrustumFar = far; }
    }
}

namespace Rhino.Display
{
    public sealed class DisplayModeDescription
    {
        public string EnglishName { get { return "Shaded"; } }
    }

    public sealed class DisplayPipeline
    {
        internal DisplayPipeline(bool dynamic) { IsDynamicDisplay = dynamic; }
        public bool IsDynamicDisplay { get; }
    }

    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(RhinoViewport viewport, bool dynamic)
        {
            Viewport = viewport;
            Display = new DisplayPipeline(dynamic);
        }

        public RhinoViewport Viewport { get; }
        public DisplayPipeline Display { get; }
    }

    public class CalculateBoundingBoxEventArgs : DrawEventArgs
    {
        internal CalculateBoundingBoxEventArgs(RhinoViewport viewport, bool dynamic) : base(viewport, dynamic) { }
    }

    public abstract class DisplayConduit
    {
        static readonly List<DisplayConduit> s_enabled = new List<DisplayConduit>();

        public bool Enabled
        {
            get { lock (s_enabled) return s_enabled.Contains(this); }
            set
            {
                lock (s_enabled)
                {
                    s_enabled.Remove(this);
                    if (value) s_enabled.Add(this);
                }
            }
        }

        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
        protected virtual void PreDrawObjects(DrawEventArgs e) { }
        protected virtual void PostDrawObjects(DrawEventArgs e) { }
        protected virtual void DrawForeground(DrawEventArgs e) { }
        protected virtual void DrawOverlay(DrawEventArgs e) { }

        /// <summary>One frame of the viewport, stage by stage through every enabled conduit.</summary>
        internal static void DrawFrame(RhinoViewport viewport, bool dynamic)
        {
            DisplayConduit[] conduits;
            lock (s_enabled) conduits = s_enabled.ToArray();
            var e = new CalculateBoundingBoxEventArgs(viewport, dynamic);
            foreach (DisplayConduit c in conduits) c.CalculateBoundingBox(e);
            foreach (DisplayConduit c in conduits) c.PreDrawObjects(e);
            foreach (DisplayConduit c in conduits) c.PostDrawObjects(e);
            foreach (DisplayConduit c in conduits) c.DrawForeground(e);
            foreach (DisplayConduit c in conduits) c.DrawOverlay(e);
        }
    }

    public sealed class RhinoView
    {
        public RhinoViewport ActiveViewport { get; } = new RhinoViewport();
        public IntPtr Handle { get { return new IntPtr(1); } }

        public void Redraw() { DisplayConduit.DrawFrame(ActiveViewport, false); }

        /// <summary>
        /// Orbits the camera about the world Z axis through its target by angle a frame (direction 0,
        /// the one WalkMode uses), drawing each frame dynamically; returns the seconds taken.
        /// </summary>
        public double SpeedTest(int frameCount, bool freezeDrawList, int direction, double angleDeltaRadians)
        {
            var clock = Stopwatch.StartNew();
            RhinoViewport vp = ActiveViewport;
            for (int i = 0; i < frameCount; i++)
            {
                Point3d location = vp.CameraLocation;
                location.Transform(Transform.Rotation(angleDeltaRadians, Vector3d.ZAxis, vp.CameraTarget));
                vp.SetCameraLocation(location, false);
                DisplayConduit.DrawFrame(vp, true);
            }
            return clock.Elapsed.TotalSeconds;
        }
    }

    /// <summary>
    /// The perspective viewport: 800x600 client pixels at the screen origin, a 50 mm lens on a 36 mm
    /// frame, the camera 20 m back from the origin at eye height.
    /// </summary>
    public sealed class RhinoViewport
    {
        const double DegreesPerPixel = 0.25;
        Point3d _location = new Point3d(0, -20000, 1600), _target = new Point3d(0, 0, 1600);
        Vector3d _direction = new Vector3d(0, 1, 0);
        double _near = 10, _far = 1e6;

        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get { return "Perspective"; } }
        public DisplayModeDescription DisplayMode { get; } = new DisplayModeDescription();
        public Size Size { get { return new Size(800, 600); } }
        public Rectangle Bounds { get { return new Rectangle(0, 0, 800, 600); } }
        public bool IsPerspectiveProjection { get { return true; } }
        public Point3d CameraLocation { get { return _location; } }
        public Vector3d CameraDirection { get { return _direction; } }
        public Point3d CameraTarget { get { return _target; } }

        public void GetFrustum(out double left, out double right, out double bottom, out double top,
            out double near, out double far)
        {
            near = _near;
            far = _far;
            // Half of the 36 mm frame over the 50 mm lens, at the near plane.
            right = near * 18.0 / 50.0;
            left = -right;
            top = right * Size.Height / Size.Width;
            bottom = -top;
        }

        /// <summary>With updateTarget the direction and distance are kept, else the target is.</summary>
        public void SetCameraLocation(Point3d location, bool updateTarget)
        {
            if (updateTarget) Move(location - _location);
            else Aim(location, _target);
        }

        /// <summary>With updateLocation the direction and distance are kept, else the location is.</summary>
        public void SetCameraTarget(Point3d target, bool updateLocation)
        {
            if (updateLocation) Move(target - _target);
            else Aim(_location, target);
        }

        public void SetCameraLocations(Point3d target, Point3d location) { Aim(location, target); }

        public void SetViewProjection(ViewportInfo info, bool updateTargetLocation)
        {
            _location = info.Location;
            _direction = info.Direction;
            _target = info.Target;
            _near = info.Near;
            _far = info.FrustumFar;
        }

        /// <summary>Turns the camera about its location: drag right looks right, drag up looks up.</summary>
        public void MouseRotateCamera(Point from, Point to)
        {
            double radians = DegreesPerPixel * Math.PI / 180.0;
            Vector3d dir = Turn(_direction, -(to.X - from.X) * radians, Vector3d.ZAxis);
            dir = Turn(dir, -(to.Y - from.Y) * radians, Vector3d.CrossProduct(dir, Vector3d.ZAxis));
            Aim(_location, _location + dir * _location.DistanceTo(_target));
        }

        /// <summary>Dragging up moves camera and target forward, 1/100 of their distance a pixel.</summary>
        public void MouseInOutDolly(Point from, Point to)
        {
            Move(_direction * ((from.Y - to.Y) * PixelSize()));
        }

        /// <summary>Moves camera and target sideways and up so that the scene follows the drag.</summary>
        public void MouseLateralDolly(Point from, Point to)
        {
            Vector3d right = Vector3d.CrossProduct(_direction, Vector3d.ZAxis);
            right.Unitize();
            Vector3d up = Vector3d.CrossProduct(right, _direction);
            Move((right * -(to.X - from.X) + up * (to.Y - from.Y)) * PixelSize());
        }

        double PixelSize() { return _location.DistanceTo(_target) / 100.0; }

        void Move(Vector3d by)
        {
            _location = _location + by;
            _target = _target + by;
        }

        void Aim(Point3d location, Point3d target)
        {
            _location = location;
            _target = target;
            _direction = target - location;
            _direction.Unitize();
        }

        static Vector3d Turn(Vector3d v, double angle, Vector3d axis)
        {
            var p = new Point3d(v.X, v.Y, v.Z);
            p.Transform(Transform.Rotation(angle, axis, new Point3d(0, 0, 0)));
            return p - new Point3d(0, 0, 0);
        }
    }
}
