/*
 * Connects air terminals and side-mounted terminals to a main duct through the Revit API by
 * building short branch ducts and joining them with takeoff, elbow or transition fittings. Both
 * DuctConnectAirTerminalTakeOff overloads follow the same path: refuse an outlet whose connector
 * is missing or already connected, refuse a branch that would overlap the main duct, then try a
 * directly aligned takeoff, then a takeoff where the outlet line meets the main duct line, and
 * finally a two-segment route joined by an elbow. The overload that takes alignType also passes it
 * to SetConnectOffset once a route is built. The DuctConnSideTerminalTakeOff overloads choose a
 * connection helper from connType. GetOrLoadFamilySymbol finds a duct fitting family by name in
 * the document, or loads it from the product family folder. Every step changes the document, so
 * callers must run these methods inside an open Revit transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using WelviVio.LIB;
using WelviVio.Revit;
using WelviVio.Revit.RevitExtension;
using System;
using System.Collections.Generic;
using System.IO;

namespace WelviVio.HVAC
{
    public partial class HYDuctConnect
    {
        /// <summary>
        /// This connects an air terminal to a duct with a takeoff and, on the aligned and elbow
        /// paths, finishes with CreateDuctToCurveByAlignType using alignType. It returns false with
        /// connMSG set when the outlet has no free connector, the branch would overlap, or no route
        /// fits. Exceptions from Revit calls are rethrown to the caller.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool DuctConnectAirTerminalTakeOff(Duct duct, FamilyInstance airTerminal, ref string connMSG, int alignType)
        {
            // flag stays false until one of the three routes finishes, and result is then taken
            // from it, so a failed route search still returns false.
            bool flag = false;
            bool result;
            try
            {
                Document document = duct.Document;
                // GetValidConnector picks the outlet connector the branch attaches to, and its
                // Origin is the outlet end of every route below.
                Connector validConnector = this.GetValidConnector(airTerminal);
                if (validConnector == null || validConnector.IsConnected)
                {
                    // This is the refusal message for an outlet with no duct connector or one
                    // that is already connected.
                    connMSG = "风口已连接！取消操作。";
                    result = false;
                }
                else
                {
                    // list[0] is the outlet connector origin and list[1] is an offset point from
                    // GetConnectorOffsetPoint; together they define the outlet line used for the
                    // overlap test, the intersection and the elbow route search.
                    IList<XYZ> list = new List<XYZ>();
                    list.Add(validConnector.Origin);
                    list.Add(this.GetConnectorOffsetPoint(validConnector));
                    HYPiping<Duct> hypiping = new HYPiping<Duct>(duct);
                    // The overlap test runs only when both the duct and the terminal expose a
                    // diameter parameter and the two values differ; equal values, or a missing
                    // parameter on either element, go straight to routing.
                    if (duct.GetParameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM) != null && airTerminal.GetParameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM) != null && duct.GetParameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM).AsDouble() != airTerminal.GetParameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM).AsDouble())
                    {
                        XYZ dlineP = HYRevitTools.GetDLineP(list[0], list[1], hypiping.StartConnector.Origin, hypiping.EndConnector.Origin);
                        // GetDLineP is called once with each line as the first pair, and the two
                        // results are compared; a gap smaller than the main duct diameter counts
                        // as overlap and the connection is refused.
                        if (HYRevitTools.GetDLineP(hypiping.StartConnector.Origin, hypiping.EndConnector.Origin, list[0], list[1]).DistanceTo(dlineP) < hypiping.GetDiameter())
                        {
                            connMSG = "风管与风口重叠！取消操作。";
                            return false;
                        }
                    }
                    // Both segments are made unbound so IntersectCurves can report a crossing
                    // beyond their end points; as bound segments they would only meet if the
                    // crossing lay inside both. A null intersection leaves the elbow route as the
                    // last option.
                    Curve curve = list[0].HYGetBound(list[1]);
                    Curve curve2 = hypiping.StartConnector.Origin.HYGetBound(hypiping.EndConnector.Origin);
                    curve.MakeUnbound();
                    curve2.MakeUnbound();
                    XYZ intersection = this.IntersectCurves(curve, curve2);
                    // The routes are tried in a fixed order: the aligned takeoff first, the
                    // intersection takeoff only if TryAlignTakeOffToDuct returns false, and the
                    // elbow route only if the intersection is null as well.
                    if (this.TryAlignTakeOffToDuct(duct, validConnector))
                    {
                        bool flag2 = false;
                        // Looks for a duct fitting symbol already in the document whose family
                        // name is 四通; the first match is used.
                        List<Element> elementByCategory = HYElementFilter.GetElementByCategory(document, typeof(FamilySymbol), BuiltInCategory.OST_DuctFitting);
                        FamilySymbol takeOffFitting = null;
                        using (List<Element>.Enumerator enumerator = elementByCategory.GetEnumerator())
                        {
                            while (enumerator.MoveNext())
                            {
                                if (((Element)(enumerator.Current as FamilySymbol).Family).Name == "四通")
                                {
                                    flag2 = true;
                                    takeOffFitting = (enumerator.Current as FamilySymbol);
                                    break;
                                }
                            }
                        }
                        // When no such family is loaded, the .rfa file of the same name is loaded
                        // from the takeoff fitting folder and its first non-null symbol is used;
                        // if the load fails, takeOffFitting stays null.
                        if (!flag2)
                        {
                            Family family = null;
                            if (document.LoadFamily(UnifiedModified.GetTakeOffFittingPath() + "\\四通.rfa", out family))
                            {
                                using (IEnumerator<FamilySymbol> enumerator2 = family.GetSymbols().GetEnumerator())
                                {
                                    while (enumerator2.MoveNext())
                                    {
                                        FamilySymbol familySymbol = enumerator2.Current;
                                        if (familySymbol != null)
                                        {
                                            takeOffFitting = familySymbol;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        // The first takeoff of the main duct is replaced only when
                        // CheckFirstTakeOff says it is not already 四通, so repeated calls leave it
                        // unchanged.
                        if (!hypiping.CheckFirstTakeOff("四通"))
                        {
                            hypiping.ChangeFirstTakeOff(takeOffFitting);
                        }
                        // end is the far point of the temporary branch, computed with the -1
                        // argument rather than the default call used for list[1].
                        XYZ end = this.GetConnectorOffsetPoint(validConnector, -1);
                        // The temporary branch exists only to supply a connector for
                        // NewTakeoffFitting. The fitting is created and the branch aligned before
                        // the branch is deleted, and the fitting's free end is then joined straight
                        // to the outlet.
                        Duct duct2 = this.CreateAndConnectDuct(end, validConnector, hypiping);
                        HYPiping<Duct> hypiping2 = new HYPiping<Duct>(duct2);
                        // The fitting returned by NewTakeoffFitting is kept, because its connector
                        // and symbol still have to be set after the branch it was built from is
                        // deleted.
                        FamilyInstance familyInstance = document.Create.NewTakeoffFitting(hypiping2.GetAppropriateConnector(validConnector.Origin), hypiping.Piping);
                        // SetConnectOffset needs the branch, so it runs before the branch is
                        // deleted.
                        this.SetConnectOffset(hypiping.Piping, duct2, alignType);
                        document.DeleteElement(duct2);
                        HYRevitTools.GetElementUnConnector(familyInstance).ConnectTo(validConnector);
                        // The symbol is set only after the fitting is joined to the outlet, and
                        // Regenerate then brings the fitting geometry up to date for that type.
                        familyInstance.Symbol = takeOffFitting;
                        document.Regenerate();
                        flag = true;
                    }
                    else if (intersection != null)
                    {
                        // In this route the branch runs from the intersection on the main duct
                        // line to the outlet connector.
                        Duct duct3 = this.CreateAndConnectDuct(intersection, validConnector, hypiping);
                        HYPiping<Duct> hypiping3 = new HYPiping<Duct>(duct3);
                        if (!hypiping.IsYAxis())
                        {
                            hypiping.GetXAxisAngle();
                        }
                        // The takeoff is placed on the branch connector picked for the
                        // intersection point, which is the end that lies on the main duct.
                        document.Create.NewTakeoffFitting(hypiping3.GetAppropriateConnector(intersection), hypiping.Piping);
                        document.Regenerate();
                        // Regenerate runs first here, so SetConnectOffset works on a branch
                        // already joined to its takeoff.
                        this.SetConnectOffset(hypiping.Piping, duct3, alignType);
                        flag = true;
                    }
                    else
                    {
                        // num is passed by ref and must come back as 1, with at least two points
                        // returned, for this route to run. Point 1 is the corner of the route and
                        // point 0 is where it meets the main duct.
                        int num = 1;
                        IList<XYZ> verticalMiddleAxisIntersectPoints = this.GetIntersectionPoints(list[0], list[1], hypiping, ref num);
                        if (num == 1 && verticalMiddleAxisIntersectPoints != null && verticalMiddleAxisIntersectPoints.Count > 1)
                        {
                            Duct duct4 = null;
                            Duct duct5 = null;
                            // Round outlets get ducts made with Duct.Create and a round duct type;
                            // other shapes copy the main duct through CreateAndConnectDuct and
                            // NewDuct.
                            if (validConnector.Shape == ConnectorProfileType.Round)
                            {
                                // System type, duct type and level come from the main duct;
                                // defaultDuctTypeId keeps the main duct's own type unless a round
                                // type is found below.
                                ElementId typeId = duct.GetParameter(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM).AsElementId();
                                ElementId defaultDuctTypeId = duct.GetParameter(BuiltInParameter.ELEM_TYPE_PARAM).AsElementId();
                                ElementId levelId = duct.GetParameter(BuiltInParameter.RBS_START_LEVEL_PARAM).AsElementId();
                                ElementClassFilter filter = new ElementClassFilter(typeof(DuctType));
                                foreach (Element current in new FilteredElementCollector(document).WherePasses(filter))
                                {
                                    DuctType ductType = (DuctType)current;
                                    string text = ductType.FamilyName + ":" + ductType.Name;
                                    // The first duct type whose "family:type" name contains 圆 and
                                    // does not contain 椭 replaces the default type.
                                    if (text.Contains("圆") && !text.Contains("椭"))
                                    {
                                        defaultDuctTypeId = ductType.Id;
                                        break;
                                    }
                                }
                                // duct5 runs from the outlet to the corner and duct4 from the
                                // corner to the main duct; both are sized from the outlet
                                // connector.
                                duct5 = Duct.Create(document, typeId, defaultDuctTypeId, levelId, validConnector.Origin, verticalMiddleAxisIntersectPoints[1]);
                                this.SetDuctSizeFromConnector(validConnector, duct5, false);
                                duct4 = Duct.Create(document, typeId, defaultDuctTypeId, levelId, verticalMiddleAxisIntersectPoints[1], verticalMiddleAxisIntersectPoints[0]);
                                this.SetDuctSizeFromConnector(validConnector, duct4, false);
                                Connector nearConnectorToPoint = new HYPiping<Duct>(duct5).GetNearConnectorToPoint(validConnector.Origin);
                                // Nothing else in this branch joins the new segment to the outlet,
                                // so the duct5 connector nearest the outlet is connected here.
                                validConnector.ConnectTo(nearConnectorToPoint);
                            }
                            else
                            {
                                duct5 = this.CreateAndConnectDuct(verticalMiddleAxisIntersectPoints[1], validConnector, hypiping);
                                this.SetDuctSizeFromConnector(validConnector, duct5, false);
                                duct4 = HYRevitTools.NewDuct(hypiping.Piping, verticalMiddleAxisIntersectPoints[1], verticalMiddleAxisIntersectPoints[0]);
                                this.SetDuctSizeFromConnector(validConnector, duct4, false);
                            }
                            // Regenerate runs before the ducts are wrapped, so their connector
                            // positions are up to date for rotation and fitting placement.
                            document.Regenerate();
                            HYPiping<Duct> hypiping4 = new HYPiping<Duct>(duct5);
                            HYPiping<Duct> hypiping5 = new HYPiping<Duct>(duct4);
                            // When the main duct is not along the Y axis, the outlet segment is
                            // rotated by π/2 minus the duct's X-axis angle; for example, an angle
                            // of π/6 gives a rotation of π/3.
                            if (!hypiping.IsYAxis())
                            {
                                double num2 = hypiping.GetXAxisAngle();
                                hypiping4.Rotate(Math.PI / 2 - num2);
                            }
                            // The elbow joins the two segments at the corner point.
                            this.ConnectDuctsWithElbow(hypiping4, hypiping5, verticalMiddleAxisIntersectPoints[1], document);
                            // The main duct type's segment fitting rules for the value 6 are saved
                            // here and written back after the takeoff is placed, so changes made
                            // while placing the takeoff do not stay.
                            IList<RoutingPreferenceRule> segmentRuleFitting = UnifiedModified.GetSegmentRuleFitting(hypiping.Piping.DuctType, 6);
                            if (hypiping5.Shape == ConnectorProfileType.Round)
                            {
                                // Round segments use a takeoff helper that takes a fitting symbol,
                                // here the 侧连三通 - 圆形 family loaded on demand.
                                FamilySymbol symbol = this.GetOrLoadFamilySymbol(document, "侧连三通 - 圆形");
                                IList<Duct> list2 = new List<Duct>();
                                list2.Add(hypiping.Piping);
                                list2.Add(duct4);
                                IList<XYZ> list3 = new List<XYZ>();
                                list3.Add(hypiping.StartConnector.Origin);
                                list3.Add(hypiping5.StartConnector.Origin);
                                string empty = string.Empty;
                                // The list pairs each duct with a point on it: the main duct with
                                // its start origin and duct4 with its start origin. The helper's
                                // message is written to a local and discarded.
                                NewTakeOffFitting(list2, list3, symbol, ref empty);
                            }
                            else
                            {
                                // Rectangular segments get a standard takeoff on the duct4
                                // connector picked for the point on the main duct.
                                document.Create.NewTakeoffFitting(hypiping5.GetAppropriateConnector(verticalMiddleAxisIntersectPoints[0]), hypiping.Piping);
                            }
                            document.Regenerate();
                            // Restores the rules saved before the fittings were placed.
                            UnifiedModified.SetSegmentRuleFitting(hypiping.Piping.DuctType, 6, segmentRuleFitting);
                            this.SetConnectOffset(hypiping.Piping, duct4, alignType);
                            flag = true;
                        }
                        else
                        {
                            // Reached when the route search finds no usable corner, either because
                            // num is not 1 or because fewer than two points came back.
                            connMSG = "风管与风口距离不符合要求";
                            result = false;
                        }
                    }
                    result = flag;
                }
            }
            catch (Exception ex)
            {
                flag = false;
                throw ex;
            }
            return result;
        }

        /// <summary>
        /// Returns the first loaded duct fitting symbol whose family name equals famName. If none
        /// is loaded, it loads famName.rfa from the duct fitting folder for the current Revit
        /// version under the product family location and takes that family's first non-null symbol.
        /// It returns null when the family is neither loaded nor loadable.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private FamilySymbol GetOrLoadFamilySymbol(Document document, string famName)
        {
            bool flag = false;
            List<Element> elementByCategory = HYElementFilter.GetElementByCategory(document, typeof(FamilySymbol), BuiltInCategory.OST_DuctFitting);
            FamilySymbol familySymbol = null;
            using (List<Element>.Enumerator enumerator = elementByCategory.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    if (((Element)(enumerator.Current as FamilySymbol).Family).Name == famName)
                    {
                        flag = true;
                        familySymbol = (enumerator.Current as FamilySymbol);
                        break;
                    }
                }
            }
            if (!flag)
            {
                Family family = null;
                // Path.Combine joins the product family location, the Revit version folder, the
                // fitting folder and the file name into one path.
                string text = Path.Combine(new string[]
                {
                    Product.FamilyLocation,
                    RevitVersion.Version,
                    "风管管件",
                    string.Format("{0}.rfa", famName)
                });
                if (document.LoadFamily(text, out family))
                {
                    using (IEnumerator<FamilySymbol> enumerator2 = family.GetSymbols().GetEnumerator())
                    {
                        while (enumerator2.MoveNext())
                        {
                            FamilySymbol familySymbol2 = enumerator2.Current;
                            if (familySymbol2 != null)
                            {
                                familySymbol = familySymbol2;
                                break;
                            }
                        }
                    }
                }
            }
            return familySymbol;
        }

        /// <summary>
        /// Same checks and route order as the overload with alignType, but no offset alignment is
        /// applied. Branches are created with NewDuct and joined to the outlet through
        /// ConnectNearConnector, and the elbow route builds the elbow directly instead of calling
        /// ConnectDuctsWithElbow.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool DuctConnectAirTerminalTakeOff(Duct duct, FamilyInstance airTerminal, ref string connMSG)
        {
            bool flag = false;
            bool result;
            try
            {
                Document document = duct.Document;
                Connector validConnector = this.GetValidConnector(airTerminal);
                if (validConnector == null || validConnector.IsConnected)
                {
                    connMSG = "风口已连接！取消操作。";
                    result = false;
                }
                else
                {
                    IList<XYZ> list = new List<XYZ>();
                    list.Add(validConnector.Origin);
                    list.Add(this.GetConnectorOffsetPoint(validConnector));
                    HYPiping<Duct> hypiping = new HYPiping<Duct>(duct);
                    if (duct.GetParameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM) != null && airTerminal.GetParameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM) != null && duct.GetParameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM).AsDouble() != airTerminal.GetParameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM).AsDouble())
                    {
                        XYZ dlineP = HYRevitTools.GetDLineP(list[0], list[1], hypiping.StartConnector.Origin, hypiping.EndConnector.Origin);
                        if (HYRevitTools.GetDLineP(hypiping.StartConnector.Origin, hypiping.EndConnector.Origin, list[0], list[1]).DistanceTo(dlineP) < hypiping.GetDiameter())
                        {
                            connMSG = "风管与风口重叠！取消操作。";
                            return false;
                        }
                    }
                    Curve curve = list[0].HYGetBound(list[1]);
                    Curve curve2 = hypiping.StartConnector.Origin.HYGetBound(hypiping.EndConnector.Origin);
                    curve.MakeUnbound();
                    curve2.MakeUnbound();
                    XYZ intersection = this.IntersectCurves(curve, curve2);
                    if (this.TryAlignTakeOffToDuct(duct, validConnector))
                    {
                        bool flag2 = false;
                        List<Element> elementByCategory = HYElementFilter.GetElementByCategory(document, typeof(FamilySymbol), BuiltInCategory.OST_DuctFitting);
                        FamilySymbol takeOffFitting = null;
                        using (List<Element>.Enumerator enumerator = elementByCategory.GetEnumerator())
                        {
                            while (enumerator.MoveNext())
                            {
                                if (((Element)(enumerator.Current as FamilySymbol).Family).Name == "四通")
                                {
                                    flag2 = true;
                                    takeOffFitting = (enumerator.Current as FamilySymbol);
                                    break;
                                }
                            }
                        }
                        if (!flag2)
                        {
                            Family family = null;
                            if (document.LoadFamily(UnifiedModified.GetTakeOffFittingPath() + "\\四通.rfa", out family))
                            {
                                using (IEnumerator<FamilySymbol> enumerator2 = family.GetSymbols().GetEnumerator())
                                {
                                    while (enumerator2.MoveNext())
                                    {
                                        FamilySymbol familySymbol = enumerator2.Current;
                                        if (familySymbol != null)
                                        {
                                            takeOffFitting = familySymbol;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        if (!hypiping.CheckFirstTakeOff("四通"))
                        {
                            hypiping.ChangeFirstTakeOff(takeOffFitting);
                        }
                        XYZ end = this.GetConnectorOffsetPoint(validConnector, -1);
                        // The temporary branch copies the main duct's settings through NewDuct, is
                        // sized from the outlet connector, and is regenerated before
                        // ConnectNearConnector so its connectors exist at their final positions.
                        Duct duct2 = HYRevitTools.NewDuct(hypiping.Piping, end, validConnector.Origin);
                        this.SetDuctSizeFromConnector(validConnector, duct2, false);
                        document.Regenerate();
                        this.ConnectNearConnector(validConnector, duct2);
                        HYPiping<Duct> hypiping2 = new HYPiping<Duct>(duct2);
                        FamilyInstance familyInstance = document.Create.NewTakeoffFitting(hypiping2.GetAppropriateConnector(validConnector.Origin), hypiping.Piping);
                        // The branch is deleted once the takeoff exists, leaving the fitting's
                        // free connector to be joined to the outlet directly.
                        document.DeleteElement(duct2);
                        HYRevitTools.GetElementUnConnector(familyInstance).ConnectTo(validConnector);
                        familyInstance.Symbol = takeOffFitting;
                        flag = true;
                    }
                    else if (intersection != null)
                    {
                        // The branch runs from the intersection on the main duct line to the
                        // outlet, and it is connected to the outlet after Regenerate.
                        Duct duct3 = HYRevitTools.NewDuct(hypiping.Piping, intersection, validConnector.Origin);
                        this.SetDuctSizeFromConnector(validConnector, duct3, false);
                        document.Regenerate();
                        this.ConnectNearConnector(validConnector, duct3);
                        HYPiping<Duct> hypiping3 = new HYPiping<Duct>(duct3);
                        // In this overload the branch is rotated by π/2 minus the main duct's
                        // X-axis angle whenever the duct is not along Y.
                        if (!hypiping.IsYAxis())
                        {
                            double num = hypiping.GetXAxisAngle();
                            hypiping3.Rotate(Math.PI / 2 - num);
                        }
                        document.Create.NewTakeoffFitting(hypiping3.GetAppropriateConnector(intersection), hypiping.Piping);
                        flag = true;
                    }
                    else
                    {
                        int num2 = 1;
                        IList<XYZ> verticalMiddleAxisIntersectPoints = this.GetIntersectionPoints(list[0], list[1], hypiping, ref num2);
                        if (num2 == 1 && verticalMiddleAxisIntersectPoints != null && verticalMiddleAxisIntersectPoints.Count > 1)
                        {
                            // duct4 runs from the corner to the outlet and duct5 from the main
                            // duct point to the corner, the reverse of the names used in the
                            // overload with alignType.
                            Duct duct4 = HYRevitTools.NewDuct(hypiping.Piping, verticalMiddleAxisIntersectPoints[1], validConnector.Origin);
                            this.SetDuctSizeFromConnector(validConnector, duct4, false);
                            Duct duct5 = HYRevitTools.NewDuct(hypiping.Piping, verticalMiddleAxisIntersectPoints[0], verticalMiddleAxisIntersectPoints[1]);
                            this.SetDuctSizeFromConnector(validConnector, duct5, false);
                            document.Regenerate();
                            this.ConnectNearConnector(validConnector, duct4);
                            HYPiping<Duct> hypiping4 = new HYPiping<Duct>(duct4);
                            HYPiping<Duct> hypiping5 = new HYPiping<Duct>(duct5);
                            if (!hypiping.IsYAxis())
                            {
                                double num3 = hypiping.GetXAxisAngle();
                                hypiping4.Rotate(Math.PI / 2 - num3);
                            }
                            // A rectangular corner-to-duct segment that lies along the X axis is
                            // turned a quarter turn before the elbow is placed.
                            if (hypiping5.IsXAxis() && hypiping5.IsRect())
                            {
                                hypiping5.Rotate90();
                            }
                            // The elbow joins the connectors of both segments picked for the
                            // corner point, and the takeoff then joins duct5 to the main duct at
                            // point 0.
                            document.Create.NewElbowFitting(hypiping4.GetAppropriateConnector(verticalMiddleAxisIntersectPoints[1]), hypiping5.GetAppropriateConnector(verticalMiddleAxisIntersectPoints[1]));
                            document.Create.NewTakeoffFitting(hypiping5.GetAppropriateConnector(verticalMiddleAxisIntersectPoints[0]), hypiping.Piping);
                            flag = true;
                        }
                        else
                        {
                            connMSG = "风管与风口距离不符合要求";
                            result = false;
                        }
                    }
                    result = flag;
                }
            }
            catch (Exception ex)
            {
                flag = false;
                throw ex;
            }
            return result;
        }

        /// <summary>
        /// Chooses the side terminal connection from connType: 22 and 33 both go to
        /// ConnectDuctWithFitting with isNozzle, and 11 goes to ThreeForkConnect. Any other value
        /// changes nothing and returns false without setting connMSG.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool DuctConnSideTerminalTakeOff(Duct duct, FamilyInstance sideTerminal, ref string connMSG, int connType, bool isNozzle = false)
        {
            bool result = false;
            bool result2;
            try
            {
                Document document = duct.Document;
                // The terminal connector is the HVAC-domain connector from GetElementConnector,
                // not the one from GetValidConnector used for air terminals.
                Connector elementConnector = HYRevitTools.GetElementConnector(Domain.DomainHvac, sideTerminal);
                if (elementConnector == null || elementConnector.IsConnected)
                {
                    connMSG = "风口已连接！取消操作。";
                    result2 = false;
                }
                else
                {
                    HYPiping<Duct> ductDir = new HYPiping<Duct>(duct);
                    if (connType != 22)
                    {
                        if (connType != 33)
                        {
                            if (connType == 11)
                            {
                                this.ThreeForkConnect(sideTerminal, ductDir);
                                result = true;
                            }
                        }
                        else
                        {
                            this.ConnectDuctWithFitting(sideTerminal, ductDir, connType, isNozzle);
                            result = true;
                        }
                    }
                    else
                    {
                        this.ConnectDuctWithFitting(sideTerminal, ductDir, connType, isNozzle);
                        result = true;
                    }
                    result2 = result;
                }
            }
            catch (Exception ex)
            {
                result = false;
                throw ex;
            }
            return result2;
        }

        /// <summary>
        /// Same dispatch as the isNozzle overload, except that 22 and 33 call InsertTakeOffFitting
        /// with nozzleType, and an already connected terminal gets its own refusal message. Any
        /// other connType returns false with connMSG unchanged.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool DuctConnSideTerminalTakeOff(Duct duct, FamilyInstance sideTerminal, ref string connMSG, int connType, int nozzleType)
        {
            bool result = false;
            bool result2;
            try
            {
                Document document = duct.Document;
                Connector elementConnector = HYRevitTools.GetElementConnector(Domain.DomainHvac, sideTerminal);
                if (elementConnector == null || elementConnector.IsConnected)
                {
                    connMSG = "侧滑塞风口已连接！取消操作。";
                    result2 = false;
                }
                else
                {
                    HYPiping<Duct> ductDir = new HYPiping<Duct>(duct);
                    if (connType != 22)
                    {
                        if (connType != 33)
                        {
                            if (connType == 11)
                            {
                                this.ThreeForkConnect(sideTerminal, ductDir);
                                result = true;
                            }
                        }
                        else
                        {
                            this.InsertTakeOffFitting(sideTerminal, ductDir, nozzleType);
                            result = true;
                        }
                    }
                    else
                    {
                        this.InsertTakeOffFitting(sideTerminal, ductDir, nozzleType);
                        result = true;
                    }
                    result2 = result;
                }
            }
            catch (Exception ex)
            {
                result = false;
                throw ex;
            }
            return result2;
        }

        /// <summary>
        /// Joins a side terminal to the nearest connector of the main duct. If the two connectors
        /// already face compatible directions, the terminal is moved onto the duct connector and
        /// connected. Otherwise the terminal is aligned to the duct end's axis, a temporary duct is
        /// used to build a transition fitting, and the terminal is moved onto that fitting's free
        /// connector.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ThreeForkConnect(FamilyInstance sideTerminate, HYPiping<Duct> ductDir)
        {
            Document document = ductDir.Piping.Document;
            Connector elementConnector = HYRevitTools.GetElementConnector(Domain.DomainHvac, sideTerminate);
            // closeConnector is the main duct connector nearest the terminal connector, and both
            // branches below attach the terminal to that end.
            Connector closeConnector = ductDir.GetCloseConnector(elementConnector.Origin, false);
            bool flag = HYRevitTools.IsConnectSameDirection(closeConnector, elementConnector);
            HYRotateFamilyInstance hyrotateFamilyInstance = new HYRotateFamilyInstance();
            if (!flag)
            {
                // The line runs through the duct end along its connector's Z basis and is
                // unbounded, so the projection is valid even beyond the duct end.
                HYLine hyline = new HYLine(closeConnector.Origin, closeConnector.Origin.Add(closeConnector.CoordinateSystem.BasisZ));
                hyline.MakeUnBound();
                // Moving the terminal by the vector to its projection puts its connector on the
                // duct end's axis.
                XYZ xyz = hyline.GetProject(elementConnector.Origin).Subtract(elementConnector.Origin);
                // Both ends of the temporary duct take the Z of the main duct's start connector,
                // so it is level at that height; for example, a terminal at Z 3.2 with a duct
                // start at Z 3.0 gives both points Z 3.0.
                double z = ductDir.StartConnector.Origin.Z;
                hyrotateFamilyInstance.MoveElem(xyz, sideTerminate);
                XYZ origin = elementConnector.Origin;
                origin = new XYZ(origin.X, origin.Y, z);
                // The temporary duct's far end comes from GetConnectorOffsetPointAt with 1.5, with
                // its Z flattened the same way.
                XYZ direction = this.GetConnectorOffsetPointAt(elementConnector, 1.5);
                direction = new XYZ(direction.X, direction.Y, z);
                Duct duct = HYRevitTools.NewDuct(ductDir.Piping, origin, direction);
                this.SetDuctSizeFromConnector(elementConnector, duct, false);
                document.Regenerate();
                HYPiping<Duct> ductDir2 = new HYPiping<Duct>(duct);
                List<Duct> list = new List<Duct>();
                list.Add(ductDir.Piping);
                list.Add(duct);
                // NewTransitionFitting joins the main duct and the temporary duct, and Regenerate
                // then updates the new fitting's connections before they are read.
                this.NewTransitionFitting(list);
                document.Regenerate();
                // Whichever end of the temporary duct is connected leads, through
                // GetConnectConnector, to the connector on the other side of that joint. It is
                // read before the duct is deleted, because the deletion removes the joint.
                Connector connectConnector = ductDir2.StartConnector.Connector.IsConnected ? HYRevitTools.GetConnectConnector(ductDir2.StartConnector.Connector) : HYRevitTools.GetConnectConnector(ductDir2.EndConnector.Connector);
                document.DeleteElement(duct);
                // The terminal moves by the gap between its connector and the saved fitting
                // connector, so the two coincide before ConnectTo joins them.
                XYZ vector = connectConnector.Origin.Subtract(elementConnector.Origin);
                hyrotateFamilyInstance.MoveElem(vector, sideTerminate);
                connectConnector.ConnectTo(elementConnector);
            }
            else
            {
                // In the aligned case the terminal only moves until its connector lies on the duct
                // connector, and no fitting is added.
                XYZ move = closeConnector.Origin.Subtract(elementConnector.Origin);
                hyrotateFamilyInstance.MoveElem(move, sideTerminate);
                closeConnector.ConnectTo(elementConnector);
            }
        }
    }
}
