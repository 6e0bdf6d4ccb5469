/*
 * Builds duct connections to air terminals within the partial HYDuctConnect class. Small geometry
 * helpers turn a terminal connector into a short line along its local Z axis, and
 * GetNearIntersection finds where that line meets a duct's axis. The two
 * DuctConnectAirTerminalElbow overloads then place a rigid or flexible stub from that point to the
 * terminal and join it to the duct with an elbow. ConnectVerticalTerminal classifies how two
 * terminals sit against one duct and picks takeoffs, tees, crosses or elbows from that, or else
 * connects each terminal on its own. PairDuctsBySystem groups ducts into same-system pairs.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using WelviVio.Revit;
using WelviVio.Revit.RevitExtension;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using static WelviVio.Revit.HYRevitTools;

namespace WelviVio.HVAC
{

    public partial class HYDuctConnect
    {
        /// <summary>
        /// 获取连接件的风管的宽
        /// </summary>
        /// <param name="connector"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)] private double GetConnectorSize(Connector connector)
        {
            // Returns the width for a rectangular connector and twice the radius for a round one,
            // so radius 0.25 gives 0.5; any other shape falls through and returns 0.
            double size = 0.0;
            if (connector.Shape == WelviVio.Revit.ConnectorSharp.Rect)
            {
                size = connector.Width;
            }
            else if (connector.Shape == WelviVio.Revit.ConnectorSharp.Round)
            {
                size = 2 * connector.Radius;
            }
            return size;
        }

        /// <summary>
        /// 获取连接件沿Z方向偏移若干倍风管尺寸的点
        /// </summary>
        /// <param name="connector"></param>
        /// <param name="factor"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)] private XYZ GetConnectorOffsetPoint(Connector connector, int factor = 2)
        {
            XYZ point = null;
            if (connector != null)
            {
                Transform coordinate = connector.CoordinateSystem;
                // The offset is factor times the connector size along the connector's local Z
                // axis: a rectangular connector 1.0 wide with the default factor 2 gives a point
                // 2.0 from the origin. A shape that GetConnectorSize maps to 0 gives the origin
                // itself, and a null connector gives null.
                point = connector.Origin + factor * GetConnectorSize(connector) * coordinate.BasisZ;
            }
            return point;
        }

        /// <summary>
        /// 获取连接件沿Z方向偏移指定距离的点
        /// </summary>
        /// <param name="connector"></param>
        /// <param name="distance"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)] private XYZ GetConnectorOffsetPointAt(Connector connector, double distance)
        {
            XYZ point = null;
            if (connector != null)
            {
                Transform coordinate = connector.CoordinateSystem;
                // Same as GetConnectorOffsetPoint but with an absolute distance in internal units,
                // independent of connector size; a negative distance moves against BasisZ.
                point = connector.Origin + distance * coordinate.BasisZ;
            }
            return point;
        }

        /// <summary>
        /// 按系统将风管成对筛选
        /// </summary>
        /// <param name="ducts"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)] private IList<HYPiping<Duct>> PairDuctsBySystem(IList<Duct> ducts)
        {
            IList<HYPiping<Duct>> pipings = new List<HYPiping<Duct>>();
            IList<HYPiping<Duct>> result = new List<HYPiping<Duct>>();
            foreach (Duct duct in ducts)
            {
                pipings.Add(new HYPiping<Duct>(duct));
            }
            // Ducts are sorted by system element id so that ducts of one system sit next to each
            // other before pairing.
            pipings = pipings.OrderBy(oPipe => oPipe.GetSystemElementId().IntegerValue).ToList<HYPiping<Duct>>();
            int count = pipings.Count;
            // Walks the sorted list two at a time. With ids 1,2,2,3: at i=0 the ids differ, so i
            // becomes -1 and the step lands on 1; ducts 1 and 2 match and are added; the inner
            // scan finds the 2→3 boundary at j=2 and sets i=1, so the step lands on 3, which has
            // no partner, and the result is those two ducts.
            for (int i = 0; i < count; i += 2)
            {
                if (i + 1 < count)
                {
                    if (pipings[i].GetSystemElementId().IntegerValue == pipings[i + 1].GetSystemElementId().IntegerValue)
                    {
                        result.Add(pipings[i]);
                        result.Add(pipings[i + 1]);
                        // Looks for the last duct of the current system so that the outer step
                        // resumes at the first duct of the next one; a group followed by another
                        // group adds only its first two ducts. A group that reaches the end of the
                        // list has no boundary, so the scan carries on two by two inside it.
                        for (int j = i + 1; j < count; j++)
                        {
                            if (j + 1 < count && pipings[j].GetSystemElementId().IntegerValue != pipings[j + 1].GetSystemElementId().IntegerValue)
                            {
                                i = j - 1;
                                break;
                            }
                        }
                    }
                    else
                    {
                        // A duct whose neighbour belongs to another system is skipped: stepping
                        // back one before the +2 step moves on by just one.
                        i = i - 1;
                    }
                }
            }
            return result;

        }

        /// <summary>
        /// 获取两条线的交点
        /// </summary>
        /// <param name="curve1"></param>
        /// <param name="curve2"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)] private XYZ IntersectCurves(Curve curve1, Curve curve2)
        {
            XYZ point = new XYZ();
            point = null;

            IntersectionResultArray results = new IntersectionResultArray();
            // Only the first intersection result is used, so curves that overlap or cross more
            // than once still give one point; a disjoint or empty result leaves null.
            SetComparisonResult comparison = curve1.Intersect(curve2, out results);
            if ((SetComparisonResult.Disjoint != comparison) && (results != null) && !results.IsEmpty)
            {
                point = results[0].XYZPoint;
            }
            return point;
        }

        /// <summary>
        /// 检查是否交点
        /// </summary>
        /// <param name="curve1"></param>
        /// <param name="curve2"></param>
        /// <param name="tolerance"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)] private XYZ GetNearIntersection(Curve curve1, Curve curve2, double tolerance)
        {
            XYZ point = new XYZ();
            point = null;
            // GetDLineP works from the endpoints of both curves; a null candidate skips the
            // distance test and the method returns null.
            XYZ intersection = GetDLineP(curve1.GetHYEndPoint(0), curve1.GetHYEndPoint(1), curve2.GetHYEndPoint(0), curve2.GetHYEndPoint(1));
            // MakeUnbound changes the caller's curve1 in place, so the distance is measured to its
            // infinite line rather than the segment. A crossing beyond the terminal's short offset
            // segment still counts, and curve1 keeps no bounds afterwards. Parallel lines have no
            // crossing and give null.
            curve1.MakeUnbound();
            if (intersection != null && curve1.Distance(intersection) <= tolerance)
            {
                point = intersection;
            }
            return point;
        }

        /// <summary>
        /// 判断风管连接风口时，是否需要创建弯头
        /// </summary>
        /// <param name="duct"></param>
        /// <param name="airTerminal"></param>
        /// <param name="terminalConnType"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)] public bool DuctConnectAirTerminalElbow(Duct duct, FamilyInstance airTerminal, int terminalConnType)
        {
            bool result = false;
            SubTransaction trans = null;
            try
            {
                Document doc = duct.Document;
                // GetValidConnector picks the terminal connector. Its origin and the point two
                // connector sizes out along its Z axis form line1, the terminal's outgoing axis.
                Connector conn = GetValidConnector(airTerminal);
                // Every element created below belongs to this sub-transaction, so the finally
                // block can undo all of them when the method throws or leaves without committing.
                trans = new SubTransaction(doc);
                trans.Start();
                IList<XYZ> pts = new List<XYZ>();
                pts.Add(conn.Origin);
                pts.Add(GetConnectorOffsetPoint(conn));
                HYPiping<Duct> hyDuct = new HYPiping<Duct>(duct);
                Curve line1 = HYLineEx.HYGetBound(pts[0], pts[1]);
                // line2 runs between the duct's two end connectors, which gives the duct's own
                // axis.
                Curve line2 = HYLineEx.HYGetBound(hyDuct.StartConnector.Origin, hyDuct.EndConnector.Origin);
                // The tolerance 0.001 is in Revit internal units (feet). Because line1 is
                // unbounded inside GetNearIntersection, a terminal axis meeting the duct axis at
                // any distance still qualifies; the terminal connector must also be free.
                XYZ pointOnLine = GetNearIntersection(line1, line2, 0.001);
                if (pointOnLine != null && !conn.IsConnected)
                {
                    Duct newDuct = null;
                    // terminalConnType 0 builds a rigid duct; any other value hands the work to
                    // CreateFlexDuctConnection.
                    if (terminalConnType == 0)
                    {
                        // The stub runs from the crossing point on the duct axis to the terminal
                        // connector.
                        newDuct = HYRevitTools.NewDuct(hyDuct.Piping, pointOnLine, conn.Origin);
                        SetDuctSizeFromConnector(conn, newDuct, false);
                        // Regenerate so the new duct's connectors carry the size just set before
                        // the duct is rotated and matched.
                        doc.Regenerate();
                        HYPiping<Duct> hyNewduct = new HYPiping<Duct>(newDuct);
                        // When the main duct is not along Y, the stub is turned by π minus the
                        // duct's angle to X; an angle of 0.5 rad gives a turn of about 2.64 rad.
                        if (!hyDuct.IsYAxis())
                        {
                            double anDuct = hyDuct.GetXAxisAngle();
                            hyNewduct.Rotate(Math.PI - anDuct);
                        }

                        Connector newCPLv = hyNewduct.GetCloseConnector(conn.Origin, false);
                        // If AreBasisYParallel reports the Y bases of the two connectors out of
                        // line, the stub gets one more 90° turn before ConnectTo; only this one
                        // extra turn is tried.
                        if (!AreBasisYParallel(conn, newCPLv))
                        {
                            hyNewduct.Rotate(90 * Math.PI / 180);
                        }

                        // newCPLv was fetched before the rotations, and that same connector object
                        // is joined to the terminal.
                        newCPLv.ConnectTo(conn);
                        doc.Regenerate();
                    }
                    else
                    {
                        newDuct = CreateFlexDuctConnection(doc, pointOnLine, conn, hyDuct);
                    }

                    // Both connectors nearest the crossing point are looked up. The elbow is
                    // placed only when neither is already connected; otherwise the stub is kept
                    // and committed, and the method returns false.
                    HYPiping<Duct> hyNewDuct = new HYPiping<Duct>(newDuct);
                    Connector conn1 = hyDuct.GetCloseConnector(pointOnLine, false);
                    Connector conn2 = hyNewDuct.GetCloseConnector(pointOnLine, false);
                    if (conn1 != null && conn2 != null && !conn1.IsConnected && !conn2.IsConnected)
                    {
                        doc.Create.NewElbowFitting(conn1, conn2);
                        result = true;
                    }
                }
                // The commit also happens when nothing was created or no elbow was placed, so only
                // the return value tells whether an elbow exists.
                trans.Commit();
                return result;
            }
            catch (Exception)
            {
                // Any exception from the steps above ends here, and the finally block then rolls
                // back every change made by this call.
                result = false;
                return result;
            }
            finally
            {
                TransactionStatus st = TransactionStatus.Uninitialized;
                // The status is checked after the return value is set. The commit runs only on the
                // normal path, so every other path is rolled back.
                st = trans.GetStatus();

                if (TransactionStatus.Committed != st)
                {
                    trans.RollBack();
                }
            }
        }

        /// <summary>
        /// 判断风管连接风口时，是否需要创建弯头
        /// </summary>
        /// <param name="duct"></param>
        /// <param name="airTerminal"></param>
        /// <param name="terminalConnType"></param>
        /// <param name="connMSG"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)] public bool DuctConnectAirTerminalElbow(Duct duct, FamilyInstance airTerminal, int terminalConnType, ref string connMSG)
        {
            // Works like the overload without connMSG but opens no sub-transaction, so it needs
            // the caller's open transaction, and changes made before an exception are not undone
            // here. connMSG is accepted but never written.
            bool result = false;
            try
            {
                Document doc = duct.Document;
                Connector conn = GetValidConnector(airTerminal);

                IList<XYZ> pts = new List<XYZ>();
                pts.Add(conn.Origin);
                pts.Add(GetConnectorOffsetPoint(conn));
                HYPiping<Duct> hyDuct = new HYPiping<Duct>(duct);
                Curve line1 = HYLineEx.HYGetBound(pts[0], pts[1]);
                Curve line2 = HYLineEx.HYGetBound(hyDuct.StartConnector.Origin, hyDuct.EndConnector.Origin);
                XYZ pointOnLine = GetNearIntersection(line1, line2, 0.001);
                if (pointOnLine != null && !conn.IsConnected)
                {
                    Duct newDuct = null;
                    if (terminalConnType == 0)
                    {
                        newDuct = HYRevitTools.NewDuct(hyDuct.Piping, pointOnLine, conn.Origin);
                        // For a rigid stub, ConnectNearConnector joins it to the terminal instead
                        // of the rotations used by the other overload.
                        ConnectNearConnector(conn, newDuct);
                    }
                    else
                    {
                        newDuct = CreateFlexDuctConnection(doc, pointOnLine, conn, hyDuct);
                    }

                    // Sizing from the terminal connector runs after either branch, so a flexible
                    // connection is resized here too.
                    SetDuctSizeFromConnector(conn, newDuct, false);
                    doc.Regenerate();
                    HYPiping<Duct> hyNewDuct = new HYPiping<Duct>(newDuct);
                    Connector conn1 = hyDuct.GetCloseConnector(pointOnLine, false);
                    Connector conn2 = hyNewDuct.GetCloseConnector(pointOnLine, false);
                    if (conn1 != null && conn2 != null && !conn1.IsConnected && !conn2.IsConnected)
                    {
                        doc.Create.NewElbowFitting(conn1, conn2);
                        result = true;
                    }
                }
                return result;
            }
            catch (Exception)
            {
                result = false;
                return result;
            }
        }


        /// <summary>
        /// Connects two terminals at the same height to one duct. For each terminal,
        /// CheckRelatePosition gives a position code, the point where it meets the duct, a point on
        /// its face and a stub duct (ConnDuct). Matching codes with a shared duct point choose the
        /// fitting; separate points connect the terminals one at a time through the four-argument
        /// overload. connDucts returns the duct or ducts to work on next, and connMSG returns a
        /// message-table text on failure.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public bool ConnectVerticalTerminal(FamilyInstance terminal1, FamilyInstance terminal2, Duct duct, ref string connMSG, ref List<Duct> connDucts)
        {
            bool result = true;
            Document doc = duct.Document;
            ConnVerticalTerminal cvt1 = new ConnVerticalTerminal();
            ConnVerticalTerminal cvt2 = new ConnVerticalTerminal();
            Connector conn1 = null;
            Connector conn2 = null;
            Duct newDuct = null;
            HYPiping<Duct> hyDuct1 = null;
            HYRotateFamilyInstance hyRotate = new HYRotateFamilyInstance();
            // All changes share this sub-transaction, which is committed only at the end of the
            // try block, so every early return of false is rolled back in the finally block.
            SubTransaction transi = new SubTransaction(doc);
            HYPiping<Duct> hyDuct = new HYPiping<Duct>(duct);
            Duct curDuct = duct;
            IList<Duct> connectDucts = new List<Duct>();
            IList<XYZ> connectPoints = new List<XYZ>();
            List<string> connectPtFormParame = new List<string>();
            try
            {
                transi.Start();
                if (terminal1 != null)
                {
                    conn1 = GetElementConnector(Domain.DomainHvac, terminal1);
                }
                if (terminal2 != null)
                {
                    conn2 = GetElementConnector(Domain.DomainHvac, terminal2);
                }
                // connDucts is replaced by a fresh list before any fitting work, so the caller
                // sees only ducts added during this call.
                connDucts = new List<Duct>();
                // A terminal that is null or has no HVAC connector ends the call with false and no
                // message.
                if (conn1 != null && conn2 != null)
                {
                    cvt1 = CheckRelatePosition(terminal1, duct);
                    cvt2 = CheckRelatePosition(terminal2, duct);
                    // The terminals must be level: connector heights that differ by more than this
                    // internal-unit tolerance fail with message 5324. Heights 10.000 and 10.010
                    // differ by 0.010 and pass.
                    if (Math.Abs(cvt1.Connector.Origin.Z - cvt2.Connector.Origin.Z) > 0.016404199475065617)
                    {
                        connMSG = StringLookup.StringTable.GetString(5324);
                        return false;
                    }
                    else
                    {
                        // Both codes must be at least 200; otherwise the call fails with message
                        // 5548.
                        if (cvt1.PositionType >= 200 && cvt2.PositionType >= 200)
                        {
                            // Points on the duct closer together than this tolerance count as one
                            // shared point, so a single fitting can serve both terminals. Points
                            // farther apart send each terminal through a separate connection
                            // below.
                            if (cvt1.PointOnDuct.DistanceTo(cvt2.PointOnDuct) <= 0.00984251968503937)
                            {
                                if ((cvt1.PositionType == 210 || cvt1.PositionType == 211) && (cvt2.PositionType == 210 || cvt2.PositionType == 211))
                                {
                                    // The on-curve test uses a third of the duct's width or height
                                    // as its tolerance, so a duct 0.9 wide accepts points within
                                    // 0.3. Passing the test gives two takeoffs from the terminal
                                    // connectors straight onto the duct; otherwise a tee is built
                                    // from the duct and both stubs.
                                    if (hyDuct.IsPointOnPipingCurve(cvt1.PointOnDuct, hyDuct.GetDuctWidthOrHeight() / 3.0))
                                    {
                                        doc.Create.NewTakeoffFitting(cvt2.Connector, hyDuct.Piping);
                                        doc.Create.NewTakeoffFitting(cvt1.Connector, hyDuct.Piping);
                                        result = true;
                                        doc.Regenerate();
                                        connDucts.Add(curDuct);
                                    }
                                    else
                                    {
                                        CollectTeeFittingInputs(hyDuct.Piping, cvt1.ConnDuct, cvt2.ConnDuct, ref connectDucts, ref connectPoints, ref connectPtFormParame, 1);
                                        // Success is read only from connMSG being null or empty
                                        // after the call, not from a return value.
                                        NewTeeFittingF(connectDucts, connectPoints, connectPtFormParame, ref connMSG);
                                        if (string.IsNullOrEmpty(connMSG))
                                        {
                                            result = true;
                                            doc.Regenerate();
                                            connDucts.Add(curDuct);
                                        }
                                        else
                                        {
                                            return false;
                                        }

                                    }
                                }
                                else if (cvt1.PositionType == 212 && cvt2.PositionType == 212)
                                {
                                    if (hyDuct.IsPointOnPipingCurve(cvt1.PointOnDuct, hyDuct.GetDuctWidthOrHeight() / 3.0))
                                    {
                                        // When both codes are 212 and the point is on the curve,
                                        // the result is a cross: the main duct is passed twice
                                        // with the two stubs in mode 2. Off the curve, the same
                                        // tee as for 210/211 is built.
                                        CollectCrossFittingInputs(hyDuct.Piping, hyDuct.Piping, cvt1.ConnDuct, cvt2.ConnDuct, ref connectDucts, ref connectPoints, ref connectPtFormParame, 2);
                                        NewCrossFitting(connectDucts, connectPoints, connectPtFormParame, ref connMSG);
                                        if (string.IsNullOrEmpty(connMSG))
                                        {
                                            result = true;
                                            doc.Regenerate();
                                            connDucts.Add(curDuct);
                                        }
                                        else
                                        {
                                            return false;
                                        }
                                    }
                                    else
                                    {
                                        CollectTeeFittingInputs(hyDuct.Piping, cvt1.ConnDuct, cvt2.ConnDuct, ref connectDucts, ref connectPoints, ref connectPtFormParame, 1);
                                        NewTeeFittingF(connectDucts, connectPoints, connectPtFormParame, ref connMSG);
                                        if (string.IsNullOrEmpty(connMSG))
                                        {
                                            result = true;
                                            doc.Regenerate();
                                            connDucts.Add(curDuct);
                                        }
                                        else
                                        {
                                            return false;
                                        }
                                    }
                                }
                                else if ((cvt1.PositionType == 213 && cvt2.PositionType == 213) || (cvt1.PositionType == 214 && cvt2.PositionType == 214) || (cvt1.PositionType == 215 && cvt2.PositionType == 215) || (cvt1.PositionType == 218 && cvt2.PositionType == 218))
                                {
                                    // For codes 213, 214, 215 or 218 shared by both terminals, a
                                    // linking duct is drawn from the first terminal's face point
                                    // to the duct point, sized from its connector and moved by
                                    // MovePiping. The stubs join it first, then it joins the main
                                    // duct.
                                    newDuct = HYRevitTools.NewDuct(duct, cvt1.PointOnFace, cvt1.PointOnDuct);
                                    ApplyConnectorSizeToDuct(newDuct, cvt1.Connector);
                                    hyRotate.MovePiping(newDuct);
                                    doc.Regenerate();

                                    hyDuct1 = new HYPiping<Duct>(newDuct);
                                    // A round linking duct uses mode 0 with the stubs first and
                                    // NewTeeFittingHT; a rectangular one puts the linking duct
                                    // first with mode 1 and NewTeeFittingHF. Any other shape
                                    // places no tee.
                                    if (hyDuct1.Shape == WelviVio.Revit.ConnectorSharp.Round)
                                    {
                                        CollectTeeFittingInputs(cvt1.ConnDuct, cvt2.ConnDuct, hyDuct1.Piping, ref connectDucts, ref connectPoints, ref connectPtFormParame, 0);
                                        NewTeeFittingHT(connectDucts, connectPoints, connectPtFormParame, ref connMSG);
                                        if (!string.IsNullOrEmpty(connMSG))
                                        {
                                            return false;
                                        }
                                    }
                                    if (hyDuct1.Shape == WelviVio.Revit.ConnectorSharp.Rect)
                                    {
                                        CollectTeeFittingInputs(hyDuct1.Piping, cvt1.ConnDuct, cvt2.ConnDuct, ref connectDucts, ref connectPoints, ref connectPtFormParame, 1);
                                        NewTeeFittingHF(connectDucts, connectPoints, connectPtFormParame, ref connMSG);
                                        if (!string.IsNullOrEmpty(connMSG))
                                        {
                                            return false;
                                        }
                                    }
                                    // On the curve, the linking duct is tapped into the main duct
                                    // with a takeoff; otherwise an elbow joins their ends nearest
                                    // the duct point. A null fitting fails with message 5348.
                                    if (hyDuct.IsPointOnPipingCurve(cvt1.PointOnDuct, hyDuct.GetDuctWidthOrHeight() / 3.0))
                                    {
                                        if (doc.Create.NewTakeoffFitting(hyDuct1.GetCloseConnector(cvt1.PointOnDuct, false), hyDuct.Piping) == null)
                                        {
                                            connMSG = StringLookup.StringTable.GetString(5348);
                                            return false;
                                        }

                                    }
                                    else
                                    {
                                        if (doc.Create.NewElbowFitting(hyDuct1.GetCloseConnector(cvt1.PointOnDuct, false), hyDuct.GetCloseConnector(cvt1.PointOnDuct, false)) == null)
                                        {
                                            connMSG = StringLookup.StringTable.GetString(5348);
                                            return false;
                                        }
                                    }
                                    doc.Regenerate();
                                    connDucts.Add(curDuct);
                                }
                                else if (cvt1.PositionType == 216 && cvt2.PositionType == 216)
                                {
                                    // Code 216 differs only in the last step: on the curve it
                                    // builds a tee from the main duct, passed twice, and the
                                    // linking duct, and an elbow failure reports message 5394.
                                    newDuct = HYRevitTools.NewDuct(duct, cvt1.PointOnFace, cvt1.PointOnDuct);
                                    ApplyConnectorSizeToDuct(newDuct, cvt1.Connector);
                                    hyRotate.MovePiping(newDuct);
                                    doc.Regenerate();

                                    hyDuct1 = new HYPiping<Duct>(newDuct);
                                    if (hyDuct1.Shape == WelviVio.Revit.ConnectorSharp.Round)
                                    {
                                        CollectTeeFittingInputs(cvt1.ConnDuct, cvt2.ConnDuct, hyDuct1.Piping, ref connectDucts, ref connectPoints, ref connectPtFormParame, 0);
                                        NewTeeFittingHT(connectDucts, connectPoints, connectPtFormParame, ref connMSG);
                                        if (!string.IsNullOrEmpty(connMSG))
                                        {
                                            return false;
                                        }
                                    }
                                    if (hyDuct1.Shape == WelviVio.Revit.ConnectorSharp.Rect)
                                    {
                                        CollectTeeFittingInputs(hyDuct1.Piping, cvt1.ConnDuct, cvt2.ConnDuct, ref connectDucts, ref connectPoints, ref connectPtFormParame, 1);
                                        NewTeeFittingHF(connectDucts, connectPoints, connectPtFormParame, ref connMSG);
                                        if (!string.IsNullOrEmpty(connMSG))
                                        {
                                            return false;
                                        }
                                    }
                                    if (hyDuct.IsPointOnPipingCurve(cvt1.PointOnDuct, hyDuct.GetDuctWidthOrHeight() / 3.0))
                                    {
                                        CollectTeeFittingInputs(hyDuct.Piping, hyDuct.Piping, hyDuct1.Piping, ref connectDucts, ref connectPoints, ref connectPtFormParame, 0);
                                        NewTeeFittingHT(connectDucts, connectPoints, connectPtFormParame, ref connMSG);
                                        if (!string.IsNullOrEmpty(connMSG))
                                        {
                                            return false;
                                        }
                                    }
                                    else
                                    {
                                        if (doc.Create.NewElbowFitting(hyDuct1.GetCloseConnector(cvt1.PointOnDuct, false), hyDuct.GetCloseConnector(cvt1.PointOnDuct, false)) == null)
                                        {
                                            connMSG = StringLookup.StringTable.GetString(5394);
                                            return false;
                                        }
                                    }
                                    doc.Regenerate();
                                    connDucts.Add(curDuct);
                                }
                                else
                                {
                                    // Any other pair of codes, including two different codes,
                                    // fails with message 5448.
                                    connMSG = StringLookup.StringTable.GetString(5448);
                                    return false;
                                }
                            }
                            else
                            {
                                // A terminal that cannot be connected fails the whole call; the
                                // duct to go on with is read from connDucts, which this call
                                // refills with the duct or the pieces it ends up with.
                                // Each call makes its own stub, so the classification stubs go first.
                                doc.DeleteElement(cvt1.ConnDuct);
                                doc.DeleteElement(cvt2.ConnDuct);
                                // The first terminal is connected to the original duct; on
                                // failure, connMSG keeps whatever that call wrote.
                                if (!ConnectVerticalTerminal(terminal1, duct, ref connMSG, ref connDucts))
                                {
                                    return false;
                                }
                                Duct newCurDuct = null;
                                if (connDucts != null && connDucts.Count > 0)
                                {
                                    if (connDucts.Count == 1)
                                    {
                                        newCurDuct = connDucts[0];
                                    }
                                    else if (connDucts.Count == 2)
                                    {
                                        // When two ducts come back, the one whose midpoint is
                                        // nearer terminal2's connector is chosen, and an exact tie
                                        // picks connDucts[0]. Midpoints 2.0 and 5.0 away choose
                                        // connDucts[0].
                                        HYPiping<Duct> hyDuct11 = new HYPiping<Duct>(connDucts[0]);
                                        HYPiping<Duct> hyDuct22 = new HYPiping<Duct>(connDucts[1]);

                                        XYZ midPoint1 = (hyDuct11.StartConnector.Origin + hyDuct11.EndConnector.Origin) / 2.0;
                                        XYZ midPoint2 = (hyDuct22.StartConnector.Origin + hyDuct22.EndConnector.Origin) / 2.0;
                                        newCurDuct = midPoint1.DistanceTo(GetElementConnector(Domain.DomainHvac, terminal2).Origin) > midPoint2.DistanceTo(GetElementConnector(Domain.DomainHvac, terminal2).Origin) ? connDucts[1] : connDucts[0];
                                    }
                                }

                                // No duct, or more than two, leaves newCurDuct null and fails with
                                // message 5502.
                                if (newCurDuct != null)
                                {
                                    // connDucts then holds what this second call returns, and that
                                    // becomes the caller's result.
                                    if (!ConnectVerticalTerminal(terminal2, newCurDuct, ref connMSG, ref connDucts))
                                    {
                                        return false;
                                    }
                                }
                                else
                                {
                                    connMSG = StringLookup.StringTable.GetString(5502);
                                    return false;
                                }
                            }
                        }
                        else
                        {
                            connMSG = StringLookup.StringTable.GetString(5548);
                            return false;
                        }
                    }
                }
                else
                {
                    return false;
                }
                // The commit is reached only when every branch above succeeded, and result is
                // still true at that point.
                transi.Commit();
            }
            catch (Exception)
            {
                // An exception sets message 5612, and the finally block rolls back all work,
                // including any changes the nested calls made before it.
                connMSG = StringLookup.StringTable.GetString(5612);
                result = false;
                return result;
            }
            finally
            {
                TransactionStatus st = TransactionStatus.Uninitialized;
                st = transi.GetStatus();

                if (TransactionStatus.Committed != st)
                {
                    transi.RollBack();
                }
            }
            return result;
        }
    }
}
