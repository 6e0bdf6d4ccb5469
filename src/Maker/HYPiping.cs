// The maker's duct/pipe wrapper (WelviVio.Revit.HYPiping<T>), written from its callers.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;

namespace WelviVio.Revit
{
    // NAME UNKNOWN: type of HYPiping.StartConnector / EndConnector
    public class HYPipeConnector
    {
        public Connector Connector => null;
        public XYZ Origin => null;
        public XYZ Direction => null;
    }
    // NAME UNKNOWN: return type of HYPiping.GetConnectorPipingSystemType()
    public class HYPipingSystemTypeInfo
    {
        public DuctSystemType ductSystemType;
    }

    public class HYPiping<T> where T : MEPCurve
    {
        public HYPiping(T piping) { }
        public HYPiping(T piping, XYZ globalPoint) { }
        public T Piping => null;
        public HYPipeConnector StartConnector => null;
        public HYPipeConnector EndConnector => null;
        public XYZ GlobalPoint => null;
        public ConnectorProfileType Shape => ConnectorProfileType.Invalid;
        public bool FlagNest { get; set; }

        public bool BeRotateDuct(Element element) => false;
        public bool ChangeFirstCross(FamilySymbol fs) => false;
        public bool ChangeFirstElbow(FamilySymbol fs) => false;
        public bool ChangeFirstTYDF(FamilySymbol fs) => false;
        public bool ChangeFirstTakeOff(FamilySymbol fs) => false;
        public bool ChangeFirstTee(FamilySymbol fs) => false;
        public bool ChangeFirstTransition(FamilySymbol fs) => false;
        public int CheckConnLocation(Connector c1, Connector c2) => 0;
        public int CheckDuctsRelation(T p1, T p2) => 0;
        public bool CheckFirstCross(string name) => false;
        public bool CheckFirstCrossIsNull() => false;
        public bool CheckFirstElbow(string name) => false;
        public bool CheckFirstElbowIsNull() => false;
        public bool CheckFirstTakeOff(string name) => false;
        public bool CheckFirstTee(string name) => false;
        public bool CheckFirstTeeIsNull() => false;
        public bool CheckFirstTransition(string name) => false;
        public bool CheckFirstTransitionIsNull() => false;
        public void Combine(T other) { }
        public void Extend(Connector conn) { }
        public T Extend(XYZ start, XYZ end) => null;
        public Connector GetAppropriateConnector(XYZ point) => null;
        public IList<Connector> GetAppropriateConnector(T other) => null;
        public Connector GetCloseConnector(XYZ point, bool isFarthest = false) => null;
        public HYPipingSystemTypeInfo GetConnectorPipingSystemType() => null;
        public XYZ GetDefferentPlaneInstersection(T other) => null;
        public XYZ GetDefPlaneInterPoint(MEPCurve other) => null;
        public double GetDiameter() => 0;
        public double GetDistance(T other) => 0;
        public Connector GetDistanceConnector(XYZ point) => null;
        public double GetDuctWidthOrHeight(int index = 0) => 0;
        public double GetHeightOrDiameter() => 0;
        public XYZ GetLineProject(XYZ point) => null;
        public Curve GetLocationCurve() => null;
        public double GetMepWidthOrHeight(int index) => 0;
        public Connector GetNearConnectorToPoint(XYZ point) => null;
        public double GetOffSet() => 0;
        public XYZ GetProject(XYZ point, bool unbound = false) => null;
        public ElementId GetSystemElementId() => null;
        public double GetWeightOrDiameter() => 0;
        public double GetXAxisAngle() => 0;
        public XYZ IntersectionPoint(T other, bool Z = false) => null;
        public bool IsIntersection(T other) => false;
        public bool IsParallel(T other) => false;
        public bool IsPipingOnLine(T other) => false;
        public bool IsPointOnPipingCurve(XYZ point, double tolerance = 0.0001) => false;
        public bool IsRect() => false;
        public bool IsXAxis() => false;
        public bool IsXYParallel(T other) => false;
        public bool IsYAxis() => false;
        public bool IsZAxis() => false;
        public void Rotate(double angle) { }
        public void Rotate90() { }
        public List<T> Separate(XYZ point) => null;
    }
}
