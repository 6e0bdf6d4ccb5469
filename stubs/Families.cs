// Stand-in for the host program's API (Autodesk.Revit.*): families (read from a plain text file, see FAMILY_FORMAT.md),
// family symbols and family instances; not the host.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB.Mechanical;

namespace Autodesk.Revit.DB
{
    // One connector of a family, in the family's own coordinates.
    internal class ConnectorDefinition
    {
        internal XYZ Origin;
        internal XYZ Direction;
        internal ConnectorProfileType Shape;
        internal double Width, Height, Radius;
        internal DuctSystemType System;
        internal List<string[]> Bindings;   // { role, parameter name } (FAMILY_FORMAT.md)
    }

    internal class ParameterDefinition
    {
        internal string Name;
        internal StorageType Storage;
        internal DisplayUnitType Unit;
        internal object Value;
    }

    // Contents of a family file.
    internal class FamilyDefinition
    {
        internal string Name;
        internal BuiltInCategory Category = BuiltInCategory.OST_GenericModel;
        internal PartType PartType = PartType.Undefined;
        internal List<string> Symbols = new List<string>();
        internal List<ParameterDefinition> Parameters = new List<ParameterDefinition>();
        internal List<ConnectorDefinition> Connectors = new List<ConnectorDefinition>();
        private static readonly string[] Roles = { "diameter", "width", "height", "angle" };

