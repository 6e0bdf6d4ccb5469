/*
 * Joins three ducts with a tee in Revit. It works in one of two ways: Revit's own tee routine
 * joins three open duct ends, or a tee family is placed at the meeting point, sized, turned and
 * flipped, and the ducts are then stretched to its ports. NewTeeFitting reorders the ducts so the
 * one not in line with another comes first. It then checks the family's connector shape on a
 * throwaway instance, splits a run duct that was picked twice, and asks Revit for the tee. The two
 * NewTeeFittingY overloads keep the caller's order and fall back to NewTeeFitting when the family
 * has none of the named size parameters. Edits made after a SubTransaction starts are rolled back
 * in finally unless committed, so an open outer Transaction is needed and the points must be in
 * global coordinates.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using WelviVio.Revit;
using System.Linq;

namespace WelviVio.HVAC
{
    /// <summary>
    /// 风管连接类
    /// </summary>
    public partial class HYDuctConnect
    {
        #region 创建风管三通
        /// <summary>
        /// 创建风管三通
        /// </summary>
        /// <param name="ducts">风管集合：其中有两条风管是在同一条直线上，一条风管垂直这两条风管</param>
        /// <param name="xyzs">顺序要对应且坐标为全局坐标</param>
        /// <param name="fs">风管三通族类型</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public FamilyInstance NewTeeFitting(IList<Duct> ducts, IList<XYZ> xyzs, FamilySymbol fs)
        {
            // Stays null when no intersection is found, so a committed run can still return null.
            FamilyInstance fi = null;
            // Declared outside the try so finally can roll back whatever the subtransaction did
            // when any later step throws.
            SubTransaction subTran = null;
            // Stays null until the shape check begins, so an early throw reaches finally with
            // nothing to delete and doc never used.
            FamilyInstance newFitting = null;
            Document doc = null;
            try
            {
                // Both lists need at least three items; a fourth is reordered by OrderDuctsForTee,
                // but only the first three are used here.
                if (ducts.Count < 3 || xyzs.Count < 3)
                {
                    throw new ArgumentNullException("ducts", "风管数量不足3条和坐标数量不足3个，创建三通需要3条风管和3个坐标");
                }
                // All ducts are taken to live in the document of the first one.
                doc = ducts[0].Document;

                // Moves the duct not in line with another to the front and reorders xyzs through
                // ref to match. For example, A, B, C with A and B collinear becomes C, A, B, so
                // hypipe1 is the branch and hypipe2 and hypipe3 form the run.
                var ducts2 = OrderDuctsForTee(ducts, ref xyzs);
                HYPiping <Duct> hypipe1 = new HYPiping<Duct>(ducts2[0], xyzs[0]);
                HYPiping<Duct> hypipe2 = new HYPiping<Duct>(ducts2[1], xyzs[1]);
                HYPiping<Duct> hypipe3 = new HYPiping<Duct>(ducts2[2], xyzs[2]);
                // Becomes the run piece opposite hypipe2; it stays null when the third duct is
                // neither the same duct nor in line, and that case throws below.
                HYPiping<Duct> hypipeZ = null;
                ConnectHelper connectHelper = new ConnectHelper();
                // Revit needs an active symbol before an instance of it can be placed.
                UnifiedModified.ActivateFamilySymbol(fs);

                // Placed at the origin because only its connector shape is read, never its
                // position.
                newFitting = doc.Create.NewFamilyInstance(new XYZ(0, 0, 0), fs, StructuralType.NonStructural);
                // Regenerate so the new instance has connectors before they are queried.
                doc.Regenerate();
                var connector = connectHelper.GetHYElementConnector(newFitting);
                // Compares only each duct's start connector with one family connector. For
                // example, round ducts with a rectangular tee throw here before the subtransaction
                // starts.
                if (hypipe1.StartConnector.Connector.Shape != connector.Shape ||
                    hypipe2.StartConnector.Connector.Shape != connector.Shape ||
                    hypipe3.StartConnector.Connector.Shape != connector.Shape)
                {
                    throw new Exception("风管和风管三通的连接件形状不一致,无法创建三通,三通类型选的不对，请重新选择类型");
                }

                // Runs on all three ducts before the subtransaction starts, so the rollback in
                // finally does not undo it.
                hypipe1.ChangeFirstTee(fs);
                hypipe2.ChangeFirstTee(fs);
                hypipe3.ChangeFirstTee(fs);
                doc.Regenerate();

                // Started after the probe and ChangeFirstTee, so only the split and the tee itself
                // are undone on failure.
                subTran = new SubTransaction(doc);
                subTran.Start();
                //分隔风管
                XYZ inter = hypipe1.IntersectionPoint(hypipe2.Piping, true);

                // A null intersection skips all work, commits an empty subtransaction and returns
                // null instead of throwing.
                if (inter != null)
                {
                    // The same UniqueId means one run duct was picked at two points. Separate cuts
                    // it at inter, and the piece at index 1 of the result is wrapped with
                    // hypipe3's pick point as the opposite run.
                    if (hypipe2.Piping.UniqueId == hypipe3.Piping.UniqueId)
                    {
                        //说明第三个点与第二个点是在同一条风管上，这时需要将这条风管打断
                        hypipeZ = new HYPiping<Duct>(hypipe2.Separate(inter)[1], hypipe3.GlobalPoint); //分隔另一条风管
                    }
                    else
                    {
                        //说明第二条和第三条风管在同一条直线上
                        if (hypipe2.IsPipingOnLine(hypipe3.Piping) || hypipe2.IsParallel(hypipe3.Piping))
                        {
                            // Two separate ducts count as the run when they lie on one line or are
                            // merely parallel.
                            hypipeZ = new HYPiping<Duct>(hypipe3.Piping, hypipe3.GlobalPoint);
                        }
                    }
                    //创建风管三通
                    if (hypipeZ != null)
                    {
                        // Each duct gives its end connector nearest the intersection; missing or
                        // already-joined ends throw below instead of being passed to Revit.
                        Connector connector1 = hypipe1.GetCloseConnector(inter);
                        Connector connector2 = hypipe2.GetCloseConnector(inter);
                        Connector connector3 = hypipeZ.GetCloseConnector(inter);
                        if (connector1 != null && !connector1.IsConnected &&
                            connector2 != null && !connector2.IsConnected &&
                            connector3 != null && !connector3.IsConnected)
                        {
                            // Revit takes the first two connectors as the straight run and the
                            // third as the branch, so hypipe1, the odd duct from OrderDuctsForTee,
                            // goes last.
                            fi = doc.Create.NewTeeFitting(connector2, connector3, connector1);
                        }
                        else
                        {
                            throw new Exception("风管端点无法找到");
                        }
                    }
                    else
                    {
                        // Reached when the third duct is neither the second duct picked again nor
                        // in line or parallel with it.
                        throw new Exception("此风管无法生成风管三通，你选的三条风管并不垂直" + "\r\n" + "请更换后重试" + "\r\n" + "这是由于用户调整对齐方式产生的，如果用户没有调整，这不对劲");
                    }
                }
                // Commit happens only here; any throw above leaves the status uncommitted for
                // finally to see.
                subTran.Commit();
                return fi;
            }
            catch (Exception ex)
            {
                fi = null;
                throw ex;
            }
            finally
            {
                if (subTran != null)
                {
                    // Any status other than Committed is rolled back, which covers every throw
                    // between Start and Commit.
                    TransactionStatus status = subTran.GetStatus();
                    if (TransactionStatus.Committed != status)
                    {
                        subTran.RollBack();
                    }
                }
                // Runs on success and failure alike, after the rollback, which would otherwise
                // restore it. newFitting is only the probe instance, never the returned tee.
                if (newFitting != null)
                {
                    doc.DeleteElement(newFitting);
                }
            }
        }
        #endregion

        #region 创建斜三通RevitApi自带其他族创建重命名
        /// <summary>
        /// 创建斜三通RevitApi自带其他族创建
        /// </summary>
        /// <param name="ducts">风管集合：其中有两条风管是在同一条直线上，一条风管垂直这两条风管</param>
        /// <param name="xyzs">顺序要对应且坐标为全局坐标</param>
        /// <param name="fs">风管三通族类型</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public FamilyInstance NewTeeFittingY(IList<Duct> ducts, IList<XYZ> xyzs, FamilySymbol fs)
        {
            FamilyInstance fi = null;
            SubTransaction subTran = null;
            FamilyInstance newFitting = null;
            Document doc = null;
            try
            {
                // Same minimum as NewTeeFitting; the fallback below passes these original lists on
                // unchanged.
                if (ducts.Count < 3 || xyzs.Count < 3)
                {
                    throw new ArgumentNullException("ducts", "风管数量不足3条和坐标数量不足3个，创建三通需要3条风管和3个坐标");
                }

                doc = ducts[0].Document;
                //坐标必须是全局坐标
                HYPiping<Duct> hypipe1 = new HYPiping<Duct>(ducts[0], xyzs[0]);
                // No reordering happens here, so the caller's order matters: ducts[0] and ducts[2]
                // must intersect, and ducts[1] is either ducts[0] picked again or a separate duct.
                HYPiping<Duct> hypipe2 = new HYPiping<Duct>(ducts[1], xyzs[1]);
                HYPiping<Duct> hypipe3 = new HYPiping<Duct>(ducts[2], xyzs[2]);
                HYPiping<Duct> hypipeZ = null;

                ConnectHelper connectHelper = new ConnectHelper();

                // Everything from here on, including the split and the placed family, belongs to
                // this subtransaction.
                subTran = new SubTransaction(doc);
                subTran.Start();
                //分隔风管
                XYZ inter = hypipe1.IntersectionPoint(hypipe3.Piping, Z: true);

                // Unlike NewTeeFitting, a null intersection throws here instead of returning null.
                if (inter != null)
                {
                    // The same duct was picked twice. It is cut at inter, and the piece at index 1
                    // of Separate's result becomes hypipeZ together with hypipe2's pick point.
                    if (hypipe1.Piping.UniqueId == hypipe2.Piping.UniqueId)
                    {
                        //说明第三个点与第二个点是在同一条风管上，这时需要将这条风管打断
                        hypipeZ = new HYPiping<Duct>(hypipe1.Separate(inter)[1], hypipe2.GlobalPoint); //断开第二段风管
                        // Regenerate so the split pieces have current geometry and connectors
                        // before the family is placed.
                        doc.Regenerate();
                    }
                    else
                    {
                        // ducts[1] is used as it stands, with no in-line or parallel check.
                        hypipeZ = new HYPiping<Duct>(hypipe2.Piping, hypipe2.GlobalPoint);
                    }
                    //创建风管三通
                    //激活族类型
                    UnifiedModified.ActivateFamilySymbol(fs);
                    // Placed right at the intersection, so the vertical rotation axis through
                    // inter passes through the instance.
                    FamilyInstance familyInstance = doc.Create.NewFamilyInstance(inter, fs, StructuralType.NonStructural);
                    doc.Regenerate();

                    //判断族三通参数
                    if (familyInstance.GetParameter("连接管径") == null && familyInstance.GetParameter("连接管径(横管)") == null &&
                        familyInstance.GetParameter("连接管径(纵管)") == null)
                    {
                        // The family has none of the three size parameters, so this path cannot
                        // size it. The rollback removes the split and the instance, and nulling
                        // subTran keeps finally from touching it again while NewTeeFitting retries
                        // with the original lists.
                        subTran.RollBack();
                        subTran = null;

                        return NewTeeFitting(ducts, xyzs, fs);
                    }

                    //调整直径
                    Parameter w1 = hypipe1.Piping.GetParameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                    Parameter h1 = hypipe1.Piping.GetParameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
                    Parameter d1 = hypipe1.Piping.GetParameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
                    // A diameter parameter marks a round duct, whose value goes to the single size
                    // parameter; otherwise width and height go to the two rectangular ones. The
                    // read-only checks look at the duct's parameters, and the family parameter
                    // picked is expected to exist.
                    if (d1 != null)
                    {
                        if (!d1.IsReadOnly)
                        {
                            familyInstance.GetParameter("连接管径").Set(d1.AsDouble());
                        }
                    }
                    else
                    {
                        if (!w1.IsReadOnly)
                        {
                            familyInstance.GetParameter("连接管径(横管)").Set(w1.AsDouble());
                        }
                        if (!h1.IsReadOnly)
                        {
                            familyInstance.GetParameter("连接管径(纵管)").Set(h1.AsDouble());
                        }
                    }
                    // Writes angle values for hypipe3 into slot 2 and for hypipeZ into slot 1,
                    // each paired with hypipe1; the regenerate after them updates the connectors.
                    SetConnectionAngleParameters(familyInstance, hypipe1, hypipe3, 2);
                    SetConnectionAngleParameters(familyInstance, hypipe1, hypipeZ, 1);
                    doc.Regenerate();
                    // Insertion point of the placed tee; every nearest and farthest connector
                    // lookup below is measured from it.
                    XYZ spatialElementGeometryCalculatorLocation = ((familyInstance.Location as LocationPoint).Point);
                    Connector connector1 = hypipe1.GetCloseConnector(spatialElementGeometryCalculatorLocation);
                    // The tee's main connector, which the rotation below turns to face hypipe1's
                    // near end.
                    Connector connector2 = connectHelper.GetTeeMainConnector(familyInstance);
                    double theta = 0.0;
                    // An unbounded vertical line through inter, used as the axis for turning the
                    // tee in plan.
                    var line = Revit.RevitExtension.HYLineEx.HYGetBound(inter, inter + new XYZ(0, 0, 1));
                    line.MakeUnbound();
                    if (connector2 != null && connector1 != null && !connector2.CoordinateSystem.BasisZ.IsAlmostEqualTo(-connector1.CoordinateSystem.BasisZ)) //have angle difference
                    {
                        // AngleTo gives an unsigned angle from 0 to π, so which way to turn is not
                        // yet known.
                        theta = connector1.CoordinateSystem.BasisZ.AngleTo(-connector2.CoordinateSystem.BasisZ);
                    }
                    // Angles of 0.0001 radians or less count as already aligned, and no rotation
                    // is done.
                    if (theta > 0.0001)
                    {
                        ElementTransformUtils.RotateElement(doc, familyInstance.Id, line, theta);
                        //try on the other side
                        doc.Regenerate();
                        // If the first turn went the wrong way, a further 2π − 2θ lands at −θ from
                        // the start. For example, θ = 30° gives 30° then 300°, a net 330°, which
                        // equals −30°.
                        if (!connector1.CoordinateSystem.BasisZ.IsAlmostEqualTo(-connector2.CoordinateSystem.BasisZ))
                        {
                            ElementTransformUtils.RotateElement(doc, familyInstance.Id, line, (2 * Math.PI - 2 * theta));
                            doc.Regenerate();
                        }
                    }

                    //旋转后 筛选连接件 重新找到旋转以后的连接件
                    Connector connector3 = hypipe3.GetCloseConnector(spatialElementGeometryCalculatorLocation);
                    // The tee connector nearest hypipe3's far end is the port on hypipe3's side,
                    // and it is compared with hypipe3's near end.
                    Connector connector4 = hypipe3.GetDistanceConnector(spatialElementGeometryCalculatorLocation);
                    Connector connector5 = connectHelper.GetNearConnector(familyInstance, connector4);
                    if (!IsAlignedAndSameSize(connector3, connector5))
                    {
                        // The axis runs from inter through the main connector's origin, so the
                        // 180° turn keeps that origin fixed and moves the other ports to the
                        // opposite side.
                        Autodesk.Revit.DB.Line line2 = Revit.RevitExtension.HYLineEx.HYGetBound(inter, connector2.Origin); //插入点点和我绘制的直线作为旋转轴
                        line2.MakeUnbound();

                        ElementTransformUtils.RotateElement(doc, familyInstance.Id, line2, (Math.PI)); //旋转180
                    }
                    // Regenerate so the lookups below see the tee after any flip.
                    doc.Regenerate();
                    // The port for hypipe1 is found again by closeness to its far end, because the
                    // flip may have moved the ports.
                    connector4 = hypipe1.GetDistanceConnector(spatialElementGeometryCalculatorLocation);
                    connector2 = connectHelper.GetNearConnector(familyInstance, connector4);
                    if (!IsAlignedAndSameSize(connector1, connector2))
                    {
                        throw new Exception("启动气流方向错误，无法连接设备。");
                    }
                    // hypipeZ's near end is matched against the tee port found from its far end; a
                    // mismatch throws, and finally rolls back.
                    Connector connector9 = hypipeZ.GetCloseConnector(spatialElementGeometryCalculatorLocation);//不能改
                    Connector connector10 = hypipeZ.GetDistanceConnector(spatialElementGeometryCalculatorLocation);
                    Connector connector11 = connectHelper.GetNearConnector(familyInstance, connector10);
                    if (!IsAlignedAndSameSize(connector9, connector11))
                    {
                        throw new Exception("支管风管未找到“相对”的连接件");
                    }
                    // hypipe3's port is looked up again because the flip above may have moved it,
                    // while connector3 is still the duct's own end.
                    connector4 = hypipe3.GetDistanceConnector(spatialElementGeometryCalculatorLocation);
                    connector5 = connectHelper.GetNearConnector(familyInstance, connector4);
                    if (!IsAlignedAndSameSize(connector3, connector5))
                    {
                        throw new Exception("两条主风管未找到“相对”的连接件");
                    }
                    //执行延长
                    hypipe1.Extend(connector2);
                    //3-29风管三通1、2、3往外延长一下变成3通的族定位，而不是风管本身的定位
                    hypipe3.Extend(connector5);
                    // The extends run only after all three matches pass, so a failed check leaves
                    // no duct stretched; the regenerate follows before the tee is returned.
                    hypipeZ.Extend(connector11);
                    doc.Regenerate();
                    fi = familyInstance;
                }
                else
                {
                    // Reached when hypipe1 and hypipe3 have no intersection point.
                    throw new Exception("此风管无法生成风管三通，你选的三条风管并不垂直" + "\r\n" + "请更换后重试" + "\r\n" + "这是由于用户调整对齐方式产生的，如果用户没有调整，这不对劲");
                }
                subTran.Commit();
                return fi;
            }
            catch (Exception ex)
            {
                fi = null;
                throw ex;
            }
            finally
            {
                if (newFitting != null)
                {
                    doc.DeleteElement(newFitting);
                }
                // On the fallback path subTran is already null, so this rollback is skipped.
                if (subTran != null)
                {
                    TransactionStatus status = subTran.GetStatus();
                    if (TransactionStatus.Committed != status)
                    {
                        subTran.RollBack();
                    }
                }
            }
        }
        #endregion

        #region 创建斜三通RevitApi自带其他族创建重命名
        /// <summary>
        /// 创建斜三通RevitApi自带其他族创建
        /// </summary>
        /// <param name="ducts">风管集合：其中有两条风管是在同一条直线上，一条风管垂直这两条风管</param>
        /// <param name="xyzs">顺序要对应且坐标为全局坐标</param>
        /// <param name="fs">风管三通族类型</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public FamilyInstance NewTeeFittingY(IList<Duct> ducts, IList<XYZ> xyzs, FamilySymbol fs, ref string connMSG)
        {
            // Follows the same steps as the other NewTeeFittingY, except that a wrong count is
            // reported through connMSG instead of thrown.
            FamilyInstance fi = null;
            SubTransaction subTran = null;
            FamilyInstance newFitting = null;
            Document doc = null;
            try
            {
                // Requires exactly three of each, stricter than the other overloads. For example,
                // four ducts return null here with connMSG set.
                if (ducts.Count != 3 || xyzs.Count != 3)
                {
                    connMSG = "风管数量不等3条和坐标数量不等3个，请检查选择的数据；";
                    // Returns before doc or a subtransaction exists, so finally does nothing.
                    return fi;
                }

                doc = ducts[0].Document;
                //坐标必须是全局坐标
                HYPiping<Duct> hypipe1 = new HYPiping<Duct>(ducts[0], xyzs[0]);
                HYPiping<Duct> hypipe2 = new HYPiping<Duct>(ducts[1], xyzs[1]);
                HYPiping<Duct> hypipe3 = new HYPiping<Duct>(ducts[2], xyzs[2]);
                HYPiping<Duct> hypipeZ = null;

                ConnectHelper connectHelper = new ConnectHelper();

                subTran = new SubTransaction(doc);
                subTran.Start();
                //分隔风管
                XYZ inter = hypipe1.IntersectionPoint(hypipe3.Piping, Z: true);

                if (inter != null)
                {
                    if (hypipe1.Piping.UniqueId == hypipe2.Piping.UniqueId)
                    {
                        //说明第三个点与第二个点是在同一条风管上，这时需要将这条风管打断
                        hypipeZ = new HYPiping<Duct>(hypipe1.Separate(inter)[1], hypipe2.GlobalPoint); //断开第二段风管
                        doc.Regenerate();
                    }
                    else
                    {
                        hypipeZ = new HYPiping<Duct>(hypipe2.Piping, hypipe2.GlobalPoint);
                    }
                    //创建风管三通
                    //激活族类型
                    UnifiedModified.ActivateFamilySymbol(fs);
                    FamilyInstance familyInstance = doc.Create.NewFamilyInstance(inter, fs, StructuralType.NonStructural);
                    doc.Regenerate();

                    //判断族三通参数
                    if (familyInstance.GetParameter("连接管径") == null && familyInstance.GetParameter("连接管径(横管)") == null &&
                        familyInstance.GetParameter("连接管径(纵管)") == null)
                    {
                        subTran.RollBack();
                        subTran = null;

                        // The fallback does not take connMSG, so failures there surface as
                        // exceptions and the message is left untouched.
                        return NewTeeFitting(ducts, xyzs, fs);
                    }

                    //调整直径
                    Parameter w1 = hypipe1.Piping.GetParameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                    Parameter h1 = hypipe1.Piping.GetParameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
                    Parameter d1 = hypipe1.Piping.GetParameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
                    if (d1 != null)
                    {
                        if (!d1.IsReadOnly)
                        {
                            familyInstance.GetParameter("连接管径").Set(d1.AsDouble());
                        }
                    }
                    else
                    {
                        if (!w1.IsReadOnly)
                        {
                            familyInstance.GetParameter("连接管径(横管)").Set(w1.AsDouble());
                        }
                        if (!h1.IsReadOnly)
                        {
                            familyInstance.GetParameter("连接管径(纵管)").Set(h1.AsDouble());
                        }
                    }
                    SetConnectionAngleParameters(familyInstance, hypipe1, hypipe3, 2);
                    SetConnectionAngleParameters(familyInstance, hypipe1, hypipeZ, 1);
                    doc.Regenerate();
                    XYZ spatialElementGeometryCalculatorLocation = ((familyInstance.Location as LocationPoint).Point);
                    Connector connector1 = hypipe1.GetCloseConnector(spatialElementGeometryCalculatorLocation);
                    Connector connector2 = connectHelper.GetTeeMainConnector(familyInstance);
                    double theta = 0.0;
                    var line = Revit.RevitExtension.HYLineEx.HYGetBound(inter, inter + new XYZ(0, 0, 1));
                    line.MakeUnbound();
                    if (connector2 != null && connector1 != null && !connector2.CoordinateSystem.BasisZ.IsAlmostEqualTo(-connector1.CoordinateSystem.BasisZ)) //have angle difference
                    {
                        // Same unsigned angle as in the other overload; the retry below covers the
                        // wrong direction.
                        theta = connector1.CoordinateSystem.BasisZ.AngleTo(-connector2.CoordinateSystem.BasisZ);
                    }
                    if (theta > 0.0001)
                    {
                        ElementTransformUtils.RotateElement(doc, familyInstance.Id, line, theta);
                        //try on the other side
                        doc.Regenerate();
                        if (!connector1.CoordinateSystem.BasisZ.IsAlmostEqualTo(-connector2.CoordinateSystem.BasisZ))
                        {
                            ElementTransformUtils.RotateElement(doc, familyInstance.Id, line, (2 * Math.PI - 2 * theta));
                            doc.Regenerate();
                        }
                    }

                    //旋转后 筛选连接件 重新找到旋转以后的连接件
                    Connector connector3 = hypipe3.GetCloseConnector(spatialElementGeometryCalculatorLocation);
                    Connector connector4 = hypipe3.GetDistanceConnector(spatialElementGeometryCalculatorLocation);
                    Connector connector5 = connectHelper.GetNearConnector(familyInstance, connector4);
                    if (!IsAlignedAndSameSize(connector3, connector5))
                    {
                        Autodesk.Revit.DB.Line line2 = Revit.RevitExtension.HYLineEx.HYGetBound(inter, connector2.Origin); //插入点点和我绘制的直线作为旋转轴
                        line2.MakeUnbound();

                        ElementTransformUtils.RotateElement(doc, familyInstance.Id, line2, (Math.PI)); //旋转180
                    }
                    doc.Regenerate();
                    connector4 = hypipe1.GetDistanceConnector(spatialElementGeometryCalculatorLocation);
                    connector2 = connectHelper.GetNearConnector(familyInstance, connector4);
                    // Checked after any 180° flip, against the port found again from hypipe1's far
                    // end.
                    if (!IsAlignedAndSameSize(connector1, connector2))
                    {
                        throw new Exception("启动气流方向错误，无法连接设备。");
                    }
                    Connector connector9 = hypipeZ.GetCloseConnector(spatialElementGeometryCalculatorLocation);//不能改
                    Connector connector10 = hypipeZ.GetDistanceConnector(spatialElementGeometryCalculatorLocation);
                    Connector connector11 = connectHelper.GetNearConnector(familyInstance, connector10);
                    if (!IsAlignedAndSameSize(connector9, connector11))
                    {
                        throw new Exception("支管风管未找到“相对”的连接件");
                    }
                    connector4 = hypipe3.GetDistanceConnector(spatialElementGeometryCalculatorLocation);
                    connector5 = connectHelper.GetNearConnector(familyInstance, connector4);
                    if (!IsAlignedAndSameSize(connector3, connector5))
                    {
                        throw new Exception("两条主风管未找到“相对”的连接件");
                    }
                    //执行延长
                    hypipe1.Extend(connector2);
                    //3-29风管三通1、2、3往外延长一下变成3通的族定位，而不是风管本身的定位
                    hypipe3.Extend(connector5);
                    hypipeZ.Extend(connector11);
                    doc.Regenerate();
                    fi = familyInstance;
                }
                else
                {
                    throw new Exception("此风管无法生成风管三通，你选的三条风管并不垂直" + "\r\n" + "请更换后重试" + "\r\n" + "这是由于用户调整对齐方式产生的，如果用户没有调整，这不对劲");
                }
                // connMSG is not written on success, so the caller keeps whatever value it passed
                // in.
                subTran.Commit();
                return fi;
            }
            catch (Exception ex)
            {
                fi = null;
                throw ex;
            }
            finally
            {
                if (newFitting != null)
                {
                    doc.DeleteElement(newFitting);
                }
                if (subTran != null)
                {
                    TransactionStatus status = subTran.GetStatus();
                    if (TransactionStatus.Committed != status)
                    {
                        subTran.RollBack();
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Reorders ducts and their pick points together, and replaces points through ref so the
        /// caller's list follows the new order. With three ducts the odd one goes first and the
        /// pair after it; with four the pair goes first and second. When no pair involves the first
        /// duct, the inputs come back unchanged; any other count returns empty lists.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private IList<Duct> OrderDuctsForTee(IList<Duct> ducts, ref IList<XYZ> points)
        {
            IList<Duct> orderedDucts = new List<Duct>();
            IList<XYZ> orderedPoints = new List<XYZ>();
            // Built before the count check, so at least three ducts and points must exist.
            HYPiping<Duct> hypipe1 = new HYPiping<Duct>(ducts[0], points[0]);
            HYPiping<Duct> hypipe2 = new HYPiping<Duct>(ducts[1], points[1]);
            HYPiping<Duct> hypipe3 = new HYPiping<Duct>(ducts[2], points[2]);
            if (3 == ducts.Count)
            {
                // With three ducts, lying in line or being parallel both count as a pair. For
                // example, A, B, C with A and C in line returns B, A, C.
                if (hypipe1.IsPipingOnLine(hypipe2.Piping) || hypipe1.IsParallel(hypipe2.Piping))
                {
                    orderedDucts.Add(hypipe3.Piping);
                    orderedDucts.Add(hypipe1.Piping);
                    orderedDucts.Add(hypipe2.Piping);
                    orderedPoints.Add(hypipe3.GlobalPoint);
                    orderedPoints.Add(hypipe1.GlobalPoint);
                    orderedPoints.Add(hypipe2.GlobalPoint);
                }
                else if (hypipe1.IsPipingOnLine(hypipe3.Piping) || hypipe1.IsParallel(hypipe3.Piping))
                {
                    orderedDucts.Add(hypipe2.Piping);
                    orderedDucts.Add(hypipe1.Piping);
                    orderedDucts.Add(hypipe3.Piping);
                    orderedPoints.Add(hypipe2.GlobalPoint);
                    orderedPoints.Add(hypipe1.GlobalPoint);
                    orderedPoints.Add(hypipe3.GlobalPoint);
                }
                else
                {
                    // No pair involves the first duct, so the original order is kept, and the
                    // second and third are treated as the pair.
                    orderedDucts = ducts;
                    orderedPoints = points;
                }
            }
            else if (4 == ducts.Count)//当其中是4条风管时，将直风管放在第一个和第二个
            {
                // Wrapped without points[3]; in the reordering branches its GlobalPoint is added
                // in that point's place.
                HYPiping<Duct> hypipe4 = new HYPiping<Duct>(ducts[3]);
                // The four-duct case checks only pairs that include the first duct and accepts
                // only ducts on one line, not merely parallel ones.
                if (hypipe1.IsPipingOnLine(hypipe2.Piping))
                {
                    orderedDucts = ducts;
                    orderedPoints = points;
                }
                else if (hypipe1.IsPipingOnLine(hypipe3.Piping))
                {
                    orderedDucts.Add(hypipe1.Piping);
                    orderedDucts.Add(hypipe3.Piping);
                    orderedDucts.Add(hypipe2.Piping);
                    orderedDucts.Add(hypipe4.Piping);
                    orderedPoints.Add(hypipe1.GlobalPoint);
                    orderedPoints.Add(hypipe3.GlobalPoint);
                    orderedPoints.Add(hypipe2.GlobalPoint);
                    orderedPoints.Add(hypipe4.GlobalPoint);
                }
                else if (hypipe1.IsPipingOnLine(hypipe4.Piping))
                {
                    orderedDucts.Add(hypipe1.Piping);
                    orderedDucts.Add(hypipe4.Piping);
                    orderedDucts.Add(hypipe2.Piping);
                    orderedDucts.Add(hypipe3.Piping);
                    orderedPoints.Add(hypipe1.GlobalPoint);
                    orderedPoints.Add(hypipe4.GlobalPoint);
                    orderedPoints.Add(hypipe2.GlobalPoint);
                    orderedPoints.Add(hypipe3.GlobalPoint);
                }
                else
                {
                    orderedDucts = ducts;
                    orderedPoints = points;
                }
            }
            // Reassigned even when the order is unchanged; for counts other than three or four
            // both lists are empty.
            points = orderedPoints;
            return orderedDucts;
        }
    }
}
