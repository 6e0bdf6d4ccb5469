// Builds the small models the tests work on, in the host stand-in (stubs/), as a user's model holds them.
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using WelviVio.LIB;
using WelviVio.Revit;

namespace WelviVio.HVAC.Tests
{
    internal class Model
    {
        public const double Mm = 1 / 304.8;
        public readonly Document Doc = new Document();
        public readonly Level Level;
        public readonly MechanicalSystemType Supply;
        public readonly DuctType Rect;
        public readonly DuctType Round;
        public readonly Transaction Trans;

        public Model()
        {
            Level = Level.Create(Doc, 0);
            Supply = MechanicalSystemType.Create(Doc, "送风", DuctSystemType.SupplyAir);
            Rect = DuctType.Create(Doc, "矩形风管", ConnectorProfileType.Rectangular);
            Round = DuctType.Create(Doc, "圆形风管", ConnectorProfileType.Round);
            Trans = new Transaction(Doc, "test");
            Trans.Start();
        }

        /// <summary>Loads a family shipped under Product.FamilyLocation/version/folder and returns its first symbol.</summary>
        public FamilySymbol Symbol(string folder, string name)
        {
            Doc.LoadFamily(Path.Combine(Product.FamilyLocation, RevitVersion.Version, folder, name + ".rfa"), out Family family);
            return (FamilySymbol)Doc.GetElement(family.GetFamilySymbolIds().First());
        }

        /// <summary>Adds the symbol as a routing rule of both duct types.</summary>
        public FamilySymbol Rule(RoutingPreferenceRuleGroupType group, string folder, string name)
        {
            FamilySymbol symbol = Symbol(folder, name);
            foreach (DuctType type in new[] { Rect, Round })
            {
                type.RoutingPreferenceManager.AddRule(group, new RoutingPreferenceRule(symbol.Id, ""));
            }
            return symbol;
        }

        public Duct Duct(XYZ start, XYZ end, bool round = false)
        {
            return Autodesk.Revit.DB.Mechanical.Duct.Create(Doc, Supply.Id, (round ? Round : Rect).Id, Level.Id, start, end);
        }

        public static XYZ P(double x, double y, double z = 10) => new XYZ(x, y, z);

        public FamilyInstance[] Fittings() => new FilteredElementCollector(Doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToArray();

        /// <summary>The elements the fitting's connectors are joined to.</summary>
        public static ElementId[] Joined(FamilyInstance fitting) =>
            fitting.MEPModel.ConnectorManager.Connectors.Cast<Connector>().SelectMany(c => c.AllRefs.Cast<Connector>()).Select(c => c.Owner.Id).ToArray();
    }
}
