// Stand-in for the host program's API (Autodesk.Revit.*): curves (lines only) and simple solids; not the host.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.Revit.Exceptions;

namespace Autodesk.Revit.DB
{
    public abstract partial class Curve : GeometryObject
    {
        public abstract bool IsBound { get; }
        public abstract XYZ GetEndPoint(int index);
        public abstract double GetEndParameter(int index);
        public abstract double Length { get; }
        public double ApproximateLength => Length;
        public abstract void MakeUnbound();
        public abstract XYZ Evaluate(double parameter, bool normalized);
        public abstract IntersectionResult Project(XYZ point);
        public double Distance(XYZ point) => Project(point).Distance;
        public abstract Curve CreateTransformed(Transform transform);
        public abstract Curve Clone();
        public abstract SetComparisonResult Intersect(Curve curve, out IntersectionResultArray resultArray);
        public SetComparisonResult Intersect(Curve curve) => Intersect(curve, out IntersectionResultArray unused);
    }

    // A line: Origin + Direction * t; bound lines have t in [start, end].
    public partial class Line : Curve
    {
        private const double Tol = 1e-6;
        internal const double ShortCurveTolerance = 0.00256026455729167;
        private XYZ origin;
        private XYZ direction;
        private bool bound;
        private double t0, t1;

        private Line(XYZ origin, XYZ direction, bool bound, double t0, double t1)
        {
            this.origin = origin;
            this.direction = direction;
            this.bound = bound;
            this.t0 = t0;
            this.t1 = t1;
        }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            double len = endpoint1.DistanceTo(endpoint2);
            if (len < ShortCurveTolerance)
            {
                throw new ArgumentsInconsistentException("Curve length is too small for Revit's tolerance (as identified by Application.ShortCurveTolerance).");
            }
            return new Line(endpoint1, (endpoint2 - endpoint1) / len, true, 0, len);
        }

        public static Line CreateUnbound(XYZ origin, XYZ direction)
        {
            if (direction.IsZeroLength())
            {
                throw new Exceptions.ArgumentException("The input direction is zero.");
            }
            return new Line(origin, direction.Normalize(), false, 0, 0);
        }

        public XYZ Origin => bound ? Point(t0) : origin;
        public XYZ Direction => direction;
        public override bool IsBound => bound;
        public override double Length => bound ? t1 - t0 : double.PositiveInfinity;

        private XYZ Point(double t) => origin + direction * t;

        public override XYZ GetEndPoint(int index)
        {
            if (!bound)
            {
                throw new Exceptions.InvalidOperationException("The curve is unbound.");
            }
            if (index != 0 && index != 1)
            {
                throw new Exceptions.ArgumentOutOfRangeException("index must be 0 or 1.");
            }
            return Point(index == 0 ? t0 : t1);
        }

        public override double GetEndParameter(int index)
        {
            if (!bound)
            {
                throw new Exceptions.InvalidOperationException("The curve is unbound.");
            }
            return index == 0 ? t0 : t1;
        }

        public override void MakeUnbound() => bound = false;

        public override XYZ Evaluate(double parameter, bool normalized)
        {
            if (normalized)
            {
                if (!bound)
                {
                    throw new Exceptions.InvalidOperationException("The curve is unbound.");
                }
                return Point(t0 + parameter * (t1 - t0));
            }
            return Point(parameter);
        }

        private double Clamp(double t) => bound ? Math.Max(t0, Math.Min(t1, t)) : t;

        public override IntersectionResult Project(XYZ point)
        {
            double t = Clamp((point - origin).DotProduct(direction));
            XYZ p = Point(t);
            return new IntersectionResult { XYZPoint = p, Parameter = t, Distance = p.DistanceTo(point) };
        }

        public override Curve CreateTransformed(Transform transform)
        {
            XYZ o = transform.OfPoint(origin);
            XYZ d = transform.OfVector(direction);
            double scale = d.GetLength();
            return new Line(o, d / scale, bound, t0 * scale, t1 * scale);
        }

        public override Curve Clone() => new Line(origin, direction, bound, t0, t1);

        private bool Contains(double t) => !bound || (t >= t0 - Tol && t <= t1 + Tol);

