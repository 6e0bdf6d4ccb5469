// The maker's duct/pipe wrapper (WelviVio.Revit.HYPiping<T>), written from its callers.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;

namespace WelviVio.Revit
{
    // NAME UNKNOWN: type of HYPiping.StartConnector / EndConnector
    public class HYPipeConnector
    {
        public HYPipeConnector(Connector connector)
        {
            Connector = connector;
        }

        public Connector Connector { get; }
        public XYZ Origin => Connector?.Origin;
        // Outward direction of the duct end.
        public XYZ Direction => Connector?.CoordinateSystem.BasisZ;
    }

    // NAME UNKNOWN: return type of HYPiping.GetConnectorPipingSystemType()
    public class HYPipingSystemTypeInfo
    {
        public DuctSystemType ductSystemType;
    }

    public class HYPiping<T> where T : MEPCurve
    {
        // Angle tolerance on unit vectors, position tolerance and shortest piece (feet).
        private const double AngleTol = 0.0001;
        private const double PointTol = 0.001;
        private const double MinPiece = 0.01;
        private const double SizeTol = 1e-6;

        public HYPiping(T piping)
        {
            Piping = piping;
        }

        public HYPiping(T piping, XYZ globalPoint)
        {
            Piping = piping;
            GlobalPoint = globalPoint;
        }

        public T Piping { get; }
        public XYZ GlobalPoint { get; }
        public bool FlagNest { get; set; }

        // With a global point the start is the end nearest to it; otherwise the end at the curve start.
        public HYPipeConnector StartConnector => Wrap(GetEnds(), 0);
        public HYPipeConnector EndConnector => Wrap(GetEnds(), 1);

        public ConnectorProfileType Shape
        {
            get
            {
                List<Connector> ends = GetEnds();
                return ends.Count > 0 ? ends[0].Shape : ConnectorProfileType.Invalid;
            }
        }

        #region sizes

        public bool IsRect() => Shape == ConnectorProfileType.Rectangular;

        public double GetDiameter() => Shape == ConnectorProfileType.Round ? Piping.Diameter : Piping.Width;

        // "Weight" = width: width for rect, diameter for round.
        public double GetWeightOrDiameter() => Shape == ConnectorProfileType.Round ? Piping.Diameter : Piping.Width;

        public double GetHeightOrDiameter() => Shape == ConnectorProfileType.Round ? Piping.Diameter : Piping.Height;

        // 0 = width, 1 = height; diameter for round.
        public double GetDuctWidthOrHeight(int index = 0) => index == 1 ? GetHeightOrDiameter() : GetWeightOrDiameter();

        public double GetMepWidthOrHeight(int index) => GetDuctWidthOrHeight(index);

        // Offset of the centerline above the reference level.
        public double GetOffSet()
        {
            Parameter p = Piping.get_Parameter(BuiltInParameter.RBS_OFFSET_PARAM);
            if (p != null)
            {
                return p.AsDouble();
            }
            Level level = Piping.ReferenceLevel;
            return (StartPoint.Z + EndPoint.Z) / 2 - (level == null ? 0 : level.Elevation);
        }

        public ElementId GetSystemElementId()
        {
            Parameter p = Piping.get_Parameter(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM);
            return p?.AsElementId() ?? ElementId.InvalidElementId;
        }

        public HYPipingSystemTypeInfo GetConnectorPipingSystemType()
        {
            List<Connector> ends = GetEnds();
            HYPipingSystemTypeInfo info = new HYPipingSystemTypeInfo();
            info.ductSystemType = ends.Count > 0 ? ends[0].DuctSystemType : DuctSystemType.UndefinedSystemType;
            return info;
        }

        #endregion

        #region connectors

        // End connector nearest the point; isFarthest gives the other end.
        public Connector GetCloseConnector(XYZ point, bool isFarthest = false)
        {
            if (point == null)
            {
                return null;
            }
            Connector best = null;
            double bestDist = 0;
            foreach (Connector c in GetEnds())
            {
                double d = c.Origin.DistanceTo(point);
                if (best == null || (isFarthest ? d > bestDist : d < bestDist))
                {
                    best = c;
                    bestDist = d;
                }
            }
            return best;
        }

        public Connector GetAppropriateConnector(XYZ point) => GetCloseConnector(point);

        public Connector GetNearConnectorToPoint(XYZ point) => GetCloseConnector(point);

