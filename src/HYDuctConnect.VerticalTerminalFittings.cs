/*
 * Classifies how a duct terminal sits relative to a horizontal duct, then builds the ducts and
 * fittings that join them inside one Revit sub-transaction. CheckRelatePosition measures the
 * terminal connector against the duct's centre line and encodes the case as a numeric
 * PositionType, with helper points on the duct axis and at the terminal's level. It also creates a
 * stub duct on the terminal through CreatTerminalDuct. ConnectVerticalTerminal calls it, turns
 * failure codes into messages, and for the supported codes builds direct joins, transitions,
 * elbows, takeoffs or tees, regenerating after each step. Everything it creates, the stub
 * included, is committed together or rolled back in its finally block. The remaining helpers pick
 * a duct accessory symbol by shape and gather ducts, midpoint section points and menu labels for
 * tee and cross fittings.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using WelviVio.Revit;
using WelviVio.HVAC;
using System.Collections;
using System.Runtime.CompilerServices;

namespace WelviVio.HVAC
{
    /// <summary>
    /// 连接风管设备
    /// </summary>
    public partial class HYDuctConnect
    {

        /// <summary>
        /// 分析与垂直设备的位置关系
        /// </summary>
        /// <param name="duct">风管</param>
        /// <param name="terminal">设备族实例</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ConnVerticalTerminal CheckRelatePosition(Duct duct, FamilyInstance terminal)
        {
            // Result record; each case fills only the fields it needs. If the terminal is neither
            // along nor perpendicular to the duct, PositionType keeps whatever value a new
            // ConnVerticalTerminal starts with.
            ConnVerticalTerminal ret = new ConnVerticalTerminal();
            if (duct == null || terminal == null || HYRevitTools.IsRiserDuct(duct))
            {
                // -1 marks unusable input: a null argument, or a duct that IsRiserDuct reports
                // true for.
                ret.PositionType = -1;
                return ret;
            }
            // Filled by CreatTerminalDuct below and returned as ConnDuct; the caller either takes
            // its free connector or deletes it once replacement ducts are sized from it.
            Duct DuctV = null;
            HYPiping<Duct> hyductCenter = new HYPiping<Duct>(duct);
            XYZ O = hyductCenter.StartConnector.Origin;
            XYZ P = hyductCenter.EndConnector.Origin;
            HYLine lineDuctCenter = new HYLine(O, P);
            // Made unbounded so distances and projections use the infinite centre line, not just
            // the segment between the two connectors.
            lineDuctCenter.MakeUnBound();
            // Ends differing in height by more than 0.0001 ft mean a sloped duct; code 0 reports
            // that only horizontal ducts are handled.
            if (Math.Abs(P.Z - O.Z) > (0.0001))
            {
                ret.PositionType = 0;
                return ret;
            }
            Connector pTer = HYRevitTools.GetElementConnector(Domain.DomainHvac, terminal);
            // The stub is created before any case is known, so it also exists for the failure
            // codes; ConnectVerticalTerminal's sub-transaction rollback removes it then.
            CreatTerminalDuct(duct, pTer, ref DuctV);
            ret.ConnDuct = DuctV;
            HYPiping<Duct> hyductV = new HYPiping<Duct>(DuctV);

            double w1 = hyductCenter.GetDuctWidthOrHeight(0);
            double h1 = hyductCenter.GetDuctWidthOrHeight(1);

            double w2 = hyductV.GetDuctWidthOrHeight(0);
            double h2 = hyductV.GetDuctWidthOrHeight(1);

            // Perpendicular distance from the terminal connector to the duct axis, used by both
            // the axial and the perpendicular cases.
            double dis = lineDuctCenter.GetDistance(pTer.Origin);

            double diameter = hyductCenter.GetWeightOrDiameter();

            // Duct end nearest the terminal; the axial case checks whether it faces the terminal.
            Connector pcenter = hyductCenter.GetCloseConnector(pTer.Origin);

            // Threshold between short and long separations, three diameters; for example a
            // diameter of 1 ft gives 3 ft.
            double fitLength = 3 * diameter;

            // Axial case: the terminal connector points along the duct, matching the direction of
            // either duct end.
            if (pTer.CoordinateSystem.BasisZ.IsAlmostEqualTo(hyductCenter.EndConnector.Direction) ||
                pTer.CoordinateSystem.BasisZ.IsAlmostEqualTo(hyductCenter.StartConnector.Direction))
            {

                //连接器方向与风管相反
                if (pcenter.CoordinateSystem.BasisZ.IsAlmostEqualTo(pTer.CoordinateSystem.BasisZ * (-1)))
                {

                    // 0.05 / 3.048 ft is 5 mm, so a terminal within 5 mm of the axis counts as
                    // coaxial (11) and meets the duct end directly.
                    if (dis <= 0.05 / 3.048)
                    {
                        ret.PositionType = 11;
                        ret.Connector = pTer;
                        ret.PointOnDuct = pcenter.Origin;

                    }
                    else if (dis <= fitLength)
                    {
                        // Offset from the axis by at most three diameters: code 12, later bridged
                        // by a transition.
                        ret.PositionType = 12;
                        ret.Connector = pTer;
                        // Point 500 mm out along the terminal connector direction; its projection
                        // onto the axis becomes the duct point.
                        XYZ P2 = pTer.Origin + pTer.CoordinateSystem.BasisZ * 500 / 304.8; // 连线点
                        ret.PointOnDuct = lineDuctCenter.GetProject(P2);
                    }
                    else if (dis > fitLength)
                    {
                        // Offset beyond three diameters: code 13, routed through PointOnFace with
                        // two elbows. With diameter 1 ft and dis 4 ft, 4 exceeds fitLength 3 and
                        // lands here.
                        ret.PositionType = 13;
                        ret.Connector = pTer;
                        XYZ P2 = pTer.Origin + pTer.CoordinateSystem.BasisZ * 500 / 304.8; // 连线点
                        ret.PointOnFace = P2;
                        ret.PointOnDuct = lineDuctCenter.GetProject(P2);
                    }
                }
                else
                {
                    // Axial, but the nearest duct end does not face the terminal: code 10, later
                    // reported as a point not on the duct.
                    ret.PositionType = 10;
                }
            }

            // Computed even after the axial case; for a straight duct the angle there is 0 or π,
            // so the perpendicular test below leaves that result alone.
            double anv = pTer.CoordinateSystem.BasisZ.AngleTo(hyductCenter.StartConnector.Direction);

            // Perpendicular case: the terminal connector is at right angles to the duct, within
            // 0.0001 rad.
            if (Math.Abs(anv - Math.PI / 2) <= 0.0001 || Math.Abs(anv - 3 * Math.PI / 2) <= 0.0001)
            {

                // Foot of the perpendicular from the terminal connector onto the duct axis.
                XYZ Poject = lineDuctCenter.GetProject(pTer.Origin);
                // Horizontal unit vector from the terminal toward the axis, taken at the
                // terminal's own height.
                XYZ V = new XYZ(Poject.X, Poject.Y, pTer.Origin.Z).Subtract(pTer.Origin).Normalize();

                // Code 29 when the connector does not aim horizontally at the duct, for example
                // when it points away from it.
                if (!V.IsAlmostEqualTo(pTer.CoordinateSystem.BasisZ, 0.0001))
                {
                    ret.PositionType = 29;
                    return ret;
                }

                //连接器在风管高度下
                double heightoffset = Math.Abs(pTer.Origin.Z - hyductCenter.StartConnector.Origin.Z);
                // Terminal level with the duct within 5 mm; the horizontal gap left past the
                // duct's half width chooses 20, 21 or 23.
                if (heightoffset <= 0.05 / 3.048)
                {
                    ret.Connector = pTer;
                    ret.PointOnDuct = Poject;

                    // A gap of at most 0.001 ft beyond half the diameter means the connector sits
                    // on the duct surface.
                    if (dis - diameter / 2 <= 0.001)
                    {
                        ret.PositionType = 20;//端头多通
                    }
                    else if (dis - diameter / 2 < 500 / 304.8)
                    {
                        // Gap under 500 mm (500 / 304.8 ft); for example diameter 1 ft and dis 1.5
                        // ft leave a 1 ft gap, about 305 mm, so code 21.
                        ret.PositionType = 21; //创建垂直风管
                    }
                    else
                    {
                        // Gap of 500 mm or more.
                        ret.PositionType = 23;//创建过渡和垂直风管
                    }
                }
                else if (heightoffset <= fitLength)
                {
                    // PointOnFace is the axis point lifted or lowered to the terminal's height, so
                    // the distance from the terminal to it is the purely horizontal reach.
                    ret.PointOnFace = new XYZ(Poject.X, Poject.Y, pTer.Origin.Z);
                    // A horizontal reach longer than three diameters selects 24, otherwise 28.
                    if (pTer.Origin.DistanceTo(ret.PointOnFace) > fitLength)
                    {
                        ret.PositionType = 24;//创建变径和垂直三通
                    }
                    else
                    {
                        ret.PositionType = 28; //创建垂直三通
                    }

                    // PointOnDuct is the axis point directly above or below PointOnFace, at the
                    // duct's height.
                    ret.PointOnDuct = new XYZ(Poject.X, Poject.Y, hyductCenter.StartConnector.Origin.Z);
                    ret.Connector = pTer;

                }
                else if (heightoffset > fitLength)
                {
                    // Same split for a vertical offset larger than three diameters: 25 for a long
                    // reach, 27 for a short one.
                    ret.PointOnFace = new XYZ(Poject.X, Poject.Y, pTer.Origin.Z);
                    if (pTer.Origin.DistanceTo(ret.PointOnFace) > fitLength)
                    {
                        ret.PositionType = 25;//创建直角三通和垂直弯头
                    }
                    else
                    {
                        ret.PositionType = 27;//创建直角三通
                    }

                    ret.PointOnDuct = new XYZ(Poject.X, Poject.Y, hyductCenter.StartConnector.Origin.Z);
                    ret.Connector = pTer;

                }

            }

            return ret;
        }

        /// <summary>
        /// 连接垂直风管设备
        /// </summary>
        /// <param name="duct">主风管</param>
        /// <param name="terminal1">垂直设备一</param>
        /// <param name="terminal2">垂直设备二</param>
        /// <param name="connMSG">连接方法返回结果提示</param>
        /// <returns>是否连接成功</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ConnectVerticalTerminal(Duct duct, FamilyInstance terminal1, FamilyInstance terminal2, ref string connMSG)
        {

            // Starts true; only the tee cases can clear it, and only a true value at the end leads
            // to a commit.
            bool ret = true;

            // duct must be non-null, since its Document is read before the try block.
            Document doc = duct.Document;

            HYPiping<Duct> hyduct = new HYPiping<Duct>(duct);
            Connector terminal1Connector = null;
            Connector terminal2Connector = null;

            ConnVerticalTerminal res = new ConnVerticalTerminal();

            ConnVerticalTerminal res2 = new ConnVerticalTerminal();

            // All model changes, including the stub from CheckRelatePosition, go into this
            // sub-transaction so a failure leaves the model as it was.
            SubTransaction sf = new SubTransaction(doc);
            Connector ductEndConnector = null;
            Duct V1 = null;
            Duct V2 = null;

            HYRotateFamilyInstance rotate = new HYRotateFamilyInstance();
            Connector dstartV = null;

            try
            {
                // Started before CheckRelatePosition runs, so the stub duct it creates belongs to
                // this sub-transaction.
                sf.Start();

                if (terminal1 != null)
                {
                    terminal1Connector = HYRevitTools.GetElementConnector(Domain.DomainHvac, terminal1);
                }
                if (terminal2 != null)
                {
                    terminal2Connector = HYRevitTools.GetElementConnector(Domain.DomainHvac, terminal2);
                }

                // Connection work runs only when terminal1 yields a connector and terminal2 does
                // not; any other case returns false.
                if (terminal1Connector != null && terminal2Connector == null)
                {
                    // One branch below runs per code; a code matching no branch leaves ret true
                    // and commits without building anything.
                    res = CheckRelatePosition(duct, terminal1);

                    if (res.PositionType == -1)
                    {
                        // Early returns inside try leave the sub-transaction uncommitted, so the
                        // finally block rolls back the stub.
                        connMSG = StringConstDefine.MSG_PARA_INVALID;
                        return false;
                    }
                    else if (res.PositionType == 0)
                    {
                        connMSG = StringConstDefine.MSG_NOT_ALONG_VERTICALV_DUCT;
                        return false;
                    }
                    else if (res.PositionType == 11)
                    {
                        // Coaxial: the stub's free connector joins the nearest duct end directly,
                        // with no fitting.
                        dstartV = HYRevitTools.GetElementUnConnector(res.ConnDuct);
                        ductEndConnector = hyduct.GetCloseConnector(res.Connector.Origin);
                        ductEndConnector.ConnectTo(dstartV);
                        ret = true;
                        doc.Regenerate();
                        // After regeneration, the terminal and its connector's BasisX are passed
                        // to MoveFamilyInstance.
                        rotate.MoveFamilyInstance(terminal1, res.Connector.CoordinateSystem.BasisX);
                    }
                    else if (res.PositionType == 12)
                    {
                        dstartV = HYRevitTools.GetElementUnConnector(res.ConnDuct);
                        ductEndConnector = hyduct.GetCloseConnector(res.Connector.Origin);
                        // Offset within three diameters: a transition fitting bridges the stub's
                        // free end and the nearest duct end.
                        doc.Create.NewTransitionFitting(dstartV, ductEndConnector);
                        ret = true;
                        doc.Regenerate();
                    }
                    else if (res.PositionType == 13)
                    {
                        dstartV = HYRevitTools.GetElementUnConnector(res.ConnDuct);
                        ductEndConnector = hyduct.GetCloseConnector(res.Connector.Origin);

                        // V1 runs from PointOnFace back to the terminal and V2 from PointOnFace to
                        // the duct axis point; each is sized before the stub goes.
                        V1 = HYRevitTools.NewDuct(hyduct.Piping, res.PointOnFace, res.Connector.Origin);
                        SetDuctSizeFromConnector(res.Connector, V1, false);
                        V2 = HYRevitTools.NewDuct(hyduct.Piping, res.PointOnFace, res.PointOnDuct);
                        SetDuctSizeFromConnector(dstartV, V2, false);
                        // The stub has sized V2; V1 takes its place on the terminal.
                        doc.DeleteElement(res.ConnDuct);
                        ConnectNearConnector(res.Connector, V1);

                        // Called only after V1 is attached to the terminal connector.
                        rotate.MovePiping(V1);

                        HYPiping<Duct> hyVV1 = new HYPiping<Duct>(V1);
                        HYPiping<Duct> hyVV2 = new HYPiping<Duct>(V2);
                        // The ends of V1 and V2 nearest PointOnFace meet there in the first elbow.
                        Connector terminalLegConnector = hyVV1.GetCloseConnector(res.PointOnFace);
                        Connector ductLegConnector = hyVV2.GetCloseConnector(res.PointOnFace);

                        doc.Create.NewElbowFitting(terminalLegConnector, ductLegConnector);

                        // V2's other end, near the duct axis, then meets the main duct's nearest
                        // end in a second elbow.
                        ductLegConnector = hyVV2.GetCloseConnector(res.PointOnDuct);

                        doc.Create.NewElbowFitting(ductEndConnector, ductLegConnector);

                        ret = true;
                        doc.Regenerate();
                    }
                    else if (res.PositionType == 10 || res.PositionType == 29)
                    {
                        // Terminal not aligned with the duct, or not aiming at it: nothing is
                        // built.
                        connMSG = StringConstDefine.MSG_POINT_NOT_ON_DUCT;
                        return false;
                    }
                    else if (res.PositionType == 20 || res.PositionType == 27 || res.PositionType == 28)
                    {
                        // Surface contact and short tee reaches share one message and are not
                        // built here.
                        connMSG = StringConstDefine.MSG_CONNTWO_SAMEPOSITION;
                        return false;
                    }
                    else if (res.PositionType == 21)
                    {
                        // V1 is a 50 mm stub along the terminal direction that replaces the stub
                        // from CheckRelatePosition.
                        XYZ MoveV = res.Connector.Origin + res.Connector.CoordinateSystem.BasisZ * 50 / 304.8;
                        V1 = HYRevitTools.NewDuct(hyduct.Piping, MoveV, res.Connector.Origin);
                        SetDuctSizeFromConnector(res.Connector, V1, false);
                        doc.DeleteElement(res.ConnDuct);
                        ConnectNearConnector(res.Connector, V1);

                        rotate.MovePiping(V1);

                        HYPiping<Duct> hyduct1 = new HYPiping<Duct>(V1);

                        // If IsPointOnPipingCurve places the axis point on the duct, a takeoff
                        // taps its side; otherwise the duct is reached through an elbow at its
                        // nearest end.
                        if (hyduct.IsPointOnPipingCurve(res.PointOnDuct))
                        {

                            doc.Create.NewTakeoffFitting(hyduct1.GetCloseConnector(MoveV), hyduct.Piping);

                            ret = true;
                            doc.Regenerate();

                        }
                        else
                        {
                            // Axis point off the duct: the duct end nearest MoveV and V1's end at
                            // MoveV meet in an elbow.
                            ductEndConnector = hyduct.GetCloseConnector(MoveV);
                            Connector branchConnector = hyduct1.GetCloseConnector(MoveV);
                            doc.Create.NewElbowFitting(ductEndConnector, branchConnector);

                            ret = true;
                            doc.Regenerate();
                        }
                    }
                    else if (res.PositionType == 23)
                    {
                        // Same 50 mm stub as case 21, but a tee replaces the takeoff when the axis
                        // point is on the duct.
                        XYZ MoveV = res.Connector.Origin + res.Connector.CoordinateSystem.BasisZ * 50 / 304.8;
                        V1 = HYRevitTools.NewDuct(hyduct.Piping, MoveV, res.Connector.Origin);
                        SetDuctSizeFromConnector(res.Connector, V1, false);
                        doc.DeleteElement(res.ConnDuct);
                        ConnectNearConnector(res.Connector, V1);

                        rotate.MovePiping(V1);
                        HYPiping<Duct> hyduct1 = new HYPiping<Duct>(V1);

                        if (hyduct.IsPointOnPipingCurve(res.PointOnDuct))
                        {
                            // The main duct is listed twice, once for each run side of the tee,
                            // with V1 as the branch; section points are the duct midpoints in the
                            // same order.
                            IList<Duct> lstDuct = new List<Duct>();
                            lstDuct.Add(duct);
                            lstDuct.Add(duct);
                            lstDuct.Add(V1);
                            IList<XYZ> lstSectionPt = new List<XYZ>();
                            lstSectionPt.Add((hyduct.StartConnector.Origin.Add(hyduct.EndConnector.Origin)) / 2);
                            lstSectionPt.Add((hyduct.StartConnector.Origin.Add(hyduct.EndConnector.Origin)) / 2);
                            lstSectionPt.Add((hyduct1.StartConnector.Origin.Add(hyduct1.EndConnector.Origin)) / 2);

                            List<string> lstMenu = new List<string>();

                            // Menu labels depend on the duct shape; any other shape throws, and
                            // the catch turns that into a false result.
                            if (hyduct.Shape == ConnectorSharp.Round)
                            {
                                lstMenu.Add(StringConstDefine.LBL_NEW_TEE);
                                lstMenu.Add(StringConstDefine.LBL_NEW_LateralTEE);
                                lstMenu.Add(StringConstDefine.LBL_NEW_VERTICALTEE);
                            }
                            else if (hyduct.Shape == ConnectorSharp.Rect)
                            {
                                lstMenu.Add(StringConstDefine.LBL_NEW_YTEE);
                                lstMenu.Add(StringConstDefine.LBL_NEW_YTEETOP);
                                lstMenu.Add(StringConstDefine.LBL_NEW_YTEEBOTTOM);
                            }
                            else
                            {
                                throw new Exception(StringConstDefine.MSG_PARA_INVALID);
                            }

                            // NewTeeFittingT reports trouble through connMSG; an empty message
                            // counts as success.
                            NewTeeFittingT(lstDuct, lstSectionPt, lstMenu, ref connMSG);
                            if (string.IsNullOrEmpty(connMSG))
                            {
                                ret = true;
                            }
                            else
                            {
                                ret = false;
                            }

                            doc.Regenerate();
                        }
                        else
                        {
                            ductEndConnector = hyduct.GetCloseConnector(MoveV);
                            Connector branchConnector = hyduct1.GetCloseConnector(MoveV);
                            doc.Create.NewElbowFitting(ductEndConnector, branchConnector);

                            ret = true;
                            doc.Regenerate();
                        }
                    }
                    else if (res.PositionType == 24)
                    {
                        // Point half a diameter back from the axis point against the terminal
                        // direction, at the duct's height; V1 spans from there to the terminal.
                        XYZ offsetP = res.PointOnDuct - (hyduct.GetWeightOrDiameter() / 2 * res.Connector.CoordinateSystem.BasisZ);
                        XYZ offsetV = res.Connector.Origin;
                        V1 = HYRevitTools.NewDuct(hyduct.Piping, offsetP, offsetV);
                        SetDuctSizeFromConnector(res.Connector, V1, false);
                        doc.DeleteElement(res.ConnDuct);
                        ConnectNearConnector(res.Connector, V1);
                        // V2 is a stub from PointOnDuct to offsetP. After the tee, its end at
                        // offsetP is joined to V1 by a transition.
                        XYZ offsetP2 = res.PointOnDuct - (hyduct.GetWeightOrDiameter() / 2 * res.Connector.CoordinateSystem.BasisZ);
                        V2 = HYRevitTools.NewDuct(hyduct.Piping, res.PointOnDuct, offsetP2);

                        // V2 takes the terminal connector's size, like V1.
                        SetDuctSizeFromConnector(res.Connector, V2, false);

                        rotate.MovePiping(V1);
                        rotate.MovePiping(V2);


                        // V1 is listed as the branch duct, while the third section point is V2's
                        // midpoint.
                        HYPiping<Duct> hyduct2 = new HYPiping<Duct>(V2);
                        IList<Duct> lstDuct = new List<Duct>();
                        lstDuct.Add(duct);
                        lstDuct.Add(duct);
                        lstDuct.Add(V1);
                        IList<XYZ> lstSectionPt = new List<XYZ>();
                        lstSectionPt.Add((hyduct.StartConnector.Origin.Add(hyduct.EndConnector.Origin)) / 2);
                        lstSectionPt.Add((hyduct.StartConnector.Origin.Add(hyduct.EndConnector.Origin)) / 2);
                        lstSectionPt.Add((hyduct2.StartConnector.Origin.Add(hyduct2.EndConnector.Origin)) / 2);
                        List<string> lstMenu = new List<string>();

                        if (hyduct.Shape == ConnectorSharp.Round)
                        {
                            lstMenu.Add(StringConstDefine.LBL_NEW_TEE);
                            lstMenu.Add(StringConstDefine.LBL_NEW_LateralTEE);
                            lstMenu.Add(StringConstDefine.LBL_NEW_VERTICALTEE);
                        }
                        else if (hyduct.Shape == ConnectorSharp.Rect)
                        {
                            lstMenu.Add(StringConstDefine.LBL_NEW_YTEE);
                            lstMenu.Add(StringConstDefine.LBL_NEW_YTEETOP);
                            lstMenu.Add(StringConstDefine.LBL_NEW_YTEEBOTTOM);
                        }
                        else
                        {
                            throw new Exception(StringConstDefine.MSG_PARA_INVALID);
                        }

                        NewTeeFittingT(lstDuct, lstSectionPt, lstMenu, ref connMSG);

                        if (string.IsNullOrEmpty(connMSG))
                        {
                            ret = true;
                        }
                        else
                        {
                            ret = false;
                        }

                        // The transition below is still built when the tee failed; with ret false
                        // the whole sub-transaction is rolled back anyway.
                        doc.Regenerate();

                        HYPiping<Duct> hyduct1 = new HYPiping<Duct>(V1);

                        // Joins V1 and V2 through their connectors nearest offsetP.
                        doc.Create.NewTransitionFitting(hyduct1.GetCloseConnector(offsetP), hyduct2.GetCloseConnector(offsetP));
                        doc.Regenerate();
                    }
                    else if (res.PositionType == 25)
                    {
                        // As in case 24, V1 runs from half a diameter in front of the axis point
                        // to the terminal.
                        XYZ offsetP = res.PointOnDuct - (hyduct.GetWeightOrDiameter() / 2 * res.Connector.CoordinateSystem.BasisZ);
                        XYZ offsetV = res.Connector.Origin;
                        V1 = HYRevitTools.NewDuct(hyduct.Piping, offsetP, offsetV);
                        SetDuctSizeFromConnector(res.Connector, V1, false);
                        doc.DeleteElement(res.ConnDuct);
                        ConnectNearConnector(res.Connector, V1);

                        // Here V2 instead rises or drops half a diameter from the axis point
                        // toward PointOnFace, the terminal's level.
                        XYZ offsetP2 = res.PointOnDuct - (hyduct.GetWeightOrDiameter() / 2 * res.PointOnFace.Subtract(res.PointOnDuct).Normalize());
                        V2 = HYRevitTools.NewDuct(hyduct.Piping, res.PointOnDuct, offsetP2);
                        SetDuctSizeFromConnector(res.Connector, V2, false);

                        rotate.MovePiping(V1);
                        rotate.MovePiping(V2);
                        HYPiping<Duct> hyduct2 = new HYPiping<Duct>(V2);
                        IList<Duct> lstDuct = new List<Duct>();
                        lstDuct.Add(duct);
                        lstDuct.Add(duct);
                        lstDuct.Add(V1);
                        IList<XYZ> lstSectionPt = new List<XYZ>();
                        lstSectionPt.Add((hyduct.StartConnector.Origin.Add(hyduct.EndConnector.Origin)) / 2);
                        lstSectionPt.Add((hyduct.StartConnector.Origin.Add(hyduct.EndConnector.Origin)) / 2);
                        lstSectionPt.Add((hyduct2.StartConnector.Origin.Add(hyduct2.EndConnector.Origin)) / 2);
                        List<string> lstMenu = new List<string>();

                        if (hyduct.Shape == ConnectorSharp.Round)
                        {
                            lstMenu.Add(StringConstDefine.LBL_NEW_TEE);
                            lstMenu.Add(StringConstDefine.LBL_NEW_LateralTEE);
                            lstMenu.Add(StringConstDefine.LBL_NEW_VERTICALTEE);
                        }
                        else if (hyduct.Shape == ConnectorSharp.Rect)
                        {
                            lstMenu.Add(StringConstDefine.LBL_NEW_YTEE);
                            lstMenu.Add(StringConstDefine.LBL_NEW_YTEETOP);
                            lstMenu.Add(StringConstDefine.LBL_NEW_YTEEBOTTOM);
                        }
                        else
                        {
                            throw new Exception(StringConstDefine.MSG_PARA_INVALID);
                        }

                        // Uses NewTeeFittingHT instead of NewTeeFittingT; its outcome is read from
                        // connMSG the same way.
                        NewTeeFittingHT(lstDuct, lstSectionPt, lstMenu, ref connMSG);

                        if (string.IsNullOrEmpty(connMSG))
                        {
                            ret = true;
                        }
                        else
                        {
                            ret = false;
                        }
                        doc.Regenerate();

                        HYPiping<Duct> hyduct1 = new HYPiping<Duct>(V1);


                        // V1 and V2 meet in an elbow through their connectors nearest offsetP.
                        doc.Create.NewElbowFitting(hyduct1.GetCloseConnector(offsetP), hyduct2.GetCloseConnector(offsetP));
                        doc.Regenerate();
                    }
                }
                else
                {
                    // Both terminals given, or terminal1 without an HVAC connector: nothing is
                    // built and finally rolls back the started sub-transaction.
                    return false;
                }

                // A failed tee sets ret to false and is not committed: the finally block rolls it
                // back with the stub and the branch.
                if (ret)
                {
                    sf.Commit();
                }
            }
            catch (Exception)
            {
                // Any exception, including the unsupported-shape one, yields false; the finally
                // block still runs and rolls back.
                ret = false;
                return ret;
            }
            finally
            {
                TransactionStatus ts = TransactionStatus.Uninitialized;
                ts = sf.GetStatus();

                // Covers every exit path: early returns, exceptions and a false ret all leave the
                // status uncommitted.
                if (TransactionStatus.Committed != ts)
                {
                    sf.RollBack();
                }
            }
            return ret;
        }

        #region 获取风管

        /// <summary>
        /// 获取风管类型的风口接管
        /// </summary>
        /// <param name="d">风管</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private FamilySymbol GetDuctFamilySymbol(Duct d)
        {
            // Stays null for any shape other than rectangular or round.
            FamilySymbol fs = null;
            HYPiping<Duct> hyDuct = new HYPiping<Duct>(d);

            // Whatever GetFamilySymbol writes here is not passed back to the caller.
            string DBLogMessage = "";
            ConnectDuctManage cdm = new ConnectDuctManage();
            
            // Rectangular ducts use the GENERIC_ORT_DUCTACC family and round ones
            // ROUND_FACE_DUCTACC.
            if (hyDuct.Shape == ConnectorSharp.Rect)
            {
                fs = cdm.GetFamilySymbol(FamilyConstDefine.GENERIC_ORT_DUCTACC, d.Document, ref DBLogMessage);
            }

            if (hyDuct.Shape == ConnectorSharp.Round)
            {
                fs = cdm.GetFamilySymbol(FamilyConstDefine.ROUND_FACE_DUCTACC, d.Document, ref DBLogMessage);
            }

            return fs;
        }

        #endregion


        /// <summary>
        /// 收集三通连接所需的风管、截面点和菜单
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CollectTeeFittingInputs(Duct d1, Duct d2, Duct d3, ref IList<Duct> lstDuct, ref IList<XYZ> lstPt, ref List<string> LstMenu, int sw = 0)
        {

            HYPiping<Duct> ductcenter = new HYPiping<Duct>(d1);
            HYPiping<Duct> ductV1 = new HYPiping<Duct>(d2);
            HYPiping<Duct> ductV2 = new HYPiping<Duct>(d3);

            // Always replaces the caller's list, with d1 first as the main duct, followed by d2
            // and d3.
            lstDuct = new List<Duct>();

            lstDuct.Add(d1);
            lstDuct.Add(d2);
            lstDuct.Add(d3);

            // Each section point is a duct's midpoint, listed in the same order as the ducts.
            lstPt = new List<XYZ>();
            lstPt.Add((ductcenter.StartConnector.Origin.Add(ductcenter.EndConnector.Origin)) / 2);
            lstPt.Add((ductV1.StartConnector.Origin.Add(ductV1.EndConnector.Origin)) / 2);
            lstPt.Add((ductV2.StartConnector.Origin.Add(ductV2.EndConnector.Origin)) / 2);



            // With sw == 1 a fresh menu is built that gets labels only for rectangular ducts, so a
            // round duct yields an empty list.
            if (sw == 1)
            {
                LstMenu = new List<string>();

                if (ductcenter.Shape == ConnectorSharp.Rect)
                {
                    LstMenu.Add(StringConstDefine.LBL_NEW_YTEE);
                    LstMenu.Add(StringConstDefine.LBL_NEW_YTEETOP);
                    LstMenu.Add(StringConstDefine.LBL_NEW_YTEEBOTTOM);
                }
            }
            else
            {
                // Default path: round labels are appended to the list the caller passed, so that
                // list must be non-null and keeps its existing entries.
                if (ductcenter.Shape == ConnectorSharp.Round)
                {
                    LstMenu.Add(StringConstDefine.LBL_NEW_TEE);
                    LstMenu.Add(StringConstDefine.LBL_NEW_LateralTEE);
                    LstMenu.Add(StringConstDefine.LBL_NEW_VERTICALTEE);
                }
                // Rectangular ducts get a fresh list that discards the caller's entries; other
                // shapes leave the caller's list unchanged.
                if (ductcenter.Shape == ConnectorSharp.Rect)
                {
                    LstMenu = new List<string>();

                    LstMenu.Add(StringConstDefine.LBL_NEW_YTEE);
                    LstMenu.Add(StringConstDefine.LBL_NEW_YTEETOP);
                    LstMenu.Add(StringConstDefine.LBL_NEW_YTEEBOTTOM);
                }
            }
        }


        /// <summary>
        /// 收集四通连接所需的风管、截面点和菜单
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CollectCrossFittingInputs(Duct d1, Duct d2, Duct d3, Duct d4, ref IList<Duct> lstDuct, ref IList<XYZ> lstPt, ref List<string> LstMenu, int sw = 0)
        {
            HYPiping<Duct> ductcenter = new HYPiping<Duct>(d1);
            HYPiping<Duct> ductV1 = new HYPiping<Duct>(d2);
            HYPiping<Duct> ductV2 = new HYPiping<Duct>(d3);
            HYPiping<Duct> ductV3 = new HYPiping<Duct>(d4);

            // Four ducts with d1 as the main one, each paired with its midpoint as the section
            // point.
            lstDuct = new List<Duct>();

            lstDuct.Add(d1);
            lstDuct.Add(d2);
            lstDuct.Add(d3);
            lstDuct.Add(d4);

            lstPt = new List<XYZ>();
            lstPt.Add((ductcenter.StartConnector.Origin.Add(ductcenter.EndConnector.Origin)) / 2);
            lstPt.Add((ductV1.StartConnector.Origin.Add(ductV1.EndConnector.Origin)) / 2);
            lstPt.Add((ductV2.StartConnector.Origin.Add(ductV2.EndConnector.Origin)) / 2);
            lstPt.Add((ductV3.StartConnector.Origin.Add(ductV3.EndConnector.Origin)) / 2);

            // With sw == 1 the menu is always a fresh list, filled with the round or rectangular
            // tee labels by shape and left empty for other shapes.
            if (sw == 1)
            {
                LstMenu = new List<string>();
                if (ductcenter.Shape == ConnectorSharp.Round)
                {

                    LstMenu.Add(StringConstDefine.LBL_NEW_TEE);
                    LstMenu.Add(StringConstDefine.LBL_NEW_LateralTEE);
                    LstMenu.Add(StringConstDefine.LBL_NEW_VERTICALTEE);
                }
                if (ductcenter.Shape == ConnectorSharp.Rect)
                {
                    LstMenu.Add(StringConstDefine.LBL_NEW_YTEE);
                    LstMenu.Add(StringConstDefine.LBL_NEW_YTEETOP);
                    LstMenu.Add(StringConstDefine.LBL_NEW_YTEEBOTTOM);
                }
                return;
            }
            else
            {
                // Otherwise it behaves like the tee helper: round labels append to the caller's
                // list, which must be non-null, and rectangular labels replace it.
                if (ductcenter.Shape == ConnectorSharp.Round)
                {
                    LstMenu.Add(StringConstDefine.LBL_NEW_TEE);
                    LstMenu.Add(StringConstDefine.LBL_NEW_LateralTEE);
                    LstMenu.Add(StringConstDefine.LBL_NEW_VERTICALTEE);
                }
                if (ductcenter.Shape == ConnectorSharp.Rect)
                {
                    LstMenu = new List<string>();

                    LstMenu.Add(StringConstDefine.LBL_NEW_YTEE);
                    LstMenu.Add(StringConstDefine.LBL_NEW_YTEETOP);
                    LstMenu.Add(StringConstDefine.LBL_NEW_YTEEBOTTOM);
                }
            }

        }
    }


}
