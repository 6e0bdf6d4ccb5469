/*
 * Builds the sloped or vertical runs and elbow fittings that join two MEP curves (ducts, pipes or
 * cable trays) lying at different heights. Predicates classify the curves: horizontal by connector
 * axis, inclined by endpoint heights, level offset, and crossing in plan.
 * ConnectMepElbowFittingForAngle runs these tests, trims the lower curve, copies it into a riser
 * and an optional short horizontal piece, and joins the pieces with NewElbowFitting. The
 * GetExtend3DMep variants decide which curve is split and where the other ends. Geometry edits
 * assign LocationCurve.Curve directly and so need an open transaction on doc.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB.Architecture;
using WelviVio.Revit;

namespace WelviVio.HVAC
{
    public partial class HYDuctConnect
    {
        /// <summary>
        /// Joins mepBase and mep with a copy of mep running from ptOrg down or up to a point past
        /// ptExtend, then puts an elbow at each end of that copy. Both nearest connectors must be
        /// unconnected, or nothing changes. Example: ptOrg.Z 10, ptExtend.Z 4 and dAngle π/3 give a
        /// height of 6 and basedHeight 3, so the copy ends 3 units past ptExtend toward mep's own
        /// connector.
        /// </summary>
        private void ConnectCurvesWithElbows(ref MEPCurve mepBase, ref MEPCurve mep, XYZ ptOrg, XYZ ptExtend, Document doc)
        {
            double dist = 0;
            // The out distance is reused as scratch here and below; only the returned connectors
            // matter.
            Connector connBase = GetNearestConnector(mepBase, ptOrg, out dist);
            Connector conn = GetNearestConnector(mep, ptExtend, out dist);

            if (connBase != null && connBase.IsConnected == false && conn != null && conn.IsConnected == false)
            {
                //mepBase走向改为原点
                ExtendCurveToPoint(ptOrg, ref mepBase);

                // Copying with a zero offset gives a second element of the same type and size;
                // First() takes the single new id.
                MEPCurve mepCopy = doc.GetElement(Autodesk.Revit.DB.ElementTransformUtils.CopyElement(doc, mep.Id, new XYZ(0, 0, 0)).First()) as MEPCurve;

                Autodesk.Revit.DB.LocationCurve locMep = mepCopy.Location as Autodesk.Revit.DB.LocationCurve;

                locMep.Curve = Line.CreateBound(ptOrg, ptExtend);

                double groundHeightOfBase = Math.Abs(ptOrg.Z - ptExtend.Z);

                double basedHeight = groundHeightOfBase * Math.Cos(dAngle);

                // Read before mep is reshaped at the extend step, so the direction points from
                // ptExtend toward mep's connector as it was at entry.
                XYZ vectorBase = (conn.Origin - ptExtend).Normalize();

                XYZ ptExtraExtend = new XYZ(ptExtend.X + (basedHeight * vectorBase.X), ptExtend.Y + (basedHeight * vectorBase.Y), ptExtend.Z + (basedHeight * vectorBase.Z));

                locMep.Curve = Line.CreateBound(ptOrg, ptExtraExtend);
                // mep now starts where the copy ends, so the two open ends meet at ptExtraExtend
                // for the second elbow.
                ExtendCurveToPoint(ptExtraExtend, ref mep);

                // Looked up only after the copy's curve is final, because connector origins follow
                // the curve ends.
                Connector newConnBase = GetNearestConnector(mepCopy, ptOrg, out dist);

                if (newConnBase != null)
                {
                    doc.Create.NewElbowFitting(connBase, newConnBase);

                }

                Connector newConn = GetNearestConnector(mepCopy, ptExtraExtend, out dist);

                if (newConn != null)
                {
                    doc.Create.NewElbowFitting(conn, newConn);
                }
            }
        }

        /// <summary>
        /// Moves whichever end of the curve is nearer ptOrg onto ptOrg and keeps the farther end.
        /// Example: curve (0,0,0)–(10,0,0) with ptOrg (12,0,0) has end 0 at distance 12 and end 1
        /// at distance 2, so the result runs (0,0,0)–(12,0,0). On equal distances the else branch
        /// keeps end 1.
        /// </summary>
        private static void ExtendCurveToPoint(XYZ ptOrg, ref MEPCurve mepBase)
        {
            LocationCurve locBase = mepBase.Location as LocationCurve;

            XYZ ptBaseStart = null;
            XYZ ptBaseEnd = null;


            XYZ ptBase_0 = locBase.Curve.GetEndPoint(0);
            XYZ ptBase_1 = locBase.Curve.GetEndPoint(1);

            if (ptBase_0.DistanceTo(ptOrg) > ptBase_1.DistanceTo(ptOrg))
            {
                ptBaseStart = ptBase_0;
                ptBaseEnd = ptOrg;
            }
            else
            {
                ptBaseStart = ptBase_1;
                ptBaseEnd = ptOrg;
            }

            OrientCurveEndpoints(mepBase, ptBaseStart, ptBaseEnd);
        }

        /// <summary>
        /// Rebuilds the curve through the two points and picks their order so the new direction
        /// matches the old one within AngleTolerance; otherwise it uses the reverse order. Endpoint
        /// 0 therefore stays on the same side as before.
        /// </summary>
        private static void OrientCurveEndpoints(MEPCurve mepPipe, XYZ ptBaseStart, XYZ ptBaseEnd)
        {
            var locBase = mepPipe.Location as LocationCurve;
            var ptLocBase_0 = locBase.Curve.GetEndPoint(0);
            var ptLocBase_1 = locBase.Curve.GetEndPoint(1);
            var vectorLocBase = (ptLocBase_1 - ptLocBase_0).Normalize();
            if ((ptBaseEnd - ptBaseStart).Normalize().IsAlmostEqualTo(vectorLocBase, AngleTolerance))
            {
                locBase.Curve = Line.CreateBound(ptBaseStart, ptBaseEnd);
            }
            else
            {
                locBase.Curve = Line.CreateBound(ptBaseEnd, ptBaseStart);
            }
        }

        /// <summary>
        /// Scans every connector and keeps the one closest to ptOrg. The strict less-than keeps the
        /// first one found on ties. Null input returns null with distance -1. A curve with no
        /// connectors returns null with double.MaxValue.
        /// </summary>
        private static Connector GetNearestConnector(MEPCurve mep, XYZ ptOrg, out double dMinDist)
        {
            if (mep == null || ptOrg == null)
            {
                dMinDist = -1;
                return null;
            }

            double dist = double.MaxValue;
            Connector resultConn = null;

            ConnectorSetIterator connectorIterator = mep.ConnectorManager.Connectors.ForwardIterator();

            while (connectorIterator.MoveNext())
            {

                Connector conn = connectorIterator.Current as Connector;

                if (conn != null)
                {
                    XYZ ptConn = conn.Origin;

                    double dDist = ptOrg.DistanceTo(ptConn);

                    if (dDist < dist)
                    {
                        dist = dDist;

                        resultConn = conn;

                    }
                }
            }
            dMinDist = dist;
            return resultConn;
        }



        /// <summary>
        /// 获取与该连接件相连的其他构件的连接件
        /// </summary>
        /// <param name="conn"></param>
        /// <returns></returns>
        private static Connector GetConnectedFittingConnector(Connector conn)
        {
            // Walks the connectors joined to conn and returns the first one owned by a different
            // element whose type is End, Curve or Logical. It returns null when conn is null,
            // unconnected, or has no such partner.
            Connector result = null;
            if (conn != null)
            {
                if (conn.IsConnected == true)
                {
                    ConnectorSetIterator connSetIter = conn.AllRefs.ForwardIterator();

                    while (connSetIter.MoveNext())
                    {
                        Connector connRef = connSetIter.Current as Connector;

                        // The UniqueId comparison drops references that belong to conn's own
                        // element.
                        if (connRef != null && connRef.Owner.UniqueId != conn.Owner.UniqueId)
                        {
                            if (connRef.ConnectorType == ConnectorType.End ||
                                connRef.ConnectorType == ConnectorType.Curve ||
                                connRef.ConnectorType == ConnectorType.Logical
                                )
                            {
                                result = connRef;
                                break;
                            }
                        }
                    }
                }
            }


            return result;
        }

        /// <summary>
        /// Collects, for each connector of the curve, the partner connector on the joined element.
        /// Unconnected ends add nothing, so the list can be shorter than the connector count or
        /// empty.
        /// </summary>
        private static List<Connector> GetConnectedConnectors(MEPCurve mepCurve)
        {
            List<Connector> lstConnOfMep = new List<Connector>();
            List<Connector> setResults = new List<Connector>();
            foreach (Connector conn in mepCurve.ConnectorManager.Connectors)
            {
                Connector nextConn = GetConnectedFittingConnector(conn);

                if (nextConn != null)
                {
                    lstConnOfMep.Add(nextConn);
                }
            }

            return lstConnOfMep;
        }

        /// <summary>
        /// 判断MEP是否是一个“水平”的管道
        /// </summary>
        /// <param name="mepCurve"></param>
        /// <returns>是水平的管道则返回true</returns>
        public static bool IsHoriMepCurve(MEPCurve mepCurve)
        {
            // Returns true as soon as any connector's BasisZ is neither straight up nor straight
            // down within AngleTolerance. A vertical riser gives false, while a sloped curve still
            // gives true. A curve with no connectors, or any exception, gives false.
            try
            {

                foreach(Connector conn in mepCurve.ConnectorManager.Connectors)
                {
                    if (!conn.CoordinateSystem.BasisZ.IsAlmostEqualTo(XYZ.BasisZ, AngleTolerance) &&
                        !conn.CoordinateSystem.BasisZ.IsAlmostEqualTo(-XYZ.BasisZ, AngleTolerance))
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        


        }


        /// <summary>
        /// Compares the Z of endpoint 0 of the first and last curves in the list. Example: Z values
        /// 3.0 and 2.5 give dOffset 0.5 and true. A gap under 1e-7 returns false, but dOffset is
        /// still set. If an exception is thrown, dOffset stays 0 and the result is false.
        /// </summary>
        public static bool IsTwoPipeHasLevelOffset(List<MEPCurve> lstPipe,out double dOffset)
        {
            dOffset = 0;
            try
            {
                XYZ ptStartOfMep0 = (lstPipe.First().Location as LocationCurve).Curve.GetEndPoint(0);
                XYZ ptStartOfMep1 = (lstPipe.Last().Location as LocationCurve).Curve.GetEndPoint(0);

                if (ptStartOfMep0.Z > ptStartOfMep1.Z)
                {
                    dOffset = ptStartOfMep0.Z - ptStartOfMep1.Z;
                }
                else
                {
                    dOffset = ptStartOfMep1.Z - ptStartOfMep0.Z;
                }

                if (Math.Abs(ptStartOfMep0.Z - ptStartOfMep1.Z) < 0.0000001)
                {

                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// True when the two ends differ in height by more than 1e-4, so it holds for vertical
        /// risers as well as sloped runs.
        /// </summary>
        public static bool IsInclinedMepCurve(MEPCurve mepCurve)
        {
            Curve curve = (mepCurve.Location as LocationCurve).Curve;
            if (Math.Abs(curve.GetEndPoint(0).Z - curve.GetEndPoint(1).Z) > 0.0001)
            {
                return true;
            }

            return false;
        }



        /// <summary>
        /// Tests whether the first and last curves cross in plan by flattening both onto Z = 0 and
        /// intersecting them as unbounded lines. Heights therefore never stop a match. Parallel
        /// lines give no single point and return false.
        /// </summary>
        public static bool IsTwoPipeIntersection(List<MEPCurve> lstPipe, out XYZ ptInter)
        {
            ptInter = null;
            try
            {

                //平面化避免由于高差导致投影后仍无交点
                Line lineBase = (lstPipe.First().Location as LocationCurve).Curve as Line;
                Line lineExtend = (lstPipe.Last().Location as LocationCurve).Curve as Line;

                //平面化
                XYZ ptBaseStart = lineBase.GetEndPoint(0);
                // Any point on the line works as the anchor of an unbounded line, so the base uses
                // end 0 and the other curve uses end 1.
                ptBaseStart = new XYZ(ptBaseStart.X, ptBaseStart.Y, 0);

                XYZ vectorBase = (lineBase.GetEndPoint(1) - lineBase.GetEndPoint(0)).Normalize();
                vectorBase = new XYZ(vectorBase.X, vectorBase.Y, 0);

                XYZ ptExtendStart = lineExtend.GetEndPoint(1);
                ptExtendStart = new XYZ(ptExtendStart.X, ptExtendStart.Y, 0);

                XYZ vectorExtend = (lineExtend.GetEndPoint(1) - lineExtend.GetEndPoint(0)).Normalize();
                vectorExtend = new XYZ(vectorExtend.X, vectorExtend.Y, 0);


                Line lineUnboundBase = Line.CreateUnbound(ptBaseStart, vectorBase);
                Line lineUnboundExtend = Line.CreateUnbound(ptExtendStart, vectorExtend);

                IntersectionResultArray ints = null;

                lineUnboundBase.Intersect(lineUnboundExtend, out ints);

                if (ints != null && ints.Size == 1)
                {
                    // The point lies at Z = 0; callers lift it to the height they need.
                    ptInter = ints[0].XYZPoint;

                    return true;
                }
            }
            catch (Exception ex)
            {
                return false;
            }

            return false;
        }



        /// <summary>
        /// 逆时针0至90度
        /// </summary>
        /// <param name="lstMepCv"></param>
        /// <param name="bCreteHoriMep"></param>
        /// <returns></returns>
        public static bool ConnectMepElbowFittingForAngle(List<MEPCurve> lstMepCv, double dTeeAngle, Document doc,bool bCreteHoriMep = false)
        {

            try
            {
                MEPCurve mep0 = lstMepCv.First();
                MEPCurve mep1 = lstMepCv.Last();

                XYZ ptInter = null;
                double dHeightOffsetOfLst = 0;

                //水平且有标高差 有交点

                if (IsHoriMepCurve(mep0) && 
                    IsHoriMepCurve(mep1) &&
                    IsTwoPipeHasLevelOffset(lstMepCv,out dHeightOffsetOfLst) &&
                    IsTwoPipeIntersection(lstMepCv,out ptInter))
                {
                    MEPCurve mepCurveBranch = lstMepCv[0];
                    MEPCurve mepCurveBase = lstMepCv[1];

                    if (mepCurveBranch!=null && mepCurveBase != null)
                    {
                        // Only the Z of this point is used, as the branch level.
                        XYZ ptMpeCurveBase = (mepCurveBranch.Location as LocationCurve).Curve.GetEndPoint(0);

                        MEPCurve mepCurveExtend = mepCurveBase;


                        XYZ ptExtendOfLine = null;
                        XYZ ptStartOfLine = null;

                        XYZ ptStartOfExtendBase = (mepCurveBase.Location as LocationCurve).Curve.GetEndPoint(0);
                        XYZ ptEndOfExtendBase = (mepCurveBase.Location as LocationCurve).Curve.GetEndPoint(1);
                        var vectorOfBaseDir = (ptEndOfExtendBase - ptStartOfExtendBase).Normalize();

                        // The plan crossing point lifted to the base curve's level.
                        XYZ ptInterWithSameZ = new XYZ(ptInter.X, ptInter.Y, ptStartOfExtendBase.Z);

                        double findStartOfExtendBaseDist = ptStartOfExtendBase.DistanceTo(ptInterWithSameZ);
                        double findEndOfExtendBaseDist = ptEndOfExtendBase.DistanceTo(ptInterWithSameZ);

                        Line lineExtendBaseOri = null;

                        lineExtendBaseOri = Line.CreateBound(ptStartOfExtendBase, ptEndOfExtendBase);

                        // The base end farther from the crossing is kept as the fixed end
                        // (ptStart); the nearer end is what gets cut.
                        if (findStartOfExtendBaseDist > findEndOfExtendBaseDist)
                        {
                            //距离start距离长优先

                            ptStartOfLine = ptStartOfExtendBase;
                            ptExtendOfLine = ptInterWithSameZ;
                            lineExtendBaseOri = Line.CreateBound(ptStartOfLine, ptExtendOfLine);

                        }
                        else
                        {
                            ptStartOfLine = ptEndOfExtendBase;
                            ptExtendOfLine = ptInterWithSameZ;
                            lineExtendBaseOri = Line.CreateBound(ptExtendOfLine, ptStartOfLine);
                        }


                        GetConnectedConnectors(mepCurveExtend);

                        XYZ ptStart = ptStartOfLine;
                        // Unit vector from the crossing toward the kept end of the base; every
                        // later offset moves along it.
                        XYZ vectorToStart = (ptStartOfLine - ptExtendOfLine).Normalize();

                        GetConnectedConnectors(mepCurveBranch);

                        ptStartOfLine = new XYZ(ptInter.X, ptInter.Y, ptStartOfExtendBase.Z);
                        ptExtendOfLine = new XYZ(ptInter.X, ptInter.Y, ptMpeCurveBase.Z);

                        // dTeeAngle = π/2 gives 0 and a vertical riser. Example: dTeeAngle π/4
                        // gives tan(π/4) = 1, so a level gap of 2 moves the riser foot 2 along
                        // vectorToStart.
                        var angle = Math.PI / 2 - dTeeAngle;//逆时针为正



                        var distBetweenLevels = ptStartOfLine.DistanceTo(ptExtendOfLine);
                        var distTanInters = Math.Tan(angle) * distBetweenLevels;


                        var ptIntersAdjusted = ptInterWithSameZ + vectorToStart.Multiply(distTanInters);

                        //start为起点
                        var ptDirOfIntersAdjust = (ptStart - ptIntersAdjusted).Normalize();

                        // If the shifted foot lies beyond ptStart, the direction flips and the
                        // method stops before editing anything.
                        if (vectorToStart.IsAlmostEqualTo(ptDirOfIntersAdjust))
                        {
                            // The trimmed base keeps its original endpoint order, matched against
                            // vectorOfBaseDir.
                            if (ptDirOfIntersAdjust.IsAlmostEqualTo(vectorOfBaseDir,0.001))
                            {
                                (mepCurveExtend.Location as LocationCurve).Curve = Line.CreateBound(ptIntersAdjusted, ptStart);
                            }
                            else
                            {
                                (mepCurveExtend.Location as LocationCurve).Curve = Line.CreateBound(ptStart, ptIntersAdjusted);

                            }
                        }
                        else
                        {
                            return false;
                        }



                        Line lineExtend = Line.CreateBound(ptStartOfLine, ptExtendOfLine);


                        if (vectorToStart.IsAlmostEqualTo(ptDirOfIntersAdjust))
                        {
                            // The riser runs from the shifted foot on the base level to the
                            // crossing on the branch level.
                            lineExtend = Line.CreateBound(ptIntersAdjusted, ptExtendOfLine);

                            ptStartOfLine = ptIntersAdjusted;
                        }



                        // Copying the base gives the riser the base's type and size.
                        MEPCurve mepCreteHori = doc.GetElement(Autodesk.Revit.DB.ElementTransformUtils.CopyElement(doc, mepCurveBase.Id, new XYZ(0, 0, 0)).First()) as MEPCurve;
                        LocationCurve locHori = mepCreteHori.Location as LocationCurve;

                        locHori.Curve = Line.CreateBound(ptExtendOfLine, ptExtendOfLine + vectorToStart.Multiply(locHori.Curve.Length));

                        XYZ vectorOfBaseDirNormal = (ptInterWithSameZ - ptExtendOfLine).Normalize();
                        // Turning the horizontal copy 90° about the vertical through the crossing
                        // gives a horizontal axis perpendicular to the run.
                        Transform rotateTransformNormalZ = Transform.CreateRotationAtPoint(vectorOfBaseDirNormal, Math.PI / 2.00, ptExtendOfLine);

                        Line lineAxisOfRotate = locHori.Curve.CreateTransformed(rotateTransformNormalZ) as Line;


                        // The angle from the run direction to vertical, measured around that axis,
                        // tips the copy upright. Its curve is then replaced by the sloped riser
                        // line.
                        var rotateAngle = vectorToStart.AngleOnPlaneTo(vectorOfBaseDirNormal, lineAxisOfRotate.Direction);
                        ElementTransformUtils.RotateElement(doc, mepCreteHori.Id, lineAxisOfRotate, rotateAngle);



                        locHori.Curve = lineExtend;

                        Connector conn_0a = null;
                        Connector conn_0b = null;
                        if (bCreteHoriMep)
                        {
                            

                            //设定延长branch管的长度
                            HYPiping<MEPCurve> hyPipingBranchCurve = new HYPiping<MEPCurve>(mepCurveBranch);
                            // Width plus height plus 0.2 m, where dividing by 0.3048 turns metres
                            // into feet. Example: a 1.0 ft by 0.5 ft duct gives 1.5 + 0.656 =
                            // 2.156 ft, above the duct minimum of 1.64 ft (half a metre), so it is
                            // kept.
                            var dBranchCrtLengthForLookBetter = hyPipingBranchCurve.GetWeightOrDiameter() + hyPipingBranchCurve.GetHeightOrDiameter() + 0.2 / 0.3048;

                            double defOfBranchCrtLen = 1.0 / 0.3048;
                            if (mepCurveBranch is Duct)
                            {
                                if (dBranchCrtLengthForLookBetter < defOfBranchCrtLen / 2)
                                {
                                    dBranchCrtLengthForLookBetter = defOfBranchCrtLen / 2;
                                }
                            }
                            else if (mepCurveBranch is CableTray)
                            {
                                // Cable trays use twice the size-based length and at least one
                                // metre.
                                dBranchCrtLengthForLookBetter = dBranchCrtLengthForLookBetter * 2;
                                if (dBranchCrtLengthForLookBetter < defOfBranchCrtLen)
                                {
                                    dBranchCrtLengthForLookBetter = defOfBranchCrtLen;
                                }
                            }

                            MEPCurve mepCreteBranchCrt = doc.GetElement(Autodesk.Revit.DB.ElementTransformUtils.CopyElement(doc, mepCurveBase.Id, new XYZ(0, 0, 0)).First()) as MEPCurve;
                            LocationCurve locBranchCrt = mepCreteBranchCrt.Location as LocationCurve;

                            var ptLocOri = ptExtendOfLine;
                            var ptLocDest = ptExtendOfLine + vectorToStart.Multiply(dBranchCrtLengthForLookBetter);


                            locBranchCrt.Curve = Line.CreateBound(ptLocOri, ptLocDest);

                            // The riser foot and the cut end of the base move the same distance
                            // along vectorToStart, so the riser stays parallel to the unshifted
                            // line and its top meets the far end of the short piece.
                            ptStartOfLine = ptStartOfLine + vectorToStart.Multiply(dBranchCrtLengthForLookBetter);
                            var newHoriEnd = ptLocDest;

                            locHori.Curve = Line.CreateBound(ptStartOfLine, newHoriEnd);


                            if ((ptStart - ptStartOfLine).Normalize().IsAlmostEqualTo(vectorOfBaseDir,0.001))
                            {
                                (mepCurveBase.Location as LocationCurve).Curve = Line.CreateBound(ptStartOfLine, ptStart);
                            }
                            else
                            {
                                (mepCurveBase.Location as LocationCurve).Curve = Line.CreateBound(ptStart, ptStartOfLine);
                            }

                            var dOffset = 0.0;
                            // conn_0a is the short piece's end at the crossing; conn_0b is its end
                            // at the riser top.
                            conn_0a = GetNearestConnector(mepCreteBranchCrt, ptLocOri,out dOffset);
                            conn_0b = GetNearestConnector(mepCreteBranchCrt, ptLocDest, out dOffset);
                        }


                        double dummy = 0;

                        var connHori_0a = GetNearestConnector(mepCreteHori, ptStartOfLine, out dummy);
                        var connHori_0b = GetNearestConnector(mepCreteHori, ptExtendOfLine, out dummy);

                        var connBranch_0a = GetNearestConnector(mepCurveBase, ptStartOfLine, out dummy);


                        if (connBranch_0a != null && connHori_0a != null)
                        {
                            // Elbow at the riser foot between the trimmed base and the riser.
                            doc.Create.NewElbowFitting(connBranch_0a, connHori_0a);
                        }

                        // Elbow between the riser top and the short segment's far end, or the
                        // branch end at the crossing when no short segment was made.
                        if (connHori_0b != null)
                        {
                            doc.Create.NewElbowFitting(connHori_0b, conn_0b ?? GetNearestConnector(mepCurveBranch, ptExtendOfLine, out dummy));

                            XYZ ptBranchOri = new XYZ(ptInter.X,ptInter.Y,ptExtendOfLine.Z);

                            var connBranch_1a = GetNearestConnector(mepCurveBranch, ptBranchOri, out dummy);

                            if (conn_0a != null)
                            {
                                // The branch end at the crossing joins the short piece when one
                                // was made.
                                doc.Create.NewElbowFitting(connBranch_1a, conn_0a);
                            }
                        }


                        return true;
                    }
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Decides which of the two curves (item 0 branch, item 1 main) is split and where the
        /// other curve should end. If HYLine.IsPointOnLine accepts ptInter on the branch line, the
        /// branch is split at ptInter and the main curve is extended toward ptInter1; otherwise the
        /// roles swap. ptExtend is then moved along the non-split curve by tan(π/2 − dCalcAngle)
        /// times its distance to ptSplit. Example: dCalcAngle π/3 and a distance of 3 give a move
        /// of about 1.73. Returns false if the moved point passes the curve's far end.
        /// </summary>
        public static bool GetExtend3DMep(List<MEPCurve> lstMepCurve,double dCalcAngle, ref XYZ ptExtend, ref XYZ ptSplit, ref MEPCurve notSplitMep, ref MEPCurve splitMep)
        {
            HYPiping<MEPCurve> hyPipBra = new HYPiping<MEPCurve>(lstMepCurve[0]);
            HYPiping<MEPCurve> hyPipMain = new HYPiping<MEPCurve>(lstMepCurve[1]);
            MEPCurve mepCurveBra = hyPipBra.Piping;
            MEPCurve mepCurveMain = hyPipMain.Piping;

            var lineCurveBra = new HYLine(((mepCurveBra.Location as LocationCurve).Curve)as Line);
            var ptInter = hyPipBra.GetDefPlaneInterPoint(mepCurveMain);

            var ptInter1 = hyPipMain.GetDefPlaneInterPoint(mepCurveBra);

            //判断是否是先交的管道?
            if (lineCurveBra.IsPointOnLine(ptInter))
            {
                splitMep = mepCurveBra;
                notSplitMep = mepCurveMain;
                ptExtend = ptInter1;
                ptSplit = ptInter;

            }
            else
            {
                splitMep = mepCurveMain;
                notSplitMep = mepCurveBra;
                ptExtend = ptInter;
                ptSplit = ptInter1;
            }

            var angle = Math.PI / 2 - dCalcAngle;//逆时针为正

            var distOrgToSplitPt = ptExtend.DistanceTo(ptSplit);

            var distTan = Math.Tan(angle) * distOrgToSplitPt;

            HYPiping<MEPCurve> hyPipingNotSplit = new HYPiping<MEPCurve>(notSplitMep);

            XYZ ptNearConn = hyPipingNotSplit.GetNearConnectorToPoint(ptExtend).Origin;

            // Points from ptExtend toward the non-split curve's nearest connector, so positive
            // moves go into the curve.
            var vectorOfNotSplit = (ptNearConn - ptExtend).Normalize();

            double dLengthOfMepNotSplit = (notSplitMep.Location as LocationCurve).Curve.ApproximateLength;

            // Estimates the far end by stepping the curve's length from the near connector in that
            // direction.
            XYZ ptApproxiityEndOfMep = ptNearConn + vectorOfNotSplit.Multiply(dLengthOfMepNotSplit);

            // 统一方向后的点
            var ptIntersAdjusted = ptExtend + vectorOfNotSplit.Multiply(distTan);

            var ptDirOfIntersAdjust = (ptApproxiityEndOfMep - ptIntersAdjusted).Normalize();

            if (vectorOfNotSplit.IsAlmostEqualTo(ptDirOfIntersAdjust))
            {
                ptExtend = ptIntersAdjusted;
                //设置notsplit
                if (angle!=0)
                {

                    // The rebuilt curve starts at whichever of its two ends is farther from
                    // ptSplit.
                    if (ptApproxiityEndOfMep.DistanceTo(ptSplit) > ptExtend.DistanceTo(ptSplit))
                    {
                        (notSplitMep.Location as LocationCurve).Curve = Line.CreateBound(ptApproxiityEndOfMep, ptExtend);
                    }
                    else
                    {
                        (notSplitMep.Location as LocationCurve).Curve = Line.CreateBound(ptExtend, ptApproxiityEndOfMep);
                    }
                }
            }
            else
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Follows the same steps as GetExtend3DMep, with two differences. The moved point is also
        /// accepted when it lies past the estimated far end (opposite direction). The endpoint
        /// order of the rebuilt non-split curve is chosen to match the curve's existing Direction,
        /// not by distance to ptSplit.
        /// </summary>
        public static bool GetExtend3DMepForCircularDuct(List<MEPCurve> lstMepCurve, double dCalcAngle, ref XYZ ptExtend, ref XYZ ptSplit, ref MEPCurve notSplitMep, ref MEPCurve splitMep)
        {
            HYPiping<MEPCurve> hyPipBra = new HYPiping<MEPCurve>(lstMepCurve[0]);
            HYPiping<MEPCurve> hyPipMain = new HYPiping<MEPCurve>(lstMepCurve[1]);
            MEPCurve mepCurveBra = hyPipBra.Piping;
            MEPCurve mepCurveMain = hyPipMain.Piping;

            Line lineMep0 = ((mepCurveBra.Location as LocationCurve).Curve) as Line;
            Line lineMep1 = ((mepCurveMain.Location as LocationCurve).Curve) as Line;

            var lineCurveBra = new HYLine(lineMep0);
            var lineCurveExt = new HYLine(lineMep1);
            var ptInter = hyPipBra.GetDefPlaneInterPoint(mepCurveMain);

            var ptInter1 = hyPipMain.GetDefPlaneInterPoint(mepCurveBra);

            //判断是否是先交的管道?
            if (lineCurveBra.IsPointOnLine(ptInter))
            {
                splitMep = mepCurveBra;
                notSplitMep = mepCurveMain;
                ptExtend = ptInter1;
                ptSplit = ptInter;
            }
            else
            {
                splitMep = mepCurveMain;
                notSplitMep = mepCurveBra;
                ptExtend = ptInter;
                ptSplit = ptInter1;
            }

            var angle = Math.PI / 2 - dCalcAngle;//逆时针为正

            var distOrgToSplitPt = ptExtend.DistanceTo(ptSplit);

            var distTan = Math.Tan(angle) * distOrgToSplitPt;

            HYPiping<MEPCurve> hyPipingNotSplit = new HYPiping<MEPCurve>(notSplitMep);

            XYZ ptNearConn = hyPipingNotSplit.GetNearConnectorToPoint(ptExtend).Origin;

            //搭接到投影点的矢量方向
            var vectorOfNotSplit = (ptNearConn - ptExtend).Normalize();

            double dLengthOfMepNotSplit = (notSplitMep.Location as LocationCurve).Curve.ApproximateLength;

            XYZ ptApproxiityEndOfMep = ptNearConn + vectorOfNotSplit.Multiply(dLengthOfMepNotSplit);

            // 统一方向后的点
            var ptIntersAdjusted = ptExtend + vectorOfNotSplit.Multiply(distTan);

            var ptDirOfIntersAdjust = (ptApproxiityEndOfMep - ptIntersAdjusted).Normalize();

            if (vectorOfNotSplit.IsAlmostEqualTo(ptDirOfIntersAdjust) || vectorOfNotSplit.IsAlmostEqualTo(ptDirOfIntersAdjust.Negate()))
            {
                ptExtend = ptIntersAdjusted;
                //设置notsplit
                if (angle != 0)
                {

                    Line hyLine1 = Line.CreateBound(ptApproxiityEndOfMep, ptExtend);
                    Line hyLine2 = Line.CreateBound(ptExtend, ptApproxiityEndOfMep);

                    if (((notSplitMep.Location as LocationCurve).Curve as Line).Direction.Normalize().IsAlmostEqualTo(hyLine1.Direction.Normalize()))
                    {
                        (notSplitMep.Location as LocationCurve).Curve = hyLine1;
                    }
                    else
                    {
                        (notSplitMep.Location as LocationCurve).Curve = hyLine2;
                    }
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Needs exactly two ducts; otherwise it returns null. Of the two, it returns the first
        /// (duct 0 before duct 1) whose curve contains their intersection point, or null when there
        /// is no point or neither curve contains it.
        /// </summary>
        private Duct GetIntersectingDuct(IList<Duct> lstDuct)
        {
            Duct topDuct = null;

            if (lstDuct.Count == 2)
            {
                HYPiping<Duct> hyPiping0 = new HYPiping<Duct>(lstDuct[0]);
                HYPiping<Duct> hyPiping1 = new HYPiping<Duct>(lstDuct[1]);

                XYZ ptInter = hyPiping0.IntersectionPoint(hyPiping1.Piping);

                if (ptInter != null)
                {
                    if (hyPiping0.IsPointOnPipingCurve(ptInter))
                    {
                        topDuct = hyPiping0.Piping;
                    }
                    else if (hyPiping1.IsPointOnPipingCurve(ptInter))
                    {
                        topDuct = hyPiping1.Piping;
                    }
                }
            }
            return topDuct;
        }

        private XYZ GetLocationPoint(FamilyInstance fInst)
        {
            // Expects a point-placed instance, whose Location is a LocationPoint.
            LocationPoint locationPt = fInst.Location as LocationPoint;

            return locationPt.Point;
        }
    }
}
