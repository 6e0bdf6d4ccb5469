/*
 * Connects air terminals to ducts in a Revit model and classifies where a terminal sits relative
 * to a duct. CheckRelatePosition measures a terminal against a horizontal duct and returns a
 * numeric position code. Along the way it calls CreatTerminalDuct, which builds and sizes a short
 * duct out of the terminal's connector. The two DuctConnectTerminalByElbow overloads do the
 * routing: they check that the terminal faces perpendicular to the duct, create branch ducts and
 * add elbows. HYConnectDuctWithDiffrentDuctSize supplies the elbow and transition families for
 * those elbows. Failures come back as a false result with a string-table message in connMSG, and
 * most exceptions are swallowed.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using WelviVio.Revit;
using WelviVio.Parametric;

namespace WelviVio.HVAC
{

    public partial class HYDuctConnect
    {

        /// <summary>
        /// Classifies the terminal against a horizontal duct and fills a ConnVerticalTerminal with
        /// a PositionType code, the newly built stub duct, its connector and reference points.
        /// Codes in the 100s mean the terminal's facing is parallel to the duct's end directions.
        /// Codes in the 200s mean it faces at right angles to the duct. -1 means a null argument or
        /// a riser duct, and 0 means a sloped duct.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public ConnVerticalTerminal CheckRelatePosition(FamilyInstance terminal, Duct duct)
        {
            ConnVerticalTerminal ret = new ConnVerticalTerminal();
            // A null argument or a riser duct stops the method here with code -1, before any
            // geometry is read or any element is created.
            if (duct == null || terminal == null || HYRevitTools.IsRiserDuct(duct))//如果是立管连接，则直接返回

            {
                ret.PositionType = -1;
                return ret;
            }
            HYPiping<Duct> hYPipingDuct = new HYPiping<Duct>(duct);
            XYZ hyDuctStart = hYPipingDuct.StartConnector.Origin;
            XYZ hyDuctEnd = hYPipingDuct.EndConnector.Origin;

            HYLine ductPathCurve = new HYLine(hyDuctStart, hyDuctEnd);

            // The duct line is made unbounded so that later projections and distances are measured
            // to the infinite axis. A terminal beyond the duct's ends is still measured sideways
            // rather than to the nearest end point.
            ductPathCurve.MakeUnBound();

            // Ends whose heights differ by more than 0.0001 mark a sloped duct, which returns code
            // 0 without creating anything.
            if (Math.Abs(hyDuctStart.Z - hyDuctEnd.Z) > 0.0001)
            {
                ret.PositionType = 0;
                return ret;
            }

            Duct createdDuct = null;
            Connector airTerminalConn = HYRevitTools.GetElementConnector(Domain.DomainHvac, terminal);
            Connector interPipingCon = null;
            double ductWidth = hYPipingDuct.GetDuctWidthOrHeight(0);
            double ductHeight = hYPipingDuct.GetDuctWidthOrHeight(1);
            // This is the main-duct connector nearest the terminal, and only its Z value is used,
            // as the reference height for length2.
            Connector ductCloseConn = hYPipingDuct.GetCloseConnector(airTerminalConn.Origin, false);

            // The stub duct is created and connected here, before any classification. Every call
            // that gets past the slope check therefore adds a duct to the model, whatever code is
            // finally returned.
            interPipingCon = CreatTerminalDuct(duct, airTerminalConn, ref createdDuct);
            HYPiping<Duct> hYPipingIntDuct = new HYPiping<Duct>(createdDuct);
            XYZ hyDuctIntStart = hYPipingIntDuct.StartConnector.Origin;
            XYZ hyDuctIntEnd = hYPipingIntDuct.EndConnector.Origin;

            HYLine ductIntPathCurve = new HYLine(hyDuctIntStart, hyDuctIntEnd);
            ductIntPathCurve.MakeUnBound();
            double ductintWidth = hYPipingIntDuct.GetDuctWidthOrHeight(0);
            double ductintHeight = hYPipingIntDuct.GetDuctWidthOrHeight(1);

            // dis is the horizontal offset of the terminal from the duct axis. The terminal point
            // is dropped to the duct's start height first, so a height difference does not count.
            // For example, a terminal 3 units to the side and 2 units above the axis gives dis =
            // 3.
            double dis = ductPathCurve.GetDistance(new XYZ(airTerminalConn.Origin.X, airTerminalConn.Origin.Y, hyDuctStart.Z));
            // length2 is the purely vertical gap between the terminal connector and the nearest
            // main-duct connector.
            double length2 = Math.Abs(airTerminalConn.Origin.Z - ductCloseConn.Origin.Z);

            // ductW1 and ductH1 are twice the smaller of the main duct's and the stub's
            // dimensions. For example, a main width of 1.0 and a stub width of 0.4 give ductW1 =
            // 0.8. These doubled values set the band edges used below.
            double ductW1 = ductWidth > ductintWidth ? ductintWidth * 2 : ductWidth * 2;
            double ductH1 = ductHeight > ductintHeight ? ductintHeight * 2 : ductHeight * 2;

            ret.ConnDuct = createdDuct;
            ret.Connector = interPipingCon;

            // First family: the terminal's facing equals the start or end connector direction of
            // the main duct.
            if (airTerminalConn.CoordinateSystem.BasisZ.IsAlmostEqualTo(hYPipingDuct.EndConnector.Direction) || airTerminalConn.CoordinateSystem.BasisZ.IsAlmostEqualTo(hYPipingDuct.StartConnector.Direction))//同向
            {
                // The 11x/12x codes apply only when the nearest duct connector points straight
                // back at the terminal. Any other orientation in this family gives 100.
                if (ductCloseConn.CoordinateSystem.BasisZ.IsAlmostEqualTo(airTerminalConn.CoordinateSystem.BasisZ * -1))//反向
                {
                    ret.PointOnDuct = ductPathCurve.GetProject(interPipingCon.Origin);
                    ret.PointOnFace = new XYZ(ret.PointOnDuct.X, ret.PointOnDuct.Y, airTerminalConn.Origin.Z);
                    // length2 is cut into four bands: almost level (within the 0.00984 tolerance),
                    // up to ductH1, up to 2·ductH1, and above that. In each band dis is then
                    // compared with the same tolerance and with multiples of ductW1 to pick a
                    // code.
                    if (length2 <= 0.00984251968503937)
                    {
                        if (dis <= 0.00984251968503937)
                        {
                            ret.PositionType = 111;
                        }
                        else if (dis > 0 && dis <= ductW1)
                        {
                            ret.PositionType = 112;
                        }
                        else if (dis > ductW1 && dis <= ductW1 * 3)
                        {
                            ret.PositionType = 113;
                        }
                        else
                        {
                            ret.PositionType = 114;
                        }
                    }
                    else if (length2 <= ductH1)
                    {
                        if (dis <= 0.00984251968503937)
                        {
                            ret.PositionType = 115;
                        }
                        else if (dis > 0 && dis <= ductW1)
                        {
                            ret.PositionType = 116;
                        }
                        else
                        {
                            ret.PositionType = 117;
                        }
                    }
                    else if (length2 <= ductH1 * 2)//小于2倍高度
                    {
                        if (dis <= 0.00984251968503937)
                        {
                            ret.PositionType = 122;
                        }
                        else
                        {
                            ret.PositionType = 118;
                        }
                    }
                    else
                    {
                        if (dis <= 0.00984251968503937)
                        {
                            ret.PositionType = 119;
                        }
                        else if (dis > 0 && dis <= ductW1 * 2)
                        {
                            ret.PositionType = 120;
                        }
                        else
                        {
                            ret.PositionType = 121;
                        }
                    }
                }
                else
                {
                    ret.PositionType = 100;
                }
            }
            // Second family: the terminal faces at right angles to the duct's start direction.
            // Because the terminal is then parallel to neither end direction, this block and the
            // first family do not both apply to one call.
            double angle = airTerminalConn.CoordinateSystem.BasisZ.AngleTo(hYPipingDuct.StartConnector.Direction);
            if (Math.Abs(angle - Math.PI / 2) <= 0.0001 || Math.Abs(angle - Math.PI * 3 / 2) <= 0.0001)
            {
                var dir = ductPathCurve.GetProject(airTerminalConn.Origin);
                // txDir is the horizontal unit vector from the terminal toward its foot on the
                // duct axis, taken at the terminal's own height. It is compared with the
                // terminal's facing to tell whether the terminal points toward the duct.
                var txDir = new XYZ(dir.X, dir.Y, airTerminalConn.Origin.Z).Subtract(airTerminalConn.Origin).Normalize();

                ret.PointOnDuct = ductPathCurve.GetProject(interPipingCon.Origin);
                ret.PointOnFace = new XYZ(ret.PointOnDuct.X, ret.PointOnDuct.Y, airTerminalConn.Origin.Z);
                // A terminal that faces sideways but away from the duct gets code 200 and returns
                // immediately.
                if (!txDir.IsAlmostEqualTo(airTerminalConn.CoordinateSystem.BasisZ, 0.0001))
                {
                    ret.PositionType = 200;
                    return ret;
                }
                else if (length2 <= 0.00984251968503937)//一样高
                {
                    // The "on axis" threshold here is 5% of half the duct width. For example, a
                    // width of 2.0 gives a limit of 0.05.
                    if (dis <= ductWidth / 2 * 0.05)
                    {
                        ret.PositionType = 217;
                    }
                    else if ((dis - ductW1) < 0.00984251968503937)
                    {
                        ret.PositionType = 220;
                    }
                    else if (dis <= ductW1 * 2)//小于2倍宽度
                    {
                        ret.PositionType = 211;
                    }
                    else
                    {
                        ret.PositionType = 212;
                    }
                }
                else if (length2 <= ductH1)//小于等于管道高度 
                {
                    // In this band any offset beyond the on-axis threshold gives 213, whichever
                    // sub-branch is taken.
                    if (dis <= ductWidth / 2 * 0.05)
                    {
                        ret.PositionType = 219;
                    }
                    else if ((dis - ductW1) < 0.00984251968503937)
                    {
                        ret.PositionType = 213;
                    }
                    else if (dis <= ductW1 * 2)//小于2倍宽度
                    {
                        ret.PositionType = 213;
                    }
                    else//暂时取消此条件，防止连管大于风管宽度
                    {
                        ret.PositionType = 213;
                    }
                }
                else if (length2 <= ductH1 * 2)//小于2倍高度
                {
                    if (dis <= ductWidth / 2 * 0.05)
                    {
                        ret.PositionType = 217;
                    }
                    else
                    {
                        ret.PositionType = 218;
                    }
                }
                else
                {
                    // In the highest band the width comparisons that follow always run and set the
                    // final code.
                    if (dis <= ductWidth / 2 * 0.05)
                    {
                        ret.PositionType = 219;
                    }
                    if ((dis - ductW1) < 0.00984251968503937)
                    {
                        ret.PositionType = 214;
                    }
                    else if (dis <= ductW1 * 2)//小于2倍宽度
                    {
                        ret.PositionType = 215;
                    }
                    else
                    {
                        ret.PositionType = 216;
                    }
                }
            }

            return ret;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ConnectNearConnector(Connector connector, Duct duct)
        {
            // Joins the given connector to whichever end connector of the duct lies nearest that
            // connector's origin.
            HYPiping<Duct> hYPiping = new HYPiping<Duct>(duct);
            Connector nearConnectorToPoint = hYPiping.GetNearConnectorToPoint(connector.Origin);
            nearConnectorToPoint.ConnectTo(connector);
        }





        /// <summary>
        /// 创建terminal的风管 并返回其水管和风管
        /// </summary>
        /// <param name="duct">连接风口的风管</param>
        /// <param name="conn">风口或者连接件</param>
        /// <param name="createdDuct">返回参数，新建的风管</param>
        /// <returns>新建风管的连接器</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Connector CreatTerminalDuct(Duct duct, Connector conn, ref Duct createdDuct)
        {
            // Builds a short duct running from a point in front of the connector back to the
            // connector, sizes it, connects it, gives it the main duct's start level and returns
            // the stub connector found near the original connector position.
            Document doc = duct.Document;
            HYPiping<Duct> hYPipingDuct = new HYPiping<Duct>(duct);
            double ductWidth = hYPipingDuct.GetDuctWidthOrHeight(0); ;
            double ductHeight = hYPipingDuct.GetDuctWidthOrHeight(1);

            double connWidth = GetConnWidthOrHeight(0, conn);
            double connHeight = GetConnWidthOrHeight(1, conn);
            // If the connector's width/height orientation disagrees with the duct's (one is
            // landscape, the other portrait), the two are read swapped so the stub lines up with
            // the duct. For round connectors both indexes return the diameter, so the swap changes
            // nothing.
            if (ductWidth > ductHeight && connWidth < connHeight)//获取到的连接件长宽和 风管正确的连接件长宽相反时，重新获取
            {
                connWidth = GetConnWidthOrHeight(1, conn);
                connHeight = GetConnWidthOrHeight(0, conn);
            }
            if (ductWidth < ductHeight && connWidth > connHeight)
            {
                connWidth = GetConnWidthOrHeight(1, conn);
                connHeight = GetConnWidthOrHeight(0, conn);
            }
            // Despite the names, these hold the larger single dimension of each section, not an
            // area. They only set how long the stub is.
            double ductArea = ductWidth > ductHeight ? ductWidth : ductHeight;
            double connArea = connWidth > connHeight ? connWidth : connHeight;

            double ductSecArea = 0;
            double connSecArea = 0;
            if (hYPipingDuct.Shape == ConnectorSharp.Round)
            {
                // For a round section width and height are both the diameter, so this reduces to
                // π·d²/4.
                ductSecArea = Math.PI * ductWidth * ductHeight / 4;
            }
            else
            {
                ductSecArea = ductWidth * ductHeight;
            }

            if (conn.Shape == ConnectorSharp.Round)
            {
                connSecArea = Math.PI * connWidth * connHeight / 4;
            }
            else
            {
                connSecArea = connWidth * connHeight;
            }

            XYZ connOrig = conn.Origin;
            // The stub's far end sits 0.85 times the sum of the two larger dimensions out along
            // the connector's facing. For example, a duct of 2.0×1.0 and a connector of 1.0×0.5
            // give (2.0 + 1.0) × 0.85 = 2.55.
            XYZ originalPoint = conn.Origin + conn.CoordinateSystem.BasisZ * (ductArea + connArea) * 0.85;//找出中心点
            Duct conductNew = HYRevitTools.NewDuct(duct, originalPoint, conn.Origin);//新建风管

            //以ductSecArea为基准，
            if (ductSecArea <= connSecArea)
            {
                // The smaller of the two cross-sections wins. If the main duct's section is not
                // larger, the stub takes the main duct's start-connector size; otherwise it takes
                // the terminal connector's size.
                ApplyConnectorSizeToDuct(conductNew, hYPipingDuct.StartConnector.Connector);
            }
            else
            {
                SetDuctSizeFromConnector(conn, conductNew, false);
            }
            // Regenerating applies the new size and location before connectors are matched by
            // position.
            doc.Regenerate();
            ConnectNearConnector(conn, conductNew);
            new HYRotateFamilyInstance().MovePiping(conductNew);
            // connOrig was captured before the stub was moved, so the returned connector is the
            // one found from the terminal's original position.
            Connector airColn = new HYPiping<Duct>(conductNew).GetDistanceConnector(connOrig);



            createdDuct = conductNew;

            // The stub takes the main duct's start level, which keeps both ducts on the same
            // reference level.
            Parameter paramter = ((Element)duct).GetParameter(BuiltInParameter.RBS_START_LEVEL_PARAM);
            Parameter conParamter = ((Element)createdDuct).GetParameter(BuiltInParameter.RBS_START_LEVEL_PARAM);
            conParamter.Set(paramter.AsElementId());

            return airColn;
        }




        /// <summary>
        /// 获取风口或者连接件连接器的长宽
        /// </summary>
        /// <param name="connShape">0 获取长 1获取高</param>
        /// <param name="conn">连接件</param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public double GetConnWidthOrHeight(int connShape, Connector conn)
        {
            // Returns the diameter for round connectors regardless of index, the width (index 0)
            // or height (any other index) for rectangular ones, and -1 for any other shape.
            double ret = -1;

            if (conn.Shape == ConnectorSharp.Round)
            {
                ret = conn.Radius * 2;
            }
            if (conn.Shape == ConnectorSharp.Rect)
            {
                if (connShape == 0)
                {
                    ret = conn.Width;
                }
                else
                {
                    ret = conn.Height;
                }
            }

            return ret;
        }



        /// <summary>
        /// 校正风管尺寸
        /// </summary>
        /// <param name="width">校准长</param>
        /// <param name="height">校准高</param>
        /// <param name="duct">被校准的duct</param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void CheckAndChangDuctWH(double width, double height, Duct duct)
        {

            // Works only on rectangular ducts. width is in millimetres and is turned into feet by
            // dividing by 304.8. When the duct's width parameter does not match it, the width and
            // height parameters are written back exchanged. For example, a duct at 500×250 mm with
            // a target width of 250 ends up 250×500. The height argument is not read.
            double ductWidth = -1;
            double ductHeight = -1;

            HYPiping<Duct> hy = new HYPiping<Duct>(duct);
            if (hy.Shape == ConnectorSharp.Rect)
            {
                ductWidth = duct.GetParameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM).AsDouble();
                ductHeight = duct.GetParameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM).AsDouble();
                // When the stored width misses the target by more than 1e-05 feet, the two
                // parameters are read into each other's variables. This prepares the exchange
                // written below.
                if (Math.Abs(width / 304.8 - ductWidth) > 1e-05)
                {
                    ductHeight = duct.GetParameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM).AsDouble();
                    ductWidth = duct.GetParameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM).AsDouble();
                }
                // The parameters are written back only if the helper's first dimension still
                // differs from the target. Otherwise the duct is left unchanged.
                if (Math.Abs(hy.GetDuctWidthOrHeight(0) - width / 304.8) > 0.0001)
                {
                    duct.GetParameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM).Set(ductWidth);
                    duct.GetParameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM).Set(ductHeight);
                }

            }
        }
        /// <summary>
        /// 风管与风口之间的连接(根据选中点)
        /// </summary>
        /// <param name="duct">被连接的风管</param>
        /// <param name="airTerminal">风口</param>
        /// <param name="connMSG">连接提示语</param>
        /// <param name="alignType">对齐方式</param>
        /// <param name="globalPoint">选中点</param>
        /// <returns>是否连接成功</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool DuctConnectTerminalByElbow(Duct duct, FamilyInstance airTerminal, ref string connMSG, int alignType, XYZ globalPoint)
        {
            // Routes from the duct to the terminal at the point the user picked. If the terminal's
            // axis meets the duct line, one branch duct and one elbow are used. If not, a branch
            // from the terminal and a cross duct back to the main duct are joined by two elbows.
            // globalPoint only affects the FlagNest decision.
            bool ret = false;
            try
            {
                Document doc = duct.Document;

                Connector airColn = GetValidConnector(airTerminal);



                HYPiping<Duct> hDuct = new HYPiping<Duct>(duct);
                double angle = airColn.CoordinateSystem.BasisZ.AngleTo(hDuct.EndConnector.Direction);//注意角度有方向
                // The terminal's facing must be within one degree (0.01745 rad) of perpendicular
                // to the duct's end direction; otherwise string 0 is returned.
                if (Math.Abs(Math.PI / 2 - angle) > 0.017453292519943295)
                {
                    connMSG = StringLookup.StringTable.GetString(0);
                    return ret;

                }


                #region 获取一直管道直线的连接距离点
                List<XYZ> outIntersections = new List<XYZ>();
                outIntersections.Add(airColn.Origin);
                // The terminal origin and an offset point along its connector define the
                // terminal's axis line, which is paired with the duct's connector-to-connector
                // line.
                outIntersections.Add(GetConnectorOffsetPoint(airColn));

                var pointStart = hDuct.StartConnector.Origin;
                var pointEnd = hDuct.EndConnector.Origin;

                //1.获取一条直线外一点到直线的垂直相交点
                XYZ hDirStart = HYRevitTools.GetDLineP(pointStart, pointEnd, outIntersections[0], outIntersections[1]);
                // Each GetDLineP call takes one argument order of the two lines. Identical results
                // mean the axis meets the duct line; different results give a start and an end for
                // a cross duct.
                XYZ hDirEnd = HYRevitTools.GetDLineP(outIntersections[0], outIntersections[1], pointStart, pointEnd);

                // Either point being null aborts with string 34 before anything is created.
                if (hDirStart == null || hDirEnd == null)
                {
                    connMSG = StringLookup.StringTable.GetString(34);
                    return ret;

                }
                #endregion
                //创建需要连接的管道

                if (hDirEnd.IsAlmostEqualTo(hDirStart, 0.0001))//相交,拐角处直接连接
                {
                    // Meeting case: a single branch runs from the meeting point to the terminal
                    // and is sized from the terminal connector.
                    Duct tmpDuct = HYRevitTools.NewDuct(hDuct.Piping, hDirEnd, airColn.Origin);

                    SetDuctSizeFromConnector(airColn, tmpDuct, false);

                    doc.Regenerate();

                    HYPiping<Duct> hTmpDuct = new HYPiping<Duct>(tmpDuct);
                    // Unless the main duct runs along the Y axis, the branch is turned by 90°
                    // minus the duct's angle to X. It is turned a further 90° if its
                    // cross-section's Y axis is still not parallel to the terminal's, so a
                    // rectangular branch matches the terminal face.
                    if (!hDuct.IsYAxis())
                    {
                        double angleXaxis = hDuct.GetXAxisAngle();
                        hTmpDuct.Rotate(Math.PI / 2 - angleXaxis);
                    }
                    Connector nearConn = hTmpDuct.GetCloseConnector(airColn.Origin, false);
                    if (!AreBasisYParallel(airColn, nearConn))
                    {
                        hTmpDuct.Rotate(Math.PI / 2);
                    }
                    nearConn.ConnectTo(airColn);
                    Connector conn1 = hDuct.GetCloseConnector(hDirEnd, false);

                    Connector conn2 = hTmpDuct.GetCloseConnector(hDirEnd, false);

                    // The main duct's end nearest the meeting point must be free. An already
                    // connected end returns string 58, and the terminal connection made just above
                    // stays in place.
                    if (conn1 == null || conn1.IsConnected)
                    {
                        connMSG = StringLookup.StringTable.GetString(58);
                        return ret;

                    }
                    if (conn2 == null)
                    {
                        connMSG = StringLookup.StringTable.GetString(90);
                        return ret;

                    }

                    doc.Create.NewElbowFitting(conn1, conn2);

                }
                else//不相连接的点，先根据垂直点进行90度拐弯，再将待连接管贯通连接
                {
                    double dis = hDirEnd.DistanceTo(hDirStart);
                    // The two points must be at least twice the main duct's width or diameter
                    // apart; otherwise the cross duct would be too short for two elbows and string
                    // 118 is returned.
                    if (hDuct.GetWeightOrDiameter() * 2 > dis)
                    {
                        connMSG = StringLookup.StringTable.GetString(118);
                        return ret;

                    }
                    // The branch runs from hDirStart to the terminal, and the cross duct below
                    // runs from hDirStart to hDirEnd. The two meet at hDirStart.
                    Duct tmpDuct = HYRevitTools.NewDuct(hDuct.Piping, hDirStart, airColn.Origin);
                    doc.Regenerate();
                    SetDuctSizeFromConnector(airColn, tmpDuct, false);

                    //创建用户连接的中间UCS系统
                    Duct tmpDuctUCS = HYRevitTools.NewDuct(hDuct.Piping, hDirStart, hDirEnd);

                    // The cross duct takes the terminal connector's size and then the main duct's
                    // offset under alignType. Regenerating first puts the new size in place before
                    // the offset is applied.
                    SetDuctSizeFromConnector(airColn, tmpDuctUCS, false);
                    doc.Regenerate();
                    SetConnectOffset(hDuct.Piping, tmpDuctUCS, alignType);

                    WelviVio.Revit.HYPiping<Duct> hTmpDuct = new WelviVio.Revit.HYPiping<Duct>(tmpDuct);
                    WelviVio.Revit.HYPiping<Duct> hTmpDuctUCS = new WelviVio.Revit.HYPiping<Duct>(tmpDuctUCS);



                    // A rectangular cross duct lying along X is turned 90° so its section is
                    // oriented for the later elbows.
                    if (hTmpDuctUCS.IsXAxis() && hTmpDuctUCS.IsRect())
                    {
                        hTmpDuctUCS.Rotate90();
                    }

                    if (!hDuct.IsYAxis())
                    {
                        double angleXaxis = hDuct.GetXAxisAngle();
                        hTmpDuct.Rotate(Math.PI - angleXaxis);
                    }
                    Connector nearConn = hTmpDuct.GetCloseConnector(airColn.Origin, false);
                    if (!AreBasisYParallel(airColn, nearConn))
                    {
                        hTmpDuct.Rotate(Math.PI / 2);
                    }
                    nearConn.ConnectTo(airColn);

                    //用于处理多个风管不同尺寸的情况
                    HYConnectDuctWithDiffrentDuctSize(hTmpDuct, hTmpDuctUCS, hDirStart, doc);
                    // This block only sets hDuct.FlagNest and changes no geometry.
                    var curveLine1 = hDuct.GetLocationCurve() as Line;
                    if (curveLine1 != null)
                    {
                        var len = curveLine1.Length;
                        var p1 = curveLine1.GetEndPoint(0);
                        var p2 = curveLine1.GetEndPoint(1);

                        // Length and end points are read before MakeUnbound, because an unbounded
                        // line no longer has them.
                        curveLine1.MakeUnbound();

                        var project1 = curveLine1.Project(hDirEnd).XYZPoint;
                        var project2 = curveLine1.Project(globalPoint).XYZPoint;//记录产看点到直线的投影点

                        // The test goes on only when the projection of hDirEnd falls between the
                        // duct's end points, i.e. closer than the full length to both ends.
                        if (HYFamilyLibDataManager.DbGeometry.LessThan(project1.DistanceTo(p1), len) && HYFamilyLibDataManager.DbGeometry.LessThan(project1.DistanceTo(p2), len))//两个投影点位置在直线内部而不是延长线内部
                        {
                            var temp = p1;
                            // temp is the duct end nearer that projection: p2 when the projection
                            // is within half the length of p2, otherwise p1.
                            if (HYFamilyLibDataManager.DbGeometry.LessThan(project1.DistanceTo(p2), len / 2))
                            {
                                temp = p2;
                            }
                            // If the cross-duct junction is not closer to that end than the picked
                            // point's projection, FlagNest is cleared.
                            if (!HYFamilyLibDataManager.DbGeometry.LessThan(project1.DistanceTo(temp), project2.DistanceTo(temp)))//主管道的连接段位置不可超过回路管道
                            {
                                hDuct.FlagNest = false;
                            }
                        }
                    }

                    //和风口之间连接件的连接
                    HYConnectDuctWithDiffrentDuctSize(hDuct, hTmpDuctUCS, hDirEnd, doc);
                }
                // true is set only after both elbows have been placed. Any exception on the way
                // returns false with connMSG unchanged, and elements already created are not
                // removed by this method.
                ret = true;
            }
            catch (Exception ex)
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// 用于处理风口连接multi-terminal时的连接
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void HYConnectDuctWithDiffrentDuctSize(HYPiping<Duct> hd1, HYPiping<Duct> hd2, XYZ tmpPoint, Document doc)
        {

            // Makes sure both ducts have usable elbow and, where needed, transition families, then
            // places one elbow between their connectors nearest tmpPoint. An elbow family that
            // cannot be found or set raises an exception to the caller.
            string errMsg = string.Empty;

            // The first elbow rule in hd1's duct-type routing preferences is tried first. A null
            // symbol leads to a search of the document and then to loading by name.
            FamilySymbol elbowSymbol = doc.GetElementById(hd1.Piping.DuctType.RoutingPreferenceManager.GetRule(
                  RoutingPreferenceRuleGroupType.Elbows, 0).MEPPartId) as FamilySymbol;
            if (elbowSymbol == null)
            {
                if (!TryFindElbowSymbol(doc, out elbowSymbol))
                {
                    // Loading runs inside a SubTransaction. On failure it is rolled back only if
                    // it is still started, and the exception is rethrown to the caller.
                    SubTransaction trans = null;
                    try
                    {
                        trans = new SubTransaction(doc);
                        trans.Start();
                        //弯头的创建
                        ConnectDuctManage manager = new ConnectDuctManage();
                        elbowSymbol = manager.GetFamilySymbol(StringLookup.StringTable.GetString(6412), doc, ref errMsg);
                        if (elbowSymbol == null)
                        {
                            throw new Exception(StringLookup.StringTable.GetString(6740));
                        }
                        UnifiedModified.ActivateFamilySymbol(elbowSymbol);
                        doc.Regenerate();
                        trans.Commit();
                    }
                    catch (Exception e)
                    {
                        if (trans.GetStatus() != TransactionStatus.Committed && trans.GetStatus() == TransactionStatus.Started)
                        {
                            trans.RollBack();
                        }
                        throw e;
                    }
                }
                // ChangeFirstElbow must succeed, or the method throws with string 1096. This runs
                // only when the routing preference gave no symbol.
                if (!hd1.ChangeFirstElbow(elbowSymbol))
                {
                    throw new Exception(StringLookup.StringTable.GetString(1096));
                }
            }
            // hd2 falls back to the symbol resolved for hd1 and changes its elbow rule only when
            // its own routing preference gives none.
            FamilySymbol elbowSymbol1 = doc.GetElementById(hd2.Piping.DuctType.RoutingPreferenceManager.GetRule(
                 RoutingPreferenceRuleGroupType.Elbows, 0).MEPPartId) as FamilySymbol;
            if (elbowSymbol1 == null)
            {
                elbowSymbol1 = elbowSymbol;
                if (!hd2.ChangeFirstElbow(elbowSymbol1))
                {
                    throw new Exception(StringLookup.StringTable.GetString(1096));
                }
            }


            // Transitions are set on both ducts only when either dimension differs by more than
            // 0.0001. For example, 80×80 against 200×200 triggers it, while equal sizes skip it.
            if (Math.Abs(hd1.GetWeightOrDiameter() - hd2.GetWeightOrDiameter()) > 0.0001 || Math.Abs(hd1.GetHeightOrDiameter() - hd2.GetHeightOrDiameter()) > 0.0001)//长宽存在差异过大时的情况需要处理，如80*80 和 200*200，两个连接段进行过渡
            {
                FamilySymbol transitionSymbol = doc.GetElementById(hd1.Piping.DuctType.RoutingPreferenceManager.GetRule(
                    RoutingPreferenceRuleGroupType.Transitions, 0).MEPPartId) as FamilySymbol;
                if (transitionSymbol == null)
                {
                    ConnectDuctManage manager = new ConnectDuctManage();
                    transitionSymbol = manager.GetFamilySymbol(StringLookup.StringTable.GetString(6776), doc, ref errMsg);
                    if (transitionSymbol == null)
                    {
                        throw new Exception(StringLookup.StringTable.GetString(6788));
                    }
                }
                hd1.ChangeFirstTransition(transitionSymbol);
                hd2.ChangeFirstTransition(transitionSymbol);
            }

            // The elbow joins each duct's connector nearest tmpPoint, so tmpPoint must lie at the
            // shared end of the two ducts.
            Connector c1 = hd1.GetNearConnectorToPoint(tmpPoint);
            Connector c2 = hd2.GetNearConnectorToPoint(tmpPoint);

            doc.Create.NewElbowFitting(c1, c2);
            doc.Regenerate();
        }


        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        bool TryFindElbowSymbol(Document doc, out FamilySymbol elbowSymbol)
        {
            // Scans duct-fitting family types in collector order and returns the first whose
            // family name contains the string-table entry 6824. Both outputs are null and false
            // when none matches.
            FilteredElementCollector collector = new FilteredElementCollector(doc);
            collector.OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_DuctFitting);
            elbowSymbol = null;
            FamilySymbol elbowSymbol1 = null;
            bool isCorrect = false;
            foreach (Element item in collector)
            {
                elbowSymbol1 = item as FamilySymbol;
                if (elbowSymbol1 != null && elbowSymbol1.Family.Name.Contains(StringLookup.StringTable.GetString(6824)))
                {
                    elbowSymbol = elbowSymbol1;
                    isCorrect = true;
                    break;
                }
            }
            return isCorrect;
        }



        /// <summary>
        /// 风管与风口之间的连接
        /// </summary>
        /// <param name="duct">被连接的风管</param>
        /// <param name="airTerminal">风口</param>
        /// <param name="connMSG">连接提示语</param>
        /// <returns>是否连接成功</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool DuctConnectTerminalByElbow(Duct duct, FamilyInstance airTerminal, ref string connMSG)
        {
            // Connects without a picked point. The terminal's axis must meet the duct line at a
            // free end of the duct within tolerance. A single branch to the terminal is then
            // joined to that end with one elbow.
            bool ret = false;
            try
            {
                Document doc = duct.Document;

                Connector airColn = GetValidConnector(airTerminal);

                HYPiping<Duct> hDuct = new HYPiping<Duct>(duct);
                double angle = airColn.CoordinateSystem.BasisZ.AngleTo(hDuct.EndConnector.Direction);//注意角度有方向
                if (Math.Abs(Math.PI / 2 - angle) > 0.017453292519943295)
                {
                    connMSG = StringLookup.StringTable.GetString(0);
                    return ret;
                }


                #region 获取一直管道直线的连接距离点
                IList<XYZ> outIntersections = new List<XYZ>();
                outIntersections.Add(airColn.Origin);
                outIntersections.Add(GetConnectorOffsetPoint(airColn));

                var pointStart = hDuct.StartConnector.Origin;
                var pointEnd = hDuct.EndConnector.Origin;

                //1.获取一条直线外一点到直线的垂直相交点

                XYZ hDirStart = HYRevitTools.GetDLineP(outIntersections[0], outIntersections[1], pointStart, pointEnd);
                // The argument order here is the reverse of the point-based overload: hDirStart
                // comes from the terminal axis first, hDirEnd from the duct line first.
                XYZ hDirEnd = HYRevitTools.GetDLineP(pointStart, pointEnd, outIntersections[0], outIntersections[1]);

                if (hDirStart == null || hDirEnd == null)
                {
                    connMSG = StringLookup.StringTable.GetString(34);
                    return ret;
                }
                //2.判断单位向量是否相交
                if (hDirStart.DistanceTo(hDirEnd) > 0.00984251968503937)
                {
                    // The two points more than the 0.00984 tolerance apart means the lines do not
                    // meet, so string 6832 is returned.
                    connMSG = StringLookup.StringTable.GetString(6832);
                    return ret;

                }

                // The direction from the terminal to the meeting point must match its facing
                // within 0.001. A duct behind the terminal is rejected with string 6888.
                var dir = hDirEnd.Subtract(outIntersections[0]).Normalize();//注意角度有方向
                if (!airColn.CoordinateSystem.BasisZ.IsAlmostEqualTo(dir, 0.001))
                {
                    connMSG = StringLookup.StringTable.GetString(6888);
                    return ret;
                }
                #endregion
                //创建需要连接的管道
                //创建中间连接管
                Duct tmpDuct = HYRevitTools.NewDuct(hDuct.Piping, hDirStart, airColn.Origin);
                // The branch runs from the meeting point to the terminal. It is sized from the
                // terminal connector and regenerated before any rotation or connector lookup.
                SetDuctSizeFromConnector(airColn, tmpDuct, false);

                doc.Regenerate();

                HYPiping<Duct> hTmpDuct = new HYPiping<Duct>(tmpDuct);

                if (!hDuct.IsYAxis())
                {
                    double angleXaxis = hDuct.GetXAxisAngle();
                    hTmpDuct.Rotate(Math.PI / 2 - angleXaxis);
                }
                Connector conn1 = hDuct.GetCloseConnector(hDirStart, false);

                Connector conn2 = hTmpDuct.GetCloseConnector(hDirStart, false);

                // The main duct's connector nearest the meeting point must exist and be free;
                // otherwise string 58 is returned.
                if (conn1 == null || conn1.IsConnected)
                {
                    connMSG = StringLookup.StringTable.GetString(58);
                    return ret;

                }
                if (conn2 == null)
                {
                    connMSG = StringLookup.StringTable.GetString(90);
                    return ret;

                }

                doc.Create.NewElbowFitting(conn1, conn2);
                // The terminal is joined to the branch only after the elbow is placed. Earlier
                // returns therefore leave the branch unconnected at both ends.
                ConnectNearConnector(airColn, tmpDuct);
                ret = true;
            }
            catch (Exception)
            {
                // Any exception gives false without setting connMSG, so the caller keeps whatever
                // message it passed in.
                return false;
            }
            return ret;
        }



    }


}
