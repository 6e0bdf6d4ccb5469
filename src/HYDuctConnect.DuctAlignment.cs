/*
 * Rebuilds the connection between two ducts in a Revit document. CollectConnectionPoints looks for
 * one free duct end that lines up with its projection onto the other duct. GetNewDuct draws
 * replacement duct segments, typed after the smaller duct, between the two ducts' intersection
 * points. It picks an offset, extended or straight layout from connector state, duct shape,
 * connType and the dAngle field. AlignDuctEdges then turns every duct drawn with NewDuct that runs
 * vertically about its own axis, so its flat faces follow the larger duct in plan. Both GetNewDuct
 * and AlignDuctEdges call doc.Regenerate, so they need an open Revit transaction.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using System.Windows.Forms;
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB.Mechanical;
using System.Linq;
using System.Runtime.CompilerServices;
using WelviVio.Revit;

namespace WelviVio.HVAC
{
    public partial class HYDuctConnect
    {
        #region 获取风管的端头连接点

        /// <summary>
        /// 目的：获取两根风管系统配置相同的情况下最近的两个连接点
        ///       风管get_Boundingbox有误差，用get_ConnectorManager()方法的UnusedConnectors属性
        /// </summary>
        /// <param name="o"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private IList<XYZ> CollectConnectionPoints(IList<HYPiping<Duct>> o)
        {
            // Returns either no points or exactly two: a free duct end and its projection onto the
            // other duct. It reads only o[0] and o[1], so the list needs at least two entries. In
            // both branches, the free ends of the duct with the smaller or equal GetDiameter are
            // tried first, start before end. Then the larger duct's ends are tried.
            IList<XYZ> twoPointList = new List<XYZ>();

            HYPiping<Duct> hyDuct0 = o[0];
            HYPiping<Duct> hyDuct1 = o[1];

            // Set by the first end that matches. Every later test checks it, so at most one pair
            // is ever added.
            bool nextDuct = false;  //优化了两种密接

            //大风管的端点往小风管做投影
            if (hyDuct0.GetDiameter() > hyDuct1.GetDiameter())
            {
                // An end that already has a connection is skipped, because only a free end can
                // take the new fitting.
                if (!hyDuct1.StartConnector.Connector.IsConnected)
                {
                    // Builds the end's X and Y at the other duct's matching connector height. For
                    // example, end (5,2,3) next to a duct whose start connector is at Z=3 gives
                    // (5,2,3).
                    XYZ point1V = new XYZ(hyDuct1.StartConnector.Origin.X, hyDuct1.StartConnector.Origin.Y, hyDuct0.StartConnector.Origin.Z);
                    // GetProject may return null; the test below guards that before comparing.
                    XYZ point2V = hyDuct0.GetProject(hyDuct1.StartConnector.Origin);
                    // Accepts the end only when its projection matches that point within Revit's
                    // tolerance. That means the projection keeps the end's plan position and takes
                    // the other duct's connector height.
                    if (point2V != null && point1V.IsAlmostEqualTo(point2V))
                    {
                        twoPointList.Add(hyDuct1.StartConnector.Origin);
                        twoPointList.Add(point2V);
                        nextDuct = true;
                    }
                }

                // Same test on the end connector, compared against the other duct's end connector
                // height.
                if (!hyDuct1.EndConnector.Connector.IsConnected && !nextDuct)
                {
                    XYZ point1V = new XYZ(hyDuct1.EndConnector.Origin.X, hyDuct1.EndConnector.Origin.Y, hyDuct0.EndConnector.Origin.Z);
                    XYZ point2V = hyDuct0.GetProject(hyDuct1.EndConnector.Origin);
                    if (point2V != null && point1V.IsAlmostEqualTo(point2V))
                    {
                        twoPointList.Add(hyDuct1.EndConnector.Origin);
                        twoPointList.Add(point2V);
                        nextDuct = true;
                    }
                }

                // These two blocks reverse the roles: the larger duct's free ends are projected
                // onto the smaller duct.
                if (!hyDuct0.StartConnector.Connector.IsConnected && !nextDuct)
                {
                    XYZ point1V = new XYZ(hyDuct0.StartConnector.Origin.X, hyDuct0.StartConnector.Origin.Y, hyDuct1.StartConnector.Origin.Z);
                    XYZ point2V = hyDuct1.GetProject(hyDuct0.StartConnector.Origin);
                    if (point2V != null && point1V.IsAlmostEqualTo(point2V))
                    {
                        twoPointList.Add(hyDuct0.StartConnector.Origin);
                        twoPointList.Add(point2V);
                        nextDuct = true;
                    }
                }

                if (!hyDuct0.EndConnector.Connector.IsConnected && !nextDuct)
                {
                    XYZ point1V = new XYZ(hyDuct0.EndConnector.Origin.X, hyDuct0.EndConnector.Origin.Y, hyDuct1.EndConnector.Origin.Z);
                    XYZ point2V = hyDuct1.GetProject(hyDuct0.EndConnector.Origin);
                    if (point2V != null && point1V.IsAlmostEqualTo(point2V))
                    {
                        twoPointList.Add(hyDuct0.EndConnector.Origin);
                        twoPointList.Add(point2V);
                        nextDuct = true;
                    }
                }
            }

            else
            {
                //小风管的端点往大风管做投影
                if (!hyDuct0.StartConnector.Connector.IsConnected)
                {
                    XYZ point1V = new XYZ(hyDuct0.StartConnector.Origin.X, hyDuct0.StartConnector.Origin.Y, hyDuct1.StartConnector.Origin.Z);
                    XYZ point2V = hyDuct1.GetProject(hyDuct0.StartConnector.Origin);
                    if (point2V != null && point1V.IsAlmostEqualTo(point2V))
                    {
                        twoPointList.Add(hyDuct0.StartConnector.Origin);
                        twoPointList.Add(point2V);
                        nextDuct = true;
                    }
                }

                if (!hyDuct0.EndConnector.Connector.IsConnected && !nextDuct)
                {
                    XYZ point1V = new XYZ(hyDuct0.EndConnector.Origin.X, hyDuct0.EndConnector.Origin.Y, hyDuct1.EndConnector.Origin.Z);
                    XYZ point2V = hyDuct1.GetProject(hyDuct0.EndConnector.Origin);
                    if (point2V != null && point1V.IsAlmostEqualTo(point2V))
                    {
                        twoPointList.Add(hyDuct0.EndConnector.Origin);
                        twoPointList.Add(point2V);
                        nextDuct = true;
                    }
                }

                if (!hyDuct1.StartConnector.Connector.IsConnected && !nextDuct)
                {
                    XYZ point1V = new XYZ(hyDuct1.StartConnector.Origin.X, hyDuct1.StartConnector.Origin.Y, hyDuct0.StartConnector.Origin.Z);
                    XYZ point2V = hyDuct0.GetProject(hyDuct1.StartConnector.Origin);
                    if (point2V != null && point1V.IsAlmostEqualTo(point2V))
                    {
                        twoPointList.Add(hyDuct1.StartConnector.Origin);
                        twoPointList.Add(point2V);
                        nextDuct = true;
                    }
                }

                if (!hyDuct1.EndConnector.Connector.IsConnected && !nextDuct)
                {
                    XYZ point1V = new XYZ(hyDuct1.EndConnector.Origin.X, hyDuct1.EndConnector.Origin.Y, hyDuct0.EndConnector.Origin.Z);
                    XYZ point2V = hyDuct0.GetProject(hyDuct1.EndConnector.Origin);
                    if (point2V != null && point1V.IsAlmostEqualTo(point2V))
                    {
                        twoPointList.Add(hyDuct1.EndConnector.Origin);
                        twoPointList.Add(point2V);
                        nextDuct = true;
                    }
                }
            }

            // An empty list means no free end matched. Callers must check the count before
            // indexing.
            return twoPointList;
        }
       #endregion

        #region 获取新风管
        /// <summary>
        /// 目的：根据参考代码来写
        /// </summary>
        /// <param name="hyDucts">hyAirDuct列表</param>
        /// <param name="doc"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<HYPiping<Duct>> GetNewDuct(IList<HYPiping<Duct>> hyDucts, Document doc,int connType)
        {
         
            // Builds the replacement duct wrappers. The list has two entries, or three in the
            // split circular case. It stays empty when the rectangular non-90-degree path hands
            // the work to ConnectMepElbowFittingForAngle.
            List<HYPiping<Duct>> newAir = new List<HYPiping<Duct>>();

            HYRotateFamilyInstance rotateFamilyInstance = new HYRotateFamilyInstance();
            
            // Each duct is intersected with the other. xyz0 lies on the line of hyDucts[0] and
            // xyz1 on the line of hyDucts[1]; they stay fixed while the ducts are edited.
            XYZ xyz0 = hyDucts[0].GetDefferentPlaneInstersection(hyDucts[1].Piping);
            XYZ xyz1 = hyDucts[1].GetDefferentPlaneInstersection(hyDucts[0].Piping);
            // On equal diameters the comparison is false, so hyDucts[1] is used as the type
            // source.
            Duct remainAirDuct = hyDucts[0].GetDiameter() < hyDucts[1].GetDiameter() ? hyDucts[0].Piping : hyDucts[1].Piping;
            HYPiping<Duct> hyAirF = new HYPiping<Duct>(remainAirDuct);

            // The connector of each duct nearest its own intersection point. Its IsConnected state
            // picks the branch below.
            Connector cF = hyDucts[0].GetCloseConnector(xyz0, false);
            Connector cM = hyDucts[1].GetCloseConnector(xyz1, false);
            //xyz0和xyz1为ducts原有的端头交点，不会改变它们在原有ducts上的大小，当修改ducts时，xyz0和xyz1也不发生改变，只是相对于ducts的值发生变化。
            //rotate修改后，Point0和Point1分别为三段风管对应方向的端点，newAir是修改后的风管集合。

            //原ducts连接件上有对象
            if (cF.IsConnected && !hyDucts[0].IsPointOnPipingCurve(xyz0))
            {
                // Offset case: the near end of duct 0 is already connected and xyz0 lies beyond
                // its curve. The connector away from xyz0 gives the direction to shift the new
                // run.
                Connector connector2 = hyDucts[0].GetDistanceConnector(xyz0);
                // Unit vector from the near connector toward the far connector.
                XYZ cVe = (connector2.Origin - cF.Origin).Normalize();
                // The shift is the gap from the far connector to xyz0 plus 0.3 in Revit internal
                // units (feet). For a far connector 2 ft from xyz0, both points move 2.3 ft along
                // cVe.
                double revitOffset = connector2.Origin.DistanceTo(xyz0) + 0.3;
                XYZ Point0 = xyz0 + cVe * revitOffset;
                XYZ Point1 = xyz1 + cVe * revitOffset;
                //绘制新族
                Duct remainFair0 = HYRevitTools.NewDuct(remainAirDuct, Point0, Point1);
                // The first duct joins the two shifted points. This one joins xyz1 to its shifted
                // point, so the two meet at Point1.
                Duct remainFair1 = HYRevitTools.NewDuct(remainAirDuct, xyz1, Point1);
                // Regenerate before MovePiping and the direction checks, so the new ducts have
                // location curves to read.
                doc.Regenerate();
                rotateFamilyInstance.MovePiping(remainFair0);//解决属性过滤器对风管偏移无法计算的问题.
                rotateFamilyInstance.MovePiping(remainFair1);
                //调整方向
                if ((((remainFair0.Location as LocationCurve).Curve as Line).Direction.AngleTo(new XYZ(0, 0, 1))) < 0.01 || ((((remainFair0.Location as LocationCurve).Curve as Line).Direction.AngleTo(new XYZ(0, 0, -1))) < 0.01))
                {
                    
                    // A new duct within 0.01 rad of vertical is turned so its flat faces follow
                    // the larger duct.
                    AlignDuctEdges(ref remainFair0, doc, hyAirF, hyDucts);
                }
                if (((((remainFair1.Location as LocationCurve).Curve as Line).Direction.AngleTo(new XYZ(0, 0, 1))) < 0.01) || ((((remainFair1.Location as LocationCurve).Curve as Line).Direction.AngleTo(new XYZ(0, 0, -1))) < 0.01))
                {
                    AlignDuctEdges(ref remainFair1, doc, hyAirF, hyDucts);
                }

                //快接
                IList<Duct> cCurve = new List<Duct>();
                cCurve.Add(remainFair0);
                cCurve.Add(remainFair1);
                // Both new ducts share Point1, and NewElbowFitting joins them there.
                NewElbowFitting(cCurve);

                newAir.Add(new HYPiping<Duct>(remainFair0));
                newAir.Add(new HYPiping<Duct>(remainFair1));
            }

            else if (cM.IsConnected && !hyDucts[1].IsPointOnPipingCurve(xyz1))
            {
                // Mirror of the branch above for duct 1. Here the short leg runs from xyz0 to
                // Point0, so the two new ducts meet at Point0.
                Connector connector1 = hyDucts[1].GetDistanceConnector(xyz1);
                XYZ cVe = (connector1.Origin - cM.Origin).Normalize();
                double revitOffset = connector1.Origin.DistanceTo(xyz1) + 0.3;
                XYZ Point0 = xyz0 + cVe * revitOffset;
                XYZ Point1 = xyz1 + cVe * revitOffset;
                //重新绘制新族
                Duct remainFair0 = HYRevitTools.NewDuct(remainAirDuct, Point0, Point1);
                Duct remainFair1 = HYRevitTools.NewDuct(remainAirDuct, xyz0, Point0);
                doc.Regenerate();
                rotateFamilyInstance.MovePiping(remainFair0);//解决属性过滤器对风管偏移无法计算的问题.
                rotateFamilyInstance.MovePiping(remainFair1);
                //调整方向
                if ((((remainFair0.Location as LocationCurve).Curve as Line).Direction.AngleTo(new XYZ(0, 0, 1))) < 0.01 ||(((remainFair0.Location as LocationCurve).Curve as Line).Direction.AngleTo(new XYZ(0, 0, -1))) < 0.01)
                {
                    AlignDuctEdges(ref remainFair0, doc, hyAirF, hyDucts);
                }
                if (((((remainFair1.Location as LocationCurve).Curve as Line).Direction.AngleTo(new XYZ(0, 0, 1))) < 0.01) || ((((remainFair1.Location as LocationCurve).Curve as Line).Direction.AngleTo(new XYZ(0, 0, -1))) < 0.01))
                {
                    AlignDuctEdges(ref remainFair1, doc, hyAirF, hyDucts);
                }

                //快接
                IList<Duct> cCurve = new List<Duct>();
                cCurve.Add(remainFair0);
                cCurve.Add(remainFair1);
                NewElbowFitting(cCurve);

                newAir.Add(new HYPiping<Duct>(remainFair0));
                newAir.Add(new HYPiping<Duct>(remainFair1));
            }


            //原ducts连接件上无对象
            else
            {
                // Neither near end is occupied past the curve. The new run starts at the raw
                // intersection points, which the extend helpers below may move through ref.
                XYZ Point0 = xyz0;
                XYZ Point1 = xyz1;



                // Both original ducts are handed to the extend and elbow helpers, in their input
                // order.
                List<MEPCurve> mepCurveList = new List<MEPCurve>();
                mepCurveList.Add(hyDucts[0].Piping);
                mepCurveList.Add(hyDucts[1].Piping);

                //1.如果一大一小，大风管为圆形，小风管为矩形
                if (hyDucts[0].IsRect() == false)
                {
                    //如果是分体型的，进行如下操作
                    if (connType != 4)
                    {
                        // Filled by GetExtend3DMepForCircularDuct through ref. They are wrapped
                        // and returned together with the new duct.
                        MEPCurve cRmepCurve = null;
                        MEPCurve remainMepCurve = null;
                        if (!GetExtend3DMepForCircularDuct(
                            mepCurveList, dAngle, ref Point0, ref Point1, ref cRmepCurve, ref remainMepCurve))
                        {
                            // A false result from the helper aborts the whole operation with the
                            // program-error message.
                            throw new Exception(HYMessageBox.汇总消息_程序错误);
                        }

                        Duct remainFair = HYRevitTools.NewDuct(remainAirDuct, Point0, Point1);
                        // On this path MovePiping runs before Regenerate, unlike the offset
                        // branches.
                        rotateFamilyInstance.MovePiping(remainFair);
                        doc.Regenerate();
                        if ((((remainFair.Location as LocationCurve).Curve as Line).Direction.AngleTo(new XYZ(0, 0, 1))) < 0.01 || ((((remainFair.Location as LocationCurve).Curve as Line).Direction.AngleTo(new XYZ(0, 0, -1))) < 0.01))
                        {
                            AlignDuctEdges(ref remainFair, doc, hyAirF, hyDucts);
                        }


                        HYPiping<Duct> remainHyElbow = new HYPiping<Duct>(remainFair);
                        HYPiping<Duct> remanHyF = new HYPiping<Duct>(remainMepCurve as Duct);
                        HYPiping<Duct> cReHyF = new HYPiping<Duct>(cRmepCurve as Duct);

                        // Result order is the first and second curves from the helper, then the
                        // new duct.
                        newAir.Add(cReHyF);
                        newAir.Add(remanHyF);
                        newAir.Add(remainHyElbow);
                    }
                    else
                    {
                        MEPCurve cRmepCurve = null;
                        MEPCurve remainMepCurve = null;
                        if (!GetExtend3DMep(
                            mepCurveList, dAngle, ref Point0, ref Point1, ref cRmepCurve, ref remainMepCurve))
                        {
                            throw new Exception(HYMessageBox.汇总消息_程序错误);
                        }

                        // connType 4 uses GetExtend3DMep. Only the new duct is returned, and the
                        // list gets two entries holding the same wrapper.
                        Duct remainFair = HYRevitTools.NewDuct(remainAirDuct, Point0, Point1);
                        rotateFamilyInstance.MovePiping(remainFair);
                        doc.Regenerate();
                        if ((((remainFair.Location as LocationCurve).Curve as Line).Direction.AngleTo(new XYZ(0, 0, 1))) < 0.01 || ((((remainFair.Location as LocationCurve).Curve as Line).Direction.AngleTo(new XYZ(0, 0, -1))) < 0.01))
                        {
                            AlignDuctEdges(ref remainFair, doc, hyAirF, hyDucts);
                        }



                        HYPiping<Duct> remanHyF = new HYPiping<Duct>(remainFair);

                        newAir.Add(remanHyF);
                        newAir.Add(remanHyF);
                    }
                }

                //2.如果是两个矩形风管连接

                else
                {
                    // Both ducts are rectangular. connType 2 draws a single duct only at a right
                    // angle; any other angle is passed to ConnectMepElbowFittingForAngle.
                    if (connType == 2)
                    {
                        // An exact comparison of the dAngle field against π/2.
                        if (dAngle == Math.PI / 2)//是否90度
                        {
                            Duct remainFair = HYRevitTools.NewDuct(remainAirDuct, Point0, Point1);
                            rotateFamilyInstance.MovePiping(remainFair);
                            doc.Regenerate();
                            if ((((remainFair.Location as LocationCurve).Curve as Line).Direction.AngleTo(new XYZ(0, 0, 1))) < 0.01 || ((((remainFair.Location as LocationCurve).Curve as Line).Direction.AngleTo(new XYZ(0, 0, -1))) < 0.01))
                            {
                                AlignDuctEdges(ref remainFair, doc, hyAirF, hyDucts);
                            }
                            
                            HYPiping<Duct> remainHyElbow = new HYPiping<Duct>(remainFair);
                            newAir.Add(remainHyElbow);
                            // The same wrapper is added twice, so the list still has two entries.
                            newAir.Add(remainHyElbow);
                        }
                        else
                        {
                            // The elbow is made from the original ducts with the third argument
                            // set to true. This path adds nothing to newAir.
                            ConnectMepElbowFittingForAngle(mepCurveList, dAngle, doc, true);
                        }
                    }
                    else
                    {

                        // Other connType values: the straight duct first takes the smaller duct's
                        // type, then its width and height are copied from one of the originals.
                        Duct remainFair = HYRevitTools.NewDuct(remainAirDuct, Point0, Point1);
                        rotateFamilyInstance.MovePiping(remainFair);
                        doc.Regenerate();
                        HYPiping<Duct> remainHyElbow = new HYPiping<Duct>(remainFair);
                        Parameter cR0 = null;
                        Parameter cRH = null;
                        //圆形的为主，矩形的为次，超出主的方向为负
                        if (hyDucts[0].IsPointOnPipingCurve(remainHyElbow.StartConnector.Origin) || hyDucts[0].IsPointOnPipingCurve(remainHyElbow.EndConnector.Origin))
                        {
                            cR0 = hyDucts[1].Piping.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                            cRH = hyDucts[1].Piping.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
                            Parameter parameter0 = remainHyElbow.Piping.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                            Parameter parameterH = remainHyElbow.Piping.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
                            if (cR0 != null && cRH != null && parameter0 != null && parameter0 != null)
                            {
                                parameter0.Set(cR0.AsDouble());
                                parameterH.Set(cRH.AsDouble());
                                // Regenerate so the new section size is in place before the
                                // vertical check and any rotation.
                                doc.Regenerate();
                            }

                            //使用旋转和移动功能调整ducts的族族类型和实例
                            Duct xz0 = remainHyElbow.Piping;
                            if ((((xz0.Location as LocationCurve).Curve as Line).Direction.AngleTo(new XYZ(0, 0, 1))) < 0.01 || ((((xz0.Location as LocationCurve).Curve as Line).Direction.AngleTo(new XYZ(0, 0, -1))) < 0.01))
                            {
                                AlignDuctEdges(ref xz0, doc, hyAirF, hyDucts);
                            }
                            
                            newAir.Add(remainHyElbow);
                            newAir.Add(remainHyElbow);
                        }
                        else
                        {
                            cR0 = hyDucts[0].Piping.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                            cRH = hyDucts[0].Piping.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
                            Parameter parameter1 = remainHyElbow.Piping.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                            Parameter parameterH1 = remainHyElbow.Piping.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
                            if (cR0 != null && cRH != null && parameter1 != null && parameter1 != null)
                            {
                                parameter1.Set(cR0.AsDouble());
                                parameterH1.Set(cRH.AsDouble());
                                doc.Regenerate();
                            }

                            //使用旋转和移动功能调整ducts的族族类型和实例
                            Duct xz0 = remainHyElbow.Piping;
                            if ((((xz0.Location as LocationCurve).Curve as Line).Direction.AngleTo(new XYZ(0, 0, 1))) < 0.01 || ((((xz0.Location as LocationCurve).Curve as Line).Direction.AngleTo(new XYZ(0, 0, -1))) < 0.01))
                            {
                                AlignDuctEdges(ref xz0, doc, hyAirF, hyDucts);
                            }
                            newAir.Add(remainHyElbow);
                            newAir.Add(remainHyElbow);
                        }
                    }
                }
            }

            // Callers can get zero, two or three entries, depending on the branch taken.
            return newAir;
        }
        #endregion

        #region 风管与圆形风管连接调整
        /// <summary>
        /// Turns a vertical duct about its own center line. Afterwards its horizontal face edge
        /// runs in a plan direction derived from the larger duct of t1, which must hold at least
        /// two ducts. The rotation angle comes from atan2 plan angles and depends on the quadrant
        /// of the larger duct's direction.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AlignDuctEdges(ref Duct duct, Document doc1, HYPiping<Duct> t0, IList<HYPiping<Duct>> t1)
        {
            List<Curve> curveList = new List<Curve>();
            Options opt = new Options();
            // Geometry is read with default Options. Only solids contribute edges.
            GeometryElement geoElem = duct.get_Geometry(opt);

            if (geoElem != null)
            {
                //构件的line
                Line curve = ((duct.Location as LocationCurve).Curve as Line);
                foreach (GeometryObject geoBase in geoElem)
                {
                    if (geoBase is Solid)
                    {
                        foreach (Face face in (geoBase as Solid).Faces)
                        {
                            if (face is PlanarFace)
                            {
                                PlanarFace planarFace = face as PlanarFace;
                                // Keeps only planar faces whose normal is within 0.001 of +Z or
                                // −Z. For a vertical duct these are the top and bottom caps.
                                if (planarFace.FaceNormal.DistanceTo(new XYZ(0, 0, 1)) <= 0.001 || planarFace.FaceNormal.DistanceTo(new XYZ(0, 0, -1)) <= 0.001)
                                {
                                    EdgeArrayArray curveLoops = face.EdgeLoops;
                                    // Takes just the first edge of each face's first edge loop as
                                    // that face's sample curve.
                                    EdgeArray edges = curveLoops[0];
                                    Edge edge = edges[0];
                                    curveList.Add(edge.AsCurve());
                                }
                            }
                        }
                    }
                }

                //最后构件旋转后方向是有向量的.（改动0601）
                Line oldLine = null;
                // No horizontal face means no rotation; the duct is left as drawn.
                if (curveList.Count > 0)
                {
                    //面regionLoop最大放到第一个
                    curveList = curveList.OrderByDescending(i => i.Length).ToList();
                    Curve curve0 = curveList[0];

                    //原构件旋转，有向量的，不能直接绘制新的线来进行计算
                    t1 = t1.OrderByDescending(i => i.GetDiameter()).ToList();
                    Duct cRDuct = t1[0].Piping;
                    Line cRLine = (cRDuct.Location as LocationCurve).Curve as Line;
                    //角度计算方向
                    double cRangle = Math.Atan2(cRLine.GetEndPoint(0).Y - cRLine.GetEndPoint(1).Y, cRLine.GetEndPoint(0).X - cRLine.GetEndPoint(1).X);

                    //构件中心线与平面视图的夹角
                    Curve crPlaneCurve = (cRDuct.Location as LocationCurve).Curve;
                    Line crPlaneLine = Line.CreateBound(crPlaneCurve.GetEndPoint(0), crPlaneCurve.GetEndPoint(1));
                    oldLine = Line.CreateBound(curve0.GetEndPoint(0), curve0.GetEndPoint(1));

                    //判读第二个风管大小，如果比第一个风管小要进行相交角度的计算
                    Curve cr0Line = (t1[0].Piping.Location as LocationCurve).Curve;
                    Curve cr1Line = (t1[1].Piping.Location as LocationCurve).Curve;
                    // AngleTo returns 0 to π between the two ducts' direction vectors. It chooses
                    // the formula below.
                    double connectAngle = (cr0Line as Line).Direction.AngleTo((cr1Line as Line).Direction);
                    // Uses the same endpoints as cRangle, so oldAngle equals cRangle.
                    double oldAngle = Math.Atan2(crPlaneLine.GetEndPoint(0).Y - crPlaneLine.GetEndPoint(1).Y, crPlaneLine.GetEndPoint(0).X - crPlaneLine.GetEndPoint(1).X);
                    // Plan angle of the chosen cap edge, measured the same way: start minus end.
                    double newAngle = Math.Atan2(oldLine.GetEndPoint(0).Y - oldLine.GetEndPoint(1).Y, oldLine.GetEndPoint(0).X - oldLine.GetEndPoint(1).X);

                    double angle = 0;

                    //夹角10度用下面方法相交角度不正确,为10度以下情况
                    if (180 * connectAngle / Math.PI < 10)
                    {
                        // Under 10 degrees only magnitudes are used. With oldAngle π/4 and an edge
                        // from (0,0) to (0.5,−0.5), newAngle is 3π/4, so the angle is π/2. Since
                        // cRangle > 0, that value is kept.
                        angle = Math.Abs(newAngle) - Math.Abs(oldAngle);

                        if (0 < cRangle)
                        {
                            angle = Math.Abs(angle);
                        }
                        else
                        {
                            // For a non-positive reference angle the rotation becomes the
                            // supplement of the magnitude difference.
                            angle = Math.PI - Math.Abs(angle);
                        }
                    }
                    else
                    {
                        //夹角大于10度的计算方法
                        angle = newAngle - oldAngle;
                        // The quadrant tests use strict bounds. Exact axis directions such as 0,
                        // ±π/2 or π fall to the last branch.
                        if (0 < cRangle && cRangle < Math.PI / 2)
                        {
                            //case1
                        }
                        else if (Math.PI / 2 < cRangle && cRangle < Math.PI)
                        {
                            // Second quadrant: subtracts a quarter turn from the magnitude of the
                            // difference.
                            angle = Math.Abs(angle) - Math.PI / 2;
                        }
                        else if (-Math.PI < cRangle && cRangle < -Math.PI / 2)
                        {
                            // Third quadrant: subtracts a half turn.
                            angle = Math.Abs(angle) - Math.PI;
                        }
                        else
                        {
                            // Fourth quadrant and the exact axis cases: subtracts three quarter
                            // turns.
                            angle = Math.Abs(angle) - 3 * Math.PI / 2;
                        }
                    }
                    // The axis is the duct's own location line, captured before rotating. For a
                    // vertical duct it turns the duct in plan without moving its ends.
                    ElementTransformUtils.RotateElement(doc1, duct.Id, curve, angle);
                    //旋转后直接生成的线，方向变为非向量
                    doc1.Regenerate();
                }
            }
        }
        #endregion
    }
}