        // The end farthest from the point (the "other" end).
        public Connector GetDistanceConnector(XYZ point) => GetCloseConnector(point, true);

        // The two facing ends [this, other]: the pair of end connectors closest to each other.
        public IList<Connector> GetAppropriateConnector(T other)
        {
            List<Connector> pair = new List<Connector>();
            if (other == null)
            {
                return pair;
            }
            double best = double.MaxValue;
            foreach (Connector a in GetEnds())
            {
                foreach (Connector b in new HYPiping<T>(other).GetEnds())
                {
                    double d = a.Origin.DistanceTo(b.Origin);
                    if (d < best)
                    {
                        best = d;
                        pair = new List<Connector> { a, b };
                    }
                }
            }
            return pair;
        }

        // Position of connector c2 against connector c1:
        // 1 = facing and on one axis, the side offset within the smaller opening's half size (join directly;
        // the duct end follows the fitting), 0 = facing with a larger side offset (a stub and a transition; the
        // duct end follows them, also when it lies behind c1, as a branch drawn to the main's centre line does),
        // 2 = same direction (mirror the fitting and retry), -1 = missing, occupied or at an angle.
        public int CheckConnLocation(Connector c1, Connector c2)
        {
            if (c1 == null || c2 == null || c1.IsConnected || c2.IsConnected)
            {
                return -1;
            }
            XYZ z1 = c1.CoordinateSystem.BasisZ.Normalize();
            XYZ z2 = c2.CoordinateSystem.BasisZ.Normalize();
            if (z1.IsAlmostEqualTo(z2, AngleTol))
            {
                return 2;
            }
            if (!z1.IsAlmostEqualTo(-z2, AngleTol))
            {
                return -1;
            }
            XYZ v = c2.Origin - c1.Origin;
            double along = v.DotProduct(z1);
            double side = (v - z1 * along).GetLength();
            if (side <= Math.Min(HalfSize(c1), HalfSize(c2)) + PointTol)
            {
                return 1;
            }
            return 0;
        }

        private static double HalfSize(Connector c) =>
            c.Shape == ConnectorProfileType.Round ? c.Radius : Math.Min(c.Width, c.Height) / 2;

        // Size relation of main p1 and branch p2: -1 = branch larger than main, 0 = same shape and size,
        // 1 = same shape and smaller branch, 2 = different shapes.
        public int CheckDuctsRelation(T p1, T p2)
        {
            if (p1 == null || p2 == null)
            {
                return -1;
            }
            HYPiping<T> main = new HYPiping<T>(p1);
            HYPiping<T> branch = new HYPiping<T>(p2);
            double mw = main.GetWeightOrDiameter(), mh = main.GetHeightOrDiameter();
            double bw = branch.GetWeightOrDiameter(), bh = branch.GetHeightOrDiameter();
            if (Math.Max(bw, bh) > Math.Max(mw, mh) + SizeTol)
            {
                return -1;
            }
            if (main.Shape != branch.Shape)
            {
                return 2;
            }
            return Math.Abs(mw - bw) <= SizeTol && Math.Abs(mh - bh) <= SizeTol ? 0 : 1;
        }

        // True if the element's facing connector has its rect section turned 90 degrees against this duct's,
        // so one of the two must be turned (Rotate90) before they join.
        public bool BeRotateDuct(Element element)
        {
            List<Connector> others = new List<Connector>();
            if (element is MEPCurve curve)
            {
                others.AddRange(EndsOf(curve));
            }
            else if (element is FamilyInstance fi && fi.MEPModel?.ConnectorManager != null)
            {
                others.AddRange(fi.MEPModel.ConnectorManager.Connectors.Cast<Connector>());
            }
            Connector mine = null, theirs = null;
            double best = double.MaxValue;
            foreach (Connector a in GetEnds())
            {
                foreach (Connector b in others)
                {
                    double d = a.Origin.DistanceTo(b.Origin);
                    if (d < best)
                    {
                        best = d;
                        mine = a;
                        theirs = b;
                    }
                }
            }
            if (mine == null || mine.Shape != ConnectorProfileType.Rectangular || theirs.Shape != ConnectorProfileType.Rectangular)
            {
                return false;
            }
            // Compare the sizes across one reference direction: the other connector's X axis when the two
            // are coaxial, otherwise the normal of the plane of the turn.
            XYZ z1 = mine.CoordinateSystem.BasisZ, z2 = theirs.CoordinateSystem.BasisZ;
            XYZ n = z1.CrossProduct(z2);
            XYZ reference = n.GetLength() < AngleTol ? theirs.CoordinateSystem.BasisX : n.Normalize();
            return Math.Abs(SizeAcross(mine, reference) - SizeAcross(theirs, reference)) > SizeTol;
        }

