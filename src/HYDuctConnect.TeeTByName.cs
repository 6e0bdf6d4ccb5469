/*
 * Builds a duct tee fitting in a Revit document from three ducts and their picked points, in two
 * variants. NewTeeFittingT checks the ducts and finds where the branch line meets the main line.
 * It splits the main duct when the main and through outlets are one element, then places and sizes
 * a tee family instance there. It turns the tee in plan to face the main duct and joins each
 * outlet directly or through a transition fitting. NewTeeFittingHT tips the tee a quarter turn
 * about a horizontal axis, turns it in plan and joins all three ducts directly. Both work inside a
 * SubTransaction committed only on success, report failures through connMSG and return null on
 * failure.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using WelviVio.Revit;
using WelviVio.Revit.RevitExtension;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace WelviVio.HVAC
{

	/// <summary>
	/// 风管连接类
	/// </summary>
    public partial class HYDuctConnect
    {
        #region 三通
        #region 横向宽带-竖向宽边三通
        /// <summary>
        /// 新建风管三通
        /// </summary>
        /// <param name="ducts">三个风管</param>
        /// <param name="xyzs">连接点</param>
        /// <param name="fittingName">wide-wide翻译配件名称</param>
        /// <param name="connMSG">错误反馈信息</param>
        /// <returns>三通对象</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public FamilyInstance NewTeeFittingT(IList<Duct> ducts, IList<XYZ> xyzs, string fittingName, ref string connMSG)
        {
            // Declared outside the try so the finally block can reach them; fitting is the value
            // handed back on every failure path.
            SubTransaction transaction = null;
            FamilyInstance fitting = null;
            Document doc = null;
            try
            {
                // ducts[0] is taken as the main duct, ducts[1] as the straight-through outlet and
                // ducts[2] as the side branch, and xyzs pairs each with its picked point, so both
                // lists must hold exactly three entries.
                if (ducts.Count != 3 || xyzs.Count != 3)
                {
                    connMSG = "选择了错误的三个零件，结果为空！";
                    return fitting;
                }
                doc = ducts[0].Document;
                //选取公共点
                HYPiping<Duct> centerEx = new HYPiping<Duct>(ducts[0], xyzs[0]);
                HYPiping<Duct> out1Ex = new HYPiping<Duct>(ducts[1], xyzs[1]);
                HYPiping<Duct> out2Ex = new HYPiping<Duct>(ducts[2], xyzs[2]);
                HYPiping<Duct> out1ExDislocation = null;
                // Ids are compared pair by pair: the main and through ducts may be the same
                // element, which is handled later by splitting, but the branch must differ from
                // both.
                if (centerEx.Piping.Id.Equals(out1Ex.Piping.Id) && centerEx.Piping.Id.Equals(out2Ex.Piping.Id))
                {
                    connMSG = "3个零件元素Id均包含同一个零件";
                    return fitting;
                }
                if (centerEx.Piping.Id.Equals(out2Ex.Piping.Id))
                {
                    connMSG = "主管分支管Id均包含同一个零件";
                    return fitting;
                }
                if (out1Ex.Piping.Id.Equals(out2Ex.Piping.Id))
                {
                    connMSG = "两分支管Id均包含同一个零件";
                    return fitting;
                }

                // With no fitting name the ducts go to NewSomeConnect instead and the method
                // returns null without setting a message; ducts[1] is left out of that list when
                // it is the same element as ducts[0].
                if (fittingName == null)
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

                //判断竖直方向
                HYLine line = new HYLine(centerEx.StartConnector.Origin, centerEx.EndConnector.Origin);
                HYLine line2 = new HYLine(out2Ex.StartConnector.Origin, out2Ex.EndConnector.Origin);
                // Unless the name contains Wide(Wide), the main line must pass HYLine.IsVertical
                // against the branch line; Wide(Wide) names allow an angled branch, which is
                // checked later against the 25 to 90 degree range.
                if (!line.IsVertical(line2.Line) && !fittingName.Contains("Wide(Wide)")) //横向支撑风管也要满足
                {
                    connMSG = "只有水平或竖直放置的管道可以创建T形三通。";
                    return fitting;
                }
                //确认主管段上有连接件
                XYZ orgin = centerEx.StartConnector.Origin;
                XYZ end = centerEx.EndConnector.Origin;
                HYLine line1 = new HYLine(orgin, end);

                XYZ point = out2Ex.StartConnector.Origin;
                XYZ pointEnd = out2Ex.EndConnector.Origin;
                point.HYGetBound(pointEnd);
                // The through duct must be parallel to the main duct before any intersection is
                // sought.
                if (!centerEx.IsParallel(out1Ex.Piping))
                {
                    connMSG = "两个转换件的直线端点方向应该相同";
                    return fitting;
                }
                // P_Final is where the branch line (point to pointEnd) meets the main line (orgin
                // to end); a null result means the lines have no meeting point.
                XYZ P_Final = HYRevitTools.GetDLineP(point, pointEnd, orgin, end);
                if (P_Final == null)
                {
                    connMSG = "线线无交点";
                    return fitting;
                }

                // Z is replaced by the main duct's start elevation, so the tee sits at main-duct
                // height even when the computed point lies at another height.
                P_Final = new XYZ(P_Final.X, P_Final.Y, orgin.Z);

                // The sub-transaction starts before the split, so a refusal after it leaves the
                // main duct whole.
                transaction = new SubTransaction(doc);
                transaction.Start();
                var TT = new HYRotateFamilyInstance();
                // flag records whether P_Final lies on the main segment; it decides both whether a
                // split is possible and whether a main/through pair that does not face each other
                // is accepted.
                bool flag = line1.IsPointOnLine(P_Final);
                // When main and through are one element it is split at P_Final; MovePiping is
                // applied to both pieces, and the piece nearer xyzs[0] becomes the new main while
                // the other becomes the through outlet.
                if (centerEx.Piping.UniqueId == out1Ex.Piping.UniqueId)
                {
                    if (!flag)
                    {
                        connMSG = "主管自身连接点在主管上。";
                        return fitting;
                    }
                    IList<Duct> ducks = new List<Duct>();
                    ducks = centerEx.Separate(P_Final);
                    TT.MovePiping(ducks[0]);
                    TT.MovePiping(ducks[1]);
                    doc.Regenerate();
                    var newducts = SortDuctsByDistance(ducks, xyzs[0]);
                    centerEx = new HYPiping<Duct>(newducts[0]);
                    out1ExDislocation = new HYPiping<Duct>(newducts[1]);
                }
                else
                {
                    // Separate ducts keep the through duct and its own picked point as they are.
                    out1ExDislocation = new HYPiping<Duct>(out1Ex.Piping, out1Ex.GlobalPoint);
                }
                // For each duct the connector nearest P_Final is the end the tee will be joined
                // to.
                var centerConnector = centerEx.GetCloseConnector(P_Final, false);
                var out1Connector = out1ExDislocation.GetCloseConnector(P_Final, false);
                var out2Connector = out2Ex.GetCloseConnector(P_Final, false);
                // Main and through connectors count as facing when their Z bases are opposite
                // within 0.0005; if they do not face, the layout is accepted only when P_Final
                // lies on the main segment.
                if (!centerConnector.CoordinateSystem.BasisZ.IsAlmostEqualTo(-1 * out1Connector.CoordinateSystem.BasisZ, 0.0005))
                {
                    if (!flag)
                    {
                        connMSG = "主管上有分支管。";
                        return fitting;
                    }
                }


                string srtName = fittingName;
                //判断三条风管的直径关系，目前不支持大小大三通
                int duckTpye = centerEx.CheckDuctsRelation(centerEx.Piping, out2Ex.Piping);
                if (duckTpye == -1)//支管大到主管连接，不支持
                {
                    connMSG = "此连接，长管一头大小不能超过另一头大小！";
                    return fitting;
                }



                FamilySymbol familySymbol = null;
                string error = "";
                ConnectDuctManage manage = new ConnectDuctManage();
                // isDefault selects the symbol source: when false, the named symbol is looked up
                // through ConnectDuctManage and its error text is reported if it produced any;
                // when true, the first Junctions routing rule of the main duct's type supplies the
                // part.
                if (isDefault == false)
                {
                    familySymbol = manage.GetFamilySymbol(srtName, doc, ref error);
                    if (familySymbol == null)
                    {
                        if (!string.IsNullOrEmpty(error))
                        {
                            connMSG = error;
                            return fitting;
                        }
                        connMSG = "您输入的名称在族库无此族型，请核对后继续";
                        return fitting;
                    }
                }
                else
                {
                    familySymbol = doc.GetElementById(centerEx.Piping.DuctType.RoutingPreferenceManager.GetRule(RoutingPreferenceRuleGroupType.Junctions, 0).MEPPartId) as FamilySymbol;
                    if (familySymbol == null)
                    {
                        connMSG = "错误，风管族型错误。";
                        return fitting;
                    }
                }


                ConnectHelper connectHelper = new ConnectHelper();
                // The symbol is activated first because NewFamilyInstance needs an active family
                // symbol.
                UnifiedModified.ActivateFamilySymbol(familySymbol);
                //创建三通
                Level level = HYRevitTools.GetLevelClose(doc.ActiveView.GenLevel, P_Final, doc);
                FamilyInstance trunk = doc.Create.NewFamilyInstance(P_Final, familySymbol, level, StructuralType.NonStructural);
                doc.Regenerate();

                // These tee parameters are fetched by exact name and Set is called on them without
                // a null check, so the family must define all three.
                Parameter angle1 = trunk.GetParameter("角度1");
                Parameter PerpendicularAngle1 = trunk.GetParameter("垂直角度1");
                Parameter PerpendicularAngle2 = trunk.GetParameter("垂直角度2");
                Parameter DuctHeightA = centerEx.Piping.GetParameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
                Parameter DuctHeightC = out2Ex.Piping.GetParameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
                // A and C stay 0 when the main duct has no height parameter; for example, a main
                // height of 0.8 sets both 垂直角度2 and 角度1 to 0.4.
                double A = 0;
                double C = 0;
                if (DuctHeightA != null)
                {
                    A = DuctHeightA.AsDouble();
                    C = DuctHeightA.AsDouble();
                }
                PerpendicularAngle2.Set(A / 2);
                angle1.Set(C / 2);

                // Worked example with main height 0.8 and branch height 0.5: relation 0 sets 0.8 −
                // 0.25 = 0.55, relation 1 sets 0.4, and relation 2 sets 0.25.
                if (duckTpye == 0)//正常大小接入，测量BC间高度设置进去，BC间不好，测量CD好像，故反过来设置。
                {
                    PerpendicularAngle1.Set(C - DuctHeightC.AsDouble() / 2);
                }
                else if (duckTpye == 1)//大到主管连接
                {
                    PerpendicularAngle1.Set(C / 2);
                }
                else if (duckTpye == 2)//支管大到支管连接
                {
                    PerpendicularAngle1.Set(DuctHeightC.AsDouble() / 2);
                }
                //检测主管上的AD口朝向
                int haveM = SetConnectorParameters(trunk, centerEx.Piping, 1, false);
                if (haveM != (0) && haveM != (1))
                {
                    connMSG = "选择的风管或连接件中间连接件朝向和风管不在一条直线上";
                    return fitting;
                }
                haveM = SetConnectorParameters(trunk, out2Ex.Piping, 3, false);
                if (haveM != (0) && haveM != (1))
                {
                    connMSG = "选择的风管或连接件中间连接件朝向和风管不在一条直线上";
                    return fitting;
                }

                // Angle in degrees between the main connector's direction and the reversed branch
                // connector's direction; a branch at right angles to the main gives 90.
                var angle = centerConnector.CoordinateSystem.BasisZ.AngleTo(-out2Connector.CoordinateSystem.BasisZ) * 180 / Math.PI;
                // Wide(Wide) tees accept only 25 to 90 degrees inclusive, so 30 passes while 20 or
                // 100 is refused.
                if (srtName.Contains("Wide(Wide)"))
                {
                    if (angle > 90 || angle < 25)
                    {
                        connMSG = "横向支管与主管连接角度小于25°";
                        return fitting;
                    }
                }
                // The angle is converted back to radians for size slot 2.
                SetSizeParameter(trunk, angle * Math.PI / 180, 2);
                {
                    Connector mainConnector = connectHelper.GetTeeMainConnector(trunk);
                    Connector outConnector1 = connectHelper.GetTeeOutConnector(trunk, mainConnector.CoordinateSystem.BasisZ);
                    Connector outConnector2 = connectHelper.GetTeeSideConnector(trunk, mainConnector.CoordinateSystem.BasisZ);
                    // The tee is nudged 0.05 feet along its main connector direction, then
                    // translated so its main connector lands on the main duct's end connector.
                    TT.MoveFamilyInstance(trunk, mainConnector.CoordinateSystem.BasisZ * 0.05);

                    TT.MoveFamilyInstance(trunk, centerConnector.Origin.Subtract(mainConnector.Origin));

                    // Unbound vertical axis through the main connector just placed on the duct end;
                    // corrective rotations turn only in plan and keep it there.
                    var line_ = centerConnector.Origin.HYGetBound(centerConnector.Origin + new XYZ(0, 0, 1));
                    //unboud
                    line_.MakeUnbound();

                    //方向
                    double angle_ = 0;
                    // angle_ is the plan correction that makes the tee's main connector face the
                    // duct's connector; it stays 0 when they already face each other.
                    if (mainConnector != null && centerConnector != null && !mainConnector.CoordinateSystem.BasisZ.IsAlmostEqualTo(-centerConnector.CoordinateSystem.BasisZ))
                    {
                        angle_ = centerConnector.CoordinateSystem.BasisZ.AngleTo(-mainConnector.CoordinateSystem.BasisZ);
                    }

                    // AngleTo is unsigned, so the first turn may go the wrong way; if the
                    // connectors still do not face, a further 2π − 2·angle_ gives a net turn of
                    // −angle_ (0.5 rad, then 2π − 1 rad, totals 2π − 0.5).
                    if (angle_ > 0.0001)
                    {
                        ElementTransformUtils.RotateElement(doc, trunk.Id, line_, angle_);
                        doc.Regenerate();
                        if (!centerConnector.CoordinateSystem.BasisZ.IsAlmostEqualTo(-mainConnector.CoordinateSystem.BasisZ))
                        {
                            ElementTransformUtils.RotateElement(doc, trunk.Id, line_, 2 * Math.PI - 2 * angle_);
                            doc.Regenerate();
                        }
                    }
                    // Any non-empty connMSG here, including text the caller passed in, ends the
                    // method and the tee is rolled back.
                    if (!string.IsNullOrEmpty(connMSG))
                    {
                        return fitting;
                    }

                    // CheckConnLocation compares the tee's side connector with the branch end; 0
                    // or 1 can be used, and any other value has the tee mirrored and its
                    // connectors found again in main, out, side order.
                    int locationType = centerEx.CheckConnLocation(outConnector2, out2Connector);
                    if (locationType != 1 && locationType != 0)
                    {
                        IList<Connector> repairedConnectors = MirrorFittingAndFindConnectors(mainConnector, out1Connector, out2Connector, ref trunk);
                        if (repairedConnectors.Count <= 0)
                        {
                            connMSG = StringLookup.StringTable.GetString(2712);
                            return fitting;
                        }
                        outConnector1 = repairedConnectors[1];
                        mainConnector = repairedConnectors[0];
                        outConnector2 = repairedConnectors[2];
                    }
                    // Rechecked after any mirroring; -1 and -2 each end with their own table
                    // message.
                    locationType = centerEx.CheckConnLocation(outConnector2, out2Connector);
                    if (locationType == -1)
                    {
                        connMSG = StringLookup.StringTable.GetString(2736);
                        return fitting;
                    }
                    if (locationType == -2)
                    {
                        connMSG = StringLookup.StringTable.GetString(2758);
                        return fitting;
                    }

                    Connector tempConnector = null;
                    Duct tempDuct = null;
                    FamilyInstance transition = null;
                    Connector fittingConnector = null;
                    Connector transitionConnector = null;
                    // The main duct is joined first and MovePiping is applied to it, then
                    // SetDuctReduceFitting receives all three ducts before the outlets are joined.
                    centerConnector.ConnectTo(mainConnector);
                    doc.Regenerate();
                    TT.MovePiping(centerEx.Piping);
                    IList<Duct> reduceDucts = new List<Duct>();
                    reduceDucts.Add(centerEx.Piping);
                    reduceDucts.Add(out2Ex.Piping);
                    reduceDucts.Add(out1ExDislocation.Piping);
                    manage.SetDuctReduceFitting(reduceDucts);

                    //侧向支管
                    if (locationType == 1)
                    {
                        // Location 1 joins the branch straight to the tee's side connector.
                        out2Connector.ConnectTo(outConnector2);
                    }
                    else
                    {
                        // Otherwise a temporary duct off the tee's side connector supplies a
                        // connector for NewTransitionFitting, and after that duct is deleted the
                        // transition end facing the tee is joined to the tee's connector facing
                        // the branch.
                        tempConnector = CreateConnectingDuct(out2Ex.Piping, outConnector2, ref tempDuct);
                        transition = doc.Create.NewTransitionFitting(tempConnector, out2Connector);
                        doc.DeleteElement(tempDuct);
                        doc.Regenerate();
                        fittingConnector = GetFaceToConnector(trunk, out2Connector);
                        transitionConnector = GetFaceToConnector(transition, outConnector2);
                        if (fittingConnector != null && transitionConnector != null)
                        {
                            fittingConnector.ConnectTo(transitionConnector);
                        }
                    }

                    //直通支管
                    int outLocation = centerEx.CheckConnLocation(out1Connector, outConnector1);
                    // The through outlet is joined directly only when it is aligned (1) and
                    // matches in size and shape; for 0, or 1 with a mismatch, a transition is
                    // built from a temporary duct based on the main duct.
                    if (outLocation == 1 && IsSameSizeAndShape(out1Connector, outConnector1))
                    {
                        out1Connector.ConnectTo(outConnector1);
                    }
                    else if (outLocation == 1 || outLocation == 0)
                    {
                        tempConnector = CreateConnectingDuct(centerEx.Piping, outConnector1, ref tempDuct);
                        transition = doc.Create.NewTransitionFitting(tempConnector, out1Connector);
                        doc.DeleteElement(tempDuct);
                        doc.Regenerate();
                        fittingConnector = GetFaceToConnector(trunk, out1Connector);
                        // When no transition was created, tee connector slot 2 is set from the
                        // through duct and joined straight to it.
                        if (transition == null)
                        {
                            haveM = SetConnectorParameters(trunk, out1ExDislocation.Piping, 2, false);
                            if (haveM != (0) && haveM != (1))
                            {
                                connMSG = "选择的风管或连接件中间连接件朝向和风管不在一条直线上";
                                return fitting;
                            }
                            fittingConnector.ConnectTo(out1Connector);
                        }
                        else
                        {
                            transitionConnector = GetFaceToConnector(transition, outConnector1);
                            if (fittingConnector != null && transitionConnector != null)
                            {
                                fittingConnector.ConnectTo(transitionConnector);
                            }
                        }
                    }
                    else
                    {
                        // Any other location value ends with a table message.
                        connMSG = StringLookup.StringTable.GetString(2776);
                        return fitting;
                    }

                    // Branch half width goes to angle slots 1 and 2 and main half width to slot 3;
                    // widths of 0.6 and 1.0 give 0.3, 0.3 and 0.5.
                    double branchHalfWidth = HYRevitTools.getDuctWidth(out2Ex.Piping) / 2;
                    double mainHalfWidth = HYRevitTools.getDuctWidth(centerEx.Piping) / 2;
                    SetAngleParameter(trunk, branchHalfWidth, 1);
                    SetAngleParameter(trunk, branchHalfWidth, 2);
                    SetAngleParameter(trunk, mainHalfWidth, 3);

                    // MovePiping is applied again to all three ducts after the size changes, and a
                    // final Regenerate precedes the commit.
                    TT.MovePiping(centerEx.Piping);
                    TT.MovePiping(out2Ex.Piping);
                    TT.MovePiping(out1ExDislocation.Piping);

                    doc.Regenerate();
                }

                FamilyInstance result = trunk;
                // The only commit; once committed, the status check in finally skips the rollback.
                transaction.Commit();
                return result;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (fitting != null)
                {
                    doc.DeleteElement(fitting);
                }
                if (transaction != null)
                {
                    // Every early return after Start leaves the sub-transaction uncommitted, so
                    // here it is rolled back and the split, the half-placed tee and the
                    // transitions are undone.
                    if (TransactionStatus.Committed != transaction.GetStatus())
                    {
                        transaction.RollBack();
                    }
                }
            }
        }
        #endregion
        #region 横向宽边-竖向宽边三通
        /// <summary>
        /// 新建风管三通
        /// </summary>
        /// <param name="ducts">三个风管</param>
        /// <param name="xyzs">连接点</param>
        /// <param name="familySymbolName">wide-wide翻译配件名称</param>
        /// <param name="connMSG">错误反馈信息</param>
        /// <returns>三通对象</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public FamilyInstance NewTeeFittingHT(IList<Duct> ducts, IList<XYZ> xyzs, string familySymbolName, ref string connMSG, bool IsConnRiser = false)
        {
            // Here the sub-transaction starts only after the symbol lookup succeeds, so earlier
            // returns leave it null and nothing needs rolling back.
            SubTransaction transaction = null;
            FamilyInstance fitting = null;
            Document doc = null;
            try
            {
                if (ducts.Count != 3 || xyzs.Count != 3)
                {
                    connMSG = "选择了错误的三个零件，结果为空！";
                    return fitting;
                }
                doc = ducts[0].Document;
                //选取公共点
                HYPiping<Duct> centerEx = new HYPiping<Duct>(ducts[0], xyzs[0]);
                HYPiping<Duct> out1Ex = new HYPiping<Duct>(ducts[1], xyzs[1]);
                HYPiping<Duct> out2Ex = new HYPiping<Duct>(ducts[2], xyzs[2]);


                // The same pairwise Id rules apply as in NewTeeFittingT; main and through sharing
                // one element passes these checks, and no split is made here.
                if (centerEx.Piping.Id.Equals(out1Ex.Piping.Id) && centerEx.Piping.Id.Equals(out2Ex.Piping.Id))
                {
                    connMSG = "3个零件元素Id均包含同一个零件";
                    return fitting;
                }
                if (centerEx.Piping.Id.Equals(out2Ex.Piping.Id))
                {
                    connMSG = "主管分支管Id均包含同一个零件";
                    return fitting;
                }
                if (out1Ex.Piping.Id.Equals(out2Ex.Piping.Id))
                {
                    connMSG = "两分支管Id均包含同一个零件";
                    return fitting;
                }

                //判断竖直方向
                HYLine line = new HYLine(centerEx.StartConnector.Origin, centerEx.EndConnector.Origin);
                HYLine line2 = new HYLine(out2Ex.StartConnector.Origin, out2Ex.EndConnector.Origin);
                // As in NewTeeFittingT, the IsVertical test is skipped for Wide(Wide) names, which
                // are range-checked later.
                if (!line.IsVertical(line2.Line) && !familySymbolName.Contains("Wide(Wide)")) //横向支撑风管也要满足
                {
                    connMSG = "只有水平或竖直放置的管道可以创建T形三通。";
                    return fitting;
                }
                //确认主管段上有连接件
                XYZ orgin = centerEx.StartConnector.Origin;
                XYZ end = centerEx.EndConnector.Origin;
                HYLine line1 = new HYLine(orgin, end);

                XYZ point = out2Ex.StartConnector.Origin;
                XYZ pointEnd = out2Ex.EndConnector.Origin;

                //判断风管是否平行
                if (!centerEx.IsParallel(out1Ex.Piping))
                {
                    connMSG = "两个转换件的直线端点方向应该相同";
                    return fitting;
                }

                //求线的交点
                XYZ P_Final = HYRevitTools.GetDLineP(point, pointEnd, orgin, end);
                if (P_Final == null)
                {
                    connMSG = "线线无交点";
                    return fitting;
                }

                // The connectors nearest P_Final are taken from the ducts as passed in.
                var centerConnector = centerEx.GetCloseConnector(P_Final, false);
                var out1Connector = out1Ex.GetCloseConnector(P_Final, false);
                var out2Connector = out2Ex.GetCloseConnector(P_Final, false);


                //创建三通

                string srtName = familySymbolName;
                string error = "";
                ConnectDuctManage manage = new ConnectDuctManage();
                // Only the named-symbol lookup is used here; isDefault plays no part.
                FamilySymbol familySymbol = manage.GetFamilySymbol(srtName, doc, ref error);
                if (familySymbol == null)
                {
                    if (!string.IsNullOrEmpty(error))
                    {
                        connMSG = error;
                        return fitting;
                    }
                    connMSG = "您输入的名称在族库无此族型，请核对后继续";
                    return fitting;
                }
                ConnectHelper connectHelper = new ConnectHelper();
                transaction = new SubTransaction(doc);
                transaction.Start();
                UnifiedModified.ActivateFamilySymbol(familySymbol);
                //创建三通
                FamilyInstance trunk = doc.Create.NewFamilyInstance(P_Final, familySymbol, StructuralType.NonStructural);
                doc.Regenerate();
                //检验朝向
                int haveM = SetConnectorParameters(trunk, centerEx.Piping, 1, IsConnRiser);
                if (haveM != (0) && haveM != (1))
                {
                    connMSG = "选择的风管或连接件中间连接件朝向和风管不在一条直线上";
                    return fitting;
                }

                haveM = SetConnectorParameters(trunk, out1Ex.Piping, 2, IsConnRiser);
                if (haveM != (0) && haveM != (1))
                {
                    connMSG = StringLookup.StringTable.GetString(2880);
                    return fitting;
                }

                haveM = SetConnectorParameters(trunk, out2Ex.Piping, 3, false);
                if (haveM != (0) && haveM != (1))
                {
                    connMSG = StringLookup.StringTable.GetString(2926);
                    return fitting;
                }

                // The same 25 to 90 degree rule for Wide(Wide) names, with the angle passed in
                // radians to size slot 2.
                var angle = centerConnector.CoordinateSystem.BasisZ.AngleTo(-out2Connector.CoordinateSystem.BasisZ) * 180 / Math.PI;
                if (familySymbolName.Contains("Wide(Wide)"))
                {
                    if (angle > 90 || angle < 25)
                    {
                        connMSG = "横向支管与主管连接角度小于25°";
                        return fitting;
                    }
                }
                SetSizeParameter(trunk, angle * Math.PI / 180, 2);

                {
                    HYRotateFamilyInstance TT = new HYRotateFamilyInstance();
                    Connector mainConnector = connectHelper.GetTeeMainConnector(trunk);
                    Connector outConnector1 = connectHelper.GetTeeOutConnector(trunk, mainConnector.CoordinateSystem.BasisZ);
                    Connector outConnector2 = connectHelper.GetTeeSideConnector(trunk, mainConnector.CoordinateSystem.BasisZ);
                    // Nudged 0.05 feet along the main direction; unlike NewTeeFittingT, the tee is
                    // not translated onto the duct's connector.
                    TT.MoveFamilyInstance(trunk, mainConnector.CoordinateSystem.BasisZ * 0.05);

                    //绕水平轴先转90°
                    var line_ = P_Final.HYGetBound(P_Final + new XYZ(1, 0, 0));
                    line_.MakeUnbound();
                    double angle_ = Math.PI;
                    ElementTransformUtils.RotateElement(doc, trunk.Id, line_, angle_ / 2);
                    doc.Regenerate();

                    // The plan alignment uses a vertical axis through P_Final, not through the
                    // duct connector.
                    line_ = P_Final.HYGetBound(P_Final + new XYZ(0, 0, 1));
                    //unboud
                    line_.MakeUnbound();
                    //方向
                    angle_ = 0;
                    if (mainConnector != null && centerConnector != null && !mainConnector.CoordinateSystem.BasisZ.IsAlmostEqualTo(-centerConnector.CoordinateSystem.BasisZ))
                    {
                        angle_ = centerConnector.CoordinateSystem.BasisZ.AngleTo(-mainConnector.CoordinateSystem.BasisZ);
                    }
                    // The same two-step turn: angle_ first, then 2π − 2·angle_ if the connectors
                    // still do not face each other.
                    if (angle_ > 0.0001)
                    {
                        ElementTransformUtils.RotateElement(doc, trunk.Id, line_, angle_);
                        doc.Regenerate();
                        if (!centerConnector.CoordinateSystem.BasisZ.IsAlmostEqualTo(-mainConnector.CoordinateSystem.BasisZ))
                        {
                            ElementTransformUtils.RotateElement(doc, trunk.Id, line_, 2 * Math.PI - 2 * angle_);
                            doc.Regenerate();
                        }
                    }
                    // Any non-empty connMSG, including the caller's own text, ends the method and
                    // rolls back.
                    if (!string.IsNullOrEmpty(connMSG))
                    {
                        return fitting;
                    }
                    // All three ducts are joined directly; no transitions are inserted in this
                    // variant.
                    centerConnector.ConnectTo(mainConnector);
                    out2Connector.ConnectTo(outConnector2);
                    out1Connector.ConnectTo(outConnector1);

                    // MovePiping is applied to each duct, then the document is regenerated before
                    // the commit.
                    TT.MovePiping(centerEx.Piping);
                    TT.MovePiping(out1Ex.Piping);
                    TT.MovePiping(out2Ex.Piping);
                    doc.Regenerate();
                }
                FamilyInstance result = trunk;
                transaction.Commit();
                return result;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (fitting != null)
                {
                    doc.DeleteElement(fitting);
                }
                if (transaction != null)
                {
                    // Only failures after the symbol was found reach here with a started
                    // transaction; the rollback removes the placed tee.
                    if (TransactionStatus.Committed != transaction.GetStatus())
                    {
                        transaction.RollBack();
                    }
                }
            }
        }
        #endregion
        #endregion
    }
}
