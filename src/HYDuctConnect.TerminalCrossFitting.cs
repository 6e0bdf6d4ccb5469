/*
 * Joins two air terminals to a main duct through one cross or tee fitting, but only when neither
 * terminal's axis meets the main duct's axis. For each terminal it builds a terminal-side duct and
 * an offset duct that meet the main duct at one shared point, and an elbow joins the two at a
 * corner. The offset ducts are then raised or lowered to line up with the top or bottom of the
 * main duct. All model changes in DuctCrossConnTerminal run in one SubTransaction, and its finally
 * block rolls that back unless it was committed, so a thrown exception or a failed geometry check
 * leaves nothing behind. ConnectElbowFitting picks elbow and transition families from routing
 * preferences first, and loads them only when none is set.
 */
using WelviVio.Revit;
using WelviVio.Public;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using System;
using System.Collections.Generic;
using System.Linq;
using WelviVio.Revit.RevitExtension;
using System.Runtime.CompilerServices;

namespace WelviVio.HVAC
{
    /// <summary>
    /// 新风机组风管连接
    /// </summary>
    public partial class HYDuctConnect
    {
        /// <summary>
        /// 【十字交叉】
        /// </summary>
        /// <param name="crossDirection">斜交方向</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        //通过交叉连接端部，传入参数duct送风主风管，airTerminal,airTerminal2端部，endPoint:最初风管的端部管件,terminalConnType端部连接类型（0：上游，2：下游）
        //globePnt:新风处理机组连接点
        public IList<Duct> DuctCrossConnTerminal(ref Duct duct, FamilyInstance airTerminal, FamilyInstance airTerminal2, ref XYZ endPoint, int terminalConnType, XYZ globePnt, int alignType, XYZ crossDirection = null)
        {
            // On success this holds the two offset ducts. Null means failure. It stays empty when
            // either terminal axis already meets the main duct axis, because then nothing is
            // built.
            IList<Duct> ducts = new List<Duct>();

            // Declared outside try so that finally can roll back whatever an early return or
            // exception leaves uncommitted.
            SubTransaction subTransaction = null;
            try
            {
                Document doc = duct.Document;
                Connector connector1 = GetValidConnector(airTerminal);
                Connector connector2 = GetValidConnector(airTerminal2);
                subTransaction = new SubTransaction(doc);
                subTransaction.Start();

                IList<XYZ> ptList = new List<XYZ>();
                IList<XYZ> ptList2 = new List<XYZ>();

                // Each terminal becomes a two-point line: its connector origin and the point
                // GetConnectorOffsetPoint derives from it. The pair fixes the terminal's axis.
                ptList.Add(connector1.Origin);
                ptList.Add(GetConnectorOffsetPoint(connector1));

                ptList2.Add(connector2.Origin);
                ptList2.Add(GetConnectorOffsetPoint(connector2));

                HYPiping<Duct> hyDuct = new HYPiping<Duct>(duct);
                Curve ductCurve = ptList[0].HYGetBound(ptList[1]);
                // The lines are made unbound, so the intersection tests below treat them as
                // infinite axes rather than segments. A terminal facing the main duct from a
                // distance still counts as meeting it.
                ductCurve.MakeUnbound();
                Curve mainDuctCurve = hyDuct.StartConnector.Origin.HYGetBound(hyDuct.EndConnector.Origin);
                mainDuctCurve.MakeUnbound();
                Curve ductCurve2 = ptList2[0].HYGetBound(ptList2[1]);
                ductCurve2.MakeUnbound();
                IList<Duct> tempDucts = new List<Duct>();

                IList<XYZ> locations = new List<XYZ>();
                string connectorName = "";
                List<string> crossNames = new List<string>(); //交叉配件的类型名称
                //区分新风机组端部风管是否需做一定偏移量
                XYZ intersectPt = IntersectCurves(ductCurve, mainDuctCurve);
                XYZ intersectPt22 = IntersectCurves(ductCurve2, mainDuctCurve);
                HYRotateFamilyInstance rotate = new HYRotateFamilyInstance();
                ConnectDuctsByFitting connectOperator = new ConnectDuctsByFitting();
                // The name of the main duct's start connector shape decides which fitting families
                // are tried below. Any other shape throws, which ends in a null result.
                string startType = HYRevitTools.GetConnectorSharpName(hyDuct.StartConnector.Connector);
                // Only when both tests give null is anything built. Otherwise the block is
                // skipped, and the empty list is committed and returned.
                if (intersectPt == null && intersectPt22 == null) //区分新风机组端部风管是否需做一定偏移量
                {
                    //分别计算并延长与接入角的偏移量
                    int intSide = 1;
                    int intSide2 = 1;
                    // intSide and intSide2 come back through ref and later choose between the
                    // split-and-cross path and the tee path.
                    IList<XYZ> ptsnewTerminal = GetIntersectionPoints(ptList[0], ptList[1], hyDuct, ref intSide);
                    IList<XYZ> ptsnewTerminal2 = GetIntersectionPoints(ptList2[0], ptList2[1], hyDuct, ref intSide2);
                    if (ptsnewTerminal == null || ptsnewTerminal.Count < 2 || ptsnewTerminal2 == null || ptsnewTerminal2.Count < 2)
                    {
                        ducts = null;
                        return ducts;
                    }
                    // Both terminals must land on the same main-duct point, within 0.0001, because
                    // one fitting joins them there. Otherwise null is returned and finally rolls
                    // back.
                    if (!ptsnewTerminal[0].IsAlmostEqualTo(ptsnewTerminal2[0], 0.0001))
                    {
                        ducts = null;
                        return ducts;
                    }
                    Duct duct1 = null;
                    Duct duct2 = null;
                    // Each call yields a terminal-side duct (duct1 or duct3) and an offset duct
                    // (duct2 or duct4) for its own terminal.
                    CreateConnectedDucts(ref duct1, ref duct2, hyDuct, connector1, ptsnewTerminal, terminalConnType, alignType);//偏移处理
                    Duct duct3 = null;
                    Duct duct4 = null;
                    CreateConnectedDucts(ref duct3, ref duct4, hyDuct, connector2, ptsnewTerminal2, terminalConnType, alignType);//偏移处理
                    HYPiping<Duct> hyDuct1 = new HYPiping<Duct>(duct1);
                    HYPiping<Duct> hyDuct2 = new HYPiping<Duct>(duct2);
                    HYPiping<Duct> hyDuct3 = new HYPiping<Duct>(duct3);
                    HYPiping<Duct> hyDuct4 = new HYPiping<Duct>(duct4);
                    //偏移出来的管道需要修改对正参数否则会出现向上或向下
                    AlignPipingAxes(hyDuct, hyDuct1, hyDuct3, hyDuct2, hyDuct4, alignType);

                    // Each terminal's two ducts meet at that terminal's corner point, where an
                    // elbow joins them.
                    ConnectDuctsWithElbow(hyDuct1, hyDuct2, ptsnewTerminal[1], doc);
                    ConnectDuctsWithElbow(hyDuct3, hyDuct4, ptsnewTerminal2[1], doc);

                    // Only when both sides equal 1 is the main duct split and a cross used. Any
                    // other combination keeps the main duct whole and uses a tee.
                    if (intSide == 1 && intSide2 == 1) //正方向切换
                    {
                        // Splitting at the shared point gives the two main-duct pieces the cross
                        // joins. Regenerate makes their geometry current before it is read.
                        IList<Duct> ductsTest = hyDuct.Separate(ptsnewTerminal[0]);
                        doc.Regenerate();
                        // When the split fails, the ducts and elbows built so far are committed,
                        // yet the caller still receives null.
                        if (ductsTest == null)
                        {
                            ducts = null;
                            subTransaction.Commit();
                            return ducts;
                        }
                        rotate.MovePiping(ductsTest[0]);//切换后，风管方向统一
                        rotate.MovePiping(ductsTest[1]);//切换后，风管方向统一

                        //判断出现在哪侧区分接入管定义
                        HYPiping<Duct> hyDuctTest2 = new HYPiping<Duct>(ductsTest[1]);
                        List<Connector> connectorsBase = new List<Connector>();
                        connectorsBase.Add(hyDuct.GetNearConnectorToPoint(ptsnewTerminal[0]));
                        connectorsBase.Add(hyDuctTest2.GetNearConnectorToPoint(ptsnewTerminal[0]));
                        connectorsBase.Add(hyDuct2.GetNearConnectorToPoint(ptsnewTerminal[0]));
                        connectorsBase.Add(hyDuct4.GetNearConnectorToPoint(ptsnewTerminal[0]));
                        SortConnectorsByDirection(connectorsBase, crossDirection);

                        tempDucts = new List<Duct>();
                        locations = new List<XYZ>();
                        // The piece nearer globePnt goes first and becomes hyDuct, and the other
                        // becomes hyDuctTest2. The fitting routines pair each duct with its
                        // location by index, so ducts and locations must be appended in step.
                        if (IsFirstDuctNearer(ductsTest[0], ductsTest[1], globePnt))
                        {
                            tempDucts.Add(ductsTest[0]);
                            hyDuct = new HYPiping<Duct>(ductsTest[0]);
                            // Each location is the midpoint of the duct's curve ends. For example,
                            // ends (0,0,0) and (10,0,0) give (5,0,0).
                            locations.Add((HYRevitTools.GetElementCurve(ductsTest[0], 0) + HYRevitTools.GetElementCurve(ductsTest[0], 1)) / 2);
                            tempDucts.Add(ductsTest[1]);
                            hyDuctTest2 = new HYPiping<Duct>(ductsTest[1]);
                            locations.Add((HYRevitTools.GetElementCurve(ductsTest[1], 0) + HYRevitTools.GetElementCurve(ductsTest[1], 1)) / 2);
                        }
                        else
                        {
                            tempDucts.Add(ductsTest[1]);
                            hyDuct = new HYPiping<Duct>(ductsTest[1]);
                            locations.Add((HYRevitTools.GetElementCurve(ductsTest[1], 0) + HYRevitTools.GetElementCurve(ductsTest[1], 1)) / 2);
                            tempDucts.Add(ductsTest[0]);
                            hyDuctTest2 = new HYPiping<Duct>(ductsTest[0]);
                            locations.Add((HYRevitTools.GetElementCurve(ductsTest[0], 0) + HYRevitTools.GetElementCurve(ductsTest[0], 1)) / 2);
                        }
                        // The two offset ducts follow as the third and fourth entries, after the
                        // two main-duct pieces.
                        tempDucts.Add(hyDuct2.Piping);
                        locations.Add((HYRevitTools.GetElementCurve(hyDuct2.Piping, 0) + HYRevitTools.GetElementCurve(hyDuct2.Piping, 1)) / 2);
                        tempDucts.Add(hyDuct4.Piping);
                        locations.Add((HYRevitTools.GetElementCurve(hyDuct4.Piping, 0) + HYRevitTools.GetElementCurve(hyDuct4.Piping, 1)) / 2);

                        crossNames = new List<string>();
                        // For one shape the cross family names come from ConnectDuctManage. For
                        // the other they are three fixed string-table entries passed to
                        // NewCrossFitting. Either routine fills connectorName through ref.
                        if (startType == StringLookup.StringTable.GetName(190))
                        {
                            ConnectDuctManage connectDuctTypeName = new ConnectDuctManage();
                            crossNames = connectDuctTypeName.GetRoundAngleCrossNames();
                            connectOperator.IsConnecteddByCross(tempDucts, locations, crossNames, ref connectorName);
                        }
                        else if (startType == StringLookup.StringTable.GetName(7412))
                        {
                            crossNames.Add(
                                 StringLookup.StringTable.GetName(7660)

                            );
                            crossNames.Add(
                                StringLookup.StringTable.GetName(7684)

                            );
                            crossNames.Add(
                                StringLookup.StringTable.GetName(7710)

                            );
                            NewCrossFitting(tempDucts, locations, crossNames, ref connectorName);
                        }
                        else
                        {
                            // Thrown for any shape other than these two. The catch below turns it
                            // into a null result and a rollback.
                            throw new Exception(StringLookup.StringTable.GetName(6376));
                        }

                        // Only the two offset ducts are returned. The caller's duct is replaced by
                        // whichever main-duct piece PickDuctNearestPoint picks, and endPoint can
                        // change through ref.
                        ducts.Add(hyDuct2.Piping);
                        ducts.Add(hyDuct4.Piping);
                        rotate.MovePiping(hyDuct2.Piping);
                        rotate.MovePiping(hyDuct4.Piping);
                        duct = PickDuctNearestPoint(hyDuct, hyDuctTest2, ref endPoint);
                        rotate.MovePiping(duct);

                    }
                    else //反方向切换
                    {
                        // Without a split, the main duct stays whole and a three-duct tee joins
                        // both offset ducts to it. The main duct is listed first for one shape and
                        // last for the other.
                        crossNames = new List<string>();
                        if (startType == StringLookup.StringTable.GetName(190))
                        {
                            tempDucts = new List<Duct>();
                            locations = new List<XYZ>();
                            tempDucts.Add(hyDuct.Piping);
                            locations.Add((HYRevitTools.GetElementCurve(hyDuct.Piping, 0) + HYRevitTools.GetElementCurve(hyDuct.Piping, 1)) / 2);
                            tempDucts.Add(hyDuct2.Piping);
                            locations.Add((HYRevitTools.GetElementCurve(hyDuct2.Piping, 0) + HYRevitTools.GetElementCurve(hyDuct2.Piping, 1)) / 2);
                            tempDucts.Add(hyDuct4.Piping);
                            locations.Add((HYRevitTools.GetElementCurve(hyDuct4.Piping, 0) + HYRevitTools.GetElementCurve(hyDuct4.Piping, 1)) / 2);
                            ConnectDuctManage connectDuctTypeName = new ConnectDuctManage();
                            crossNames = connectDuctTypeName.GetYShapeTeeNames();
                            connectOperator.IsConnecteddByYShapeTee(tempDucts, locations, crossNames, ref connectorName);

                        }
                        else if (startType == StringLookup.StringTable.GetName(7412))
                        {
                            tempDucts = new List<Duct>();
                            locations = new List<XYZ>();

                            tempDucts.Add(hyDuct2.Piping);
                            locations.Add((HYRevitTools.GetElementCurve(hyDuct2.Piping, 0) + HYRevitTools.GetElementCurve(hyDuct2.Piping, 1)) / 2);
                            tempDucts.Add(hyDuct4.Piping);
                            locations.Add((HYRevitTools.GetElementCurve(hyDuct4.Piping, 0) + HYRevitTools.GetElementCurve(hyDuct4.Piping, 1)) / 2);
                            tempDucts.Add(hyDuct.Piping);
                            locations.Add((HYRevitTools.GetElementCurve(hyDuct.Piping, 0) + HYRevitTools.GetElementCurve(hyDuct.Piping, 1)) / 2);
                            crossNames.Add(
                                StringLookup.StringTable.GetName(6302)
                            );
                            crossNames.Add(
                                StringLookup.StringTable.GetName(6326)
                            );
                            crossNames.Add(
                                StringLookup.StringTable.GetName(6352)
                            );
                            NewTeeFittingT(tempDucts, locations, crossNames, ref connectorName);
                        }
                        else
                        {
                            throw new Exception(StringLookup.StringTable.GetName(6376));
                        }

                        ducts.Add(hyDuct2.Piping);
                        ducts.Add(hyDuct4.Piping);
                        // The caller's duct becomes the choice PickDuctNearestEnd makes from the
                        // unsplit main duct, with endPoint passed by ref.
                        duct = PickDuctNearestEnd(hyDuct, ref endPoint);
                        rotate.MovePiping(duct);


                    }
                }
                // Reached on success, and also when a terminal axis meets the main axis; in that
                // case an empty list is committed.
                subTransaction.Commit();
                return ducts;
            }
            catch (Exception)
            {
                // Any failure, including the shape throw above, gives null, and finally then rolls
                // the SubTransaction back.
                ducts = null;
                return ducts;
            }
            finally
            {
                // Rolls back on every path that did not commit, so the early returns need no
                // cleanup of their own.
                if (subTransaction != null && subTransaction.GetStatus() != TransactionStatus.Committed)
                {
                    subTransaction.RollBack();
                }
            }
        }
        /// <summary>
        /// Joins four ready-made ducts at one cross fitting, choosing family names by the shape
        /// name in startType. It returns the connectorName filled in by the fitting routine. For
        /// any other shape it returns the message text instead of throwing, so failure shows only
        /// in the returned string.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string ConnectCrossFitting(HYPiping<Duct> hyDuct, HYPiping<Duct> hyDuct1, HYPiping<Duct> hyDuct2, HYPiping<Duct> hyDuct3, string startType)
        {
            string connectorName = "";
            List<string> crossNames = new List<string>(); //交叉配件的类型名称
            IList<Duct> ducts = new List<Duct>();
            IList<XYZ> locations = new List<XYZ>();
            // Ducts and locations are filled in step, so each index pairs a duct with its
            // midpoint.
            ducts.Add(hyDuct.Piping);
            locations.Add(GetLocation(hyDuct));
            ducts.Add(hyDuct1.Piping);
            locations.Add(GetLocation(hyDuct1));
            ducts.Add(hyDuct2.Piping);
            locations.Add(GetLocation(hyDuct2));
            ducts.Add(hyDuct3.Piping);
            locations.Add(GetLocation(hyDuct3));
            if (startType == StringLookup.StringTable.GetName(190))
            {
                ConnectDuctManage connectDuctTypeName = new ConnectDuctManage();
                crossNames = connectDuctTypeName.GetRoundAngleCrossNames();
                new ConnectDuctsByFitting().IsConnecteddByCross(ducts, locations, crossNames, ref connectorName);

            }
            else if (startType == StringLookup.StringTable.GetName(7412))
            {
                crossNames.Add(
                     StringLookup.StringTable.GetName(7660)

                );
                crossNames.Add(
                    StringLookup.StringTable.GetName(7684)

                );
                crossNames.Add(
                    StringLookup.StringTable.GetName(7710)

                );
                NewCrossFitting(ducts, locations, crossNames, ref connectorName);
            }
            else
            {

                // Unlike DuctCrossConnTerminal, this path returns the message rather than
                // throwing.
                return StringLookup.StringTable.GetName(6376);
            }
            return connectorName;
        }
        /// <summary>
        /// 坐标值
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private XYZ GetLocation(HYPiping<Duct> hyDuct)
        {
            // Midpoint of the two connector origins. For example, (0,0,0) and (10,4,2) give
            // (5,2,1).
            XYZ startPoint = hyDuct.StartConnector.Origin;
            XYZ endPoint = hyDuct.EndConnector.Origin;
            XYZ location =
               startPoint.Add(endPoint)
                / 2;
            return location;
        }
        /// <summary>
        /// 偏移管件
        /// </summary>
        /// <param name="duct1">端部接入风管</param>
        /// <param name="duct2">偏移风管</param>
        /// <param name="hyDuct">原风管</param>
        /// <param name="connector">端部风管接口</param>
        /// <param name="ptsnewTerminal">与原风管的交点</param>
        /// <param name="terminalConnType">端部连接类型（0：上游，2：下游）</param>
        /// <param name="alignType">对正类型（0：顶高程 1：中心线 2：底高程）</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CreateConnectedDucts(ref Duct duct1, ref Duct duct2, HYPiping<Duct> hyDuct, Connector connector, IList<XYZ> ptsnewTerminal, int terminalConnType, int alignType)
        {
            Document doc = hyDuct.Piping.Document;
            // Type 0 builds a rigid duct from the corner to the terminal and connects it directly.
            // Any other value goes through CreateFlexDuctConnection instead.
            if (terminalConnType == 0)
            {
                duct1 = CreateDuctByShape(hyDuct.Piping, connector.Shape, ptsnewTerminal[1], connector.Origin);
                SetDuctSizeFromConnector(connector, duct1, false);
                HYPiping<Duct> hyDuct1 = new HYPiping<Duct>(duct1);
                Connector connDuct1 = hyDuct1.GetCloseConnector(connector.Origin, false);
                // If the BasisY of the duct's end does not match the terminal connector's, the
                // duct is turned by π/2 before ConnectTo, so the two sections line up.
                if (!AreBasisYParallel(connector, connDuct1))
                {
                    hyDuct1.Rotate(Math.PI / 2);
                }
                connDuct1.ConnectTo(connector);
            }
            else
            {
                //针对末端为下游的修改逻辑
                duct1 = CreateFlexDuctConnection(doc, ptsnewTerminal[1], connector, hyDuct);
            }

            // The offset duct runs from the main-duct point (index 0) to the corner (index 1) and
            // takes the terminal connector's shape and size.
            duct2 = CreateDuctByShape(hyDuct.Piping, connector.Shape, ptsnewTerminal[0], ptsnewTerminal[1]);
            // The offset duct takes the terminal connector's size, not the main duct's, so a size
            // change can occur at the main duct.
            SetDuctSizeFromConnector(connector, duct2, false);
            // Regenerate comes before SetConnectOffset, so the new duct's size and offset read
            // back current values.
            doc.Regenerate();
            SetConnectOffset(hyDuct.Piping, duct2, alignType);
        }
        /// <summary>
        /// 根据主风管的对正方式，偏移辅助风管的对正方式
        /// </summary>
        /// <param name="ductSupport">主风管</param>
        /// <param name="ductTemp">处理过的辅助风管</param>
        /// <param name="alignType">对正方式</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetConnectOffset(Duct ductSupport, Duct ductTemp, int alignType)
        {
            HYPiping<Duct> hyDuctSupport = new HYPiping<Duct>(ductSupport);
            HYPiping<Duct> hyDuctTemp = new HYPiping<Duct>(ductTemp);
            // A riser has no top or bottom to align; moving it would lift it off its ends.
            if (hyDuctTemp.IsZAxis()) return;
            // Offset is used as the centre elevation: the top is the offset plus half the height,
            // and the bottom is the offset minus half the height.
            double supDH = hyDuctSupport.GetHeightOrDiameter();
            double supOffSet = hyDuctSupport.GetOffSet();
            double tempDH = hyDuctTemp.GetHeightOrDiameter();
            double tempOffSet = hyDuctTemp.GetOffSet();
            XYZ vector = new XYZ(0, 0, 1);
            HYRotateFamilyInstance rotate = new HYRotateFamilyInstance();
            //顶对齐
            if (alignType == 0)
            {
                // Top example: main offset 3 and height 2 put its top at 4. A branch with offset 3
                // and height 1 gives 3 + 1 - 0.5 - 3 = 0.5, which lifts the branch top to 4.
                double moveDis = supOffSet + supDH / 2 - tempDH / 2 - tempOffSet;
                rotate.MoveElement(moveDis * vector, ductTemp);
                // Regenerate after each move, so later reads of this duct see its new elevation.
                ductSupport.Document.Regenerate();
            }
            // alignType 1 (centre line) and any other value match neither branch, so the duct
            // stays where it is.
            if (alignType == 2)
            {
                // Bottom example with the same sizes: 3 - 1 + 0.5 - 3 = -0.5, which drops the
                // branch bottom from 2.5 to the main bottom of 2.
                double moveDis = supOffSet - supDH / 2 + tempDH / 2 - tempOffSet;
                rotate.MoveElement(moveDis * vector, ductTemp);
                ductSupport.Document.Regenerate();
            }


        }
        /// <summary>
        /// 按主风管方向旋转接入风管和偏移风管
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AlignPipingAxes(HYPiping<Duct> mainDuct, HYPiping<Duct> firstTerminalDuct, HYPiping<Duct> secondTerminalDuct, HYPiping<Duct> firstOffsetDuct, HYPiping<Duct> secondOffsetDuct, int alignType)
        {
            // Skipped when the main duct runs along Y. Otherwise both terminal-side ducts turn by
            // π minus the main duct's X-axis angle; for example, an angle of π/6 gives 5π/6.
            if (!mainDuct.IsYAxis())
            {
                double angle = mainDuct.GetXAxisAngle();
                firstTerminalDuct.Rotate(Math.PI - angle);
                secondTerminalDuct.Rotate(Math.PI - angle);
            }
            // Only rectangular offset ducts lying along X are turned by 90°. Their vertical
            // alignment is then applied again, so the position matches the new orientation.
            if (firstOffsetDuct.IsXAxis() && firstOffsetDuct.IsRect())
            {
                firstOffsetDuct.Rotate90();
                SetConnectOffset(mainDuct.Piping, firstOffsetDuct.Piping, alignType);
            }
            if (secondOffsetDuct.IsXAxis() && secondOffsetDuct.IsRect())
            {
                secondOffsetDuct.Rotate90();
                SetConnectOffset(mainDuct.Piping, secondOffsetDuct.Piping, alignType);
            }
        }

