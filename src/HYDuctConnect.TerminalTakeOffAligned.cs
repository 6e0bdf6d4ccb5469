/*
 * Connects a duct to an air terminal's outlet through a takeoff, choosing one of three layouts
 * from the geometry. DuctConnectAirTerminalTakeOff first rejects an occupied outlet. It then tries
 * a takeoff with a named fitting family when TryAlignTakeOffToDuct succeeds. Failing that, it
 * builds a riser from the point where the outlet's axis meets the duct's axis. When those axes do
 * not meet, it routes a horizontal branch through the points GetIntersectionPoints returns and
 * joins it to the main duct with a takeoff. CreateTransitionDuct builds the flexible-joint version
 * of the outlet leg inside a subtransaction: it places an elbow or tee at the outlet, aligns it
 * through AlignFittingRotation, which relies on FindOppositeConnector, and uses
 * FindMatchingConnector to pick the fitting's other end.
 */
#region Using Directives
using WelviVio.Revit;
using WelviVio.Revit.RevitExtension;
using System;
using System.Collections.Generic;
using System.Linq; 
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using Element = Autodesk.Revit.DB.Element;
using Plane = Autodesk.Revit.DB.Plane;
using BuiltInParameter = Autodesk.Revit.DB.BuiltInParameter;
using BuiltInCategory = Autodesk.Revit.DB.BuiltInCategory;
using ConnectorProfileType = Autodesk.Revit.DB.ConnectorProfileType;
using DisplayUnitType = Autodesk.Revit.DB.DisplayUnitType;
using StructuralType = Autodesk.Revit.DB.Structure.StructuralType;

#endregion

namespace WelviVio.HVAC
{
    /// <summary>
    /// 通头包弯连接
    /// </summary>
    public partial class HYDuctConnect
    {
        /// <summary>
        ///    水平Duct与末端连接成弯头
        /// </summary>
        public bool IsElbow(Duct duct, FamilyInstance terminal)
        {
            // Projects the terminal connector's origin onto the curve between the duct's two end
            // connectors and returns true when the nearest point is one of those ends, meaning the
            // outlet lies at or beyond a tip of the duct rather than beside its length. For a
            // straight duct from (0,0,0) to (10,0,0), an outlet at (12,3,0) projects to (10,0,0)
            // and gives true, while one at (4,3,0) projects to (4,0,0) and gives false.
            var ductMT = new HYPiping<Duct>(duct);
            Connector c1 = GetValidConnector(terminal);
            //判断末端在管线垂直方向是否有交点; 如果有那么就不能创建竖管了;
            IntersectionResult ir = ((Curve)ductMT.StartConnector.Origin.HYGetBound(ductMT.EndConnector.Origin)).
                Project(c1.Origin);
            // IsAlmostEqualTo applies Revit's tolerance, so a projection a hair away from an end
            // still counts as that end.
            if (ductMT.StartConnector.Origin.IsAlmostEqualTo(ir.XYZPoint) ||
                ductMT.EndConnector.Origin.IsAlmostEqualTo(ir.XYZPoint))
            {
                return true;
            }
            return false;
        }


