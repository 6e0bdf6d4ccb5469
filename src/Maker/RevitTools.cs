// The maker's geometry and model helpers (WelviVio.Revit), written from their callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;

namespace WelviVio.Revit
{

    /// <summary>
    /// A line through two points. It keeps its segment after MakeUnBound: IsPointOnLine and
    /// IsPointOnLineExtension always test the segment, the other members the current (bound or
    /// unbound) line.
    /// </summary>
    public class HYLine
    {
        private const double Eps = 0.0001;
        private readonly XYZ start;
        private readonly XYZ end;
        private bool bound = true;

        public HYLine(XYZ start, XYZ end)
        {
            this.start = start;
            this.end = end;
        }

        public HYLine(Line line)
        {
            if (line.IsBound)
            {
                start = line.GetEndPoint(0);
                end = line.GetEndPoint(1);
            }
            else
            {
                start = line.Origin;
                end = line.Origin + line.Direction;
                bound = false;
            }
        }

        private XYZ Direction => (end - start).Normalize();

        private double Length => start.DistanceTo(end);

        public Line Line => bound ? Line.CreateBound(start, end) : Line.CreateUnbound(start, Direction);

        public XYZ EndPoint => end;

        public double GetDistance(XYZ point) => point.DistanceTo(GetProject(point));

        // Foot of the perpendicular; on a bound line it is clamped to the segment.
        public XYZ GetProject(XYZ point)
        {
            if (point == null)
            {
                return null;
            }
            double t = (point - start).DotProduct(Direction);
            if (bound)
            {
                t = Math.Max(0, Math.Min(Length, t));
            }
            return start + Direction * t;
        }

        public XYZ IntersectionPoint(Line line) => IntersectionPoint(line, Eps);

        // Null when parallel, farther apart than the tolerance, or outside a bound line.
        public XYZ IntersectionPoint(Line line, double tolerance)
        {
            XYZ otherStart = line.IsBound ? line.GetEndPoint(0) : line.Origin;
            XYZ otherDir = line.Direction.Normalize();
            double t, s;
            if (!ClosestParameters(start, Direction, otherStart, otherDir, out t, out s))
            {
                return null;
            }
            XYZ p = start + Direction * t;
            if (p.DistanceTo(otherStart + otherDir * s) > tolerance)
            {
                return null;
            }
            if (bound && (t < -tolerance || t > Length + tolerance))
            {
                return null;
            }
            if (line.IsBound && (s < -tolerance || s > line.Length + tolerance))
            {
                return null;
            }
            return p;
        }

        public bool IsLineOnLine(Line line)
        {
            XYZ origin = line.IsBound ? line.GetEndPoint(0) : line.Origin;
            return IsParallel(line, Eps) && DistanceToAxis(origin) < Eps;
        }

        public bool IsParallel(Line line, double tolerance) => Direction.CrossProduct(line.Direction.Normalize()).GetLength() < tolerance;

        public bool IsPointOnCurveLine(XYZ point) => GetDistance(point) < Eps;

        public bool IsPointOnLine(XYZ point) => DistanceToSegment(point) < Eps;

        public bool IsPointOnLineExtension(XYZ point) => DistanceToAxis(point) < Eps && DistanceToSegment(point) >= Eps;

        // Perpendicular to the other line.
        public bool IsVertical(Line line) => Math.Abs(Direction.DotProduct(line.Direction.Normalize())) < Eps;

        public void MakeUnBound()
        {
            bound = false;
        }

        private double DistanceToAxis(XYZ point) => point.DistanceTo(start + Direction * (point - start).DotProduct(Direction));

        private double DistanceToSegment(XYZ point)
        {
            double t = Math.Max(0, Math.Min(Length, (point - start).DotProduct(Direction)));
            return point.DistanceTo(start + Direction * t);
        }

        // Parameters of the closest points of two unbounded lines with unit directions; false when parallel.
        internal static bool ClosestParameters(XYZ p0, XYZ u, XYZ q0, XYZ v, out double t, out double s)
        {
            t = s = 0;
            double b = u.DotProduct(v);
            double denom = 1 - b * b;
            if (u.CrossProduct(v).GetLength() < 1e-9 || denom < 1e-12)
            {
                return false;
            }
            XYZ w0 = p0 - q0;
            double d = u.DotProduct(w0);
            double e = v.DotProduct(w0);
            t = (b * e - d) / denom;
            s = (e - b * d) / denom;
            return true;
        }
    }

