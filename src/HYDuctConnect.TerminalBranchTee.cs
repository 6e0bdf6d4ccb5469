/*
 * Joins an existing duct to an air terminal inside one Revit SubTransaction, so a failure undoes
 * every element the method creates. The terminal is first re-placed against the duct. Its
 * connection axis is then intersected with the duct's centerline. If the two lines meet, the duct
 * is split at that point and a tee feeds a branch running to the terminal. If they do not meet,
 * GetIntersectionPoints supplies a two-point route built from two new ducts joined by elbows, plus
 * a tee when it reports n == 1. Rectangular ducts feeding round terminals get an extra
 * rectangular-to-round transition fitting.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using WelviVio.Public;
using WelviVio.Revit;
using WelviVio.Revit.HVAC;
using WelviVio.Revit.RevitExtension;
using WelviVio.Revit.RevitUI;

namespace WelviVio.HVAC
{
/// <summary>
/// 风去与其他构建连接类
/// </summary>
public partial class HYDuctConnect
{

    #region 风口

    /// <summary>
    /// 连接风口---三通
    /// </summary>
    /// <param name="duct"></param>
    /// <param name="airTerminal"></param>
    /// <param name="connMSG"></param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ConnectAirTerminalByTee(Duct duct, FamilyInstance airTerminal, XYZ globalPoint, ref string connMSG, int alignType, bool beFlex = false)
    {
        // Stays false unless every step up to the commit succeeds; any exception leaves it false
        // and the sub-transaction is rolled back.
        bool result = false;
        // Cleared on entry so that the only text left in it is what the tee-building helpers write
        // during this call.
        connMSG = string.Empty;

        // 需要返回的新风管，对角线那段新风管
        Duct returnDuct = null;

        // Every new duct and fitting below is created in the same document as the input duct, and
        // activeDoc later refers to the same object.
        Document doc = duct.Document;

        // 开启子事务
        SubTransaction trans = new SubTransaction(doc);
        // Everything from here runs inside the sub-transaction; the finally block rolls it back
        // whenever Commit has not been reached.
        try
        {
            // Revit only lets a SubTransaction start while an outer Transaction is open, so
            // callers must already hold one.
            trans.Start();
            // 1.先判断风口的方向
            Connector terminalConnect = GetValidConnector(airTerminal);
            // The wrapper is captured before the terminal moves. If CheckDuctCoverTerminalEx
            // accepts the pair, a side-facing terminal keeps its connector XY but takes the height
            // of the duct's start connector. A non-side terminal keeps its height but slides onto
            // the foot of the perpendicular from its connector to the duct centerline.
            HYPiping<Duct> oldDuct = new HYPiping<Duct>(duct);
            // 1.1根据风口朝向，处理风口族形状概感度
            // 如果是侧风口 则定位点为从上往下投影在原始风管中心线上的投影点
            if (CheckTerminalIsSide(terminalConnect) && CheckDuctCoverTerminalEx(duct, airTerminal))
            {
                ((LocationPoint)airTerminal.Location).Point = new XYZ(terminalConnect.Origin.X, terminalConnect.Origin.Y, oldDuct.StartConnector.Origin.Z);
            }
            else if (!CheckTerminalIsSide(terminalConnect) && CheckDuctCoverTerminalEx(duct, airTerminal))
            {
                // 2. 向上风口的方向投影到原始风管方向的定位点
                // 2.1投影方向与原始风道成垂直的关系 ，重新设置风口族定位标记点

                IntersectionResult projMidPoint = oldDuct.StartConnector.Origin.HYGetBound(oldDuct.EndConnector.Origin).Project(terminalConnect.Origin);
                ((LocationPoint)airTerminal.Location).Point = new XYZ(projMidPoint.XYZPoint.X, projMidPoint.XYZPoint.Y, terminalConnect.Origin.Z);
            }

            // 包含新风口并基于风口四个点生成一条线段

            List<XYZ> listPoint04 = new List<XYZ>();
            // The connector origin and its offset point define the terminal's connection axis,
            // which is then intersected with the duct.
            listPoint04.Add(terminalConnect.Origin); // 风口的起点
            listPoint04.Add(GetConnectorOffsetPoint(terminalConnect)); // 风口的终点


            // 基于2个点生成一个线段
            Curve terminalCurve = listPoint04[0].HYGetBound(listPoint04[1]);
            // 原始风管生成建立线段
            Curve oldDuctCenter = oldDuct.StartConnector.Origin.HYGetBound(oldDuct.EndConnector.Origin);
            // Both curves become infinite lines, so IntersectCurves tests the axes rather than the
            // short segments. An axis that meets the duct's line beyond the duct's ends still
            // yields a point.
            terminalCurve.MakeUnbound();
            oldDuctCenter.MakeUnbound();

            // 创建风管集合
            IList<Duct> listDuct = new List<Duct>();
            // 原始新风管名称
            string ductName = "";

            // 需要类型的点
            IList<XYZ> listExceptPoint = new List<XYZ>();

            // 计算连接点
            XYZ connPoint = IntersectCurves(terminalCurve, oldDuctCenter);




            HYRotateFamilyInstance rotateFam = new HYRotateFamilyInstance();
            ConnectDuctsByFitting connDucTFitting = new ConnectDuctsByFitting();

            // Read from the original duct before any split. "圆形" selects the round tee routine and
            // "矩形" the rectangular one; any other name throws, and the catch rolls everything
            // back.
            string oldShapeName = HYRevitTools.GetConnectorSharpName(oldDuct.StartConnector.Connector);

            // A crossing point means the branch can leave the duct at a right angle from one spot.
            // With no crossing, the else branch builds an offset route through
            // GetIntersectionPoints.
            if (connPoint != null)
            {
                //1. 创建主风管
                var eachDuctConnector = new ConnectHelper().GetDuctConnector(duct)[0]; //使用老风管判断形状

                Document activeDoc = doc;


                Connector lastDuctConnector = null;
                Connector conncetorMax = null;
                FamilySymbol familySymbol = null;

                ConnectDuctManage connDuctManage = new ConnectDuctManage();

                // Evaluated once, before any geometry changes, and read again only at the
                // vertical-duct step after the tee is built.
                bool bigerThanOldDuct = CheckTerminalSizeBiggerThanDuctSize(duct, airTerminal);

                // 方风管连接圆形风口
                if (eachDuctConnector.Shape == ConnectorProfileType.Rectangular && terminalConnect.Shape == ConnectorProfileType.Round)
                {

                    Duct originalDuct = null;
                    Duct newVerticalDuct = null;

                    // Same size test as above, so familySymbol is always set on the path that
                    // later uses it at the oversized vertical duct. The family name depends on the
                    // shape of the connector returned by GetElementConnector.
                    if (CheckTerminalSizeBiggerThanDuctSize(duct, airTerminal))
                    {
                        string typeName1 = null;
                        Connector terminalConnect1 = HYRevitTools.GetElementConnector(Domain.DomainHvac, airTerminal);
                        if (terminalConnect1.Shape == ConnectorProfileType.Rectangular)
                        {
                            // tee With flange
                            familySymbol = connDuctManage.GetFamilySymbol("ST-TEEWfl-Y-R", activeDoc, ref typeName1);
                        }
                        else
                        {
                            // tee With flange
                            familySymbol = connDuctManage.GetFamilySymbol("ST-TEEWfl-Y-RS", activeDoc, ref typeName1);
                        }

                        // Dividing by 304.8 turns millimetres into Revit's internal feet: 2000 /
                        // 304.8 ≈ 6.562 ft. Subtracting BasisZ places the point 2000 mm behind the
                        // terminal connector, opposite the way it faces.
                        XYZ newDuctPoint1 = terminalConnect.Origin - terminalConnect1.CoordinateSystem.BasisZ * 2000 / 304.8;

                        // 圆边风管连接圆风口
                        originalDuct = HYRevitTools.NewDuct(oldDuct.Piping, connPoint, newDuctPoint1);
                        HYPiping<Duct> ductTeeOld = new HYPiping<Duct>(originalDuct);
                        doc.Regenerate();
                        DuctSetParameter(duct, originalDuct);
                        // isDefault is a member of this class. When it is false, the flanged
                        // family becomes the first transition type on both ducts, so transition
                        // fittings created later use it.
                        if (!isDefault)
                        {
                            familySymbol.Activate();
                            ductTeeOld.ChangeFirstTransition(familySymbol);
                            oldDuct.ChangeFirstTransition(familySymbol);
                            doc.Regenerate();
                        }

                        // point9 and point10 lie 4000 and 6000 mm behind the connector, giving a
                        // 2000 mm duct separated from originalDuct by a 2000 mm gap. Both ducts
                        // exist only so a transition fitting can be generated between them, and
                        // both are deleted once the tee exists.
                        XYZ point9 = terminalConnect.Origin - terminalConnect1.CoordinateSystem.BasisZ * 4000 / 304.8;

                        XYZ point10 = terminalConnect.Origin - terminalConnect1.CoordinateSystem.BasisZ * 6000 / 304.8;


                        newVerticalDuct = CreateDuctByShape(oldDuct.Piping, terminalConnect.Shape, point9, point10);



                        DuctSetParameter(duct, newVerticalDuct);
                        HYPiping<Duct> ductTeeOld1 = new HYPiping<Duct>(newVerticalDuct);

                        IList<Connector> allConnector = new List<Connector>();
                        // The first two returned connectors are used as the ends of the
                        // transition, so the helper must return at least two.
                        allConnector = ductTeeOld.GetAppropriateConnector(newVerticalDuct);


                        // If this family cannot be loaded, teeSymbol is null and the transition
                        // uses whatever transition type the ducts already have.
                        FamilySymbol teeSymbol = connDuctManage.GetFamilySymbol("TZD-TEEW40-Y-P", activeDoc, ref typeName1);
                        if (teeSymbol != null)
                        {
                            teeSymbol.Activate();
                            ductTeeOld.ChangeFirstTYDF(teeSymbol);
                            ductTeeOld1.ChangeFirstTYDF(teeSymbol);
                            doc.Regenerate();
                        }
                        // The transition between the two temporary ducts is the
                        // rectangular-to-round piece kept in the final layout; only the ducts on
                        // either side of it are deleted later.
                        FamilyInstance newTee = activeDoc.Create.NewTransitionFitting(allConnector[0], allConnector[1]);
                        doc.Regenerate();


                        List<Connector> connectors = HYRevitTools.GetElementAllConnector(newTee);
                        // Records the last rectangular and the last round connector of the new
                        // fitting. If the fitting had neither shape, both stay null, the later
                        // ConnectTo throws, and the catch returns false after rollback.
                        foreach (Connector connector in connectors)
                        {
                            if (connector.Shape == ConnectorProfileType.Rectangular)
                            {
                                lastDuctConnector = connector;
                                continue;
                            }
                            else if (connector.Shape == ConnectorProfileType.Round)
                            {
                                conncetorMax = connector;
                                continue;
                            }
                        }
                    }
                    else
                    {
                        // On the non-oversized path the terminal's own connector supplies the
                        // direction, again 2000 mm behind it.
                        XYZ newDuctPoint = terminalConnect.Origin - terminalConnect.CoordinateSystem.BasisZ * 2000 / 304.8;
                        // 圆边风管连接圆风口
                        originalDuct = HYRevitTools.NewDuct(oldDuct.Piping, connPoint, newDuctPoint);

                        doc.Regenerate();
                        // The temporary duct takes the terminal connector's size, so the generated
                        // transition fits the terminal rather than the main duct.
                        SetDuctSizeFromConnector(terminalConnect, originalDuct, false);

                        // Same 4000 mm and 6000 mm offsets as the oversized path, giving an
                        // isolated 2000 mm temporary duct.
                        XYZ point9 = terminalConnect.Origin - terminalConnect.CoordinateSystem.BasisZ * 4000 / 304.8;
                        XYZ point10 = terminalConnect.Origin - terminalConnect.CoordinateSystem.BasisZ * 6000 / 304.8;



                        newVerticalDuct = CreateDuctByShape(oldDuct.Piping, terminalConnect.Shape, point9, point10);


                        doc.Regenerate();
                        SetDuctSizeFromConnector(terminalConnect, newVerticalDuct, false);
                        HYPiping<Duct> ductTeeOld = new HYPiping<Duct>(originalDuct);
                        HYPiping<Duct> ductTeeOld1 = new HYPiping<Duct>(newVerticalDuct);
                        IList<Connector> allConnector = new List<Connector>();
                        allConnector = ductTeeOld.GetAppropriateConnector(newVerticalDuct);

                        //圆风管连接方风口---4个连接件的风管
                        string typeName1 = null;
                        FamilySymbol teeSymbol = connDuctManage.GetFamilySymbol("TZD-TEEW40-Y-P", activeDoc, ref typeName1);
                        if (teeSymbol != null)
                        {
                            teeSymbol.Activate();
                            ductTeeOld.ChangeFirstTYDF(teeSymbol);
                            ductTeeOld1.ChangeFirstTYDF(teeSymbol);
                            doc.Regenerate();
                        }
                        FamilyInstance newTee = activeDoc.Create.NewTransitionFitting(allConnector[0], allConnector[1]);
                        doc.Regenerate();

                        List<Connector> connectors = HYRevitTools.GetElementAllConnector(newTee);
                        foreach (Connector connector in connectors)
                        {
                            if (connector.Shape == ConnectorProfileType.Rectangular)
                            {
                                lastDuctConnector = connector;
                                continue;
                            }
                            else if (connector.Shape == ConnectorProfileType.Round)
                            {
                                conncetorMax = connector;
                                continue;
                            }
                        }
                    }



                    //3. 水平风管与竖直风管连接
                    HYPiping<Duct> ducttee = new HYPiping<Duct>(originalDuct);
                    // originalDuct is rotated against the main duct and terminal before the split,
                    // so the branch has its final orientation when the tee routine reads its
                    // midpoint.
                    RotateRiserDuct(oldDuct, ducttee, terminalConnect);

                    // 4.执行打断 单个风管，用主风管打断，需要正视的连接点

                    IList<Duct> splitPipings = oldDuct.Separate(connPoint);

                    // Regeneration makes the split segments' geometry current before they are
                    // moved and ordered. If Separate returned null, this block is skipped and the
                    // transaction still commits whatever was built so far.
                    doc.Regenerate();
                    // 5. 执行移动
                    if (splitPipings != null)
                    {
                        rotateFam.MovePiping(splitPipings[0]);
                        rotateFam.MovePiping(splitPipings[1]);
                        listDuct = new List<Duct>();
                        listExceptPoint = new List<XYZ>();


                        // After ordering against globalPoint, indexes 0 and 1 are the two halves
                        // and index 2 is the branch. Index 0 replaces oldDuct as the main duct
                        // from here on.
                        listDuct = OrderSplitDucts(splitPipings, globalPoint); //0，1是原有的新老风管，2是对角线新风管
                        listDuct.Add(originalDuct); // 包含两根新风管

                        ductName = "";

                        oldDuct = new HYPiping<Duct>(listDuct[0]);

                        // Each entry is the midpoint of a duct's curve, e.g. ends (0,0,0) and
                        // (10,0,0) give (5,0,0). The three midpoints follow the same order as
                        // listDuct.
                        listExceptPoint.Add((HYRevitTools.GetElementCurve(listDuct[0], 0) + HYRevitTools.GetElementCurve(listDuct[0], 1)) / 2);
                        listExceptPoint.Add((HYRevitTools.GetElementCurve(listDuct[1], 0) + HYRevitTools.GetElementCurve(listDuct[1], 1)) / 2);
                        listExceptPoint.Add((HYRevitTools.GetElementCurve(listDuct[2], 0) + HYRevitTools.GetElementCurve(listDuct[2], 1)) / 2);

                        FamilyInstance tee = null;

                        // Round main ducts go through the angle-tee helper, which hands back the
                        // tee. Rectangular mains use the HT tee when the branch is a riser and the
                        // T tee otherwise.
                        if (oldShapeName == "圆形")
                        {
                            connDucTFitting.IsConnecteddByRoundAngleTee(listDuct, listExceptPoint, ductName, ref connMSG, ref tee, alignType, isDefault);
                        }

                        else if (oldShapeName == "矩形")
                        {
                            ductName = AngleFittingOption.Teename_HT; // 修改成HT三通
                                                                      // 上下水平矩形风管转换
                                                                      // 分割后的矩形新风管必须是垂直风管
                            if (HYRevitTools.IsRiserDuct(originalDuct)) // 执行上下水平方管转换
                            {
                                tee = NewTeeFittingHT(listDuct, listExceptPoint, ductName, ref connMSG);
                            }
                            else
                            {
                                tee = NewTeeFittingT(listDuct, listExceptPoint, ductName, ref connMSG);
                            }
                        }
                        else
                        {
                            // Thrown for any connector shape name other than the two above; the
                            // catch turns it into a false result with full rollback.
                            throw new Exception("连接对象不是风管，请确认！");
                        }

                        // Deleting the branch duct frees the tee's branch connector, which the
                        // loop below then finds as the tee's first unconnected connector.
                        activeDoc.Delete(originalDuct.Id);
                        activeDoc.Delete(newVerticalDuct.Id);


                        // 连接新风管
                        List<Connector> allConnector = HYRevitTools.GetElementAllConnector(tee);
                        Connector connector1 = null;
                        // Only the first unconnected connector is taken. The tee's main-run ends
                        // are attached to the split halves, so this is expected to be the branch
                        // opening.
                        foreach (Connector connector in allConnector)
                        {
                            if (connector.IsConnected == false)
                            {
                                connector1 = connector;
                                break;
                            }
                        }
                        if (connector1 != null)
                        {
                            // Attaches the rectangular side of the kept transition directly to the
                            // tee, with no duct between them.
                            lastDuctConnector.ConnectTo(connector1);
                        }


                        ((LocationPoint)tee.Location).Point = new XYZ(connPoint.X, connPoint.Y, ((LocationPoint)tee.Location).Point.Z);

                        // Without beFlex, a plain duct of the terminal's shape is drawn from the
                        // transition's round end up to the terminal connector.
                        if (!beFlex)
                        {
                            // 创建竖直管道
                            originalDuct = CreateDuctByShape(oldDuct.Piping, terminalConnect.Shape, conncetorMax.Origin, terminalConnect.Origin);

                            //个性化设计,关闭竖直风管字典默认值
                            if (bigerThanOldDuct)
                            {
                                // Parameters come from the first split half, because the input
                                // duct was split and no longer spans the whole run.
                                DuctSetParameter(splitPipings[0], originalDuct);
                                doc.Regenerate();


                                Connector connectorOld5 = new HYPiping<Duct>(originalDuct).GetCloseConnector(conncetorMax.Origin);
                                // Only X and Y are snapped onto the round end. The duct keeps its
                                // own height at that end before the connectors are joined.
                                connectorOld5.Origin = new XYZ(conncetorMax.Origin.X, conncetorMax.Origin.Y, connectorOld5.Origin.Z);

                                connectorOld5.ConnectTo(conncetorMax);
                                doc.Regenerate();


                                HYPiping<Duct> newDuctChange = new HYPiping<Duct>(originalDuct);

                                Connector connMax = newDuctChange.GetCloseConnector(terminalConnect.Origin);
                                doc.Regenerate();
                                XYZ cacheCenter = terminalConnect.Origin;
                                // 矩形连接矩形风管（大变小）的族
                                familySymbol.Activate();
                                // familySymbol was set on the oversized path earlier, so
                                // activating it here matches the flanged family chosen by the
                                // terminal connector's shape.
                                newDuctChange.ChangeFirstTransition(familySymbol);
                                doc.Regenerate();

                                // A second transition joins the top of the vertical duct to the
                                // terminal. Its type is forced to familySymbol whether or not
                                // isDefault changed the duct's transition type.
                                FamilyInstance teeTransConector = activeDoc.Create.NewTransitionFitting(connMax, terminalConnect);
                                if (teeTransConector != null)
                                {
                                    teeTransConector.Symbol = familySymbol;
                                    Parameter paramater = teeTransConector.GetParameter("最小Inches2d");
                                    if (!paramater.IsReadOnly)
                                    {
                                        // The same fixed value is written to 最小Inches2d on both
                                        // oversized transition paths, and only when the parameter
                                        // is writable.
                                        paramater.Set(0.1443569553805774);
                                    }
                                }
                                doc.Regenerate();

                                // 移动风口
                                (airTerminal.Location as LocationPoint).Point = cacheCenter;

                            }
                            else
                            {
                                //创建竖直风管
                                SetDuctSizeFromConnector(terminalConnect, originalDuct, false);
                                // For a terminal no larger than the duct, the vertical duct
                                // matches the terminal. It is rotated and connected at both ends
                                // with no extra fitting.
                                doc.Regenerate();
                                HYPiping<Duct> PipingChange = new HYPiping<Duct>(originalDuct);

                                // 连接3个项目的集合
                                RotateRiserDuct(oldDuct, PipingChange, terminalConnect);

                                // Connector ends are picked by proximity: the end nearest the
                                // terminal goes to the terminal, and the end nearest the round
                                // transition end goes to that fitting.
                                PipingChange.GetCloseConnector(terminalConnect.Origin).ConnectTo(terminalConnect);

                                PipingChange.GetCloseConnector(conncetorMax.Origin).ConnectTo(conncetorMax);
                            }
                        }
                        else //天正过模出来的风管，是可以随意旋转的，可把所有的连接件都汇总到竖直风管的一端上
                        {
                            // cacheCenter holds the terminal connector's position before
                            // CreateTransitionDuct runs; it is written back to the terminal's
                            // location once the duct is connected.
                            XYZ cacheCenter = terminalConnect.Origin;
                            // With beFlex, CreateTransitionDuct builds the link from the
                            // transition's round end to the terminal. Adding it to listDuct only
                            // records it, because the tee has already been built.
                            originalDuct = CreateTransitionDuct(activeDoc, conncetorMax.Origin, terminalConnect, oldDuct);
                            listDuct.Add(originalDuct);

                            doc.Regenerate();

                            // 垂直方向风管连接横向风管
                            Connector verticalDuctConnect = new HYPiping<Duct>(originalDuct).GetCloseConnector(conncetorMax.Origin);
                            // Same XY snap as the non-beFlex oversized path, so the duct end sits
                            // directly over the round transition end before connecting.
                            verticalDuctConnect.Origin = new XYZ(conncetorMax.Origin.X, conncetorMax.Origin.Y, verticalDuctConnect.Origin.Z);
                            verticalDuctConnect.ConnectTo(conncetorMax);


                            doc.Regenerate();
                            (airTerminal.Location as LocationPoint).Point = cacheCenter;

                        }
                        doc.Regenerate();
                    }
                }
                else
                {
                    Duct newDuct = null;
                    // For any duct and terminal pair other than a rectangular duct with a round
                    // terminal, a single branch duct runs from the crossing point to the terminal,
                    // with no intermediate transition.
                    if (!beFlex)
                    {
                        // Oversized terminals get a flanged transition between the branch duct and
                        // the terminal instead of a direct connection.
                        if (CheckTerminalSizeBiggerThanDuctSize(duct, airTerminal))
                        {
                            Connector terminalConnect1 = HYRevitTools.GetElementConnector(Domain.DomainHvac, airTerminal);
                            if (terminalConnect1.Shape == ConnectorProfileType.Rectangular)
                            {
                                string typeName1 = null;
                                familySymbol = connDuctManage.GetFamilySymbol("ST-TEEWfl-Y-R", activeDoc, ref typeName1);
                            }
                            else
                            {
                                string typeName1 = null;
                                familySymbol = connDuctManage.GetFamilySymbol("ST-TEEWfl-Y-RS", activeDoc, ref typeName1);
                            }
                            // Unlike the temporary ducts above, this point lies 100 mm in front of
                            // the connector along BasisZ: 100 / 304.8 ≈ 0.328 ft.
                            XYZ newDuctPoint = terminalConnect.Origin + terminalConnect1.CoordinateSystem.BasisZ * 100 / 304.8;
                            newDuct = HYRevitTools.NewDuct(oldDuct.Piping, connPoint, newDuctPoint);
                            doc.Regenerate();
                            DuctSetParameter(duct, newDuct);
                            HYPiping<Duct> newDuctChange = new HYPiping<Duct>(newDuct);
                            doc.Regenerate();
                            Connector connMax = newDuctChange.GetCloseConnector(terminalConnect1.Origin);
                            doc.Regenerate();
                            XYZ cacheCenter = terminalConnect1.Origin;
                            // The transition type is swapped only when isDefault is false.
                            // Otherwise the project's current transition type is used for the
                            // fitting below.
                            if (!isDefault)
                            {
                                familySymbol.Activate();
                                newDuctChange.ChangeFirstTransition(familySymbol);
                                oldDuct.ChangeFirstTransition(familySymbol);
                                doc.Regenerate();
                            }
                            // Uses the branch duct end nearest the terminal connector. If the
                            // creation returns null, the parameter step is skipped and the
                            // terminal is still moved back.
                            FamilyInstance teeTransConector = activeDoc.Create.NewTransitionFitting(connMax, terminalConnect1);
                            if (teeTransConector != null)
                            {
                                Parameter paramater = teeTransConector.GetParameter("最小Inches2d");
                                if (paramater != null && !paramater.IsReadOnly)
                                {
                                    paramater.Set(0.1443569553805774);
                                }
                            }
                            doc.Regenerate();

                            // 移动风口
                            (airTerminal.Location as LocationPoint).Point = cacheCenter;
                        }
                        else
                        {
                            // A terminal no larger than the duct gets a branch duct ending exactly
                            // at its connector, sized to that connector.
                            newDuct = HYRevitTools.NewDuct(oldDuct.Piping, connPoint, terminalConnect.Origin);
                            doc.Regenerate();
                            SetDuctSizeFromConnector(terminalConnect, newDuct, false);
                        }
                    }
                    else
                    {
                        // With beFlex, CreateTransitionDuct replaces both the plain and the
                        // oversized duct creation above.
                        newDuct = CreateTransitionDuct(activeDoc, connPoint, terminalConnect, oldDuct);
                    }

                    HYPiping<Duct> newPiping = new HYPiping<Duct>(newDuct);
                    // The branch is rotated before it is connected, so the end chosen by
                    // GetCloseConnector is the one nearest the terminal after rotation.
                    RotateRiserDuct(oldDuct, newPiping, terminalConnect);
                    Connector pipingConnector = newPiping.GetCloseConnector(terminalConnect.Origin);
                    // Oversized terminals were already joined through the transition fitting, so
                    // only smaller terminals are connected here.
                    if (!CheckTerminalSizeBiggerThanDuctSize(duct, airTerminal)) //可以直接连接
                    {
                        pipingConnector.ConnectTo(terminalConnect);
                    }

                    // Splitting happens after the branch exists, because the tee helpers need both
                    // halves and the branch in listDuct.
                    IList<Duct> splitPipings = oldDuct.Separate(connPoint);
                    doc.Regenerate();
                    if (splitPipings != null)
                    {
                        rotateFam.MovePiping(splitPipings[0]);
                        rotateFam.MovePiping(splitPipings[1]);
                        listDuct = new List<Duct>();
                        listExceptPoint = new List<XYZ>();


                        listDuct = OrderSplitDucts(splitPipings, globalPoint); //0，1是原有的新老风管，2是对角线新风管
                        listDuct.Add(newDuct);

                        ductName = "";

                        oldDuct = new HYPiping<Duct>(listDuct[0]);

                        listExceptPoint.Add((HYRevitTools.GetElementCurve(listDuct[0], 0) + HYRevitTools.GetElementCurve(listDuct[0], 1)) / 2);
                        listExceptPoint.Add((HYRevitTools.GetElementCurve(listDuct[1], 0) + HYRevitTools.GetElementCurve(listDuct[1], 1)) / 2);
                        listExceptPoint.Add((HYRevitTools.GetElementCurve(listDuct[2], 0) + HYRevitTools.GetElementCurve(listDuct[2], 1)) / 2);

                        if (oldShapeName == "圆形")
                        {
                            // The tee returned by this helper is not kept on this path, and
                            // isDefault is passed as false regardless of the member's value.
                            connDucTFitting.IsConnecteddByRoundAngleTee(listDuct, listExceptPoint, ductName, ref connMSG, alignType, false);
                        }
                        else if (oldShapeName == "矩形")
                        {
                            ductName = AngleFittingOption.Teename_HT;
                            // The choice between HT and T depends on whether the new branch is a
                            // riser.
                            if (HYRevitTools.IsRiserDuct(newDuct))
                            {
                                NewTeeFittingHT(listDuct, listExceptPoint, ductName, ref connMSG, false);
                            }
                            else
                            {
                                NewTeeFittingT(listDuct, listExceptPoint, ductName, ref connMSG);
                            }
                        }
                        else
                        {
                            throw new Exception("连接对象不是风管，请确认！");
                        }
                        // Regeneration runs only after a successful split; when Separate returns
                        // null, the branch stays connected to the unsplit duct.
                        doc.Regenerate();
                    }
                }
            }
            else
            {
                // 水平管道长度
                int n = 1;
                // n is set by GetHorDuctEndPoint. Only n == 1 splits the main duct at norPoint1[0]
                // and builds a tee; any other value joins the run to the old duct and the riser
                // with elbows.
                IList<XYZ> norPoint1 = GetIntersectionPoints(listPoint04[0], listPoint04[1], oldDuct, ref n);
                // 创建风管造型对象 定义两根新风管
                Duct newDuct1 = null;
                // CreateConnectedDucts fills newDuct1 and newDuct2. Later code treats newDuct1 as
                // the part meeting the terminal and newDuct2 as the run from norPoint1[0] toward
                // norPoint1[1].
                Duct newDuct2 = null;

                //创建主风管(根据老风管与风口状态创建新风管)
                var eachDuctConnector = new ConnectHelper().GetDuctConnector(duct)[0];

                Connector lastDuctConnector2 = null;
                Connector conncetorMax2 = null;

                // Decides whether the short stub at the split point takes the main duct's size or
                // the terminal's size.
                bool bigerThanOldDuct2 = CheckTerminalSizeBiggerThanDuctSize(duct, airTerminal);

                // isReplace is 1 for beFlex and 0 otherwise. With 1, the terminal-side duct is
                // neither rotated nor connected to the terminal here.
                int isReplace = beFlex ? 1 : 0; // 天正过模，不需要更换族

                // 方风管连接圆形风口
                if (eachDuctConnector.Shape == ConnectorProfileType.Rectangular && terminalConnect.Shape == ConnectorProfileType.Round)
                {
                    // 使用己方二造方法
                    CreateConnectedDucts(ref newDuct1, ref newDuct2, oldDuct, terminalConnect, norPoint1, isReplace, alignType);

                    HYPiping<Duct> ductCenterRound = new HYPiping<Duct>(newDuct1);
                    HYPiping<Duct> ductCenterRect = new HYPiping<Duct>(newDuct2);
                    // RotateRiserDuct is applied before ConnectDuctAndTerminal, so the connection
                    // is made to the rotated duct.
                    if (isReplace == 0)
                    {

                        RotateRiserDuct(oldDuct, ductCenterRound, terminalConnect);
                        ConnectDuctAndTerminal(newDuct1, terminalConnect);

                    }

                    // Example: norPoint1[0] = (0,0,0) and norPoint1[1] = (10,0,0) ft give elbowEnd
                    // ≈ (1.148,0,0), which is 350 mm along the run. newDuct2 is cut back to start
                    // there, and duct3 fills the 350 mm gap.
                    XYZ elbowEnd = norPoint1[0] + (norPoint1[1] - norPoint1[0]).Normalize() * 350 / 304.8;
                    Line line = elbowEnd.HYGetBound(norPoint1[1]);
                    (newDuct2.Location as LocationCurve).Curve = line;

                    // duct3 is the stub that later becomes the tee branch. The
                    // rectangular-to-round transition sits between it and newDuct2.
                    Duct duct3 = HYRevitTools.NewDuct(oldDuct.Piping, norPoint1[0], elbowEnd);
                    // 创建小方圆弧头 ：提供沟通接口
                    if (bigerThanOldDuct2)
                    {
                        // An oversized terminal keeps the main duct's size at the stub; otherwise
                        // the stub is sized to the terminal connector.
                        DuctSetParameter(oldDuct.Piping, duct3);
                    }
                    else
                    {
                        SetDuctSizeFromConnector(terminalConnect, duct3, false);
                    }

                    // 水管大小变径 方管转换大小
                    IList<Connector> allConnector = ductCenterRect.GetAppropriateConnector(duct3);

                    string typeName = null;
                    HYPiping<Duct> ductTeeChange = new HYPiping<Duct>(duct3);
                    ConnectDuctManage connDuctManage = new ConnectDuctManage();
                    // The same transition family as the crossing case. When it is missing, the
                    // ducts' existing transition type is used.
                    FamilySymbol teeSymbol = connDuctManage.GetFamilySymbol("TZD-TEEW40-Y-P", doc, ref typeName);
                    if (teeSymbol != null)
                    {
                        teeSymbol.Activate();

                        ductTeeChange.ChangeFirstTYDF(teeSymbol);
                        ductCenterRect.ChangeFirstTYDF(teeSymbol);
                        doc.Regenerate();
                    }
                    // The first two connectors from GetAppropriateConnector, between newDuct2 and
                    // duct3, become the ends of the rectangular-to-round transition.
                    FamilyInstance newElbow = doc.Create.NewTransitionFitting(allConnector[0], allConnector[1]);
                    doc.Regenerate();

                    // 获取连接
                    List<Connector> connectors = HYRevitTools.GetElementAllConnector(newElbow);
                    // As before, the fitting's rectangular end goes to the tee and its round end
                    // feeds the riser.
                    foreach (Connector connector in connectors)
                    {
                        if (connector.Shape == ConnectorProfileType.Rectangular)
                        {
                            lastDuctConnector2 = connector;
                            continue;
                        }
                        else if (connector.Shape == ConnectorProfileType.Round)
                        {
                            conncetorMax2 = connector;
                            continue;
                        }
                    }
                    // When n is not 1, the run is closed with two elbows: main duct to stub at
                    // norPoint1[0], and run to terminal duct at norPoint1[1]. No split or tee is
                    // made on this path.
                    if (n != 1)//默认为1，与分开的端口重合
                    {
                        ConnectDuctsWithElbow(oldDuct, ductTeeChange, norPoint1[0], doc);
                        ConnectDuctsWithElbow(ductCenterRect, ductCenterRound, norPoint1[1], doc);
                    }
                    else //默认商都是水平，与端口相连的那一端分开，在分割过程中分割模型不变还是从第一个端口新建的线,为了使立管水平需连接另外一端进行方位调整,那样会让立管木有方向
                    {
                        // Unlike the crossing case, the result of Separate is indexed without a
                        // null test. An empty result throws, and the catch rolls back.
                        IList<Duct> splitPipings = oldDuct.Separate(norPoint1[0]); //其他参数执行之后若非空则需要执行分割

                        doc.Regenerate();


                        rotateFam.MovePiping(splitPipings[0]);
                        rotateFam.MovePiping(splitPipings[1]);
                        listDuct = new List<Duct>();
                        listExceptPoint = new List<XYZ>();


                        listDuct = OrderSplitDucts(splitPipings, globalPoint); //0，1是原有的新老风管，2是对角线新风管
                        listDuct.Add(duct3); // 包含两根新风管

                        ductName = "";

                        oldDuct = new HYPiping<Duct>(listDuct[0]);

                        listExceptPoint.Add((HYRevitTools.GetElementCurve(listDuct[0], 0) + HYRevitTools.GetElementCurve(listDuct[0], 1)) / 2);
                        listExceptPoint.Add((HYRevitTools.GetElementCurve(listDuct[1], 0) + HYRevitTools.GetElementCurve(listDuct[1], 1)) / 2);
                        listExceptPoint.Add((HYRevitTools.GetElementCurve(listDuct[2], 0) + HYRevitTools.GetElementCurve(listDuct[2], 1)) / 2);

                        FamilyInstance tee = null;

                        if (oldShapeName == "圆形")
                        {
                            // On this path round main ducts pass the 90-degree elbow name instead
                            // of an empty name.
                            ductName = AngleFittingOption.Teename_90DegElbow;
                            connDucTFitting.IsConnecteddByRoundAngleTee(listDuct, listExceptPoint, ductName, ref connMSG,
                                                                        ref tee, alignType, isDefault);
                        }

                        else if (oldShapeName == "矩形")
                        {
                            ductName = AngleFittingOption.Teename_HT;
                            // 上下水平矩形风管转换
                            // 分割后的矩形边风管必须是上垂直风管
                            if (HYRevitTools.IsRiserDuct(duct3)) // 执行上下水平方管转换
                            {
                                tee = NewTeeFittingHT(listDuct, listExceptPoint, ductName, ref connMSG, false);
                            }
                            else
                            {
                                tee = NewTeeFittingT(listDuct, listExceptPoint, ductName, ref connMSG);
                            }
                        }
                        else
                        {
                            throw new Exception("连接对象不是风管，请确认！");
                        }
                        doc.Regenerate();
                        // Deleting the stub after the tee exists leaves the tee's branch connector
                        // free for the transition's rectangular end.
                        doc.Delete(duct3.Id);

                        // 连接新风管
                        List<Connector> teeConnectors = HYRevitTools.GetElementAllConnector(tee);
                        Connector freeConnector = null;
                        foreach (Connector connector in teeConnectors)
                        {
                            if (connector.IsConnected == false)
                            {
                                freeConnector = connector;
                                break;
                            }
                        }
                        if (freeConnector != null)
                        {
                            lastDuctConnector2.ConnectTo(freeConnector);
                        }

                        // newDuct2 is re-laid to start at the transition's round end, because the
                        // stub and its span no longer exist.
                        line = conncetorMax2.Origin.HYGetBound(norPoint1[1]);
                        (newDuct2.Location as LocationCurve).Curve = line;
                        doc.Regenerate();

                        // 创建弯头
                        FamilyInstance elbow = null;
                        // The elbow at norPoint1[1] joins the run to the terminal-side duct. Its
                        // free connector, if any, marks where a rebuilt riser must end.
                        ConnectElbowFitting(ductCenterRect, ductCenterRound, norPoint1[1], doc, out elbow);
                        doc.Regenerate();

                        Connector elbowConnector = null;
                        if (elbow != null)
                        {
                            foreach (Connector connector in HYRevitTools.GetElementAllConnector(elbow))
                            {
                                if (connector.IsConnected == false)
                                {
                                    elbowConnector = connector;
                                    break;
                                }
                            }
                        }

                        // 重建变径与弯头之间的风管
                        Duct riserDuct = null;
                        // When the elbow has a free end, newDuct2 is deleted and replaced by a
                        // duct between the transition's round end and that end. If there is no
                        // free end, newDuct2 stays as laid at the step above.
                        if (elbowConnector != null)
                        {
                            doc.Delete(newDuct2.Id);
                            // The replacement takes the terminal's shape but the parameters of
                            // oldDuct, which by now is the first split half.
                            riserDuct = CreateDuctByShape(oldDuct.Piping, terminalConnect.Shape, conncetorMax2.Origin, elbowConnector.Origin);
                            DuctSetParameter(oldDuct.Piping, riserDuct);
                            doc.Regenerate();
                        }

                        HYPiping<Duct> riserPiping = null;
                        if (riserDuct != null)
                        {
                            riserPiping = new HYPiping<Duct>(riserDuct);
                            riserPiping.GetCloseConnector(conncetorMax2.Origin).ConnectTo(conncetorMax2);
                        }

                        if (riserPiping != null)
                        {
                            returnDuct = riserPiping.Piping;
                        }
                        else
                        {
                            returnDuct = ductCenterRect.Piping;
                        }
                        // MovePiping is applied to whichever duct now links the transition to the
                        // elbow.
                        rotateFam.MovePiping(returnDuct);
                    }
                }
                else
                {
                    // Same two-duct route for the other shape pairs, without the
                    // rectangular-to-round transition. newDuct2 itself becomes the tee branch.
                    CreateConnectedDucts(ref newDuct1, ref newDuct2, oldDuct, terminalConnect, norPoint1, isReplace, alignType);

                    HYPiping<Duct> ductCenter = new HYPiping<Duct>(newDuct1);
                    HYPiping<Duct> ductCenterTee = new HYPiping<Duct>(newDuct2);

                    // ConnectDuctAndTerminal runs after rotation to pin the duct end to the
                    // terminal connector.
                    if (isReplace == 0)
                    {
                        RotateRiserDuct(oldDuct, ductCenter, terminalConnect);


                        // 防止旋转不到位，强行放到中心点
                        ConnectDuctAndTerminal(newDuct1, terminalConnect);

                    }

                    // 在新管道与风口连接点创建一条直线
                    ConnectDuctsWithElbow(ductCenterTee, ductCenter, norPoint1[1], doc);
                    // For n not equal to 1, an elbow at norPoint1[0] joins the main duct to the
                    // run, and the main duct is never split.
                    if (n != 1)//默认为1，与分开的端口重合
                    {

                        ConnectDuctsWithElbow(oldDuct, ductCenterTee, norPoint1[0], doc);
                    }
                    else //默认为1，与分开的端口重合
                    {

                        //4.执行打断 单个风管，用主风管打断，需要正负连接点
                        IList<Duct> splitPipings = oldDuct.Separate(norPoint1[0]); //其他参数执行之后若非空则需要执行分割
                        doc.Regenerate();

                        // 水平方向风管转换
                        rotateFam.MovePiping(splitPipings[0]);
                        rotateFam.MovePiping(splitPipings[1]);
                        // The lists are rebuilt so the tee helpers see only the two split halves
                        // and newDuct2, in that order.
                        listDuct = new List<Duct>();
                        listExceptPoint = new List<XYZ>();


                        listDuct = OrderSplitDucts(splitPipings, globalPoint); //0，1是原有的新老风管，2是对角线新风管
                        // newDuct2 becomes index 2. Its midpoint is the third entry that the tee
                        // helpers receive.
                        listDuct.Add(newDuct2); // 包含两根新风管

                        ductName = "";

                        oldDuct = new HYPiping<Duct>(listDuct[0]);

                        listExceptPoint.Add((HYRevitTools.GetElementCurve(listDuct[0], 0) + HYRevitTools.GetElementCurve(listDuct[0], 1)) / 2);
                        listExceptPoint.Add((HYRevitTools.GetElementCurve(listDuct[1], 0) + HYRevitTools.GetElementCurve(listDuct[1], 1)) / 2);
                        listExceptPoint.Add((HYRevitTools.GetElementCurve(listDuct[2], 0) + HYRevitTools.GetElementCurve(listDuct[2], 1)) / 2);

                        FamilyInstance tee = null;

                        if (oldShapeName == "圆形")
                        {
                            ductName = AngleFittingOption.Teename_90DegElbow; // 增加转的弯管

                            connDucTFitting.IsConnecteddByRoundAngleTee(listDuct, listExceptPoint, ductName, ref connMSG,
                                                                        ref tee, alignType, isDefault);
                        }
                        else if (oldShapeName == "矩形")
                        {
                            ductName = AngleFittingOption.Teename_HT; // 修改成HT三通

                            // 修改上下水平矩形风管转换
                            // 分割后的矩形新风管必须是垂直风管
                            if (HYRevitTools.IsRiserDuct(newDuct2)) // 执行上下水平方管转换
                            {
                                tee = NewTeeFittingHT(listDuct, listExceptPoint, ductName, ref connMSG, false);
                            }
                            else
                            {
                                tee = NewTeeFittingT(listDuct, listExceptPoint, ductName, ref connMSG);
                            }
                        }
                        else
                        {
                            throw new Exception("连接对象不是风管，请确认！");
                        }
                        doc.Regenerate();
                        // ductCenterTee wraps newDuct2, the run between the tee and the elbow.
                        // MovePiping is applied to it.
                        returnDuct = ductCenterTee.Piping;//返回最短管道
                        rotateFam.MovePiping(returnDuct);
                    }
                }

            }

            // The final regeneration runs before the commit, so failures surfacing during
            // regeneration still fall into the catch and get rolled back.
            doc.Regenerate();
            // Once committed, the finally block leaves the sub-transaction alone and the changes
            // stay with the outer transaction.
            trans.Commit();
            result = true;
        }
        catch (Exception exc)
        {
            // Every failure, including the explicit shape exceptions, ends here and only sets
            // result to false; the exception is not rethrown.
            result = false;
            string exMessage = exc.Message;
        }
        finally
        {
            // Rolls back whenever Commit was not reached, which covers the exception path and any
            // early failure after Start.
            if (trans != null && trans.GetStatus() != TransactionStatus.Committed)
            {
                trans.RollBack();
            }
        }
        // True only when the commit succeeded. Callers read connMSG for any text the fitting
        // helpers produced.
        return result;
    }
    #endregion
}
}
