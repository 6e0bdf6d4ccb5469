// Stand-in for the host program's API (Autodesk.Revit.*): MEP curves (ducts, flex ducts), their types, system types
// and routing preferences; not the host.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Mechanical;

namespace Autodesk.Revit.DB
{
    // A straight run with two end connectors (Id 0 at the start, Id 1 at the end) facing outwards.
    public partial class MEPCurve : HostObject
    {
        internal const double Mm = 1 / 304.8;
        internal Line line;
        internal XYZ up;                 // wanted BasisY of the end connectors (made perpendicular to the run)
        internal XYZ startTangent, endTangent;   // flex ducts only
        internal ConnectorManager connectorManager;
        private LocationCurve location;
        private Parameter typeParam, systemParam, levelParam, widthParam, heightParam, diameterParam;

        internal MEPCurve() { }

        // A deleted duct can no longer be read, as in the host.
        public ConnectorManager ConnectorManager => deleted ? throw new Exceptions.InvalidObjectException("The referenced object is not valid.") : connectorManager;
        public override Location Location => deleted ? throw new Exceptions.InvalidObjectException("The referenced object is not valid.") : location;
        public override ElementId LevelId => levelParam.AsElementId();
        public override ElementId GetTypeId() => typeParam.AsElementId();
        public override string Name { get => CurveType?.Name; set { } }
        public Level ReferenceLevel
        {
            get => doc.GetElement(levelParam.AsElementId()) as Level;
            set => levelParam.Set(value.Id);
        }

        public double Width => SizeParameter(widthParam);
        public double Height => SizeParameter(heightParam);
        public double Diameter => SizeParameter(diameterParam);

        internal MEPCurveType CurveType => doc.GetElement(typeParam.AsElementId()) as MEPCurveType;
        internal MechanicalSystemType SystemType => doc.GetElement(systemParam.AsElementId()) as MechanicalSystemType;
        internal ConnectorProfileType Shape => CurveType?.Shape ?? ConnectorProfileType.Round;
        internal override IEnumerable<Connector> OwnConnectors => connectorManager.items;

        private double SizeParameter(Parameter p)
        {
            if (!p.IsAvailable)
            {
                throw new Exceptions.InvalidOperationException("The parameter does not apply to this shape.");
            }
            return p.AsDouble();
        }

        // Common set-up of ducts and flex ducts.
        internal void Init(Document document, BuiltInCategory cat, ElementId systemTypeId, ElementId typeId, ElementId levelId, XYZ start, XYZ end)
        {
            doc = document;
            category = new Category(cat);
            line = Line.CreateBound(start, end);
            XYZ dir = line.Direction;
            up = Math.Abs(dir.Z) > 1 - 1e-9 ? XYZ.BasisY : XYZ.BasisZ;
            location = new LocationCurve { owner = this };
            connectorManager = new ConnectorManager { owner = this };
            connectorManager.items.Add(new Connector(this, 0, ConnectorType.End));
            connectorManager.items.Add(new Connector(this, 1, ConnectorType.End));

            Action<Parameter> regen = p => Regen();
            const DisplayUnitType mm = DisplayUnitType.DUT_MILLIMETERS, none = DisplayUnitType.DUT_UNDEFINED;
            typeParam = AddParameter("Type", BuiltInParameter.ELEM_TYPE_PARAM, StorageType.ElementId, none, typeId);
            typeParam.changed = regen;
            systemParam = AddParameter("System Type", BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM, StorageType.ElementId, none, systemTypeId);
            levelParam = AddParameter("Reference Level", BuiltInParameter.RBS_START_LEVEL_PARAM, StorageType.ElementId, none, levelId);
            widthParam = AddParameter("Width", BuiltInParameter.RBS_CURVE_WIDTH_PARAM, StorageType.Double, mm, 400 * Mm);
            widthParam.available = () => Shape != ConnectorProfileType.Round;
            widthParam.changed = regen;
            heightParam = AddParameter("Height", BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, StorageType.Double, mm, 200 * Mm);
            heightParam.available = () => Shape != ConnectorProfileType.Round;
            heightParam.changed = regen;
            diameterParam = AddParameter("Diameter", BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, StorageType.Double, mm, 300 * Mm);
            diameterParam.available = () => Shape == ConnectorProfileType.Round;
            diameterParam.changed = regen;
            Parameter offset = AddParameter("Offset", BuiltInParameter.RBS_OFFSET_PARAM, StorageType.Double, mm, 0.0);
            offset.compute = () => (line.GetEndPoint(0).Z + line.GetEndPoint(1).Z) / 2 - LevelElevation;
            offset.changed = p => TransformBy(Transform.CreateTranslation(new XYZ(0, 0, p.StoredDouble - (double)p.compute())));
            AddParameter("Start Offset", BuiltInParameter.RBS_START_OFFSET_PARAM, StorageType.Double, mm, null).compute = () => line.GetEndPoint(0).Z - LevelElevation;
            AddParameter("End Offset", BuiltInParameter.RBS_END_OFFSET_PARAM, StorageType.Double, mm, null).compute = () => line.GetEndPoint(1).Z - LevelElevation;
            AddParameter("Length", BuiltInParameter.CURVE_ELEM_LENGTH, StorageType.Double, mm, null).compute = () => line.Length;
            AddParameter("System Classification", BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM, StorageType.String, none, null).compute = () => SystemType?.SystemClassification.ToString();
            AddParameter("System Name", BuiltInParameter.RBS_SYSTEM_NAME_PARAM, StorageType.String, none, null).compute = () => SystemType?.Name;
        }