        #endregion

        #region geometry

        public Curve GetLocationCurve() => (Piping.Location as LocationCurve)?.Curve;

        // Projection on the duct segment (clamped to its ends), or on the endless centerline.
        public XYZ GetProject(XYZ point, bool unbound = false)
        {
            if (point == null)
            {
                return null;
            }
            XYZ s = StartPoint, e = EndPoint;
            double len = s.DistanceTo(e);
            double t = (point - s).DotProduct(e - s) / (len * len);
            if (!unbound)
            {
                t = Math.Max(0, Math.Min(1, t));
            }
            return s + (e - s) * t;
        }

        public XYZ GetLineProject(XYZ point) => GetProject(point, true);

        public bool IsPointOnPipingCurve(XYZ point, double tolerance = 0.0001)
        {
            return point != null && GetProject(point).DistanceTo(point) <= tolerance;
        }

        // Angle (rad, 0..PI) of the duct line in plan, counted from global X.
        public double GetXAxisAngle()
        {
            XYZ d = Direction;
            if (Math.Abs(d.X) < AngleTol && Math.Abs(d.Y) < AngleTol)
            {
                return 0;
            }
            double a = Math.Atan2(d.Y, d.X);
            if (a < 0)
            {
                a += Math.PI;
            }
            return a >= Math.PI - AngleTol ? a - Math.PI : a;
        }

        public bool IsXAxis() => Math.Abs(Direction.DotProduct(XYZ.BasisX)) > 1 - AngleTol;

        public bool IsYAxis() => Math.Abs(Direction.DotProduct(XYZ.BasisY)) > 1 - AngleTol;

        public bool IsZAxis() => Math.Abs(Direction.DotProduct(XYZ.BasisZ)) > 1 - AngleTol;

        public bool IsParallel(T other) => other != null && Direction.CrossProduct(DirectionOf(other)).GetLength() < AngleTol;

        public bool IsXYParallel(T other)
        {
            if (other == null)
            {
                return false;
            }
            XYZ a = Flat(Direction), b = Flat(DirectionOf(other));
            bool aVertical = a.GetLength() < AngleTol, bVertical = b.GetLength() < AngleTol;
            if (aVertical || bVertical)
            {
                return aVertical && bVertical;
            }
            return a.Normalize().CrossProduct(b.Normalize()).GetLength() < AngleTol;
        }

        // Parallel and on the same endless centerline.
        public bool IsPipingOnLine(T other)
        {
            if (!IsParallel(other))
            {
                return false;
            }
            Curve line = LineOf(other);
            return GetLineProject(line.GetEndPoint(0)).DistanceTo(line.GetEndPoint(0)) <= PointTol
                && GetLineProject(line.GetEndPoint(1)).DistanceTo(line.GetEndPoint(1)) <= PointTol;
        }

        // Distance between the two centerlines (endless).
        public double GetDistance(T other)
        {
            XYZ a = GetDefPlaneInterPoint(other);
            if (a == null)
            {
                XYZ p = LineOf(other).GetEndPoint(0);
                return GetLineProject(p).DistanceTo(p);
            }
            XYZ b = new HYPiping<MEPCurve>(other).GetDefPlaneInterPoint(Piping);
            return a.DistanceTo(b);
        }

        // Meeting point of the two endless centerlines; Z = true meets them in plan and returns the point
        // on this duct's centerline. Null when they are parallel or (in 3D) do not meet.
        public XYZ IntersectionPoint(T other, bool Z = false)
        {
            if (other == null)
            {
                return null;
            }
            XYZ s1 = StartPoint, d1 = EndPoint - s1;
            Curve c2 = LineOf(other);
            XYZ s2 = c2.GetEndPoint(0), d2 = c2.GetEndPoint(1) - s2;
            if (Z)
            {
                double? tp = ClosestParameter(Flat(s1), Flat(d1), Flat(s2), Flat(d2));
                return tp == null ? null : s1 + d1 * tp.Value;
            }
            double? t1 = ClosestParameter(s1, d1, s2, d2);
            double? t2 = ClosestParameter(s2, d2, s1, d1);
            if (t1 == null || t2 == null)
            {
                return null;
            }
            XYZ p1 = s1 + d1 * t1.Value, p2 = s2 + d2 * t2.Value;
            return p1.DistanceTo(p2) <= PointTol ? p1 : null;
        }

