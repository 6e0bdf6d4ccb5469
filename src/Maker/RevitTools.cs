// The maker's geometry and model helpers (WelviVio.Revit), written from their callers.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;

namespace WelviVio.Revit
{

    public class HYLine
    {
        public HYLine(XYZ start, XYZ end) { }
        public HYLine(Line line) { }
        public Line Line => null;
        public XYZ EndPoint => null;
        public double GetDistance(XYZ point) => 0;
        public XYZ GetProject(XYZ point) => null;
        public XYZ IntersectionPoint(Line line) => null;
        public XYZ IntersectionPoint(Line line, double tolerance) => null;
        public bool IsLineOnLine(Line line) => false;
        public bool IsParallel(Line line, double tolerance) => false;
        public bool IsPointOnCurveLine(XYZ point) => false;
        public bool IsPointOnLine(XYZ point) => false;
        public bool IsPointOnLineExtension(XYZ point) => false;
        public bool IsVertical(Line line) => false;
        public void MakeUnBound() { }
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
        public static void ChangeDuctLine(ref Duct duct, XYZ point) { }
        public static Connector GetConnectConnector(Connector connector) => null;
        public static List<Connector> GetConnectorAll(Element element) => null;
        public static List<Connector> GetConnectorEnd(Element element) => null;
        public static string GetConnectorSharpName(Connector connector) => null;
        public static Element GetContainNameElement(ICollection<Element> elements, string name) => null;
        public static XYZ GetDLineP(XYZ start1, XYZ end1, XYZ start2, XYZ end2) => null;
        public static double GetDuctHeightorDiameter(Duct duct) => 0;
        public static double GetDuctWidthorDiameter(Duct duct) => 0;
        public static List<Connector> GetElementAllConnector(Element element) => null;
        public static Connector GetElementConnector(Domain domain, Element element) => null;
        public static List<Connector> GetElementConnector(Element element, Domain domain) => null;
        public static XYZ GetElementCurve(Element element, int index) => null;
        public static Connector GetElementUnConnector(Element element) => null;
        public static FamilySymbol GetFamilySymbol(string name, Document doc) => null;
        public static FamilySymbol GetFamilySymbolByName(string familyName, string symbolName, Document doc, ref string message) => null;
        public static Level GetLevelClose(Level level, XYZ point, Document doc) => null;
        public static XYZ GetLoctaionPoint(Element element) => null;
        public static double GetTwoVectorAngle(XYZ v1, XYZ v2, XYZ normal) => 0;
        public static XYZ GetXYZByDistance(XYZ start, XYZ end, double distance) => null;
        public static bool IsConnectSameDirection(Connector c1, Connector c2) => false;
        public static bool IsRiserDuct(Duct duct) => false;
        public static Duct NewDuct(Duct template, XYZ start, XYZ end) => null;
        public static XYZ SetZToSpecValue(XYZ point, double z) => null;
        public static XYZ SetZToZero(XYZ point) => null;
        public static double getDuctWidth(Duct duct) => 0;
    }

    public class HYRotateFamilyInstance
    {
        public void MirrorFamilyInstance(FamilyInstance fi, XYZ basisZ, XYZ basisY, XYZ origin) { }
        public void MoveElem(XYZ vector, FamilyInstance fi) { }
        public void MoveElem(FamilyInstance fi, XYZ vector) { }
        public void MoveElement(XYZ vector, Element element) { }
        public void MoveFamilyInstance(FamilyInstance fi, XYZ vector) { }
        public void MovePiping(MEPCurve piping) { }
        public void MovePiping(FamilyInstance fi, XYZ vector) { }
        public void RotateElem(FamilyInstance fi, XYZ point, XYZ axisDir, double angleDeg) { }
        public void RotateElem(Document doc, FamilyInstance fi, double angleDeg) { }
    }