        internal double LevelElevation => ReferenceLevel?.Elevation ?? 0;

        // Shape-matching size parameters from a connector (round: diameter; otherwise width and height).
        internal void CopySize(Connector c)
        {
            if (c.Shape == ConnectorProfileType.Round && Shape == ConnectorProfileType.Round)
            {
                diameterParam.Store(c.radius * 2);
            }
            else if (c.Shape != ConnectorProfileType.Round && Shape != ConnectorProfileType.Round)
            {
                widthParam.Store(c.width);
                heightParam.Store(c.height);
            }
            Regen();
        }

        // Places the end connectors from the curve, the up direction and the size parameters.
        internal override void Regen()
        {
            ConnectorProfileType shape = Shape;
            for (int i = 0; i < 2; i++)
            {
                Connector c = connectorManager.items[i];
                XYZ bz = i == 0 ? -(startTangent ?? line.Direction) : (endTangent ?? line.Direction);
                c.cs = Connector.Frame(line.GetEndPoint(i), bz, up);
                c.shape = shape;
                c.width = shape == ConnectorProfileType.Round ? 0 : widthParam.AsDouble();
                c.height = shape == ConnectorProfileType.Round ? 0 : heightParam.AsDouble();
                c.radius = shape == ConnectorProfileType.Round ? diameterParam.AsDouble() / 2 : 0;
            }
        }

        internal void SetCurve(Curve curve)
        {
            if (!(curve is Line l) || !curve.IsBound)
            {
                throw new Exceptions.ArgumentException("The curve must be a bound line.");
            }
            line = (Line)l.Clone();
            Regen();
        }

        internal void MoveEnd(Connector c, XYZ point)
        {
            SetCurve(c.Id == 0 ? Line.CreateBound(point, line.GetEndPoint(1)) : Line.CreateBound(line.GetEndPoint(0), point));
        }

        internal override void TransformBy(Transform t)
        {
            line = (Line)line.CreateTransformed(t);
            up = t.OfVector(up);
            startTangent = startTangent == null ? null : t.OfVector(startTangent);
            endTangent = endTangent == null ? null : t.OfVector(endTangent);
            Regen();
        }

        // The copy keeps type, system, level and size; it is not connected.
        internal override Element CopyTo(XYZ translation)
        {
            MEPCurve copy = (MEPCurve)Activator.CreateInstance(GetType(), true);
            copy.Init(doc, (BuiltInCategory)category.Id.IntegerValue, systemParam.AsElementId(), typeParam.AsElementId(), levelParam.AsElementId(), line.GetEndPoint(0), line.GetEndPoint(1));
            copy.widthParam.Store(widthParam.AsDouble());
            copy.heightParam.Store(heightParam.AsDouble());
            copy.diameterParam.Store(diameterParam.AsDouble());
            copy.up = up;
            copy.startTangent = startTangent;
            copy.endTangent = endTangent;
            doc.AddElement(copy);
            copy.TransformBy(Transform.CreateTranslation(translation));
            return copy;
        }

