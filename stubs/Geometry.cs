// Stand-in for the host program's API (Autodesk.Revit.*): vectors, transforms, planes, intersection results; not the host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public partial class APIObject : IDisposable
    {
        /// <summary>
        /// This is always false in this stub. In the host it reports whether the object is
        /// read-only or may be modified.
        /// </summary>
        public virtual bool IsReadOnly => false;
        /// <summary>
        /// This does nothing here. In the host, Dispose frees the native object that the managed
        /// wrapper holds.
        /// </summary>
        public void Dispose() { }
    }

    // Immutable 3D point/vector in feet.
    public partial class XYZ
    {
        private readonly double x, y, z;

        public XYZ() { }
        public XYZ(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public double X => x;
        public double Y => y;
        public double Z => z;

        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);

        public XYZ Add(XYZ source) => new XYZ(x + source.x, y + source.y, z + source.z);
        public XYZ Subtract(XYZ source) => new XYZ(x - source.x, y - source.y, z - source.z);
        public XYZ Multiply(double value) => new XYZ(x * value, y * value, z * value);
        public XYZ Divide(double value) => new XYZ(x / value, y / value, z / value);
        public XYZ Negate() => new XYZ(-x, -y, -z);

        public XYZ Normalize()
        {
            double len = GetLength();
            return len == 0 ? new XYZ(0, 0, 0) : new XYZ(x / len, y / len, z / len);
        }

        public double GetLength() => Math.Sqrt(x * x + y * y + z * z);
        public double DistanceTo(XYZ source) => Subtract(source).GetLength();
        public double DotProduct(XYZ source) => x * source.x + y * source.y + z * source.z;
        public XYZ CrossProduct(XYZ source) => new XYZ(y * source.z - z * source.y, z * source.x - x * source.z, x * source.y - y * source.x);
        public bool IsZeroLength() => GetLength() == 0;
        public bool IsUnitLength() => Math.Abs(GetLength() - 1) < 1e-9;

        // Angle between the vectors, 0..pi.
        public double AngleTo(XYZ source)
        {
            double d = GetLength() * source.GetLength();
            if (d == 0)
            {
                return 0;
            }
            return Math.Acos(Math.Max(-1, Math.Min(1, DotProduct(source) / d)));
        }

        // Angle from this vector to 'right', counter-clockwise about 'normal', 0..2pi.
        public double AngleOnPlaneTo(XYZ right, XYZ normal)
        {
            XYZ n = normal.Normalize();
            XYZ a = this - n * DotProduct(n);
            XYZ b = right - n * right.DotProduct(n);
            double angle = Math.Atan2(a.CrossProduct(b).DotProduct(n), a.DotProduct(b));
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }

        public bool IsAlmostEqualTo(XYZ source) => IsAlmostEqualTo(source, 1e-9);
        public bool IsAlmostEqualTo(XYZ source, double tolerance)
        {
            return Math.Abs(x - source.x) <= tolerance && Math.Abs(y - source.y) <= tolerance && Math.Abs(z - source.z) <= tolerance;
        }

        public static XYZ operator +(XYZ left, XYZ right) => left.Add(right);
        public static XYZ operator -(XYZ left, XYZ right) => left.Subtract(right);
        public static XYZ operator -(XYZ source) => source.Negate();
        public static XYZ operator *(XYZ left, double value) => left.Multiply(value);
        public static XYZ operator *(double value, XYZ right) => right.Multiply(value);
        public static XYZ operator /(XYZ left, double value) => left.Divide(value);

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000}, {2:0.000000000})", x, y, z);
        }
    }

    // Affine transform: p' = Origin + BasisX*p.X + BasisY*p.Y + BasisZ*p.Z.
    public partial class Transform : APIObject
    {
        public Transform(Transform source)
        {
            Origin = source.Origin;
            BasisX = source.BasisX;
            BasisY = source.BasisY;
            BasisZ = source.BasisZ;
        }

        internal Transform(XYZ origin, XYZ bx, XYZ by, XYZ bz)
        {
            Origin = origin;
            BasisX = bx;
            BasisY = by;
            BasisZ = bz;
        }

        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }

        public static Transform Identity => new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
        public double Determinant => BasisX.DotProduct(BasisY.CrossProduct(BasisZ));
        public bool HasReflection => Determinant < 0;

        public XYZ OfVector(XYZ vec) => BasisX * vec.X + BasisY * vec.Y + BasisZ * vec.Z;
        public XYZ OfPoint(XYZ point) => Origin + OfVector(point);

        public Transform Multiply(Transform right)
        {
            return new Transform(OfPoint(right.Origin), OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ));
        }

        public static Transform operator *(Transform left, Transform right) => left.Multiply(right);

        /// <summary>
        /// Nothing checks for a zero determinant, so a flat or degenerate transform divides by zero
        /// and gives infinite or NaN components. The host throws for a transform that cannot be
        /// inverted.
        /// </summary>
        public Transform Inverse
        {
            get
            {
                // Rows of the inverse 3x3 matrix are the cross products divided by the determinant.
                double det = Determinant;
                XYZ r0 = BasisY.CrossProduct(BasisZ) / det;
                XYZ r1 = BasisZ.CrossProduct(BasisX) / det;
                XYZ r2 = BasisX.CrossProduct(BasisY) / det;
                XYZ bx = new XYZ(r0.X, r1.X, r2.X);
                XYZ by = new XYZ(r0.Y, r1.Y, r2.Y);
                XYZ bz = new XYZ(r0.Z, r1.Z, r2.Z);
                Transform inv = new Transform(XYZ.Zero, bx, by, bz);
                inv.Origin = -inv.OfVector(Origin);
                return inv;
            }
        }

        public static Transform CreateTranslation(XYZ vector) => new Transform(vector, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);

        /// <summary>
        /// A zero axis is not refused. Normalize turns it into the zero vector, so only the cosine
        /// term is left and the result is a uniform scale by cos(angle). For example, angle pi
        /// gives a scale by -1 about the origin point. The host rejects a zero-length axis.
        /// </summary>
        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
        {
            XYZ k = axis.Normalize();
            double c = Math.Cos(angle), s = Math.Sin(angle);
            // Rodrigues: v' = v c + (k x v) s + k (k.v)(1 - c)
            Func<XYZ, XYZ> rot = v => v * c + k.CrossProduct(v) * s + k * (k.DotProduct(v) * (1 - c));
            Transform t = new Transform(XYZ.Zero, rot(XYZ.BasisX), rot(XYZ.BasisY), rot(XYZ.BasisZ));
            t.Origin = origin - t.OfVector(origin);
            return t;
        }

        public static Transform CreateReflection(Plane plane)
        {
            XYZ n = plane.Normal.Normalize();
            Func<XYZ, XYZ> refl = v => v - n * (2 * n.DotProduct(v));
            Transform t = new Transform(XYZ.Zero, refl(XYZ.BasisX), refl(XYZ.BasisY), refl(XYZ.BasisZ));
            t.Origin = n * (2 * n.DotProduct(plane.Origin));
            return t;
        }
    }

    public partial class Plane : APIObject
    {
        public XYZ Normal { get; private set; }
        public XYZ Origin { get; private set; }
        public XYZ XVec { get; private set; }
        public XYZ YVec { get; private set; }

        /// <summary>
        /// A zero normal is not refused either. It normalizes to the zero vector, the helper is
        /// BasisZ, and the cross products make XVec and YVec zero as well. The host rejects a
        /// zero-length normal with an argument exception.
        /// </summary>
        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            XYZ n = normal.Normalize();
            XYZ helper = Math.Abs(n.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX;
            XYZ xv = helper.CrossProduct(n).Normalize();
            return new Plane { Normal = n, Origin = origin, XVec = xv, YVec = n.CrossProduct(xv) };
        }
    }

    public partial class GeometryObject : APIObject { }

    public partial class IntersectionResult : APIObject
    {
        public XYZ XYZPoint { get; internal set; }
        public double Parameter { get; internal set; }
        public double Distance { get; internal set; }
    }

    public partial class IntersectionResultArray : APIObject, IEnumerable
    {
        private readonly List<IntersectionResult> items = new List<IntersectionResult>();

        public IntersectionResultArray() { }
        public bool IsEmpty => items.Count == 0;
        public int Size => items.Count;
        public IntersectionResult this[int index] => items[index];   // also called as get_Item(i), see StubIndexerShim
        public void Append(IntersectionResult item) => items.Add(item);
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    // stub-only shim: the real API exposes both arr[i] and arr.get_Item(i) (C++/CLI indexed property);
    // C# source cannot declare both on one class.
    public static partial class StubIndexerShim
    {
        public static IntersectionResult get_Item(this IntersectionResultArray a, int index) => a[index];
    }
}