    public class ConnVerticalTerminal
    {
        public Duct ConnDuct { get; set; }
        public Connector Connector { get; set; }
        public XYZ PointOnDuct { get; set; }
        public XYZ PointOnFace { get; set; }
        public int PositionType { get; set; }
    }

    public static class HYRevitTools
    {
        // Moves the duct end nearer the point onto the point.
        public static void ChangeDuctLine(ref Duct duct, XYZ point)
        {
            LocationCurve lc = duct.Location as LocationCurve;
            XYZ p0 = lc.Curve.GetEndPoint(0);
            XYZ p1 = lc.Curve.GetEndPoint(1);
            lc.Curve = p0.DistanceTo(point) <= p1.DistanceTo(point) ? Line.CreateBound(point, p1) : Line.CreateBound(p0, point);
        }

        public static Connector GetConnectConnector(Connector connector) => connector.GetConnectedConnector();

        public static List<Connector> GetConnectorAll(Element element) => element.GetConnectors().ToList();

        public static List<Connector> GetConnectorEnd(Element element) => element.GetConnectors().Where(c => c.ConnectorType == ConnectorType.End).ToList();

        public static string GetConnectorSharpName(Connector connector)
        {
            switch (connector.Shape)
            {
                case ConnectorProfileType.Round:
                    return "圆形";
                case ConnectorProfileType.Rectangular:
                    return "矩形";
                case ConnectorProfileType.Oval:
                    return "椭圆形";
                default:
                    return string.Empty;
            }
        }

        public static Element GetContainNameElement(ICollection<Element> elements, string name)
        {
            if (elements == null || string.IsNullOrEmpty(name))
            {
                return null;
            }
            return elements.FirstOrDefault(e => e.Name != null && e.Name.Contains(name));
        }

        // Intersection of the two unbounded lines; for skew lines the foot of the common
        // perpendicular on the second line. Null when parallel.
        public static XYZ GetDLineP(XYZ start1, XYZ end1, XYZ start2, XYZ end2)
        {
            XYZ u = end1 - start1;
            XYZ v = end2 - start2;
            if (u.GetLength() < 1e-9 || v.GetLength() < 1e-9)
            {
                return null;
            }
            double t, s;
            if (!HYLine.ClosestParameters(start1, u.Normalize(), start2, v.Normalize(), out t, out s))
            {
                return null;
            }
            return start2 + v.Normalize() * s;
        }

        public static double GetDuctHeightorDiameter(Duct duct) => IsRound(duct) ? duct.Diameter : duct.Height;

        public static double GetDuctWidthorDiameter(Duct duct) => IsRound(duct) ? duct.Diameter : duct.Width;

        public static List<Connector> GetElementAllConnector(Element element) => element.GetConnectors().ToList();

        public static Connector GetElementConnector(Domain domain, Element element) => element.GetConnectors().FirstOrDefault(c => c.Domain == domain);

        public static List<Connector> GetElementConnector(Element element, Domain domain) => element.GetConnectors().Where(c => c.Domain == domain).ToList();

        // End point [index] of the element's location curve.
        public static XYZ GetElementCurve(Element element, int index) => ((LocationCurve)element.Location).Curve.GetEndPoint(index);

        public static Connector GetElementUnConnector(Element element) => element.GetConnectors().FirstOrDefault(c => !c.IsConnected);

        // A loaded symbol by symbol name, else by family name; a trailing ".rfa" is ignored.
        public static FamilySymbol GetFamilySymbol(string name, Document doc)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (name.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(0, name.Length - 4);
            }
            List<FamilySymbol> symbols = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().ToList();
            // Also "family: type", the host's display name of a type.
            return symbols.FirstOrDefault(s => s.Name == name) ?? symbols.FirstOrDefault(s => s.Family.Name == name)
                ?? symbols.FirstOrDefault(s => s.Family.Name + ": " + s.Name == name);
        }

