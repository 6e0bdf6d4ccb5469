// The maker's string table, constants, settings and small helpers, written from their callers.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;

namespace StringLookup
{
    public static class StringTable
    {
        public static string GetString(int id) => null;
        public static string GetName(int id) => null;
        public static string X2K0jxwlr4(int id) => null;
    }
}
namespace WelviVio
{
    public static class Prompts
    {
        public static string 风口连接失败 => null;
        public static string 垂直风管直径小于末端风口尺寸 => null;
        public static string 连接检测出终端与该管道的垂直距离为 => null;
    }
}
namespace WelviVio.Revit.RevitUI
{
    public static class MyMsgBox { }
}
namespace WelviVio.Public
{
    public class ConnectDuctsByFitting
    {
        public bool IsConnecteddByCross(IList<Duct> ducts, IList<XYZ> points, List<string> fittingNames, ref string message) => false;
        public bool IsConnecteddByRoundAngleTee(IList<Duct> ducts, IList<XYZ> points, List<string> fittingNames, ref string message) => false;
        public bool IsConnecteddByRoundAngleTee(IList<Duct> ducts, IList<XYZ> points, string fittingName, ref string message, ref FamilyInstance tee, int alignType, bool isDefault) => false;
        public bool IsConnecteddByRoundAngleTee(IList<Duct> ducts, IList<XYZ> points, string fittingName, ref string message, int alignType, bool isDefault) => false;
        public bool IsConnecteddByYShapeTee(IList<Duct> ducts, IList<XYZ> points, List<string> fittingNames, ref string message) => false;
    }
    public enum RectFrom { DAZD, HD, HX }
    public enum DuctType { Round, Rect }
}
namespace WelviVio.LIB
{
    public static class Product
    {
        public static string FamilyLocation => null;
        public static string FamilyImageLocation => null;
    }
    // NAME UNKNOWN: type of DuctFittingSet.RectFitting / RoundFitting
    public class DuctFittingNames
    {
        public string Elbow, Tee, Cross, TakeOff, Transition, TYDF;
    }
    public class DuctFittingSet
    {
        public DuctFittingNames RectFitting => null;
        public DuctFittingNames RoundFitting => null;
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
    public class HVACDataReader
    {
        public HVACDataReader(Document doc) { }
        public HYFamilyLibDataManager.DbFamily GetFamilyByName(string name) => null;
        public FamilySymbol FamilyLoad(HYFamilyLibDataManager.DbFamily family, Document doc) => null;
    }
    public class HVACUserSetting
    {
        public string GetDuctConnBackAngle() => null;
        public string GetDuctConnBackCurvature() => null;
        public string GetDuctConnBackIsLength() => null;
        public WelviVio.LIB.DuctFittingSet GetDuctFittingSetText() => null;
    }
    public class SpaceFamilyDataReader { }
}
namespace HYFamilyLibDataManager
{
    public class DbFamily { }
    public static class DbGeometry
    {
        public static bool LessThan(double a, double b) => false;
    }
}
