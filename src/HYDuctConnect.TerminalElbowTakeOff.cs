/*
 * Connects an air terminal to an existing duct by building short new duct pieces and joining them
 * with elbow, takeoff or flex-duct fittings. ConnectAirTerminalByElbow reports failures through a
 * message string. DuctConnectAirTerminalTakeOff works inside a sub-transaction and throws on
 * failure, so partial work is rolled back. Both first get the terminal's free connector and the
 * two centrelines, then choose a case from the terminal's facing and from where the lines meet.
 * Each new duct is created, sized from the terminal with SetDuctSizeFromConnector, and the
 * document is regenerated before any connector is joined. TryAlignTakeOffToDuct may physically
 * move the terminal so it sits against a rectangular duct before a takeoff is placed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using WelviVio.Excel;
using WelviVio.Revit;
using WelviVio.Revit.HVAC;
using WelviVio.Revit.HYPublicClass;
using WelviVio.Revit.RevitExtension;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace WelviVio.HVAC
{
    /// <summary>
    /// 类：连接管道功能类
    /// 类描述：提供管道连接有关的方法
    /// </summary>
    public partial class HYDuctConnect
    {
        #region 风口侧面直连
        /// <summary>
        /// 方法：风管侧连风机盘管处，使用弯头连接
        /// </summary>
        /// <param name="duct">风管</param>
        /// <param name="airTerminal">风口</param>
        /// <param name="connMSG">失败信息</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ConnectAirTerminalByElbow(Duct duct,FamilyInstance airTerminal, ref string connMSG)
        {
            // The result stays false on every early return, and connMSG then holds a script text.
            // An exception is swallowed and also yields false, with connMSG left as it was.
            bool isSuccess = false;
            try
            {
                #region 变量定义
                Document doc = duct.Document;
                // airCon supplies both the origin and the facing direction (BasisZ) that every
                // later test uses.
                Connector airCon = GetValidConnector(airTerminal);   //风口的未连接风口
                HYPiping<Duct> digDuct = new HYPiping<Duct>(duct);
                IList<XYZ> airXZs = new List<XYZ>();
                airXZs.Add(airCon.Origin);
                // The two points form the terminal centreline: from the connector origin to the
                // point GetConnectorOffsetPoint computes for this connector.
                airXZs.Add(GetConnectorOffsetPoint(airCon));
                Curve airLC = airXZs[0].HYGetBound(airXZs[1]);    //风口中心线（通常是2个点，起点是风口圆心，终点是风口正面中点）
                Curve ductLC = digDuct.StartConnector.Origin.HYGetBound(digDuct.EndConnector.Origin);  //风管中心线
                // Both curves are bounded here, so pt is found only where the segments meet within
                // 0.01, or else it is null. The vertical branch treats a null pt as the terminal
                // axis missing the duct.
                XYZ pt = GetNearIntersection(ductLC, airLC, 0.01); //风口中心线与风管中心线的交点
                #endregion
                //假如风口的风向是竖直向上（下）
                if (airCon.CoordinateSystem.BasisZ.IsAlmostEqualTo(new XYZ(0, 0, 1), 0.0001) ||
                    airCon.CoordinateSystem.BasisZ.IsAlmostEqualTo(new XYZ(0, 0, -1), 0.0001))
                {
                    //判断风口的风向和风管是否相交
                    if (pt == null)
                    {
                        // Reached when the terminal faces straight up or down (BasisZ within
                        // 0.0001 of ±Z) but its axis does not meet the duct centreline.
                        connMSG = GeneralFunction.ScriptsHelper.GetScript(1277);
                        return isSuccess;
                    }
                    //假如风口已经连接
                    if (airCon.IsConnected==true)
                    {
                        // A terminal connector already joined to something is rejected before any
                        // element is created.
                        connMSG = GeneralFunction.ScriptsHelper.GetScript(1276);
                        return isSuccess;
                    }
                    //交点须位于风口风向一侧
                    if (!pt.Subtract(airCon.Origin).Normalize().IsAlmostEqualTo(airCon.CoordinateSystem.BasisZ, 0.001))
                    {
                        // The unit vector from the terminal to pt must equal the terminal's
                        // facing. For example, with a terminal facing (0,0,1) and the duct above
                        // it, the direction is (0,0,1) and the test passes. With the duct below,
                        // the direction is (0,0,-1) and the test fails.
                        connMSG = GeneralFunction.ScriptsHelper.GetScript(1274);
                        return isSuccess;
                    }
                    // The riser runs from the intersection on the duct to the terminal connector,
                    // and NewDuct is given the existing duct as its source.
                    Duct newDuct = HYRevitTools.NewDuct(digDuct.Piping, pt, airCon.Origin);//新建立管

                    SetDuctSizeFromConnector(airCon, newDuct);//设置立管尺寸与风口尺寸相同
                    // Regenerate after resizing so the riser's connectors carry the new size and
                    // position before they are joined.
                    doc.Regenerate();
                    // Joins the terminal connector to the riser end that lies at it.
                    ConnectNearConnector(airCon, newDuct);
                    HYPiping<Duct> newDigDuct = new HYPiping<Duct>(newDuct);
                    // inLC is the main duct's end connector nearest pt. It must be free, because
                    // the elbow joins two end connectors.
                    var inLC = digDuct.GetCloseConnector(pt);
                    // newLC is the riser end at the duct, the one opposite the end already joined
                    // to the terminal.
                    var newLC = newDigDuct.GetCloseConnector(pt);
                    if (inLC == null || inLC.IsConnected)
                    {
                        connMSG = GeneralFunction.ScriptsHelper.GetScript(58);
                        return isSuccess;
                    }
                    if (newLC == null)
                    {
                        connMSG = GeneralFunction.ScriptsHelper.GetScript(90);
                        return isSuccess;
                    }
                    // The elbow joins the main duct's nearest free end with the riser's lower end.
                    doc.Create.NewElbowFitting(inLC, newLC);//连接立管和风管
                    isSuccess = true;
                }
                else
                {
                    // For a side-facing terminal, the duct's GetOffSet value is compared directly
                    // with the connector's Z coordinate.
                    double offsetDepth = digDuct.GetOffSet();  //风管的中心线深度
                    double ahuDepth = airCon.Origin.Z;              //风口连接件的高度
                    //假如风管和风口的中心线偏差超过0.00984251968503937
                    if (Math.Abs(offsetDepth - ahuDepth) > 0.00984251968503937)
                    {
                        // A side-facing terminal must sit at the duct's centreline height within
                        // the fixed tolerance, otherwise nothing is built.
                        connMSG = GeneralFunction.ScriptsHelper.GetScript(1276);
                        return isSuccess;
                    }
                    HYLine airLine = new HYLine(airXZs[0], airXZs[1]);   //HY风口中心线
                    HYLine digLine = new HYLine(digDuct.StartConnector.Origin, digDuct.EndConnector.Origin);  //HY风管中心线
                    //假如风口和风管的中心线共线
                    if (airLine.IsLineOnLine(digLine.Line))
                    {
                        //假如风口和风管的中心线高度不一致
                        if (Math.Abs(offsetDepth - ahuDepth) > 0.00984251968503937)
                        {
                            connMSG = GeneralFunction.ScriptsHelper.GetScript(1276);
                            return isSuccess;
                        }
                        // The duct end nearest the terminal must face back at it: its BasisZ must
                        // be the reverse of the terminal's within 0.001. For example, terminal
                        // (1,0,0) against duct end (-1,0,0) passes.
                        Connector conn = digDuct.GetCloseConnector(airCon.Origin);      //获取风管上距离风口最近的连接件
                        if (!airCon.CoordinateSystem.BasisZ.IsAlmostEqualTo(conn.CoordinateSystem.BasisZ * (-1), 0.001))
                        {
                            connMSG = GeneralFunction.ScriptsHelper.GetScript(1274);
                            return isSuccess;
                        }
                        // In the collinear case the new duct simply spans from the terminal
                        // connector to that duct connector and is joined to both. No elbow is
                        // placed.
                        Duct newduct = HYRevitTools.NewDuct(digDuct.Piping, airCon.Origin, conn.Origin);//新建立管
                        SetDuctSizeFromConnector(airCon, newduct);//设置立管尺寸
                        doc.Regenerate();
                        ConnectNearConnector(airCon, newduct);
                        // The new duct now ends at both the terminal and the duct end connector,
                        // and each end is joined there.
                        ConnectNearConnector(conn, newduct);
                        isSuccess = true;
                        return isSuccess;
                    }
                    //风口、立管、风管不在同一直线
                    else
                    {
                        // The non-collinear side case repeats the facing test against pt. It then
                        // follows the same riser, connect and elbow steps as the vertical branch.
                        if (!pt.Subtract(airCon.Origin).Normalize().IsAlmostEqualTo(airCon.CoordinateSystem.BasisZ, 0.001))
                        {
                            connMSG = GeneralFunction.ScriptsHelper.GetScript(1274);
                            return isSuccess;
                        }
                        Duct newDuct = HYRevitTools.NewDuct(digDuct.Piping, pt, airCon.Origin);//新建立管
                        
                        SetDuctSizeFromConnector(airCon, newDuct);//设置立管尺寸与风口尺寸相同
                        doc.Regenerate();
                        ConnectNearConnector(airCon, newDuct);
                        HYPiping<Duct> newDigDuct = new HYPiping<Duct>(newDuct);
                        var inLC = digDuct.GetCloseConnector(pt);
                        var newLC = newDigDuct.GetCloseConnector(pt);
                        // Same rule as the vertical branch: the nearest main-duct end must exist
                        // and be unconnected.
                        if (inLC == null || inLC.IsConnected)
                        {
                            connMSG = GeneralFunction.ScriptsHelper.GetScript(58);
                            return isSuccess;
                        }
                        if (newLC == null)
                        {
                            connMSG = GeneralFunction.ScriptsHelper.GetScript(90);
                            return isSuccess;
                        }
                        // The elbow joins the main duct end and the riser end found at pt.
                        doc.Create.NewElbowFitting(inLC, newLC);//连接立管和风管
                        isSuccess = true;
                    }
                }
            }
            catch (Exception)
            {
                // Any exception, including ones raised by Revit API calls, ends in false.
                isSuccess = false;
                return isSuccess;
            }
            return isSuccess;
        }
        /// <summary>
        /// 方法：创建短风管并用软风管连接风口
        /// </summary>
        /// <param name="doc">文档</param>
        /// <param name="startPoint">新生成的风管（短管）的起点</param>
        /// <param name="airConnector">风口连接件</param>
        /// <param name="mainDuct">主风管</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Duct CreateFlexDuctConnection(Document doc, XYZ startPoint,Connector airConnector, HYPiping<Duct> mainDuct)
        {
            // Builds a rigid duct from startPoint to a point 100 mm in front of the terminal, then
            // bridges the gap with a flex duct. All of this runs in a sub-transaction, which
            // requires an open Transaction on doc, so a failure removes the partial elements.
            Duct result = null;
            SubTransaction subTrans = null;
            try
            {
                subTrans =new SubTransaction(doc);
                subTrans.Start();
                #region 变量定义
                var rotateFamInstance = new HYRotateFamilyInstance();
                // 100 mm is converted to internal units, so pt3 lies 100 mm out from the terminal
                // along its BasisZ.
                double Depth = UnitConvert.CovertToAPI(100, DisplayUnitType.DUT_MILLIMETERS);
                XYZ pt3 = airConnector.Origin + airConnector.CoordinateSystem.BasisZ * Depth;
                // The flex duct type is the flex-duct element whose name contains the shape name
                // returned for the terminal connector. fdt is null when the match is not a
                // FlexDuctType.
                FlexDuctType fdt = HYRevitTools.GetContainNameElement(HYElementFilter.GetElementByCategory(doc, BuiltInCategory.OST_FlexDuctCurves), HYRevitTools.GetConnectorSharpName(airConnector)) as FlexDuctType;
                #endregion
                // The short duct's type comes from the main duct, and its size is then copied from
                // the terminal.
                result = HYRevitTools.NewDuct(mainDuct.Piping, startPoint, pt3);//新建立管
                SetDuctSizeFromConnector(airConnector, result);//设置立管尺寸与风口尺寸相同
                // MovePiping is applied to the new duct before the flex duct is attached to it.
                rotateFamInstance.MovePiping(result);
                // 拿立管没用的连接件拿去连接软风管
                Connector co = new HYPiping<Duct>(result).GetCloseConnector(airConnector.Origin);
                // co is the rigid duct end at pt3, nearest the terminal. The flex duct spans from
                // the terminal connector to it.
                FlexDuct flexduct = doc.Create.NewFlexDuct(airConnector, co, fdt);
                // 设置软风管属性
                ApplySizeToFlexDuct(airConnector, flexduct);
                doc.Regenerate();
                // Committing here leaves the status Committed, so the finally block skips the
                // rollback.
                subTrans.Commit();
                return result;
            }
            catch (Exception exc)
            {
                // The exception is rethrown to the caller after the finally block has rolled the
                // sub-transaction back.
                throw exc;
            }
            finally
            {
                // Any status other than Committed is rolled back, so an exception after Start
                // leaves no partly built ducts.
                TransactionStatus status = TransactionStatus.Uninitialized;
                status = subTrans.GetStatus();
                //事务如果不是提交状态，则执行回滚语句
                if (TransactionStatus.Committed != status)
                {
                    subTrans.RollBack();
                }
            }
        }
        /// <summary>
        /// 方法：连接软风管
        /// </summary>
        /// <param name="flexDuct">软风管</param>
        /// <param name="conn">风口连接件</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ConnectFlexDuctTo(FlexDuct flexDuct, Connector conn)
        {
            #region 变量定义
            // Without a connector manager there is nothing to join, and the method returns without
            // change.
            ConnectorManager cm = flexDuct.ConnectorManager;
            if (cm == null)
            {
                return;
            }
            ConnectorSetIterator csi = cm.Connectors.ForwardIterator();
            #endregion
            // Every flex-duct connector whose origin coincides with conn within 0.00001 is joined
            // to it. If none coincides, nothing is connected.
            while (csi.MoveNext())
            {
                var current = csi.Current as Connector;
                if (current != null && current.Origin.IsAlmostEqualTo(conn.Origin, 0.00001))
                {
                    current.ConnectTo(conn);
                }
            }
        }
        /// <summary>
        /// 方法：设置风管宽高
        /// </summary>
        /// <param name="duct">风管</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DuctSetParameter(Duct duct)
        {
            // Both height and width are fixed at 50 mm. UnitTransform(50) = 50 / 304.8 ≈ 0.164 ft,
            // the value written to each parameter.
            var para1 = duct.GetParameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
            var para2 = duct.GetParameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
            para1.Set(UnitTransform(50));
            para2.Set(UnitTransform(50));
        }
        /// <summary>
        /// 方法：判断连接件1和连接件2的Y轴方向是否平行
        /// </summary>
        /// <param name="conn1">连接件1</param>
        /// <param name="conn2">连接件2</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool AreBasisYParallel(Connector conn1, Connector conn2)
        {
            // AngleTo returns a value from 0 to π, so parallel means near 0 and antiparallel means
            // near π. For example, an angle of 3.1412 is within 0.001 of π and gives true.
            double Angle = conn1.CoordinateSystem.BasisY.AngleTo(conn2.CoordinateSystem.BasisY);
            //假如连接件1的y轴方向与连接件2的y轴方向同向或反向，那么返回true
            if (Math.Abs(Angle - 0) < 0.001 || Math.Abs(Angle - Math.PI) < 0.001)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// 方法：设置立管与风口的宽高相同
        /// </summary>
        /// <param name="conn">风口连接件</param>
        /// <param name="newduct">风管</param>
        /// <param name="recover">恢复选项</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetDuctSizeFromConnector(Connector conn, Duct newduct, bool recover = false)
        {
            // Only rectangular and round connectors are handled. For any other shape, the duct is
            // left unchanged.
            if (conn.Shape == ConnectorSharp.Rect)//假如是矩形风口
            {
                var H_I = conn.Height;  //获取风口高度
                var B_I = conn.Width;   //获取风口宽度
                ElementId level_id = null;
                //根据风口的标高设置复制出的新管道的标高
                if (conn.Owner.GetHYLevel() != null)
                {
                    level_id = conn.Owner.GetHYLevel().Id;
                }
                else
                {
                    level_id = conn.Owner.GetParameter(BuiltInParameter.FAMILY_LEVEL_PARAM).AsElementId();
                }
                // A height parameter marks the new duct as rectangular, so the connector's height
                // and width are copied across.
                if (newduct.GetParameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM) != null)
                {
                    var newparaH = newduct.GetParameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
                    var newparaB = newduct.GetParameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                    if (recover)
                    {
                        newparaH.Set(H_I);
                        newparaB.Set(B_I);
                    }
                    else
                    {
                        newparaH.Set(H_I);
                        newparaB.Set(B_I);
                    }
                }
                else
                {
                    // When the duct has no height parameter, the connector height is written to
                    // the diameter parameter.
                    var newpara = newduct.GetParameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
                    newpara.Set(H_I);
                }
                newduct.GetParameter(BuiltInParameter.RBS_START_LEVEL_PARAM).Set(level_id);
            }
            else if (conn.Shape == ConnectorSharp.Round)//假如是圆形风口
            {
                // Connector.Radius is doubled for diameter. For example, a radius of 0.25 ft gives
                // a 0.5 ft duct.
                var Dia_I = conn.Radius;
                ElementId level_id = null;
                if (conn.Owner.GetHYLevel() != null)
                {
                    level_id = conn.Owner.GetHYLevel().Id;
                }
                else
                {
                    level_id = conn.Owner.GetParameter(BuiltInParameter.FAMILY_LEVEL_PARAM).AsElementId();
                }
                if (newduct.GetParameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM) != null)
                {
                    newduct.GetParameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM).Set(Dia_I * 2);
                }
                else
                {
                    // A rectangular duct fed by a round terminal becomes square, with both sides
                    // equal to the terminal diameter.
                    newduct.GetParameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM).Set(Dia_I * 2);
                    newduct.GetParameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM).Set(Dia_I * 2);
                }
                newduct.GetParameter(BuiltInParameter.RBS_START_LEVEL_PARAM).Set(level_id);
            }
        }
        /// <summary>
        /// 方法：设置风管的宽高
        /// </summary>
        /// <param name="duct">风管</param>
        /// <param name="conn">连接件</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ApplyConnectorSizeToDuct(Duct duct, Connector conn)
        {
            // Copies size only, without level. The rectangle and round parameters are expected to
            // exist on the duct.
            if (conn.Shape == ConnectorSharp.Rect)//假如连接的是矩形连接件
            {
                var H_I = conn.Height;//风管高度
                var B_I = conn.Width;//风管宽度
                duct.GetParameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM).Set(H_I);
                duct.GetParameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM).Set(B_I);
            }
            else if (conn.Shape == ConnectorSharp.Round)//假如是圆连接件
            {
                var Dia_I = conn.Radius;
                duct.GetParameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM).Set(Dia_I * 2);
            }
        }
        /// <summary>
        /// 方法：单位转换函数（毫米转英尺）
        /// </summary>
        /// <param name="length">毫米长度</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static double UnitTransform(double length)
        {
            // There are 304.8 mm in a foot, Revit's internal length unit. For example, 100 mm
            // gives about 0.328 ft.
            return length / 304.8;
        }
        /// <summary>
        /// 方法：判断风口是否贴合风管，必要时移动风口使其贴合
        /// </summary>
        /// <param name="duct">风管</param>
        /// <param name="conn">连接件</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool TryAlignTakeOffToDuct(Duct duct, Connector conn)
        {
            // Returns true when the terminal already sits flush against a rectangular duct or has
            // been moved there. It returns false when the duct is not rectangular, the terminal is
            // too far away, or no placement applies.
            bool isSuccess = false;
            XYZ connOrigin = conn.Origin;   //风口的位置
            XYZ pt_Z = conn.CoordinateSystem.BasisZ;//风口的风向
            HYPiping<Duct> digDuct = new HYPiping<Duct>(duct);//获取风管的落地线中心线
            XYZ digDir = (digDuct.StartConnector.Origin - digDuct.EndConnector.Origin).Normalize();//获取风管的落地线中心线方向
            // pt3 is the terminal origin projected onto the duct centreline, the reference for
            // every target position below.
            XYZ pt3 = digDuct.GetProject(connOrigin);    //获取风口在风管中心线上的投影点
            //假如风口的风向与风管中心线不垂直
            if (Math.Abs(pt_Z.DotProduct(digDir)) > 0.0001)
            {
                // A terminal facing is not perpendicular to the duct when the absolute dot product
                // exceeds 0.0001. In that case an exception is raised rather than false returned.
                throw new Exception(GeneralFunction.ScriptsHelper.GetScript(1282));
            }

            if (digDuct.Shape == ConnectorSharp.Rect)
            {
                var distance = digDuct.GetLocationCurve().Distance(connOrigin);//风口到风管中心线的距离
                var H = digDuct.Piping.Height;  //风管的高度
                var B = digDuct.Piping.Width;   //风管的宽度
                //假如风口到风管中心线的距离小于（风管高度和宽度之和除以2），说明风口位于风管附近
                if (distance < (H + B) / 2)
                {
                    XYZ offsetPos = null;       //风口需要移动到的位置
                    if (pt_Z.IsAlmostEqualTo(XYZ.BasisZ))//假如风口的风向是z轴正方向
                    {
                        // An upward-facing terminal is flush when it lies H/2 from the centreline
                        // and below the duct start connector's Z. Otherwise its target is the
                        // bottom face, H/2 under pt3.
                        if (Math.Abs(distance - H / 2) < 0.001 && connOrigin.Z < digDuct.StartConnector.Origin.Z)
                        {
                            isSuccess = true;
                        }
                        else
                        {
                            offsetPos = pt3 - H / 2 * XYZ.BasisZ;
                        }
                    }
                    else if (pt_Z.IsAlmostEqualTo(-XYZ.BasisZ))//假如风口的风向是z轴负方向
                    {
                        // A downward-facing terminal is flush at H/2 above the start connector's
                        // Z. Otherwise its target is the top face, H/2 over pt3.
                        if (Math.Abs(distance - H / 2) < 0.001 && connOrigin.Z > digDuct.StartConnector.Origin.Z)
                        {
                            isSuccess = true;
                        }
                        else
                        {
                            offsetPos = pt3 + H / 2 * XYZ.BasisZ;
                        }
                    }
                    else if (pt_Z.DotProduct(digDir) < 0.0001)  //风口的风向与风管的中心线方向垂直
                    {
                        if (Math.Abs(distance - B / 2) < 0.001)
                        {
                            isSuccess = true;
                        }
                        else
                        {
                            // A side-facing terminal is moved along the horizontal direction from
                            // pt3 towards it. This places its connector B/2 from the centreline on
                            // the duct's side face.
                            XYZ mainPipingSlope = (new XYZ(connOrigin.X, connOrigin.Y, 0) - new XYZ(pt3.X, pt3.Y, 0)).Normalize();
                            offsetPos = pt3 + B / 2 * mainPipingSlope;
                        }
                    }
                    if (!isSuccess && offsetPos != null)
                    {
                        var connLocation = conn.Owner.Location;
                        var trans = offsetPos - connOrigin;
                        // The terminal's owner is translated by the difference between the target
                        // and the current connector origin, so the connector lands exactly on
                        // offsetPos.
                        connLocation.Move(trans);
                        isSuccess = true;
                    }
                }
            }

            return isSuccess;
        }
        #endregion

        #region 风口顶部直接法
        /// <summary>
        /// 方法：风管垂直连风口处，直接法连接
        /// </summary>
        /// <param name="duct">风管</param>
        /// <param name="airTerminal">风口族</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool DuctConnectAirTerminalTakeOff(Duct duct, FamilyInstance airTerminal)
        {
            // Everything runs in one sub-transaction. Any thrown exception rolls back all created,
            // moved or deleted elements before it reaches the caller.
            bool isSuccess = false;
            SubTransaction subTrans = null;
            try
            {
                #region 变量定义
                Document doc = duct.Document;
                Connector airCon = GetValidConnector(airTerminal);   //获取风口中未被连接的连接件
                subTrans = new SubTransaction(doc);
                subTrans.Start();
                // An already connected terminal is rejected with a thrown script message.
                if (airCon != null)
                {
                    // 判断风口是否连接
                    if (airCon.IsConnected)
                    {
                        throw new Exception(GeneralFunction.ScriptsHelper.GetScript(1278));
                    }
                }
                IList<XYZ> airXZs = new List<XYZ>();
                airXZs.Add(airCon.Origin);
                airXZs.Add(GetConnectorOffsetPoint(airCon));
                HYPiping<Duct> digDuct = new HYPiping<Duct>(duct);
                Curve airLC = airXZs[0].HYGetBound(airXZs[1]);
                Curve ductLC = digDuct.StartConnector.Origin.HYGetBound(digDuct.EndConnector.Origin);
                // Both centrelines are made unbound, so IntersectCurves finds where the infinite
                // lines meet even beyond the duct's ends.
                airLC.MakeUnbound();
                ductLC.MakeUnbound();
                XYZ pt = IntersectCurves(airLC, ductLC); //获取风管和风口的相交点
                #endregion
                // TryAlignTakeOffToDuct may move the terminal, and it throws when the terminal
                // does not face perpendicular to the duct.
                if (TryAlignTakeOffToDuct(duct,airCon))//假如风口贴合风管
                {
                    bool bHasFirstOrClosedTakeOff = false;
                    // The duct-fitting symbols are searched for one whose family is named exactly
                    // "RevitSamplesDuctTextTakeOff", and the first match is kept.
                    List<Element> lsElem = HYElementFilter.GetElementByCategory(doc, typeof(FamilySymbol), BuiltInCategory.OST_DuctFitting);
                    FamilySymbol second_takeOff = null;

                    foreach (var item in lsElem)
                    {
                        if ((item as FamilySymbol).Family.Name == "RevitSamplesDuctTextTakeOff")
                        {
                            bHasFirstOrClosedTakeOff = true;
                            second_takeOff = item as FamilySymbol;
                            break;
                        }
                    }
                    //假如项目中没找到“RevitSamplesDuctTextTakeOff”前派瓦
                    if (!bHasFirstOrClosedTakeOff)
                    {
                        Family family = null;
                        //加载并获取“RevitSamplesDuctTextTakeOff”前派瓦
                        var isLoad = doc.LoadFamily(UnifiedModified.GetTakeOffFittingPath() + "RevitSamplesDuctTextTakeOff.rfa", out family);
                        if (isLoad)
                        {
                            foreach (var item in family.GetSymbols())
                            {
                                if (item != null)
                                {
                                    second_takeOff = item;
                                    break;
                                }
                            }
                        }
                    }
                    //假如不是“RevitSamplesDuctTextTakeOff”的风管前派瓦
                    if (!digDuct.CheckFirstTakeOff("RevitSamplesDuctTextTakeOff"))
                    {
                        // When CheckFirstTakeOff with that family name fails, the duct wrapper's
                        // ChangeFirstTakeOff is given the chosen symbol.
                        digDuct.ChangeFirstTakeOff(second_takeOff);
                    }
                    // GetConnectorOffsetPoint is called with -1. The temporary duct runs from that
                    // point to the terminal connector.
                    XYZ pt3 = GetConnectorOffsetPoint(airCon, -1);
                    Duct newduct = HYRevitTools.NewDuct(digDuct.Piping, pt3, airCon.Origin);//新建立管
                    SetDuctSizeFromConnector(airCon, newduct);//设置立管尺寸
                    doc.Regenerate();
                    ConnectNearConnector(airCon, newduct);
                    HYPiping<Duct> newDigDuct = new HYPiping<Duct>(newduct);
                    // The takeoff is created from the temporary duct's connector at the terminal
                    // and the main duct. The temporary duct is then deleted.
                    FamilyInstance takeoff = doc.Create.NewTakeoffFitting(newDigDuct.GetAppropriateConnector(airCon.Origin), digDuct.Piping);
                    
                    doc.DeleteElement(newduct);
                    //连接风管前派制器与风口
                    var airTCon = HYRevitTools.GetElementUnConnector(takeoff);
                    airTCon.ConnectTo(airCon);
                    takeoff.Symbol = second_takeOff;
                    isSuccess = true;
                }
                else if (pt != null)
                {
                    // When the unbound lines meet at pt, a riser runs from pt to the terminal.
                    Duct newduct = HYRevitTools.NewDuct(digDuct.Piping, pt, airCon.Origin);//新建立管
                    SetDuctSizeFromConnector(airCon, newduct);//设置立管尺寸
                    doc.Regenerate();
                    HYPiping<Duct> newDigDuct = new HYPiping<Duct>(newduct);
                    // The riser is rotated by π minus the duct's X-axis angle unless the duct runs
                    // along Y. If the Y axes of riser and terminal connectors still differ, it is
                    // turned a further 90°.
                    if (!digDuct.IsYAxis())//假如风管的落地线中心线方向不是沿着y轴
                    {
                        double xAxisAngle = digDuct.GetXAxisAngle();//获取风管落地中心线方向与落地线中心线在x轴方向的投影的夹角
                        newDigDuct.Rotate(Math.PI - xAxisAngle);//将新风管旋转一定的角度
                    }
                    var con = newDigDuct.GetCloseConnector(airCon.Origin);
                    if (!AreBasisYParallel(airCon,con))//假如风口连接件与立管连接件的y轴方向不平行
                    {
                        newDigDuct.Rotate(Math.PI / 2);//将新风管再次旋转90度
                    }
                    //将立管连接件与风口连接件相连
                    con.ConnectTo(airCon);
                    // The takeoff is placed on the main duct at the riser end found at pt.
                    doc.Create.NewTakeoffFitting(newDigDuct.GetAppropriateConnector(pt), digDuct.Piping);
                    isSuccess = true;
                }
                else//风管不垂直于风口的中心线，那么采用弯头连接
                {
                    int regenNub = 1;
                    // GetIntersectionPoints fills ctPts and may change regenNub through ref.
                    // Building goes ahead only when regenNub is still 1 and at least two points
                    // come back.
                    IList<XYZ> ctPts = GetIntersectionPoints(airXZs[0], airXZs[1], digDuct,ref regenNub);
                    if (regenNub == 1 && ctPts != null && ctPts.Count > 1)
                    {
                        // ctPts[1] is the elbow corner: one duct runs from it to the terminal, and
                        // newduct2 runs from ctPts[0] on the main duct to that corner.
                        Duct newduct = HYRevitTools.NewDuct(digDuct.Piping, ctPts[1], airCon.Origin);//新建立管
                        SetDuctSizeFromConnector(airCon, newduct);//设置立管尺寸
                        Duct newduct2 = HYRevitTools.NewDuct(digDuct.Piping, ctPts[0], ctPts[1]);
                        SetDuctSizeFromConnector(airCon, newduct2);//设置立管尺寸
                        doc.Regenerate();
                        HYPiping<Duct> newDigDuct = new HYPiping<Duct>(newduct);
                        HYPiping<Duct> newDigDuct2 = new HYPiping<Duct>(newduct2);
                        if (!digDuct.IsYAxis())//假如风管的落地线中心线方向不是沿着y轴
                        {
                            double xAxisAngle = digDuct.GetXAxisAngle();//获取风管落地中心线方向与落地线中心线在x轴方向的投影的夹角
                            newDigDuct.Rotate(Math.PI - xAxisAngle);//将新风管旋转一定的角度
                        }
                        // A rectangular connecting piece lying along X is turned 90° before the
                        // fittings are made.
                        if (newDigDuct2.IsXAxis() && newDigDuct2.IsRect())
                        {
                            newDigDuct2.Rotate90();
                        }
                        var con = newDigDuct.GetCloseConnector(airCon.Origin);
                        if (!AreBasisYParallel(airCon, con))//假如风口连接件与立管连接件的y轴方向不平行
                        {
                            newDigDuct.Rotate(Math.PI / 2);//将新风管再次旋转90度
                        }
                        //将立管连接件与风口连接件相连
                        con.ConnectTo(airCon);
                        // The elbow joins the two new ducts at ctPts[1], and the takeoff joins
                        // newduct2 to the main duct at ctPts[0].
                        doc.Create.NewElbowFitting(newDigDuct.GetAppropriateConnector(ctPts[1]), newDigDuct2.GetAppropriateConnector(ctPts[1]));
                        doc.Create.NewTakeoffFitting(newDigDuct2.GetAppropriateConnector(ctPts[0]), digDuct.Piping);
                        isSuccess = true;
                    }
                    else
                    {
                        // When no usable pair of points is found, a script message is thrown, and
                        // the finally block rolls back.
                        throw new Exception(GeneralFunction.ScriptsHelper.GetScript(1283));
                    }
                }
                // Commit is reached only after one of the three branches has finished.
                subTrans.Commit();
                return isSuccess;
            }
            catch (Exception exc)
            {
                isSuccess = false;
                // The exception is rethrown so the caller receives the script message raised
                // above.
                throw exc;
            }
            finally
            {
                // Any status other than Committed is rolled back, which also undoes a terminal
                // move made by TryAlignTakeOffToDuct.
                TransactionStatus status = TransactionStatus.Uninitialized;
                status = subTrans.GetStatus();
                //事务如果不是提交状态，则执行回滚语句
                if (TransactionStatus.Committed != status)
                {
                    subTrans.RollBack();
                }
            }
        }
        #endregion

    }
}