    public class ConnectHelper
    {
        public static int CheckPositionBetweenElement(Connector terminalConn, Connector ductConn) => 0;
        public static int CheckTerminalLocation(Connector terminalConn, Connector ductConn) => 0;
        public static void RotateTerminal(Connector terminalConn) { }
        public void AlignElement(XYZ start, XYZ end, List<Element> elements) { }
        public void AlignElement(XYZ start, XYZ end, Element element) { }
        public IList<Connector> GetDuctConnector(Duct duct) => null;
        public IList<Connector> GetDuctConnectorEnd(Duct duct) => null;
        public IList<Connector> GetFlexDuctConnectorEnd(FlexDuct duct) => null;
        public Connector GetHYElementConnector(FamilyInstance fi) => null;
        public IList<Connector> GetHYElementConnector(FamilyInstance fi, Domain domain) => null;
        public Connector GetNearConnector(FamilyInstance fi, Connector connector) => null;
        public Duct GetProjectOnDuct(Duct duct, Element element, double tolerance) => null;
        public Connector GetTeeMainConnector(FamilyInstance tee) => null;
        public Connector GetTeeOutConnector(FamilyInstance tee, XYZ mainDirection) => null;
        public Connector GetTeeSideConnector(FamilyInstance tee, XYZ mainDirection) => null;
        public IList<WelviVio.DataModel.AutoConnectParameter> InitHYElement(Duct duct, IList<Element> terminals) => null;
        public bool IsElementAlign(IList<WelviVio.DataModel.AutoConnectParameter> list) => false;
        public bool IsSupportConnect(Connector c1, Connector c2) => false;
        public IList<Element> LayFamilyInstance(List<XYZ> points, FamilySymbol symbol, Level level, StructuralType structuralType, Document doc) => null;
        public IList<WelviVio.DataModel.AutoConnectParameter> OrderByDistanceOfEnd(XYZ start, XYZ end, IList<WelviVio.DataModel.AutoConnectParameter> list) => null;
        public IList<WelviVio.DataModel.AutoConnectParameter> OrderByOfVector(IList<WelviVio.DataModel.AutoConnectParameter> list) => null;
        public IList<WelviVio.DataModel.AutoConnectParameter> PositionAssign(IList<WelviVio.DataModel.AutoConnectParameter> list, XYZ start, XYZ end) => null;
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
        public static void ActivateFamilySymbol(this FamilySymbol symbol) { }
        public static string GetELBOWFittingName() => null;
        public static string GetTHREEFittingName() => null;
        public static string GetTakeOffFittingPath() => null;
        public static IList<RoutingPreferenceRule> GetSegmentRuleFitting(DuctType ductType, int groupIndex) => null;
        public static void SetSegmentRuleFitting(DuctType ductType, int groupIndex, IList<RoutingPreferenceRule> rules) { }
    }
    public static class UnitConvert
    {
        public static double CovertToAPI(double value, DisplayUnitType unit) => 0;
        public static double CovertFromAPI(DisplayUnitType unit, double value) => 0;
    }
    public static class HYElementFilter
    {
        public static List<Element> GetElementByCategory(Document doc, BuiltInCategory category) => null;
        public static List<Element> GetElementByCategory(Document doc, Type type, BuiltInCategory category) => null;
        public static List<Element> GetElementsOfType(Document doc, Type type, BuiltInCategory category) => null;
    }
    public class HYSystemElementFilter
    {
        public HYSystemElementFilter(Document doc) { }
        public IList<Element> GetAllDuctFitting() => null;
        public Element GetNewDuctFitting(IList<Element> before, IList<Element> after) => null;
    }
    public static class RevitVersion
    {
        public static string Version => null;
        public static string GetVersionNumber(Document doc) => null;
    }
    public static class RevitDocumentExtension
    {
        public static Line CreatHYLine(this Document doc, XYZ origin, XYZ direction, bool bound) => null;
        public static void DeleteElement(this Document doc, Element element) { }
        public static Element GetElementById(this Document doc, ElementId id) => null;
        public static XYZ GetHYEndPoint(this Curve curve, int index) => null;
    }
    public static class RevitElementExtension
    {
        public static Connector GetConnectedConnector(this Connector connector) => null;
        public static Connector GetFarestConnector(this IList<Connector> connectors, XYZ point) => null;
        public static Connector GetNearestConnector(this IList<Connector> connectors, XYZ point) => null;
        public static Parameter GetParameter(this Element element, string name) => null;
        public static Parameter GetParameter(this Element element, BuiltInParameter bip) => null;
        public static Level GetHYLevel(this Element element) => null;
        public static IList<Connector> GetConnectors(this Element element) => null;
        public static IEnumerable<FamilySymbol> GetSymbols(this Family family) => null;
        public static bool IsEmpty<T>(this IEnumerable<T> source) => true;
    }
}
namespace WelviVio.Revit.RevitExtension
{
    public static class HYLineEx
    {
        public static Line HYGetBound(this XYZ start, XYZ end) => null;
    }
}
