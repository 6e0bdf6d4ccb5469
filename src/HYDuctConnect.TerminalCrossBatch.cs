/*
 * Joins Revit ducts to each other and to pairs of air terminals using elbow, transition, cross and
 * tee fittings, as part of the HYDuctConnect class. ConnectDuctsWithElbow makes sure both ducts'
 * routing preferences hold an elbow, and a transition when their sections differ, before asking
 * Revit for an elbow at the connectors nearest a point. DuctConnectAirTerminalCross intersects
 * each terminal's connector axis with the main duct's line and builds branch ducts. It splits the
 * main duct and places one four-way or three-way fitting, all inside a single sub-transaction that
 * is rolled back unless it reaches its commit. On success it returns the branch ducts meeting that
 * fitting and rewrites the caller's duct and end point to the main segment left to continue from.
 * ApplyDefaultFittings fills a duct type's first tee, elbow, cross and transition rules from the
 * user's saved default fitting names.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using WelviVio.DataModel;
using WelviVio.LIB;
using WelviVio.Public;
using WelviVio.Revit;
using WelviVio.Revit.ExceptionExtension;
using WelviVio.Revit.HVAC;
using WelviVio.Revit.HVAC.ResourceReader;
using WelviVio.Revit.RevitExtension;
using WelviVio.Revit.ViewModel;
using WelviVio.UI;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using ElementType = WelviVio.Revit.HVAC.ResourceReader.ElementType;

namespace WelviVio.HVAC
{
    public partial class HYDuctConnect
    {
        #region 风管连接两个风管过渡件
        /// <summary>
        /// 两个风管也进行连接
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ConnectDuctsWithElbow(WelviVio.Revit.HYPiping<Autodesk.Revit.DB.Mechanical.Duct> firstDuct, WelviVio.Revit.HYPiping<Autodesk.Revit.DB.Mechanical.Duct> secondDuct, Autodesk.Revit.DB.XYZ point, Autodesk.Revit.DB.Document doc)
        {
            string empty = string.Empty;
            // The elbow symbol comes from rule 0 of the Elbows group in the first duct type's
            // routing preferences. The cast yields null when that part id does not resolve to a
            // FamilySymbol.
            Autodesk.Revit.DB.FamilySymbol familySymbol = doc.GetElementById(firstDuct.Piping.DuctType.RoutingPreferenceManager.GetRule(RoutingPreferenceRuleGroupType.Elbows, 0).MEPPartId) as Autodesk.Revit.DB.FamilySymbol;
            Autodesk.Revit.DB.FamilySymbol familySymbol2;
            // With no usable elbow on the first duct type, a symbol is first sought in the
            // document, then loaded from the default rectangular elbow family, and finally written
            // into the first duct type so the closing NewElbowFitting call can use it.
            if (familySymbol == null)
            {
                if (!TryFindElbowSymbol(doc, out familySymbol))
                {
                    Autodesk.Revit.DB.SubTransaction subTransaction = null;
                    try
                    {
                        // Loading and activating the family run in their own sub-transaction, so a
                        // failed load is rolled back on its own before the exception reaches the
                        // caller. Regenerate follows activation so the document reflects the
                        // activated symbol before the commit.
                        subTransaction = new Autodesk.Revit.DB.SubTransaction(doc);
                        subTransaction.Start();
                        ConnectDuctManage connectDuctManage = new ConnectDuctManage();
                        familySymbol = connectDuctManage.GetFamilySymbol(ResourcesReader.ReadNameOfFamilyFile(ResourceType.EF_RECT_ELBOW), doc, ref empty);
                        if (familySymbol == null)
                        {
                            throw new Exception(ResourcesReader.ReadMessage(MessageType.COMM_NOT_LOAD));
                        }
                        familySymbol.ActivateFamilySymbol();
                        doc.Regenerate();
                        subTransaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        // Rolls back only a sub-transaction still in the Started state, then
                        // passes the exception on to the caller.
                        if (subTransaction.GetStatus() != TransactionStatus.Committed && subTransaction.GetStatus() == TransactionStatus.Started)
                        {
                            subTransaction.RollBack();
                        }
                        throw ex;
                    }
                }
                // Reached both when a symbol was found and when one was loaded. A false return
                // from ChangeFirstElbow aborts with the elbow not-found-or-load message.
                if (!firstDuct.ChangeFirstElbow(familySymbol))
                {
                    throw new Exception(MessageType.COMM_NOT_FOUND_OR_LOAD.ToDescription(new object[]
                    {
                            ElementType.ELBOW
                    }));
                }
            }
            // The second duct falls back to the elbow the first duct ended up with, so both types
            // share one elbow symbol when the second has none of its own.
            familySymbol2 = (doc.GetElementById(secondDuct.Piping.DuctType.RoutingPreferenceManager.GetRule(RoutingPreferenceRuleGroupType.Elbows, 0).MEPPartId) as Autodesk.Revit.DB.FamilySymbol);
            if (familySymbol2 == null)
            {
                familySymbol2 = familySymbol;
                if (!secondDuct.ChangeFirstElbow(familySymbol2))
                {
                    throw new System.Exception(MessageType.COMM_NOT_FOUND_OR_LOAD.ToDescription(new object[]
                    {
                        ElementType.ELBOW
                    }));
                }
            }
            // A transition is prepared only when the GetWeightOrDiameter or GetHeightOrDiameter
            // values of the two ducts differ by more than 0.0001 in Revit's internal feet. For
            // example, 1.0 and 0.8 differ by 0.2, so transitions are set, while 1.0 and 1.00005
            // count as equal and nothing changes.
            if (System.Math.Abs(firstDuct.GetWeightOrDiameter() - secondDuct.GetWeightOrDiameter()) > 0.0001 || System.Math.Abs(firstDuct.GetHeightOrDiameter() - secondDuct.GetHeightOrDiameter()) > 0.0001)
            {
                Autodesk.Revit.DB.FamilySymbol familySymbol3 = doc.GetElementById(firstDuct.Piping.DuctType.RoutingPreferenceManager.GetRule(RoutingPreferenceRuleGroupType.Transitions, 0).MEPPartId) as Autodesk.Revit.DB.FamilySymbol;
                // When the first duct type has no transition rule, the default rectangular
                // transition family is loaded through ConnectDuctManage. Unlike the elbow path,
                // this has no sub-transaction of its own and no activation step.
                if (familySymbol3 == null)
                {
                    ConnectDuctManage connectDuctManage2 = new ConnectDuctManage();
                    familySymbol3 = connectDuctManage2.GetFamilySymbol(ResourcesReader.ReadNameOfFamilyFile(ResourceType.EF_RECT_TRANSITION), doc, ref empty);
                    if (familySymbol3 == null)
                    {
                        throw new System.Exception(MessageType.COMM_NOT_FOUND_OR_LOAD.ToDescription(new object[]
                        {
                            ElementType.TRANSITION
                        }));
                    }
                }
                // Both ducts are given the one transition symbol chosen from the first duct's
                // type.
                firstDuct.ChangeFirstTransition(familySymbol3);
                secondDuct.ChangeFirstTransition(familySymbol3);
            }
            // Each duct contributes the connector nearest point, so point should lie near the ends
            // that are meant to meet. NewElbowFitting then builds the elbow between those two
            // connectors using the routing preferences set above.
            Autodesk.Revit.DB.Connector nearConnectorToPoint = firstDuct.GetNearConnectorToPoint(point);
            Autodesk.Revit.DB.Connector nearConnectorToPoint2 = secondDuct.GetNearConnectorToPoint(point);
            doc.Create.NewElbowFitting(nearConnectorToPoint, nearConnectorToPoint2);
        }
        #endregion
        #region 风管通过四通或三通连接两个风口

        /// <summary>
        /// 风管通过四通或三通连接两个风口
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public System.Collections.Generic.IList<Autodesk.Revit.DB.Mechanical.Duct> DuctConnectAirTerminalCross(ref Autodesk.Revit.DB.Mechanical.Duct duct, Autodesk.Revit.DB.FamilyInstance airTerminal, Autodesk.Revit.DB.FamilyInstance airTerminal2, ref Autodesk.Revit.DB.XYZ endPoint, int terminalConnType, Autodesk.Revit.DB.XYZ globePnt, Autodesk.Revit.DB.XYZ crossDirection = null)
        {
            // Returns the two branch ducts that meet the central fitting. It becomes null when the
            // main duct cannot be split or any exception is thrown, and stays empty when the
            // terminal axes fit neither of the two layouts below.
            System.Collections.Generic.IList<Autodesk.Revit.DB.Mechanical.Duct> result = new System.Collections.Generic.List<Autodesk.Revit.DB.Mechanical.Duct>();
            Autodesk.Revit.DB.SubTransaction subTransaction = null;
            try
            {
                Autodesk.Revit.DB.Document document = duct.Document;
                // Each terminal's chosen connector supplies both the point the branch must reach
                // and, through its coordinate system, the direction the branch leaves in.
                Autodesk.Revit.DB.Connector validConnector = GetValidConnector(airTerminal);
                Autodesk.Revit.DB.Connector validConnector2 = GetValidConnector(airTerminal2);
                subTransaction = new Autodesk.Revit.DB.SubTransaction(document);
                subTransaction.Start();
                // list and list2 each hold a terminal connector origin followed by a point 0.1
                // along its BasisZ. Together these two points define that terminal's axis.
                System.Collections.Generic.IList<Autodesk.Revit.DB.XYZ> list = new System.Collections.Generic.List<Autodesk.Revit.DB.XYZ>();
                System.Collections.Generic.IList<Autodesk.Revit.DB.XYZ> list2 = new System.Collections.Generic.List<Autodesk.Revit.DB.XYZ>();
                list.Add(validConnector.Origin);
                list.Add(GetConnectorOffsetPoint(validConnector));
                list2.Add(validConnector2.Origin);
                list2.Add(GetConnectorOffsetPoint(validConnector2));
                HYPiping<Autodesk.Revit.DB.Mechanical.Duct> hypiping = new HYPiping<Autodesk.Revit.DB.Mechanical.Duct>(duct);
                Autodesk.Revit.DB.Curve line = list[0].HYGetBound(list[1]);
                Autodesk.Revit.DB.Curve line2 = hypiping.StartConnector.Origin.HYGetBound(hypiping.EndConnector.Origin);
                Autodesk.Revit.DB.Curve line3 = list2[0].HYGetBound(list2[1]);
                // Making all three lines unbound lets an intersection land beyond the finite
                // segments, such as where a short terminal stub only reaches the main duct once it
                // is extended.
                line.MakeUnbound();
                line2.MakeUnbound();
                line3.MakeUnbound();
                System.Collections.Generic.IList<Autodesk.Revit.DB.Mechanical.Duct> list3 = new System.Collections.Generic.List<Autodesk.Revit.DB.Mechanical.Duct>();
                System.Collections.Generic.IList<Autodesk.Revit.DB.XYZ> list4 = new System.Collections.Generic.List<Autodesk.Revit.DB.XYZ>();
                string text = "";
                System.Collections.Generic.List<string> list5 = new System.Collections.Generic.List<string>();
                // Both terminal axes are intersected with the main duct line, and the two results
                // choose the layout. A null result means the lines do not meet.
                Autodesk.Revit.DB.XYZ intersect = IntersectCurves(line, line2);
                Autodesk.Revit.DB.XYZ intersect2 = IntersectCurves(line3, line2);
                HYRotateFamilyInstance hyrotateFamilyInstance = new HYRotateFamilyInstance();
                WelviVio.Public.ConnectDuctsByFitting connectDuctsByFitting = new WelviVio.Public.ConnectDuctsByFitting();
                // The main duct's connector shape name later chooses between the round fitting
                // routines ("圆形") and the rectangular ones ("矩形"). Any other shape throws, and the
                // method returns null.
                string connectorSharpName = HYRevitTools.GetConnectorSharpName(hypiping.StartConnector.Connector);
                // First layout: both axes meet the main duct at one shared point, so each terminal
                // gets a straight branch from that point and the main duct is split there for a
                // four-way fitting. If the two points exist but differ, or only one exists,
                // neither layout runs and the empty list is committed and returned.
                if (intersect != null && intersect2 != null && intersect.IsAlmostEqualTo(intersect2))
                {
                    Autodesk.Revit.DB.Mechanical.Duct duct2 = null;
                    // terminalConnType 0 builds a rigid duct with NewDuct from the main duct. Any
                    // other value goes through CreateFlexDuctConnection.
                    if (terminalConnType == 0)
                    {
                        duct2 = HYRevitTools.NewDuct(hypiping.Piping, intersect, validConnector.Origin);
                    }
                    else
                    {
                        duct2 = CreateFlexDuctConnection(document, intersect, validConnector, hypiping);
                    }
                    // Regenerate comes before sizing so the new branch has current geometry when
                    // SetDuctSizeFromConnector sizes it from the terminal connector.
                    document.Regenerate();
                    SetDuctSizeFromConnector(validConnector, duct2, false);
                    Autodesk.Revit.DB.Mechanical.Duct duct3 = null;
                    if (terminalConnType == 0)
                    {
                        duct3 = HYRevitTools.NewDuct(hypiping.Piping, intersect, validConnector2.Origin);
                    }
                    else
                    {
                        duct3 = CreateFlexDuctConnection(document, intersect, validConnector2, hypiping);
                    }
                    document.Regenerate();
                    SetDuctSizeFromConnector(validConnector2, duct3, false);
                    HYPiping<Autodesk.Revit.DB.Mechanical.Duct> hypiping2 = new HYPiping<Autodesk.Revit.DB.Mechanical.Duct>(duct2);
                    HYPiping<Autodesk.Revit.DB.Mechanical.Duct> hypiping3 = new HYPiping<Autodesk.Revit.DB.Mechanical.Duct>(duct3);
                    // The end of each branch nearest its terminal is connected to that terminal,
                    // leaving the other end free at the intersection for the fitting.
                    hypiping2.GetCloseConnector(validConnector.Origin, false).ConnectTo(validConnector);
                    hypiping3.GetCloseConnector(validConnector2.Origin, false).ConnectTo(validConnector2);
                    // Separate cuts the main duct at the intersection and returns its two pieces.
                    // A null return sets the result to null, yet the commit below still keeps the
                    // branch ducts already made.
                    System.Collections.Generic.IList<Autodesk.Revit.DB.Mechanical.Duct> list6 = hypiping.Separate(intersect);
                    document.Regenerate();
                    // Unless the main duct runs along the Y axis, both branches are rotated by π
                    // minus the main duct's X-axis angle. For an angle of π/4, that is a rotation
                    // of 3π/4.
                    if (!hypiping.IsYAxis())
                    {
                        double xAxisAngle = hypiping.GetXAxisAngle();
                        hypiping2.Rotate(System.Math.PI - xAxisAngle);
                        hypiping3.Rotate(System.Math.PI - xAxisAngle);
                    }
                    if (list6 != null)
                    {
                        // Both pieces of the split duct go through MovePiping before their
                        // connectors at the intersection are collected.
                        hyrotateFamilyInstance.MovePiping(list6[0]);
                        hyrotateFamilyInstance.MovePiping(list6[1]);
                        HYPiping<Autodesk.Revit.DB.Mechanical.Duct> hypiping4 = new HYPiping<Autodesk.Revit.DB.Mechanical.Duct>(list6[1]);
                        System.Collections.Generic.List<Autodesk.Revit.DB.Connector> list7 = new System.Collections.Generic.List<Autodesk.Revit.DB.Connector>();
                        // The four connectors meeting at the intersection, one from each main
                        // piece and one from each branch, are ordered by SortConnectorsByDirection
                        // against crossDirection, which defaults to null.
                        list7.Add(hypiping.GetAppropriateConnector(intersect));
                        list7.Add(hypiping4.GetAppropriateConnector(intersect));
                        list7.Add(hypiping2.GetAppropriateConnector(intersect));
                        list7.Add(hypiping3.GetAppropriateConnector(intersect));
                        SortConnectorsByDirection(list7, crossDirection);
                        list3 = new System.Collections.Generic.List<Autodesk.Revit.DB.Mechanical.Duct>();
                        list4 = new System.Collections.Generic.List<Autodesk.Revit.DB.XYZ>();
                        // The piece nearer globePnt goes first and becomes hypiping, so the cross
                        // routine sees the near main piece, the far one, then the two branches.
                        // list4 pairs each duct with the midpoint of its two curve ends; for
                        // example, ends (0,0,0) and (10,0,0) give (5,0,0).
                        if (IsFirstDuctNearer(list6[0], list6[1], globePnt))
                        {
                            list3.Add(list6[0]);
                            hypiping = new HYPiping<Autodesk.Revit.DB.Mechanical.Duct>(list6[0]);
                            list4.Add((HYRevitTools.GetElementCurve(list6[0], 0) + HYRevitTools.GetElementCurve(list6[0], 1)) / 2.0);
                            list3.Add(list6[1]);
                            hypiping4 = new HYPiping<Autodesk.Revit.DB.Mechanical.Duct>(list6[1]);
                            list4.Add((HYRevitTools.GetElementCurve(list6[1], 0) + HYRevitTools.GetElementCurve(list6[1], 1)) / 2.0);
                        }
                        else
                        {
                            list3.Add(list6[1]);
                            hypiping = new HYPiping<Autodesk.Revit.DB.Mechanical.Duct>(list6[1]);
                            list4.Add((HYRevitTools.GetElementCurve(list6[1], 0) + HYRevitTools.GetElementCurve(list6[1], 1)) / 2.0);
                            list3.Add(list6[0]);
                            hypiping4 = new HYPiping<Autodesk.Revit.DB.Mechanical.Duct>(list6[0]);
                            list4.Add((HYRevitTools.GetElementCurve(list6[0], 0) + HYRevitTools.GetElementCurve(list6[0], 1)) / 2.0);
                        }
                        list3.Add(duct2);
                        list4.Add((HYRevitTools.GetElementCurve(duct2, 0) + HYRevitTools.GetElementCurve(duct2, 1)) / 2.0);
                        list3.Add(duct3);
                        list4.Add((HYRevitTools.GetElementCurve(duct3, 0) + HYRevitTools.GetElementCurve(duct3, 1)) / 2.0);
                        list5 = new System.Collections.Generic.List<string>();
                        // Round ducts take their cross names from ConnectDuctManage and use
                        // IsConnecteddByCross. Rectangular ducts try three fixed rectangular cross
                        // family names in NewCrossFitting.
                        if (connectorSharpName == "圆形")
                        {
                            ConnectDuctManage connectDuctManage = new ConnectDuctManage();
                            list5 = connectDuctManage.GetRoundAngleCrossNames();
                            connectDuctsByFitting.IsConnecteddByCross(list3, list4, list5, ref text);
                        }
                        else if (connectorSharpName == "矩形")
                        {
                            list5.Add("矩形直管弯弯交叉管");
                            list5.Add("矩形直管弯弯交叉管1");
                            list5.Add("矩形直管弯弯交叉管2");
                            NewCrossFitting(list3, list4, list5, ref text);
                        }
                        else
                        {
                            // Any other section shape reports a missing duct-section-type
                            // parameter. The catch below turns this into a null result, and the
                            // rollback removes everything built so far.
                            throw new System.Exception(MessageType.MISSING_PARAM.ToDescription(new object[]
                            {
                                "风管的截面类型"
                            }));
                        }
                        document.Regenerate();
                        // Only the two branches are returned. The caller's duct is replaced by
                        // whichever main piece PickDuctNearestPoint chooses, and endPoint is
                        // updated through that same call.
                        result.Add(hypiping2.Piping);
                        result.Add(hypiping3.Piping);
                        hyrotateFamilyInstance.MovePiping(hypiping2.Piping);
                        hyrotateFamilyInstance.MovePiping(hypiping3.Piping);
                        duct = PickDuctNearestPoint(hypiping, hypiping4, ref endPoint);
                        hyrotateFamilyInstance.MovePiping(duct);
                    }
                    else
                    {
                        result = null;
                    }
                }
                else if (intersect == null && intersect2 == null)
                {
                    int num = 1;
                    int num2 = 1;
                    System.Collections.Generic.IList<Autodesk.Revit.DB.XYZ> list8 = GetIntersectionPoints(list[0], list[1], hypiping, ref num);
                    System.Collections.Generic.IList<Autodesk.Revit.DB.XYZ> list9 = GetIntersectionPoints(list2[0], list2[1], hypiping, ref num2);
                    // Both routes need at least two points and must reach the main duct at the
                    // same point. Otherwise nothing is built and the empty list is committed.
                    if (list8 != null && list8.Count > 1 && list9 != null && list9.Count > 1 && list8[0].IsAlmostEqualTo(list9[0]))
                    {
                        Autodesk.Revit.DB.Mechanical.Duct duct4 = null;
                        if (terminalConnType == 0)
                        {
                            // Each terminal gets a drop from its elbow point to the terminal, plus
                            // a run from the main-duct point to the elbow point. Both are sized
                            // from that terminal's connector.
                            duct4 = HYRevitTools.NewDuct(hypiping.Piping, list8[1], validConnector.Origin);
                        }
                        else
                        {
                            duct4 = CreateFlexDuctConnection(document, list8[1], validConnector, hypiping);
                        }
                        SetDuctSizeFromConnector(validConnector, duct4, false);
                        Autodesk.Revit.DB.Mechanical.Duct duct5 = HYRevitTools.NewDuct(hypiping.Piping, list8[0], list8[1]);
                        SetDuctSizeFromConnector(validConnector, duct5, false);
                        Autodesk.Revit.DB.Mechanical.Duct duct6 = null;
                        if (terminalConnType == 0)
                        {
                            duct6 = HYRevitTools.NewDuct(hypiping.Piping, list9[1], validConnector2.Origin);
                        }
                        else
                        {
                            duct6 = CreateFlexDuctConnection(document, list9[1], validConnector2, hypiping);
                        }
                        SetDuctSizeFromConnector(validConnector2, duct6, false);
                        Autodesk.Revit.DB.Mechanical.Duct duct7 = HYRevitTools.NewDuct(hypiping.Piping, list9[0], list9[1]);
                        SetDuctSizeFromConnector(validConnector2, duct7, false);
                        // A single Regenerate follows the creation of all four ducts, before they
                        // are connected, rotated and fitted.
                        document.Regenerate();
                        HYPiping<Autodesk.Revit.DB.Mechanical.Duct> hypiping5 = new HYPiping<Autodesk.Revit.DB.Mechanical.Duct>(duct4);
                        HYPiping<Autodesk.Revit.DB.Mechanical.Duct> hypiping6 = new HYPiping<Autodesk.Revit.DB.Mechanical.Duct>(duct5);
                        HYPiping<Autodesk.Revit.DB.Mechanical.Duct> hypiping7 = new HYPiping<Autodesk.Revit.DB.Mechanical.Duct>(duct6);
                        HYPiping<Autodesk.Revit.DB.Mechanical.Duct> hypiping8 = new HYPiping<Autodesk.Revit.DB.Mechanical.Duct>(duct7);
                        hypiping5.GetCloseConnector(validConnector.Origin, false).ConnectTo(validConnector);
                        hypiping7.GetCloseConnector(validConnector2.Origin, false).ConnectTo(validConnector2);
                        // Only the drops, hypiping5 and hypiping7, are rotated here, by the same π
                        // minus X-axis angle used in the first layout.
                        if (!hypiping.IsYAxis())
                        {
                            double xAxisAngle2 = hypiping.GetXAxisAngle();
                            hypiping5.Rotate(System.Math.PI - xAxisAngle2);
                            hypiping7.Rotate(System.Math.PI - xAxisAngle2);
                        }
                        // A rectangular run lying along the X axis is turned with Rotate90 before
                        // its elbow is placed.
                        if (hypiping6.IsXAxis() && hypiping6.IsRect())
                        {
                            hypiping6.Rotate90();
                        }
                        if (hypiping8.IsXAxis() && hypiping8.IsRect())
                        {
                            hypiping8.Rotate90();
                        }
                        // One elbow at each elbow point joins a terminal's drop to its run.
                        document.Create.NewElbowFitting(hypiping5.GetAppropriateConnector(list8[1]), hypiping6.GetAppropriateConnector(list8[1]));
                        document.Create.NewElbowFitting(hypiping7.GetAppropriateConnector(list9[1]), hypiping8.GetAppropriateConnector(list9[1]));
                        // When both counts are still 1, the main duct is split at the shared point
                        // and a four-way fitting joins both main pieces and the two runs, with the
                        // same ordering and shape choice as the first layout.
                        if (num == 1 && num2 == 1)
                        {
                            System.Collections.Generic.IList<Autodesk.Revit.DB.Mechanical.Duct> list10 = hypiping.Separate(list8[0]);
                            document.Regenerate();
                            if (list10 != null)
                            {
                                hyrotateFamilyInstance.MovePiping(list10[0]);
                                hyrotateFamilyInstance.MovePiping(list10[1]);
                                HYPiping<Autodesk.Revit.DB.Mechanical.Duct> hypiping9 = new HYPiping<Autodesk.Revit.DB.Mechanical.Duct>(list10[1]);
                                System.Collections.Generic.List<Autodesk.Revit.DB.Connector> list11 = new System.Collections.Generic.List<Autodesk.Revit.DB.Connector>();
                                // Connectors at the shared point come from both main pieces and
                                // both runs, then are ordered by direction as in the first layout.
                                list11.Add(hypiping.GetAppropriateConnector(list8[0]));
                                list11.Add(hypiping9.GetAppropriateConnector(list8[0]));
                                list11.Add(hypiping6.GetAppropriateConnector(list8[0]));
                                list11.Add(hypiping8.GetAppropriateConnector(list8[0]));
                                SortConnectorsByDirection(list11, crossDirection);
                                list3 = new System.Collections.Generic.List<Autodesk.Revit.DB.Mechanical.Duct>();
                                list4 = new System.Collections.Generic.List<Autodesk.Revit.DB.XYZ>();
                                if (IsFirstDuctNearer(list10[0], list10[1], globePnt))
                                {
                                    list3.Add(list10[0]);
                                    hypiping = new HYPiping<Autodesk.Revit.DB.Mechanical.Duct>(list10[0]);
                                    list4.Add((HYRevitTools.GetElementCurve(list10[0], 0) + HYRevitTools.GetElementCurve(list10[0], 1)) / 2.0);
                                    list3.Add(list10[1]);
                                    hypiping9 = new HYPiping<Autodesk.Revit.DB.Mechanical.Duct>(list10[1]);
                                    list4.Add((HYRevitTools.GetElementCurve(list10[1], 0) + HYRevitTools.GetElementCurve(list10[1], 1)) / 2.0);
                                }
                                else
                                {
                                    list3.Add(list10[1]);
                                    hypiping = new HYPiping<Autodesk.Revit.DB.Mechanical.Duct>(list10[1]);
                                    list4.Add((HYRevitTools.GetElementCurve(list10[1], 0) + HYRevitTools.GetElementCurve(list10[1], 1)) / 2.0);
                                    list3.Add(list10[0]);
                                    hypiping9 = new HYPiping<Autodesk.Revit.DB.Mechanical.Duct>(list10[0]);
                                    list4.Add((HYRevitTools.GetElementCurve(list10[0], 0) + HYRevitTools.GetElementCurve(list10[0], 1)) / 2.0);
                                }
                                list3.Add(hypiping6.Piping);
                                list4.Add((HYRevitTools.GetElementCurve(hypiping6.Piping, 0) + HYRevitTools.GetElementCurve(hypiping6.Piping, 1)) / 2.0);
                                list3.Add(hypiping8.Piping);
                                list4.Add((HYRevitTools.GetElementCurve(hypiping8.Piping, 0) + HYRevitTools.GetElementCurve(hypiping8.Piping, 1)) / 2.0);
                                list5 = new System.Collections.Generic.List<string>();
                                if (connectorSharpName == "圆形")
                                {
                                    ConnectDuctManage connectDuctManage2 = new ConnectDuctManage();
                                    list5 = connectDuctManage2.GetRoundAngleCrossNames();
                                    connectDuctsByFitting.IsConnecteddByCross(list3, list4, list5, ref text);
                                }
                                else if (connectorSharpName == "矩形")
                                {
                                    list5.Add("矩形直管弯弯交叉管");
                                    list5.Add("矩形直管弯弯交叉管1");
                                    list5.Add("矩形直管弯弯交叉管2");
                                    NewCrossFitting(list3, list4, list5, ref text);
                                }
                                else
                                {
                                    throw new System.Exception(MessageType.MISSING_PARAM.ToDescription(new object[]
                                    {
                                        "风管的截面类型"
                                    }));
                                }
                                // Here the returned ducts are the two runs, not the drops that end
                                // at the terminals.
                                result.Add(hypiping6.Piping);
                                result.Add(hypiping8.Piping);
                                hyrotateFamilyInstance.MovePiping(hypiping6.Piping);
                                hyrotateFamilyInstance.MovePiping(hypiping8.Piping);
                                duct = PickDuctNearestPoint(hypiping, hypiping9, ref endPoint);
                                hyrotateFamilyInstance.MovePiping(duct);
                            }
                            else
                            {
                                // A failed split gives a null result, but the drops, runs and
                                // elbows already made are still committed below.
                                result = null;
                            }
                        }
                        else
                        {
                            // Otherwise the main duct stays whole and a three-way fitting joins it
                            // to the two runs. The round routine receives the main duct first and
                            // uses Y-shape tee names. The rectangular one receives the two runs
                            // first and the main duct last, and tries three fixed rectangular tee
                            // family names.
                            list5 = new System.Collections.Generic.List<string>();
                            if (connectorSharpName == "圆形")
                            {
                                list3 = new System.Collections.Generic.List<Autodesk.Revit.DB.Mechanical.Duct>();
                                list4 = new System.Collections.Generic.List<Autodesk.Revit.DB.XYZ>();
                                list3.Add(hypiping.Piping);
                                list4.Add((HYRevitTools.GetElementCurve(hypiping.Piping, 0) + HYRevitTools.GetElementCurve(hypiping.Piping, 1)) / 2.0);
                                list3.Add(hypiping6.Piping);
                                list4.Add((HYRevitTools.GetElementCurve(hypiping6.Piping, 0) + HYRevitTools.GetElementCurve(hypiping6.Piping, 1)) / 2.0);
                                list3.Add(hypiping8.Piping);
                                list4.Add((HYRevitTools.GetElementCurve(hypiping8.Piping, 0) + HYRevitTools.GetElementCurve(hypiping8.Piping, 1)) / 2.0);
                                ConnectDuctManage connectDuctManage3 = new ConnectDuctManage();
                                list5 = connectDuctManage3.GetYShapeTeeNames();
                                connectDuctsByFitting.IsConnecteddByYShapeTee(list3, list4, list5, ref text);
                            }
                            else if (connectorSharpName == "矩形")
                            {
                                list3 = new System.Collections.Generic.List<Autodesk.Revit.DB.Mechanical.Duct>();
                                list4 = new System.Collections.Generic.List<Autodesk.Revit.DB.XYZ>();
                                list3.Add(hypiping6.Piping);
                                list4.Add((HYRevitTools.GetElementCurve(hypiping6.Piping, 0) + HYRevitTools.GetElementCurve(hypiping6.Piping, 1)) / 2.0);
                                list3.Add(hypiping8.Piping);
                                list4.Add((HYRevitTools.GetElementCurve(hypiping8.Piping, 0) + HYRevitTools.GetElementCurve(hypiping8.Piping, 1)) / 2.0);
                                list3.Add(hypiping.Piping);
                                list4.Add((HYRevitTools.GetElementCurve(hypiping.Piping, 0) + HYRevitTools.GetElementCurve(hypiping.Piping, 1)) / 2.0);
                                list5.Add("矩形斜三通");
                                list5.Add("矩形顺水三通");
                                list5.Add("矩形大小头三通");
                                NewTeeFittingT(list3, list4, list5, ref text);
                            }
                            else
                            {
                                throw new System.Exception(MessageType.MISSING_PARAM.ToDescription(new object[]
                                {
                                    "风管的截面类型"
                                }));
                            }
                            result.Add(hypiping6.Piping);
                            result.Add(hypiping8.Piping);
                            // With no split, PickDuctNearestEnd works on the whole main duct and
                            // updates endPoint, and the caller's duct is set to what it returns.
                            duct = PickDuctNearestEnd(hypiping, ref endPoint);
                            hyrotateFamilyInstance.MovePiping(duct);
                        }
                    }
                }
                // The commit is reached on every path that does not throw, including those that
                // left result null or empty.
                subTransaction.Commit();
                return result;
            }
            catch (Exception)
            {
                result = null;
                return result;
            }
            finally
            {
                // The status check keeps a committed sub-transaction from being rolled back on the
                // normal return path. The null check covers a failure that happens before the
                // sub-transaction was created.
                if (subTransaction != null && TransactionStatus.Committed != subTransaction.GetStatus())
                {
                    subTransaction.RollBack();
                }
            }
        }
        #endregion

        /// <summary>
        /// Returns a point 0.1 feet along the connector's BasisZ, the direction the connector
        /// faces; for example, origin (2,3,1) with BasisZ (0,0,-1) gives (2,3,0.9). A null
        /// connector yields null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Autodesk.Revit.DB.XYZ GetConnectorOffsetPoint(Autodesk.Revit.DB.Connector connector)
        {
            Autodesk.Revit.DB.XYZ result = null;
            if (connector != null)
            {
                Autodesk.Revit.DB.Transform coordinateSystem = connector.CoordinateSystem;
                result = connector.Origin + 0.1 * coordinateSystem.BasisZ;
            }
            return result;
        }

        /// <summary>
        /// Makes a duct type's tee, elbow, cross and transition rules match the user's default
        /// fitting names. flag records that the type lacks at least one of the four rules, and
        /// flag2 records that the saved settings are incomplete. Only both together throw; with
        /// incomplete settings and a complete type, nothing changes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ApplyDefaultFittings(Autodesk.Revit.DB.Mechanical.Duct duct)
        {
            bool flag = false;
            bool flag2 = false;
            HYPiping<Autodesk.Revit.DB.Mechanical.Duct> hypiping = new HYPiping<Autodesk.Revit.DB.Mechanical.Duct>(duct);
            if (hypiping.CheckFirstTeeIsNull() || hypiping.CheckFirstElbowIsNull() || hypiping.CheckFirstCrossIsNull() || hypiping.CheckFirstTransitionIsNull())
            {
                flag = true;
            }
            WelviVio.LIB.DuctFittingSet ductFittingSetText = new WelviVio.DataModel.HVACUserSetting().GetDuctFittingSetText();
            // The completeness check spans eleven names: six rectangular, including TakeOff and
            // TYDF, and five round, including TYDF. Any single blank name marks the settings
            // incomplete and skips all the updates below.
            if (string.IsNullOrEmpty(ductFittingSetText.RectFitting.Elbow) || string.IsNullOrEmpty(ductFittingSetText.RectFitting.Tee) || string.IsNullOrEmpty(ductFittingSetText.RectFitting.Cross) || string.IsNullOrEmpty(ductFittingSetText.RectFitting.TakeOff) || string.IsNullOrEmpty(ductFittingSetText.RectFitting.Transition) || string.IsNullOrEmpty(ductFittingSetText.RectFitting.TYDF) || string.IsNullOrEmpty(ductFittingSetText.RoundFitting.Elbow) || string.IsNullOrEmpty(ductFittingSetText.RoundFitting.Tee) || string.IsNullOrEmpty(ductFittingSetText.RoundFitting.Cross) || string.IsNullOrEmpty(ductFittingSetText.RoundFitting.Transition) || string.IsNullOrEmpty(ductFittingSetText.RoundFitting.TYDF))
            {
                flag2 = true;
            }
            if (flag && flag2)
            {
                throw new System.Exception(MessageType.COMM_IS_NULL.ToDescription(new object[]
                {
                    "默认配件未设置！"
                }));
            }
            if (!flag2)
            {
                Autodesk.Revit.DB.Document document = duct.Document;
                // The reader is passed by ref to each LoadFamilySymbol call, so a call may replace
                // it for the ones after it.
                WelviVio.DataModel.HVACDataReader hvacdataReader = new WelviVio.DataModel.HVACDataReader(hypiping.Piping.Document);
                Autodesk.Revit.DB.FamilySymbol familySymbol = null;
                // The document's duct-fitting symbols are collected once here and then searched
                // for each of the four fitting kinds.
                System.Collections.Generic.List<Autodesk.Revit.DB.Element> elementByCategory = WelviVio.Revit.HYElementFilter.GetElementByCategory(document, typeof(Autodesk.Revit.DB.FamilySymbol), Autodesk.Revit.DB.BuiltInCategory.OST_DuctFitting);
                // A kind is left alone when its first rule already matches either the rectangular
                // or the round default name. Otherwise a symbol is sought among the collected
                // fittings using both names, loaded through the reader if not found, and set as
                // the first rule. The same pattern repeats for elbow, cross and transition.
                if (!hypiping.CheckFirstTee(ductFittingSetText.RectFitting.Tee) && !hypiping.CheckFirstTee(ductFittingSetText.RoundFitting.Tee))
                {
                    familySymbol = FindFamilySymbol(elementByCategory, hypiping, ductFittingSetText.RectFitting.Tee, ductFittingSetText.RoundFitting.Tee);
                    if (familySymbol == null)
                    {
                        familySymbol = LoadFamilySymbol(ref hvacdataReader, hypiping, ductFittingSetText.RectFitting.Tee, ductFittingSetText.RoundFitting.Tee);
                    }
                    hypiping.ChangeFirstTee(familySymbol);
                }
                if (!hypiping.CheckFirstElbow(ductFittingSetText.RectFitting.Elbow) && !hypiping.CheckFirstElbow(ductFittingSetText.RoundFitting.Elbow))
                {
                    familySymbol = FindFamilySymbol(elementByCategory, hypiping, ductFittingSetText.RectFitting.Elbow, ductFittingSetText.RoundFitting.Elbow);
                    if (familySymbol == null)
                    {
                        familySymbol = LoadFamilySymbol(ref hvacdataReader, hypiping, ductFittingSetText.RectFitting.Elbow, ductFittingSetText.RoundFitting.Elbow);
                    }
                    hypiping.ChangeFirstElbow(familySymbol);
                }
                if (!hypiping.CheckFirstCross(ductFittingSetText.RectFitting.Cross) && !hypiping.CheckFirstCross(ductFittingSetText.RoundFitting.Cross))
                {
                    familySymbol = FindFamilySymbol(elementByCategory, hypiping, ductFittingSetText.RectFitting.Cross, ductFittingSetText.RoundFitting.Cross);
                    if (familySymbol == null)
                    {
                        familySymbol = LoadFamilySymbol(ref hvacdataReader, hypiping, ductFittingSetText.RectFitting.Cross, ductFittingSetText.RoundFitting.Cross);
                    }
                    hypiping.ChangeFirstCross(familySymbol);
                }
                if (!hypiping.CheckFirstTransition(ductFittingSetText.RectFitting.Transition) && !hypiping.CheckFirstTransition(ductFittingSetText.RoundFitting.Transition))
                {
                    familySymbol = FindFamilySymbol(elementByCategory, hypiping, ductFittingSetText.RectFitting.Transition, ductFittingSetText.RoundFitting.Transition);
                    if (familySymbol == null)
                    {
                        familySymbol = LoadFamilySymbol(ref hvacdataReader, hypiping, ductFittingSetText.RectFitting.Transition, ductFittingSetText.RoundFitting.Transition);
                    }
                    hypiping.ChangeFirstTransition(familySymbol);
                }
            }
        }
    }
}
