// Stand-in for the host program's API (Autodesk.Revit.*): Document.Create (family instances, fittings from the
// duct type's routing preferences, flex ducts); not the host.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation
{
    public partial class FamilyInstanceCreationData
    {
        public FamilyInstanceCreationData(XYZ location, FamilySymbol symbol, Element host, StructuralType structuralType)
        {
            Location = location;
            Symbol = symbol;
            Host = host;
        }

        public FamilyInstanceCreationData(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            Location = location;
            Symbol = symbol;
            Level = level;
        }

        internal XYZ Location { get; }
        internal FamilySymbol Symbol { get; }
        internal Element Host { get; }
        internal Level Level { get; }
    }

    public partial class ItemFactoryBase { }

    // doc.Create  (Autodesk.Revit.Creation.Document : ItemFactoryBase)
    public partial class Document : ItemFactoryBase
    {
        private readonly Autodesk.Revit.DB.Document doc;

        internal Document(Autodesk.Revit.DB.Document document) => doc = document;

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType)
        {
            return FamilyInstance.Place(doc, location, Active(symbol), null);
        }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            return FamilyInstance.Place(doc, location, Active(symbol), level);
        }

        // Like the host, placing an instance of a symbol that is not active fails.
        private static FamilySymbol Active(FamilySymbol symbol)
        {
            if (symbol != null && !symbol.IsActive)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.");
            }
            return symbol;
        }

        public ICollection<ElementId> NewFamilyInstances2(List<FamilyInstanceCreationData> dataList)
        {
            List<ElementId> ids = new List<ElementId>();
            foreach (FamilyInstanceCreationData data in dataList)
            {
                FamilyInstance fi = FamilyInstance.Place(doc, data.Location, Active(data.Symbol), data.Level ?? doc.GetElement(data.Host?.LevelId) as Level);
                fi.Host = data.Host;
                ids.Add(fi.Id);
            }
            return ids;
        }

        public FamilyInstance NewElbowFitting(Connector connector1, Connector connector2)
        {
            Connector[] c = { connector1, connector2 };
            Check("elbow", c, c.Length);
            return Fitting("elbow", RoutingPreferenceRuleGroupType.Elbows, c, Meet(connector1, connector2));
        }

        public FamilyInstance NewTeeFitting(Connector connector1, Connector connector2, Connector connector3)
        {
            Connector[] c = { connector1, connector2, connector3 };
            Check("tee", c, c.Length);
            return Fitting("tee", RoutingPreferenceRuleGroupType.Junctions, c, Meet(connector1, connector3));
        }

        public FamilyInstance NewCrossFitting(Connector connector1, Connector connector2, Connector connector3, Connector connector4)
        {
            Connector[] c = { connector1, connector2, connector3, connector4 };
            Check("cross", c, c.Length);
            return Fitting("cross", RoutingPreferenceRuleGroupType.Crosses, c, Meet(connector1, connector3));
        }

        public FamilyInstance NewTransitionFitting(Connector connector1, Connector connector2)
        {
            Connector[] c = { connector1, connector2 };
            Check("transition", c, 1);
            // Like the host, a change of shape takes its fitting from the shape-change group.
            ConnectorProfileType s1 = connector1.Shape, s2 = connector2.Shape;
            RoutingPreferenceRuleGroupType group = s1 == s2 ? RoutingPreferenceRuleGroupType.Transitions
                : s1 != ConnectorProfileType.Oval && s2 != ConnectorProfileType.Oval ? RoutingPreferenceRuleGroupType.TransitionsRectangularToRound
                : s1 == ConnectorProfileType.Round || s2 == ConnectorProfileType.Round ? RoutingPreferenceRuleGroupType.TransitionsOvalToRound
                : RoutingPreferenceRuleGroupType.TransitionsRectangularToOval;
            // Like the host, between duct ends apart it keeps its family's length: it sits on the first end, and the
            // second is drawn along its axis onto the other port (as if both axes met at the first end).
            bool apart = connector2.Owner is MEPCurve && !connector1.Origin.IsAlmostEqualTo(connector2.Origin);
            return Fitting("transition", group, c, apart ? connector1.Origin : null);
        }

        public FamilyInstance NewUnionFitting(Connector connector1, Connector connector2)
        {
            Connector[] c = { connector1, connector2 };
            Check("union", c, 1);
            return Fitting("union", RoutingPreferenceRuleGroupType.Unions, c, null);
        }

        // The takeoff sits on the side of the curve at the projection of the branch connector; the branch end is moved
        // along its axis onto that tap, where the first connector is connected to it; the second faces into the curve
        // and stays unconnected (the curve is not split). Like the host, a branch end already joined hands its joint to
        // the takeoff: its partner is let go.
        public FamilyInstance NewTakeoffFitting(Connector connector, MEPCurve curve)
        {
            if (curve == null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentNullException("curve");
            }
            if (connector != null)
            {
                foreach (Connector partner in connector.refs.ToList())
                {
                    connector.DisconnectFrom(partner);
                }
            }
            Check("takeoff", new[] { connector }, 1);
            if (connector.Owner == curve)
            {
                throw Failed("takeoff");
            }
            IntersectionResult foot = curve.line.Project(connector.Origin);
            XYZ n = (connector.Origin - foot.XYZPoint).Normalize();
            if (n.IsZeroLength())
            {
                // Like the host, a branch drawn to the main duct's axis is tapped on the side it comes from.
                n = -connector.cs.BasisZ;
            }
            if (n.IsZeroLength() || foot.Parameter <= curve.line.GetEndParameter(0) || foot.Parameter >= curve.line.GetEndParameter(1))
            {
                throw Failed("takeoff");
            }
            Transform main = curve.connectorManager.items[1].cs;
            double half = curve.Shape == ConnectorProfileType.Round
                ? curve.Diameter / 2
                : (System.Math.Abs(n.DotProduct(main.BasisX)) * curve.Width + System.Math.Abs(n.DotProduct(main.BasisY)) * curve.Height) / 2;
            XYZ tap = foot.XYZPoint + n * half;
            FamilySymbol symbol = RuleSymbol("takeoff", connector, RoutingPreferenceRuleGroupType.Junctions, 1);
            double[] moves = Moves("takeoff", new[] { connector }, tap, new[] { 0.0 });
            FamilyInstance fi = Place(symbol, connector, new Transform(tap, n, main.BasisZ, n.CrossProduct(main.BasisZ)));
            Seat(connector, moves[0]);
            Attach(fi.connectorManager.items[0], connector);
            if (fi.connectorManager.items.Count > 1)
            {
                Connector inner = fi.connectorManager.items[1];
                inner.cs = Connector.Frame(tap, -n, main.BasisZ);
                CopySize(inner, connector);
            }
            return fi;
        }

        // A flex duct from connector1 to connector2, sized like connector1 and connected at both ends.
        public FlexDuct NewFlexDuct(Connector connector1, Connector connector2, FlexDuctType ductType)
        {
            Check("flex duct", new[] { connector1, connector2 }, 0);
            FlexDuctType type = ductType ?? doc.elements.OfType<FlexDuctType>().FirstOrDefault();
            MEPCurve other = connector1.Owner as MEPCurve ?? connector2.Owner as MEPCurve;
            ElementId system = other?.get_Parameter(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM).AsElementId()
                ?? doc.elements.OfType<MechanicalSystemType>().FirstOrDefault(s => s.SystemClassification == connector1.DuctSystemType)?.Id
                ?? doc.elements.OfType<MechanicalSystemType>().FirstOrDefault()?.Id;
            ElementId level = connector1.Owner.LevelId != ElementId.InvalidElementId ? connector1.Owner.LevelId : doc.elements.OfType<Level>().FirstOrDefault()?.Id;
            if (type == null || system == null || level == null)
            {
                throw Failed("flex duct");
            }
            FlexDuct flex = FlexDuct.Create(doc, system, type.Id, level, new List<XYZ> { connector1.Origin, connector2.Origin });
            flex.startTangent = connector1.cs.BasisZ;
            flex.endTangent = -connector2.cs.BasisZ;
            flex.up = connector1.cs.BasisY;
            flex.CopySize(connector1);
            flex.connectorManager.items[0].ConnectTo(connector1);
            flex.connectorManager.items[1].ConnectTo(connector2);
            return flex;
        }

        // Connectors must be free; the first 'onCurves' of them must be on ducts (MEP curves).
        private static void Check(string kind, Connector[] connectors, int onCurves)
        {
            for (int i = 0; i < connectors.Length; i++)
            {
                if (connectors[i] == null)
                {
                    throw new Autodesk.Revit.Exceptions.ArgumentNullException("connector" + (i + 1));
                }
                if (connectors[i].IsConnected || (i < onCurves && !(connectors[i].Owner is MEPCurve)))
                {
                    throw Failed(kind);
                }
            }
        }

        private static Autodesk.Revit.Exceptions.InvalidOperationException Failed(string kind)
        {
            return new Autodesk.Revit.Exceptions.InvalidOperationException("failed to insert " + kind + ".");
        }

        // Meeting point of the two connectors' axes, or null.
        private static XYZ Meet(Connector a, Connector b)
        {
            Line la = Line.CreateUnbound(a.Origin, a.cs.BasisZ);
            Line lb = Line.CreateUnbound(b.Origin, b.cs.BasisZ);
            return la.Intersect(lb, out IntersectionResultArray result) == SetComparisonResult.Overlap ? result[0].XYZPoint : null;
        }

        private static XYZ Mid(Connector a, Connector b) => (a.Origin + b.Origin) / 2;

        // First rule of the group in the routing preferences of the first connector's duct type.
        private FamilySymbol RuleSymbol(string kind, Connector first, RoutingPreferenceRuleGroupType group, int connectorCount)
        {
            RoutingPreferenceManager rpm = ((first.Owner as MEPCurve)?.CurveType)?.RoutingPreferenceManager;
            if (rpm == null || rpm.GetNumberOfRules(group) == 0)
            {
                throw Failed(kind);
            }
            FamilySymbol symbol = doc.GetElement(rpm.GetRule(group, 0).MEPPartId) as FamilySymbol;
            if (symbol == null || symbol.family.definition.Connectors.Count < connectorCount)
            {
                throw Failed(kind);
            }
            return symbol;
        }

        private FamilyInstance Place(FamilySymbol symbol, Connector first, Transform frame)
        {
            FamilyInstance fi = FamilyInstance.Place(doc, XYZ.Zero, symbol, doc.GetElement(first.Owner.LevelId) as Level);
            fi.TransformBy(frame);
            return fi;
        }

        // Instance with origin 'meet' (else midway between the first two connectors), X towards the first duct, Y towards
        // the branch (the last connector for elbows); connector i sits on connectors[i], facing it. Like the host, at a
        // meeting point the duct ends are first trimmed or extended along their own axes onto the fitting's ports, which
        // lie at the family's connector distances from that point.
        private FamilyInstance Fitting(string kind, RoutingPreferenceRuleGroupType group, Connector[] connectors, XYZ meet)
        {
            FamilySymbol symbol = RuleSymbol(kind, connectors[0], group, connectors.Length);
            XYZ origin = meet ?? Mid(connectors[0], connectors[1]);
            double[] moves = meet == null ? new double[connectors.Length]
                : Moves(kind, connectors, meet, symbol.family.definition.Connectors.Select(d => d.Origin.GetLength()).ToArray());
            XYZ x = -connectors[0].cs.BasisZ;
            XYZ y = -connectors[System.Math.Min(2, connectors.Length - 1)].cs.BasisZ;
            y = y - x * y.DotProduct(x);
            y = y.GetLength() < 1e-6 ? connectors[0].cs.BasisY : y.Normalize();
            FamilyInstance fi = Place(symbol, connectors[0], new Transform(origin, x, y, x.CrossProduct(y)));
            for (int i = 0; i < connectors.Length; i++)
            {
                Seat(connectors[i], moves[i]);
                Attach(fi.connectorManager.items[i], connectors[i]);
            }
            return fi;
        }

        // How far each duct end moves along its axis to lie 'distances[i]' short of 'point'; a duct left too short fails.
        private static double[] Moves(string kind, Connector[] ends, XYZ point, double[] distances)
        {
            double[] moves = new double[ends.Length];
            for (int i = 0; i < ends.Length; i++)
            {
                moves[i] = (point - ends[i].Origin).DotProduct(ends[i].cs.BasisZ) - distances[i];
                if (((MEPCurve)ends[i].Owner).line.Length + moves[i] < 1e-3)
                {
                    throw Failed(kind);
                }
            }
            return moves;
        }

        private static void Seat(Connector end, double move)
        {
            if (move != 0)
            {
                end.Origin = end.Origin + end.cs.BasisZ * move;
            }
        }

        private static void Attach(Connector fitting, Connector target)
        {
            fitting.cs = Connector.Frame(target.Origin, -target.cs.BasisZ, target.cs.BasisY);
            CopySize(fitting, target);
            fitting.ConnectTo(target);
        }

        private static void CopySize(Connector to, Connector from)
        {
            to.shape = from.shape;
            to.width = from.width;
            to.height = from.height;
            to.radius = from.radius;
        }
    }
}
