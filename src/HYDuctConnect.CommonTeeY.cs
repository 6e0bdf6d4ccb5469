/*
 * Builds a Y-shaped duct tee joining three ducts, each paired with the point at the same index.
 * NewCommonTeeFittingY checks the ducts and their connector angles, finds where the lines of ducts
 * 1 and 3 meet, and places a tee family instance there inside a sub-transaction. It then sizes the
 * tee from the ducts' widths or diameters and writes its angles through SetFittingParameter. Next
 * it turns, mirrors and moves the tee to face the ducts, and joins each duct directly or through a
 * transition fitting. Last, GetToCrossDirectionByDucts gives the normal of the plane of ducts 3
 * and 2, and SetTeeClockwiseRotateByDir turns the tee about its main axis to match it. The
 * sub-transaction is committed only on full success; every other exit rolls it back in the finally
 * block.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using WelviVio.Revit;
using WelviVio.Revit.RevitExtension;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelviVio.HVAC
{
    /// <summary>设备连管所有风管连接类</summary>
    public partial class HYDuctConnect
    {
        #region 连接常见三通（适用于Y型和正T）
        /// <summary>常见三通（Y型）连接</summary>
        /// <param name="ducts">可以修改的三个管对象集合</param>
        /// <param name="xyzs">三个管对应的点集合</param>
        /// <param name="fittingName">创建三通连接名称，在此函数中传入空值将给风管赋系统值</param>
        /// <param name="connMSG">连接失败时传出的提示信息</param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public FamilyInstance NewCommonTeeFittingY(IList<Duct> ducts, IList<XYZ> xyzs, string fittingName, ref string connMSG)
        {
            // Stays null until the tee is about to be placed, so returns before that point have
            // nothing to roll back in the finally block.
            SubTransaction tg = null;
            // Only declared and never assigned here, so every failure path that returns it returns
            // null.
            FamilyInstance fi = null;
            Document doc = null;
            try
            {
                // Any count other than exactly three ducts and three points is refused with a
                // message and a null result.
                if (ducts.Count != 3 || xyzs.Count != 3)
                {
                    connMSG = StringLookup.StringTable.GetString(2200);
                    return fi;
                }
                // Every later lookup, creation and regeneration uses the document of the first
                // duct.
                doc = ducts[0].Document;
                // Later steps join duct 1 to the tee's main connector, duct 3 to the second branch
                // connector and duct 2, through its copy, to the first branch connector.
                HYPiping<Duct> hyDuct1 = new HYPiping<Duct>(ducts[0], xyzs[0]);
                HYPiping<Duct> hyDuct2 = new HYPiping<Duct>(ducts[1], xyzs[1]);
                HYPiping<Duct> hyDuct3 = new HYPiping<Duct>(ducts[2], xyzs[2]);
                HYPiping<Duct> hyDuct2T = null;
                //3.连接之前判断是否满足可连接的条件
                //a.ducts不能为同一根管
                if (hyDuct1.Piping.Id.Equals(hyDuct2.Piping.Id) && hyDuct1.Piping.Id.Equals(hyDuct3.Piping.Id))
                {
                    connMSG = StringLookup.StringTable.GetString(2228);
                    return fi;
                }
                //b.主管 第1，3管不能相同   
                if (hyDuct1.Piping.Id.Equals(hyDuct3.Piping.Id))
                {
                    connMSG = StringLookup.StringTable.GetString(2260);
                    return fi;
                }
                //c.主管 第1，2管不能相同   
                if (hyDuct1.Piping.Id.Equals(hyDuct2.Piping.Id))
                {
                    connMSG = StringLookup.StringTable.GetString(2972);
                    return fi;
                }
                //d.主管 第3，2管不能相同   
                if (hyDuct2.Piping.Id.Equals(hyDuct3.Piping.Id))
                {
                    connMSG = StringLookup.StringTable.GetString(2302);
                    return fi;
                }
                // Only an exact empty string takes this path; a null name goes on to the fitting
                // lookup. Here the ducts go to NewSomeConnect and null is returned with connMSG
                // left as it was.
                if (fittingName == "")
                {
                    IList<Duct> someDucts = new List<Duct>();
                    someDucts.Add(ducts[0]);
                    if (ducts[0].Id != ducts[1].Id)
                    {
                        someDucts.Add(ducts[1]);
                    }
                    someDucts.Add(ducts[2]);
                    NewSomeConnect(someDucts);
                    return null;
                }
                // Connector origins, not the pick points, define the three duct lines used for the
                // angle and intersection tests.
                XYZ hyDuct1sp = hyDuct1.StartConnector.Origin;
                XYZ hyDuct1ep = hyDuct1.EndConnector.Origin;
                HYLine hdc = new HYLine(hyDuct1sp, hyDuct1ep);
                XYZ hyDuct2sp = hyDuct2.StartConnector.Origin;
                XYZ hyDuct2ep = hyDuct2.EndConnector.Origin;
                Line hyDuct2Line = hyDuct2sp.HYGetBound(hyDuct2ep);
                XYZ hyDuct3sp = hyDuct3.StartConnector.Origin;
                XYZ hyDuct3ep = hyDuct3.EndConnector.Origin;
                HYLine hdc3 = new HYLine(hyDuct3sp, hyDuct3ep);
                //e.主管的方向不能平行或垂直
                if (hdc.IsVertical(hdc3.Line) || hdc.IsParallel(hdc3.Line, 0.0001))
                {
                    connMSG = StringLookup.StringTable.GetString(3154);
                    return fi;
                }
                if (hdc.IsVertical(hyDuct2Line) || hdc.IsParallel(hyDuct2Line, 0.0001))
                {
                    connMSG = StringLookup.StringTable.GetString(3204);
                    return fi;
                }
                // Only the lines of ducts 3 and 1 decide the tee point; duct 2 plays no part in
                // finding it.
                XYZ hyDuct1T = HYRevitTools.GetDLineP(hyDuct3sp, hyDuct3ep, hyDuct1sp, hyDuct1ep);
                //h.找三条风管延伸交汇的点（即新创建三通放置的点）
                if (hyDuct1T == null)
                {
                    connMSG = StringLookup.StringTable.GetString(2454);
                    return fi;
                }
                if (hyDuct3.Piping.UniqueId == hyDuct2.Piping.UniqueId)
                {
                    connMSG = StringLookup.StringTable.GetString(3254);
                    return fi;
                }
                //4.复制一份hyDuct2
                hyDuct2T = new HYPiping<Duct>(hyDuct2.Piping, hyDuct2.GlobalPoint);
                //5.找离延交点（上面找的XYZ这个点）最近的连接件
                Connector hyDuct1TConn = hyDuct1.GetCloseConnector(hyDuct1T, false);
                Connector hyDuct2TConn = hyDuct2T.GetCloseConnector(hyDuct1T, false);
                Connector hyDuct3TConn = hyDuct3.GetCloseConnector(hyDuct1T, false);
                //6.找并判断这三个风管的夹角是否满足创建三通创建条件
                XYZ hyDuct1TConnDir = hyDuct1TConn.CoordinateSystem.BasisZ;
                XYZ hyDuct2TConnDir = hyDuct2TConn.CoordinateSystem.BasisZ;
                XYZ hyDuct3TConnDir = hyDuct3TConn.CoordinateSystem.BasisZ;
                // AngleTo gives 0 to 180 degrees, converted here to degrees for the range tests.
                Double hyDuct1M2 = hyDuct1TConnDir.AngleTo(hyDuct2TConnDir) * 180 / Math.PI;
                Double hyDuct1M3 = hyDuct1TConnDir.AngleTo(hyDuct3TConnDir) * 180 / Math.PI;
                Double hyDuct2M3 = hyDuct2TConnDir.AngleTo(hyDuct3TConnDir) * 180 / Math.PI;
                // The angles from duct 1 to duct 2 and from duct 1 to duct 3 must each lie in
                // 119–151 degrees. For example, 135 passes, while 118 or 152 is refused with a
                // message.
                if (hyDuct1M2 - 119 < 0 || hyDuct1M2 - 151 > 0)
                {
                    connMSG = StringLookup.StringTable.GetString(3290);
                    return fi;
                }
                if (hyDuct1M3 - 119 < 0 || hyDuct1M3 - 151 > 0)
                {
                    connMSG = StringLookup.StringTable.GetString(3358);
                    return fi;
                }
                // The three pairwise angles add to 360 only when the three outward directions lie
                // in one plane around the point. For example, 135 + 135 + 90 passes; directions
                // out of one plane give a smaller sum and fail.
                if (Math.Abs(hyDuct1M2 + hyDuct1M3 + hyDuct2M3 - 360) > 0.0001)// 误差值考虑：120+120+120=360
                {
                    connMSG = StringLookup.StringTable.GetString(3426);
                    return fi;
                }
                //7.获取相应的族
                string teeFittingCommonName = fittingName;
                string tryToggleMessage = "";//尝试切换三通传出的异常信息
                ConnectDuctManage _CDM = new ConnectDuctManage();
                // GetFamilySymbol can fill tryToggleMessage. When it does, that text is returned
                // in place of the generic not-found message.
                FamilySymbol teeFitting = _CDM.GetFamilySymbol(teeFittingCommonName, doc, ref tryToggleMessage);
                if (teeFitting == null)
                {
                    if (!string.IsNullOrEmpty(tryToggleMessage))
                    {
                        connMSG = tryToggleMessage;
                        return fi;
                    }
                    connMSG = StringLookup.StringTable.GetString(2602);
                    return fi;
                }
                //8.找到距离交汇点最近的标高，用来创建三通族实例
                ConnectHelper connectHelper = new ConnectHelper();
                // From here on, all model changes belong to this sub-transaction. Any return
                // before Commit leaves it uncommitted, and the finally block rolls it back, which
                // also removes the placed tee.
                tg = new SubTransaction(doc);
                tg.Start();
                HYRotateFamilyInstance hyRotateFamilyInstance = new HYRotateFamilyInstance();
                // The symbol is activated before NewFamilyInstance, since an inactive family
                // symbol cannot be used to place an instance.
                UnifiedModified.ActivateFamilySymbol(teeFitting);
                // The level nearest the tee point is looked up, starting from the active view's
                // level, and hosts the new instance.
                Level hyLevelNtaural = HYRevitTools.GetLevelClose(doc.ActiveView.GenLevel, hyDuct1T, doc);
                FamilyInstance teeFi = doc.Create.NewFamilyInstance(hyDuct1T, teeFitting, hyLevelNtaural, StructuralType.NonStructural);
                // Regenerating makes the new instance's connectors current before they are read.
                doc.Regenerate();
                //9.获取三通连接件（主管及两个支管）
                Connector teeMainConnector = connectHelper.GetTeeMainConnector(teeFi);
                // These are the unit diagonals at 45 degrees either side of +X in the XY plane.
                // Their negations are passed to GetTeeOutConnector to pick branch connectors 1 and
                // 2.
                XYZ direction = new XYZ(Math.Sqrt(2) / 2, Math.Sqrt(2) / 2, 0);
                XYZ direction2 = new XYZ(Math.Sqrt(2) / 2, -1 * Math.Sqrt(2) / 2, 0);
                Connector teeBranchConnector1 = connectHelper.GetTeeOutConnector(teeFi, -1 * direction);
                Connector teeBranchConnector2 = connectHelper.GetTeeOutConnector(teeFi, -1 * direction2);
                //10.尺寸控制
                int ductShape = _CDM.GetDuctShape(ducts[0]);


                // Either parameter may be null, in which case the size step for that side is
                // skipped.
                Parameter spec1 = teeFi.GetParameter(StringLookup.StringTable.GetString(2840));
                Parameter spec2 = teeFi.GetParameter(StringLookup.StringTable.GetString(2854));
                Parameter para1 = null;
                Parameter para2 = null;
                Parameter para3 = null;
                double h1 = 0.0d;
                double h2 = 0.0d;
                double h3 = 0.0d;
                // The shape of duct 1's tee-side connector decides, for all three ducts, whether
                // width or diameter is read. A missing parameter leaves that size at 0.
                if (hyDuct1TConn.Shape == ConnectorProfileType.Rectangular)
                {
                    para1 = hyDuct1.Piping.GetParameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                    para2 = hyDuct2T.Piping.GetParameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                    para3 = hyDuct3.Piping.GetParameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                    if (para1 != null) { h1 = para1.AsDouble(); }
                    if (para2 != null) { h2 = para2.AsDouble(); }
                    if (para3 != null) { h3 = para3.AsDouble(); }
                }
                else
                {
                    para1 = hyDuct1.Piping.GetParameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
                    para2 = hyDuct2T.Piping.GetParameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
                    para3 = hyDuct3.Piping.GetParameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
                    if (para1 != null) { h1 = para1.AsDouble(); }
                    if (para2 != null) { h2 = para2.AsDouble(); }
                    if (para3 != null) { h3 = para3.AsDouble(); }
                }
                //计算出正确的尺寸大小
                int resultType1 = hyDuct1.CheckDuctsRelation(hyDuct1.Piping, hyDuct2T.Piping);
                if (resultType1 == -1)
                {
                    connMSG = StringLookup.StringTable.GetString(2580);
                    return fi;
                }
                if (spec1 != null)
                {
                    if (resultType1 == 0)
                    {
                        spec1.Set(h1 - h2 / 2.0);
                    }
                    else if (resultType1 == 1)
                    {
                        spec1.Set(h1 / 2.0);
                    }
                    else if (resultType1 == 2)
                    {
                        spec1.Set(h2 / 2.0);
                    }
                }
                // Same sizing as above for the duct 3 side, using h3 and spec2.
                int resultType2 = hyDuct1.CheckDuctsRelation(hyDuct1.Piping, hyDuct3.Piping);
                if (resultType2 == -1)
                {
                    connMSG = StringLookup.StringTable.GetString(2580);
                    return fi;
                }
                if (spec2 != null)
                {
                    if (resultType2 == 0)
                    {
                        spec2.Set(h1 - h3 / 2.0);
                    }
                    else if (resultType2 == 1)
                    {
                        spec2.Set(h1 / 2.0);
                    }
                    else if (resultType2 == 2)
                    {
                        spec2.Set(h3 / 2.0);
                    }
                }
                //11.控制三通的具体尺寸--插入参数方式
                //主管的高宽为fi的管径（直径）
                int changeResult1 = SetConnectorParameters(teeFi, hyDuct1.Piping, 1, false);
                if (changeResult1 != 0 && changeResult1 != 1)
                {
                    connMSG = StringLookup.StringTable.GetString(3482);
                    return fi;
                }
                int changeResult2 = SetConnectorParameters(teeFi, hyDuct2T.Piping, 2, false);
                if (changeResult2 != 0 && changeResult2 != 1)
                {
                    connMSG = StringLookup.StringTable.GetString(3532);
                    return fi;
                }
                // The supplement of the duct 1–2 angle is converted to radians. For example, 135
                // degrees becomes 45 degrees, or about 0.785. Since the angle passed 119–151, the
                // value is 29–61 degrees and always positive, as SetFittingParameter requires.
                int changeResult3 = SetFittingParameter(teeFi, (180.0 - hyDuct1M2) * Math.PI / 180, 5, ductShape);
                if (changeResult3 != 0)
                {
                    connMSG = StringLookup.StringTable.GetString(3582);
                    return fi;
                }
                int changeResult4 = SetConnectorParameters(teeFi, hyDuct3.Piping, 3, false);
                if (changeResult4 != 0 && changeResult4 != 1)
                {
                    connMSG = StringLookup.StringTable.GetString(3632);
                    return fi;
                }
                // Same conversion for the duct 1–3 angle, written through parameter type 6.
                int changeResult5 = SetFittingParameter(teeFi, (180.0 - hyDuct1M3) * Math.PI / 180, 6, ductShape);
                if (changeResult5 != 0)
                {
                    connMSG = StringLookup.StringTable.GetString(3682);
                    return fi;
                }
                hyRotateFamilyInstance.MoveFamilyInstance(teeFi, teeMainConnector.CoordinateSystem.BasisZ * (1.0 / 20));   //移三通（旋转后移动0.05再对齐）
                // A vertical axis through the tee point, made unbound so it can serve as a
                // rotation axis.
                Line finiteLine = hyDuct1T.HYGetBound(hyDuct1T + new XYZ(0, 0, 1));
                finiteLine.MakeUnbound();
                double mainToBranchAngle = 0;
                // The target is the tee's main connector facing duct 1's connector head-on. When
                // they already face each other, the angle stays 0 and no rotation happens.
                if (teeMainConnector != null && hyDuct1TConn != null && !teeMainConnector.CoordinateSystem.BasisZ.IsAlmostEqualTo(-(hyDuct1TConn.CoordinateSystem.BasisZ)))
                {
                    mainToBranchAngle = (hyDuct1TConn.CoordinateSystem.BasisZ).AngleTo(-(teeMainConnector.CoordinateSystem.BasisZ));
                }

                //旋转后，确保主管最终结果与其他管在同一个方向上
                if (mainToBranchAngle > 0.0001)
                {
                    // AngleTo gives no sign, so the first turn is tried as positive. If the tee is
                    // still not aligned, a further 2π − 2·angle makes the net turn −angle. For
                    // example, with 30 degrees: +30, then +300, net 330, which equals −30.
                    ElementTransformUtils.RotateElement(doc, teeFi.Id, finiteLine, mainToBranchAngle);
                    doc.Regenerate();
                    if (!hyDuct1TConn.CoordinateSystem.BasisZ.IsAlmostEqualTo(-teeMainConnector.CoordinateSystem.BasisZ))
                    {
                        ElementTransformUtils.RotateElement(doc, teeFi.Id, finiteLine, 2 * Math.PI - 2 * mainToBranchAngle);
                        doc.Regenerate();
                    }
                }
                // A non-empty connMSG at this point, including text the caller passed in, ends the
                // method without committing.
                if (!string.IsNullOrEmpty(connMSG))
                {
                    return fi;
                }
                //关键
                int isClose = hyDuct1.CheckConnLocation(teeBranchConnector2, hyDuct3TConn);
                // Results 1 and 0 keep the current tee. Any other result mirrors it, and the
                // connectors are then reassigned from the returned list in the order main, branch
                // 1, branch 2. An empty list fails with a message.
                if (!(isClose == 1 || isClose == 0))
                {
                    IList<Connector> con = MirrorFittingAndFindConnectors(teeMainConnector, hyDuct2TConn, hyDuct3TConn, ref teeFi);
                    if (con.Count <= 0)
                    {
                        connMSG = StringLookup.StringTable.GetString(2712);
                        return fi;
                    }
                    teeBranchConnector1 = con[1];
                    teeMainConnector = con[0];
                    teeBranchConnector2 = con[2];
                }
                // Intersects duct 3's end axis with a line through branch 2 along the main
                // connector direction, keeps branch 2's height, and subtracts branch 2's origin.
                // The tee is thus slid so branch 2 lands on duct 3's line.
                XYZ moveXYZ = HYRevitTools.SetZToSpecValue(HYRevitTools.GetDLineP(hyDuct3TConn.Origin, hyDuct3TConn.Origin + hyDuct3TConn.CoordinateSystem.BasisZ,
                                          teeBranchConnector2.Origin, teeBranchConnector2.Origin + teeMainConnector.CoordinateSystem.BasisZ), teeBranchConnector2.Origin.Z)
                                          - teeBranchConnector2.Origin;
                ElementTransformUtils.MoveElement(doc, teeFi.Id, moveXYZ);//移三通
                doc.Regenerate();//更新
                // Rechecked after the move. Results -1 and -2 fail with distinct messages, 1 is
                // handled below, and any other value always goes through a transition.
                isClose = hyDuct1.CheckConnLocation(teeBranchConnector2, hyDuct3TConn);
                if (isClose == -1)
                {
                    connMSG = StringLookup.StringTable.GetString(2736);
                    return fi;
                }
                else if (isClose == -2)
                {
                    connMSG = StringLookup.StringTable.GetString(2758);
                    return fi;
                }
                Connector trans = null;
                Duct tempDuct = null;
                FamilyInstance transition = null;
                Connector transConnector1 = null;
                Connector transConnector2 = null;
                //风管1连接三通主接口
                hyDuct1TConn.ConnectTo(teeMainConnector);
                //ducts2，3变径
                List<Duct> ducts23 = new List<Duct>();
                ducts23.Add(hyDuct1.Piping);
                ducts23.Add(hyDuct3.Piping);
                ducts23.Add(hyDuct2T.Piping);
                // All three ducts are passed here before the branch connections are made.
                _CDM.SetDuctReduceFitting(ducts23);
                if (isClose == 1)
                {
                    // A same-size, same-shape pair is joined directly. Otherwise a temporary duct
                    // provides a connector for NewTransitionFitting against duct 3 and is deleted
                    // right afterwards.
                    if (IsSameSizeAndShape(teeBranchConnector2, hyDuct3TConn)) //存在一样的风管直接连接
                    {
                        hyDuct3TConn.ConnectTo(teeBranchConnector2);
                    }
                    else
                    //要添加异径管
                    {
                        trans = CreateConnectingDuct(hyDuct2T.Piping, teeBranchConnector2, ref tempDuct);
                        transition = doc.Create.NewTransitionFitting(trans, hyDuct3TConn);
                        doc.DeleteElement(tempDuct);
                        doc.Regenerate();
                        // transConnector1 is the tee connector that GetFaceToConnector returns for
                        // duct 3's connector.
                        transConnector1 = GetFaceToConnector(teeFi, hyDuct3TConn);
                        // Without a transition, branch slot 2 is re-sized from duct 2 and
                        // connected directly. Values other than 0 and 1 fail with a message.
                        if (transition == null)
                        {
                            changeResult3 = SetConnectorParameters(teeFi, hyDuct2T.Piping, 2, false);
                            if (changeResult3 != 0 && changeResult3 != 1)
                            {
                                connMSG = StringLookup.StringTable.GetString(2618);
                                return fi;
                            }
                            transConnector1.ConnectTo(hyDuct2TConn);
                        }
                        else
                        {
                            transConnector2 = GetFaceToConnector(transition, teeBranchConnector2);
                            if (transConnector1 != null && transConnector2 != null)
                            {
                                transConnector1.ConnectTo(transConnector2);
                            }
                        }
                    }
                }
                else
                {
                    // A result of 0 from the recheck always routes duct 3 through a transition
                    // fitting.
                    trans = CreateConnectingDuct(hyDuct2T.Piping, teeBranchConnector2, ref tempDuct);
                    transition = doc.Create.NewTransitionFitting(trans, hyDuct3TConn);
                    doc.DeleteElement(tempDuct);
                    doc.Regenerate();
                    //找到连接件
                    transConnector1 = GetFaceToConnector(teeFi, hyDuct3TConn);
                    transConnector2 = GetFaceToConnector(transition, teeBranchConnector2);
                    if (transConnector1 != null && transConnector2 != null)
                    {
                        transConnector1.ConnectTo(transConnector2);
                    }
                }
                //三通位置确定准确
                int isClose2 = hyDuct1.CheckConnLocation(hyDuct2TConn, teeBranchConnector1);
                if (isClose2 == 1)
                {
                    if (IsSameSizeAndShape(hyDuct2TConn, teeBranchConnector1)) //存在一样的风管直接连接
                    {
                        hyDuct2TConn.ConnectTo(teeBranchConnector1);
                    }
                    else//要添加异径管
                    {
                        // The same temporary-duct and transition pattern as for duct 3, now
                        // against duct 2's connector and branch 1.
                        trans = CreateConnectingDuct(hyDuct2T.Piping, teeBranchConnector1, ref tempDuct);
                        transition = doc.Create.NewTransitionFitting(trans, hyDuct2TConn);
                        doc.DeleteElement(tempDuct);
                        doc.Regenerate();
                        //找到连接件
                        transConnector1 = GetFaceToConnector(teeFi, hyDuct2TConn);
                        if (transition == null)
                        {
                            changeResult4 = SetConnectorParameters(teeFi, hyDuct2T.Piping, 2, false);
                            if (changeResult4 != 0 && changeResult4 != 1)
                            {
                                connMSG = StringLookup.StringTable.GetString(2618);
                                return fi;
                            }
                            transConnector1.ConnectTo(hyDuct2TConn);
                        }
                        else
                        {
                            transConnector2 = GetFaceToConnector(transition, teeBranchConnector1);
                            if (transConnector1 != null && transConnector2 != null)
                            {
                                transConnector1.ConnectTo(transConnector2);
                            }
                        }
                    }
                }
                else if (isClose2 == 0)
                {
                    // Same as the size-mismatch branch above, used when the location check returns
                    // 0.
                    trans = CreateConnectingDuct(hyDuct2T.Piping, teeBranchConnector1, ref tempDuct);
                    transition = doc.Create.NewTransitionFitting(trans, hyDuct2TConn);
                    doc.DeleteElement(tempDuct);
                    doc.Regenerate();
                    transConnector1 = GetFaceToConnector(teeFi, hyDuct2TConn);
                    if (transition == null)
                    {
                        changeResult4 = SetConnectorParameters(teeFi, hyDuct2T.Piping, 2, false);
                        if (changeResult4 != 0 && changeResult4 != 1)
                        {
                            connMSG = StringLookup.StringTable.GetString(2618);
                            return fi;
                        }
                        transConnector1.ConnectTo(hyDuct2TConn);
                    }
                    else
                    {
                        transConnector2 = GetFaceToConnector(transition, teeBranchConnector1);
                        if (transConnector1 != null && transConnector2 != null)
                        {
                            transConnector1.ConnectTo(transConnector2);
                        }
                    }
                }
                else
                {
                    connMSG = StringLookup.StringTable.GetString(2776);
                    return fi;
                }
                //最后，对三通的方向进行 顺时针旋转
                SetTeeClockwiseRotateByDir(teeFi, GetToCrossDirectionByDucts(hyDuct3.Piping, hyDuct2T.Piping));
                // Each duct is passed to MovePiping after the connections, then the model is
                // regenerated before the commit.
                hyRotateFamilyInstance.MovePiping(hyDuct1.Piping);
                hyRotateFamilyInstance.MovePiping(hyDuct3.Piping);
                hyRotateFamilyInstance.MovePiping(hyDuct2T.Piping);
                doc.Regenerate();
                tg.Commit();
                // This is the only path that commits the sub-transaction and returns a tee.
                return teeFi;
            }
            catch (Exception exp)
            {
                // Exceptions are rethrown, but the finally block still runs and rolls back an
                // uncommitted sub-transaction.
                throw exp;
            }
            finally
            {
                // Runs on every exit. Any sub-transaction not committed, whether after an early
                // return or an exception, is rolled back.
                if (fi != null) { doc.DeleteElement(fi); }
                if (tg != null)
                {
                    TransactionStatus t = tg.GetStatus();
                    if (t != TransactionStatus.Committed)
                    {
                        tg.RollBack();
                    }
                }
            }
        }

        /// <summary>修改族实例参数</summary>
        /// <param name="fi"></param>
        /// <param name="longLength"></param>
        /// <param name="paramType">参数类型（1-6）</param>
        /// <returns>-1 输入信息错误 -2修改失败 0修改成功</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private int SetFittingParameter(FamilyInstance fi, double longLength, Int32 paramType, int shape = 1)
        {
            // A null instance or a value of zero or less returns -1 without touching the instance.
            if (fi == null || longLength <= 0)
            {
                return -1;
            }
            Parameter param = null;
            // Types 1–4 each read their own parameter name. Cases 5 and 6 read the same name on
            // both shape branches, so 5 matches 3 and 6 matches 4. An unknown type leaves param
            // null.
            switch (paramType)
            {
                case 1:
                    param = fi.GetParameter(StringLookup.StringTable.GetString(4674));
                    break;
                case 2:
                    param = fi.GetParameter(StringLookup.StringTable.GetString(4686));
                    break;
                case 3:
                    param = fi.GetParameter(StringLookup.StringTable.GetString(4726));
                    break;
                case 4:
                    param = fi.GetParameter(StringLookup.StringTable.GetString(4740));
                    break;
                case 5:
                    if (shape == 0)
                    {
                        param = fi.GetParameter(StringLookup.StringTable.GetString(4726));
                    }
                    else
                    {
                        param = fi.GetParameter(StringLookup.StringTable.GetString(4726));
                    }
                    break;
                case 6:
                    if (shape == 0)
                    {
                        param = fi.GetParameter(StringLookup.StringTable.GetString(4740));
                    }
                    else
                    {
                        param = fi.GetParameter(StringLookup.StringTable.GetString(4740));
                    }
                    break;
            }
            // A missing parameter, a read-only one or a failed Set all give -2; only a successful
            // Set returns 0.
            bool flag = false;
            //修改这些参数进行连接
            if (param != null && !param.IsReadOnly)
            {
                flag = param.Set(longLength);
            }

            if (flag) return 0;
            else
                return -2;
        }

        /// <summary>
        /// Normal of the plane two meeting ducts span. Each duct's direction runs from its end
        /// nearer the other duct's line to its far end, and the result is dir1 × dir2,
        /// normalized. Null when a duct has no location curve or the two are parallel.
        /// </summary>
        private XYZ GetToCrossDirectionByDucts(Duct duct1, Duct duct2)
        {
            LocationCurve location1 = duct1.Location as LocationCurve;
            LocationCurve location2 = duct2.Location as LocationCurve;
            if (location1 == null || location2 == null)
            {
                return null;
            }
            XYZ a0 = location1.Curve.GetEndPoint(0);
            XYZ a1 = location1.Curve.GetEndPoint(1);
            XYZ b0 = location2.Curve.GetEndPoint(0);
            XYZ b1 = location2.Curve.GetEndPoint(1);
            // Unbound lines make the distances below measure to the full infinite line, not to the
            // duct segment.
            Line line1 = Line.CreateUnbound(a0, a1 - a0);
            Line line2 = Line.CreateUnbound(b0, b1 - b0);
            // Example: duct 1 runs from (0,0,0) to (10,0,0), and duct 2 from (0,1,0) to (0,5,0).
            // a0 lies on duct 2's line, so dir1 = (10,0,0). b0 is 1 from duct 1's line and b1 is
            // 5, so dir2 = (0,4,0). The cross product is (0,0,40), which normalizes to (0,0,1).
            XYZ dir1 = line2.Distance(a0) < line2.Distance(a1) ? a1 - a0 : a0 - a1;
            XYZ dir2 = line1.Distance(b0) < line1.Distance(b1) ? b1 - b0 : b0 - b1;
            XYZ normal = dir1.CrossProduct(dir2);
            // A near-zero cross product means the directions are parallel, and no plane normal
            // exists.
            if (normal.GetLength() < 1e-9)
            {
                return null;
            }
            return normal.Normalize();
        }

        /// <summary>
        /// Turns the tee about its main connector axis until the plane of its two branch
        /// connectors is normal to dir, by the shorter turn (positive is counter-clockwise about
        /// the main connector's direction). Nothing happens when dir is null or the branches
        /// already lie in that plane.
        /// </summary>
        private void SetTeeClockwiseRotateByDir(FamilyInstance tee, XYZ dir)
        {
            if (tee == null || dir == null)
            {
                return;
            }
            Connector mainConnector = new ConnectHelper().GetTeeMainConnector(tee);
            if (mainConnector == null)
            {
                return;
            }
            List<XYZ> branchDirs = new List<XYZ>();
            // Branch connectors are those whose origin differs from the main connector's; exactly
            // two are needed.
            foreach (Connector item in tee.MEPModel.ConnectorManager.Connectors)
            {
                if (!item.Origin.IsAlmostEqualTo(mainConnector.Origin))
                {
                    branchDirs.Add(item.CoordinateSystem.BasisZ);
                }
            }
            if (branchDirs.Count != 2)
            {
                return;
            }
            // The tee's branch-plane normal; parallel branch directions give no normal and end the
            // method.
            XYZ teeNormal = branchDirs[0].CrossProduct(branchDirs[1]);
            if (teeNormal.GetLength() < 1e-9)
            {
                return;
            }
            XYZ axis = mainConnector.CoordinateSystem.BasisZ;
            // The angle from the tee normal to dir is brought into (-90°, 90°], so the normal
            // ends on dir or on -dir, whichever is nearer.
            double angle = teeNormal.Normalize().AngleOnPlaneTo(dir, axis);
            if (angle > Math.PI)
            {
                angle -= 2 * Math.PI;
            }
            if (angle > Math.PI / 2)
            {
                angle -= Math.PI;
            }
            else if (angle <= -Math.PI / 2)
            {
                angle += Math.PI;
            }
            // Turns smaller than 0.0001 radians are skipped.
            if (Math.Abs(angle) < 0.0001)
            {
                return;
            }
            // The turn is about an unbound line through the main connector's origin, so the main
            // connector stays in place.
            ElementTransformUtils.RotateElement(tee.Document, tee.Id, Line.CreateUnbound(mainConnector.Origin, axis), angle);
            tee.Document.Regenerate();
        }
        #endregion
    }
}