        public override SetComparisonResult Intersect(Curve curve, out IntersectionResultArray resultArray)
        {
            resultArray = null;
            Line other = curve as Line;
            if (other == null)
            {
                // Only line-to-line intersection is computed here, and any other curve type
                // throws. Revit's Curve.Intersect also handles arcs, splines and other curve
                // kinds.
                throw new Exceptions.InvalidOperationException("Only lines are supported by this stand-in.");
            }
            XYZ w = other.origin - origin;
            XYZ n = direction.CrossProduct(other.direction);
            if (n.GetLength() < 1e-9)
            {
                // Parallel: collinear or disjoint.
                if ((w - direction * w.DotProduct(direction)).GetLength() > Tol)
                {
                    return SetComparisonResult.Disjoint;
                }
                return CompareCollinear(other);
            }
            if (Math.Abs(w.DotProduct(n.Normalize())) > Tol)
            {
                return SetComparisonResult.Disjoint;   // skew lines
            }
            // Coplanar, not parallel: solve origin + d*t = other.origin + od*s.
            double nn = n.DotProduct(n);
            double t = w.CrossProduct(other.direction).DotProduct(n) / nn;
            double s = w.CrossProduct(direction).DotProduct(n) / nn;
            if (!Contains(t) || !other.Contains(s))
            {
                return SetComparisonResult.Disjoint;
            }
            XYZ p = Point(t);
            resultArray = new IntersectionResultArray();
            resultArray.Append(new IntersectionResult { XYZPoint = p, Parameter = t, Distance = 0 });
            return SetComparisonResult.Overlap;
        }

        private SetComparisonResult CompareCollinear(Line other)
        {
            if (!bound && !other.bound)
            {
                return SetComparisonResult.Equal;
            }
            if (!bound)
            {
                return SetComparisonResult.Superset;
            }
            if (!other.bound)
            {
                return SetComparisonResult.Subset;
            }
            // Parameters of the other line's ends on this line.
            double a = (other.GetEndPoint(0) - origin).DotProduct(direction);
            double b = (other.GetEndPoint(1) - origin).DotProduct(direction);
            double lo = Math.Min(a, b), hi = Math.Max(a, b);
            if (Math.Abs(lo - t0) < Tol && Math.Abs(hi - t1) < Tol)
            {
                return SetComparisonResult.Equal;
            }
            if (lo >= t0 - Tol && hi <= t1 + Tol)
            {
                return SetComparisonResult.Superset;
            }
            if (t0 >= lo - Tol && t1 <= hi + Tol)
            {
                return SetComparisonResult.Subset;
            }
            if (hi < t0 - Tol || lo > t1 + Tol)
            {
                return SetComparisonResult.Disjoint;
            }
            return SetComparisonResult.Overlap;
        }
    }

    public partial class Face : GeometryObject
    {
        internal EdgeArrayArray loops = new EdgeArrayArray();
        public EdgeArrayArray EdgeLoops => loops;
    }

    public partial class PlanarFace : Face
    {
        public XYZ FaceNormal { get; internal set; }
        public XYZ Origin { get; internal set; }
    }

    public partial class Solid : GeometryObject
    {
        internal FaceArray faces = new FaceArray();
        public FaceArray Faces => faces;
    }

    public partial class FaceArray : APIObject, IEnumerable
    {
        internal List<Face> items = new List<Face>();
        public int Size => items.Count;
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public partial class Edge : GeometryObject
    {
        internal Curve curve;
        public Curve AsCurve() => curve.Clone();
    }

    public partial class EdgeArray : APIObject, IEnumerable
    {
        internal List<Edge> items = new List<Edge>();
        public int Size => items.Count;
        public Edge this[int index] => items[index];
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public partial class EdgeArrayArray : APIObject, IEnumerable
    {
        internal List<EdgeArray> items = new List<EdgeArray>();
        public int Size => items.Count;
        public EdgeArray this[int index] => items[index];
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public partial class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        internal List<GeometryObject> items = new List<GeometryObject>();
        public IEnumerator<GeometryObject> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();

        // Box solid around a segment: section w x h (w along bx, h along by), from p0 to p1.
        internal static Solid Box(XYZ p0, XYZ p1, XYZ bx, XYZ by, double w, double h)
        {
            XYZ d = p1 - p0;
            XYZ u = bx * (w / 2), v = by * (h / 2);
            Solid solid = new Solid();
            XYZ[] c0 = { p0 - u - v, p0 + u - v, p0 + u + v, p0 - u + v };
            AddFace(solid, -d.Normalize(), c0);
            AddFace(solid, d.Normalize(), new[] { c0[0] + d, c0[3] + d, c0[2] + d, c0[1] + d });
            for (int i = 0; i < 4; i++)
            {
                XYZ a = c0[i], b = c0[(i + 1) % 4];
                XYZ normal = (b - a).CrossProduct(d).Normalize();
                AddFace(solid, normal, new[] { a, a + d, b + d, b });
            }
            return solid;
        }

        private static void AddFace(Solid solid, XYZ normal, XYZ[] corners)
        {
            PlanarFace face = new PlanarFace { FaceNormal = normal, Origin = corners[0] };
            EdgeArray loop = new EdgeArray();
            for (int i = 0; i < corners.Length; i++)
            {
                loop.items.Add(new Edge { curve = Line.CreateBound(corners[i], corners[(i + 1) % corners.Length]) });
            }
            face.loops.items.Add(loop);
            solid.faces.items.Add(face);
        }
    }

    public partial class Options : APIObject
    {
        /// <summary>
        /// Options here has none of Revit's settings, such as DetailLevel, View or
        /// ComputeReferences, and the constructor stores nothing.
        /// </summary>
        public Options() { }
    }
}
