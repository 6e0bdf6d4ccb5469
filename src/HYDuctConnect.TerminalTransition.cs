/*
 * Sizes an air-terminal family instance to match a duct or a single connector, and joins a duct to
 * a terminal through a transition fitting whose family is picked by the terminal connector's
 * shape. DuctTransitionConnectTerminal builds a new duct shaped like the terminal connector,
 * copies size and level onto it with DuctSetParameter, rotates it, sets the transition symbol in
 * both ducts' routing, inserts the fitting, then re-lays the duct and puts the terminal back at
 * its saved point. ConnectDuctAndTerminal does the same on the existing duct, but only when
 * CheckTerminalSizeBiggerThanDuctSize says so; otherwise it joins the connectors directly.
 * Regenerate is called between steps so later connector reads see earlier parameter changes.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using WelviVio.Revit.RevitUI;
using WelviVio.Revit.HyMsgBox;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using MsgBox = WelviVio.Revit.RevitUI.MyMsgBox;
using Autodesk.Revit.UI.Selection;
using WelviVio.Revit;
using WelviVio.Revit.Extension;
using WelviVio.Revit.RevitExtension;
using System.Windows.Forms;
using WelviVio.Revit.HYFamilyLibDataManager;
using WelviVio.EncryptDecrypt;
using WelviVio.Revit.Electric;
using WelviVio.FamilyManage;
using System.Runtime.CompilerServices;
using WelviVio;

namespace WelviVio.HVAC
{
    #region【HYDuctConnect 风管与风管 风管与设备连接  风管转换接头 】

    /// <summary>
    ///  风管与风管连接  风管与设备连接  风管转换接头
    /// </summary>
    public partial class HYDuctConnect
    {

        /// <summary>
        /// 设置风管与终端的大小参数一致
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetTerminalSizeFromDuct(Duct o, FamilyInstance s, double t)
        {
            // Only the terminal's first HVAC connector and the duct's first connector are read,
            // and their shapes pick which size parameters are written; a pair of shapes not listed
            // below writes only the rotation angle.
            Connector conn = HYRevitTools.GetElementConnector(s, Domain.DomainHvac).First();
            Connector u = o.GetConnectors().First();
            if (u.Shape == ConnectorProfileType.Round && conn.Shape == ConnectorProfileType.Round)
            {
                double v = u.Radius;
                if (s.GetParameter("直径") != null)
                    s.GetParameter("直径").Set(v * 2);
            }
            else if (u.Shape == ConnectorProfileType.Rectangular && conn.Shape == ConnectorProfileType.Rectangular)
            {
                double w = u.Width;
                double x = u.Height;
                //设置 s的 风管设置最大尺寸
                if (s.GetParameter("宽度") != null)
                    s.GetParameter("宽度").Set(w);
                if (s.GetParameter("高度") != null)
                    s.GetParameter("高度").Set(x);
            }
            else if (u.Shape == ConnectorProfileType.Round && conn.Shape == ConnectorProfileType.Rectangular)
            {
                // A round duct feeding a rectangular terminal sets both width and height to the
                // duct diameter, which gives a square face.
                double y = u.Radius;
                //设置 s的 风管设置最大尺寸
                if (s.GetParameter("宽度") != null)
                    s.GetParameter("宽度").Set(y * 2);
                if (s.GetParameter("高度") != null)
                    s.GetParameter("高度").Set(y * 2);
            }
            else if (u.Shape == ConnectorProfileType.Rectangular && conn.Shape == ConnectorProfileType.Round)
            {
                double z = u.Width;
                double aa = u.Height;
                // A rectangular duct feeding a round terminal takes the smaller side as the
                // diameter, so the round face fits inside the duct section; for example, a 0.8 by
                // 0.5 duct gives a diameter of 0.5.
                double ab = z > aa ? aa : z;
                //设置 s的 风管设置最大尺寸
                if (s.GetParameter("直径") != null)
                    s.GetParameter("直径").Set(ab);
            }
            //设置旋转角度
            if (s.GetParameter("旋转角度") != null)
                s.GetParameter("旋转角度").Set(t);

        }



        /// <summary>
        /// 设置终端的大小参数与接口一致
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetTerminalSizeFromConnector(Connector o, FamilyInstance s, double t)
        {
            HYRevitTools.GetElementConnector(s, Domain.DomainHvac);
            // Any shape other than round, oval included, falls through to the width and height
            // branch.
            if (o.Shape == ConnectorProfileType.Round)
            {
                //如果是圆形 终端半径是接口的半径
                double u = o.Radius;
                if (s.GetParameter("直径") != null)
                    s.GetParameter("直径").Set(u * 2);
            }
            else
            {
                //如果是方形 宽度=接口的宽度，高度=接口的高度
                double v = o.Width;
                double w = o.Height;
                // 代表方变方
                //设置 s的 风管设置最大尺寸
                if (s.GetParameter("宽度") != null)
                    s.GetParameter("宽度").Set(v);
                if (s.GetParameter("高度") != null)
                    s.GetParameter("高度").Set(w);
            } 
            //设置旋转角度
            if (s.GetParameter("旋转角度") != null)
                s.GetParameter("旋转角度").Set(t);

        }




        /// <summary>
        /// 风管转换接头连接终端
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Duct DuctTransitionConnectTerminal(Duct duct, FamilyInstance terminal, Document doc, XYZ startPoint, XYZ endPoint, out FamilyInstance transition)
        {
            // Stays null only if CreateDuctByShape returns null; otherwise it is the replacement
            // duct that the caller gets back.
            Duct updateDuct = null;
            HYPiping<Duct> duct1 = new HYPiping<Duct>(duct);
            Connector terminalConn = HYRevitTools.GetElementConnector(Domain.DomainHvac, terminal);
            //传进来的terminal 要定位到它的风口的xy上才能修改，否则它参数变了后，它中心点会移动

            ConnectDuctManage connectDuct = new ConnectDuctManage();
            FamilySymbol familySymbol = null;
            // The terminal connector's shape selects the transition family: a rectangular
            // connector loads the rectangular-to-rectangular family and every other shape loads
            // the round-to-rectangular one.
            if (terminalConn.Shape == ConnectorProfileType.Rectangular)
            {
                //矩形转方形
                String fileError = null;
                familySymbol = connectDuct.GetFamilySymbol("风管转换_矩形转矩形_常规", doc, ref fileError);
            }
            else
            {
                //圆形转方形
                String fileError = null;
                familySymbol = connectDuct.GetFamilySymbol("风管转换_圆形转矩形_常规", doc, ref fileError);

            }
            // The terminal's point is saved before any change, because resizing and connecting can
            // shift it; it is written back at the end.
            XYZ movePoint = (terminalConn.Owner.Location as LocationPoint).Point;
            // The new duct takes the terminal connector's profile and runs from startPoint to
            // endPoint; the source duct only supplies sizes and parameters.
            updateDuct = CreateDuctByShape(duct1.Piping, terminalConn.Shape, startPoint, endPoint);
           
            //设置设置名字这些参数，要在改变大小前设置，否则大小又变成跟以前一样了
            DuctSetParameter(duct1.Piping, updateDuct, false);
            // Regenerating makes the new size visible on the connectors that RotateRiserDuct and
            // GetCloseConnector read next.
            doc.Regenerate();
            HYPiping<Duct> updateDuctPipe = new HYPiping<Duct>(updateDuct);

            // Turning the new duct before the fitting is made lines up its cross-section with the
            // terminal connector.
            RotateRiserDuct(duct1, updateDuctPipe, terminalConn);
            doc.Regenerate();
            // The end of the new duct nearest the terminal connector's origin is the one the
            // fitting attaches to.
            Connector updateCloseConn = updateDuctPipe.GetCloseConnector(terminalConn.Origin, false);
            familySymbol.Activate();
            // Both the new and the original duct get this symbol as their first routing
            // transition, so NewTransitionFitting places this family.
            updateDuctPipe.ChangeFirstTransition(familySymbol);
            duct1.ChangeFirstTransition(familySymbol);
            doc.Regenerate();
            // When this returns null, no symbol or length is set and the out parameter transition
            // comes back null.
            var transition1 = doc.Create.NewTransitionFitting(updateCloseConn, terminalConn);
            if (transition1 != null)
            {
                // The symbol is assigned again after creation to make sure the placed fitting uses
                // the chosen family.
                transition1.Symbol = familySymbol;
                Parameter param01 = transition1.GetParameter("长度");
                if (!param01.IsReadOnly)
                {
                    // The length is a fixed value in Revit internal units (feet) and is written
                    // only when the parameter is editable.
                    param01.Set(0.1443569553805774);
                }
                doc.Regenerate();
            }
            //后面防止与其他接口相连，导致获取最近的接口连接不了
            var endPoint1 = terminalConn.Origin + terminalConn.CoordinateSystem.BasisZ * 50 / 304.8;
            Line line = endPoint1.HYGetBound(endPoint);
            ((updateDuct as Element).Location as LocationCurve).Curve = line;
            (((terminal as Element).Location as LocationPoint).Point) = movePoint;
            // This final regenerate applies the re-laid duct curve and the restored terminal point
            // together before the duct is returned.
            doc.Regenerate();
            transition = transition1;
            return updateDuct;

        }


        /// <summary>
        /// 连接风管与终端用风管转换接头连接
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConnectDuctAndTerminal(Duct duct, Connector connector)
        {


            //获取参数
            Document doc = duct.Document;
            // The HYPiping wrapper gives access to routing changes and to connector lookup by
            // distance.
            HYPiping<Duct> vDuctPipe = new HYPiping<Duct>(duct);



            String fileError = "";
            //获取验证风管转换接头族
            Connector conn01Close = vDuctPipe.GetCloseConnector(connector.Origin, false);
            // The terminal's location point is saved before the fitting is made and set back
            // afterwards, so the terminal does not move.
            XYZ originXYZ = (connector.Owner.Location as LocationPoint).Point;
            //判断是否创建 风管转换接头
            if (CheckTerminalSizeBiggerThanDuctSize(duct, connector.Owner as FamilyInstance))
            {
                // This branch runs only when the terminal is reported larger than the duct;
                // otherwise the nearest duct connector is joined straight to the terminal
                // connector.
                ConnectDuctManage connectDuct = new ConnectDuctManage();
                FamilySymbol familySymbol = null;
                String getFileName = null;
                if (connector.Shape == ConnectorProfileType.Rectangular)
                {
                    //矩形转方形
                    getFileName = "风管转换_矩形转矩形_常规";
                    familySymbol = connectDuct.GetFamilySymbol(getFileName, doc, ref fileError);
                }
                else
                {
                    //圆形转方形
                    getFileName = "风管转换_圆形转矩形_常规";
                    familySymbol = connectDuct.GetFamilySymbol(getFileName, doc, ref fileError);
                }
                // An inactive symbol is activated before the routing change, because Revit
                // requires a symbol to be active before instances of it are placed.
                if (!familySymbol.IsActive)
                {
                    familySymbol.Activate();
                }
                vDuctPipe.ChangeFirstTransition(familySymbol);
                doc.Regenerate();

                // The straight-section family is optional; when it cannot be loaded, this routing
                // step is skipped and the transition is still made.
                var familySymbolYDF = connectDuct.GetFamilySymbol("风管转换_50直段", doc, ref fileError);
                if (familySymbolYDF != null)
                {
                    // The straight-section symbol is activated before it is set as a routing choice.
                    if (!familySymbolYDF.IsActive)
                    {
                        familySymbolYDF.Activate();
                    }
                    vDuctPipe.ChangeFirstTYDF(familySymbolYDF);
                    doc.Regenerate();
                }

                // The fitting joins the duct end nearest the terminal (found before the routing
                // change) to the terminal connector.
                var transition2 = doc.Create.NewTransitionFitting(conn01Close, connector);
                if (transition2 != null)
                {
                    transition2.Symbol = familySymbol;
                    var param01 = transition2.GetParameter("长度");
                    if (param01 != null && !param01.IsReadOnly)
                    {
                        param01.Set(0.1443569553805774);
                    }
                    doc.Regenerate();
                }


                //设置风管连接风管转换接头的那一端离终端接口50毫米，后面防止与其他接口相连，导致获取最近的接口连接不了
                var conn02 = vDuctPipe.GetCloseConnector(connector.Origin, true);
                // The duct end is taken from the connector returned with the true flag; if that
                // object is no longer valid, a point 100 mm out along the terminal connector's Z
                // direction is used.
                XYZ endPoint = null;
                if (conn02.IsValidObject)
                {
                    endPoint = conn02.Origin;
                }
                else
                {
                    endPoint = connector.Origin + connector.CoordinateSystem.BasisZ * 100 / 304.8;
                }
                // The duct is re-laid from 50 mm in front of the terminal connector to the chosen
                // end point; with the fallback, that makes a 50 mm stretch of duct.
                Line line = (connector.Origin + connector.CoordinateSystem.BasisZ * 50 / 304.8).HYGetBound(endPoint);
                ((duct as Element).Location as LocationCurve).Curve = line;
                (connector.Owner.Location as LocationPoint).Point = originXYZ;
            }
            else
            {
                //直接连接
                conn01Close.ConnectTo(connector);
            }
        }




        /// <summary>
        /// 设置参数
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DuctSetParameter(Duct ductSource, Duct duct, bool isRotate = false, Connector terminalConn = null)
        {
            // Size and level come from the source duct's first connector; a connector shape that
            // is neither rectangular nor round changes nothing.
            Connector connectorSource = ductSource.GetConnectors().First();
            // For a rectangular source, the target duct is taken as rectangular when it has a
            // height parameter; otherwise it gets a diameter equal to the source height.
            if (connectorSource.Shape == ConnectorSharp.Rect)
            {
                //设置参数
                double hight = connectorSource.Height;
                double width = connectorSource.Width;
                ElementId levelId = null;
                if (connectorSource.Owner.GetHYLevel() != null)
                {
                    levelId = (connectorSource.Owner.GetHYLevel() as Element).Id;
                }
                else
                {
                    // When no level is found through GetHYLevel, the source duct's own start-level
                    // parameter is used instead.
                    levelId = connectorSource.Owner.GetParameter(BuiltInParameter.RBS_START_LEVEL_PARAM).AsElementId();
                }

                if (duct.GetParameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM) != null)
                {
                    Parameter p1 = duct.GetParameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
                    Parameter p2 = duct.GetParameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);

                    // With isRotate set, height comes from terminalConn and width from the source
                    // height, so terminalConn must be supplied in that case.
                    if (isRotate)
                    {
                        p1.Set(terminalConn.Height);
                        p2.Set(hight);
                    }
                    else
                    {
                        p1.Set(hight);
                        p2.Set(width);
                    }

                }
                else
                {
                    duct.GetParameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM).Set(hight);
                }

                // The level is copied last, whichever size branch ran.
                duct.GetParameter(BuiltInParameter.RBS_START_LEVEL_PARAM).Set(levelId);
            }
            else if (connectorSource.Shape == ConnectorSharp.Round)
            {
                //参数
                double curveDiameter = connectorSource.Radius;
                ElementId levelId = null;
                if (connectorSource.Owner.GetHYLevel() != null)
                {
                    levelId = (connectorSource.Owner.GetHYLevel() as Element).Id;
                }
                else
                {
                    levelId = connectorSource.Owner.GetParameter(BuiltInParameter.RBS_START_LEVEL_PARAM).AsElementId();
                }
                if (duct.GetParameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM) != null)
                {
                    duct.GetParameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM).Set(curveDiameter * 2);
                }
                else
                {
                    // A round source written onto a duct without a diameter parameter sets width
                    // and height both to the diameter; for example, radius 0.25 gives a 0.5 by 0.5
                    // section.
                    duct.GetParameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM).Set(curveDiameter * 2);
                    duct.GetParameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM).Set(curveDiameter * 2);
                }
                duct.GetParameter(BuiltInParameter.RBS_START_LEVEL_PARAM).Set(levelId);
            }

        }

        /// <summary>
        /// 是否相平行
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsDuctBasisYParallelToConnectorBasisY(Duct duct, Connector terminalConn)
        {

            HYPiping<Duct> duct1 = new HYPiping<Duct>(duct);
            //误差计算因子
            double value = 0.0001;
            // Both Y axes are normalised before AngleTo, which returns an angle between 0 and π.
            XYZ b1 = duct1.StartConnector.Connector.CoordinateSystem.BasisY.Normalize();
            XYZ b2 = terminalConn.CoordinateSystem.BasisY.Normalize();
            // Reversed axes give an angle of π and aligned axes give 0; both count as parallel
            // within 0.0001 rad, while perpendicular axes give π/2 and return false.
            double result1 = b1.AngleTo(b2);
            //BasisY奇好是反方向	 result=3.1415926535897931 计算这2个向量之间的夹角

            if (Math.Abs(result1 - Math.PI) < value || result1 < value)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
    #endregion
}
