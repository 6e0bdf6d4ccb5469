/*
 * Connects air terminals to ducts in Revit by building short helper ducts and then placing
 * takeoff, elbow or tee fittings between them. ConnectDuctWithFitting and InsertTakeOffFitting
 * draw a temporary stub duct out from the terminal's connector, place a takeoff fitting with a
 * symbol found or loaded by GetFirstTakeOffSymbol or GetTakeOffSymbol, delete the stub, then move
 * the terminal onto the fitting's free connector and connect it. DuctConnectAirTerminalTakeOff and
 * DuctConnectAirTerminalTee run inside a SubTransaction and intersect the terminal's connector
 * axis with the duct's unbounded centreline. When the two lines meet, one branch duct joins them
 * directly. Otherwise GetIntersectionPoints supplies a foot point on the duct and a corner point
 * on the terminal axis, and two segments joined by an elbow are used instead. A finally block
 * rolls the sub-transaction back whenever it did not reach Commit.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using WelviVio.HVAC.Unified;

using WelviVio.Revit;
using WelviVio.Revit.HYBIMLogic.Connection.Unified;

using WelviVio.Revit.RevitExtension;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace WelviVio.HVAC
{
    public partial class HYDuctConnect
    {
        /// <summary>
        /// 中线碎片连接
        /// </summary>
        /// <param name="o"></param>
        /// <param name="Path"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ConnectDuctWithFitting(FamilyInstance o, HYPiping<Duct> Path, int typeName, bool noOff = false)
        {
            Document doc = Path.Piping.Document;
            Connector thisConnector = HYRevitTools.GetElementConnector(Domain.DomainHvac, o);
            XYZ o1 = thisConnector.Origin;
            // o1 and o2 define a temporary stub duct of the main duct's type, drawn from the
            // terminal connector out to the offset given by GetConnectorOffsetPointAt.
            XYZ o2 = GetConnectorOffsetPointAt(thisConnector, 0.16404199475065617);
            Duct connectDuct = HYRevitTools.NewDuct(Path.Piping, o1, o2);
            // Regenerate so the stub's connectors and geometry are current before
            // RotateFittingToDuct reads the terminal's location and rotates the stub about it.
            doc.Regenerate();
            // RotateFittingToDuct does nothing unless the terminal's hand orientation is vertical
            // and the main duct's location is a straight line.
            RotateFittingToDuct(o, Path, connectDuct, doc);
            // noOff selects DuctSetParameter for the stub's size; otherwise the stub is sized from
            // the terminal connector.
            if (noOff)
            {
                DuctSetParameter(connectDuct);
            }
            else
            {
                SetDuctSizeFromConnector(thisConnector, connectDuct, false);
            }
            doc.Regenerate();
            // The duct type's routing-preference rules for group 6 are copied before the takeoff
            // symbol is set, and they are written back as the method's last step, so the type's
            // rules end the call as they began.
            IList<RoutingPreferenceRule> ruleBackUp = UnifiedModified.GetSegmentRuleFitting(Path.Piping.DuctType, 6);
            HYRotateFamilyInstance rotateFi = new HYRotateFamilyInstance();
            // Finds or loads the takeoff family, and switches the main path's first takeoff to it
            // if the path does not already use it.
            FamilySymbol symbol = GetFirstTakeOffSymbol(Path, doc);
            // The stub gets the same first-takeoff check, so both ducts handed to
            // NewTakeOffFitting refer to the same family.
            HYPiping<Duct> hy_connectDuct = new HYPiping<Duct>(connectDuct);
            GetFirstTakeOffSymbol(hy_connectDuct, doc);
            hy_connectDuct.GetCloseConnector(o2, false);
            // Shifts the stub sideways so that its axis passes through the main duct's centreline
            // before the fitting is created.
            AlignDuctElement(Path, connectDuct);
            List<Duct> ptlist = new List<Duct>();
            ptlist.Add(Path.Piping);
            ptlist.Add(hy_connectDuct.Piping);
            // The origins are listed in the same order as the ducts in ptlist: the terminal
            // connector for the main duct, then o2 for the stub.
            List<XYZ> lstConnectOrigin = new List<XYZ>();
            lstConnectOrigin.Add(thisConnector.Origin);
            lstConnectOrigin.Add(o2);
            FamilyInstance newFi = this.NewTakeOffFitting(ptlist, lstConnectOrigin, symbol);
            // Only for typeName 33, and only when the new fitting's hand orientation is vertical,
            // is the fitting turned about the view axes. The angle is computed the same way as in
            // RotateFittingToDuct, but from the terminal's hand orientation. Example: a hand
            // orientation along the view's up direction is 90° from RightDirection and 0° from
            // UpDirection, so dip = π/2 and the fitting is rotated 90 degrees.
            if (typeName == 33)
            {
                if (newFi.HandOrientation.Normalize().IsAlmostEqualTo(XYZ.BasisZ) || newFi.HandOrientation.Normalize().IsAlmostEqualTo(-XYZ.BasisZ))
                {
                    HYRotateFamilyInstance hyRotate = new HYRotateFamilyInstance();
                    double dip = doc.ActiveView.RightDirection.Normalize().AngleTo(o.HandOrientation.Normalize());
                    dip = ((o.HandOrientation.Normalize().AngleTo(doc.ActiveView.UpDirection) > Math.PI / 2) ? Math.PI - dip : dip);
                    hyRotate.RotateElem(doc, newFi, dip * 180 / Math.PI);
                }
            }
            // Once the fitting exists the stub is removed, which leaves the fitting's unconnected
            // connector as the point the terminal must reach.
            doc.DeleteElement(connectDuct);
            Connector newConnector = HYRevitTools.GetElementUnConnector(newFi);
            // The offset from the terminal connector to the fitting's free connector is applied to
            // the terminal, so the two connectors coincide when ConnectTo is called.
            XYZ newPostion = newConnector.Origin.Subtract(thisConnector.Origin);
            rotateFi.MoveElem(newPostion, o);
            newConnector.ConnectTo(thisConnector);
            // The symbol is assigned again after placement, so the instance ends up with the
            // family that was looked up above.
            newFi.Symbol = symbol;
            UnifiedModified.SetSegmentRuleFitting(Path.Piping.DuctType, 6, ruleBackUp);
        }
        /// <summary>
        /// 同步管路位置
        /// </summary>
        /// <param name="ptlist"></param>
        /// <param name="connectDuct"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AlignDuctElement(HYPiping<Duct> ptlist, Duct connectDuct)
        {
            // The main duct's centreline is made unbounded, so a projection lands on the infinite
            // line even when the stub lies beyond the duct's ends.
            HYLine mupCenter = new HYLine(ptlist.StartConnector.Origin, ptlist.EndConnector.Origin);
            mupCenter.MakeUnBound();
            HYPiping<Duct> hyCn = new HYPiping<Duct>(connectDuct);
            XYZ hyStartConn = hyCn.StartConnector.Origin;
            // Unit direction of the stub, pointing from its end connector back to its start
            // connector.
            XYZ dirHyEnd = hyCn.StartConnector.Origin.Subtract(hyCn.EndConnector.Origin).Normalize();
            // Foot of the perpendicular from the stub's start point onto the main centreline.
            XYZ hyIntersection = mupCenter.GetProject(hyStartConn);

            // This line runs through that foot point parallel to the stub, and it is where the
            // stub's axis should lie.
            HYLine connCenter = new HYLine(hyIntersection, hyIntersection.Add(dirHyEnd));
            connCenter.MakeUnBound();

            // Projecting the stub's start point onto connCenter gives the translation that puts
            // the stub on that line. Example: with the main duct along X at y=0 and a vertical
            // stub starting at (1,0.2,0), the foot is (1,0,0) and the move is (0,-0.2,0).
            XYZ directionMove = connCenter.GetProject(hyStartConn).Subtract(hyStartConn);
            // Displacements within 0.0001 of zero are treated as already aligned, and no move is
            // made.
            if (directionMove == null || directionMove.IsAlmostEqualTo(new XYZ(0, 0, 0), 0.0001))
            {
                return;
            }
            HYRotateFamilyInstance rotateFi = new HYRotateFamilyInstance();
            rotateFi.MoveElement(directionMove, connectDuct);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RotateFittingToDuct(FamilyInstance o, HYPiping<Duct> Path, Duct connectDuct, Document doc)
        {
            // Acts only when the terminal's hand orientation is vertical, in either direction.
            // Otherwise it returns without changing anything.
            if (!(o.HandOrientation.Normalize().IsAlmostEqualTo(XYZ.BasisZ) || o.HandOrientation.Normalize().IsAlmostEqualTo(-XYZ.BasisZ)))
            {
                return;
            }
            // Needs a straight-line location on the main duct to take a direction from. A
            // non-curve or non-line location leaves everything unchanged.
            LocationCurve lc = Path.Piping.Location as LocationCurve;
            if (lc == null)
            {
                return;
            }
            if (lc.Curve as Line == null)
            {
                return;
            }
            XYZ pathDir = (lc.Curve as Line).Direction;
            HYRotateFamilyInstance hyRotate = new HYRotateFamilyInstance();
            // The angle from the view's right direction to the duct, which lies in [0, π], is
            // folded to π minus itself when the duct points away from the view's up direction.
            // Example: a duct along the view's down direction is π/2 from right and π from up, so
            // π − π/2 = π/2, the same as a duct pointing up.
            double dipAng = doc.ActiveView.RightDirection.Normalize().AngleTo(pathDir);
            dipAng = ((pathDir.AngleTo(doc.ActiveView.UpDirection) > Math.PI / 2) ? Math.PI - dipAng : dipAng);
            hyRotate.RotateElem(doc, o, dipAng * 180 / Math.PI);

            List<ElementId> eids = new List<ElementId>() { connectDuct.Id };
            // The stub is turned by 90° more than the terminal, about a vertical axis through the
            // terminal's location point. This assumes the terminal's Location is a LocationPoint.
            Line axis = Line.CreateBound((o.Location as LocationPoint).Point, (o.Location as LocationPoint).Point + XYZ.BasisZ);
            if (axis != null)
            {
                ElementTransformUtils.RotateElements(doc, eids, axis, Math.PI / 2 + dipAng);
            }
            // Regenerate so the rotated terminal and stub are current for the size and symbol
            // steps that the caller performs next.
            doc.Regenerate();
        }
        /// <summary>
        /// 1.5末端软碎片连接
        /// </summary>
        /// <param name="o"></param>
        /// <param name="Path"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InsertTakeOffFitting(FamilyInstance o, HYPiping<Duct> Path, int symIndex)
        {
            // Follows the same stub, fitting, delete and move sequence as ConnectDuctWithFitting,
            // but without rotation, centreline alignment or saving the routing rules. The stub
            // reaches 1.5 along the connector offset, and symIndex selects the family.
            Document doc = Path.Piping.Document;
            Connector thisConnector = HYRevitTools.GetElementConnector(Domain.DomainHvac, o);
            XYZ o1 = thisConnector.Origin;
            XYZ o2 = GetConnectorOffsetPointAt(thisConnector, 1.5);

            Duct connectDuct = HYRevitTools.NewDuct(Path.Piping, o1, o2);
            // The stub always takes its size from the terminal connector; there is no noOff
            // alternative here.
            SetDuctSizeFromConnector(thisConnector, connectDuct, false);
            doc.Regenerate();
            HYRotateFamilyInstance hyRotate = new HYRotateFamilyInstance();
            FamilySymbol symbol = GetTakeOffSymbol(Path, doc, symIndex);
            // The stub is given the same first-takeoff family as the main path, so
            // NewTakeOffFitting works with consistent ducts.
            HYPiping<Duct> hy_connectDuct_092 = new HYPiping<Duct>(connectDuct);
            GetTakeOffSymbol(hy_connectDuct_092, doc, symIndex);
            hy_connectDuct_092.GetCloseConnector(o2, false);

            List<Duct> ptlist = new List<Duct>();
            ptlist.Add(Path.Piping);
            ptlist.Add(hy_connectDuct_092.Piping);
            List<XYZ> lstConnectOrigin = new List<XYZ>();
            lstConnectOrigin.Add(thisConnector.Origin);
            lstConnectOrigin.Add(o2);
            FamilyInstance newFi = this.NewTakeOffFitting(ptlist, lstConnectOrigin, symbol);
            // The stub is deleted after the fitting is placed, leaving the fitting's unconnected
            // connector for the terminal.
            doc.DeleteElement(connectDuct);

            Connector newConnector = HYRevitTools.GetElementUnConnector(newFi);
            // Translation that brings the terminal's connector onto the fitting's free connector
            // before the two are connected.
            XYZ newPostion = newConnector.Origin.Subtract(thisConnector.Origin);

            hyRotate.MoveElem(newPostion, o);
            newConnector.ConnectTo(thisConnector);
            newFi.Symbol = symbol;
        }
        /// <summary>
        /// 检查是否相同
        /// </summary>
        /// <param name="DuctConnector"></param>
        /// <param name="FitConnector"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CompareSameConnector(Connector DuctConnector, Connector FitConnector)
        {
            // Connectors match only when they have the same profile shape and each dimension
            // differs by less than 0.001 in Revit internal units. Example: radii 0.25 and 0.2505
            // differ by 0.0005, which counts as the same.
            bool isConnect = false;
            double t = 0.001;
            if (DuctConnector.Shape != FitConnector.Shape)
            {
                return false;
            }
            switch (DuctConnector.Shape)
            {
                case ConnectorProfileType.Round:
                    if (Math.Abs(DuctConnector.Radius - FitConnector.Radius) < t)
                    {
                        isConnect = true;
                    }
                    break;
                case ConnectorProfileType.Rectangular:
                    if (Math.Abs(DuctConnector.Width - FitConnector.Width) < t && Math.Abs(DuctConnector.Height - FitConnector.Height) < t)
                    {
                        isConnect = true;
                    }
                    break;
                // Shapes other than round and rectangular, such as oval, are never reported as the
                // same.
                default:
                    isConnect = false;
                    break;
            }
            return isConnect;
        }
        /// <summary>
        /// 取得指定Symbol
        /// </summary>
        /// <param name="Path"></param>
        /// <param name="doc"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private FamilySymbol GetFirstTakeOffSymbol(HYPiping<Duct> Path, Document doc)
        {
            bool isFind = false;
            // Searches the duct fitting symbols already in the document and takes the first one
            // whose family name matches the end-home family.
            List<Autodesk.Revit.DB.Element> lstElement = HYElementFilter.GetElementByCategory(doc, typeof(FamilySymbol), BuiltInCategory.OST_DuctFitting);
            FamilySymbol symbol = null;
            foreach (Autodesk.Revit.DB.Element elem in lstElement)
            {
                if ((elem as FamilySymbol).Family.Name == ConnectDuct.CO_DD_End_Home)
                {
                    isFind = true;
                    symbol = elem as FamilySymbol;
                    break;
                }
            }
            if (!isFind)
            {
                Family f = null;
                // The family file path is built from the product's family folder, the Revit
                // version folder, the HVAC family folder and the family name with its file suffix.
                string url = System.IO.Path.Combine(WelviVio.LIB.Product.FamilyLocation,
                    RevitVersion.Version, ConnectCommon.HvacurpFamilys,
                    ConnectDuct.CO_DD_End_Home + ConnectDuct.CO_File_Suffix_rfa);
                // If the load fails, symbol stays null and is returned as null. If the family
                // loads, its first symbol is used.
                if (doc.LoadFamily(url, out f))
                {
                    foreach (FamilySymbol sy in f.GetSymbols()) {
                        if (sy != null)
                        {
                            symbol = sy;
                            break;
                        }
                    }
                }
            }
            // The path's first takeoff is switched to the found symbol only when it is not already
            // that family, and the symbol is passed on as it is.
            if (!Path.CheckFirstTakeOff(ConnectDuct.CO_DD_End_Home))
            {
                Path.ChangeFirstTakeOff(symbol);
            }
            return symbol;
        }
        /// <summary>
        /// 取得指定Symbol
        /// </summary>
        /// <param name="Path"></param>
        /// <param name="doc"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private FamilySymbol GetTakeOffSymbol(HYPiping<Duct> Path, Document doc, int symIndex)
        {
            bool isFind = false;
            List<Autodesk.Revit.DB.Element> lstElement = HYElementFilter.GetElementByCategory(doc, typeof(FamilySymbol), BuiltInCategory.OST_DuctFitting);
            FamilySymbol symbol = null;
            // symIndex 0 selects the end-home family, and any other value selects the finger-plate
            // family.
            string symName = symIndex == 0 ? ConnectDuct.CO_DD_End_Home : ConnectDuct.CO_DD_FingerPlate;
            foreach (Autodesk.Revit.DB.Element elem in lstElement)
            {
                // The cast is null-checked, so elements that are not FamilySymbol are skipped
                // instead of stopping the search.
                FamilySymbol tempFs = elem as FamilySymbol;
                if (tempFs != null && tempFs.Family.Name == symName)
                {
                    isFind = true;
                    symbol = elem as FamilySymbol;
                    break;
                }
            }
            if (!isFind)
            {
                Family f = null;
                string familyName = symName + ConnectDuct.CO_File_Suffix_rfa;
                string url = System.IO.Path.Combine(WelviVio.LIB.Product.FamilyLocation, 
                    RevitVersion.Version, ConnectCommon.HvacurpFamilys, familyName);
                if (doc.LoadFamily(url, out f))
                {
                    foreach (FamilySymbol sy in f.GetSymbols())
                    {
                        if (sy != null)
                        {
                            symbol = sy;
                            break;
                        }
                    }
                }
            }
            // The path's first takeoff is switched to the chosen family only if it is not already
            // using it.
            if (!Path.CheckFirstTakeOff(symName))
            {
                Path.ChangeFirstTakeOff(symbol);
            }
            return symbol;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Duct DuctConnectAirTerminalTakeOff(Duct duct, FamilyInstance airTerminal, bool connectBatch, int terminalConnType)
        {
            Duct outDuct = null;
            SubTransaction subTrans = null;
            try
            {
                Document doc = duct.Document;
                // The terminal connector supplies both the start of the terminal's axis and the
                // size given to every new duct.
                Connector checkConnector = GetValidConnector(airTerminal);
                subTrans = new SubTransaction(doc);
                subTrans.Start();
                IList<XYZ> pts = new List<XYZ>();
                pts.Add(checkConnector.Origin);
                // The second point lies along the connector's offset direction, so pts defines the
                // terminal's axis line.
                pts.Add(GetConnectorOffsetPoint(checkConnector));
                HYPiping<Duct> ducthy = new HYPiping<Duct>(duct);
                Curve checkLine = HYLineEx.HYGetBound(pts[0], pts[1]);
                Curve ductLine = HYLineEx.HYGetBound(ducthy.StartConnector.Origin, ducthy.EndConnector.Origin);
                // Both lines are made unbounded, so an intersection is found even when it lies
                // beyond the ends of the duct or the short axis segment.
                checkLine.MakeUnbound(); ductLine.MakeUnbound();
                // A null result means the axis and the centreline do not meet, for example when
                // they are skew or parallel, and the two-segment route below is used.
                XYZ intersection = IntersectCurves(checkLine, ductLine);
                if (intersection != null)
                {
                    Duct primaryDuct = null;
                    // 一级弯头连接
                    if (terminalConnType == 0)
                    {
                        // Type 0 draws a rigid branch from the intersection straight to the
                        // terminal connector. Any other type delegates to
                        // CreateFlexDuctConnection.
                        primaryDuct = HYRevitTools.NewDuct(ducthy.Piping, intersection, checkConnector.Origin);
                        SetDuctSizeFromConnector(checkConnector, primaryDuct, false);
                        doc.Regenerate();
                        HYPiping<Duct> PrimaryPt = new HYPiping<Duct>(primaryDuct);
                        // When the main duct is not along Y, the branch is rotated by π minus the
                        // duct's angle to the X axis.
                        if (!ducthy.IsYAxis())
                        {
                            double angle = ducthy.GetXAxisAngle();
                            PrimaryPt.Rotate(Math.PI - angle);
                        }
                        Connector primaryConn = PrimaryPt.GetCloseConnector(checkConnector.Origin, false);
                        // The branch is turned a further 90° when its connector's Y basis is not
                        // parallel to the terminal connector's, so that rectangular profiles line
                        // up before they are connected.
                        if (!AreBasisYParallel(checkConnector, primaryConn))
                        {
                            PrimaryPt.Rotate(Math.PI / 2);
                        }
                        primaryConn.ConnectTo(checkConnector);
                        doc.Regenerate();
                    }
                    else // 顶端支风管连接
                    {
                        primaryDuct = CreateFlexDuctConnection(doc, intersection, checkConnector, ducthy);
                    }
                    HYPiping<Duct> primaryHy = new HYPiping<Duct>(primaryDuct);
                    // The takeoff attaches the branch's connector nearest the intersection to the
                    // side of the main duct, without splitting it.
                    doc.Create.NewTakeoffFitting(primaryHy.GetAppropriateConnector(intersection), ducthy.Piping);
                    outDuct = primaryHy.Piping;
                }
                else
                {
                    // GetIntersectionPoints returns [foot point on the duct, corner point on the
                    // terminal axis] and sets breakPoint. With fewer than two points nothing is
                    // built, the empty sub-transaction commits and null is returned.
                    int breakPoint = 1;
                    IList<XYZ> fitIntersection = GetIntersectionPoints(pts[0], pts[1], ducthy, ref breakPoint);
                    if (fitIntersection != null && fitIntersection.Count > 1)
                    {
                        Duct bridge = null;
                        if (terminalConnType == 0)
                        {
                            // bridge runs from the corner up to the terminal. primaryDuct, created
                            // below, runs from the foot point on the main duct to the corner.
                            bridge = HYRevitTools.NewDuct(ducthy.Piping, fitIntersection[1], checkConnector.Origin);
                            SetDuctSizeFromConnector(checkConnector, bridge, false);
                            doc.Regenerate();
                            HYPiping<Duct> bridgeHy = new HYPiping<Duct>(bridge);
                            Connector brConn = bridgeHy.GetCloseConnector(checkConnector.Origin, false);
                            if (!AreBasisYParallel(checkConnector, brConn))
                            {
                                bridgeHy.Rotate(Math.PI / 2);
                            }
                            brConn.ConnectTo(checkConnector);
                            doc.Regenerate();
                        }
                        else // 顶端支风管连接
                        {
                            bridge = CreateFlexDuctConnection(doc, fitIntersection[1], checkConnector, ducthy);
                        }

                        Duct primaryDuct = HYRevitTools.NewDuct(ducthy.Piping, fitIntersection[0], fitIntersection[1]);
                        SetDuctSizeFromConnector(checkConnector, primaryDuct, false);
                        doc.Regenerate();
                        // The wrappers are crossed: PrimaryPt wraps bridge, the segment to the
                        // terminal, and BridgePt wraps primaryDuct, the segment on the duct's
                        // normal.
                        HYPiping<Duct> PrimaryPt = new HYPiping<Duct>(bridge);
                        HYPiping<Duct> BridgePt = new HYPiping<Duct>(primaryDuct);
                        if (!ducthy.IsYAxis())
                        {
                            double angle = ducthy.GetXAxisAngle();
                            PrimaryPt.Rotate(Math.PI - angle);
                        }
                        // A rectangular normal segment that lies along X is rotated 90° so its
                        // profile orientation matches the elbow that joins it.
                        if (BridgePt.IsXAxis() && BridgePt.IsRect())
                        {
                            BridgePt.Rotate90();
                        }
                        Connector primaryConn = PrimaryPt.GetAppropriateConnector(fitIntersection[1]);
                        Connector bridgeConn = BridgePt.GetAppropriateConnector(fitIntersection[1]);
                        // The elbow joins the two segments at the corner point.
                        doc.Create.NewElbowFitting(primaryConn, bridgeConn);
                        // breakPoint 1 means the foot lies inside the main duct, so a side takeoff
                        // is used. Otherwise the foot is at, or beyond, an end of the duct, and an
                        // elbow joins the segment to the duct's nearest connector.
                        if (breakPoint == 1)
                        {
                            doc.Create.NewTakeoffFitting(BridgePt.GetAppropriateConnector(fitIntersection[0]), ducthy.Piping);
                        }
                        else
                        {
                            Connector appconnDucthy = ducthy.GetAppropriateConnector(fitIntersection[0]);
                            Connector appconnBridge = BridgePt.GetAppropriateConnector(fitIntersection[0]);
                            doc.Create.NewElbowFitting(appconnBridge, appconnDucthy);
                        }
                        // The returned duct is the segment that starts on the main duct, not the
                        // one that reaches the terminal.
                        outDuct = BridgePt.Piping;
                    }
                }
                subTrans.Commit();//operation  is commit
                doc.Regenerate();
                return outDuct;
            }
            catch (Exception)
            {
                // Any exception makes the method return null. The finally block then rolls back
                // every change made since Start.
                outDuct = null;
                return outDuct;
            }
            finally
            {
                // Rollback runs for every path that did not reach Commit, including exceptions
                // thrown inside the try block.
                if (subTrans != null && TransactionStatus.Committed != subTrans.GetStatus())
                {
                    subTrans.RollBack();//operation  is undo
                }
            }
        }
        /// <summary>
        /// 求风口方向线与管路及其法线的交点
        /// </summary>
        /// <param name="startPoint"></param>
        /// <param name="endPoint"></param>
        /// <param name="ducthy"></param>
        /// <param name="breakPoint"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private IList<XYZ> GetIntersectionPoints(XYZ startPoint, XYZ endPoint, HYPiping<Duct> ducthy, ref int breakPoint)
        {
            IList<XYZ> points = new List<XYZ>();
            // Projecting onto the bounded location curve clamps the result to the duct segment,
            // while the unbounded line below does not clamp. Comparing the two shows whether the
            // foot point lies within the duct.
            IntersectionResult projectResult = ducthy.GetLocationCurve().Project(endPoint);
            Line ductLine = HYLineEx.HYGetBound(ducthy.StartConnector.Origin, ducthy.EndConnector.Origin);
            ductLine.MakeUnbound();
            IntersectionResult unboundResult = ductLine.Project(endPoint);
            points.Add(projectResult.XYZPoint);
            Line terminalLine = HYLineEx.HYGetBound(startPoint, endPoint);
            // The cross product is perpendicular to both the duct and the terminal axis. Example:
            // a duct along X at z=0 and a terminal pointing down from (4,3,5) give a foot point of
            // (4,0,0), a normal of (0,1,0) and a corner point of (4,3,0).
            XYZ normal = ductLine.Direction.CrossProduct(terminalLine.Direction);
            Line normalLine = HYLineEx.HYGetBound(projectResult.XYZPoint, projectResult.XYZPoint + normal);
            terminalLine.MakeUnbound();
            normalLine.MakeUnbound();
            IntersectionResultArray results = new IntersectionResultArray();
            // If the terminal axis and the normal line are disjoint, only the foot point is
            // returned, and callers treat that as no route.
            SetComparisonResult comparison = terminalLine.Intersect(normalLine, out results);
            if (SetComparisonResult.Disjoint != comparison && !results.IsEmpty)
            {
                points.Add(results.get_Item(0).XYZPoint);
            }
            XYZ projectPoint = projectResult.XYZPoint;
            // The two projections agree only when the foot point lies within the duct. A foot
            // within 0.01 of either end connector still gives 0, because there is no room for a
            // side fitting there.
            if (projectPoint.IsAlmostEqualTo(unboundResult.XYZPoint))
            {
                if (projectPoint.IsAlmostEqualTo(ducthy.StartConnector.Origin) || projectPoint.IsAlmostEqualTo(ducthy.EndConnector.Origin)
                    || projectPoint.DistanceTo(ducthy.StartConnector.Origin) < 0.01 || projectPoint.DistanceTo(ducthy.EndConnector.Origin) < 0.01)
                {
                    breakPoint = 0;
                }
                else
                {
                    breakPoint = 1;
                }
            }
            else
            {
                // The foot lies beyond the duct's ends. Example: a duct from x=0 to x=10 with the
                // point projecting at x=12 gives a clamped point of (10,0,0) against an unbounded
                // point of (12,0,0), so breakPoint is 0.
                breakPoint = 0;
            }
            return points;
        }
        /// <summary>
        /// H传F 三通连接
        /// </summary>
        /// <param name="duct"></param>
        /// <param name="airTerminal"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool DuctConnectAirTerminalTee(Duct duct, FamilyInstance airTerminal)
        {
            bool isOk = false;
            SubTransaction subTrans = null;
            try
            {
                Document doc = duct.Document;
                Connector checkConnector = GetValidConnector(airTerminal);
                subTrans = new SubTransaction(doc);
                subTrans.Start();
                // A terminal that is already connected raises an exception, which is rethrown
                // after the finally block rolls the sub-transaction back.
                if (checkConnector != null && checkConnector.IsConnected)
                {
                    throw new Exception("风口已被连接");
                }
                IList<XYZ> pts = new List<XYZ>();
                pts.Add(checkConnector.Origin);
                pts.Add(GetConnectorOffsetPoint(checkConnector));
                HYPiping<Duct> ducthy = new HYPiping<Duct>(duct);
                Curve checkLine = HYLineEx.HYGetBound(pts[0], pts[1]);
                Curve ductLine = HYLineEx.HYGetBound(ducthy.StartConnector.Origin, ducthy.EndConnector.Origin);
                checkLine.MakeUnbound(); ductLine.MakeUnbound();
                XYZ intersection = IntersectCurves(checkLine, ductLine);
                if (intersection != null)
                {
                    Duct bridge = HYRevitTools.NewDuct(ducthy.Piping, intersection, checkConnector.Origin);
                    SetDuctSizeFromConnector(checkConnector, bridge, false);
                    doc.Regenerate();
                    // The branch's connector nearest the terminal is connected to the terminal
                    // connector.
                    ConnectNearConnector(checkConnector, bridge);
                    HYPiping<Duct> hy_Bridge = new HYPiping<Duct>(bridge);
                    // Separate splits the main duct at the intersection. Index 1 of the result is
                    // taken as the second piece, and the original duct keeps the other side.
                    IList<Duct> outDuctLn = ducthy.Separate(intersection);
                    doc.Regenerate();
                    if (outDuctLn != null)
                    {
                        HYPiping<Duct> hy_out = new HYPiping<Duct>(outDuctLn[1]);
                        // The tee joins the original duct, the split-off piece and the branch,
                        // each through its connector nearest the intersection.
                        doc.Create.NewTeeFitting(
                            ducthy.GetAppropriateConnector(intersection),
                            hy_out.GetAppropriateConnector(intersection),
                            hy_Bridge.GetAppropriateConnector(intersection));
                        isOk = true;
                    }
                    else
                    {
                        // When Separate returns null, the sub-transaction still commits, keeping
                        // the branch without a tee, and false is returned.
                        isOk = false;
                    }
                }
                else
                {
                    int breakPoint = 1;
                    IList<XYZ> fitIntersection = GetIntersectionPoints(pts[0], pts[1], ducthy, ref breakPoint);
                    // The two-segment tee route is used only when the foot point lies strictly
                    // inside the duct. Every other case throws, which rolls back all changes.
                    if (breakPoint == 1 && fitIntersection != null && fitIntersection.Count > 1)
                    {
                        #region 纯弯头管路连接三通
                        Duct bridge_f = HYRevitTools.NewDuct(ducthy.Piping, fitIntersection[1], checkConnector.Origin);
                        SetDuctSizeFromConnector(checkConnector, bridge_f, false);
                        Duct primaryDuct = HYRevitTools.NewDuct(ducthy.Piping, fitIntersection[0], fitIntersection[1]);
                        SetDuctSizeFromConnector(checkConnector, primaryDuct, false);
                        doc.Regenerate();
                        ConnectNearConnector(checkConnector, bridge_f);
                        HYPiping<Duct> BridgePt_f = new HYPiping<Duct>(primaryDuct);

                        if (BridgePt_f.IsXAxis() && BridgePt_f.IsRect())
                        {
                            BridgePt_f.Rotate90();
                        }
                        HYPiping<Duct> brConn_f = new HYPiping<Duct>(bridge_f);
                        doc.Create.NewElbowFitting(
                            brConn_f.GetAppropriateConnector(fitIntersection[1]), 
                            BridgePt_f.GetAppropriateConnector(fitIntersection[1]));

                        // The main duct is split at the foot point instead of the corner, because
                        // the tee must sit on the main duct.
                        IList<Duct> separateDuct = ducthy.Separate(fitIntersection[0]);
                        doc.Regenerate();
                        if (separateDuct != null)
                        {
                            HYPiping<Duct> hy_out_f = new HYPiping<Duct>(separateDuct[1]);
                            doc.Create.NewTeeFitting(ducthy.GetAppropriateConnector(fitIntersection[0]),
                            hy_out_f.GetAppropriateConnector(fitIntersection[0]),
                            BridgePt_f.GetAppropriateConnector(fitIntersection[0]));
                            isOk = true;
                        }
                        else
                        {
                            isOk = false;
                        }
                        #endregion
                    }
                    else
                    {
                        throw new Exception("目标主管线弯头模式下暂不支持该风口管接入");
                    }
                }
                subTrans.Commit();//operation  is commit
                return isOk;
            }
            catch (Exception ex)
            {
                isOk = false;
                // The exception propagates to the caller, and the finally block still runs, so the
                // sub-transaction is rolled back first.
                throw ex;
            }
            finally
            {
                if (subTrans != null && TransactionStatus.Committed != subTrans.GetStatus())
                {
                    subTrans.RollBack();//operation  is undo
                }
            }
        }
    }
}
