/*
 * Turns a user's selection of two to four ducts into Revit duct fittings or merged ducts.
 * SomeDuctsOrderBy and OrderThreeDucts look at the selection's geometry. Collinear ducts of
 * matching size are merged, and otherwise a transition, tee or cross fitting is built. Whatever is
 * left over is passed on as a pair of ducts. ConnectDuctPipings takes those pairs and picks a
 * fitting for each one, using GetConnectionKind to classify how the pair meets. The other private
 * methods supply geometry helpers and the size comparison. NewBeatchFitting and NewSomeConnect are
 * the entry points, and each feeds its pairs into ConnectDuctPipings.
 */
using Autodesk.Revit.DB.Plumbing;
using System;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Electrical;

using System.Collections.Generic;
using WelviVio.Revit;
using System.Linq;
using WelviVio.Revit.GDFaceAnalysis;

namespace WelviVio.HVAC
{
    /// <summary>
    /// 创建风管连接件类
    /// </summary>
    public partial class HYDuctConnect
    {

     
        /// <summary>
        /// Batch entry point. PairDuctsBySystem pairs the ducts first, then every consecutive pair
        /// is connected. The returned value reflects only the last pair that ConnectDuctPipings
        /// handled.
        /// </summary>
        public bool NewBeatchFitting(IList<Duct> ducts)
        {
            try
            {
                // The same ArgumentNullException is thrown for a null list and for a list with
                // fewer than two ducts, so a caller can't tell the two cases apart by exception
                // type.
                if (ducts == null || ducts.Count < 2)
                {
                    throw new ArgumentNullException("Ducts", "NewBeatchFitting,参数为NULL 或者风管数量小于2");
                }
                Document doc = ducts[0].Document;
                IList<HYPiping<Duct>> pipinglist = new List<HYPiping<Duct>>();
                // The list built on the line above is replaced here. Only the pairing produced by
                // PairDuctsBySystem is used.
                pipinglist = PairDuctsBySystem(ducts);
                // All ducts are assumed to belong to the document of the first duct.
                return ConnectDuctPipings(pipinglist, doc);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// 根据所选择的2-4根风管进行排序、合并或创建连接件，
        /// 余下的两根风管再进行连接
        /// </summary>
        /// <param name="ducts">所选择风管</param>
        /// <returns>返回的结果</returns>
        public bool NewSomeConnect(IList<Duct> ducts)
        {
            // This starts as the out value from SomeDuctsOrderBy. It keeps that value whenever
            // SomeDuctsOrderBy already built the fitting itself and returns fewer than two ducts.
            bool result = false;
            try
            {
                if (ducts == null || ducts.Count < 2)
                {
                    throw new Exception("NewSomeConnect,参数为NULL 或者风管数量小于2");
                }
                Document doc = ducts[0].Document;
                IList<HYPiping<Duct>> pipinglist = new List<HYPiping<Duct>>();
                // The call may change the model before it returns: it can merge ducts or create
                // transition, tee or cross fittings. For three ducts it may return null once a tee
                // has been built.
                pipinglist = SomeDuctsOrderBy(ducts, out result);
                // Only a leftover pair is sent to ConnectDuctPipings. When it runs, its result
                // overwrites the out value. For example, an empty list from a successful merge
                // keeps result true.
                if (pipinglist != null && pipinglist.Count > 1)
                {
                    result = ConnectDuctPipings(pipinglist, doc);
                }
                return result;
            }
            catch (Exception e)
            {
                result = false;
                throw e;
            }
        }

        #region 根据传入的风管进行风管连接

        /// <summary>
        /// 按风管位置关系排序
        /// </summary>
        /// <remarks>
        /// 1.两条风管共线
        ///   a.形状相同，尺寸相同，自动融合
        ///   b.尺寸或形状不同，自动过渡
        /// 2.两条风管不共线，返回这两条风管
        /// 3.三条风管
        ///   a.共线的两条同系统且尺寸相同，融合后返回两条风管
        ///   b.否则自动三通
        /// 4.四条风管
        ///   a.共线的两组都不能融合，自动四通
        ///   b.只有一组能融合，自动四通
        ///   c.两组都能融合，返回融合后的两条风管
        ///   d.没有共线的风管，返回一对相交的风管
        /// </remarks>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public IList<HYPiping<Duct>> SomeDuctsOrderBy(IList<Duct> ducts, out bool result)
        {
            // Returns the ducts that still need connecting, as consecutive pairs. An empty list
            // together with result true means the method already merged the ducts or built the
            // fitting.
            IList<HYPiping<Duct>> pipingList = new List<HYPiping<Duct>>();
            result = false;
            // Zero ducts, or more than four, fall to the default case and throw.
            switch (ducts.Count)
            {
                // A single duct is rejected here. This only matters for direct callers, because
                // both entry points already demand at least two ducts.
                case 1:
                    throw new Exception("2-4个相连，共线风格，只选择了一个！");
                // Two ducts: if they are collinear they are resolved right here, otherwise they
                // are returned unchanged as one pair.
                case 2:
                    var hy1 = new HYPiping<Duct>(ducts[0]);
                    var hy2 = new HYPiping<Duct>(ducts[1]);
                    //1.两条风管共线
                    if (hy1.IsPipingOnLine(hy2.Piping))
                    {
                        // 尺寸相同则两风管融合，否则采用过渡件
                        IList<Duct> ductss = new List<Duct>();
                        // Merging needs the same connector shape and the same size. Unlike the
                        // three- and four-duct cases, the system is not compared here.
                        if (hy1.StartConnector.Connector.Shape == hy2.StartConnector.Connector.Shape)
                        {
                            if (SameDiameter(hy1, hy2))
                            {
                                // Combine folds the second duct into hy1, so nothing is returned
                                // for a later connection step.
                                hy1.Combine(hy2.Piping);
                                result = true;
                            }
                            else
                            {

                                ductss.Add(hy1.Piping);
                                ductss.Add(hy2.Piping);
                                // result is set to true whatever NewTransitionFitting returns.
                                NewTransitionFitting(ductss);
                                result = true;
                            }
                        }
                        else
                        {
                            ductss.Add(hy1.Piping);
                            ductss.Add(hy2.Piping);
                            NewTransitionFitting(ductss);
                            result = true;
                        }
                    }
                    else //2.两条风管不共线
                    {
                        // Non-collinear ducts are handed back so that ConnectDuctPipings can
                        // choose an elbow, a takeoff or a new linking duct.
                        pipingList.Add(hy1);
                        pipingList.Add(hy2);
                    }
                    break;
                // Three ducts go to OrderThreeDucts, which shares this out flag and may return
                // null after building a tee.
                case 3: //3.三条风管
                    var hyt1 = new HYPiping<Duct>(ducts[0]);
                    var hyt2 = new HYPiping<Duct>(ducts[1]);
                    var hyt3 = new HYPiping<Duct>(ducts[2]);
                    pipingList = OrderThreeDucts(hyt1, hyt2, hyt3, out result);
                    break;
                case 4: //4.四条相连风管
                    IList<Duct> ducts4 = new List<Duct>();
                    // issameLine works as a pair of bit flags. 1 means the collinear pair was
                    // merged, 2 means the complementary pair was merged, and 3 means both were
                    // merged.
                    int issameLine = 0;
                    var hyf1 = new HYPiping<Duct>(ducts[0]);
                    var hyf2 = new HYPiping<Duct>(ducts[1]);
                    var hyf3 = new HYPiping<Duct>(ducts[2]);
                    var hyf4 = new HYPiping<Duct>(ducts[3]);
                    // All four ducts must share hyf1's connector shape before any merging or
                    // fitting is tried.
                    if (hyf1.StartConnector.Connector.Shape != hyf2.StartConnector.Connector.Shape ||
                          hyf1.StartConnector.Connector.Shape != hyf3.StartConnector.Connector.Shape ||
                          hyf1.StartConnector.Connector.Shape != hyf4.StartConnector.Connector.Shape)
                    {
                        throw new Exception("'四个风管必须是同一类型风管'");
                    }
                    // Collinear pairs are searched in the order (1,2), (1,3), (1,4), (2,3), (2,4),
                    // (3,4), and only the first match is used. Once it is found, the two remaining
                    // ducts are treated as the complementary pair.
                    if (hyf1.IsPipingOnLine(hyf2.Piping))
                    {
                        // A pair may merge only if its size is the same and GetSystemElementId
                        // returns the same id for both ducts.
                        if (SameDiameter(hyf1, hyf2) && hyf1.GetSystemElementId() == hyf2.GetSystemElementId())
                        {
                            hyf1.Combine(hyf2.Piping);
                            issameLine = issameLine + 1;
                        }
                        // The complementary pair is tested only for size and system. Whether it is
                        // collinear is not checked again here.
                        if (SameDiameter(hyf3, hyf4) && hyf3.GetSystemElementId() == hyf4.GetSystemElementId())
                        {
                            hyf3.Combine(hyf4.Piping);
                            issameLine = issameLine + 2;
                        }
                        // With no merge, the cross fitting is built from the original four ducts
                        // in their selection order.
                        if (issameLine == 0)
                        {
                            NewCrossFitting(ducts, null);
                            result = true;
                        }
                        else if (1 == issameLine)
                        {
                            // After a single merge, the merged duct must intersect the other line
                            // before a cross fitting is attempted. If it doesn't, an exception is
                            // thrown.
                            if (hyf1.IsIntersection(hyf3.Piping))
                            {
                                ducts4.Add(hyf1.Piping);
                                ducts4.Add(hyf1.Piping);
                                ducts4.Add(hyf3.Piping);
                                ducts4.Add(hyf4.Piping);
                                NewCrossFitting(ducts4, null);
                                result = true;
                            }
                            else
                            {
                                throw new Exception("风管不相交");
                            }
                        }
                        else if (2 == issameLine)
                        {
                            if (hyf1.IsIntersection(hyf3.Piping))
                            {
                                ducts4.Add(hyf1.Piping);
                                ducts4.Add(hyf2.Piping);
                                ducts4.Add(hyf3.Piping);
                                ducts4.Add(hyf3.Piping);
                                NewCrossFitting(ducts4, null);
                                result = true;
                            }
                            else
                            {
                                throw new Exception("风管不相交");
                            }
                        }
                        else if (3 == issameLine)
                        {
                            // When both pairs merge, the two merged ducts come back as one pair,
                            // to be joined later, normally by an elbow or takeoff.
                            pipingList.Add(hyf1);
                            pipingList.Add(hyf3);
                        }
                    }
                    else if (hyf1.IsPipingOnLine(hyf3.Piping))
                    {

                        // Same flag logic as the (1,2) branch, with (1,3) as the collinear pair
                        // and (2,4) as the complementary pair.
                        if (SameDiameter(hyf1, hyf3) && hyf1.GetSystemElementId() == hyf3.GetSystemElementId())
                        {
                            hyf1.Combine(hyf3.Piping);
                            issameLine = issameLine + 1;
                        }
                        if (SameDiameter(hyf2, hyf4) && hyf2.GetSystemElementId() == hyf4.GetSystemElementId())
                        {
                            hyf2.Combine(hyf4.Piping);
                            issameLine = issameLine + 2;
                        }
                        if (issameLine == 0)
                        {
                            NewCrossFitting(ducts, null);
                            result = true;
                        }
                        else if (1 == issameLine)
                        {
                            if (hyf1.IsIntersection(hyf2.Piping))
                            {
                                ducts4.Add(hyf1.Piping);
                                ducts4.Add(hyf1.Piping);
                                ducts4.Add(hyf2.Piping);
                                ducts4.Add(hyf4.Piping);
                                NewCrossFitting(ducts4, null);
                                result = true;
                            }
                            else
                            {
                                throw new Exception("风管不相交");
                            }
                        }
                        else if (2 == issameLine)
                        {
                            if (hyf1.IsIntersection(hyf2.Piping))
                            {
                                ducts4.Add(hyf1.Piping);
                                ducts4.Add(hyf3.Piping);
                                ducts4.Add(hyf2.Piping);
                                ducts4.Add(hyf2.Piping);
                                NewCrossFitting(ducts4, null);
                                result = true;
                            }
                            else
                            {
                                throw new Exception("风管不相交");
                            }
                        }
                        else if (3 == issameLine)
                        {
                            pipingList.Add(hyf1);
                            pipingList.Add(hyf2);
                        }
                    }
                    else if (hyf1.IsPipingOnLine(hyf4.Piping))
                    {

                        if (SameDiameter(hyf1, hyf4) && hyf1.GetSystemElementId() == hyf4.GetSystemElementId())
                        {
                            hyf1.Combine(hyf4.Piping);
                            issameLine = issameLine + 1;
                        }
                        if (SameDiameter(hyf2, hyf3) && hyf2.GetSystemElementId() == hyf3.GetSystemElementId())
                        {
                            hyf2.Combine(hyf3.Piping);
                            issameLine = issameLine + 2;
                        }
                        if (issameLine == 0)
                        {
                            NewCrossFitting(ducts, null);
                            result = true;
                        }
                        else if (1 == issameLine)
                        {
                            if (hyf1.IsIntersection(hyf2.Piping))
                            {
                                ducts4.Add(hyf1.Piping);
                                ducts4.Add(hyf1.Piping);
                                ducts4.Add(hyf2.Piping);
                                ducts4.Add(hyf3.Piping);
                                NewCrossFitting(ducts4, null);
                                result = true;
                            }
                            else
                            {
                                throw new Exception("风管不相交");
                            }
                        }
                        else if (2 == issameLine)
                        {
                            if (hyf1.IsIntersection(hyf2.Piping))
                            {
                                ducts4.Add(hyf1.Piping);
                                ducts4.Add(hyf4.Piping);
                                ducts4.Add(hyf2.Piping);
                                ducts4.Add(hyf2.Piping);
                                NewCrossFitting(ducts4, null);
                                result = true;
                            }
                            else
                            {
                                throw new Exception("风管不相交");
                            }
                        }
                        else if (3 == issameLine)
                        {
                            pipingList.Add(hyf1);
                            pipingList.Add(hyf2);
                        }
                    }
                    else if (hyf2.IsPipingOnLine(hyf3.Piping))
                    {
                        // Collinear pair (2,3). The complementary pair (1,4) merges into hyf1, so
                        // the intersection test compares hyf1 with hyf2.
                        if (SameDiameter(hyf2, hyf3) && hyf2.GetSystemElementId() == hyf3.GetSystemElementId())
                        {
                            hyf2.Combine(hyf3.Piping);
                            issameLine = issameLine + 1;
                        }
                        if (SameDiameter(hyf1, hyf4) && hyf1.GetSystemElementId() == hyf4.GetSystemElementId())
                        {
                            hyf1.Combine(hyf4.Piping);
                            issameLine = issameLine + 2;
                        }
                        if (issameLine == 0)
                        {
                            NewCrossFitting(ducts, null);
                            result = true;
                        }
                        else if (1 == issameLine)
                        {
                            if (hyf1.IsIntersection(hyf2.Piping))
                            {
                                ducts4.Add(hyf2.Piping);
                                ducts4.Add(hyf2.Piping);
                                ducts4.Add(hyf1.Piping);
                                ducts4.Add(hyf4.Piping);
                                NewCrossFitting(ducts4, null);
                                result = true;
                            }
                            else
                            {
                                throw new Exception("风管不相交");
                            }
                        }
                        else if (2 == issameLine)
                        {
                            if (hyf1.IsIntersection(hyf2.Piping))
                            {
                                ducts4.Add(hyf2.Piping);
                                ducts4.Add(hyf3.Piping);
                                ducts4.Add(hyf1.Piping);
                                ducts4.Add(hyf1.Piping);
                                NewCrossFitting(ducts4, null);
                                result = true;
                            }
                            else
                            {
                                throw new Exception("风管不相交");
                            }
                        }
                        else if (3 == issameLine)
                        {
                            pipingList.Add(hyf1);
                            pipingList.Add(hyf2);
                        }
                    }
                    else if (hyf2.IsPipingOnLine(hyf4.Piping))
                    {

                        if (SameDiameter(hyf2, hyf4) && hyf2.GetSystemElementId() == hyf4.GetSystemElementId())
                        {
                            hyf2.Combine(hyf4.Piping);
                            issameLine = issameLine + 1;
                        }
                        if (SameDiameter(hyf1, hyf3) && hyf1.GetSystemElementId() == hyf3.GetSystemElementId())
                        {
                            hyf1.Combine(hyf3.Piping);
                            issameLine = issameLine + 2;
                        }
                        if (issameLine == 0)
                        {
                            NewCrossFitting(ducts, null);
                            result = true;
                        }
                        else if (1 == issameLine)
                        {
                            if (hyf1.IsIntersection(hyf2.Piping))
                            {
                                ducts4.Add(hyf2.Piping);
                                ducts4.Add(hyf2.Piping);
                                ducts4.Add(hyf1.Piping);
                                ducts4.Add(hyf3.Piping);
                                NewCrossFitting(ducts4, null);
                                result = true;
                            }
                            else
                            {
                                throw new Exception("风管不相交");
                            }
                        }
                        else if (2 == issameLine)
                        {
                            if (hyf1.IsIntersection(hyf2.Piping))
                            {
                                ducts4.Add(hyf2.Piping);
                                ducts4.Add(hyf4.Piping);
                                ducts4.Add(hyf1.Piping);
                                ducts4.Add(hyf1.Piping);
                                NewCrossFitting(ducts4, null);
                                result = true;
                            }
                            else
                            {
                                throw new Exception("风管不相交");
                            }
                        }
                        else if (3 == issameLine)
                        {
                            pipingList.Add(hyf1);
                            pipingList.Add(hyf2);
                        }
                    }
                    else if (hyf3.IsPipingOnLine(hyf4.Piping))
                    {
                        // Last collinear option (3,4). Here the complementary pair (1,2) merges
                        // into hyf1, and the intersection check uses hyf1 and hyf3.
                        if (SameDiameter(hyf3, hyf4) && hyf3.GetSystemElementId() == hyf4.GetSystemElementId())
                        {
                            hyf3.Combine(hyf4.Piping);
                            issameLine = issameLine + 1;
                        }
                        if (SameDiameter(hyf1, hyf2) && hyf1.GetSystemElementId() == hyf2.GetSystemElementId())
                        {
                            hyf1.Combine(hyf2.Piping);
                            issameLine = issameLine + 2;
                        }
                        if (issameLine == 0)
                        {
                            NewCrossFitting(ducts, null);
                            result = true;
                        }
                        else if (1 == issameLine)
                        {
                            if (hyf1.IsIntersection(hyf3.Piping))
                            {
                                ducts4.Add(hyf3.Piping);
                                ducts4.Add(hyf3.Piping);
                                ducts4.Add(hyf1.Piping);
                                ducts4.Add(hyf2.Piping);
                                NewCrossFitting(ducts4, null);
                                result = true;
                            }
                            else
                            {
                                throw new Exception("风管不相交");
                            }
                        }
                        else if (2 == issameLine)
                        {
                            if (hyf1.IsIntersection(hyf3.Piping))
                            {
                                ducts4.Add(hyf3.Piping);
                                ducts4.Add(hyf4.Piping);
                                ducts4.Add(hyf1.Piping);
                                ducts4.Add(hyf1.Piping);
                                NewCrossFitting(ducts4, null);
                                result = true;
                            }
                            else
                            {
                                throw new Exception("风管不相交");
                            }
                        }
                        else if (3 == issameLine)
                        {
                            pipingList.Add(hyf1);
                            pipingList.Add(hyf3);
                        }
                    }
                    else if (hyf1.IsIntersection(hyf2.Piping))
                    {
                        // With no collinear pair at all, the first intersecting pair is returned,
                        // checked in the order (1,2), (1,3), (1,4), (2,3), (2,4), (3,4). The other
                        // two ducts are dropped.
                        pipingList.Add(hyf1);
                        pipingList.Add(hyf2);
                    }
                    else if (hyf1.IsIntersection(hyf3.Piping))
                    {
                        pipingList.Add(hyf1);
                        pipingList.Add(hyf3);
                    }
                    else if (hyf1.IsIntersection(hyf4.Piping))
                    {
                        pipingList.Add(hyf1);
                        pipingList.Add(hyf4);
                    }
                    else if (hyf2.IsIntersection(hyf3.Piping))
                    {
                        pipingList.Add(hyf2);
                        pipingList.Add(hyf3);
                    }
                    else if (hyf2.IsIntersection(hyf4.Piping))
                    {
                        pipingList.Add(hyf2);
                        pipingList.Add(hyf4);
                    }
                    else if (hyf3.IsIntersection(hyf4.Piping))
                    {
                        pipingList.Add(hyf3);
                        pipingList.Add(hyf4);
                    }
                    else
                    {

                        // If no pair intersects, the first two selected ducts are returned anyway,
                        // and ConnectDuctPipings decides how to join them.
                        pipingList.Add(hyf1);
                        pipingList.Add(hyf2);
                    }
                    break;
                // Counts above four end up here. So does zero, which can only reach this method
                // from a direct caller.
                default:
                    throw new Exception("选择的不是2到4个相连，共线风管！");
            }
            return pipingList;
        }

        /// <summary>
        /// The three-duct case. The first collinear pair is either merged and returned with the
        /// third duct, or a tee is built from all three. With no collinear pair, one pair is chosen
        /// for a later connection.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private IList<HYPiping<Duct>> OrderThreeDucts(
            HYPiping<Duct> hyf1, 
            HYPiping<Duct> hyf2, 
            HYPiping<Duct> hyf3, 
            out bool result
            )
        {
            IList<HYPiping<Duct>> pipingList = new List<HYPiping<Duct>>();
            IList<Duct> ductList = new List<Duct>();
            ductList.Add(hyf1.Piping);
            ductList.Add(hyf2.Piping);
            ductList.Add(hyf3.Piping);
            result = false;
            // The shape check compares 1 with 2 and 2 with 3. Because equality carries over, all
            // three shapes must match.
            if (hyf1.StartConnector.Connector.Shape != hyf2.StartConnector.Connector.Shape ||
                  hyf2.StartConnector.Connector.Shape != hyf3.StartConnector.Connector.Shape)
            {
                throw new Exception("'四个风管必须是同一类型风管'");
            }
            // Collinear pairs are tried in the order (1,2), (1,3), (2,3). The first one that
            // matches decides the outcome, even when a later pair could merge.
            if (hyf1.IsPipingOnLine(hyf2.Piping))
            {
                if (SameDiameter(hyf1, hyf2) && hyf1.GetSystemElementId() == hyf2.GetSystemElementId())
                {
                    hyf1.Combine(hyf2.Piping);
                    pipingList.Add(hyf1);
                    pipingList.Add(hyf3);
                }
                else
                {

                    // When the collinear pair can't merge, all three ducts go into NewTeeFitting,
                    // in selection order. Its return value becomes the out result.
                    if (NewTeeFitting(ductList))
                    {
                        result = true;
                    }
                    else
                    {
                        result = false;
                    }
                    // Returning null tells NewSomeConnect that there is nothing left to pair. It
                    // then returns the tee result as it is.
                    pipingList = null;
                }
            }
            else if (hyf1.IsPipingOnLine(hyf3.Piping))
            {
                if (SameDiameter(hyf1, hyf3) && hyf1.GetSystemElementId() == hyf3.GetSystemElementId())
                {
                    hyf1.Combine(hyf3.Piping);
                    pipingList.Add(hyf1);
                    pipingList.Add(hyf2);
                }
                else
                {
                    if (NewTeeFitting(ductList))
                    {
                        result = true;
                    }
                    else
                    {
                        result = false;
                    }
                    pipingList = null;
                }
            }
            else if (hyf2.IsPipingOnLine(hyf3.Piping))
            {
                if (SameDiameter(hyf2, hyf3) && hyf2.GetSystemElementId() == hyf3.GetSystemElementId())
                {
                    hyf2.Combine(hyf3.Piping);
                    pipingList.Add(hyf1);
                    pipingList.Add(hyf2);
                }
                else
                {

                    if (NewTeeFitting(ductList))
                    {
                        result = true;
                    }
                    else
                    {
                        result = false;
                    }
                    pipingList = null;
                }
            }
            else if (hyf1.IsIntersection(hyf2.Piping))
            {
                // No collinear pair: the first intersecting pair is returned, and the third duct
                // is left out of any connection.
                pipingList.Add(hyf1);
                pipingList.Add(hyf2);
            }
            else if (hyf1.IsIntersection(hyf3.Piping))
            {
                pipingList.Add(hyf1);
                pipingList.Add(hyf3);
            }
            else if (hyf2.IsIntersection(hyf3.Piping))
            {
                // For the (2,3) intersection the pair is returned as hyf3 first and hyf2 second.
                // Which duct comes first matters to GetConnectionKind and GetClosestEndPoints.
                pipingList.Add(hyf3);
                pipingList.Add(hyf2);
            }
            else
            {
                // If no two ducts intersect, the first two are returned as a pair, and
                // ConnectDuctPipings falls back to creating new ducts between them.
                pipingList.Add(hyf1);
                pipingList.Add(hyf2);
            }
            return pipingList;
        }


        /// <summary>
        /// 连接余下的风管：每两根一组，平行时过渡或偏移连接，相交时按连接方式用弯头或侧接，
        /// 不相交时新建风管后连接
        /// </summary>
        /// <param name="pipinglist">成对的风管</param>
        /// <param name="doc"></param>
        /// <returns>最后一组的连接结果</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool ConnectDuctPipings(IList<HYPiping<Duct>> pipinglist, Document doc)
        {
            bool result = false;
            // The loop reads entries two at a time: 0 with 1, then 2 with 3, and so on. An odd
            // last entry is skipped. An empty list leaves result false.
            for (int i = 0; i + 1 < pipinglist.Count; i += 2)
            {
                // pair holds the HYPiping wrappers for the geometry tests. ducts holds the same
                // two ducts in the form the fitting creators expect.
                IList<HYPiping<Duct>> pair = new List<HYPiping<Duct>> { pipinglist[i], pipinglist[i + 1] };
                IList<Duct> ducts = new List<Duct> { pair[0].Piping, pair[1].Piping };
                // Parallel ducts never reach GetConnectionKind. Collinear ones get a transition,
                // and offset ones get NewLHWFitting.
                if (pair[0].IsParallel(pair[1].Piping))
                {
                    result = pair[0].IsPipingOnLine(pair[1].Piping) ? NewTransitionFitting(ducts) : NewLHWFitting(ducts);
                    continue;
                }
                // 1 means both ducts point toward a shared corner, so an elbow is used. 3 means
                // one duct meets the body of the other, so a takeoff is used. Any other value
                // falls through to new linking ducts.
                switch (GetConnectionKind(pair[0], pair[1]))
                {
                    // Elbow case, for example two horizontal ducts whose extensions meet just
                    // beyond their nearest ends.
                    case 1:
                        result = NewElbowFitting(ducts);
                        break;
                    // Takeoff case: the intersection lies inside a duct rather than at one of its
                    // ends.
                    case 3:
                        result = NewTakeOffFitting(ducts);
                        break;
                    // GetNewDuct is asked for ducts between the pair, with 4 passed through. The
                    // results are de-duplicated by Duct.
                    default:
                        // 新建的风管再与两风管各用弯头连接
                        List<Duct> links = GetNewDuct(pair, doc, 4).Select(hy => hy.Piping).Distinct().ToList();
                        // Each original duct must elbow with at least one link. Count tries an
                        // elbow with every link, not just the first. All stops at the first
                        // original duct that fails, and no links at all gives false.
                        result = links.Count > 0 && pair.All(hy => links.Count(link => NewElbowFitting(new List<Duct> { hy.Piping, link })) > 0);
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// 根据两风管的交点判断两风管的连接方式
        /// </summary>
        /// <returns>连接方式：1、2 或 3</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private int GetConnectionKind(HYPiping<Duct> hyduct1, HYPiping<Duct> hyduct2)
        {
            // A null intersection, for example from non-coplanar ducts, skips every test and gives
            // kind 2.
            XYZ jpoint = hyduct1.IntersectionPoint(hyduct2.Piping);
            Line l1 = hyduct1.GetLocationCurve() as Line;
            Line l2 = hyduct2.GetLocationCurve() as Line;
            // The location curves are cast to Line without a null check. The code assumes straight
            // ducts.
            if (null != jpoint)
            {
                // Kind 1 or 2 is picked here only when the intersection lies on neither duct's
                // curve, so each duct would have to be extended to reach it.
                if (!hyduct1.IsPointOnPipingCurve(jpoint) && !hyduct2.IsPointOnPipingCurve(jpoint))
                {
                    // v11 and v21 are unit vectors from the intersection to each duct's start
                    // point.
                    var v11 = l1.GetEndPoint(0).Subtract(jpoint).Normalize();
                    var v21 = l2.GetEndPoint(0).Subtract(jpoint).Normalize();
                    XYZ p1, p2;
                    // The endpoints of the two ducts that lie closest together are taken as the
                    // ends facing each other.
                    GetClosestEndPoints(l1, l2, out p1, out p2);
                    var v12 = GetOutwardDirection(l1, p1);
                    var v22 = GetOutwardDirection(l2, p2);
                    // The vectors match when the intersection lies past the facing end of each
                    // duct. Example: l1 runs (0,0,0)→(10,0,0) and l2 runs (12,2,0)→(12,10,0),
                    // meeting at (12,0,0). Then v11=v12=(-1,0,0) and v21=v22=(0,1,0), so the kind
                    // is 1.
                    if (v11.IsAlmostEqualTo(v12) && v21.IsAlmostEqualTo(v22))
                    {
                        return 1;
                    }
                    else
                    {
                        return 2;
                    }
                }

                else if (IsHoriMepCurve(hyduct1.Piping) && IsHoriMepCurve(hyduct2.Piping))
                {
                    // Both ducts are horizontal and the intersection lies on at least one of them.
                    // A hit on any endpoint counts as a corner and gives an elbow. An interior hit
                    // gives a takeoff.
                    if (jpoint.IsAlmostEqualTo(l1.GetEndPoint(0))
                        || jpoint.IsAlmostEqualTo(l1.GetEndPoint(1))
                        || jpoint.IsAlmostEqualTo(l2.GetEndPoint(0))
                        || jpoint.IsAlmostEqualTo(l2.GetEndPoint(1)))
                    {
                        return 1;
                    }
                    else
                    {
                        return 3;
                    }
                }
                else if (IsVerticalDuct(hyduct1.Piping) && IsHoriMepCurve(hyduct2.Piping) ||
                      IsVerticalDuct(hyduct2.Piping) && IsHoriMepCurve(hyduct1.Piping))
                {
                    // One vertical and one horizontal duct with the intersection on a curve: this
                    // is treated as a takeoff, with no endpoint test.
                    return 3;
                }
                else
                {
                    return 2;
                }
            }
            // Reached only when there is no intersection point at all.
            return 2;
        }

        /// <summary>
        /// 找到两个垂直风管端点参考点
        /// </summary>
        /// <param name="l1">第一个风管</param>
        /// <param name="l2">第二个风管</param>
        /// <param name="l11">第一个风管参考点</param>
        /// <param name="l22">第二个风管参考点</param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void GetClosestEndPoints(Curve l1, Curve l2, out XYZ l11, out XYZ l22)
        {
            // The distances cover all four endpoint pairings: start-start, end-end, start-end and
            // end-start.
            double d11 = l1.GetEndPoint(0).DistanceTo(l2.GetEndPoint(0));
            double d22 = l1.GetEndPoint(1).DistanceTo(l2.GetEndPoint(1));
            double d12 = l1.GetEndPoint(0).DistanceTo(l2.GetEndPoint(1));
            double d21 = l1.GetEndPoint(1).DistanceTo(l2.GetEndPoint(0));

            // The order of this list sets the index used by the switch below, so it must stay in
            // step with the cases.
            var list = new List<double> { d11, d22, d12, d21 };
            var minvalue = list.Min();
            // FindIndex returns the first match, so a tie goes to the earlier entry. For example,
            // equal d11 and d21 pick case 0.
            var index = list.FindIndex(x => x.Equals(minvalue));
            switch (index)
            {
                case 0:
                    l11 = l1.GetEndPoint(0);
                    l22 = l2.GetEndPoint(0);
                    break;
                case 1:
                    l11 = l1.GetEndPoint(1);
                    l22 = l2.GetEndPoint(1);
                    break;
                case 2:
                    l11 = l1.GetEndPoint(0);
                    l22 = l2.GetEndPoint(1);
                    break;
                case 3:
                    l11 = l1.GetEndPoint(1);
                    l22 = l2.GetEndPoint(0);
                    break;
                // This branch returns zero vectors. The four cases above already cover every index
                // the list can give.
                default:
                    l11 = new XYZ();
                    l22 = new XYZ();
                    break;

            }
        }

        /// <summary>
        /// 获得由指定端点指向曲线另一端点的单位向量
        /// </summary>
        /// <param name="curve">曲线</param>
        /// <param name="l1">端点</param>
        /// <returns>单位向量</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private XYZ GetOutwardDirection(Curve curve, XYZ l1)
        {
            // Passing the start point gives the direction from start to end. Any other point, not
            // just the end, gives the direction from end to start. Example: for (0,0,0)→(10,0,0)
            // and the point (10,0,0), the result is (-1,0,0).
            if (curve.GetEndPoint(0).IsAlmostEqualTo(l1))
            {
                return (curve.GetEndPoint(1) - curve.GetEndPoint(0)).Normalize();
            }
            else
            {
                return (curve.GetEndPoint(0) - curve.GetEndPoint(1)).Normalize();
            }
        }


        /// <summary>
        /// Checks whether the curve's two endpoints differ in height.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool IsSloped(Curve curve)
        {
            double x = Math.Abs(curve.GetEndPoint(0).Z - curve.GetEndPoint(1).Z);
            // A height difference above 0.0002 internal units counts as sloped, so tiny modelling
            // noise still counts as level.
            if (x > 0.0002)
            {
                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// Gives three points for a possible link between the first two ducts: the projection of a
        /// reference point onto each duct, and a corner point. If no reference point is found, the
        /// list comes back empty.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private IList<XYZ> GetProjectedPoints(IList<HYPiping<Duct>> pipinglist)
        {
            IList<XYZ> pts = new List<XYZ>();
            // GetAppropriateConnector is asked for the first duct's connectors that relate to the
            // second duct. Fewer than two connectors leaves z null and the result empty.
            IList<Connector> cons = pipinglist[0].GetAppropriateConnector(pipinglist[1].Piping);
            XYZ z = null;
            // Both connectors are read as cons[0] and cons[1]. The code relies on the count check
            // here to make that indexing safe.
            if (cons != null && cons.Count > 1)
            {
                if (!cons[0].IsConnected && !cons[1].IsConnected)
                {

                    // When both connectors are free, the reference point is the midpoint between
                    // them.
                    z = (cons[0].Origin + cons[1].Origin) / 2;
                }
                else if (cons[0].IsConnected)
                {
                    // When a connector is already connected, GetDistanceConnector supplies a
                    // connector on that duct found from that origin, and its origin becomes the
                    // reference point.
                    z = pipinglist[0].GetDistanceConnector(cons[0].Origin).Origin;
                }
                else
                {
                    z = pipinglist[1].GetDistanceConnector(cons[1].Origin).Origin;
                }
            }
            if (null != z)
            {
                //投影交点
                XYZ pts1 = pipinglist[0].GetProject(z, true);
                XYZ pts2 = pipinglist[1].GetProject(z, true);
                // The corner point combines the second projection's X and Y with the first
                // projection's height. For example, (1,2,3) and (4,5,6) give (4,5,3).
                XYZ pts3 = new XYZ(pts2.X, pts2.Y, pts1.Z);
                pts.Add(pts1);
                pts.Add(pts2);
                pts.Add(pts3);
            }
            // The points are in the order: on duct one, on duct two, then the corner.
            return pts;
        }

        /// <summary>
        /// 判断两个风管的尺寸是否相同
        /// </summary>
        /// <param name="hypip1"></param>
        /// <param name="hypip2"></param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool SameDiameter(HYPiping<Duct> hypip1, HYPiping<Duct> hypip2)
        {
            // Compares only the start connectors, so the ducts are assumed to keep one size along
            // their length.
            bool bl = false;
            // Whether the ducts are round is judged from the second duct alone: it counts as round
            // if it has a diameter parameter. The first duct is assumed to have the same shape,
            // which the callers check beforehand.
            if ((null != hypip2.Piping.GetParameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM)))
            { //判断为圆风管
                // Radii are compared with exact double equality, with no tolerance.
                if (hypip2.StartConnector.Connector.Radius == hypip1.StartConnector.Connector.Radius)
                {
                    bl = true;
                }
                else
                {
                    bl = false;
                }
            }
            else
            {
                // Rectangular and other non-round ducts need both width and height to match
                // exactly. A swapped 400×200 and 200×400 counts as different.
                if (hypip2.StartConnector.Connector.Width == hypip1.StartConnector.Connector.Width &&
                     hypip2.StartConnector.Connector.Height == hypip1.StartConnector.Connector.Height)
                {
                    bl = true;
                }
                else
                {
                    bl = false;
                }
            }
            return bl;
        }

        #endregion
    }
}
