/*
 * Connects Revit ducts to air terminals and to each other, and checks whether a terminal's
 * connector fits a duct. Each method wraps its ducts in HYPiping to read end connectors, axis
 * directions and intersection points, then creates ducts or elbow and takeoff fittings through
 * doc.Create. The class is marked for manual transactions, so callers must have a transaction open
 * before calling any method that changes the model. Methods call doc.Regenerate between creating
 * or resizing a duct and reading its connectors again. CheckTerminalBeCovered fills in the
 * connType code that MoveTerminal later uses to choose where the terminal goes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB.Mechanical;
using WelviVio.Revit;
using Autodesk.Revit.UI;
using FamilyDataHelper;
using DataManage;
using System.Windows.Forms;

namespace WelviVio.HVAC
{
    /// <summary>
    /// HYDuctConnect类定义了风管碰撞处理的方法集合
    /// </summary>
    [Autodesk.Revit.Attributes.TransactionAttribute(TransactionMode.Manual), Autodesk.Revit.Attributes.RegenerationAttribute(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public partial class HYDuctConnect
    {
        #region 字段与属性

        #region 字段
        /// <summary>
        /// A参数，V参数
        /// </summary>
        public double dAngle;

        /// <summary>
        /// 判断该风管是否为矩形（多段选择），用于管件连接部分
        /// </summary>
        public bool bIsRect;

        /// <summary>
        /// 该风和是否与立风管相连(用于管件TAKEOFF/ELBOW连接逻辑)
        /// </summary>
        public bool bIsYZW;

        private int connectStyle;

        private static double AngleTolerance;

        /// <summary>
        /// 引用了此类的dll是否编译好
        /// </summary>
        public bool isDefault;

        private static double LengthTolerance;
        #endregion

        #region 属性

        #endregion

        #endregion

        #region 构造函数
        /// <summary>
        /// 构造函数
        /// </summary>
        public HYDuctConnect()
        {
            // 初始化变量
            dAngle = Math.PI / 2;
            // Both constructors set the same defaults: dAngle is π/2, a right angle, and
            // connectStyle is 1.
            connectStyle = 1;
        }

        /// <summary>
        /// 构造函数，初始化引用了此类的dll是否编译好
        /// </summary>
        /// <param name="flag">引用了此类的dll是否编译好</param>
        public HYDuctConnect(bool flag)
        {
            // 初始化变量
            dAngle = Math.PI / 2;
            connectStyle = 1;
            // Only this constructor assigns isDefault, so the parameterless constructor leaves it
            // false.
            isDefault = flag;
        }
        #endregion

        #region 共用方法定义部分

        /// <summary>
        /// 管件+设备处理部分
        /// </summary>
        /// <param name="duct">风管</param>
        /// <param name="airTerminal">风管所要连接终端的族实例</param>
        /// <param name="connMSG">返回执行结果信息</param>
        /// <param name="alignType">立风管连接方向，0为居中，1为找直，2为找弯</param>
        /// <returns></returns>
        public bool DuctConnectTerminalByElbow(Duct duct, FamilyInstance airTerminal, ref string connMSG, int alignType)
        {
            // flag becomes true only when every step below finishes. Every early return leaves it
            // false, and so does any exception, which the catch block turns into a false result.
            bool flag = false;
            try
            {
                Document doc = duct.Document;
                //查找有效接口
                Connector airTerminalCon = GetValidConnector(airTerminal);


                //构造Duct
                HYPiping<Duct> hyMainDuct = new HYPiping<Duct>(duct);

                //判断当前要连接的疏散是否与终端族实例坐标基向量一致，如果一致返回
                double dAngle = airTerminalCon.CoordinateSystem.BasisZ.AngleTo(hyMainDuct.EndConnector.Direction);
                //判断该连接件的Z坐标方向与该风管的方向是否垂直，如果不垂直则返回
                if (Math.Abs(Math.PI / 2 - dAngle) > 0.0174532925199433)
                {
                    // 0.0174532925199433 is one degree in radians, so the terminal connector's Z
                    // axis must be within 1° of perpendicular to the duct's end direction. For
                    // example, 89.5° passes and 88° is rejected. The local dAngle hides the field
                    // of the same name.
                    connMSG = "终端连接件方向与风管方向不垂直。";
                    return flag;
                }


                // These two points describe the line along the terminal connector's axis: its
                // origin, plus a second point taken from GetConnectorOffsetPoint.
                int num = 2;                                        //定义分配一个数组长度为2的数组
                XYZ[] xyzArray = new XYZ[num];                      //赋值连接口的端点，方向Z
                xyzArray[0] = airTerminalCon.Origin;
                xyzArray[1] = GetConnectorOffsetPoint(airTerminalCon);

                // The duct's own line runs between the origins of its two end connectors.
                XYZ pt = hyMainDuct.StartConnector.Origin;          //获得风管两端连接件的连接点
                XYZ pt2 = hyMainDuct.EndConnector.Origin;


                // The two calls pass the same pair of lines in opposite order. The code below uses
                // pt3 as a point on the terminal's axis line and pt4 as a point on the duct's
                // line.
                XYZ pt3 = HYRevitTools.GetDLineP(pt, pt2, xyzArray[0], xyzArray[1]);    //第一个参数是Revit连接件的分析线
                XYZ pt4 = HYRevitTools.GetDLineP(xyzArray[0], xyzArray[1], pt, pt2);    //第一个参数是HasOffset连接件的分析线

                if (pt3 == null || pt4 == null)  //判断平线是否存在，如果是异面直线，那么平行线不存在，如果是平行线，那么平行线也不存在（因为会产生无数条平行线）
                {
                    connMSG = "连接件的坐标系中的Z坐标轴向中的某个方向可能不正确，造成风管与连接件产生异面线导致连接失败！";
                    return flag;
                }

                //插入判断
                if (pt4.IsAlmostEqualTo(pt3, 0.0001))
                {
                    // pt3 and pt4 coincide within 0.0001 feet, so the two lines meet. One short
                    // duct, shaped like the terminal connector, runs from the meeting point to the
                    // terminal, and a single elbow joins it to the main duct.
                    Duct duct2 = this.CreateDuctByShape(hyMainDuct.Piping, airTerminalCon.Shape, pt4, airTerminalCon.Origin);
                    //短风管另外一端与终端碰撞处理
                    SetDuctSizeFromConnector(airTerminalCon, duct2, false);
                    // This regenerate applies the new size before the short duct is wrapped and
                    // rotated, because those steps read its connectors.
                    doc.Regenerate();

                    HYPiping<Duct> hyDuct2 = new HYPiping<Duct>(duct2);

                    //将风管旋转90度，与立管主风管连接，
                    RotateRiserDuct(hyMainDuct, hyDuct2, airTerminalCon);

                    //连接短的风管
                    hyDuct2.GetCloseConnector(airTerminalCon.Origin, false).ConnectTo(airTerminalCon);


                    //获得风管要连接终端的连接件
                    Connector closeConnector = hyMainDuct.GetCloseConnector(pt4, false);
                    // The ends of both ducts nearest pt4 form the elbow joint. The main duct's end
                    // must be free, or the fitting cannot be attached.
                    Connector closeConnector2 = hyDuct2.GetCloseConnector(pt4, false);
                    if (closeConnector == null || closeConnector.IsConnected)
                    {
                        connMSG = "获得有效的连接件失败或是连接件已经被使用。";
                        return flag;
                    }

                    // On this failure connMSG is cleared to an empty string rather than given a
                    // reason.
                    if (closeConnector2 == null)
                    {
                        connMSG = "";
                        return flag;
                    }

                    //连接两个主立风管
                    doc.Create.NewElbowFitting(closeConnector, closeConnector2);
                }
                else
                {
                    // Here the lines do not meet, and dLen is the gap between them. The gap is
                    // bridged by a horizontal duct to the terminal, a link duct from pt3 to pt4,
                    // and two elbows.
                    double dLen = pt4.DistanceTo(pt3);      //距离计算

                    //插入弯头判断
                    //如果该立风管的倍宽高小于要偏移的距离，那么不进行处理
                    if (hyMainDuct.GetWeightOrDiameter() * 2 > dLen)
                    {
                        // The request is rejected when twice the main duct's width or diameter is
                        // larger than the gap. For example, a 0.5 ft duct needs at least 1.0 ft
                        // between pt3 and pt4.
                        connMSG = "立风管太小，无法构造满足要求的弯头。";
                        return flag;
                    }

                    //水平正面那根短的
                    Duct duct2 = HYRevitTools.NewDuct(hyMainDuct.Piping, pt3, airTerminalCon.Origin);

                    // This regenerate runs after duct2 is created so that its size parameters can
                    // be written next.
                    doc.Regenerate();

                    //将立风管到终端处理
                    SetDuctSizeFromConnector(airTerminalCon, duct2, false);
                    //垂直那根
                    Duct duct3 = HYRevitTools.NewDuct(hyMainDuct.Piping, pt3, pt4);
                    // Both new ducts take their size from the terminal connector, not from the
                    // main duct. The link duct therefore matches the terminal.
                    SetDuctSizeFromConnector(airTerminalCon, duct3, false);
                    doc.Regenerate();

                    // This runs after the regenerate so that duct3's new size is already applied.
                    // alignType is passed through unchanged.
                    SetConnectOffset(hyMainDuct.Piping, duct3, alignType);

                    //公用部分，当处理完一个立风管后，剩余的水平管进行最终处理
                    HYPiping<Duct> hyDuct = new HYPiping<Duct>(duct2);      /* 水平风管到终端*/
                    HYPiping<Duct> hyDuct2 = new HYPiping<Duct>(duct3);     /* 副风管 */
                    //判断副风管的方向，进行副风管的调整，如果该风管方向不符合要求，那么进行副风管90度旋转
                    if (hyDuct2.IsXAxis() && hyDuct2.IsRect())
                    {
                        // A rectangular link duct lying along the X axis is turned a quarter turn
                        // about its own axis before the elbows are made.
                        hyDuct2.Rotate90();
                    }

                    //主风管根据水平部件进行旋转
                    RotateRiserDuct(hyMainDuct, hyDuct, airTerminalCon);

                    //连接水平风管
                    hyDuct.GetCloseConnector(airTerminalCon.Origin, false).ConnectTo(airTerminalCon);

                    //连接立风管，两个弯头处理部分
                    HYConnectDuctWithDiffrentDuctSize(hyDuct, hyDuct2, pt3, doc);
                    // The first elbow joins the terminal-side duct to the link duct at pt3. The
                    // second joins the link duct to the main duct at pt4.
                    HYConnectDuctWithDiffrentDuctSize(hyMainDuct, hyDuct2, pt4, doc);
                }

                flag = true;
            }
            catch (System.Exception exception)
            {
                // The exception text is read but not passed back. connMSG keeps whatever value it
                // had, and the method returns false.
                string message = exception.Message;

                flag = false;
            }

            return flag;
        }

        /// <summary>
        /// 根据终端的方向，对主风管进行旋转
        /// </summary>
        /// <param name="myDuct">主风管</param>
        /// <param name="hyDuct1">风管</param>
        /// <param name="connector">风管要连接终端的连接件</param>
        public void RotateRiserDuct(HYPiping<Duct> myDuct, HYPiping<Duct> hyDuct1, Connector connector)
        {
            // If the main duct does not run along Y, the branch duct is rotated by π minus the
            // main duct's X-axis angle. For example, an angle of π/3 gives a rotation of 2π/3.
            if (!myDuct.IsYAxis())
            {
                double xAxisAngle = myDuct.GetXAxisAngle();
                hyDuct1.Rotate(Math.PI - xAxisAngle);
            }

            // The branch end nearest the terminal is then compared with the terminal connector. If
            // IsConnectSameDirection reports a mismatch, the branch is turned another quarter
            // turn.
            Connector closeConnector = hyDuct1.GetCloseConnector(connector.Origin, false);
            if (!HYRevitTools.IsConnectSameDirection(connector, closeConnector))
            {
                hyDuct1.Rotate(Math.PI / 2);
            }
        }



        /// <summary>
        /// 根据圆形连接件大小，计算出合理的矩形风管大小
        /// 风管的宽要大于终端连接件直径
        /// </summary>
        /// <param name="duct">风管</param>
        /// <param name="airTerminal">末端设备</param>
        /// <returns></returns>
        public bool CheckTerminalSizeBiggerThanDuctSize(Duct duct, FamilyInstance airTerminal)
        {
            airTerminal.HandOrientation.Normalize();
            HYPiping<Duct> hyDuct = new HYPiping<Duct>(duct);
            double ductWidth = HYRevitTools.GetDuctWidthorDiameter(hyDuct.Piping);
            double ductHeight = HYRevitTools.GetDuctHeightorDiameter(hyDuct.Piping);


            Connector elementConnector = HYRevitTools.GetElementConnector(Domain.DomainHvac, airTerminal);

            // ductValue holds the connector diameter and is filled only for round connectors. For
            // rectangular connectors, Width and Height are compared directly instead.
            double ductValue = 0;
            if (elementConnector.Shape == ConnectorProfileType.Round)
                ductValue = elementConnector.Radius * 2;

            // For a round connector facing straight up or down, the duct width is compared with
            // the diameter. For one facing sideways, the duct height is compared instead. For
            // example, a duct 0.8 ft wide with a 1.0 ft round connector gives true.
            if (elementConnector.Shape == ConnectorProfileType.Round)
            {
                //判断是水平
                if (IsBasisZVertical(elementConnector))
                {
                    //比较宽度
                    if (ductWidth < ductValue)
                        return true;
                }
                else
                {
                    if (IsVerTerminal(elementConnector))
                    {
                        if (ductHeight < ductValue)
                            return true;
                    }
                }
            }
            else
            {

                //判断是水平
                if (IsBasisZVertical(elementConnector))
                {
                    //比较宽度
                    if (ductWidth < elementConnector.Width)
                        return true;
                }
                else
                {
                    // A rectangular connector facing sideways is compared on its Height when its Y
                    // axis is vertical, and on its Width otherwise, because turning it swaps the
                    // dimension that lies vertical.
                    if (IsVerTerminal(elementConnector))
                    {

                        if (IsVerTerminalNoRotate(elementConnector))
                        {
                            if (ductHeight < elementConnector.Height)//垂直通风口，未旋转
                                return true;

                        }
                        else
                        {
                            if (ductHeight < elementConnector.Width)
                                return true;
                        }
                    }
                }


            }
            // The method returns true only when the terminal is larger than the duct in the
            // compared dimension. Connectors in any other orientation also fall through to false.
            return false;
        }

        /// <summary>
        /// 检查是否是垂直接口，特别要强调其他进行了旋转初始化
        /// </summary>
        /// <param name="terminalConn"></param>
        /// <returns></returns>
        public bool IsVerTerminalNoRotate(Connector terminalConn)
        {
            // A null connector counts as not matching.
            if (terminalConn == null)
                return false;
            // The variable named basisZ holds the connector's BasisY. The test is true when that Y
            // axis points straight up or down: X and Y within 0.01 of zero and Z not.
            XYZ basisZ = terminalConn.CoordinateSystem.BasisY;
            if ((Math.Abs(basisZ.X - 0) < 0.01 && Math.Abs(basisZ.Y - 0) < 0.01 ) && (Math.Abs(basisZ.Z - 0) > 0.01))
                return true;
            return false;
        }

        /// <summary>
        /// 检测是否是水平接口
        /// </summary>
        /// <param name="terminalConn"></param>
        /// <returns></returns>
        private bool IsBasisZVertical(Connector terminalConn)
        {
            // A null connector counts as not matching.
            if (terminalConn == null)
                return false;
            XYZ basisZ = terminalConn.CoordinateSystem.BasisZ;
            // The test is true when the connector's Z axis points straight up or down. For
            // example, (0,0,-1) passes and (0.02,0,1) fails.
            if ((Math.Abs(basisZ.X - 0) < 0.01 && Math.Abs(basisZ.Y - 0) < 0.01) && (Math.Abs(basisZ.Z - 0) > 0.01))
                return true;
            return false;
        }

        /// <summary>
        /// 检查是否是垂直接口
        /// </summary>
        /// <param name="terminalConn"></param>
        /// <returns></returns>
        public bool IsVerTerminal(Connector terminalConn)
        {
            if (terminalConn == null)
                return false;
            // The test is true when the Z axis is level, meaning its Z component is within 0.01 of
            // zero. For example, (1,0,0) passes and (0.7,0,0.7) fails.
            if (Math.Abs(terminalConn.CoordinateSystem.BasisZ.Z - 0) < 0.01)
                return true;
            return false;
        }

        /// <summary>
        /// 根据传入的风管形状、风管类型非研究圆风管优先，按照传入的两个点，生成一个新的风管
        /// </summary>
        /// <param name="srcDuct">参考风管</param>
        /// <param name="shapeType">圆变矩或矩变圆的风管形状类型</param>
        /// <param name="startXYZ"></param>
        /// <param name="endXYZ"></param>
        /// <returns></returns>
        public  Duct CreateDuctByShape(Duct srcDuct, ConnectorProfileType shapeType, XYZ startXYZ, XYZ endXYZ)
        {
            // The branch depends on the source duct's shape and the requested shape. Matching
            // shapes copy the source duct through NewDuct. Crossed shapes look up a duct type of
            // the requested shape and build the duct with Duct.Create, reusing the source's level
            // and system type.
            Duct rDuct = null;
            Document dbDoc = srcDuct.Document;
            var hyDuct = new HYPiping<Duct>(srcDuct);
            if (hyDuct.Shape == ConnectorProfileType.Rectangular && shapeType == ConnectorProfileType.Round)
            {
                ElementId levelId = srcDuct.GetParameter(BuiltInParameter.RBS_START_LEVEL_PARAM).AsElementId();
                ElementId circleType = srcDuct.GetParameter(BuiltInParameter.ELEM_TYPE_PARAM).AsElementId();
                ElementId systemType = srcDuct.GetParameter(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM).AsElementId();
                //风管类型匹配圆的
                ElementClassFilter classFilter = new ElementClassFilter(typeof(DuctType));
                FilteredElementCollector collector = new FilteredElementCollector(dbDoc).WherePasses(classFilter);
                foreach (DuctType type in collector)
                {
                    // Types are matched by "family:type" name. The first name containing "圆形" but
                    // not "椭圆形" is taken; the exclusion is needed because "椭圆形" itself contains
                    // "圆形". If no name matches, the source duct's own type is used.
                    string name = type.FamilyName + ":" + type.Name;
                    if (name.Contains("圆形") && !name.Contains("椭圆形"))
                    {
                        circleType = type.Id;
                        break;
                    }
                }
                rDuct = Duct.Create(dbDoc, systemType, circleType, levelId, startXYZ, endXYZ);
            }
            else if (hyDuct.Shape == ConnectorProfileType.Rectangular && shapeType == ConnectorProfileType.Rectangular || hyDuct.Shape == ConnectorProfileType.Round && shapeType == ConnectorProfileType.Round)
            {
                rDuct = HYRevitTools.NewDuct(srcDuct, startXYZ, endXYZ);
            }
            else if (hyDuct.Shape == ConnectorProfileType.Round && shapeType == ConnectorProfileType.Rectangular)
            {
                ElementId levelId = srcDuct.GetParameter(BuiltInParameter.RBS_START_LEVEL_PARAM).AsElementId();
                ElementId rectType = srcDuct.GetParameter(BuiltInParameter.ELEM_TYPE_PARAM).AsElementId();
                ElementId systemType = srcDuct.GetParameter(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM).AsElementId();
                //风管类型匹配矩形
                ElementClassFilter classFilter = new ElementClassFilter(typeof(DuctType));
                FilteredElementCollector collector = new FilteredElementCollector(dbDoc).WherePasses(classFilter);
                foreach (DuctType type in collector)
                {
                    string name = type.FamilyName + ":" + type.Name;
                    // The first type whose name contains "矩形" is taken. If none matches, the
                    // source's own type is kept.
                    if (name.Contains("矩形"))
                    {
                        rectType = type.Id;
                        break;
                    }
                }
                rDuct = Duct.Create(dbDoc, systemType, rectType, levelId, startXYZ, endXYZ);
            }
            else
            {
                // Any other pairing, such as an oval shape on either side, throws.
                // DuctConnectTerminalByElbow catches this and returns false.
                throw new Exception("风管之间的形状存在问题。");
            }
            return rDuct;
        }

        /// <summary>
        /// 实现T接三通的连接
        /// </summary>
        /// <param name="ducts">要连接的风管集合</param>
        /// <returns></returns>
        public bool NewTakeOffFitting(IList<Duct> ducts)
        {
            // Only the first two ducts are used, and any further items are ignored. The method
            // returns false when the ducts do not intersect.
            bool flag = false;
            try
            {
                if (ducts.Count < 2)
                {
                    throw new ArgumentNullException("ductList", "实际参数集合应该是包含两个元素的集合");
                }
                Document doc = ducts[0].Document;

                HYPiping<Duct> duct1 = new HYPiping<Duct>(ducts[0]);
                HYPiping<Duct> duct2 = new HYPiping<Duct>(ducts[1]);

                //调用管道扩展方法，获得交点
                XYZ intersectionPoint = duct1.IntersectionPoint(duct2.Piping);
                //继续执行条件
                if (intersectionPoint != null)
                {
                    Connector conn = null;
                    Duct hostDuct = null;

                    // The host is the duct whose curve passes through the intersection, and the
                    // other duct supplies the branch connector. duct1 is tested first, so it
                    // becomes the host whenever the point lies on both.
                    if (duct1.IsPointOnPipingCurve(intersectionPoint))
                    {
                        conn = duct2.GetAppropriateConnector(intersectionPoint);
                        hostDuct = duct1.Piping;
                    }
                    else if (duct2.IsPointOnPipingCurve(intersectionPoint))
                    {
                        conn = duct1.GetAppropriateConnector(intersectionPoint);
                        hostDuct = duct2.Piping;
                    }

                    if (conn != null && hostDuct != null && !conn.IsConnected)
                        doc.Create.NewTakeoffFitting(conn, hostDuct);
                    else
                        return false;
                    flag = true;
                }
                return flag;
            }
            catch (System.Exception exception)
            {
                exception.ToString();
                flag = false;
                // Any failure, including the count check above, is rethrown as a new exception
                // that carries only a fixed message.
                throw new System.Exception("创建 新弯弹窗模式 时产生异常信息：");
            }
        }

        /// <summary>
        /// 创建三通方法重载
        /// </summary>
        /// <param name="ducts">风管集合</param>
        /// <param name="xyzs">终点集合</param>
        /// <param name="fs">三通FamilySymbol</param>
        /// <returns></returns>
        public FamilyInstance NewTakeOffFitting(IList<Duct> ducts, IList<XYZ> xyzs, FamilySymbol fs)
        {
            // Unlike the first overload, this one passes both ducts, each paired with its point,
            // to ChangeFirstTakeOff with fs, and regenerates before the intersection is computed.
            FamilyInstance newInstance = null;
            try
            {
                if (ducts.Count < 2 || xyzs.Count < 2)
                {
                    throw new ArgumentNullException("ductList，pointList", "实际参数集合应该是包含两个元素的集合");
                }

                Document doc = ducts[0].Document;

                HYPiping<Duct> duct1 = new HYPiping<Duct>(ducts[0], xyzs[0]);
                HYPiping<Duct> duct2 = new HYPiping<Duct>(ducts[1], xyzs[1]);

                duct1.ChangeFirstTakeOff(fs);
                duct2.ChangeFirstTakeOff(fs);
                doc.Regenerate();
                //计算交点坐标，用于判断和设置修改三通的方向
                XYZ intePoint = duct1.IntersectionPoint(duct2.Piping);
                //判断
                if (intePoint != null)
                {
                    Duct hostDuct = null;
                    Connector conn = null;
                    if (duct1.IsPointOnPipingCurve(intePoint))
                    {
                        hostDuct = duct1.Piping;
                        conn = duct2.GetAppropriateConnector(intePoint);
                    }
                    else if (duct2.IsPointOnPipingCurve(intePoint))
                    {
                        hostDuct = duct2.Piping;
                        conn = duct1.GetAppropriateConnector(intePoint);
                    }
                    // If there is no intersection, the method returns null without throwing. A
                    // missing host, a missing connector or a connector already in use throws
                    // instead.
                    if ((hostDuct != null) && (conn != null) && (!conn.IsConnected))
                        newInstance = doc.Create.NewTakeoffFitting(conn, hostDuct);
                    else
                        throw new Exception("检查三通连接件是否被占用！");
                }
                return newInstance;
            }
            catch (Exception ex)
            {
                newInstance = null;
                throw ex;
            }
        }


        /// <summary>
        /// 创建三通方法重载
        /// </summary>
        /// <param name="ducts">风管集合</param>
        /// <param name="xyzs">终点集合</param>
        /// <param name="fs">三通FamilySymbol</param>
        /// <returns></returns>
        public FamilyInstance NewTakeOffFitting(IList<Duct> ducts, IList<XYZ> xyzs, FamilySymbol fs, ref string connMSG)
        {
            // Every validation failure here sets connMSG and returns null. Only unexpected
            // exceptions reach the catch, which rethrows them.
            FamilyInstance newInstance = null;
            try
            {
                // Exactly two ducts and two points are required. Three ducts, for example, are
                // rejected here even though only two would be used.
                if (ducts.Count != 2 || xyzs.Count != 2)
                {
                    connMSG = "空间碰撞检查出错。";
                    return newInstance;
                }


                Document doc = ducts[0].Document;

                HYPiping<Duct> duct1 = new HYPiping<Duct>(ducts[0], xyzs[0]);
                HYPiping<Duct> duct2 = new HYPiping<Duct>(ducts[1], xyzs[1]);

                // Matching UniqueIds mean the same duct was picked twice.
                if (duct1.Piping.UniqueId.Equals(duct2.Piping.UniqueId))
                {
                    connMSG = "相同风管之间无法执行开三通连接。";
                    return newInstance;
                }


                HYLine line1 = new HYLine(duct1.StartConnector.Origin, duct1.EndConnector.Origin);
                HYLine line2 = new HYLine(duct2.StartConnector.Origin, duct2.EndConnector.Origin);
                // The two duct lines are built from their end connectors and must be
                // perpendicular. All of these checks run before ChangeFirstTakeOff is called.
                if (!line1.IsVertical(line2.Line))
                {
                    connMSG = "两根风管必须垂直时才能执行开三通连接。";
                    return newInstance;
                }
                //如果是函数构造器要调用这个判断
                if (fs == null)
                {
                    // When no fitting symbol is given, the work is handed to NewSomeConnect and
                    // null is returned, whatever that call produces.
                    this.NewSomeConnect(ducts);
                    return null;
                }

                //两段风管分别切换成三通类型
                var isChange1 = duct1.ChangeFirstTakeOff(fs);
                var isChange2 = duct2.ChangeFirstTakeOff(fs);
                if (!isChange1 || !isChange2)
                {
                    connMSG = "两根风管不是矩形，无法执行连接。";
                    return newInstance;
                }

                doc.Regenerate();
                //计算交点坐标，用于判断和设置修改三通的方向
                XYZ intePoint = duct1.IntersectionPoint(duct2.Piping, true);
                if (intePoint == null)
                {
                    connMSG = "两根风管的位置不在同一条轴线上。";
                    return newInstance;
                }
                //判断
                Duct hostDuct = null;
                Connector conn = null;

                // As in the other overloads, duct1 is checked first and hosts the takeoff when the
                // point lies on its curve.
                if (duct1.IsPointOnPipingCurve(intePoint))
                {
                    hostDuct = duct1.Piping;
                    conn = duct2.GetAppropriateConnector(intePoint);
                }
                else if (duct2.IsPointOnPipingCurve(intePoint))
                {
                    hostDuct = duct2.Piping;
                    conn = duct1.GetAppropriateConnector(intePoint);
                }

                if ((hostDuct == null) || (conn == null))
                {
                    connMSG = "空间位置产生交汇后的出错。";
                    return newInstance;
                }

                if (conn.IsConnected)
                {
                    connMSG = "检查弯头连接件是否被占用！";
                    return newInstance;
                }

                newInstance = doc.Create.NewTakeoffFitting(conn, hostDuct);
                return newInstance;
            }
            catch (Exception ex)
            {
                newInstance = null;
                throw ex;
            }
        }


        /// <summary>
        /// 实现直接弯连接
        /// </summary>
        /// <param name="ducts">要连接的风管集合</param>
        /// <returns></returns>
        public bool NewElbowFitting(IList<Duct> ducts)
        {
            // The elbow is made only when both ducts have a free connector at the intersection.
            // Otherwise the method returns false without throwing.
            bool flag = false;
            try
            {
                if (ducts.Count < 2)
                {
                    throw new ArgumentNullException("ductList", "实际参数集合应该是包含两个元素的集合");
                }

                Document doc = ducts[0].Document;

                HYPiping<Duct> duct1 = new HYPiping<Duct>(ducts[0]);
                HYPiping<Duct> duct2 = new HYPiping<Duct>(ducts[1]);

                //调用管道扩展方法，获得交点
                XYZ intersectionPoint = duct1.IntersectionPoint(duct2.Piping);
                //继续执行条件
                if (intersectionPoint != null)
                {
                    Connector conn1 = duct1.GetAppropriateConnector(intersectionPoint);
                    Connector conn2 = duct2.GetAppropriateConnector(intersectionPoint);

                    if (conn1 != null && conn2 != null && !conn1.IsConnected && !conn2.IsConnected)
                    {
                        doc.Create.NewElbowFitting(conn1, conn2);
                        flag = true;
                    }
                }
                // The regenerate runs whether or not an elbow was created.
                doc.Regenerate();
                return flag;
            }
            catch (System.Exception)
            {
                flag = false;
                // Any exception, including the count check, is replaced by one carrying a fixed
                // message.
                throw new System.Exception("创建 新弯弹窗模式 时产生异常信息：");
            }
        }

        /// <summary>
        /// 实现直接弯连接重载
        /// </summary>
        /// <param name="ducts">风管集合</param>
        /// <param name="connMSG">提示信息</param>
        /// <returns></returns>
        public bool NewElbowFitting(IList<Duct> ducts, ref string connMSG)
        {
            try
            {
                // This overload needs exactly two ducts and reports each failure through connMSG
                // instead of returning a bare false.
                if (ducts.Count != 2)
                {
                    connMSG = "当前选择集中只有1个风管或是大于2个风管，无法执行该操作。";
                    return false;
                }
                Document doc = ducts[0].Document;

                HYPiping<Duct> duct1 = new HYPiping<Duct>(ducts[0]);
                HYPiping<Duct> duct2 = new HYPiping<Duct>(ducts[1]);

                XYZ point = duct1.IntersectionPoint(duct2.Piping);
                if (point == null)
                {
                    connMSG = "两根风管之间的位置产生错位，无法执行弯头连接。";
                    return false;
                }
                Connector conn1 = duct1.GetAppropriateConnector(point);
                Connector conn2 = duct2.GetAppropriateConnector(point);
                if (conn1 == null || conn2 == null)
                {
                    connMSG = "找不到具备连接的连接件。";
                    return false;
                }
                if (conn1.IsConnected || conn2.IsConnected)
                {
                    connMSG = "检查弯头连接件是否被占用！";
                    return false;
                }
                doc.Create.NewElbowFitting(conn1, conn2);
                bool result = true;

                doc.Regenerate();

                return result;
            }
            catch (System.Exception)
            {
                // Exceptions from the fitting creation are rethrown with a fixed message, as in
                // the overload above.
                throw new System.Exception("创建 新弯弹窗模式 时产生异常信息：");
            }
        }
        #endregion

        #region 终端部分
        /// <summary>
        /// 判断风管是否相交于族的中心点
        /// </summary>
        /// <param name="duct">风管</param>
        /// <param name="terminal">风管所要连接终端的族实例</param>
        /// <param name="connType">判断或更改连接模式</param>
        /// <param name="beOnConn">是否需要位于连接件上,false时不用判断是否处于连接件上</param>
        /// <returns></returns>
        public string CheckTerminalBeCovered(Duct duct, FamilyInstance terminal, ref int connType, bool beOnConn = true)
        {
            // BuildConnectMessages supplies the candidate messages, and only its first entry is
            // used here, as the generic failure text.
            List<string> strList = BuildConnectMessages(beOnConn);
            var hyDuct = new HYPiping<Duct>(duct);

            Connector conn = HYRevitTools.GetElementConnector(Domain.DomainHvac, terminal);

            //判断族的连接件是否是矩形连接件
            if (beOnConn && conn.Shape != ConnectorProfileType.Rectangular)
            {
                return "族实例必须是带有矩形连接件。";
            }

            //根据传过来的风管和族实例，判断风管和终端之间的连接类型
            if (!JudgeFamilyInstanceConn(hyDuct, conn, ref connType))
            {
                return strList[0];
            }
            string msg = "";
            switch (connType)
            {
                // Code 11 checks alignment, and codes 33 and 22 both check fit, differing only in
                // the flag passed. Any other code returns the generic message.
                case 11: msg = CheckConnectorAlignment(conn, hyDuct, true);
                    break;
                case 33: msg = CheckConnectorFit(conn, hyDuct, true, beOnConn);
                    break;
                case 22: msg = CheckConnectorFit(conn, hyDuct, false, beOnConn);
                    break;
                default: msg =  strList[0];
                    break;
            }

            return msg;
        }
        /// <summary>
        /// 根据终端和风管，移动终端位置，盲板等
        /// </summary>
        /// <param name="duct">风管</param>
        /// <param name="terminal">终端</param>
        /// <param name="connType">连接类型</param>
        public void MoveTerminal(Duct duct, FamilyInstance terminal, int connType)
        {
            var conn = HYRevitTools.GetElementConnector(Domain.DomainHvac, terminal);

            var hyDuct = new HYPiping<Duct>(duct);
            XYZ pt1 = hyDuct.StartConnector.Origin, pt2 = hyDuct.EndConnector.Origin;
            HYLine line = new HYLine(pt1, pt2);
            line.MakeUnBound();
            // The step distance is 1.5 times the duct's diameter. For example, a 0.5 ft duct gives
            // 0.75 ft.
            double dWOrDValue = hyDuct.GetDiameter() * 1.5;
            XYZ pt = null;
            //判断终端的方向
            switch (connType)
            {
                case 11:
                    // For code 11, the target is past whichever duct end is nearer the terminal,
                    // stepped along that end connector's Z axis. A tie picks the start connector.
                    Connector nearConn = pt1.DistanceTo(conn.Origin) > pt2.DistanceTo(conn.Origin) ? hyDuct.EndConnector.Connector : hyDuct.StartConnector.Connector;
                    pt = nearConn.Origin.Add(nearConn.CoordinateSystem.BasisZ * dWOrDValue);
                    break;
                case 22:
                case 33:
                    // For codes 22 and 33, the terminal origin is projected onto the unbounded
                    // duct line, so the projection may fall beyond the duct's ends. The target
                    // then steps back against the terminal's Z axis.
                    pt = line.GetProject(conn.Origin).Add(conn.CoordinateSystem.BasisZ * -dWOrDValue);
                    break;
                default:
                    break;
            }
            var rotateMoveTerminal = new HYRotateFamilyInstance();
            // The move vector runs from the terminal connector's origin to the target, so the
            // connector lands on that point rather than the family's insertion point.
            var moveXYZ = pt.Subtract(conn.Origin);

            rotateMoveTerminal.MoveElem(moveXYZ, terminal);
        }
        #endregion
    }
}
