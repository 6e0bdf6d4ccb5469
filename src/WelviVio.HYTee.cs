/*
 * Connects a batch of air terminals to a main duct by inserting tees, takeoffs, elbows or crosses.
 * DuctConnectAirTerminalByRectangle and DuctConnectAirTerminalByRectangleN first lengthen the duct
 * so its centreline reaches terminals that project past its ends. They then use ConnectHelper to
 * sort the terminals, tag each with a PositionFlag and group them by IndexOfDuct. Each group is
 * aligned as needed and sent by flag to an elbow, along-duct or cross routine. Those routines
 * consume the duct segment and start point left by the previous connection and hand updated ones
 * back through ref parameters, while the connectStyle field, set by each entry point first,
 * chooses tee or takeoff.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using WelviVio.Controls;
using WelviVio.DataModel;
using WelviVio.Revit;

namespace WelviVio.HVAC
{
	/// <summary>
	/// A class for creating the branches connecting the terminal to the main pipe.
	/// </summary>
    public partial class HYDuctConnect
    {
        /// <summary>
        /// 批量连接风口时处理过的风管
        /// </summary>
        private readonly List<ElementId> ductElementSet = new List<ElementId>();

        /// <summary>
        /// Records the id of the duct exactly as handed to an entry point, before
        /// ExtendDuctToTerminals can replace it. ductElementSet is a List, so passing the same duct
        /// twice stores its id twice, and nothing in this class clears it.
        /// </summary>
        private void AddDuctToElementSet(Duct duct)
        {
            ductElementSet.Add(duct.Id);
        }

        /// <summary>
        /// 根据构件名称加载族元素
        /// </summary>
        /// <param name="list"></param>
        /// <param name="pipe"></param>
        /// <param name="familyRect"></param>
        /// <param name="familyRound"></param>
        /// <returns></returns>
        private FamilySymbol FindFamilySymbol(List<Element> list, HYPiping<Duct> pipe, string familyRect, string familyRound)
        {
            // Scans the whole list without stopping early, so when several elements carry the
            // chosen name the last one wins. The result stays null when no name matches, or when
            // the matching element is not a FamilySymbol, because the as cast then yields null.
            FamilySymbol familyType = null;
            foreach (var element in list)
            {
                // The shape comes from the duct's start connector and is re-read on every pass.
                // Rect selects familyRect; any other shape selects familyRound.
                if (pipe.StartConnector.Connector.Shape == ConnectorSharp.Rect)
                {
                    if (element.Name == familyRect)
                    {
                        familyType = element as FamilySymbol;
                    }
                }
                else
                {
                    if (element.Name == familyRound)
                    {
                        familyType = element as FamilySymbol;
                    }
                }
            }

            return familyType;
        }

        /// <summary>
        /// 根据构件名称加载族元素
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="pipe"></param>
        /// <param name="familyRect"></param>
        /// <param name="familyRound"></param>
        /// <returns></returns>
        private FamilySymbol LoadFamilySymbol(ref HVACDataReader reader, HYPiping<Duct> pipe, string familyRect, string familyRound)
        {
            HYFamilyLibDataManager.DbFamily family = null;
            FamilySymbol FamilySymbol = null;
            // Uses the same rectangle-or-other choice as FindFamilySymbol. Here the family is
            // looked up by name in the reader and loaded into the duct's own document, so the
            // symbol returned belongs to that document rather than to a pre-collected list.
            if (pipe.StartConnector.Connector.Shape == ConnectorSharp.Rect)
            {
                family = reader.GetFamilyByName(familyRect);
                FamilySymbol = reader.FamilyLoad(family, pipe.Piping.Document);
            }
            else
            {
                family = reader.GetFamilyByName(familyRound);
                FamilySymbol = reader.FamilyLoad(family, pipe.Piping.Document);
            }

            return FamilySymbol;
        }

        /// <summary>
        /// 获取支管首尾点所构成的直线上所有端口在主管中心线上的投影点,并获取主管中心线上不存在的投影点
        /// </summary>
        /// <param name="duct"></param>
        /// <param name="elements"></param>
        /// <returns></returns>
        private Duct ExtendDuctToTerminals(Duct duct, IList<Element> elements)
        {
            // Returns the original duct untouched when no terminal needs a longer centreline.
            // Otherwise it returns whatever hyDuct.Extend produces for the widened end points.
            Duct rDuct = null;
            HYPiping<Duct> hyDuct = new HYPiping<Duct>(duct);
            List<XYZ> lstProjectPoints = new List<XYZ>();
            List<XYZ> lstNewPoints = new List<XYZ>();
            List<XYZ> lstExtendPoints = new List<XYZ>();
            foreach (Element element in elements)
            {
                //获取支管所连端口发出法向直线与主管中心线的交点
                XYZ pnt = HYRevitTools.GetLoctaionPoint(element);
                // Each terminal contributes two projections onto the main duct. A GetLineProject
                // point that matches none of the GetProject points is kept below as a candidate
                // for lengthening the duct.
                lstProjectPoints.Add(hyDuct.GetProject(pnt));
                lstNewPoints.Add(hyDuct.GetLineProject(pnt));
            }

            //除去在主管中心线上已经存在的点
            bool bEqual = false;
            // Every candidate is compared against the projections of all terminals, not only its
            // own, using IsAlmostEqualTo's tolerance. bEqual is reset per candidate, so one match
            // anywhere is enough to drop that candidate.
            foreach (XYZ pntNew in lstNewPoints)
            {
                bEqual = false;
                foreach (XYZ pnt in lstProjectPoints)
                {
                    if (pnt.IsAlmostEqualTo(pntNew))
                    {
                        bEqual = true;
                    }
                }
                if (!bEqual)
                {
                    //添加需要新增的点
                    lstExtendPoints.Add(pntNew);
                }
            }

            if (lstExtendPoints.Count > 0)
            {
                //顺序按照主管的方向
                XYZ pntS = hyDuct.StartConnector.Origin;
                XYZ pntE = hyDuct.EndConnector.Origin;
                XYZ vec = (pntE - pntS).Normalize();
                foreach (XYZ pntExet in lstExtendPoints)
                {
                    //始点延伸
                    if (pntS.DistanceTo(pntExet) < pntE.DistanceTo(pntExet))
                    {
                        if ((pntS - pntExet).Normalize().IsAlmostEqualTo(vec))
                        {
                            pntS = pntExet;
                        }
                    }
                    //尾点延伸
                    else
                    {
                        if ((pntExet - pntE).Normalize().IsAlmostEqualTo(vec))
                        {
                            pntE = pntExet;
                        }
                    }
                }

                // A single Extend call covers all accepted candidates, because the loop has
                // already folded them into the farthest start and end.
                rDuct = hyDuct.Extend(pntS, pntE);
            }
            else
            {
                rDuct = duct;
            }

            return rDuct;
        }

        /// <summary>
        /// 主管与风管终端支管的连接,使用矩形三通和矩形弯头
        /// </summary>
        /// <param name="duct">原主管</param>
        /// <param name="listTerminal">通风口清单</param>
        /// <param name="connectType">终端三通连接方式，0为T型连接，1为侧边Y型连接</param>
        /// <param name="terminalConnType">终端三通连接方式，0表示投影连接模式，1表示输入连接范围内连接</param>
        /// <returns></returns>
        public bool DuctConnectAirTerminalByRectangle(ref Duct duct, IList<Element> listTerminal, int connectType, int terminalConnType, XYZ direction = null)
        {
            // A null duct or list returns true with nothing done, the same value as a successful
            // run. An empty terminal list passes this guard and ends up returning false, because
            // no grouping pass runs.
            if (duct == null || listTerminal == null)
                return true;

            AddDuctToElementSet(duct);
            // Must be set before any connection helper runs, because ConnectTerminalsAlongDuct and
            // the cross routines read connectStyle to choose between a tee and a takeoff.
            connectStyle = connectType;

            bool bResult = false;
            IList<AutoConnectParameter> sortList = null;
            IList<AutoConnectParameter> positionAssignedList = null;
            try
            {
                Document doc = duct.Document;

                //获取跟支管相连接的主管中心线新增的线
                duct = ExtendDuctToTerminals(duct, listTerminal);

                //判断主管方向并根据端口类型变更主管首尾点
                WelviVio.Revit.ConnectHelper helpTee = new WelviVio.Revit.ConnectHelper();

                //根据端口距主管始端的距离进行排序
                sortList = helpTee.InitHYElement(duct, listTerminal);
                IList<Connector> listConnTemp = new List<Connector>();
                listConnTemp = helpTee.GetDuctConnectorEnd(duct);

                // The code reads exactly the first two connectors returned by GetDuctConnectorEnd
                // as the duct's start and end. All later alignment and ordering is measured
                // between these two origins.
                XYZ oldPntS = listConnTemp[0].Origin;
                XYZ oldPntE = listConnTemp[1].Origin;

                XYZ vec = direction;
                // With no caller-supplied direction, vec is the reverse of the first end
                // connector's BasisZ. It is only used when flag-3 groups are connected through
                // ConnectTerminalsWithCross.
                if (vec == null)
                    vec = -listConnTemp[0].CoordinateSystem.BasisZ;

                //根据端口与主管相对位置关系赋予端口分类型，末端三通为F，中间三通为M，普通端口为0
                positionAssignedList = helpTee.PositionAssign(helpTee.OrderByDistanceOfEnd(oldPntS, oldPntE, sortList), oldPntS, oldPntE);

                IList<AutoConnectParameter> movementList = new List<AutoConnectParameter>();
                int nSheet = 1;//级别
                int i = 0;
                int j = 0;

                // Each outer pass collects the consecutive entries whose IndexOfDuct equals
                // nSheet. For IndexOfDuct values 1,1,3: pass one takes entries 0 and 1; pass two
                // finds 3 ≠ 2, collects nothing and leaves i in place; pass three takes entry 2.
                for (i = 0; i < positionAssignedList.Count; i++)
                {
                    //转接位置段提出
                    for (j = i; (j < positionAssignedList.Count) && positionAssignedList[j].IndexOfDuct == nSheet; j++)
                    {
                        movementList.Add(positionAssignedList[j]);
                    }
                    //终端三通进行主管延伸
                    i = j - 1;
                    //进行对齐
                    if (movementList.Count > 0)
                    {
                        // A group of several terminals is aligned together only if IsElementAlign
                        // reports them unaligned. A lone terminal is aligned according to its
                        // flag: flag 3 when close, flag 1 when measurably off the line, and flag 2
                        // always.
                        if (movementList.Count > 1)
                        {
                            if (!helpTee.IsElementAlign(movementList))
                            {
                                List<Element> lstAlignElement = new List<Element>();
                                foreach (AutoConnectParameter autoConnect in movementList)
                                {
                                    lstAlignElement.Add(doc.GetElementById(autoConnect.ElementId));
                                }
                                helpTee.AlignElement(oldPntS, oldPntE, lstAlignElement);
                            }
                        }
                        else
                        {
                            // A flag-3 terminal whose VectorToDuct is shorter than 0.33 is aligned
                            // onto the duct line and reclassified as flag 1. It then goes through
                            // the along-duct path instead of the cross path.
                            if ((movementList[0].PositionFlag == 3) && (movementList[0].VectorToDuct.GetLength() < 0.33))
                            {
                                helpTee.AlignElement(oldPntS, oldPntE, doc.GetElementById(movementList[0].ElementId));
                                movementList[0].PositionFlag = 1;
                            }
                            else if (movementList[0].PositionFlag == 1 && movementList[0].VectorToDuct.GetLength() > 0.0001)
                            {
                                helpTee.AlignElement(oldPntS, oldPntE, doc.GetElementById(movementList[0].ElementId));
                            }
                            else if (movementList[0].PositionFlag == 2)
                            {
                                helpTee.AlignElement(oldPntS, oldPntE, doc.GetElementById(movementList[0].ElementId));
                            }
                        }

                        //其余三通如tee，topoff连接且主管进行位移偏至
                        if (movementList[0].PositionFlag == 2)
                        {
                            ConnectAirTerminalElbows(doc, duct, movementList, terminalConnType);
                        }
                        else if (movementList[0].PositionFlag == 1)
                        {
                            // oldPntS and duct come back updated to where the chain ended, so the
                            // next group starts from the remaining segment.
                            oldPntS = ConnectTerminalsAlongDuct(doc, ref duct, movementList, oldPntS, terminalConnType);
                        }
                        else if (movementList[0].PositionFlag == 3)
                        {
                            //对于旋转的tee，对顺序进行重排
                            IList<AutoConnectParameter> newMovementList = helpTee.OrderByOfVector(movementList);

                            oldPntS = ConnectTerminalsWithCross(doc, ref duct, newMovementList, oldPntS, terminalConnType, vec);
                        }

                    }

                    // Regenerates after every pass, including empty ones, so the next group's
                    // helper calls see the geometry of fittings just inserted.
                    doc.Regenerate();
                    movementList.Clear();
                    nSheet++;//级别计数++
                    // Becomes true once any pass runs, whether or not that pass connected
                    // anything. The result is false only for an empty positionAssignedList or an
                    // exception.
                    bResult = true;
                }

                return bResult;
            }
            catch (Exception)
            {
                // Any exception is swallowed and reported only as false. Changes already made to
                // the document, and the reassigned duct, are left as they are.
                bResult = false;
                return bResult;
            }
        }

        /// <summary>
        /// 主管与风管终端支管的连接,散流器靠近原始目标点（globalPnt）
        /// </summary>
        /// <param name="duct"></param>
        /// <param name="listTerminal"></param>
        /// <param name="connectType"></param>
        /// <param name="terminalConnType"></param>
        /// <param name="globalPnt"></param>
        /// <param name="alignType"></param>
        /// <returns></returns>
        public bool DuctConnectAirTerminalByRectangleN(ref Duct duct, IList<Element> listTerminal, int connectType, int terminalConnType, XYZ globalPnt, int alignType)
        {
            // Same null guard, grouping and dispatch as DuctConnectAirTerminalByRectangle. The end
            // nearest globalPnt now decides the orientation and the point passed to the tee and
            // cross helpers, and alignType reaches the cross path.
            if (duct == null || listTerminal == null)
                return true;

            AddDuctToElementSet(duct);
            connectStyle = connectType;

            bool bResult = false;
            IList<AutoConnectParameter> sortList = null;
            IList<AutoConnectParameter> positionAssignedList = null;

            try
            {
                Document doc = duct.Document;

                //获取跟支管相连接的主管中心线新增的线
                duct = ExtendDuctToTerminals(duct, listTerminal);

                WelviVio.Revit.ConnectHelper helpTee = new WelviVio.Revit.ConnectHelper();

                //根据端口距主管始端的距离进行排序
                sortList = helpTee.InitHYElement(duct, listTerminal);
                IList<Connector> listConnTemp = new List<Connector>();
                listConnTemp = helpTee.GetDuctConnectorEnd(duct);

                Connector connCloser;//靠近目标点的连接器
                XYZ oldPntS;
                XYZ oldPntE;
                // Picks the end connector nearer globalPnt. When both are equally far,
                // listConnTemp[0] is chosen.
                if(listConnTemp[0].Origin.DistanceTo(globalPnt) > listConnTemp[1].Origin.DistanceTo(globalPnt))
                {
                    connCloser = listConnTemp[1];
                }
                else
                {
                    connCloser = listConnTemp[0];
                }

                // connCloser's distance to itself is zero, so this makes oldPntS the end farther
                // from globalPnt and oldPntE the nearer one. If connCloser is listConnTemp[1], its
                // distance to [0] is larger, giving oldPntS = [0]; otherwise the else branch gives
                // oldPntS = [1].
                if(connCloser.Origin.DistanceTo(listConnTemp[0].Origin) > connCloser.Origin.DistanceTo(listConnTemp[1].Origin))
                {
                    oldPntS = listConnTemp[0].Origin;
                    oldPntE = listConnTemp[1].Origin;
                }
                else
                {
                    oldPntS = listConnTemp[1].Origin;
                    oldPntE = listConnTemp[0].Origin;
                }

                // Despite its name, vecPre is a point: the origin of the nearer end connector.
                // This point, not globalPnt itself, is what the downstream helpers receive as
                // their target.
                XYZ vecPre = connCloser.Origin;
                // vec is the reverse of the nearer connector's BasisZ and is only used by the
                // flag-3 cross path.
                XYZ vec = -1 * connCloser.CoordinateSystem.BasisZ;

                //根据端口与主管相对位置关系赋予端口分类型，末端三通为F，中间三通为M，普通端口为0
                positionAssignedList = helpTee.PositionAssign(helpTee.OrderByDistanceOfEnd(oldPntS, oldPntE, sortList), oldPntS, oldPntE);

                IList<AutoConnectParameter> movementList = new List<AutoConnectParameter>();
                int nSheet = 1;//级别
                int i = 0;
                int j = 0;

                for (i = 0; i < positionAssignedList.Count; i++)
                {
                    //转接位置段提出
                    for (j = i; (j < positionAssignedList.Count) && positionAssignedList[j].IndexOfDuct == nSheet; j++)
                    {
                        movementList.Add(positionAssignedList[j]);
                    }
                    //终端三通进行主管延伸
                    i = j - 1;
                    //进行对齐
                    if (movementList.Count > 0)
                    {
                        if (movementList.Count > 1)
                        {
                            if (!helpTee.IsElementAlign(movementList))
                            {
                                List<Element> lstAlignElement = new List<Element>();
                                foreach (AutoConnectParameter autoConnect in movementList)
                                {
                                    lstAlignElement.Add(doc.GetElementById(autoConnect.ElementId));
                                }
                                helpTee.AlignElement(oldPntS, oldPntE, lstAlignElement);
                            }
                        }
                        else
                        {
                            if (movementList[0].PositionFlag == 3 && (movementList[0].VectorToDuct.GetLength() < 0.33))
                            {
                                helpTee.AlignElement(oldPntS, oldPntE, doc.GetElementById(movementList[0].ElementId));
                                movementList[0].PositionFlag = 1;
                            }
                            else if (movementList[0].PositionFlag == 1 && movementList[0].VectorToDuct.GetLength() > 0.0001)
                            {
                                helpTee.AlignElement(oldPntS, oldPntE, doc.GetElementById(movementList[0].ElementId));
                            }
                            else if (movementList[0].PositionFlag == 2)
                            {
                                helpTee.AlignElement(oldPntS, oldPntE, doc.GetElementById(movementList[0].ElementId));
                            }
                        }

                        //其余三通如tee，topoff连接且主管进行位移偏至
                        if (movementList[0].PositionFlag == 2)
                        {
                            ConnectAirTerminalElbows(doc, duct, movementList, terminalConnType);
                        }
                        else if (movementList[0].PositionFlag == 1)
                        {
                            // The along-duct path receives vecPre as its target point, so tees are
                            // placed with respect to the duct end nearest globalPnt.
                            oldPntS = ConnectTerminalsAlongDuctAt(doc, ref duct, movementList, oldPntS, terminalConnType, vecPre);
                        }
                        else if (movementList[0].PositionFlag == 3)
                        {
                            //对于旋转的tee，对顺序进行重排
                            IList<AutoConnectParameter> newMovementList = helpTee.OrderByOfVector(movementList);

                            //根据方向调整主管起点
                            oldPntS = ConnectTerminalsWithCrossAligned(doc, ref duct, newMovementList, oldPntS, terminalConnType, vecPre, alignType, vec);
                        }
                    }

                    doc.Regenerate();
                    movementList.Clear();
                    nSheet++;//级别计数++

                    bResult = true;
                }

                return bResult;
            }
            catch (Exception ex)
            {
                // Unlike the first entry point, any failure is shown to the user before false is
                // returned. This includes the exception thrown by ConnectTerminalsWithCrossAligned
                // when a tee cannot be made.
                HYMessageBox.Show(ex.Message);
                bResult = false;
                return bResult;
            }
        }

        /// <summary>
        /// 终端三通连接顶点
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="duct"></param>
        /// <param name="movementList"></param>
        /// <param name="terminalConnType">终端三通连接方式，0表示投影连接模式，1表示输入连接范围内连接</param>
        private void ConnectAirTerminalElbows(Document doc, Duct duct, IList<AutoConnectParameter> movementList, int terminalConnType)
        {
            // Each terminal is connected to the same duct object, and the document is regenerated
            // after each so the next connection sees the new fitting. duct is passed by value, so
            // the caller's reference is not changed.
            foreach (AutoConnectParameter element in movementList)
            {
                DuctConnectAirTerminalElbow(duct, (doc.GetElementById(element.ElementId) as FamilyInstance), terminalConnType);
                doc.Regenerate();
            }
        }

        /// <summary>
        /// 终端三通在原始始点连接，主管不变
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="duct"></param>
        /// <param name="movementList"></param>
        /// <param name="oldPntS"></param>
        /// <param name="terminalConnType">终端三通连接方式，0表示投影连接模式，1表示输入连接范围内连接</param>
        /// <returns></returns>
        private XYZ ConnectTerminalsAlongDuct(Document doc, ref Duct duct, IList<AutoConnectParameter> movementList, XYZ oldPntS, int terminalConnType)
        {
            // Connections are chained: each tee call may replace madeDuct2 with the remaining
            // segment and move newSPoint, and the next terminal starts from those. The takeoff
            // branch receives no ref arguments, so it leaves both the segment and the start point
            // unchanged for the next terminal.
            Duct madeDuct = duct;
            XYZ sPoint = oldPntS;
            foreach (AutoConnectParameter element in movementList)
            {
                var newSPoint = sPoint;
                Duct madeDuct2 = madeDuct;
                // connectStyle 1 uses DuctConnectAirTerminalTee with the running start point; any
                // other value uses DuctConnectAirTerminalTakeOff.
                if (connectStyle == 1)
                {
                    DuctConnectAirTerminalTee(ref madeDuct2, doc.GetElementById(element.ElementId) as FamilyInstance, ref newSPoint, terminalConnType);
                }
                else
                {
                    DuctConnectAirTerminalTakeOff(madeDuct2, doc.GetElementById(element.ElementId) as FamilyInstance);
                }
                sPoint = newSPoint;
                madeDuct = madeDuct2;
            }
            doc.Regenerate();
            // The caller's duct is replaced only once, after the whole group, with the last
            // segment produced by the chain.
            duct = madeDuct;
            return sPoint;
        }

        /// <summary>
        /// 终端三通在目标点连接，主管不变
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="duct"></param>
        /// <param name="movementList"></param>
        /// <param name="oldPntS"></param>
        /// <param name="terminalConnType">终端三通连接方式，0表示投影连接模式，1表示输入连接范围内连接</param>
        /// <param name="globalPnt"></param>
        /// <returns></returns>
        private XYZ ConnectTerminalsAlongDuctAt(Document doc, ref Duct duct, IList<AutoConnectParameter> movementList, XYZ oldPntS, int terminalConnType, XYZ globalPnt)
        {
            // Identical chaining to ConnectTerminalsAlongDuct, except that each tee call also
            // receives globalPnt as its target point.
            Duct madeDuct = duct;
            XYZ sPoint = oldPntS;
            foreach (AutoConnectParameter element in movementList)
            {
                var newSPoint = sPoint;
                Duct madeDuct2 = madeDuct;
                if (connectStyle == 1)
                {
                    DuctConnectAirTerminalTee(ref madeDuct2, (doc.GetElementById(element.ElementId) as FamilyInstance), ref newSPoint, terminalConnType, globalPnt);
                }
                else
                {
                    DuctConnectAirTerminalTakeOff(madeDuct2, (doc.GetElementById(element.ElementId) as FamilyInstance));
                }
                sPoint = newSPoint;
                madeDuct = madeDuct2;
            }
            doc.Regenerate();
            duct = madeDuct;
            return sPoint;
        }

        /// <summary>
        /// 末端连接三通，且主管需要重排
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="duct"></param>
        /// <param name="movementList"></param>
        /// <param name="sPoint"></param>
        /// <param name="terminalConnType">终端三通连接方式，0表示投影连接模式，1表示输入连接范围内连接</param>
        /// <param name="direction"></param>
        /// <returns></returns>
        private XYZ ConnectTerminalsWithCross(Document doc, ref Duct duct, IList<AutoConnectParameter> movementList, XYZ sPoint, int terminalConnType, XYZ direction = null)
        {
            Duct madeDuct = duct;
            XYZ pntS = sPoint;
            int ne = 0;
            // ne ends as the last index whose IndexOfElement equals the first entry's, counting
            // index 0 itself. For IndexOfElement values 5,7,5,9, ne is 2, so entries 0 and 2 form
            // the pair joined by a cross; with no repeat, ne stays 0.
            for (int h = 0; h < movementList.Count; h++)
            {
                if (movementList[0].IndexOfElement == movementList[h].IndexOfElement)
                {
                    ne = h;
                }
            }
            if (ne != 0)
            {
                FamilyInstance familyInstance = doc.GetElementById(movementList[0].ElementId) as FamilyInstance;
                FamilyInstance familyInstance2 = doc.GetElementById(movementList[ne].ElementId) as FamilyInstance;
                //四通端点取中点位置（四通不做移动）
                IList<Duct> ducts = DuctConnectAirTerminalCross(ref madeDuct, familyInstance, familyInstance2, ref pntS, terminalConnType, direction);

                WelviVio.Revit.ConnectHelper helpTee = new WelviVio.Revit.ConnectHelper();//构件连接辅助类
                #region 对++10排三通连接元素顺序，主管连线方便连接
                IList<AutoConnectParameter> movementList1 = new List<AutoConnectParameter>();
                Duct oldDuct1 = ducts[0];
                Duct oldDuct2 = ducts[1];
                // When entries lie between the two cross terminals, the code tests which branch
                // the entry at index 1 projects onto. The group from index 1 is chained on that
                // branch, starting at its end nearest terminal 0. The group from ne + 1 is chained
                // on the other branch, starting at its end nearest terminal ne.
                if (ne > 1)
                {
                    //判断起点是否有交点
                    Duct duts = helpTee.GetProjectOnDuct(ducts[0], doc.GetElementById(movementList[1].ElementId), 0.0001);
                    if (duts != null)
                    {
                        movementList1 = CollectParametersFromIndex(doc, movementList, 1);
                        // GetNearestEndPoint picks the start of each chain, so that tees proceed
                        // outward from the cross along that branch.
                        ConnectTerminalsAlongDuct(doc, ref oldDuct1, movementList1, GetNearestEndPoint(ducts[0], movementList[0].LocationPoint.Point), terminalConnType);
                        movementList1 = CollectParametersFromIndex(doc, movementList, ne + 1);
                        ConnectTerminalsAlongDuct(doc, ref oldDuct2, movementList1, GetNearestEndPoint(ducts[1], movementList[ne].LocationPoint.Point), terminalConnType);
                    }
                    else
                    {
                        movementList1 = CollectParametersFromIndex(doc, movementList, 1);
                        ConnectTerminalsAlongDuct(doc, ref oldDuct2, movementList1, GetNearestEndPoint(ducts[1], movementList[0].LocationPoint.Point), terminalConnType);
                        movementList1 = CollectParametersFromIndex(doc, movementList, ne + 1);
                        ConnectTerminalsAlongDuct(doc, ref oldDuct1, movementList1, GetNearestEndPoint(ducts[0], movementList[ne].LocationPoint.Point), terminalConnType);
                    }
                }
                else
                {
                    //判断起点是否有交点
                    if (ne + 1 < movementList.Count)
                    {
                        // With the pair adjacent (ne == 1), only the entries after ne remain.
                        // Whether entry ne + 1 projects onto ducts[0] within 0.0001 decides which
                        // branch receives them; when ne + 1 equals the count, nothing more is
                        // connected.
                        Duct duts = helpTee.GetProjectOnDuct(ducts[0], doc.GetElementById(movementList[ne + 1].ElementId), 0.0001);
                        if (duts != null)
                        {
                            movementList1 = CollectParametersFromIndex(doc, movementList, ne + 1);
                            ConnectTerminalsAlongDuct(doc, ref oldDuct1, movementList1, GetNearestEndPoint(ducts[0], movementList[ne].LocationPoint.Point), terminalConnType);
                        }
                        else
                        {
                            movementList1 = CollectParametersFromIndex(doc, movementList, ne + 1);
                            ConnectTerminalsAlongDuct(doc, ref oldDuct2, movementList1, GetNearestEndPoint(ducts[1], movementList[ne].LocationPoint.Point), terminalConnType);
                        }
                    }
                }
                #endregion
            }
            else if (ne == 0)
            {
                WelviVio.Revit.ConnectHelper helpTee = new WelviVio.Revit.ConnectHelper();//构件连接辅助类
                Duct duct2 = null;
                if (connectStyle == 1)
                {
                    duct2 = DuctConnectAirTerminalTee(ref madeDuct, doc.GetElementById(movementList[0].ElementId) as FamilyInstance, ref pntS, terminalConnType);
                }
                else
                {
                    duct2 = DuctConnectAirTerminalTakeOff(madeDuct, doc.GetElementById(movementList[0].ElementId) as FamilyInstance, true, terminalConnType);
                }
                IList<AutoConnectParameter> movementList1 = new List<AutoConnectParameter>();
                movementList1 = CollectParametersFromIndex(doc, movementList, ne + 1);
                ConnectTerminalsAlongDuct(doc, ref duct2, movementList1, GetNearestEndPoint(duct2, movementList[ne].LocationPoint.Point), terminalConnType);
            }
            // Only madeDuct, as changed by the cross or tee call, goes back to the caller.
            // oldDuct1, oldDuct2 and duct2 are updated by the chained calls but then dropped.
            duct = madeDuct;
            return pntS;
        }

        /// <summary>
        /// 末端连接三通，且主管需要重排，选择连接点靠近目标点（globalPnt），并按对齐方式连接
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="duct"></param>
        /// <param name="movementList"></param>
        /// <param name="sPoint"></param>
        /// <param name="terminalConnType"></param>
        /// <param name="globalPnt"></param>
        /// <param name="alignType"></param>
        /// <param name="direction"></param>
        /// <returns></returns>
        private XYZ ConnectTerminalsWithCrossAligned(Document doc, ref Duct duct, IList<AutoConnectParameter> movementList, XYZ sPoint, int terminalConnType, XYZ globalPnt, int alignType, XYZ direction = null)
        {
            // Same pairing and branch logic as ConnectTerminalsWithCross. The cross and tee used
            // here take globalPnt and alignType, and every chain uses the
            // ConnectTerminalsAlongDuctAt variant.
            Duct madeDuct = duct;
            XYZ pntS = sPoint;
            int ne = 0;
            for (int h = 0; h < movementList.Count; h++)
            {
                if (movementList[0].IndexOfElement == movementList[h].IndexOfElement)
                {
                    ne = h;
                }
            }
            if (ne != 0)
            {
                FamilyInstance familyInstance = doc.GetElementById(movementList[0].ElementId) as FamilyInstance;
                FamilyInstance familyInstance2 = doc.GetElementById(movementList[ne].ElementId) as FamilyInstance;
                //四通端点取中点位置（四通不做移动）
                IList<Duct> ducts = DuctCrossConnTerminal(ref madeDuct, familyInstance, familyInstance2, ref pntS, terminalConnType, globalPnt, alignType, direction);

                WelviVio.Revit.ConnectHelper helpTee = new WelviVio.Revit.ConnectHelper();//构件连接辅助类
                #region 对++10排三通连接元素顺序，主管连线方便连接
                IList<AutoConnectParameter> movementList1 = new List<AutoConnectParameter>();
                Duct oldDuct1 = ducts[0];
                Duct oldDuct2 = ducts[1];
                if (ne > 1)
                {
                    //判断起点是否有交点
                    Duct duts = helpTee.GetProjectOnDuct(ducts[0], doc.GetElementById(movementList[1].ElementId), 0.0001);
                    if (duts != null)
                    {
                        movementList1 = CollectParametersFromIndex(doc, movementList, 1);
                        ConnectTerminalsAlongDuctAt(doc, ref oldDuct1, movementList1, GetNearestEndPoint(ducts[0], movementList[0].LocationPoint.Point), terminalConnType, globalPnt);
                        movementList1 = CollectParametersFromIndex(doc, movementList, ne + 1);
                        ConnectTerminalsAlongDuctAt(doc, ref oldDuct2, movementList1, GetNearestEndPoint(ducts[1], movementList[ne].LocationPoint.Point), terminalConnType, globalPnt);
                    }
                    else
                    {
                        movementList1 = CollectParametersFromIndex(doc, movementList, 1);
                        ConnectTerminalsAlongDuctAt(doc, ref oldDuct2, movementList1, GetNearestEndPoint(ducts[1], movementList[0].LocationPoint.Point), terminalConnType, globalPnt);
                        movementList1 = CollectParametersFromIndex(doc, movementList, ne + 1);
                        ConnectTerminalsAlongDuctAt(doc, ref oldDuct1, movementList1, GetNearestEndPoint(ducts[0], movementList[ne].LocationPoint.Point), terminalConnType, globalPnt);
                    }
                }
                else
                {
                    //判断起点是否有交点
                    if (ne + 1 < movementList.Count)
                    {
                        Duct duts = helpTee.GetProjectOnDuct(ducts[0], doc.GetElementById(movementList[ne + 1].ElementId), 0.0001);
                        if (duts != null)
                        {
                            movementList1 = CollectParametersFromIndex(doc, movementList, ne + 1);
                            ConnectTerminalsAlongDuctAt(doc, ref oldDuct1, movementList1, GetNearestEndPoint(ducts[0], movementList[ne].LocationPoint.Point), terminalConnType, globalPnt);
                        }
                        else
                        {
                            movementList1 = CollectParametersFromIndex(doc, movementList, ne + 1);
                            ConnectTerminalsAlongDuctAt(doc, ref oldDuct2, movementList1, GetNearestEndPoint(ducts[1], movementList[ne].LocationPoint.Point), terminalConnType, globalPnt);
                        }
                    }
                }
                #endregion
            }
            else if (ne == 0)
            {
                WelviVio.Revit.ConnectHelper helpTee = new WelviVio.Revit.ConnectHelper();//构件连接辅助类
                Duct duct2 = null;
                if (connectStyle == 1)
                {
                    // With connectStyle 1, the single leading terminal is joined through
                    // DuctTeeConnTerminal, which honours alignType.
                    duct2 = DuctTeeConnTerminal(ref madeDuct, doc.GetElementById(movementList[0].ElementId) as FamilyInstance, ref pntS, terminalConnType, globalPnt, alignType);
                }
                else
                {
                    duct2 = DuctConnectAirTerminalTakeOff(madeDuct, doc.GetElementById(movementList[0].ElementId) as FamilyInstance, true, terminalConnType);
                }
                // A null duct2 aborts the whole connection with an exception.
                // DuctConnectAirTerminalByRectangleN catches it and shows its message.
                if (duct2 == null)
                {
                    throw new Exception(StringLookup.StringTable.GetString(7768));
                }
                IList<AutoConnectParameter> movementList1 = new List<AutoConnectParameter>();
                movementList1 = CollectParametersFromIndex(doc, movementList, ne + 1);
                ConnectTerminalsAlongDuctAt(doc, ref duct2, movementList1, GetNearestEndPoint(duct2, movementList[ne].LocationPoint.Point), terminalConnType, globalPnt);
            }
            duct = madeDuct;
            return pntS;
        }

        /// <summary>
        /// 末端连接三通，且主管需要重排，选择连接点靠近目标点（globalPnt）
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="duct"></param>
        /// <param name="movementList"></param>
        /// <param name="sPoint"></param>
        /// <param name="terminalConnType"></param>
        /// <param name="globalPnt"></param>
        /// <param name="direction"></param>
        /// <returns></returns>
        private XYZ ConnectTerminalsWithCrossAtPoint(Document doc, ref Duct duct, IList<AutoConnectParameter> movementList, XYZ sPoint, int terminalConnType, XYZ globalPnt, XYZ direction = null)
        {
            // Same structure as ConnectTerminalsWithCross, but the cross and tee calls receive
            // globalPnt and the chains use ConnectTerminalsAlongDuctAt. No alignType is involved
            // here.
            Duct madeDuct = duct;
            XYZ pntS = sPoint;
            int ne = 0;
            for (int h = 0; h < movementList.Count; h++)
            {
                if (movementList[0].IndexOfElement == movementList[h].IndexOfElement)
                {
                    ne = h;
                }
            }
            if (ne != 0)
            {
                FamilyInstance familyInstance = doc.GetElementById(movementList[0].ElementId) as FamilyInstance;
                FamilyInstance familyInstance2 = doc.GetElementById(movementList[ne].ElementId) as FamilyInstance;
                //四通端点取中点位置（四通不做移动）
                IList<Duct> ducts = DuctConnectAirTerminalCross(ref madeDuct, familyInstance, familyInstance2, ref pntS, terminalConnType, globalPnt, direction);

                WelviVio.Revit.ConnectHelper helpTee = new WelviVio.Revit.ConnectHelper();//构件连接辅助类
                #region 对++10排三通连接元素顺序，主管连线方便连接
                IList<AutoConnectParameter> movementList1 = new List<AutoConnectParameter>();
                Duct oldDuct1 = ducts[0];
                Duct oldDuct2 = ducts[1];
                if (ne > 1)
                {
                    //判断起点是否有交点
                    Duct duts = helpTee.GetProjectOnDuct(ducts[0], doc.GetElementById(movementList[1].ElementId), 0.0001);
                    if (duts != null)
                    {
                        movementList1 = CollectParametersFromIndex(doc, movementList, 1);
                        ConnectTerminalsAlongDuctAt(doc, ref oldDuct1, movementList1, GetNearestEndPoint(ducts[0], movementList[0].LocationPoint.Point), terminalConnType, globalPnt);
                        movementList1 = CollectParametersFromIndex(doc, movementList, ne + 1);
                        ConnectTerminalsAlongDuctAt(doc, ref oldDuct2, movementList1, GetNearestEndPoint(ducts[1], movementList[ne].LocationPoint.Point), terminalConnType, globalPnt);
                    }
                    else
                    {
                        movementList1 = CollectParametersFromIndex(doc, movementList, 1);
                        ConnectTerminalsAlongDuctAt(doc, ref oldDuct2, movementList1, GetNearestEndPoint(ducts[1], movementList[0].LocationPoint.Point), terminalConnType, globalPnt);
                        movementList1 = CollectParametersFromIndex(doc, movementList, ne + 1);
                        ConnectTerminalsAlongDuctAt(doc, ref oldDuct1, movementList1, GetNearestEndPoint(ducts[0], movementList[ne].LocationPoint.Point), terminalConnType, globalPnt);
                    }
                }
                else
                {
                    //判断起点是否有交点
                    if (ne + 1 < movementList.Count)
                    {
                        Duct duts = helpTee.GetProjectOnDuct(ducts[0], doc.GetElementById(movementList[ne + 1].ElementId), 0.0001);
                        if (duts != null)
                        {
                            movementList1 = CollectParametersFromIndex(doc, movementList, ne + 1);
                            ConnectTerminalsAlongDuctAt(doc, ref oldDuct1, movementList1, GetNearestEndPoint(ducts[0], movementList[ne].LocationPoint.Point), terminalConnType, globalPnt);
                        }
                        else
                        {
                            movementList1 = CollectParametersFromIndex(doc, movementList, ne + 1);
                            ConnectTerminalsAlongDuctAt(doc, ref oldDuct2, movementList1, GetNearestEndPoint(ducts[1], movementList[ne].LocationPoint.Point), terminalConnType, globalPnt);
                        }
                    }
                }
                #endregion
            }
            else if (ne == 0)
            {
                WelviVio.Revit.ConnectHelper helpTee = new WelviVio.Revit.ConnectHelper();//构件连接辅助类
                Duct duct2 = null;
                if (connectStyle == 1)
                {
                    // There is no null check on duct2 here. The following chain call receives
                    // whatever the tee or takeoff returned.
                    duct2 = DuctConnectAirTerminalTee(ref madeDuct, doc.GetElementById(movementList[0].ElementId) as FamilyInstance, ref pntS, terminalConnType, globalPnt);
                }
                else
                {
                    duct2 = DuctConnectAirTerminalTakeOff(madeDuct, doc.GetElementById(movementList[0].ElementId) as FamilyInstance, true, terminalConnType);
                }
                IList<AutoConnectParameter> movementList1 = new List<AutoConnectParameter>();
                movementList1 = CollectParametersFromIndex(doc, movementList, ne + 1);
                ConnectTerminalsAlongDuctAt(doc, ref duct2, movementList1, GetNearestEndPoint(duct2, movementList[ne].LocationPoint.Point), terminalConnType, globalPnt);
            }
            duct = madeDuct;
            return pntS;
        }
    }
}
