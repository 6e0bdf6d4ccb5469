// The maker's string table, constants, settings and small helpers, written from their callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;

namespace StringLookup
{
    /// <summary>
    /// The maker's string table. Its data is not part of the project, so every id gives a fixed
    /// opaque text made from the id alone; the two names are one lookup.
    /// </summary>
    public static class StringTable
    {
        public static string GetString(int id) => "#" + id;
        public static string GetName(int id) => GetString(id);
    }
}
namespace WelviVio
{
    public static class Prompts
    {
        public static string 风口连接失败 => "风口连接失败，末端风口已被占用！";
        public static string 垂直风管直径小于末端风口尺寸 => "垂直风管直径小于末端风口尺寸，无法创建弯头！";
        public static string 连接检测出终端与该管道的垂直距离为 => "末端与风管的垂直距离在限定范围内，请使用垂直连接！";
    }
}
namespace WelviVio.Revit.RevitUI
{
    // Only imported under an alias by the project; it has no members.
    public static class MyMsgBox { }
}
namespace WelviVio.Public
{
    /// <summary>
    /// Joins ducts with a fitting chosen from a list of family names, through the project's own
    /// HYDuctConnect routines.
    /// </summary>
    public class ConnectDuctsByFitting
    {
        public bool IsConnecteddByCross(IList<Duct> ducts, IList<XYZ> points, List<string> fittingNames, ref string message)
        {
            return new WelviVio.HVAC.HYDuctConnect().NewCrossFitting(ducts, points, fittingNames, ref message) != null;
        }

        public bool IsConnecteddByRoundAngleTee(IList<Duct> ducts, IList<XYZ> points, List<string> fittingNames, ref string message)
        {
            return RoundAngleTee(ducts, points, fittingNames, ref message, false) != null;
        }

        // Single-name form: an empty name means the round tee names, one name stands at each index the tee
        // routine reads (0-2); alignType is not used by the tee routine.
        public bool IsConnecteddByRoundAngleTee(IList<Duct> ducts, IList<XYZ> points, string fittingName, ref string message, ref FamilyInstance tee, int alignType, bool isDefault)
        {
            tee = RoundAngleTee(ducts, points, Names(fittingName), ref message, isDefault);
            return tee != null;
        }

        public bool IsConnecteddByRoundAngleTee(IList<Duct> ducts, IList<XYZ> points, string fittingName, ref string message, int alignType, bool isDefault)
        {
            return RoundAngleTee(ducts, points, Names(fittingName), ref message, isDefault) != null;
        }

        public bool IsConnecteddByYShapeTee(IList<Duct> ducts, IList<XYZ> points, List<string> fittingNames, ref string message)
        {
            return new WelviVio.HVAC.HYDuctConnect().NewTeeFittingY(ducts, points, fittingNames, ref message) != null;
        }

        private static List<string> Names(string name) => string.IsNullOrEmpty(name) ? new WelviVio.HVAC.ConnectDuctManage().GetRoundAngleTeeNames() : Enumerable.Repeat(name, 3).ToList();