        /// <summary>
        /// Makes sure each duct has an elbow family and, when the sizes differ, a transition
        /// family. It then places an elbow where the two duct lines meet. elbow stays null if the
        /// lines don't meet, or if either chosen connector is missing or already connected.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ConnectElbowFitting(HYPiping<Duct> hyDuct1, HYPiping<Duct> hyDuct2,
XYZ location, Document doc, out FamilyInstance elbow)
        {
            string ductType = string.Empty;
            elbow = null;
            FamilySymbol elbowFamily = null;
            // The first elbow rule of the routing preference is used first. A missing rule, or a
            // part that is not a FamilySymbol, leaves elbowFamily null.
            if (hyDuct1.Piping.DuctType.RoutingPreferenceManager.GetNumberOfRules(
                RoutingPreferenceRuleGroupType.Elbows) > 0)
            {
                elbowFamily = RevitDocumentExtension.GetElementById(doc,
                hyDuct1.Piping.DuctType.RoutingPreferenceManager.GetRule(
                RoutingPreferenceRuleGroupType.Elbows, 0).MEPPartId
                ) as FamilySymbol;
            }
            if (elbowFamily == null)
            {


                // Next, a symbol already in the document is tried. Only after that is one loaded
                // by shape name in a nested SubTransaction, then activated and committed. Any
                // failure rolls the SubTransaction back if it started, and rethrows.
                if (!TryFindElbowSymbol(doc, out elbowFamily))
                {
                    SubTransaction sub = null;
                    try
                    {
                        sub = new SubTransaction(doc);
                        sub.Start();
                        ConnectDuctManage manage = new ConnectDuctManage();
                        if (hyDuct1.StartConnector.Connector.Shape == ConnectorProfileType.Round)
                        {
                            elbowFamily = manage.GetFamilySymbol(StringLookup.StringTable.GetName(6432), doc, ref ductType);
                        }
                        else
                        {
                            elbowFamily = manage.GetFamilySymbol(StringLookup.StringTable.GetName(6412), doc, ref ductType);
                        }
                        if (elbowFamily == null)
                        {
                            throw new Exception(
                                 StringLookup.StringTable.GetName(6740)

                            );
                        }
                        UnifiedModified.ActivateFamilySymbol(elbowFamily);
                        doc.Regenerate();
                        sub.Commit();
                    }
                    catch (Exception ex)
                    {
                        if (sub.GetStatus() != TransactionStatus.Committed && sub.GetStatus() == TransactionStatus.Started)
                        {

                            sub.RollBack();
                        }
                        throw ex;

                    }
                }

                // The elbow is set on the first duct only in this branch, that is, when its
                // routing preference gave none.
                if (!hyDuct1.ChangeFirstElbow(elbowFamily))
                {
                    throw new Exception(
                         StringLookup.StringTable.GetName(1096)

                    );
                }
            }
            FamilySymbol elbowFamilySecond = null;
            if (hyDuct2.Piping.DuctType.RoutingPreferenceManager.GetNumberOfRules(
                RoutingPreferenceRuleGroupType.Elbows) > 0)
            {
                elbowFamilySecond = RevitDocumentExtension.GetElementById(doc,
                hyDuct2.Piping.DuctType.RoutingPreferenceManager.GetRule(
                RoutingPreferenceRuleGroupType.Elbows, 0).MEPPartId
                ) as FamilySymbol;
            }
            // The second duct falls back to the first duct's family, however that family was
            // found.
            if (elbowFamilySecond == null)
            {
                elbowFamilySecond = elbowFamily;
                if (!hyDuct2.ChangeFirstElbow(elbowFamilySecond))
                {
                    throw new Exception(
                         StringLookup.StringTable.GetName(1096)

                    );
                }
            }
            //异径，变径连接
            if (Math.Abs(hyDuct1.GetWeightOrDiameter() - hyDuct2.GetWeightOrDiameter())
                > 1.0E-04 || Math.Abs(hyDuct1.GetHeightOrDiameter() - hyDuct2.GetHeightOrDiameter())
                > 1.0E-04)
            {
                // A transition is set only when width or height differ by more than 1e-4 in
                // internal units. Its family comes from the first duct's preferences or is loaded
                // by shape, and it is applied to both ducts.
                FamilySymbol transition = null;
                if (hyDuct1.Piping.DuctType.RoutingPreferenceManager.GetNumberOfRules(
                    RoutingPreferenceRuleGroupType.Transitions) > 0)
                {
                    transition = RevitDocumentExtension.GetElementById(doc,
                    hyDuct1.Piping.DuctType.RoutingPreferenceManager.GetRule(
                    RoutingPreferenceRuleGroupType.Transitions, 0).MEPPartId
                    ) as FamilySymbol;
                }
                if (transition == null)
                {
                    ConnectDuctManage manage = new ConnectDuctManage();

                    if (hyDuct1.StartConnector.Connector.Shape == ConnectorProfileType.Round)
                    {
                        transition = manage.GetFamilySymbol(
                            StringLookup.StringTable.GetName(7734),

                            doc,

                            ref ductType);
                    }
                    else
                    {
                        transition = manage.GetFamilySymbol(
                            StringLookup.StringTable.GetName(6776),

                            doc,

                            ref ductType);
                    }
                    if (transition == null)
                    {
                        throw new Exception(
                            StringLookup.StringTable.GetName(6788)

                            );
                    }
                }
                hyDuct1.ChangeFirstTransition(transition);
                hyDuct2.ChangeFirstTransition(transition);
            }
            // An elbow needs both duct lines to meet, and both connectors chosen for that point
            // must be free. Otherwise no fitting is placed.
            XYZ intersection = hyDuct1.IntersectionPoint(hyDuct2.Piping);
            if (intersection != null)
            {
                Connector connector1 = hyDuct1.GetAppropriateConnector(intersection);
                Connector connector2 = hyDuct2.GetAppropriateConnector(intersection);
                if (connector1 != null && connector2 != null)
                {
                    if (!connector1.IsConnected && !connector2.IsConnected)
                    {

                        elbow = doc.Create.NewElbowFitting(connector1, connector2);
                    }
                }
            }
            // Regenerates in every case, so later reads see the family and transition changes even
            // when no elbow was placed.
            doc.Regenerate();
        }
    }
}
