// Stand-in of RhinoCommon's geometry types (points, vectors, transforms): only the members WalkMode,
// the stand-in host and the tests call, with real arithmetic.
using System;

namespace Rhino.Geometry
{
    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static Vector3d ZAxis { get { return new Vector3d(0, 0, 1); } }
        public double Length { get { return Math.Sqrt(X * X + Y * Y + Z * Z); } }

        public bool Unitize()
        {
            double length = Length;
            if (length == 0) return false;
            X /= length; Y /= length; Z /= length;
            return true;
        }

        /// <summary>Angle in radians; NaN when either vector has no length.</summary>
        public static double VectorAngle(Vector3d a, Vector3d b)
        {
            // A zero-length vector makes this 0 over 0, so the angle comes out NaN, where
            // RhinoCommon returns RhinoMath.UnsetValue.
            double cos = (a.X * b.X + a.Y * b.Y + a.Z * b.Z) / (a.Length * b.Length);
            return Math.Acos(Math.Max(-1.0, Math.Min(1.0, cos)));
        }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b)
        {
            return new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        public static Vector3d operator *(Vector3d v, double t) { return new Vector3d(v.X * t, v.Y * t, v.Z * t); }
        public static Vector3d operator +(Vector3d a, Vector3d b) { return new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public double DistanceTo(Point3d other) { return (other - this).Length; }

        public void Transform(Transform xform)
        {
            double[,] m = xform.M;
            this = new Point3d(
                m[0, 0] * X + m[0, 1] * Y + m[0, 2] * Z + m[0, 3],
                m[1, 0] * X + m[1, 1] * Y + m[1, 2] * Z + m[1, 3],
                m[2, 0] * X + m[2, 1] * Y + m[2, 2] * Z + m[2, 3]);
        }

        public static Point3d operator +(Point3d p, Vector3d v) { return new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z); }
        public static Vector3d operator -(Point3d a, Point3d b) { return new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
    }

    public struct Transform
    {
        /// <summary>
        /// This holds only the top three rows as a 3x4 array. A default Transform has M null, so
        /// transforming a point with it throws here, unlike RhinoCommon's 4x4 struct, whose default
        /// is all zeros.
        /// </summary>
        internal double[,] M;

        /// <summary>Rotation by angle (radians, right-handed) about the axis through centre.</summary>
        public static Transform Rotation(double angle, Vector3d axis, Point3d centre)
        {
            axis.Unitize();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            double x = axis.X, y = axis.Y, z = axis.Z;
            var m = new double[,]
            {
                { t * x * x + c,     t * x * y - s * z, t * x * z + s * y, 0 },
                { t * x * y + s * z, t * y * y + c,     t * y * z - s * x, 0 },
                { t * x * z - s * y, t * y * z + s * x, t * z * z + c,     0 },
            };
            // The translation keeps the centre where it is: centre - R * centre.
            double[] o = { centre.X, centre.Y, centre.Z };
            for (int r = 0; r < 3; r++)
                m[r, 3] = o[r] - (m[r, 0] * o[0] + m[r, 1] * o[1] + m[r, 2] * o[2]);
            return new Transform { M = m };
        }
    }
}