        public bool IsIntersection(T other) => IntersectionPoint(other) != null;

        // Point on this endless centerline nearest to the other centerline (ducts in different planes).
        public XYZ GetDefPlaneInterPoint(MEPCurve other)
        {
            if (other == null)
            {
                return null;
            }
            XYZ s1 = StartPoint, d1 = EndPoint - s1;
            Curve c2 = LineOf(other);
            double? t = ClosestParameter(s1, d1, c2.GetEndPoint(0), c2.GetEndPoint(1) - c2.GetEndPoint(0));
            return t == null ? null : s1 + d1 * t.Value;
        }

        public XYZ GetDefferentPlaneInstersection(T other) => GetDefPlaneInterPoint(other);

        #endregion

        #region model changes

        // Splits the duct at the point's projection on it. The original keeps the part holding the global point
        // (the start part without one), a copy takes the other part; returns [original, copy], or null if the
        // projection is not inside the duct. The neighbour at the far end is reconnected to the copy.
        public List<T> Separate(XYZ point)
        {
            if (point == null)
            {
                return null;
            }
            XYZ s = StartPoint, e = EndPoint;
            XYZ m = GetLineProject(point);
            double len = s.DistanceTo(e);
            double t = (m - s).DotProduct(e - s) / len;
            if (t < MinPiece || t > len - MinPiece)
            {
                return null;
            }
            bool keepStart = GlobalPoint == null || (GlobalPoint - s).DotProduct(e - s) / len <= t;
            XYZ farEnd = keepStart ? e : s;
            Document doc = Piping.Document;
            Connector far = GetCloseConnector(farEnd);
            List<Connector> neighbours = NeighboursOf(far);
            foreach (Connector c in neighbours)
            {
                far.DisconnectFrom(c);
            }
            ElementId copyId = ElementTransformUtils.CopyElement(doc, Piping.Id, XYZ.Zero).First();
            T copy = (T)doc.GetElement(copyId);
            SetLine(Piping, keepStart ? s : m, keepStart ? m : e);
            SetLine(copy, keepStart ? m : s, keepStart ? e : m);
            doc.Regenerate();
            Connector moved = new HYPiping<T>(copy).GetCloseConnector(farEnd);
            foreach (Connector c in neighbours)
            {
                moved.ConnectTo(c);
            }
            return new List<T> { Piping, copy };
        }

        // Merges a collinear duct into this one: this duct spans both, the other is deleted and its
        // outer neighbour is reconnected to this duct.
        public void Combine(T other)
        {
            if (other == null || other.Id == Piping.Id)
            {
                return;
            }
            XYZ s = StartPoint, d = Direction;
            Curve oc = LineOf(other);
            List<XYZ> points = new List<XYZ> { s, EndPoint, oc.GetEndPoint(0), oc.GetEndPoint(1) };
            List<XYZ> sorted = points.OrderBy(p => (p - s).DotProduct(d)).ToList();
            XYZ first = sorted[0], last = sorted[3];
            Connector outer = null;
            List<Connector> neighbours = new List<Connector>();
            foreach (Connector c in EndsOf(other))
            {
                if (c.Origin.IsAlmostEqualTo(first, PointTol) || c.Origin.IsAlmostEqualTo(last, PointTol))
                {
                    outer = c;
                    neighbours = NeighboursOf(c).Where(n => n.Owner.Id != Piping.Id).ToList();
                }
            }
            XYZ outerPoint = outer?.Origin;
            foreach (Connector c in neighbours)
            {
                outer.DisconnectFrom(c);
            }
            Document doc = Piping.Document;
            doc.Delete(other.Id);
            SetLine(Piping, first, last);
            doc.Regenerate();
            if (outerPoint != null)
            {
                Connector end = GetCloseConnector(outerPoint);
                foreach (Connector c in neighbours)
                {
                    end.ConnectTo(c);
                }
            }
        }