        // Rectangular and oval ducts: a box around the run. Round ducts: no solid.
        public override GeometryElement get_Geometry(Options options)
        {
            GeometryElement g = new GeometryElement();
            // Unlike Revit, which reads the options (such as detail level) and gives a round or
            // oval duct a solid of its own section, this stub ignores options, builds oval ducts
            // as the same box as rectangular ones and leaves round ducts without a solid.
            if (Shape != ConnectorProfileType.Round)
            {
                Transform f = connectorManager.items[1].cs;
                g.items.Add(GeometryElement.Box(line.GetEndPoint(0), line.GetEndPoint(1), f.BasisX, f.BasisY, widthParam.AsDouble(), heightParam.AsDouble()));
            }
            return g;
        }

        // Checks and creation shared by Duct.Create and FlexDuct.Create.
        internal static T Make<T>(Document document, BuiltInCategory cat, ElementId systemTypeId, ElementId typeId, ElementId levelId, XYZ start, XYZ end)
            where T : MEPCurve
        {
            if (!(document.GetElement(systemTypeId) is MechanicalSystemType))
            {
                throw new Exceptions.ArgumentException("systemTypeId is not a mechanical system type.");
            }
            if (!(document.GetElement(levelId) is Level))
            {
                throw new Exceptions.ArgumentException("levelId is not a level.");
            }
            T curve = (T)Activator.CreateInstance(typeof(T), true);
            curve.Init(document, cat, systemTypeId, typeId, levelId, start, end);
            curve.Regen();
            return document.AddElement(curve);
        }
    }

    public partial class Parameter
    {
        internal double StoredDouble => dValue;
    }

    public partial class RoutingPreferenceRule : APIObject
    {
        public RoutingPreferenceRule(ElementId mepPartId, string description)
        {
            MEPPartId = mepPartId;
            Description = description;
        }

        public ElementId MEPPartId { get; set; }
        public string Description { get; set; }
    }

    public partial class RoutingPreferenceManager : APIObject
    {
        internal readonly Dictionary<RoutingPreferenceRuleGroupType, List<RoutingPreferenceRule>> groups = new Dictionary<RoutingPreferenceRuleGroupType, List<RoutingPreferenceRule>>();

        private List<RoutingPreferenceRule> Group(RoutingPreferenceRuleGroupType groupType)
        {
            if (!groups.TryGetValue(groupType, out List<RoutingPreferenceRule> list))
            {
                list = new List<RoutingPreferenceRule>();
                groups[groupType] = list;
            }
            return list;
        }

        public int GetNumberOfRules(RoutingPreferenceRuleGroupType groupType) => Group(groupType).Count;

        public RoutingPreferenceRule GetRule(RoutingPreferenceRuleGroupType groupType, int index)
        {
            List<RoutingPreferenceRule> list = Group(groupType);
            if (index < 0 || index >= list.Count)
            {
                throw new Exceptions.ArgumentOutOfRangeException("index");
            }
            return list[index];
        }

        public void AddRule(RoutingPreferenceRuleGroupType groupType, RoutingPreferenceRule rule) => Group(groupType).Add(rule);

