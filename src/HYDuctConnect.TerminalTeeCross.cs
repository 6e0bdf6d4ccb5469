/*
 * Connects air terminals to a duct inside a Revit sub-transaction, usually with a tee for one
 * terminal and a cross for two. Each public method turns a terminal connector into a short line
 * and intersects its unbound extension with the duct's unbound axis. Where they meet, it builds a
 * branch duct to the crossing point, splits the main duct there and inserts the fitting. Where
 * they do not meet, GetIntersectionPoints supplies a foot point on the duct and a bend point, so a
 * junction duct and an elbow are added first. Each method commits at its end, and its finally
 * block rolls back anything left uncommitted, so a thrown exception undoes the sub-transaction's
 * changes.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using WelviVio.Public;
using WelviVio.Revit;
using WelviVio.Revit.RevitExtension;
using Autodesk.Revit.UI.Selection;
using Duct = Autodesk.Revit.DB.Mechanical.Duct;

namespace WelviVio.HVAC
{
    /// <summary>
    ///  HVAC相关的风管连接操作
    /// </summary>    
    public partial class HYDuctConnect
    {
        /// <summary>
        /// 用来连接风口和风管。
        /// </summary>
        /// <param name="duct">需要连接的管线</param>
        /// <param name="airTerminal">风口</param>
        /// <param name="endPoint">修改后的线段末端点的坐标</param>
        /// <param name="terminalConnType">风口连接方式 1没有变径，0是变径</param>
        /// <param name="originPnt"> 用来确定连三通的主管和支管 </param> 
        /// <returns>当需要断开管线时返回另一部分管线</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Autodesk.Revit.DB.Mechanical.Duct DuctConnectAirTerminalTee(ref Autodesk.Revit.DB.Mechanical.Duct duct, Autodesk.Revit.DB.FamilyInstance airTerminal, ref XYZ endPoint, int terminalConnType, XYZ originPnt)
        {
           // Stays null on every failure path, and the catch also returns null, so a caller cannot
           // tell a failed split from an exception by the return value alone.
           Autodesk.Revit.DB.Mechanical.Duct newDuct = null;
           // Declared outside the try so the finally block can roll it back when the commit is
           // never reached.
           SubTransaction trans = null;
            try
            {
                Document doc = duct.Document;

                // A null connector makes con.Origin throw below, which the catch turns into a null
                // return.
                Autodesk.Revit.DB.Connector con = GetValidConnector(airTerminal);
                trans = new SubTransaction(doc);
                trans.Start();
                // The connector origin and its offset point define the line along which the branch
                // leaves the terminal.
                IList<XYZ> ductPoints = new List<XYZ>();
                ductPoints.Add(con.Origin);
                ductPoints.Add(GetConnectorOffsetPoint(con));
                WelviVio.Revit.HYPiping<Autodesk.Revit.DB.Mechanical.Duct> hyduct = new WelviVio.Revit.HYPiping<Autodesk.Revit.DB.Mechanical.Duct>(duct);

                Autodesk.Revit.DB.Curve conCurve = HYLineEx.HYGetBound(ductPoints[0], ductPoints[1]);
                Autodesk.Revit.DB.Curve ductCurve = HYLineEx.HYGetBound(hyduct.StartConnector.Origin, hyduct.EndConnector.Origin);
                // Both lines are made unbound so the crossing may lie beyond the ends of the duct
                // segment or past the offset point.
                conCurve.MakeUnbound();
                ductCurve.MakeUnbound();

                IList<Autodesk.Revit.DB.Mechanical.Duct> sepArr = new List<Autodesk.Revit.DB.Mechanical.Duct> { };
                List<String> teeNames = new List<string>();
                IList<XYZ> teeCenterArr = new List<XYZ> { };
                string resultMsg = "";

                // A null result sends control to the else branch, which routes the branch through
                // a separate bend point.
                XYZ intersectPoint = IntersectCurves(conCurve, ductCurve);//连接点
                HYRotateFamilyInstance HTool = new HYRotateFamilyInstance();
                ConnectDuctsByFitting cdbf = new ConnectDuctsByFitting();
                // The shape name is read from the original duct's start connector before the duct
                // is split, and the fitting choice below depends on it.
                string type = WelviVio.Revit.HYRevitTools.GetConnectorSharpName(hyduct.StartConnector.Connector);
                if (!(intersectPoint is null))
                {
                    Duct conDuct = null;
                    // A value of 0 builds a rigid duct from the main duct with NewDuct; any other
                    // value goes through CreateFlexDuctConnection.
                    if (terminalConnType ==0)
                    {
                        conDuct = WelviVio.Revit.HYRevitTools.NewDuct(hyduct.Piping, intersectPoint, con.Origin);
                    }
                    else
                    { conDuct = CreateFlexDuctConnection(doc, intersectPoint, con, hyduct); }
                    // Regenerated so the new element is current before its size is taken from the
                    // terminal connector.
                    doc.Regenerate();
                    SetDuctSizeFromConnector(con, conDuct, false);

                    HYPiping<Autodesk.Revit.DB.Mechanical.Duct> conHDuct = new HYPiping<Autodesk.Revit.DB.Mechanical.Duct>(conDuct);
                    // When the main duct is not along Y, the branch is turned by π minus the
                    // duct's X-axis angle; a duct at 30° gives a 150° turn. A further quarter turn
                    // follows if the connector's basis Y is still not parallel to the branch
                    // end's.
                    if (!hyduct.IsYAxis())
                    {
                        double angle = hyduct.GetXAxisAngle();
                        conHDuct.Rotate(Math.PI - angle);
                    }
                    Connector conduconn = conHDuct.GetCloseConnector(con.Origin, false);
                    if (!AreBasisYParallel(con, conduconn))
                    {
                        conHDuct.Rotate(Math.PI / 2);
                    }
                    // Connects only when the branch end is free, so an already attached end is not
                    // connected twice.
                    if (!conduconn.IsConnected)
                    {
                        conduconn.ConnectTo(con);
                    }

                    // If the split yields null, no tee is made and null is returned, but the
                    // branch duct created above is still committed.
                    sepArr = hyduct.Separate(intersectPoint);
                    doc.Regenerate();

                    if (sepArr != null)
                    {
                        HTool.MovePiping(sepArr[0]);
                        HTool.MovePiping(sepArr[1]);
                        List<Autodesk.Revit.DB.Mechanical.Duct> ductList = new List<Autodesk.Revit.DB.Mechanical.Duct>();
                        teeCenterArr = new List<XYZ>();
                        // The half nearer originPnt comes first, as decided by IsFirstDuctNearer.
                        // The tee routines receive the two main segments at indexes 0 and 1 and
                        // the branch at index 2.
                        if (IsFirstDuctNearer(sepArr[0], sepArr[1], originPnt))
                        {
                            ductList.Add(sepArr[0]);
                            ductList.Add(sepArr[1]);
                        }
                        else
                        {
                            ductList.Add(sepArr[1]);
                            ductList.Add(sepArr[0]);

                        }

                        ductList.Add(conDuct);
                        teeNames = new List<string>();
                        //根据不同类型风管
                        hyduct = new HYPiping<Duct>(ductList[0]);
                        // Each center is the average of curve points 0 and 1 of one duct, so it is
                        // that duct's midpoint when the points are its ends. There is one center
                        // per duct, in ductList order.
                        teeCenterArr.Add((WelviVio.Revit.HYRevitTools.GetElementCurve(ductList[0], 0) + WelviVio.Revit.HYRevitTools.GetElementCurve(ductList[0], 1)) / 2);
                        teeCenterArr.Add((WelviVio.Revit.HYRevitTools.GetElementCurve(ductList[1], 0) + WelviVio.Revit.HYRevitTools.GetElementCurve(ductList[1], 1)) / 2);
                        teeCenterArr.Add((WelviVio.Revit.HYRevitTools.GetElementCurve(ductList[2], 0) + WelviVio.Revit.HYRevitTools.GetElementCurve(ductList[2], 1)) / 2);
                        // The connector shape name is compared with the round and rectangular names. A shape
                        // that is neither round nor rectangular throws here, and the catch turns
                        // that into a null return with everything rolled back.
                        if (type == "圆形")
                        {
                            ConnectDuctManage cdm = new ConnectDuctManage();
                            teeNames =cdm.GetRoundAngleTeeNames();
                            cdbf.IsConnecteddByRoundAngleTee(ductList, teeCenterArr, teeNames, ref resultMsg);
                        }
                        else if (type == "矩形")
                        {
                            // Rectangular tees use these three RectFrom names in this order. A
                            // riser branch goes to NewTeeFittingHT and any other branch to
                            // NewTeeFittingT, and resultMsg is not read afterwards in this method.
                            teeNames.Add(Enum.GetName(typeof(RectFrom), RectFrom.DAZD));
                            teeNames.Add(Enum.GetName(typeof(RectFrom), RectFrom.HD));
                            teeNames.Add(Enum.GetName(typeof(RectFrom), RectFrom.HX));
                            if (WelviVio.Revit.HYRevitTools.IsRiserDuct(conDuct))
                            {
                                NewTeeFittingHT(ductList, teeCenterArr, teeNames, ref resultMsg);
                            }
                            else
                            {
                                NewTeeFittingT(ductList, teeCenterArr, teeNames, ref resultMsg);
                            }
                        }
                        else { throw new Exception("风道类型为非圆非方，无法继续连接！"); }

                        // Wraps the second segment, the one ordered after the nearer half.
                        HYPiping<Duct> conHD = new HYPiping<Duct>(ductList[1]);
                        doc.Regenerate();
                        // The terminal branch is what the method returns.
                        newDuct = conHDuct.Piping;
                        HTool.MovePiping(newDuct);
                        // The ref duct is replaced by whichever of the two main segments
                        // PickDuctNearestPoint chooses, and that call may also rewrite endPoint.
                        duct = PickDuctNearestPoint(hyduct, conHD, ref endPoint);
                        HTool.MovePiping(duct);
                    }
                    else
                    {
                        newDuct = null;
                    }
                }
                //没有水平相交点，直接找另一个线的端点到达第一个线段这一根垂直线相交
                else
                {


                    // Passed by ref. If it comes back as 1 the main duct is split and a tee added;
                    // any other value joins the main duct with an elbow instead.
                    int operateType = 1; //1从平行的那2点中找到相近的那一点垂直于duct选取交点
                    IList<XYZ> intersectPointArr = GetIntersectionPoints(ductPoints[0], ductPoints[1], hyduct, ref operateType);
                    // At least two points are needed. Point 0 is where the junction meets the main
                    // duct, and point 1 is the bend toward the terminal.
                    if (!(intersectPointArr is null)&&intersectPointArr.Count>1)
                    {
                        Duct elementConnectDuct = null;
                        if (terminalConnType == 0)
                        {
                            // The branch runs from the bend point to the terminal, with the same
                            // rigid-or-flex choice as the direct case.
                            elementConnectDuct = WelviVio.Revit.HYRevitTools.NewDuct(hyduct.Piping, intersectPointArr[1],con.Origin);
                        }
                        else
                        {
                            elementConnectDuct = CreateFlexDuctConnection(doc, intersectPointArr[1], con, hyduct);
                        }
                        doc.Regenerate();
                        SetDuctSizeFromConnector(con, elementConnectDuct, false);

                        // The junction from the foot point to the bend point is also sized from
                        // the terminal connector, so it matches the branch at the elbow.
                        Duct elementDuctNew = WelviVio.Revit.HYRevitTools.NewDuct(hyduct.Piping, intersectPointArr[0], intersectPointArr[1]);
                        SetDuctSizeFromConnector(con, elementDuctNew, false);
                       
                        doc.Regenerate();
                        HYPiping<Duct> conHDuct = new HYPiping<Duct>(elementConnectDuct);
                        HYPiping<Duct> junctionHduct = new HYPiping<Duct>(elementDuctNew);

                        // A rectangular junction lying along X gets a quarter turn before the
                        // elbow is placed.
                        if (junctionHduct.IsXAxis()&& junctionHduct.IsRect()) { junctionHduct.Rotate90(); }

                        if (!hyduct.IsYAxis())
                        {
                            double angle = hyduct.GetXAxisAngle();
                            conHDuct.Rotate(Math.PI - angle);
                        }
                        Connector conduconn = conHDuct.GetCloseConnector(con.Origin, false);
                        if (!AreBasisYParallel(con, conduconn))
                        {
                            conHDuct.Rotate(Math.PI / 2);
                        }
                        if (!conduconn.IsConnected)
                        {
                            conduconn.ConnectTo(con);
                        }
                        // This elbow joins branch and junction at the bend point, using the
                        // connector of each that GetAppropriateConnector picks there.
                        doc.Create.NewElbowFitting(conHDuct.GetAppropriateConnector(intersectPointArr[1]), junctionHduct.GetAppropriateConnector(intersectPointArr[1]));
                        // Connect new Duct with existing ducts.
                        if (operateType == 1)
                        {
                            
                            // Splitting at the foot point makes the junction duct, not the
                            // terminal branch, the third member of the tee.
                            IList<Autodesk.Revit.DB.Mechanical.Duct> newDuctArr = hyduct.Separate(intersectPointArr[0]);
                            doc.Regenerate();
                            if (newDuctArr != null)
                            {
                                HTool.MovePiping(newDuctArr[0]);
                                HTool.MovePiping(newDuctArr[1]);
                                List<Autodesk.Revit.DB.Mechanical.Duct> ductList = new List<Autodesk.Revit.DB.Mechanical.Duct>();
                                teeCenterArr = new List<XYZ>();
                                // Same ordering rule as the direct case: the segment nearer
                                // originPnt goes first.
                                if (IsFirstDuctNearer(newDuctArr[0], newDuctArr[1], originPnt))
                                {
                                    ductList.Add(newDuctArr[0]);
                                    ductList.Add(newDuctArr[1]);
                                }
                                else
                                {
                                    ductList.Add(newDuctArr[1]);
                                    ductList.Add(newDuctArr[0]);
                                   
                                }

                                ductList.Add(elementDuctNew);
                                teeNames = new List<string>();
                                //根据不同类型风管
                                hyduct = new HYPiping<Duct>(ductList[0]);
                                teeCenterArr.Add((WelviVio.Revit.HYRevitTools.GetElementCurve(ductList[0], 0) + WelviVio.Revit.HYRevitTools.GetElementCurve(ductList[0], 1)) / 2);
                                teeCenterArr.Add((WelviVio.Revit.HYRevitTools.GetElementCurve(ductList[1], 0) + WelviVio.Revit.HYRevitTools.GetElementCurve(ductList[1], 1)) / 2);
                                teeCenterArr.Add((WelviVio.Revit.HYRevitTools.GetElementCurve(ductList[2], 0) + WelviVio.Revit.HYRevitTools.GetElementCurve(ductList[2], 1)) / 2);
                                if (type == "圆形")
                                {
                                    ConnectDuctManage cdm = new ConnectDuctManage();
                                    teeNames = cdm.GetRoundAngleTeeNames();
                                    cdbf.IsConnecteddByRoundAngleTee(ductList, teeCenterArr, teeNames, ref resultMsg);
                                }
                                else if (type == "矩形")
                                {
                                    teeNames.Add(Enum.GetName(typeof(RectFrom), RectFrom.DAZD));
                                    teeNames.Add(Enum.GetName(typeof(RectFrom), RectFrom.HD));
                                    teeNames.Add(Enum.GetName(typeof(RectFrom), RectFrom.HX));
                                    // The riser test here is applied to the junction duct, since
                                    // the junction is the tee's branch.
                                    if (WelviVio.Revit.HYRevitTools.IsRiserDuct(elementDuctNew))
                                    {
                                        NewTeeFittingHT(ductList, teeCenterArr, teeNames, ref resultMsg);
                                    }
                                    else
                                    {
                                        NewTeeFittingT(ductList, teeCenterArr, teeNames, ref resultMsg);
                                    }
                                }
                                else { throw new Exception("风道类型为非圆非方，无法继续连接！"); }
                                HYPiping<Duct> conHD = new HYPiping<Duct>(ductList[1]);
                                doc.Regenerate();
                                // The junction duct is returned, and the terminal branch stays
                                // attached to it through the elbow.
                                newDuct = junctionHduct.Piping;//返回隔断后的另一根管线
                                HTool.MovePiping(newDuct);
                                duct = PickDuctNearestPoint(hyduct, conHD, ref endPoint);
                                HTool.MovePiping(duct);
                            }
                            else
                            {
                                newDuct = null;
                            }
                        }
                        else
                        {
                            // Without a split, a second elbow at the foot point joins the main
                            // duct's end there to the junction. The ref duct then comes from
                            // PickDuctNearestEnd on the unsplit duct.
                            doc.Create.NewElbowFitting(hyduct.GetAppropriateConnector(intersectPointArr[0]), junctionHduct.GetAppropriateConnector(intersectPointArr[0]));
                            newDuct = junctionHduct.Piping;//返回引出的管线
                            duct = PickDuctNearestEnd(hyduct,ref endPoint);
                        }
                    }
                }
                // Regenerated before commit. Once committed, the finally block skips its rollback.
                doc.Regenerate();

                trans.Commit();
                return newDuct;
            }
            catch (System.Exception)
            {
                // Any exception yields null, and the finally block then undoes every element
                // created so far.
                newDuct = null;
                return newDuct;
            }
            finally
            {
                // Rolls back only an uncommitted sub-transaction, covering both the exception path
                // and any early exit.
                if(!(trans is null)&&TransactionStatus.Committed!=trans.GetStatus())
                {
                    trans.RollBack();
                }
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private double DistanceFromDuctMidpoint(Duct duct, XYZ point)
        {
            // Adds curve points 0 and 1 as vectors and returns the distance from that sum to
            // point.
            return WelviVio.Revit.HYRevitTools.GetElementCurve(duct, 0).Add(WelviVio.Revit.HYRevitTools.GetElementCurve(duct, 1)).DistanceTo(point);
        }

        /// <summary>
        /// o<=s 返回true 反之false
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool IsFirstDuctNearer(Duct firstDuct, Duct secondDuct, XYZ point)
        {
            // Each duct is scored by the sum of its two connector distances to point. The result
            // is false only when the first sum exceeds the second by more than 0.001, so a first
            // sum of 10.0005 against 10 still returns true.
            bool result = true;
            HYPiping<Duct> hyOne = new HYPiping<Duct>(firstDuct);
            HYPiping<Duct> hyTwo = new HYPiping<Duct>(secondDuct);
            double outputLength = hyOne.StartConnector.Origin.DistanceTo(point) + hyOne.EndConnector.Origin.DistanceTo(point);
            double insertLength = hyTwo.StartConnector.Origin.DistanceTo(point) + hyTwo.EndConnector.Origin.DistanceTo(point);
            if (outputLength - insertLength > 0.001) { result = false; }
            return result;
        }
        /// <summary>
        /// 用来连接风口和风管。
        /// </summary>
        /// <param name="duct">需要连接的管线</param>
        /// <param name="airTerminal">风口</param>
        /// <param name="airTerminal2">风口2</param>
        /// <returns>当需要断开管线成功返回true</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool DuctConnectAirTerminalCross(Autodesk.Revit.DB.Mechanical.Duct duct, Autodesk.Revit.DB.FamilyInstance airTerminal, Autodesk.Revit.DB.FamilyInstance airTerminal2)
        {
            // Stays false whenever no routing case matches or the split fails.
            bool result = false;
            SubTransaction trans = null;
            try
            {
                Document doc = duct.Document;
                Connector con1 = GetValidConnector(airTerminal);
                Connector con2 = GetValidConnector(airTerminal2);
                trans = new SubTransaction(doc);
                trans.Start();
                // The connected check runs only when both connectors exist. A null connector
                // throws at its Origin below and is rethrown after rollback.
                if (!(con1 is null) && !(con2 is null))
                {
                    if (con1.IsConnected || con2.IsConnected)
                    { throw new Exception("请确认风口是否已经连接"); }
                }
                IList<XYZ> ductPoints = new List<XYZ>();
                IList<XYZ> ductPoints2 = new List<XYZ>();
                
                // Each terminal gets its own origin-and-offset pair, as in the tee method.
                ductPoints.Add(con1.Origin);
                ductPoints.Add(GetConnectorOffsetPoint(con1));
                ductPoints2.Add(con2.Origin);
                ductPoints2.Add(GetConnectorOffsetPoint(con2));
                WelviVio.Revit.HYPiping<Duct> hyduct = new WelviVio.Revit.HYPiping<Duct>(duct);
                Curve conCurve = HYLineEx.HYGetBound(ductPoints[0], ductPoints[1]);
                Curve ductCurve = HYLineEx.HYGetBound(hyduct.StartConnector.Origin, hyduct.EndConnector.Origin);
                Curve conCurve2 = HYLineEx.HYGetBound(ductPoints2[0], ductPoints2[1]);
                conCurve.MakeUnbound();
                ductCurve.MakeUnbound();
                conCurve2.MakeUnbound();
                XYZ intersectPoint = IntersectCurves(conCurve, ductCurve);//连接点
                XYZ intersectPoint2 = IntersectCurves(conCurve2, ductCurve);//连接点
                // A cross needs both terminal lines to hit the duct axis at the same point, within
                // IsAlmostEqualTo tolerance.
                if (!(intersectPoint is null) && !(intersectPoint2 is null) && intersectPoint.IsAlmostEqualTo(intersectPoint2))
                {
                    Duct conDuct = WelviVio.Revit.HYRevitTools.NewDuct(hyduct.Piping, intersectPoint, con1.Origin);
                    SetDuctSizeFromConnector(con1, conDuct, false);
                    doc.Regenerate();
                    // Each branch is joined to its terminal right after being created and
                    // regenerated, before the main duct is split.
                    ConnectNearConnector(con1, conDuct);
                    Duct conDuct2 = WelviVio.Revit.HYRevitTools.NewDuct(hyduct.Piping, intersectPoint, con2.Origin);
                    SetDuctSizeFromConnector(con2, conDuct2, false);
                    doc.Regenerate();
                    ConnectNearConnector(con2, conDuct2);
                    HYPiping<Duct> conHDuct = new HYPiping<Duct>(conDuct);
                    HYPiping<Duct> conHDuct2 = new HYPiping<Duct>(conDuct2);
                    IList<Duct> sepArr = hyduct.Separate(intersectPoint);
                    doc.Regenerate();
                    if (sepArr != null)
                    {
                        // The cross is built from the original duct wrapper and the second split
                        // segment, plus both branches. Each connector is chosen by
                        // GetAppropriateConnector at the shared point.
                        HYPiping<Duct> conductHy = new HYPiping<Duct>(sepArr[1]);

                        doc.Create.NewCrossFitting(
                           hyduct.GetAppropriateConnector(intersectPoint),
                           conductHy.GetAppropriateConnector(intersectPoint),
                           conHDuct.GetAppropriateConnector(intersectPoint),
                           conHDuct2.GetAppropriateConnector(intersectPoint)
                           );
                        result = true;
                    }
                    else
                    {
                        result = false;
                    }
                }
                else if(intersectPoint is null && intersectPoint2 is null)
                {
                    // This branch runs only when both lines miss the axis. If just one misses, no
                    // branch runs and the empty sub-transaction commits with false.
                    int operateType = 1; //1从平行的那2点中找到相近的那一点垂直于duct选取交点
                    int operateType2 = 1;
                    IList<XYZ> intersectPointArr = GetIntersectionPoints(ductPoints[0], ductPoints[1], hyduct, ref operateType);
                    IList<XYZ> intersectPointArr2 = GetIntersectionPoints(ductPoints2[0], ductPoints2[1], hyduct, ref operateType2);
                    
                    // Both routes must reach the main duct at the same foot point, or nothing is
                    // built and false is returned.
                    if (!(intersectPointArr is null)
                             && intersectPointArr.Count>1
                             && !(intersectPointArr2 is null)
                             && intersectPointArr2.Count > 1
                        && intersectPointArr[0].IsAlmostEqualTo(intersectPointArr2[0])
                        )
                    {
                        Duct elementDuctNew = WelviVio.Revit.HYRevitTools.NewDuct(hyduct.Piping, intersectPointArr[1], con1.Origin);
                        SetDuctSizeFromConnector(con1, elementDuctNew, false);
                        doc.Regenerate();
                        ConnectNearConnector(con1, elementDuctNew);

                        // Both junctions are sized from their own terminal's connector, and each
                        // later receives its elbow at its own bend point.
                        Duct elementDuctNew2 = WelviVio.Revit.HYRevitTools.NewDuct(hyduct.Piping, intersectPointArr[0], intersectPointArr[1]);
                        SetDuctSizeFromConnector(con1, elementDuctNew2, false);

                        Duct elementDuctNew3 = WelviVio.Revit.HYRevitTools.NewDuct(hyduct.Piping, intersectPointArr2[1], con2.Origin);
                        SetDuctSizeFromConnector(con2, elementDuctNew3, false);
                        doc.Regenerate();
                        ConnectNearConnector(con2, elementDuctNew3);

                        Duct elementDuctNew4 = WelviVio.Revit.HYRevitTools.NewDuct(hyduct.Piping, intersectPointArr2[0], intersectPointArr2[1]);
                        SetDuctSizeFromConnector(con2, elementDuctNew4, false);
                        doc.Regenerate();
                        HYPiping<Duct> conHDuct = new HYPiping<Duct>(elementDuctNew);
                        HYPiping<Duct> junctionHduct = new HYPiping<Duct>(elementDuctNew2);

                        HYPiping<Duct> elementHDuct = new HYPiping<Duct>(elementDuctNew3);
                        HYPiping<Duct> junctionHduct2 = new HYPiping<Duct>(elementDuctNew4);

                        // Each rectangular junction lying along X is turned a quarter turn,
                        // independently of the other.
                        if (junctionHduct.IsXAxis()&& junctionHduct.IsRect()) { junctionHduct.Rotate90(); }
                        if (junctionHduct2.IsXAxis() && junctionHduct2.IsRect()) { junctionHduct2.Rotate90(); }

                        doc.Create.NewElbowFitting(conHDuct.GetAppropriateConnector(intersectPointArr[1]), junctionHduct.GetAppropriateConnector(intersectPointArr[1]));
                        doc.Create.NewElbowFitting(elementHDuct.GetAppropriateConnector(intersectPointArr2[1]), junctionHduct2.GetAppropriateConnector(intersectPointArr2[1]));
                       // Connect new Duct with existing ducts.
                        if (operateType == 1 && operateType == operateType2)
                        {
                            
                            // Reached only when both route types are 1. Otherwise the throw below
                            // makes the finally block roll back all four ducts and both elbows.
                            IList<Duct> newDuctArr = hyduct.Separate(intersectPointArr[0]);
                            doc.Regenerate();
                            if (newDuctArr != null)
                            {
                                HYPiping<Duct> junctionHductEx = new HYPiping<Duct>(newDuctArr[1]);

                                // The cross joins both main segments and both junctions at the
                                // shared foot point.
                                doc.Create.NewCrossFitting(
                                  hyduct.GetAppropriateConnector(intersectPointArr[0]),
                                  junctionHductEx.GetAppropriateConnector(intersectPointArr[0]),
                                  junctionHduct.GetAppropriateConnector(intersectPointArr[0]),
                                  junctionHduct2.GetAppropriateConnector(intersectPointArr[0])
                                  );
                                result = true;
                            }
                            else
                            {
                                result = false;
                            }
                        }
                        else
                        {
                            // Thrown after elbows exist, so the rollback in finally is what
                            // removes them.
                            throw new Exception("路径规划有误，请勿随意移动图形！");
                        }
                    }
                }
                // Also reached when no routing case matched, committing a sub-transaction with no
                // changes.
                trans.Commit();
                return result;
            }
            catch (System.Exception ex)
            {
                result = false;
                // Rethrown to the caller, and the finally block still rolls back first. The
                // assignment to result has no effect on that path.
                throw ex;
            }
            finally
            {
                if (!(trans is null) && TransactionStatus.Committed != trans.GetStatus())
                {
                    trans.RollBack();
                }
            }
        }
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private Autodesk.Revit.DB.Mechanical.Duct CreateAndConnectDuct(XYZ intersectPoint, Connector con, HYPiping<Autodesk.Revit.DB.Mechanical.Duct> hyduct)
        {
            // Opens no transaction of its own, so it must run inside one the caller already holds.
            Autodesk.Revit.DB.Mechanical.Duct conDuct = null;
            Document doc = hyduct.Piping.Document;
            // The new duct runs from intersectPoint to the connector origin and is sized from that
            // connector.
            conDuct = WelviVio.Revit.HYRevitTools.NewDuct(hyduct.Piping, intersectPoint, con.Origin);
            SetDuctSizeFromConnector(con, conDuct, false);
            doc.Regenerate();
            HYPiping<Autodesk.Revit.DB.Mechanical.Duct> conHDuct = new HYPiping<Autodesk.Revit.DB.Mechanical.Duct>(conDuct);

            Autodesk.Revit.DB.Connector conduconn;
            if (!hyduct.IsYAxis())
            {
                double angle = hyduct.GetXAxisAngle();
                // Turns by π/2 minus the main duct's X-axis angle, so a duct at 30° gives a 60°
                // turn. The tee method turns by π minus that angle.
                conHDuct.Rotate(Math.PI / 2 - angle);
            }
            // The end nearest the terminal is found after the first rotation. A quarter turn
            // follows if its basis Y is not parallel to the terminal's.
            conduconn = conHDuct.GetNearConnectorToPoint(con.Origin);
            if (!AreBasisYParallel(con, conduconn))
            {
                conHDuct.Rotate(Math.PI / 2);
            }
            // Connects without checking whether either connector is already connected.
            con.ConnectTo(conduconn);
            return conDuct;
        }

    }
}