        // Moves the duct end nearest the connector onto its origin and joins the two if both are free.
        public void Extend(Connector conn)
        {
            if (conn == null)
            {
                return;
            }
            XYZ s = StartPoint, e = EndPoint, target = conn.Origin;
            if (s.DistanceTo(target) < e.DistanceTo(target))
            {
                SetLine(Piping, target, e);
            }
            else
            {
                SetLine(Piping, s, target);
            }
            Piping.Document.Regenerate();
            Connector mine = GetCloseConnector(target);
            if (mine != null && !mine.IsConnected && !conn.IsConnected)
            {
                mine.ConnectTo(conn);
            }
        }

        // Redraws the duct between the two points; returns the duct to go on with.
        public T Extend(XYZ start, XYZ end)
        {
            SetLine(Piping, start, end);
            Piping.Document.Regenerate();
            return Piping;
        }

        // Turns the duct about its own centerline (start to end) by the angle (rad).
        public void Rotate(double angle)
        {
            ElementTransformUtils.RotateElement(Piping.Document, Piping.Id, Line.CreateBound(StartPoint, EndPoint), angle);
        }

        // A quarter turn of a rect section: width and height swap.
        public void Rotate90()
        {
            if (!IsRect())
            {
                return;
            }
            Parameter w = Piping.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
            Parameter h = Piping.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
            if (w == null || h == null || w.IsReadOnly || h.IsReadOnly)
            {
                Rotate(Math.PI / 2);
                return;
            }
            double width = w.AsDouble();
            w.Set(h.AsDouble());
            h.Set(width);
        }

        #endregion

        #region routing preferences

        // Makes the symbol the first rule of the group in the duct type's routing preferences.
        public bool ChangeFirstElbow(FamilySymbol fs) => ChangeFirst(RoutingPreferenceRuleGroupType.Elbows, fs);
        public bool ChangeFirstTee(FamilySymbol fs) => ChangeFirst(RoutingPreferenceRuleGroupType.Junctions, fs);
        public bool ChangeFirstTakeOff(FamilySymbol fs) => ChangeFirst(RoutingPreferenceRuleGroupType.Junctions, fs);
        public bool ChangeFirstCross(FamilySymbol fs) => ChangeFirst(RoutingPreferenceRuleGroupType.Crosses, fs);
        public bool ChangeFirstTransition(FamilySymbol fs) => ChangeFirst(RoutingPreferenceRuleGroupType.Transitions, fs);
        // TYDF: round to rect transition.
        public bool ChangeFirstTYDF(FamilySymbol fs) => ChangeFirst(RoutingPreferenceRuleGroupType.TransitionsRectangularToRound, fs);

        // True if the first rule of the group uses a family of this name.
        public bool CheckFirstElbow(string name) => CheckFirst(RoutingPreferenceRuleGroupType.Elbows, name);
        public bool CheckFirstTee(string name) => CheckFirst(RoutingPreferenceRuleGroupType.Junctions, name);
        public bool CheckFirstTakeOff(string name) => CheckFirst(RoutingPreferenceRuleGroupType.Junctions, name);
        public bool CheckFirstCross(string name) => CheckFirst(RoutingPreferenceRuleGroupType.Crosses, name);
        public bool CheckFirstTransition(string name) => CheckFirst(RoutingPreferenceRuleGroupType.Transitions, name);

        // True if the group has no rule.
        public bool CheckFirstElbowIsNull() => RuleCount(RoutingPreferenceRuleGroupType.Elbows) == 0;
        public bool CheckFirstTeeIsNull() => RuleCount(RoutingPreferenceRuleGroupType.Junctions) == 0;
        public bool CheckFirstCrossIsNull() => RuleCount(RoutingPreferenceRuleGroupType.Crosses) == 0;
        public bool CheckFirstTransitionIsNull() => RuleCount(RoutingPreferenceRuleGroupType.Transitions) == 0;

        private RoutingPreferenceManager GetRoutingPreferenceManager()
        {
            MEPCurveType type = Piping.Document.GetElement(Piping.GetTypeId()) as MEPCurveType;
            return type?.RoutingPreferenceManager;
        }