        private static FamilyInstance RoundAngleTee(IList<Duct> ducts, IList<XYZ> points, List<string> fittingNames, ref string message, bool isDefault)
        {
            return new WelviVio.HVAC.HYDuctConnect(isDefault).NewTeeFittingT(ducts, points, fittingNames, ref message);
        }
    }
    public enum RectFrom { DAZD, HD, HX }
}
namespace WelviVio.LIB
{
    public static class Product
    {
        /// <summary>
        /// Folder the family files are read from: HYDUCTCONNECT_FAMILY_LOCATION when set, else
        /// "Family" beside this assembly. Callers join it with Path.Combine.
        /// </summary>
        public static string FamilyLocation
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("HYDUCTCONNECT_FAMILY_LOCATION");
                return string.IsNullOrEmpty(path) ? Path.Combine(AssemblyDirectory, "Family") : path;
            }
        }

        /// <summary>Folder of the family preview images, "FamilyImage" beside this assembly.</summary>
        public static string FamilyImageLocation => Path.Combine(AssemblyDirectory, "FamilyImage");

        private static string AssemblyDirectory => Path.GetDirectoryName(typeof(Product).Assembly.Location);
    }
    // Fitting family names of one duct shape; an empty name means "not set".
    public class DuctFittingNames
    {
        public string Elbow = "", Tee = "", Cross = "", TakeOff = "", Transition = "", TYDF = "";
    }
    public class DuctFittingSet
    {
        public DuctFittingNames RectFitting { get; set; } = new DuctFittingNames();
        public DuctFittingNames RoundFitting { get; set; } = new DuctFittingNames();
    }
}
namespace WelviVio.DataModel
{
    public class AutoConnectParameter
    {
        public ElementId ElementId { get; set; }
        public int IndexOfDuct { get; set; }
        public int IndexOfElement { get; set; }
        public LocationPoint LocationPoint { get; set; }
        public int PositionFlag { get; set; }
        public XYZ VectorToDuct { get; set; }
    }
    /// <summary>
    /// Finds duct fitting families in the family folder (version folder, "风管管件", name.rfa)
    /// and loads them into a document.
    /// </summary>
    public class HVACDataReader
    {
        public HVACDataReader(Document doc) { }

        public HYFamilyLibDataManager.DbFamily GetFamilyByName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            string path = Path.Combine(WelviVio.LIB.Product.FamilyLocation, WelviVio.Revit.RevitVersion.Version, "风管管件", name + ".rfa");
            return File.Exists(path) ? new HYFamilyLibDataManager.DbFamily(name, path) : null;
        }

        public FamilySymbol FamilyLoad(HYFamilyLibDataManager.DbFamily family, Document doc)
        {
            if (family == null || doc == null)
            {
                return null;
            }
            // A family already in the document is used as it is.
            foreach (Element element in WelviVio.Revit.HYElementFilter.GetElementByCategory(doc, typeof(FamilySymbol), BuiltInCategory.OST_DuctFitting))
            {
                FamilySymbol symbol = element as FamilySymbol;
                if (symbol != null && symbol.Family != null && symbol.Family.Name == family.Name)
                {
                    return symbol;
                }
            }
            Family loaded;
            if (!doc.LoadFamily(family.FilePath, out loaded) || loaded == null)
            {
                return null;
            }
            return WelviVio.Revit.RevitElementExtension.GetSymbols(loaded).FirstOrDefault();
        }
    }
    /// <summary>User settings of the duct connection commands.</summary>
    public class HVACUserSetting
    {
        // Empty: the middle duct of a back connection runs at DuctConnBackAngle with two elbows.
        public string DuctConnBackIsLength { get; set; } = "";
        // Degrees.
        public string DuctConnBackAngle { get; set; } = "45";
        // Elbow radius factor ("弯管半径系数").
        public string DuctConnBackCurvature { get; set; } = "1";
        public WelviVio.LIB.DuctFittingSet DuctFittingSet { get; set; } = new WelviVio.LIB.DuctFittingSet();

        public string GetDuctConnBackAngle() => DuctConnBackAngle;
        public string GetDuctConnBackCurvature() => DuctConnBackCurvature;
        public string GetDuctConnBackIsLength() => DuctConnBackIsLength;
        public WelviVio.LIB.DuctFittingSet GetDuctFittingSetText() => DuctFittingSet;
    }
    public class SpaceFamilyDataReader { }
}
namespace HYFamilyLibDataManager
{
    /// <summary>A family of the family library: its name and file.</summary>
    public class DbFamily
    {
        public DbFamily(string name, string filePath)
        {
            Name = name;
            FilePath = filePath;
        }

        public string Name { get; }
        public string FilePath { get; }
    }
    public static class DbGeometry
    {
        private const double Tolerance = 0.0001;

        // a < b by more than the tolerance.
        public static bool LessThan(double a, double b) => a < b - Tolerance;
    }
}