        internal static FamilyDefinition Read(string path)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            FamilyDefinition def = new FamilyDefinition { Name = Path.GetFileNameWithoutExtension(path) };
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.Length == 0 || line.StartsWith("#") || eq < 0)
                {
                    continue;
                }
                string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                string value = line.Substring(eq + 1).Trim();
                switch (key)
                {
                    case "category":
                        def.Category = (BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), value);
                        break;
                    case "parttype":
                        def.PartType = (PartType)Enum.Parse(typeof(PartType), value);
                        break;
                    case "symbol":
                        def.Symbols.Add(value);
                        break;
                    case "param":
                        def.Parameters.Add(ReadParameter(value));
                        break;
                    case "connector":
                        string[] f = value.Split(';');
                        ConnectorDefinition c = new ConnectorDefinition
                        {
                            Origin = ReadXYZ(f[0]),
                            Direction = ReadXYZ(f[1]).Normalize(),
                            Shape = (ConnectorProfileType)Enum.Parse(typeof(ConnectorProfileType), f[2].Trim()),
                            Width = double.Parse(f[3], ci),
                            Height = double.Parse(f[4], ci),
                            Radius = double.Parse(f[5], ci),
                            System = f.Length > 6 && f[6].Trim() != "" ? (DuctSystemType)Enum.Parse(typeof(DuctSystemType), f[6].Trim()) : DuctSystemType.UndefinedSystemType,
                            Bindings = f.Length > 7 ? f[7].Split(',').Select(b => b.Split(':').Select(t => t.Trim()).ToArray()).ToList() : new List<string[]>(),
                        };
                        def.Connectors.Add(c);
                        break;
                }
            }
            if (def.Symbols.Count == 0)
            {
                def.Symbols.Add(def.Name);
            }
            if (def.Connectors.SelectMany(c => c.Bindings).Any(b => b.Length != 2 || !Roles.Contains(b[0]) || !def.Parameters.Any(p => p.Name == b[1])))
            {
                throw new InvalidDataException(path + ": a connector binding needs a role and a parameter declared by a param line.");
            }
            return def;
        }

        // name:value[:kind], kind = length (default for numbers), angle, number, integer, text.
        private static ParameterDefinition ReadParameter(string text)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            string[] f = text.Split(':');
            ParameterDefinition p = new ParameterDefinition { Name = f[0].Trim() };
            string value = f.Length > 1 ? f[1].Trim() : "";
            string kind = f.Length > 2 ? f[2].Trim().ToLowerInvariant() : (double.TryParse(value, NumberStyles.Float, ci, out double unused) ? "length" : "text");
            switch (kind)
            {
                case "length": p.Storage = StorageType.Double; p.Unit = DisplayUnitType.DUT_MILLIMETERS; p.Value = double.Parse(value, ci); break;
                case "angle": p.Storage = StorageType.Double; p.Unit = DisplayUnitType.DUT_DECIMAL_DEGREES; p.Value = double.Parse(value, ci); break;
                case "number": p.Storage = StorageType.Double; p.Unit = DisplayUnitType.DUT_GENERAL; p.Value = double.Parse(value, ci); break;
                case "integer": p.Storage = StorageType.Integer; p.Unit = DisplayUnitType.DUT_UNDEFINED; p.Value = int.Parse(value, ci); break;
                default: p.Storage = StorageType.String; p.Unit = DisplayUnitType.DUT_UNDEFINED; p.Value = value; break;
            }
            return p;
        }

        private static XYZ ReadXYZ(string text)
        {
            double[] v = text.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            return new XYZ(v[0], v[1], v[2]);
        }
    }

    public partial class Family : Element
    {
        internal FamilyDefinition definition;
        internal string path;

        internal Family() { }

        public Category FamilyCategory => new Category(definition.Category);
        public ISet<ElementId> GetFamilySymbolIds()
        {
            return new HashSet<ElementId>(doc.elements.OfType<FamilySymbol>().Where(s => s.family == this).Select(s => s.Id));
        }

        internal override IEnumerable<Element> Dependents => doc.elements.OfType<FamilySymbol>().Where(s => s.family == this).ToList();

        /// <summary>
        /// This reads the plain text format and makes one symbol for each symbol line, or a single
        /// symbol named after the file when there is none. The host's family loading reads a binary
        /// .rfa family file instead.
        /// </summary>
        internal static Family Load(Document doc, string path)
        {
            FamilyDefinition def = FamilyDefinition.Read(path);
            Family family = doc.AddElement(new Family { definition = def, name = def.Name, path = path });
            foreach (string symbolName in def.Symbols)
            {
                FamilySymbol.Make(family, symbolName);
            }
            return family;
        }
    }

    public partial class FamilySymbol : ElementType
    {
        internal Family family;
        private bool active;

        internal FamilySymbol() { }

        public Family Family => family;
        public override string FamilyName => family.Name;
        public bool IsActive => active;
        /// <summary>
        /// This only sets a flag and does not check for an open transaction. In the host, Activate
        /// changes the document and must be called inside an open transaction.
        /// </summary>
        public void Activate() => active = true;

        internal override IEnumerable<Element> Dependents => doc.elements.OfType<FamilyInstance>().Where(i => i.symbol == this).ToList();

        public override ElementType Duplicate(string name)
        {
            CheckNewName(name);
            FamilySymbol copy = Make(family, name);
            copy.parameters.Clear();
            foreach (Parameter p in parameters)
            {
                copy.AddParameter(p);
            }
            return copy;
        }

        internal static FamilySymbol Make(Family family, string name)
        {
            FamilySymbol s = new FamilySymbol { family = family, name = name, category = new Category(family.definition.Category) };
            foreach (ParameterDefinition p in family.definition.Parameters)
            {
                s.AddParameter(p.Name, BuiltInParameter.INVALID, p.Storage, p.Unit, p.Value);
            }
            s.AddParameter("Type Name", BuiltInParameter.SYMBOL_NAME_PARAM, StorageType.String, DisplayUnitType.DUT_UNDEFINED, null).compute = () => s.Name;
            s.AddParameter("Family Name", BuiltInParameter.ALL_MODEL_FAMILY_NAME, StorageType.String, DisplayUnitType.DUT_UNDEFINED, null).compute = () => s.FamilyName;
            return family.Document.AddElement(s);
        }
    }

    public partial class MEPModel : APIObject
    {
        internal ConnectorManager connectorManager;
        public ConnectorManager ConnectorManager => connectorManager;
    }

    public partial class MechanicalFitting : MEPModel
    {
        public PartType PartType { get; internal set; }
    }

    public partial class FamilyInstance : Instance
    {
        internal FamilySymbol symbol;
        internal Transform transform;
        internal ElementId levelId = ElementId.InvalidElementId;
        internal ConnectorManager connectorManager;
        private LocationPoint location;
        private MEPModel mepModel;

        internal FamilyInstance() { }

        public FamilySymbol Symbol
        {
            get => symbol;
            set => ChangeSymbol(value);
        }

        public override string Name { get => symbol.Name; set { } }
        public override Location Location => location;
        public MEPModel MEPModel => mepModel;
        public Element Host { get; internal set; }
        public XYZ HandOrientation => transform.BasisX;
        public XYZ FacingOrientation => transform.BasisY;
        public override Transform GetTransform() => new Transform(transform);
        public override ElementId LevelId => levelId;
        public override ElementId GetTypeId() => symbol.Id;
        internal override IEnumerable<Connector> OwnConnectors => connectorManager.items;

        internal static FamilyInstance Place(Document doc, XYZ location, FamilySymbol symbol, Level level)
        {
            // Only a missing or deleted symbol is refused here, and an inactive symbol is placed
            // like any other. The host refuses to place a family symbol that has not been
            // activated.
            if (symbol == null || !symbol.IsValidObject)
            {
                throw new Exceptions.ArgumentNullException("symbol");
            }
            FamilyInstance fi = new FamilyInstance
            {
                symbol = symbol,
                transform = Transform.CreateTranslation(location),
                levelId = level?.Id ?? ElementId.InvalidElementId,
                category = new Category(symbol.family.definition.Category),
            };
            fi.location = new LocationPoint { owner = fi };
            fi.connectorManager = new ConnectorManager { owner = fi };
            fi.mepModel = symbol.family.definition.Category == BuiltInCategory.OST_DuctFitting
                ? new MechanicalFitting { PartType = symbol.family.definition.PartType }
                : new MEPModel();
            fi.mepModel.connectorManager = fi.connectorManager;
            foreach (Parameter p in symbol.parameters.Where(p => p.BuiltIn == BuiltInParameter.INVALID))
            {
                fi.AddParameter(p);
            }
            fi.AddParameter("Level", BuiltInParameter.FAMILY_LEVEL_PARAM, StorageType.ElementId, DisplayUnitType.DUT_UNDEFINED, null).compute = () => fi.levelId;
            fi.AddParameter("Schedule Level", BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM, StorageType.ElementId, DisplayUnitType.DUT_UNDEFINED, null).compute = () => fi.levelId;
            fi.AddParameter("Offset", BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM, StorageType.Double, DisplayUnitType.DUT_MILLIMETERS, null).compute = () => fi.transform.Origin.Z - fi.LevelElevation;
            fi.AddParameter("Type", BuiltInParameter.ELEM_TYPE_PARAM, StorageType.ElementId, DisplayUnitType.DUT_UNDEFINED, null).compute = () => fi.symbol.Id;
            fi.MakeConnectors();
            return doc.AddElement(fi);
        }

        internal double LevelElevation => (doc?.GetElement(levelId) as Level)?.Elevation ?? 0;

        // Connectors from the symbol's family, placed by the instance transform; bound ports follow the instance's parameters.
        private void MakeConnectors()
        {
            connectorManager.items.Clear();
            int id = 1;
            foreach (ConnectorDefinition d in symbol.family.definition.Connectors)
            {
                Connector c = new Connector(this, id++, ConnectorType.End)
                {
                    cs = transform.Multiply(Connector.Frame(d.Origin, d.Direction, XYZ.BasisZ)),
                    shape = d.Shape,
                    width = d.Width,
                    height = d.Height,
                    radius = d.Radius,
                    system = d.System,
                };
                connectorManager.items.Add(c);
            }
            foreach (Parameter p in parameters.Where(p => p.BuiltIn == BuiltInParameter.INVALID))
            {
                p.changed = q => Bind(q.Definition.Name);
            }
            Bind(null);
        }

        // Re-places the ports bound to the named parameter (every bound port for null) from its value, in the instance's
        // transform (FAMILY_FORMAT.md): a size, or for an angle the direction turned about Z and the origin on it.
        private void Bind(string name)
        {
            List<ConnectorDefinition> defs = symbol.family.definition.Connectors;
            for (int i = 0; i < defs.Count; i++)
            {
                Connector c = connectorManager.items[i];
                foreach (string[] b in defs[i].Bindings.Where(b => name == null || b[1] == name))
                {
                    double v = LookupParameter(b[1]).AsDouble();
                    switch (b[0])
                    {
                        case "diameter": c.radius = v / 2; break;
                        case "width": c.width = v; break;
                        case "height": c.height = v; break;
                        default:
                            XYZ dir = new XYZ(Math.Cos(v), (defs[i].Direction.Y < 0 ? -1 : 1) * Math.Sin(v), 0);
                            c.cs = transform.Multiply(Connector.Frame(dir * defs[i].Origin.GetLength(), dir, XYZ.BasisZ));
                            c.cs.BasisX = c.cs.BasisY.CrossProduct(c.cs.BasisZ);
                            break;
                    }
                }
            }
        }

        // New type: connectors become the new family's; those with the id of an old one keep its place, size
        // and connections (a fitting stays on its ducts).
        private void ChangeSymbol(FamilySymbol value)
        {
            if (value == null)
            {
                throw new Exceptions.ArgumentNullException("Symbol");
            }
            if (value == symbol)
            {
                return;
            }
            List<Connector> old = connectorManager.items.ToList();
            symbol = value;
            category = new Category(value.family.definition.Category);
            if (mepModel is MechanicalFitting mf)
            {
                mf.PartType = value.family.definition.PartType;
            }
            parameters.RemoveAll(p => p.BuiltIn == BuiltInParameter.INVALID);
            foreach (Parameter p in value.parameters.Where(p => p.BuiltIn == BuiltInParameter.INVALID))
            {
                AddParameter(p);
            }
            MakeConnectors();
            foreach (Connector o in old)
            {
                Connector n = connectorManager.Lookup(o.Id);
                if (n != null)
                {
                    n.cs = o.cs;
                    n.shape = o.shape;
                    n.width = o.width;
                    n.height = o.height;
                    n.radius = o.radius;
                }
                foreach (Connector r in o.refs.ToList())
                {
                    o.DisconnectFrom(r);
                    n?.ConnectTo(r);
                }
            }
        }

        public bool Mirrored => transform.HasReflection;

        // Connector frames stay right-handed after a reflection (BasisX = BasisY x BasisZ).
        internal override void TransformBy(Transform t)
        {
            transform = t.Multiply(transform);
            foreach (Connector c in connectorManager.items)
            {
                c.cs = t.Multiply(c.cs);
                c.cs.BasisX = c.cs.BasisY.CrossProduct(c.cs.BasisZ);
            }
        }

        internal override Element CopyTo(XYZ translation)
        {
            FamilyInstance copy = Place(doc, XYZ.Zero, symbol, doc.GetElement(levelId) as Level);
            copy.transform = Transform.CreateTranslation(translation).Multiply(transform);
            copy.Host = Host;
            for (int i = 0; i < connectorManager.items.Count; i++)
            {
                Connector src = connectorManager.items[i], dst = copy.connectorManager.items[i];
                dst.cs = Transform.CreateTranslation(translation).Multiply(src.cs);
                dst.shape = src.shape;
                dst.width = src.width;
                dst.height = src.height;
                dst.radius = src.radius;
            }
            foreach (Parameter p in parameters.Where(p => p.BuiltIn == BuiltInParameter.INVALID))
            {
                copy.LookupParameter(p.Definition.Name)?.Store(p.Value);
            }
            return copy;
        }
    }
}