        /// <param name="beFlex">是否是柔性接头</param>
        public bool DuctConnectAirTerminalTakeOff(Duct duct, FamilyInstance airTerminal, ref string connMSG, int alignType, bool beFlex = false)
        {
            // b becomes true only after one of the three layouts finishes; every rejection before
            // that returns false directly, with connMSG set for the caller.
            bool b = false;
            try
            {
                Autodesk.Revit.DB.Document d = duct.Document;
                // Everything below c assumes it is non-null, so a missing connector is rejected
                // here with one that is already connected.
                Connector c = GetValidConnector(airTerminal);
                if (c == null || c.IsConnected)
                {
                    connMSG = Prompts.风口连接失败; //末端上的风口已被占用(H)！
                    return false;
                }
                // list[0] is the outlet origin and list[1] a second point from
                // GetConnectorOffsetPoint; together they define the outlet's axis, which every
                // later intersection test uses.
                List<XYZ> list = new List<XYZ>(); //第一个点 第二个点
                list.Add(c.Origin);
                list.Add(GetConnectorOffsetPoint(c));
                var mt = new HYPiping<Duct>(duct);
                var diaParameter = duct.GetParameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
                var bin = airTerminal.GetParameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
                // The size check runs only when both elements expose a diameter parameter and the
                // two values differ by exact comparison; otherwise nothing is rejected here.
                if (diaParameter != null && bin != null)
                {
                    if (diaParameter.AsDouble() != bin.AsDouble())
                    {
                        // GetDLineP is called twice with the two lines swapped, and the distance
                        // between the two points it returns is compared with the duct's diameter;
                        // a smaller distance rejects the connection.
                        XYZ pll = HYRevitTools.GetDLineP(list[0], list[1], mt.StartConnector.Origin, mt.EndConnector.Origin);
                        //垂直的管道与风口中心的垂距和管道直径对比 (平面2维的连接弯头)
                        if (HYRevitTools.GetDLineP(mt.StartConnector.Origin,
                        mt.EndConnector.Origin, list[0], list[1]).DistanceTo(pll) < mt.GetDiameter())
                        {
                            connMSG = WelviVio.Prompts.垂直风管直径小于末端风口尺寸;  //垂直风管直径小于末端风口尺寸(无法创建弯头)！
                            return false;
                        }
                    }
                }
                // Both lines are made unbound so IntersectCurves works on the full axes rather
                // than on the segments; pp is null when they do not meet and is used only if
                // TryAlignTakeOffToDuct fails.
                var lineAir = (Curve)list[0].HYGetBound(list[1]);
                var lineDuct = (Curve)mt.StartConnector.Origin.HYGetBound(mt.EndConnector.Origin);
                lineAir.MakeUnbound(); lineDuct.MakeUnbound();
                XYZ pp = IntersectCurves(lineAir, lineDuct);
                // The order of the branches matters: the aligned takeoff is tried first, then the
                // riser through pp, and the horizontal route only when neither applies.
                if (TryAlignTakeOffToDuct(duct, c))
                {
                    bool findFitting = false;
                    // Looks for a loaded fitting symbol of that family; if none is found, the .rfa
                    // of the same name is loaded from GetTakeOffFittingPath and its first non-null
                    // symbol is used.
                    var list2 = HYElementFilter.GetElementByCategory(d, typeof(FamilySymbol),

                          BuiltInCategory.OST_DuctFitting);
                    FamilySymbol ductFittingFamily = null;
                    foreach (var item in list2)
                    {
                        if ((item as FamilySymbol).Family.Name == "活动中心(飞心造)")
                        {
                            findFitting = true;
                            ductFittingFamily = item as FamilySymbol;
                            break;
                        }
                    }
                    if (!findFitting)
                    {
                        Family temFamily = null;
                        if (d.LoadFamily(UnifiedModified.GetTakeOffFittingPath() + @"活动中心(飞心造).rfa", out temFamily))
                        {
                            foreach (FamilySymbol symbol in temFamily.GetSymbols())
                            {
                                if (symbol != null)
                                {
                                    ductFittingFamily = symbol;
                                    break;
                                }
                            }
                        }
                    }
                    // The duct's first takeoff is switched to this family only when
                    // CheckFirstTakeOff reports it is not already set.
                    if (!mt.CheckFirstTakeOff("活动中心(飞心造)"))
                    {
                        mt.ChangeFirstTakeOff(ductFittingFamily);
                    }
                    
                    // The factor -1 places fCenter on the far side of the outlet, where the
                    // temporary riser starts.
                    XYZ fCenter = GetConnectorOffsetPoint(c, -1);

                    // The temporary riser exists only to supply a connector for NewTakeoffFitting.
                    // It is aligned and then deleted right after the fitting is created, before
                    // the fitting is joined to the outlet.
                    Duct tempDuct = CreateAndConnectDuct(fCenter, c, mt);
                    HYPiping<Duct> tempMT = new HYPiping<Duct>(tempDuct);

                    // NewTakeoffFitting needs a connector of the riser plus the main duct. The
                    // fitting is then joined to the outlet through the connector
                    // GetElementUnConnector returns, switched to the chosen symbol, and
                    // regenerated so the symbol change takes effect.
                    FamilyInstance ins = d.Create.NewTakeoffFitting(tempMT.GetAppropriateConnector(c.Origin), mt.Piping);
                    // SetConnectOffset must run while the temporary duct still exists, because it
                    // is deleted on the next step.
                    SetConnectOffset(mt.Piping, tempDuct, alignType); //连接主干线

                    RevitDocumentExtension.DeleteElement(d, tempDuct);

                    HYRevitTools.GetElementUnConnector(ins).ConnectTo(c);
                    ins.Symbol = ductFittingFamily;
                    d.Regenerate();

                    b = true;
                }
                else if (pp != null)
                {
                    // pp lies on both the main duct's axis and the outlet's axis, so this riser
                    // runs straight from the trunk to the outlet. RotateRiserDuct turns it to
                    // match the outlet before the takeoff is placed at its end nearest pp and the
                    // alignment offset is applied.
                    Duct tempDuct = CreateAndConnectDuct(pp, c, mt);//主管中心点，当前风口的连接器，主线
                    HYPiping<Duct> tempMT = new HYPiping<Duct>(tempDuct); //duct转HYpipping
                    RotateRiserDuct(mt, tempMT, c);
                    d.Create.NewTakeoffFitting(tempMT.GetAppropriateConnector(pp), mt.Piping);
                    d.Regenerate();
                    SetConnectOffset(mt.Piping, tempDuct, alignType); //连接主干线
                    b = true;
                }
                else
                {
                    //水平连接的情况
                    int j = 1;
                    // j is passed by reference and must come back as 1 with at least two points.
                    // list3[0] is where the branch leaves the main duct, and list3[1] is the
                    // corner where it turns toward the outlet; the outlet leg ends at list3[1] and
                    // the trunk-side leg runs from list3[1] to list3[0].
                    IList<XYZ> list3 = GetIntersectionPoints(list[0], list[1], mt, ref j);
                    if (j == 1 && list3 != null && list3.Count > 1)
                    {
                        //水平连接
                        Autodesk.Revit.DB.Mechanical.Duct subDuct = null;
                        Autodesk.Revit.DB.Mechanical.Duct subBeginDuct = null;
                        // For a round outlet, the branch ducts are made with Duct.Create using the
                        // main duct's system and level. The type is replaced by the first duct
                        // type whose family-and-type name contains 矩形 and not 共享; if none matches,
                        // the main duct's own type is kept.
                        if (c.Shape == ConnectorProfileType.Round)
                        {
                            ElementId elementId2 = duct.GetParameter(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM).AsElementId();
                            ElementId elementId3 = duct.GetParameter(BuiltInParameter.ELEM_TYPE_PARAM).AsElementId();
                            ElementId levelId2 = duct.GetParameter(BuiltInParameter.RBS_START_LEVEL_PARAM).AsElementId();

                            // 筛选所有矩形风管的类型
                            var filter = new ElementClassFilter(typeof(DuctType));
                            foreach (DuctType type in new FilteredElementCollector(d).WherePasses(filter))
                            {
                                // 检查类型名称中是否包含"矩形"
                                var name = type.FamilyName + "-" + type.Name;
                                if (name.Contains("矩形") && !name.Contains("共享"))
                                {
                                    elementId3 = type.Id;
                                    // 找到矩形风管类型，可以将其 ID 存储或进一步处理
                                    break;
                                }
                            }
                            // When the terminal is bigger than the duct, the outlet leg goes
                            // through a transition (or through CreateTransitionDuct when beFlex is
                            // set), and the trunk-side leg copies the main duct's parameters.
                            if (CheckTerminalSizeBiggerThanDuctSize(duct, airTerminal))
                            {
                                if (!beFlex)
                                {
                                    FamilyInstance familyInstance = null;
                                    subDuct = DuctTransitionConnectTerminal(duct, airTerminal, d, c.Origin, list3[1], out familyInstance);
                                }
                                else
                                {
                                    subDuct = CreateTransitionDuct(d, list3[1], c, mt);
                                }
                                // The trunk-side leg runs from the corner back to list3[0], next
                                // to the main duct.
                                subBeginDuct = Duct.Create(d, elementId2, elementId3, levelId2, list3[1], list3[0]);
                                DuctSetParameter(duct, subBeginDuct, false, null);
                            }
                            else       //风口比风管小
                            {
                                if (!beFlex)
                                {
                                    // The plain outlet leg runs from the outlet to the corner, is
                                    // sized from the outlet connector, and is joined to the outlet
                                    // through its connector nearest c.Origin.
                                    subDuct = Duct.Create(d, elementId2, elementId3, levelId2, c.Origin, list3[1]);
                                    SetDuctSizeFromConnector(c, subDuct, false);
                                    Connector mc = new HYPiping<Duct>(subDuct).GetNearConnectorToPoint(c.Origin);
                                    c.ConnectTo(mc);
                                }
                                else
                                {
                                    subDuct = CreateTransitionDuct(d, list3[1], c, mt);
                                }
                                subBeginDuct = Duct.Create(d, elementId2, elementId3, levelId2, list3[1], list3[0]);
                                // When the terminal is smaller, the trunk-side leg is also sized
                                // from the outlet, so both legs match the outlet rather than the
                                // trunk.
                                SetDuctSizeFromConnector(c, subBeginDuct, false);
                            }
                        }
                        else
                        {
                            // A rectangular outlet uses the same four size-and-flex cases, but the
                            // ducts are made with NewDuct from the main duct, and
                            // CreateAndConnectDuct attaches the plain leg to the outlet itself.
                            if (CheckTerminalSizeBiggerThanDuctSize(duct, airTerminal))
                            {
                                if (!beFlex)
                                {
                                    FamilyInstance familyInstance = null;
                                    subDuct = DuctTransitionConnectTerminal(duct, airTerminal, d, c.Origin, list3[1], out familyInstance);
                                }
                                else
                                {
                                    subDuct = CreateTransitionDuct(d, list3[1], c, mt);
                                }
                                subBeginDuct = HYRevitTools.NewDuct(mt.Piping, list3[1], list3[0]);
                                DuctSetParameter(duct, subBeginDuct, false, null);
                            }
                            else
                            {
                                if (!beFlex)
                                {
                                    subDuct = CreateAndConnectDuct(list3[1], c, mt);
                                }
                                else
                                {
                                    subDuct = CreateTransitionDuct(d, list3[1], c, mt);
                                }
                                subBeginDuct = HYRevitTools.NewDuct(mt.Piping, list3[1], list3[0]);
                                SetDuctSizeFromConnector(c, subBeginDuct, false);
                            }
                        }
                        // Regenerating first puts the new ducts' connectors in their final places
                        // before the elbow at list3[1] joins the two legs.
                        d.Regenerate();
                        HYPiping<Duct> subDuctMT = new HYPiping<Duct>(subDuct);
                        HYPiping<Duct> subBeginDuctMT = new HYPiping<Duct>(subBeginDuct);
                        var dom = subDuctMT.GetCloseConnector(c.Origin, false);

                        ConnectDuctsWithElbow(subDuctMT, subBeginDuctMT, list3[1], d);
                        //连接后，要立即保存以下信息，不保存寻优不成功，会导致变动
                        var dl = UnifiedModified.GetSegmentRuleFitting(mt.Piping.DuctType, 6);
                        //风口和水平管道连接，需要新建TakeOff ，接头创建使用均匀送风(伸长段管)
                        if (subBeginDuctMT.Shape == ConnectorProfileType.Round)
                        {
                            var tem01 = GetOrLoadFamilySymbol(d, "段管-均分3侧送+连管");
                            List<Duct> duct02 = new List<Duct>();
                            duct02.Add(mt.Piping);
                            duct02.Add(subBeginDuct);
                            List<XYZ> list4 = new List<XYZ>();
                            list4.Add(mt.StartConnector.Origin);
                            list4.Add(subBeginDuctMT.StartConnector.Origin);
                            string titleName = string.Empty;
                            NewTakeOffFitting(duct02, list4, tem01, ref titleName);

                        }
                        else
                        {
                            // When isDefault is false, the named symbol is activated, set as the
                            // first takeoff on both ducts, and also assigned directly to the new
                            // fitting. When it is true, the duct type's own takeoff is used.
                            if (!this.isDefault)
                            {

                                var tem01 = GetOrLoadFamilySymbol(d, "直接头均匀送风段管-setup");
                                tem01.Activate();
                                mt.ChangeFirstTakeOff(tem01);

                                subBeginDuctMT.ChangeFirstTakeOff(tem01);
                                d.Regenerate();
                                //添加接头
                                d.Create.NewTakeoffFitting(subBeginDuctMT.GetAppropriateConnector(list3[0]), mt.Piping).Symbol = tem01;
                            }
                            else
                            {
                                //添加接头
                                d.Create.NewTakeoffFitting(subBeginDuctMT.GetAppropriateConnector(list3[0]), mt.Piping);
                            }
                        }
                        d.Regenerate();
                        UnifiedModified.SetSegmentRuleFitting(mt.Piping.DuctType, 6, dl);

                        // The alignment offset is applied to the trunk-side leg last, after the
                        // takeoff and elbow are already connected.
                        SetConnectOffset(mt.Piping, subBeginDuct, alignType); //连接主干线
                        b = true;
                    }
                    else
                    {
                        // Reached when GetIntersectionPoints does not return j == 1 with two
                        // points; the message asks for a vertical connection instead.
                        connMSG = WelviVio.Prompts.连接检测出终端与该管道的垂直距离为;  //连接检测出末端与该风管的垂直距离在限定范围内，请做垂直相连操作(P)！
                        return false;
                    }
                }
                return b;
            }
            catch (Exception ex)
            {
                b = false;
                throw ex;
            }
        }

