// Plays the host's part for one command: builds a small model in the host stand-in (stubs/),
// opens a transaction, joins two ducts with an elbow through the library, and prints the model.
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using WelviVio.HVAC;
using WelviVio.LIB;
using WelviVio.Revit;

internal static class Program
{
    private static int Main()
    {
        Document doc = new Document();
        Level level = Level.Create(doc, 0);
        DuctType rect = DuctType.Create(doc, "矩形风管", ConnectorProfileType.Rectangular);
        MechanicalSystemType supply = MechanicalSystemType.Create(doc, "送风", DuctSystemType.SupplyAir);
        doc.LoadFamily(Path.Combine(Product.FamilyLocation, RevitVersion.Version, "连接件", "矩形弯头.rfa"), out Family family);
        FamilySymbol elbow = (FamilySymbol)doc.GetElement(family.GetFamilySymbolIds().First());
        rect.RoutingPreferenceManager.AddRule(RoutingPreferenceRuleGroupType.Elbows, new RoutingPreferenceRule(elbow.Id, ""));
        // Two ducts at a right angle whose ends do not touch.
        Duct d1 = Duct.Create(doc, supply.Id, rect.Id, level.Id, new XYZ(0, 0, 10), new XYZ(10, 0, 10));
        Duct d2 = Duct.Create(doc, supply.Id, rect.Id, level.Id, new XYZ(12, 2, 10), new XYZ(12, 12, 10));

        Transaction trans = new Transaction(doc, "风管弯头连接");
        trans.Start();
        string msg = "";
        bool ok = new HYDuctConnect().NewElbowFitting(new Duct[] { d1, d2 }, ref msg);
        trans.Commit();

        Console.WriteLine("NewElbowFitting: " + ok + (msg == "" ? "" : " (" + msg + ")"));
        foreach (FamilyInstance fitting in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
        {
            Console.WriteLine("Fitting " + fitting.Id + " " + fitting.Symbol.FamilyName + " at " + ((LocationPoint)fitting.Location).Point);
            foreach (Connector c in fitting.MEPModel.ConnectorManager.Connectors)
            {
                string to = string.Join(", ", c.AllRefs.Cast<Connector>().Select(r => r.Owner.GetType().Name + " " + r.Owner.Id + " (end at " + r.Origin + ")"));
                Console.WriteLine("  connector at " + c.Origin + " -> " + (to == "" ? "nothing" : to));
            }
        }
        return ok ? 0 : 1;
    }
}
