/*
 * Joins four ducts that cross each other with one four-way fitting. NewCrossFitting takes the
 * ducts as two pairs, each duct with a picked point: items 0 and 1 form one run and items 2 and 3
 * form the crossing run. It checks the two runs against each other and splits a run at the
 * crossing point when both of its picks lie on the same duct. It then picks a family from listName
 * by the relation CheckDuctsRelation reports, places and turns the fitting inside a
 * sub-transaction, and joins each outlet either directly or through a transition fitting.
 * GetLargerDiameter supplies the distance limit for the crossing-point checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using WelviVio;
using WelviVio.Revit;
using WelviVio.Revit.RevitExtension;
namespace WelviVio.HVAC
{
    public partial class HYDuctConnect
    {

        /// <summary>
        /// Returns the placed fitting on success. Every rejection returns null and puts a reason in
        /// connMSG. The listName == null path also returns null but leaves connMSG unchanged. xyzs
        /// must hold at least four points, paired by index with ducts.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public FamilyInstance NewCrossFitting(IList<Duct> ducts, IList<XYZ> xyzs, List<string> listName, ref string connMSG)
        {
            // familyInstance1 and familyInstance2 are never assigned anything but null, so every
            // early return below yields null.
            FamilyInstance familyInstance1 = null;
            SubTransaction subTransaction1 = null;
            FamilyInstance familyInstance2 = null;
            Document document = null;
            try
            {
                // Exactly four ducts are required, because the pairs are read by fixed index 0 to
                // 3.
                if (ducts.Count != 4)
                {
                    connMSG = "选择风管数量不匹配";
                    return familyInstance1;
                }
                document = ducts[0].Document;
                // Each duct is wrapped together with its picked point, which later supplies
                // GlobalPoint and decides which piece of a split duct each side keeps.
                WelviVio.Revit.HYPiping<Duct> oriDuctStartPipin = new WelviVio.Revit.HYPiping<Duct>(ducts[0], xyzs[0]);
                WelviVio.Revit.HYPiping<Duct> oriDuctEndPipin = new WelviVio.Revit.HYPiping<Duct>(ducts[1], xyzs[1]);
                WelviVio.Revit.HYPiping<Duct> oriDuctStartPipin_A = new WelviVio.Revit.HYPiping<Duct>(ducts[2], xyzs[2]);
                WelviVio.Revit.HYPiping<Duct> oriDuctEndPipin_A = new WelviVio.Revit.HYPiping<Duct>(ducts[3], xyzs[3]);
                WelviVio.Revit.HYPiping<Duct> duct = null;
                WelviVio.Revit.HYPiping<Duct> duct_A = null;
                // Rejects the case where all four picks land on one element. A single picked run
                // may repeat an element (0 with 1, or 2 with 3), but the next two checks forbid
                // the runs from sharing a duct.
                if (oriDuctStartPipin.Piping.Id.Equals(oriDuctEndPipin.Piping.Id) && oriDuctStartPipin.Piping.Id.Equals(oriDuctStartPipin_A.Piping.Id) && oriDuctStartPipin.Piping.Id.Equals(oriDuctEndPipin_A.Piping.Id))
                {
                    connMSG = "选择风管不能映射同一根";
                    return familyInstance2;
                }
                if (oriDuctStartPipin.Piping.Id.Equals(oriDuctStartPipin_A.Piping.Id) || oriDuctStartPipin.Piping.Id.Equals(oriDuctEndPipin_A.Piping.Id))
                {
                    connMSG = "Start线不能映射在流程中相同的风管上";
                    return familyInstance2;

                }
                if (oriDuctEndPipin.Piping.Id.Equals(oriDuctStartPipin_A.Piping.Id) || oriDuctEndPipin.Piping.Id.Equals(oriDuctEndPipin_A.Piping.Id))
                {
                    connMSG = "EndStart线不能映射在流程中相同的风管上";
                    return familyInstance2;
                }
                // Each line runs between a duct's two connector origins, so the direction tests
                // below use the duct axes rather than the picked points.
                XYZ start = oriDuctStartPipin.StartConnector.Origin;
                XYZ end = oriDuctStartPipin.EndConnector.Origin;
                WelviVio.Revit.HYLine heng = new WelviVio.Revit.HYLine(start, end);

                XYZ start1 = oriDuctEndPipin.StartConnector.Origin;
                XYZ end1 = oriDuctEndPipin.EndConnector.Origin;
                WelviVio.Revit.HYLine heng1 = new WelviVio.Revit.HYLine(start1, end1);

                XYZ start2 = oriDuctStartPipin_A.StartConnector.Origin;
                XYZ end2 = oriDuctStartPipin_A.EndConnector.Origin;
                WelviVio.Revit.HYLine shu1 = new WelviVio.Revit.HYLine(start2, end2);

                XYZ start3 = oriDuctEndPipin_A.StartConnector.Origin;
                XYZ end3 = oriDuctEndPipin_A.EndConnector.Origin;
                WelviVio.Revit.HYLine shu2 = new WelviVio.Revit.HYLine(start3, end3);

                // A parallel tolerance of 0.0001 is used for both pairs. After the two parallel
                // checks, a single perpendicular test of one member from each pair covers both
                // runs.
                if (!heng.IsParallel(heng1.Line, 0.0001))
                {
                    connMSG = "Start线与EndStart不平行";
                    return familyInstance1;
                }

                if (!shu1.IsParallel(shu2.Line, 0.0001))
                {
                    connMSG = "Start_A线与EndStart_A不平行";
                    return familyInstance1;
                }
                if (!heng.IsVertical(shu1.Line))
                {
                    connMSG = "横竖线不垂直";
                    return familyInstance1;
                }

                // GetDLineP is applied to each crossing-run line against the first run's line. A
                // null result from either call stops the method before any model edits.
                XYZ xyz = WelviVio.Revit.HYRevitTools.GetDLineP(start2, end2, start, end);
                XYZ xyz1 = WelviVio.Revit.HYRevitTools.GetDLineP(start3, end3, start, end);
                if (xyz == null || xyz1 == null)
                {
                    connMSG = "求交点失败";
                    return familyInstance1;
                }
                // The two points must be at most twice the larger diameter of the crossing pair
                // apart. For diameters 0.5 and 0.8 the limit is 1.6, so points 1.2 apart pass and
                // points 2.0 apart fail.
                if (xyz.DistanceTo(xyz1) > (GetLargerDiameter(oriDuctEndPipin_A, oriDuctStartPipin_A) * 2))
                {
                    connMSG = "Start_A线与EndStart_A点超出范围";
                    return familyInstance1;
                }
                // The same check runs with the roles swapped: the first run's line against each
                // crossing line, limited by twice the first pair's larger diameter.
                XYZ xyz2 = WelviVio.Revit.HYRevitTools.GetDLineP(start, end, start2, end2);
                XYZ xyz3 = WelviVio.Revit.HYRevitTools.GetDLineP(start, end, start3, end3);
                if (xyz2 == null || xyz3 == null)
                {
                    connMSG = "求交点失败";
                    return familyInstance1;
                }
                if (xyz2.DistanceTo(xyz3) > (GetLargerDiameter(oriDuctEndPipin, oriDuctStartPipin) * 2))
                {
                    connMSG = "Start线与EndStart点超出范围";
                    return familyInstance1;
                }
                // These flags matter only when a run is a single duct. Splitting is allowed only
                // if the crossing point lies on that duct's own line.
                bool jxz1 = heng.IsPointOnLine(xyz);
                bool jxz2 = shu1.IsPointOnLine(xyz2);

                //映射同一条风管
                WelviVio.Revit.HYRotateFamilyInstance thYRotateFamilyInstance = new WelviVio.Revit.HYRotateFamilyInstance();
                // Holds the distance sum of the second pick in each split below.
                double _ductLength = 0;
                // When both picks of the first run are on one duct, the duct is split at xyz into
                // two pieces. Otherwise the second duct is used as it is.
                if (oriDuctStartPipin.Piping.UniqueId == oriDuctEndPipin.Piping.UniqueId)
                {
                    if (!jxz1)
                    {
                        connMSG = "同一风管，横线与中线交点错误";
                        return familyInstance1;
                    }
                    IList<Duct> ducts1 = new List<Duct>();
                    ducts1 = oriDuctStartPipin.Separate(xyz);      //以start Endstart点求交点进行风管打断               
                    // For each pick, sums the distances from the pick to both curve ends of piece
                    // 1. The pick with the smaller sum is nearer piece 1. Example: piece 1 spans x
                    // = 0..10, pick 0 at x = -5 gives 5+15 = 20, and pick 1 at x = 5 gives 5+5 =
                    // 10.
                    var dis1 = xyzs[0].DistanceTo(HYRevitTools.GetElementCurve(ducts1[1], 0)) + xyzs[0].DistanceTo(HYRevitTools.GetElementCurve(ducts1[1], 1));
                    _ductLength = xyzs[1].DistanceTo(HYRevitTools.GetElementCurve(ducts1[1], 0)) + xyzs[1].DistanceTo(HYRevitTools.GetElementCurve(ducts1[1], 1));//另外一个点求交距离打断点位置比较
                    // In that example 20 > 10, so piece 1 goes to duct (the pick-1 side) and piece
                    // 0 stays with the pick-0 side. Each side keeps the piece nearest its own
                    // pick.
                    if (dis1 > _ductLength)
                    {
                        duct = new WelviVio.Revit.HYPiping<Duct>(ducts1[1], oriDuctStartPipin.GlobalPoint);
                        oriDuctStartPipin = new WelviVio.Revit.HYPiping<Duct>(ducts1[0], oriDuctStartPipin.GlobalPoint);
                    }
                    else
                    {
                        duct = new WelviVio.Revit.HYPiping<Duct>(ducts1[0], oriDuctStartPipin.GlobalPoint);
                        oriDuctStartPipin = new WelviVio.Revit.HYPiping<Duct>(ducts1[1], oriDuctStartPipin.GlobalPoint);
                    }
                    // Regenerates so the split geometry is current before the pieces are passed to
                    // MovePiping.
                    document.Regenerate();
                    thYRotateFamilyInstance.MovePiping(duct.Piping);
                    thYRotateFamilyInstance.MovePiping(oriDuctStartPipin.Piping);
                }
                else
                {
                    // With two separate ducts, duct is simply a fresh wrapper of the second duct.
                    duct = new WelviVio.Revit.HYPiping<Duct>(oriDuctEndPipin.Piping, oriDuctEndPipin.GlobalPoint);
                }
                // The crossing run gets the same split-and-assign treatment, cut at xyz2 and
                // judged by picks 2 and 3.
                if (oriDuctStartPipin_A.Piping.UniqueId == oriDuctEndPipin_A.Piping.UniqueId)
                {
                    if (!jxz2)
                    {
                        connMSG = "同一风管，竖线与中线交点错误";
                        return familyInstance1;
                    }
                    IList<Duct> ducts1 = new List<Duct>();
                    // This split and the one above run before the sub-transaction starts, so its
                    // rollback does not undo them.
                    ducts1 = oriDuctStartPipin_A.Separate(xyz2);
                    var dis1 = xyzs[2].DistanceTo(HYRevitTools.GetElementCurve(ducts1[1], 0)) + xyzs[2].DistanceTo(HYRevitTools.GetElementCurve(ducts1[1], 1));
                    _ductLength = xyzs[3].DistanceTo(HYRevitTools.GetElementCurve(ducts1[1], 0)) + xyzs[3].DistanceTo(HYRevitTools.GetElementCurve(ducts1[1], 1));//另外一个点求交距离打断点位置比较
                    if (dis1 > _ductLength)
                    {
                        duct_A = new WelviVio.Revit.HYPiping<Duct>(ducts1[1], oriDuctStartPipin_A.GlobalPoint);
                        oriDuctStartPipin_A = new WelviVio.Revit.HYPiping<Duct>(ducts1[0], oriDuctStartPipin_A.GlobalPoint);
                    }
                    else
                    {
                        duct_A = new WelviVio.Revit.HYPiping<Duct>(ducts1[0], oriDuctStartPipin_A.GlobalPoint);
                        oriDuctStartPipin_A = new WelviVio.Revit.HYPiping<Duct>(ducts1[1], oriDuctStartPipin_A.GlobalPoint);
                    }
                    document.Regenerate();
                    thYRotateFamilyInstance.MovePiping(duct_A.Piping);
                    thYRotateFamilyInstance.MovePiping(oriDuctStartPipin_A.Piping);
                }
                else
                {
                    duct_A = new WelviVio.Revit.HYPiping<Duct>(oriDuctEndPipin_A.Piping, oriDuctEndPipin_A.GlobalPoint);
                }

                // For each of the four ducts, takes its connector nearest xyz. These are the ends
                // the fitting will join.
                var connStart = oriDuctStartPipin.GetCloseConnector(xyz, false);
                var connStart1 = duct.GetCloseConnector(xyz, false);
                var connStart_A = oriDuctStartPipin_A.GetCloseConnector(xyz, false);
                var connStart_A1 = duct_A.GetCloseConnector(xyz, false);
                // Each pair's facing ends must point in opposite directions. The first pair is
                // tested with tolerance 0.003 and the crossing pair with 0.0005.
                if (!connStart.CoordinateSystem.BasisZ.IsAlmostEqualTo(-1 * connStart1.CoordinateSystem.BasisZ, 0.003))
                {
                    connMSG = "start-start连接错误";
                    return familyInstance1;
                }
                if (!connStart_A.CoordinateSystem.BasisZ.IsAlmostEqualTo(-1 * connStart_A1.CoordinateSystem.BasisZ, 0.0005))
                {
                    connMSG = "start_A-start_A方向不相反";
                    return familyInstance1;
                }
                // With no family names given, the four ducts go to NewSomeConnect instead and no
                // cross fitting is placed here.
                if (listName == null)
                {
                    var listDuct = new List<Duct>();
                    listDuct.Add(oriDuctStartPipin.Piping);
                    listDuct.Add(duct.Piping);
                    listDuct.Add(oriDuctStartPipin_A.Piping);
                    listDuct.Add(duct_A.Piping);
                    NewSomeConnect(listDuct);
                    return null;
                }
                string str_1 = "";
                // The result selects the family name. -1 is an error, 0 picks listName[0], 2 picks
                // listName[2], and 1 or any other value picks listName[1]. A result of 2 therefore
                // needs at least three names in listName.
                var MaxAngle = oriDuctStartPipin.CheckDuctsRelation(oriDuctStartPipin.Piping, oriDuctStartPipin_A.Piping);//最大角度的线
                if (MaxAngle == -1)
                {
                    connMSG = "线夹角计算错误";
                    return familyInstance2;
                }
                else if (MaxAngle == 0)
                {
                    str_1 = listName[0];//直线接弯头               
                }
                else if (MaxAngle == 1)
                {
                    str_1 = listName[1];//夹角弯头
                }
                else if (MaxAngle == 2)
                {
                    str_1 = listName[2];
                }
                else
                {
                    str_1 = listName[1];
                }
                //COMBINE 名称有带中间合并名称
                string name = "";
                var CSPD = new ConnectDuctManage();
                // GetFamilySymbol may report a reason through name. When the symbol is missing,
                // that text is returned in preference to the generic message.
                var familyType = CSPD.GetFamilySymbol(str_1, document, ref name);//族类型

                if (familyType == null)
                {
                    if (!string.IsNullOrEmpty(name))
                    {
                        connMSG = name;
                        return familyInstance2;
                    }
                    connMSG = "获取中心线（管道族）的弯头不存在";
                    return familyInstance2;
                }
                // The symbol is activated before placement, because an inactive symbol cannot be
                // used to create an instance.
                familyType.Activate();
                var connHelper = new WelviVio.Revit.ConnectHelper();
                // Every model edit from here to Commit sits in this sub-transaction. Any later
                // early return or exception leaves it uncommitted, and the finally block rolls it
                // back.
                subTransaction1 = new SubTransaction(document);
                subTransaction1.Start();
                WelviVio.Revit.UnifiedModified.ActivateFamilySymbol(familyType);
                // The fitting is placed at xyz, the crossing point on the first run, and
                // regenerated so its connectors exist before they are sized.
                FamilyInstance tee = document.Create.NewFamilyInstance(xyz, familyType, StructuralType.NonStructural);
                document.Regenerate();
                // Connector slots 1 and 2 take the first run's pieces and slots 4 and 5 take the
                // crossing run's pieces.
                SetConnectorParameters(tee, oriDuctStartPipin.Piping, 1, false);
                SetConnectorParameters(tee, duct.Piping, 2, false);
                SetConnectorParameters(tee, oriDuctStartPipin_A.Piping, 4, false);
                SetConnectorParameters(tee, duct_A.Piping, 5, false);
                // The outlets are found by direction. The first follows the main connector's axis,
                // the middle one is searched along -Y, and the last follows the middle one's axis.
                Connector pTeeMain = connHelper.GetTeeMainConnector(tee);
                Connector _pTeeOut = connHelper.GetTeeOutConnector(tee, pTeeMain.CoordinateSystem.BasisZ);//START_A
                Connector _pTeeOutXX = connHelper.GetTeeOutConnector(tee, new XYZ(0, -1, 0));//中间
                Connector _pTeeOutEnd = connHelper.GetTeeOutConnector(tee, _pTeeOutXX.CoordinateSystem.BasisZ);//END_A
                // Nudges the fitting 0.05 along its main connector's axis.
                thYRotateFamilyInstance.MoveFamilyInstance(tee, pTeeMain.CoordinateSystem.BasisZ * 0.05);
                // Builds an unbounded vertical axis through xyz as the rotation axis for turning
                // the fitting in plan.
                var line = HYLineEx.HYGetBound(xyz, xyz + new XYZ(0, 0, 1));
                line.MakeUnbound();
                double dXuanZhuanAngle = 0;

                if (pTeeMain != null && connStart != null)
                {
                    if (!pTeeMain.CoordinateSystem.BasisZ.IsAlmostEqualTo(-1 * connStart.CoordinateSystem.BasisZ))
                    {
                        // AngleTo returns an unsigned angle, so the sense of the turn that aligns
                        // the main connector against connStart is unknown at this point.
                        dXuanZhuanAngle = connStart.CoordinateSystem.BasisZ.AngleTo(-1 * pTeeMain.CoordinateSystem.BasisZ);
                    }
                    // If the first turn went the wrong way, a second turn of 2π − 2θ gives a net
                    // turn of −θ. For θ = 30°, 30° + 300° = 330°, which equals −30°.
                    if (dXuanZhuanAngle > 0.0001)
                    {
                        ElementTransformUtils.RotateElement(document, tee.Id, line, dXuanZhuanAngle);
                        document.Regenerate();
                        if (!connStart.CoordinateSystem.BasisZ.IsAlmostEqualTo(-pTeeMain.CoordinateSystem.BasisZ))
                        {
                            ElementTransformUtils.RotateElement(document, tee.Id, line, (2 * Math.PI - 2 * dXuanZhuanAngle));
                            document.Regenerate();
                        }
                    }
                }

                // Results 0 and 1 from CheckConnLocation are accepted. Any other result mirrors
                // the fitting, and the connectors are taken again from the mirrored instance in
                // the order main, out, middle, end.
                var cw = oriDuctStartPipin.CheckConnLocation(_pTeeOutXX, connStart_A);
                if (cw != 1 && cw != 0)
                {
                    var cs = MirrorFittingAndFindTeeConnectors(ref tee, pTeeMain, _pTeeOut, _pTeeOutXX, _pTeeOutEnd);
                    // An empty list means the mirrored connectors could not be matched, so the
                    // method aborts.
                    if (cs.Count <= 0)
                    {
                        connMSG = "根据分段终点排序连接失败";
                        return familyInstance2;
                    }
                    _pTeeOut = cs[1];
                    pTeeMain = cs[0];
                    _pTeeOutXX = cs[2];
                    _pTeeOutEnd = cs[3];
                }

                // After the optional mirror, the middle and end outlets are checked again. A
                // result of -1 or -2 aborts, and the rollback then removes the fitting.
                cw = oriDuctStartPipin.CheckConnLocation(_pTeeOutXX, connStart_A);
                if (cw == -1)
                {
                    connMSG = "不连接 地下管道 连接错误";
                    return familyInstance2;
                }
                if (cw == -2)
                {
                    connMSG = "连接点太近异向";
                    return familyInstance2;
                }

                var cw1 = oriDuctStartPipin.CheckConnLocation(_pTeeOutEnd, connStart_A1);
                if (cw1 == -1)
                {
                    connMSG = "end_A-start_A的方向不相反";
                    return familyInstance2;
                }
                if (cw1 == -2)
                {
                    connMSG = "连接点太近异向";
                    return familyInstance2;
                }
                Connector pWindPipeEnd = null;
                Duct mEPCurve = null;
                FamilyInstance transitionFittin = null;
                Connector connection_ = null;
                Connector connection_t = null;
                // The main connector is joined directly to the first run's facing end.
                // SetDuctReduceFitting then runs on all four ducts before the remaining outlets
                // are joined.
                connStart.ConnectTo(pTeeMain);
                var list1 = new List<Duct>();
                list1.Add(oriDuctStartPipin.Piping);
                list1.Add(oriDuctStartPipin_A.Piping);
                list1.Add(duct.Piping);
                list1.Add(duct_A.Piping);
                CSPD.SetDuctReduceFitting(list1);
                // An outlet joins its duct directly only when CheckConnLocation returns 1 and the
                // size and shape match. Every other case goes through a transition fitting.
                if (oriDuctStartPipin.CheckConnLocation(_pTeeOut, connStart1) == 1)
                {
                    if (IsSameSizeAndShape(_pTeeOut, connStart1))
                    {
                        _pTeeOut.ConnectTo(connStart1);
                    }
                    else
                    {
                        // A name containing COMBINE takes the original first-run duct as the size
                        // source for the connecting segment. Other names use the opposite piece.
                        if (str_1.Contains("COMBINE"))//合并的情况用原管作为大管径
                        {
                            pWindPipeEnd = CreateConnectingDuct(oriDuctStartPipin.Piping, _pTeeOut, ref mEPCurve);
                        }
                        else
                        {
                            pWindPipeEnd = CreateConnectingDuct(duct.Piping, _pTeeOut, ref mEPCurve);
                        }
                        // A temporary duct (mEPCurve) is created from the outlet, and a transition
                        // is built between its free end and the duct connector. The temporary duct
                        // is then deleted and the model regenerated.
                        transitionFittin = document.Create.NewTransitionFitting(pWindPipeEnd, connStart1);
                        document.DeleteElement(mEPCurve);
                        document.Regenerate();
                        // After the deletion, the tee and transition connectors that face each
                        // other are looked up and joined. Nothing is joined if either one is not
                        // found.
                        connection_ = GetFaceToConnector(tee, connStart1);
                        connection_t = GetFaceToConnector(transitionFittin, _pTeeOut);
                        if (connection_ != null && connection_t != null)
                        {
                            connection_.ConnectTo(connection_t);
                        }
                    }

                }
                else 
                {
                    if (str_1.Contains("COMBINE"))//合并的情况用原管作为大管径
                    {
                        pWindPipeEnd = CreateConnectingDuct(oriDuctStartPipin.Piping, _pTeeOut, ref mEPCurve);
                    }
                    else
                    {
                        pWindPipeEnd = CreateConnectingDuct(duct.Piping, _pTeeOut, ref mEPCurve);
                    }
                    transitionFittin = document.Create.NewTransitionFitting(pWindPipeEnd, connStart1);
                    document.DeleteElement(mEPCurve);
                    document.Regenerate();
                     connection_ = GetFaceToConnector(tee, connStart1);
                     connection_t = GetFaceToConnector(transitionFittin, _pTeeOut);
                    if (connection_ != null && connection_t != null)
                    {
                        connection_.ConnectTo(connection_t);
                    }
                }

                // The middle outlet follows the same direct-or-transition rule, always sized from
                // the crossing run's first duct.
                if (oriDuctStartPipin.CheckConnLocation(_pTeeOutXX, connStart_A) == 1)
                {
                    if (IsSameSizeAndShape(_pTeeOutXX, connStart_A))
                    {
                        _pTeeOutXX.ConnectTo(connStart_A);
                    }
                    else
                    {
                        pWindPipeEnd = CreateConnectingDuct(oriDuctStartPipin_A.Piping, _pTeeOutXX, ref mEPCurve);

                        transitionFittin = document.Create.NewTransitionFitting(pWindPipeEnd, connStart_A);
                        document.DeleteElement(mEPCurve);
                        document.Regenerate();
                        connection_ = GetFaceToConnector(tee, connStart_A);
                        connection_t = GetFaceToConnector(transitionFittin, _pTeeOutXX);
                        if (connection_ != null && connection_t != null)
                        {
                            connection_.ConnectTo(connection_t);
                        }
                    }
                }
                else
                {
                    pWindPipeEnd = CreateConnectingDuct(oriDuctStartPipin_A.Piping, _pTeeOutXX, ref mEPCurve);

                    transitionFittin = document.Create.NewTransitionFitting(pWindPipeEnd, connStart_A);
                    document.DeleteElement(mEPCurve);
                    document.Regenerate();
                     connection_ = GetFaceToConnector(tee, connStart_A);
                     connection_t = GetFaceToConnector(transitionFittin, _pTeeOutXX);
                    if (connection_ != null && connection_t != null)
                    {
                        connection_.ConnectTo(connection_t);
                    }
                }

                // The end outlet uses the same rule again, sized from the crossing run's opposite
                // piece.
                if (oriDuctStartPipin.CheckConnLocation(_pTeeOutEnd, connStart_A1) == 1)
                {
                    if (IsSameSizeAndShape(_pTeeOutEnd, connStart_A1))
                    {
                        _pTeeOutEnd.ConnectTo(connStart_A1);
                    }
                    else
                    {
                        pWindPipeEnd = CreateConnectingDuct(duct_A.Piping, _pTeeOutEnd, ref mEPCurve);

                        transitionFittin = document.Create.NewTransitionFitting(pWindPipeEnd, connStart_A1);
                        document.DeleteElement(mEPCurve);
                        document.Regenerate();
                        connection_ = GetFaceToConnector(tee, connStart_A1);
                        connection_t = GetFaceToConnector(transitionFittin, _pTeeOutEnd);
                        if (connection_ != null && connection_t != null)
                        {
                            connection_.ConnectTo(connection_t);
                        }
                    }
                }
                else
                {
                    pWindPipeEnd = CreateConnectingDuct(duct_A.Piping, _pTeeOutEnd, ref mEPCurve);

                    transitionFittin = document.Create.NewTransitionFitting(pWindPipeEnd, connStart_A1);
                    document.DeleteElement(mEPCurve);
                    document.Regenerate();
                     connection_ = GetFaceToConnector(tee, connStart_A1);
                     connection_t = GetFaceToConnector(transitionFittin, _pTeeOutEnd);
                    if (connection_ != null && connection_t != null)
                    {
                        connection_.ConnectTo(connection_t);
                    }
                }
                //刷新文档，刷新管件连接
                document.Regenerate();
                // The length parameter is taken from the larger of the crossing run's two ducts.
                SetLengthParameter(tee, GetLargerDuctSize(duct_A.Piping, oriDuctStartPipin_A.Piping));
                // The half diameters of the two runs are passed to SetAngleParameter: the crossing
                // run's value for slots 1 and 2, and the first run's value for slots 4 and 5.
                var height = oriDuctStartPipin_A.GetDiameter() / 2;
                var height1 = oriDuctStartPipin.GetDiameter() / 2;
                SetAngleParameter(tee, height, 1);
                SetAngleParameter(tee, height, 2);
                SetAngleParameter(tee, height1, 4);
                SetAngleParameter(tee, height1, 5);
                // All four ducts go through MovePiping once more after the fitting is sized, still
                // inside the sub-transaction.
                thYRotateFamilyInstance.MovePiping(oriDuctStartPipin.Piping);
                thYRotateFamilyInstance.MovePiping(oriDuctStartPipin_A.Piping);
                thYRotateFamilyInstance.MovePiping(duct.Piping);
                thYRotateFamilyInstance.MovePiping(duct_A.Piping);
                // Commit is the only path that keeps the fitting. Every return before this line
                // leaves the sub-transaction uncommitted.
                subTransaction1.Commit();
                return tee;
            }
            catch (Exception e)
            {
                // The exception is rethrown after the finally block has rolled back any
                // uncommitted sub-transaction.
                familyInstance1 = null;
                throw e;
            }
            finally
            {
                // The status check stops a committed sub-transaction from being rolled back. A
                // null sub-transaction means the failure came before Start, so there is nothing to
                // undo here.
                if (subTransaction1 != null)
                {
                    TransactionStatus transactionStatu = subTransaction1.GetStatus();
                    if (TransactionStatus.Committed != transactionStatu)
                    {
                        subTransaction1.RollBack();
                    }
                }
            }
        }
        /// <summary>
        /// Returns the larger of the two wrapped ducts' diameters and is used as the base of the
        /// crossing-point distance limits.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private double GetLargerDiameter(WelviVio.Revit.HYPiping<Duct> oriDuctEndPipin_A, WelviVio.Revit.HYPiping<Duct> oriDuctStartPipin_A)
        {
            // On a tie the second argument's diameter is returned. The values are equal, so the
            // result is the same either way.
            if (oriDuctEndPipin_A.GetDiameter() > oriDuctStartPipin_A.GetDiameter())
            {
                return oriDuctEndPipin_A.GetDiameter();
            }

            return oriDuctStartPipin_A.GetDiameter();
        }
    }
}