        public void AddRule(RoutingPreferenceRuleGroupType groupType, RoutingPreferenceRule rule, int index)
        {
            List<RoutingPreferenceRule> list = Group(groupType);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), rule);
        }

        public void RemoveRule(RoutingPreferenceRuleGroupType groupType, int index)
        {
            List<RoutingPreferenceRule> list = Group(groupType);
            if (index < 0 || index >= list.Count)
            {
                throw new Exceptions.ArgumentOutOfRangeException("index");
            }
            list.RemoveAt(index);
        }

        internal RoutingPreferenceManager Copy()
        {
            RoutingPreferenceManager copy = new RoutingPreferenceManager();
            foreach (var g in groups)
            {
                copy.groups[g.Key] = g.Value.Select(r => new RoutingPreferenceRule(r.MEPPartId, r.Description)).ToList();
            }
            return copy;
        }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    using Autodesk.Revit.DB;

    public partial class Duct : MEPCurve
    {
        internal Duct() { }

        public DuctType DuctType
        {
            get => CurveType as DuctType;
            set => get_Parameter(BuiltInParameter.ELEM_TYPE_PARAM).Set(value.Id);
        }

        public static Duct Create(Document document, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            if (!(document.GetElement(ductTypeId) is DuctType))
            {
                throw new Exceptions.ArgumentException("ductTypeId is not a duct type.");
            }
            return Make<Duct>(document, BuiltInCategory.OST_DuctCurves, systemTypeId, ductTypeId, levelId, startPoint, endPoint);
        }

        // Starts at the connector, takes its size and system, and is connected to it.
        public static Duct Create(Document document, ElementId ductTypeId, ElementId levelId, Connector startConnector, XYZ endPoint)
        {
            ElementId systemTypeId = (startConnector.Owner as MEPCurve)?.get_Parameter(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM).AsElementId()
                ?? document.elements.OfType<MechanicalSystemType>().FirstOrDefault(s => s.SystemClassification == startConnector.DuctSystemType)?.Id
                ?? document.elements.OfType<MechanicalSystemType>().First().Id;
            Duct duct = Create(document, systemTypeId, ductTypeId, levelId, startConnector.Origin, endPoint);
            duct.CopySize(startConnector);
            duct.connectorManager.items[0].ConnectTo(startConnector);
            return duct;
        }
    }

    public partial class FlexDuct : MEPCurve
    {
        internal FlexDuct() { }

        public FlexDuctType FlexDuctType
        {
            get => CurveType as FlexDuctType;
            set => get_Parameter(BuiltInParameter.ELEM_TYPE_PARAM).Set(value.Id);
        }

        // Stand-in: the location is the straight line from the first to the last point (the host uses a spline).
        public static FlexDuct Create(Document document, ElementId systemTypeId, ElementId typeId, ElementId levelId, IList<XYZ> points)
        {
            if (!(document.GetElement(typeId) is FlexDuctType))
            {
                throw new Exceptions.ArgumentException("typeId is not a flex duct type.");
            }
            return Make<FlexDuct>(document, BuiltInCategory.OST_FlexDuctCurves, systemTypeId, typeId, levelId, points[0], points[points.Count - 1]);
        }
    }

    public partial class MEPCurveType : ElementType
    {
        internal RoutingPreferenceManager routing = new RoutingPreferenceManager();

        internal MEPCurveType() { }

        public RoutingPreferenceManager RoutingPreferenceManager => routing;
        public ConnectorProfileType Shape { get; internal set; }

        internal static T Make<T>(Document doc, string name, ConnectorProfileType shape, BuiltInCategory cat) where T : MEPCurveType
        {
            T type = (T)Activator.CreateInstance(typeof(T), true);
            type.name = name;
            type.Shape = shape;
            type.category = new Category(cat);
            return doc.AddElement(type);
        }

        public override ElementType Duplicate(string name)
        {
            CheckNewName(name);
            MEPCurveType copy = (MEPCurveType)Activator.CreateInstance(GetType(), true);
            copy.name = name;
            copy.Shape = Shape;
            copy.category = category;
            copy.routing = routing.Copy();
            return doc.AddElement(copy);
        }
    }

    public partial class DuctType : MEPCurveType
    {
        internal DuctType() { }

        public override string FamilyName => Shape == ConnectorProfileType.Round ? "Round Duct" : Shape == ConnectorProfileType.Oval ? "Oval Duct" : "Rectangular Duct";

        // Stand-in only (the host has no such method; its types come from templates): makes a first duct type.
        public static DuctType Create(Document doc, string name, ConnectorProfileType shape) => Make<DuctType>(doc, name, shape, BuiltInCategory.OST_DuctCurves);
    }

    public partial class FlexDuctType : MEPCurveType
    {
        internal FlexDuctType() { }

        public override string FamilyName => Shape == ConnectorProfileType.Round ? "Flex Duct Round" : "Flex Duct Rectangular";

        // Stand-in only (the host has no such method): makes a first flex duct type.
        public static FlexDuctType Create(Document doc, string name, ConnectorProfileType shape) => Make<FlexDuctType>(doc, name, shape, BuiltInCategory.OST_FlexDuctCurves);
    }

    public partial class MechanicalSystemType : ElementType
    {
        internal MechanicalSystemType() { }

        public DuctSystemType SystemClassification { get; internal set; }
        public override string FamilyName => "Duct System";

        // Stand-in only (the host has no such method): makes a duct system type.
        public static MechanicalSystemType Create(Document doc, string name, DuctSystemType classification)
        {
            return doc.AddElement(new MechanicalSystemType { name = name, SystemClassification = classification, category = new Category(BuiltInCategory.OST_DuctSystem) });
        }
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    using Autodesk.Revit.DB;

    public partial class CableTray : MEPCurve { }   // real: CableTray : CableTrayConduitBase : MEPCurve
}