        private bool ChangeFirst(RoutingPreferenceRuleGroupType group, FamilySymbol fs)
        {
            RoutingPreferenceManager rpm = fs == null ? null : GetRoutingPreferenceManager();
            if (rpm == null)
            {
                return false;
            }
            for (int i = rpm.GetNumberOfRules(group) - 1; i >= 0; i--)
            {
                if (rpm.GetRule(group, i).MEPPartId == fs.Id)
                {
                    rpm.RemoveRule(group, i);
                }
            }
            rpm.AddRule(group, new RoutingPreferenceRule(fs.Id, string.Empty), 0);
            return rpm.GetNumberOfRules(group) > 0 && rpm.GetRule(group, 0).MEPPartId == fs.Id;
        }

        private bool CheckFirst(RoutingPreferenceRuleGroupType group, string name)
        {
            if (RuleCount(group) == 0)
            {
                return false;
            }
            ElementId id = GetRoutingPreferenceManager().GetRule(group, 0).MEPPartId;
            FamilySymbol fs = Piping.Document.GetElement(id) as FamilySymbol;
            return fs != null && fs.FamilyName == name;
        }

        private int RuleCount(RoutingPreferenceRuleGroupType group)
        {
            RoutingPreferenceManager rpm = GetRoutingPreferenceManager();
            return rpm == null ? 0 : rpm.GetNumberOfRules(group);
        }

        #endregion

        #region helpers

        private XYZ StartPoint => LineOf(Piping).GetEndPoint(0);
        private XYZ EndPoint => LineOf(Piping).GetEndPoint(1);
        private XYZ Direction => (EndPoint - StartPoint).Normalize();

        private static Curve LineOf(MEPCurve curve) => ((LocationCurve)curve.Location).Curve;

        private static XYZ DirectionOf(MEPCurve curve)
        {
            Curve c = LineOf(curve);
            return (c.GetEndPoint(1) - c.GetEndPoint(0)).Normalize();
        }

        private static XYZ Flat(XYZ v) => new XYZ(v.X, v.Y, 0);

        private static void SetLine(MEPCurve curve, XYZ start, XYZ end)
        {
            ((LocationCurve)curve.Location).Curve = Line.CreateBound(start, end);
        }

        // Parameter t of the point s1 + t * d1 nearest to the line s2 + u * d2; null if parallel.
        private static double? ClosestParameter(XYZ s1, XYZ d1, XYZ s2, XYZ d2)
        {
            double t, u;
            if (d1.CrossProduct(d2).GetLength() <= AngleTol * d1.GetLength() * d2.GetLength()
                || !HYLine.ClosestParameters(s1, d1.Normalize(), s2, d2.Normalize(), out t, out u))
            {
                return null;
            }
            return t / d1.GetLength();
        }

        // End connectors ordered from the curve start.
        private static List<Connector> EndsOf(MEPCurve curve)
        {
            XYZ s = LineOf(curve).GetEndPoint(0);
            return curve.ConnectorManager.Connectors.Cast<Connector>()
                .Where(c => c.ConnectorType == ConnectorType.End)
                .OrderBy(c => c.Origin.DistanceTo(s)).ToList();
        }

        private List<Connector> GetEnds()
        {
            List<Connector> ends = EndsOf(Piping);
            if (GlobalPoint != null && ends.Count == 2 && ends[1].Origin.DistanceTo(GlobalPoint) < ends[0].Origin.DistanceTo(GlobalPoint))
            {
                ends.Reverse();
            }
            return ends;
        }

        private static HYPipeConnector Wrap(List<Connector> ends, int index)
        {
            return index < ends.Count ? new HYPipeConnector(ends[index]) : null;
        }

        // Physical connectors of other elements joined to the connector.
        private static List<Connector> NeighboursOf(Connector connector)
        {
            if (connector == null || !connector.IsConnected)
            {
                return new List<Connector>();
            }
            return connector.AllRefs.Cast<Connector>()
                .Where(r => r.Owner.Id != connector.Owner.Id
                    && (r.ConnectorType == ConnectorType.End || r.ConnectorType == ConnectorType.Curve))
                .ToList();
        }

        // Size of a rect connector across the direction (width along its X axis, height along its Y axis).
        private static double SizeAcross(Connector c, XYZ direction)
        {
            Transform cs = c.CoordinateSystem;
            return Math.Abs(cs.BasisX.DotProduct(direction)) >= Math.Abs(cs.BasisY.DotProduct(direction)) ? c.Width : c.Height;
        }

        #endregion
    }
}