        /// <summary>
        /// Builds the outlet leg for the flexible-joint case: a short duct rising from the outlet,
        /// plus an elbow or tee placed at the outlet. The subtransaction is committed once the
        /// fitting is placed, sized and rotated, and the connections are made after the commit. An
        /// exception before the commit leaves the subtransaction uncommitted, so the finally block
        /// rolls it back. The returned duct runs from p to the riser top, and the caller joins it
        /// to the trunk-side leg at p.
        /// </summary>
        private Duct CreateTransitionDuct(Document d, XYZ p, Connector conn4Air, HYPiping<Duct> mt)
        {
            Duct duct = null;
            SubTransaction st = new SubTransaction(d);
            try
            {
                st.Start();
                if (CheckTerminalSizeBiggerThanDuctSize(mt.Piping, conn4Air.Owner as FamilyInstance))
                {
                    // h is 50 mm in API units; the riser top p2 sits 2h, that is 100 mm, out along
                    // the outlet's BasisZ.
                    double h = WelviVio.Revit.UnitConvert.CovertToAPI(50, DisplayUnitType.DUT_MILLIMETERS);

                    XYZ p2 = conn4Air.Origin + conn4Air.CoordinateSystem.BasisZ * (2 * h);//这个高度就是生成的竖管的长度

                    FamilyInstance ins = null;
                    // The transition is created only to obtain its free connector. The duct made
                    // with it is deleted at once, and the loop keeps the last unconnected
                    // connector it finds on the transition in c.
                    duct = DuctTransitionConnectTerminal(mt.Piping, conn4Air.Owner as FamilyInstance, d, conn4Air.Origin, p2, out ins);
                    d.Regenerate();
                    Connector c = null;
                    List<Connector> result = HYRevitTools.GetElementAllConnector(ins);
                    d.Delete(duct.Id);//删除duct
                    foreach (Connector cc in result)
                    {
                        if (!cc.IsConnected)
                        {
                            c = cc;
                        }
                    }
                    // The replacement duct from p to p2 follows the outlet's shape and takes the
                    // main duct's parameters before being rotated like a riser.
                    duct = CreateDuctByShape(mt.Piping, conn4Air.Shape, p, p2);

                    DuctSetParameter(mt.Piping, duct, false, null);

                    HYPiping<Duct> tempMT = new HYPiping<Duct>(duct);
                    RotateRiserDuct(mt, tempMT, conn4Air);
                    Connector c2 = tempMT.GetCloseConnector(conn4Air.Origin, false);
                    d.Regenerate();
                    string titleName = string.Empty;
                    FamilySymbol subFamilySymbol = null;
                    // Round outlets use the elbow family name and other outlets the tee family
                    // name. A non-empty titleName from the lookup is thrown, which makes the
                    // finally block roll back.
                    if (conn4Air.Shape == ConnectorProfileType.Round)
                    {
                        subFamilySymbol = WelviVio.Revit.HYRevitTools.GetFamilySymbolByName("H_弯头", WelviVio.Revit.UnifiedModified.GetELBOWFittingName(), d, ref titleName);
                    }
                    else
                    {
                        subFamilySymbol = WelviVio.Revit.HYRevitTools.GetFamilySymbolByName("H_弯头", WelviVio.Revit.UnifiedModified.GetTHREEFittingName(), d, ref titleName);
                    }
                    if (!string.IsNullOrEmpty(titleName))
                    {
                        throw new Exception(titleName);
                    }
                    // Revit requires a family symbol to be active before NewFamilyInstance can
                    // place it.
                    if (subFamilySymbol != null && subFamilySymbol.IsActive == false)
                    {
                        subFamilySymbol.Activate();
                    }
                    // The fitting is placed at the outlet origin, on the level GetLevelClose picks
                    // from the active view's level.
                    Level subLevel = WelviVio.Revit.HYRevitTools.GetLevelClose(d.ActiveView.GenLevel, conn4Air.Origin, d);
                    FamilyInstance elbow = d.Create.NewFamilyInstance(conn4Air.Origin, subFamilySymbol, subLevel, StructuralType.NonStructural);

                    d.Regenerate();
                    // In this bigger-terminal case the fitting is sized from the main duct, using
                    // h.
                    SetTerminalSizeFromDuct(mt.Piping, elbow, h);
                    //转动弯头
                    AlignFittingRotation(elbow, conn4Air, d);
                    st.Commit();
                    //连接
                    FindOppositeConnector(elbow, conn4Air).ConnectTo(c);
                    FindMatchingConnector(elbow, conn4Air).ConnectTo(c2);

                    d.Regenerate();
                    return duct;
                }
                else
                {
                    // In the smaller-terminal case the riser is only h, 50 mm, long and no
                    // transition is built.
                    double h = WelviVio.Revit.UnitConvert.CovertToAPI(50, DisplayUnitType.DUT_MILLIMETERS);

                    XYZ vz = conn4Air.Origin + conn4Air.CoordinateSystem.BasisZ * (h);//这个高度就是生成的竖管的长度

                    // A rectangular main duct with a round outlet uses the same type rule as
                    // above: the first type named with 矩形 and without 共享, or else the main duct's
                    // own type.
                    if (mt.Shape == ConnectorProfileType.Rectangular && conn4Air.Shape == ConnectorProfileType.Round)
                    {
                        ElementId systemClassfactionTyoe = mt.Piping.GetParameter(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM).AsElementId();
                        ElementId ductId = mt.Piping.GetParameter(BuiltInParameter.ELEM_TYPE_PARAM).AsElementId();
                        ElementId levelId = mt.Piping.GetParameter(BuiltInParameter.RBS_START_LEVEL_PARAM).AsElementId();

                        // 筛选所有矩形风管的类型
                        var filter = new ElementClassFilter(typeof(DuctType));
                        foreach (DuctType type in new FilteredElementCollector(d).WherePasses(filter))
                        {
                            // 检查类型名称中是否包含"矩形"
                            var name = type.FamilyName + "-" + type.Name;
                            if (name.Contains("矩形") && !name.Contains("共享"))
                            {
                                ductId = type.Id;
                                // 找到矩形风管类型，可以将其 ID 存储或进一步处理
                                break;
                            }
                        }

                        duct = Autodesk.Revit.DB.Mechanical.Duct.Create(d, systemClassfactionTyoe, ductId, levelId, p, vz);
                    }
                    else
                    {
                        duct = WelviVio.Revit.HYRevitTools.NewDuct(mt.Piping, p, vz);
                    }
                    d.Regenerate();
                    // Both the riser and, later, the fitting are sized from the outlet connector,
                    // since here the outlet is the smaller end.
                    SetDuctSizeFromConnector(conn4Air, duct, false);

                    HYPiping<Duct> tempMT = new HYPiping<Duct>(duct);
                    RotateRiserDuct(mt, tempMT, conn4Air);
                    Connector c = tempMT.GetCloseConnector(conn4Air.Origin, false);
                    d.Regenerate();
                    string titleName = string.Empty;
                    FamilySymbol subFamilySymbol = null;
                    if (conn4Air.Shape != ConnectorProfileType.Round)//矩形或者正方形的就获取斜三通 
                    {
                        subFamilySymbol = WelviVio.Revit.HYRevitTools.GetFamilySymbolByName("H_弯头", WelviVio.Revit.UnifiedModified.GetTHREEFittingName(), d, ref titleName);
                    }
                    else
                    {
                        subFamilySymbol = WelviVio.Revit.HYRevitTools.GetFamilySymbolByName("H_弯头", WelviVio.Revit.UnifiedModified.GetELBOWFittingName(), d, ref titleName);
                    }
                    if (!string.IsNullOrEmpty(titleName))
                    {
                        throw new Exception(titleName);
                    }
                    if (subFamilySymbol != null && subFamilySymbol.IsActive == false)
                    {
                        subFamilySymbol.Activate();
                    }
                    Level subLevel = WelviVio.Revit.HYRevitTools.GetLevelClose(d.ActiveView.GenLevel, conn4Air.Origin, d);
                    FamilyInstance elbow = d.Create.NewFamilyInstance(conn4Air.Origin, subFamilySymbol, subLevel, StructuralType.NonStructural);

                    d.Regenerate();
                    SetTerminalSizeFromConnector(conn4Air, elbow, h);
                    //转动弯头
                    AlignFittingRotation(elbow, conn4Air, d);
                    st.Commit();
                    //连接
                    FindOppositeConnector(elbow, conn4Air).ConnectTo(conn4Air);
                    FindMatchingConnector(elbow, conn4Air).ConnectTo(c);
                    d.Regenerate();
                    return duct;
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                // Any status other than Committed, whether from an exception or from a throw on a
                // missing family, leads to a rollback.
                Autodesk.Revit.DB.TransactionStatus status = st.GetStatus();
                if (st != null && status != Autodesk.Revit.DB.TransactionStatus.Committed)
                {
                    st.RollBack();
                }
            }
        }

        /// <summary>
        /// Returns the first HVAC connector of fm that points the same way as c (BasisZ within
        /// 0.001). If none does, it returns the one farthest from c.Origin: distance starts at -1,
        /// so the first connector checked always becomes a candidate. The result is null only when
        /// fm has no HVAC connectors.
        /// </summary>
        private Connector FindMatchingConnector(Autodesk.Revit.DB.FamilyInstance fm, Connector c)
        {
            Connector result = null;
            double distance = -1;
            XYZ o = c.Origin;
            XYZ bz = c.CoordinateSystem.BasisZ;
            foreach (Connector item in HYRevitTools.GetElementConnector(fm, Domain.DomainHvac))
            {
                //延方向的闭合连接器
                if (bz.IsAlmostEqualTo(item.CoordinateSystem.BasisZ, 0.001))
                {
                    result = item;
                    break;
                }
                else
                {
                    if (item.Origin.DistanceTo(o) > distance)
                    {
                        distance = item.Origin.DistanceTo(o);
                        result = item;
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Returns the first HVAC connector of fm pointing directly against c, which is the end
        /// that mates face to face with it. If none does, it returns the connector nearest
        /// c.Origin. For example, an outlet with BasisZ (0,0,-1) is matched by a fitting connector
        /// with BasisZ (0,0,1).
        /// </summary>
        private Connector FindOppositeConnector(FamilyInstance fm, Connector c)
        {
            Connector result = null;
            XYZ o = c.Origin;
            XYZ bz = c.CoordinateSystem.BasisZ;
            double distance = double.MaxValue;
            foreach (Connector item in HYRevitTools.GetElementConnector(fm, Domain.DomainHvac))
            {
                //反方向的闭合连接器
                if (bz.IsAlmostEqualTo(-item.CoordinateSystem.BasisZ, 0.001))
                {
                    result = item;
                    break;
                }
                else
                {
                    if (item.Origin.DistanceTo(o) < distance)
                    {
                        distance = item.Origin.DistanceTo(o);
                        result = item;
                    }
                }
            }
            return result;
        }
        private void AlignFittingRotation(FamilyInstance fm, Connector conn, Document d)
        {
            Connector connClose = FindOppositeConnector(fm, conn);
            XYZ vz1 = (connClose.CoordinateSystem.BasisZ).Normalize();
            XYZ vz2 = (conn.CoordinateSystem.BasisZ).Normalize();
            // The angle between the fitting end's direction and the outlet's is measured about
            // their cross product in radians and converted to degrees only for the test. At 0 or
            // 180 degrees the vectors are parallel and the cross product is zero, so no axis can
            // be built and no rotation is done. For example, vz1 (1,0,0) and vz2 (0,0,-1) give 90
            // degrees and a turn about an axis through conn.Origin along (0,1,0).
            double result = HYRevitTools.GetTwoVectorAngle(vz1, vz2, (vz1).CrossProduct(vz2));
            double resultAngle = result * 180 / Math.PI;
            if (resultAngle != 0 && resultAngle != 180)
            {

                Line axis = Line.CreateBound(conn.Origin, conn.Origin.Add(vz1.CrossProduct(vz2).Normalize()));
                ElementTransformUtils.RotateElement(d, fm.Id, axis, result);
            }
            // The second step measures the angle from the fitting end's reversed BasisY to the
            // outlet's BasisY about -BasisZ. It then turns the fitting by the negated angle about
            // a line running from conn.Origin 100 units along the outlet's BasisZ, again skipping
            // 0 and 180 degrees.
            double result1 = HYRevitTools.GetTwoVectorAngle(-connClose.CoordinateSystem.BasisY, conn.CoordinateSystem.BasisY, -conn.CoordinateSystem.BasisZ);
            double resultAngle1 = result1 * 180 / Math.PI;
            if (resultAngle1 != 0 && resultAngle1 != 180)
            {
                XYZ griddle = conn.Origin + conn.CoordinateSystem.BasisZ * (100);
                Line axis = Line.CreateBound(conn.Origin, griddle);
                ElementTransformUtils.RotateElement(d, fm.Id, axis, -result1);
            }

            // MovePiping receives the fitting and the outlet's unit direction after both rotations
            // are done.
            HYRotateFamilyInstance hYRotateFamily = new HYRotateFamilyInstance();
            hYRotateFamily.MovePiping(fm, vz2);
        }



    }
}