        // Finds the symbol in the document, else loads it from the duct fitting folder of the library.
        public static FamilySymbol GetFamilySymbolByName(string familyName, string symbolName, Document doc, ref string message)
        {
            FamilySymbol symbol = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .FirstOrDefault(s => s.Family.Name == familyName && s.Name == symbolName);
            if (symbol == null)
            {
                string path = Path.Combine(WelviVio.LIB.Product.FamilyLocation, RevitVersion.Version, "风管管件", familyName + ".rfa");
                if (!File.Exists(path) || !doc.LoadFamilySymbol(path, symbolName, out symbol))
                {
                    symbol = null;
                }
            }
            if (symbol == null)
            {
                message = "未找到族类型：" + familyName + " " + symbolName;
            }
            return symbol;
        }

        // The highest level at or below the point; the lowest level when all are above; else the given level.
        public static Level GetLevelClose(Level level, XYZ point, Document doc)
        {
            List<Level> levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
            if (levels.Count == 0)
            {
                return level;
            }
            return levels.LastOrDefault(l => l.Elevation <= point.Z + 1e-6) ?? levels[0];
        }

        public static XYZ GetLoctaionPoint(Element element)
        {
            if (element.Location is LocationPoint lp)
            {
                return lp.Point;
            }
            if (element.Location is LocationCurve lc)
            {
                return (lc.Curve.GetEndPoint(0) + lc.Curve.GetEndPoint(1)) / 2;
            }
            return null;
        }

        // Angle in [0, 2pi) turning v1 onto v2 counter-clockwise about normal; exactly 0 or pi
        // when the normal is zero (parallel vectors).
        public static double GetTwoVectorAngle(XYZ v1, XYZ v2, XYZ normal)
        {
            if (normal == null || normal.GetLength() < 1e-9)
            {
                return v1.DotProduct(v2) >= 0 ? 0 : Math.PI;
            }
            XYZ n = normal.Normalize();
            XYZ a = v1 - n * v1.DotProduct(n);
            XYZ b = v2 - n * v2.DotProduct(n);
            double angle = Math.Atan2(n.DotProduct(a.CrossProduct(b)), a.DotProduct(b));
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }

        public static XYZ GetXYZByDistance(XYZ start, XYZ end, double distance) => start + (end - start).Normalize() * distance;

        // True when the two connector sections are aligned (Y axes parallel or opposite).
        public static bool IsConnectSameDirection(Connector c1, Connector c2)
        {
            double dot = c1.CoordinateSystem.BasisY.Normalize().DotProduct(c2.CoordinateSystem.BasisY.Normalize());
            return 1 - Math.Abs(dot) < 1e-6;
        }

        public static bool IsRiserDuct(Duct duct)
        {
            XYZ dir = (GetElementCurve(duct, 1) - GetElementCurve(duct, 0)).Normalize();
            return dir.IsAlmostEqualTo(XYZ.BasisZ, 0.0001) || dir.IsAlmostEqualTo(-XYZ.BasisZ, 0.0001);
        }

        // A duct from start to end with the type, system, level and size of the template.
        public static Duct NewDuct(Duct template, XYZ start, XYZ end)
        {
            Document doc = template.Document;
            ElementId systemId = template.get_Parameter(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM)?.AsElementId();
            ElementId levelId = template.ReferenceLevel != null ? template.ReferenceLevel.Id : template.LevelId;
            Duct duct = Duct.Create(doc, systemId, template.GetTypeId(), levelId, start, end);
            BuiltInParameter[] sizes = { BuiltInParameter.RBS_CURVE_WIDTH_PARAM, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM };
            foreach (BuiltInParameter bip in sizes)
            {
                Parameter source = template.get_Parameter(bip);
                Parameter target = duct.get_Parameter(bip);
                if (source != null && target != null && !target.IsReadOnly)
                {
                    target.Set(source.AsDouble());
                }
            }
            return duct;
        }

        public static XYZ SetZToSpecValue(XYZ point, double z) => new XYZ(point.X, point.Y, z);

        public static XYZ SetZToZero(XYZ point) => new XYZ(point.X, point.Y, 0);

        public static double getDuctWidth(Duct duct) => GetDuctWidthorDiameter(duct);

        private static bool IsRound(Duct duct)
        {
            Connector c = GetConnectorEnd(duct).FirstOrDefault();
            return c != null && c.Shape == ConnectorProfileType.Round;
        }
    }

    public class HYRotateFamilyInstance
    {
        // Mirrors about the plane through origin spanned by basisZ and basisY; the host makes a
        // mirrored copy and leaves the original.
        public void MirrorFamilyInstance(FamilyInstance fi, XYZ basisZ, XYZ basisY, XYZ origin)
        {
            Plane plane = Plane.CreateByNormalAndOrigin(basisZ.CrossProduct(basisY).Normalize(), origin);
            ElementTransformUtils.MirrorElement(fi.Document, fi.Id, plane);
        }

        public void MoveElem(XYZ vector, FamilyInstance fi) => Move(fi, vector);

        // Moves the instance so that its location point lands on the given point.
        public void MoveElem(FamilyInstance fi, XYZ vector)
        {
            Move(fi, vector - ((LocationPoint)fi.Location).Point);
        }

        public void MoveElement(XYZ vector, Element element) => Move(element, vector);

        public void MoveFamilyInstance(FamilyInstance fi, XYZ vector) => Move(fi, vector);

        // Up one foot and back: no net move, but the host updates the duct and what it joins.
        public void MovePiping(MEPCurve piping)
        {
            Move(piping, XYZ.BasisZ);
            Move(piping, -XYZ.BasisZ);
        }

        // Out along the vector and back, for the same reason.
        public void MovePiping(FamilyInstance fi, XYZ vector)
        {
            Move(fi, vector);
            Move(fi, -vector);
        }

        public void RotateElem(FamilyInstance fi, XYZ point, XYZ axisDir, double angleDeg)
        {
            Line axis = Line.CreateBound(point, point + axisDir.Normalize());
            ElementTransformUtils.RotateElement(fi.Document, fi.Id, axis, angleDeg * Math.PI / 180);
        }

        // About the vertical axis through the instance's location point.
        public void RotateElem(Document doc, FamilyInstance fi, double angleDeg)
        {
            XYZ point = ((LocationPoint)fi.Location).Point;
            ElementTransformUtils.RotateElement(doc, fi.Id, Line.CreateBound(point, point + XYZ.BasisZ), angleDeg * Math.PI / 180);
        }

        private static void Move(Element element, XYZ vector)
        {
            if (element != null && vector != null && vector.GetLength() > 1e-12)
            {
                ElementTransformUtils.MoveElement(element.Document, element.Id, vector);
            }
        }
    }

    public class ConnectHelper
    {
        // Distance below which terminals count as one row across the duct, and as lying on it (ft, ~100 mm).
        private const double RowTolerance = 0.33;

        // Lengthwise position of a vertical terminal: see LengthwiseCode.
        public static int CheckPositionBetweenElement(Connector terminalConn, Connector ductConn) => LengthwiseCode(terminalConn, ductConn);

        // Lengthwise position of a horizontal terminal: see LengthwiseCode.
        public static int CheckTerminalLocation(Connector terminalConn, Connector ductConn) => LengthwiseCode(terminalConn, ductConn);

        // A quarter turn about the connector's own axis (swaps the long and the short side).
        public static void RotateTerminal(Connector terminalConn)
        {
            XYZ origin = terminalConn.Origin;
            Line axis = Line.CreateBound(origin, origin + terminalConn.CoordinateSystem.BasisZ);
            ElementTransformUtils.RotateElement(terminalConn.Owner.Document, terminalConn.Owner.Id, axis, Math.PI / 2);
        }

        // Moves the elements along the line start-end so that they share the station of the first.
        public void AlignElement(XYZ start, XYZ end, List<Element> elements)
        {
            XYZ along = PlanDirection(start, end);
            if (elements == null || elements.Count == 0 || along == null)
            {
                return;
            }
            double station = (PointOf(elements[0]) - start).DotProduct(along);
            foreach (Element element in elements)
            {
                double offset = station - (PointOf(element) - start).DotProduct(along);
                new HYRotateFamilyInstance().MoveElement(along * offset, element);
            }
        }

        // Moves the element sideways (in plan) onto the line start-end.
        public void AlignElement(XYZ start, XYZ end, Element element)
        {
            XYZ along = PlanDirection(start, end);
            if (element == null || along == null)
            {
                return;
            }
            XYZ point = PointOf(element);
            XYZ flat = new XYZ(point.X - start.X, point.Y - start.Y, 0);
            new HYRotateFamilyInstance().MoveElement(along * flat.DotProduct(along) - flat, element);
        }

        public IList<Connector> GetDuctConnector(Duct duct) => duct.GetConnectors();

        public IList<Connector> GetDuctConnectorEnd(Duct duct) => HYRevitTools.GetConnectorEnd(duct);

        public IList<Connector> GetFlexDuctConnectorEnd(FlexDuct duct) => HYRevitTools.GetConnectorEnd(duct);

        public Connector GetHYElementConnector(FamilyInstance fi) => fi.GetConnectors().FirstOrDefault();

        public IList<Connector> GetHYElementConnector(FamilyInstance fi, Domain domain) => HYRevitTools.GetElementConnector(fi, domain);

        public Connector GetNearConnector(FamilyInstance fi, Connector connector) => fi.GetConnectors().GetNearestConnector(connector.Origin);

        // The duct when the element's location point projects within its segment, else null.
        public Duct GetProjectOnDuct(Duct duct, Element element, double tolerance)
        {
            XYZ start = HYRevitTools.GetElementCurve(duct, 0);
            XYZ end = HYRevitTools.GetElementCurve(duct, 1);
            double t = (PointOf(element) - start).DotProduct((end - start).Normalize());
            return t >= -tolerance && t <= start.DistanceTo(end) + tolerance ? duct : null;
        }

        // Main (inlet) connector: the family's first connector (tee and cross families define
        // the main inlet first; on an F tee that is the stem).
        public Connector GetTeeMainConnector(FamilyInstance tee) => tee.GetConnectors().OrderBy(c => c.Id).FirstOrDefault();

        // The connector facing most nearly against the given direction.
        public Connector GetTeeOutConnector(FamilyInstance tee, XYZ mainDirection)
        {
            XYZ dir = mainDirection.Normalize();
            return tee.GetConnectors().OrderBy(c => Axis(c).DotProduct(dir)).FirstOrDefault();
        }

        // Of the other connectors, the one most nearly perpendicular to the given direction.
        public Connector GetTeeSideConnector(FamilyInstance tee, XYZ mainDirection)
        {
            XYZ dir = mainDirection.Normalize();
            Connector outConn = GetTeeOutConnector(tee, mainDirection);
            return tee.GetConnectors().Where(c => outConn == null || c.Id != outConn.Id).OrderBy(c => Math.Abs(Axis(c).DotProduct(dir))).FirstOrDefault();
        }

        // One entry per terminal, ordered along the duct from its first end. VectorToDuct is the
        // plan offset from the terminal to the duct axis.
        public IList<WelviVio.DataModel.AutoConnectParameter> InitHYElement(Duct duct, IList<Element> terminals)
        {
            XYZ start = HYRevitTools.GetElementCurve(duct, 0);
            XYZ end = HYRevitTools.GetElementCurve(duct, 1);
            XYZ dir = (end - start).Normalize();
            List<WelviVio.DataModel.AutoConnectParameter> list = new List<WelviVio.DataModel.AutoConnectParameter>();
            foreach (Element terminal in terminals)
            {
                LocationPoint lp = terminal.Location as LocationPoint;
                if (lp == null)
                {
                    continue;
                }
                XYZ foot = start + dir * (lp.Point - start).DotProduct(dir);
                list.Add(new WelviVio.DataModel.AutoConnectParameter
                {
                    ElementId = terminal.Id,
                    LocationPoint = lp,
                    VectorToDuct = new XYZ(foot.X - lp.Point.X, foot.Y - lp.Point.Y, 0),
                });
            }
            return OrderByDistanceOfEnd(start, end, list);
        }

        // True when the terminals lie on one line across the duct (same station).
        public bool IsElementAlign(IList<WelviVio.DataModel.AutoConnectParameter> list)
        {
            XYZ side = list.Select(p => p.VectorToDuct).FirstOrDefault(v => v.GetLength() > 1e-9);
            if (side == null)
            {
                return true;
            }
            XYZ along = side.Normalize().CrossProduct(XYZ.BasisZ);
            XYZ first = list[0].LocationPoint.Point;
            return list.All(p => Math.Abs((p.LocationPoint.Point - first).DotProduct(along)) < 0.001);
        }

        public bool IsSupportConnect(Connector c1, Connector c2)
        {
            if (c1 == null || c2 == null || c1.Domain != c2.Domain)
            {
                return false;
            }
            return c1.DuctSystemType == DuctSystemType.UndefinedSystemType || c2.DuctSystemType == DuctSystemType.UndefinedSystemType
                || c1.DuctSystemType == c2.DuctSystemType;
        }

        public IList<Element> LayFamilyInstance(List<XYZ> points, FamilySymbol symbol, Level level, StructuralType structuralType, Document doc)
        {
            symbol.ActivateFamilySymbol();
            IList<Element> result = new List<Element>();
            foreach (XYZ point in points)
            {
                result.Add(doc.Create.NewFamilyInstance(point, symbol, level, structuralType));
            }
            return result;
        }

        // Ordered by station along start-end, then by distance from the duct.
        public IList<WelviVio.DataModel.AutoConnectParameter> OrderByDistanceOfEnd(XYZ start, XYZ end, IList<WelviVio.DataModel.AutoConnectParameter> list)
        {
            XYZ dir = (end - start).Normalize();
            return list.OrderBy(p => (p.LocationPoint.Point - start).DotProduct(dir)).ThenBy(p => p.VectorToDuct.GetLength()).ToList();
        }

        // A row across the duct: the terminals of one side nearest first, then those of the other side.
        public IList<WelviVio.DataModel.AutoConnectParameter> OrderByOfVector(IList<WelviVio.DataModel.AutoConnectParameter> list)
        {
            XYZ reference = SideReference(list);
            return list.OrderBy(p => Side(p, reference)).ThenBy(p => p.IndexOfElement).ToList();
        }

        // Groups the list (ordered by station) into IndexOfDuct 1, 2, ...: terminals within
        // RowTolerance of a group's first station form one group. A group of several is a row
        // across the duct (flag 3, IndexOfElement = rank from the duct on each side); a single
        // terminal at a duct end is flag 2; a single terminal near the axis is flag 1, else 3.
        public IList<WelviVio.DataModel.AutoConnectParameter> PositionAssign(IList<WelviVio.DataModel.AutoConnectParameter> list, XYZ start, XYZ end)
        {
            XYZ dir = (end - start).Normalize();
            double length = start.DistanceTo(end);
            int index = 0;
            for (int i = 0; i < list.Count;)
            {
                double station = (list[i].LocationPoint.Point - start).DotProduct(dir);
                List<WelviVio.DataModel.AutoConnectParameter> group = list.Skip(i)
                    .TakeWhile(p => (p.LocationPoint.Point - start).DotProduct(dir) - station <= RowTolerance).ToList();
                index++;
                foreach (WelviVio.DataModel.AutoConnectParameter p in group)
                {
                    p.IndexOfDuct = index;
                }
                if (group.Count > 1)
                {
                    XYZ reference = SideReference(group);
                    foreach (var side in group.GroupBy(p => Side(p, reference)))
                    {
                        int rank = 0;
                        foreach (WelviVio.DataModel.AutoConnectParameter p in side.OrderBy(p => p.VectorToDuct.GetLength()))
                        {
                            p.IndexOfElement = ++rank;
                            p.PositionFlag = 3;
                        }
                    }
                }
                else
                {
                    WelviVio.DataModel.AutoConnectParameter p = group[0];
                    p.IndexOfElement = 1;
                    if (station < 0.001 || station > length - 0.001)
                    {
                        p.PositionFlag = 2;
                    }
                    else
                    {
                        p.PositionFlag = p.VectorToDuct.GetLength() < RowTolerance ? 1 : 3;
                    }
                }
                i += group.Count;
            }
            return list;
        }

        private static XYZ Axis(Connector c) => c.CoordinateSystem.BasisZ.Normalize();

        private static XYZ PointOf(Element element) => HYRevitTools.GetLoctaionPoint(element);

        private static XYZ PlanDirection(XYZ start, XYZ end)
        {
            XYZ flat = new XYZ(end.X - start.X, end.Y - start.Y, 0);
            return flat.GetLength() < 1e-9 ? null : flat.Normalize();
        }

        private static XYZ SideReference(IEnumerable<WelviVio.DataModel.AutoConnectParameter> list)
        {
            return list.Select(p => p.VectorToDuct).FirstOrDefault(v => v.GetLength() > 1e-9) ?? XYZ.BasisX;
        }

        // 0 for the side of the reference (and terminals on the axis), 1 for the other side.
        private static int Side(WelviVio.DataModel.AutoConnectParameter p, XYZ reference) => p.VectorToDuct.DotProduct(reference) < -1e-9 ? 1 : 0;

        // 0: the long side of a rectangular terminal connector runs along the duct (or the
        // connector is not oblong); 1: it runs across the duct horizontally; 2: it runs across
        // vertically; -1: skewed.
        private static int LengthwiseCode(Connector terminalConn, Connector ductConn)
        {
            if (terminalConn.Shape == ConnectorProfileType.Round || Math.Abs(terminalConn.Width - terminalConn.Height) < 1e-9)
            {
                return 0;
            }
            Transform cs = terminalConn.CoordinateSystem;
            XYZ longSide = (terminalConn.Width > terminalConn.Height ? cs.BasisX : cs.BasisY).Normalize();
            double along = Math.Abs(longSide.DotProduct(ductConn.CoordinateSystem.BasisZ.Normalize()));
            if (along > 1 - 0.001)
            {
                return 0;
            }
            if (along < 0.001)
            {
                return Math.Abs(longSide.Z) > 1 - 0.001 ? 2 : 1;
            }
            return -1;
        }
    }

    // Used only as ConnectorSharp.X compared (==/!=) with BOTH Revit Connector.Shape and HYPiping.Shape,
    // so its members must be ConnectorProfileType-valued constants (a separate enum would give CS0019).
    public static class ConnectorSharp
    {
        public const ConnectorProfileType Invalid = ConnectorProfileType.Invalid;
        public const ConnectorProfileType Round = ConnectorProfileType.Round;
        public const ConnectorProfileType Rect = ConnectorProfileType.Rectangular;
        public const ConnectorProfileType Oval = ConnectorProfileType.Oval;
    }

    public static class UnifiedModified
    {
        public static void ActivateFamilySymbol(this FamilySymbol symbol)
        {
            if (symbol != null && !symbol.IsActive)
            {
                symbol.Activate();
            }
        }

        // Symbol names in the "H_弯头" family: elbow for round outlets, oblique tee for the others.
        public static string GetELBOWFittingName() => "弯头";

        public static string GetTHREEFittingName() => "斜三通";

        // Duct fitting folder of the family library, ending in a separator.
        public static string GetTakeOffFittingPath() => Path.Combine(WelviVio.LIB.Product.FamilyLocation, RevitVersion.Version, "风管管件") + Path.DirectorySeparatorChar;

        // The rules of the group whose RoutingPreferenceRuleGroupType value is groupIndex.
        public static IList<RoutingPreferenceRule> GetSegmentRuleFitting(DuctType ductType, int groupIndex)
        {
            RoutingPreferenceManager manager = ductType.RoutingPreferenceManager;
            RoutingPreferenceRuleGroupType group = (RoutingPreferenceRuleGroupType)groupIndex;
            IList<RoutingPreferenceRule> rules = new List<RoutingPreferenceRule>();
            for (int i = 0; i < manager.GetNumberOfRules(group); i++)
            {
                rules.Add(manager.GetRule(group, i));
            }
            return rules;
        }

        // Replaces the rules of that group with the given ones.
        public static void SetSegmentRuleFitting(DuctType ductType, int groupIndex, IList<RoutingPreferenceRule> rules)
        {
            if (rules == null)
            {
                return;
            }
            RoutingPreferenceManager manager = ductType.RoutingPreferenceManager;
            RoutingPreferenceRuleGroupType group = (RoutingPreferenceRuleGroupType)groupIndex;
            while (manager.GetNumberOfRules(group) > 0)
            {
                manager.RemoveRule(group, 0);
            }
            foreach (RoutingPreferenceRule rule in rules)
            {
                manager.AddRule(group, rule);
            }
        }
    }
    public static class UnitConvert
    {
        public static double CovertToAPI(double value, DisplayUnitType unit) => UnitUtils.ConvertToInternalUnits(value, unit);
        public static double CovertFromAPI(DisplayUnitType unit, double value) => UnitUtils.ConvertFromInternalUnits(value, unit);
    }
    public static class HYElementFilter
    {
        // Types and instances of the category.
        public static List<Element> GetElementByCategory(Document doc, BuiltInCategory category) => new FilteredElementCollector(doc).OfCategory(category).ToList();

        public static List<Element> GetElementByCategory(Document doc, Type type, BuiltInCategory category) => new FilteredElementCollector(doc).OfClass(type).OfCategory(category).ToList();

        public static List<Element> GetElementsOfType(Document doc, Type type, BuiltInCategory category) => GetElementByCategory(doc, type, category);
    }
    public class HYSystemElementFilter
    {
        private readonly Document doc;

        public HYSystemElementFilter(Document doc)
        {
            this.doc = doc;
        }

        public IList<Element> GetAllDuctFitting() => HYElementFilter.GetElementByCategory(doc, typeof(FamilyInstance), BuiltInCategory.OST_DuctFitting);

        // The first fitting of 'after' that 'before' does not hold.
        public Element GetNewDuctFitting(IList<Element> before, IList<Element> after)
        {
            HashSet<ElementId> old = new HashSet<ElementId>(before.Select(e => e.Id));
            return after.FirstOrDefault(e => !old.Contains(e.Id));
        }
    }
    public static class RevitVersion
    {
        // Host API level the library is built for (version folder below Product.FamilyLocation).
        public static string Version => "2021";
        public static string GetVersionNumber(Document doc) => Version;
    }
    public static class RevitDocumentExtension
    {
        public static Line CreatHYLine(this Document doc, XYZ origin, XYZ direction, bool bound) => bound ? Line.CreateBound(origin, origin + direction) : Line.CreateUnbound(origin, direction);

        public static void DeleteElement(this Document doc, Element element)
        {
            if (element != null)
            {
                doc.Delete(element.Id);
            }
        }

        public static Element GetElementById(this Document doc, ElementId id) => doc.GetElement(id);

        public static XYZ GetHYEndPoint(this Curve curve, int index) => curve.GetEndPoint(index);
    }
    public static class RevitElementExtension
    {
        // The connector on another element that this one is joined to; null when free.
        public static Connector GetConnectedConnector(this Connector connector)
        {
            foreach (Connector other in connector.AllRefs)
            {
                if (other.ConnectorType != ConnectorType.Logical && other.Owner.Id != connector.Owner.Id)
                {
                    return other;
                }
            }
            return null;
        }

        public static Connector GetFarestConnector(this IList<Connector> connectors, XYZ point) => connectors.OrderByDescending(c => c.Origin.DistanceTo(point)).FirstOrDefault();

        public static Connector GetNearestConnector(this IList<Connector> connectors, XYZ point) => connectors.OrderBy(c => c.Origin.DistanceTo(point)).FirstOrDefault();

        public static Parameter GetParameter(this Element element, string name) => element.LookupParameter(name);

        public static Parameter GetParameter(this Element element, BuiltInParameter bip) => element.get_Parameter(bip);

        public static Level GetHYLevel(this Element element)
        {
            if (element is MEPCurve curve && curve.ReferenceLevel != null)
            {
                return curve.ReferenceLevel;
            }
            Level level = element.Document.GetElement(element.LevelId) as Level;
            Parameter p = element.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM) ?? element.get_Parameter(BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM);
            return level ?? (p != null ? element.Document.GetElement(p.AsElementId()) as Level : null);
        }

        // All connectors of a duct (or other MEP curve) or of an MEP family instance.
        public static IList<Connector> GetConnectors(this Element element)
        {
            ConnectorManager manager = (element as MEPCurve)?.ConnectorManager ?? (element as FamilyInstance)?.MEPModel?.ConnectorManager;
            List<Connector> result = new List<Connector>();
            if (manager != null)
            {
                result.AddRange(manager.Connectors.Cast<Connector>());
            }
            return result;
        }

        public static IEnumerable<FamilySymbol> GetSymbols(this Family family) => family.GetFamilySymbolIds().Select(id => family.Document.GetElement(id) as FamilySymbol).Where(s => s != null);

        public static bool IsEmpty<T>(this IEnumerable<T> source) => !source.Any();
    }
}
namespace WelviVio.Revit.RevitExtension
{
    public static class HYLineEx
    {
        public static Line HYGetBound(this XYZ start, XYZ end) => Line.CreateBound(start, end);
    }
}
