/*
 * Joins horizontal MEP curves that sit at different elevations: the main run is cut back from the
 * crossing of their centrelines, a sloped copy of it is inserted at the requested angle, and the
 * pieces are tied together with elbow and tee fittings. ConnectMepTeeFittingForAngle handles two
 * cases. With two curves, one is split at the crossing to form the branch halves. With three
 * curves, two collinear pieces already form the branch, and ThreePipesFindTwoSomeLinePipe, built
 * on IsTwoDuctOnSameLine, picks out the third as the main run. In both cases the curves are
 * reshaped and copied first, and connectors are looked up by nearness only after every curve has
 * its final location; only then are fittings created. With bCreteHoriMep, a short horizontal stub
 * at the branch elevation sits between the tee and the top of the slope.
 */
using WelviVio.Assist;
using WelviVio.Revit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using View = Autodesk.Revit.DB.View;
using Autodesk.Revit.DB.Electrical;


namespace WelviVio.HVAC
{
    public partial class HYDuctConnect
    {
        #region 两条管道存在高差，且已知两条管道中线方向交点，斜接处理

        /// <summary>
        /// 两条或三条存在高差的水平管道，按给定角度斜接并创建三通、弯头连接
        /// </summary>
        /// <param name="bCreteHoriMep">标识是否需要生成异面管道进行连接</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ConnectMepTeeFittingForAngle(List<MEPCurve> lstMepCv, double dTeeAngle, Document doc, bool bCreteHoriMep = false)
        {
            try
            {
                //过滤lstMepCv元素是否有效
                for (int i = lstMepCv.Count - 1; i >= 0; i--)
                {
                    // Walking the list backwards lets RemoveAt drop curves that are no longer
                    // valid without skipping the item that shifts into the freed index; the
                    // caller's list is changed in place.
                    if (!lstMepCv[i].IsValidObject)
                    {
                        lstMepCv.RemoveAt(i);
                    }
                }
                // Any count other than two or three after filtering, including an empty list,
                // skips both branches and falls through to return true without touching the
                // document.
                if (lstMepCv.Count == 2)
                {
                    MEPCurve mepOneCv = lstMepCv.First();
                    MEPCurve mepTwoCv = lstMepCv.Last();
                    XYZ pSharePoint = null;//两个管中心线的交点
                    double dObliqueHeight = 0;
                    //任意一个管道是斜度管，不做连接
                    if (IsHoriMepCurve(mepOneCv) && IsHoriMepCurve(mepTwoCv)
                        && IsTwoPipeHasLevelOffset(lstMepCv, out dObliqueHeight) && IsTwoPipeIntersection(lstMepCv, out pSharePoint))
                    {
                        //主管道分段在分支主管连接点
                        MEPCurve splitMepCv = null;
                        // Of the two curves returned here, splitMepCv is the one trimmed and
                        // mitred below, and newMepCv is the one later split at the crossing into
                        // the two halves the tee joins; if either is null the method returns false
                        // before any geometry changes.
                        var newMepCv = GetSplitMepCurve(lstMepCv, pSharePoint, out splitMepCv);
                        if (newMepCv != null && splitMepCv != null)
                        {
                            XYZ punPointS = null;
                            XYZ pSharePointTemp = null;
                            var locationCV = (splitMepCv.Location as LocationCurve);
                            var pointS = locationCV.Curve.GetEndPoint(0);
                            var pointE = locationCV.Curve.GetEndPoint(1);
                            XYZ vector1 = (pointE - pointS).Normalize();
                            // pShareLevelPoint is the crossing moved to the start elevation of
                            // splitMepCv; since both curves are horizontal, this is where the
                            // trimmed run meets the branch in plan.
                            XYZ pShareLevelPoint = new XYZ(pSharePoint.X, pSharePoint.Y, pointS.Z);
                            var dist1 = pointS.DistanceTo(pShareLevelPoint);
                            var dist2 = pointE.DistanceTo(pShareLevelPoint);
                            Line ductLine = Line.CreateBound(pointS, pointE);
                            // The endpoint farther from the crossing is kept and the curve is cut
                            // back to the crossing, with the point order chosen so the kept
                            // segment keeps its original start-to-end direction; ends 10 ft and 2
                            // ft away give a segment from the 10 ft end to the crossing.
                            if (dist1 > dist2)
                            {
                                punPointS = pointS;
                                pSharePointTemp = pShareLevelPoint;
                                ductLine = Line.CreateBound(punPointS, pSharePointTemp);
                            }
                            else
                            {
                                punPointS = pointE;
                                pSharePointTemp = pShareLevelPoint;
                                ductLine = Line.CreateBound(pSharePointTemp, punPointS);

                            }
                            // Connectors attached to splitMepCv are recorded before its curve
                            // changes, so they can be handed to ConnectToNewMep together with the
                            // reshaped curve at the very end.
                            var lstConeMep2 = GetConnectedConnectors(splitMepCv);
                            locationCV.Curve = ductLine;

                            XYZ branchPS = punPointS;
                            // vector2 points from the crossing back along the kept segment toward
                            // branchPS; every later offset, the mitre run and the stub length,
                            // moves along it.
                            XYZ vector2 = (punPointS - pSharePointTemp).Normalize();//方向
                            var lstConeMepTemp = GetConnectedConnectors(newMepCv);
                            List<Connector> lstBranchCon = new List<Connector>();
                            MEPCurve BranchMep1 = null;
                            MEPCurve BranchMep2 = null;
                            // SplitMepAtPoint cuts newMepCv at the crossing and fills lstBranchCon
                            // with the connectors there; the first and last of these become the
                            // two run connectors of the tee.
                            bool bSucceed = SplitMepAtPoint(newMepCv, pSharePoint, lstBranchCon, out BranchMep1, out BranchMep2);
                            if (bSucceed)
                            {
                                
                                //计算斜接角度高差
                                punPointS = new XYZ(pSharePoint.X, pSharePoint.Y, pointS.Z);
                                // pSharePointTemp is the crossing at the elevation of the branch
                                // connector, so distTemp below is the vertical gap between the
                                // main run and the branch.
                                pSharePointTemp = new XYZ(pSharePoint.X, pSharePoint.Y, lstBranchCon.First().Origin.Z);
                                // dTeeAngle is in radians, measured from horizontal, and the
                                // slope's horizontal run is the gap times tan(π/2 − angle). At 45°
                                // the run equals the gap, so a 2 ft gap gives 2 ft; at 60° it
                                // gives about 1.15 ft; at 90° the run is zero and the slope is
                                // vertical.
                                double dDuctRad = System.Math.PI / 2 - dTeeAngle;
                                double distTemp = punPointS.DistanceTo(pSharePointTemp);
                                var dLevelH = System.Math.Tan(dDuctRad) * distTemp;
                                // newPointE is the foot of the slope on the main run, set back
                                // from the crossing by that horizontal run.
                                XYZ newPointE = pShareLevelPoint + vector2.Multiply(dLevelH);
                                XYZ vector3 = (branchPS - newPointE).Normalize();
                                // vector3 matches vector2 only while newPointE still lies between
                                // the crossing and branchPS; if the run is longer than the kept
                                // segment the point overshoots, the direction flips, and false is
                                // returned.
                                if (vector2.IsAlmostEqualTo(vector3))
                                {
                                    // The main run is shortened to end at newPointE, and comparing
                                    // with vector1 keeps its original start-to-end direction.
                                    if (vector3.IsAlmostEqualTo(vector1, 0.001))
                                    {
                                        locationCV.Curve = Line.CreateBound(newPointE, branchPS);
                                    }
                                    else
                                    {
                                        locationCV.Curve = Line.CreateBound(branchPS, newPointE);
                                    }
                                }
                                else
                                {
                                    return false; //此时斜接之后的管道方向与原始主管道方向不一致
                                }
                                // dLineNew is the sloped centreline from the foot on the main run
                                // to the branch elevation at the crossing.
                                Line dLineNew = Line.CreateBound(punPointS, pSharePointTemp);
                                if (vector2.IsAlmostEqualTo(vector3))
                                {
                                    dLineNew = Line.CreateBound(newPointE, pSharePointTemp);
                                    punPointS = newPointE;
                                }

                                //创建支管与交点之后的管道段的对齐
                                var mepCVCopyTemp = doc.GetElement(ElementTransformUtils.CopyElement(doc, splitMepCv.Id, XYZ.Zero).First()) as MEPCurve; //获取对齐段主管管道
                                var locationCVCopy = (mepCVCopyTemp.Location as LocationCurve);
                                // The copy is first laid horizontally at the branch elevation,
                                // running from the crossing along vector2 with its current length,
                                // so the rotation below acts on a known position.
                                locationCVCopy.Curve = Line.CreateBound(pSharePointTemp, pSharePointTemp + vector2.Multiply(locationCVCopy.Curve.Length));
                                var tempVector = (pShareLevelPoint - pSharePointTemp).Normalize();
                                var rotateTemp = Transform.CreateRotationAtPoint(tempVector, System.Math.PI / 2, pSharePointTemp);
                                Line lineTemp = locationCVCopy.Curve.CreateTransformed(rotateTemp) as Line;
                                // Because vector2 is horizontal and tempVector vertical, the angle
                                // measured on the plane normal to that axis is a right angle in
                                // one sense or the other; the copy is turned by it before its
                                // curve is replaced by dLineNew.
                                var angleTemp = vector2.AngleOnPlaneTo(tempVector, lineTemp.Direction);
                                ElementTransformUtils.RotateElement(doc, mepCVCopyTemp.Id, lineTemp, angleTemp);
                                locationCVCopy.Curve = dLineNew;



                                //最后创建对齐三通连接件
                                MEPCurve mepCVCopy = null;
                                Connector conTemp = null, conTemp22 = null;
                                Connector connTemp1 = null, connTemp3 = null, connTemp2 = null;
                                // With bCreteHoriMep, a horizontal stub at the branch elevation is
                                // placed between the tee and the top of the slope, and the slope
                                // and the main run's end are pushed back by the stub length.
                                if (bCreteHoriMep)
                                {
                                    ////创建支风管对齐
                                    HYPiping<MEPCurve> TempDuct = new HYPiping<MEPCurve>(BranchMep2);
                                    // The stub length is the two sizes of BranchMep2 plus 200 mm,
                                    // with a floor by type: ducts get at least 500 mm, cable trays
                                    // are doubled and get at least 1000 mm, and other curves are
                                    // left as computed. A 300 by 200 duct gives 700 mm; a tray
                                    // whose sizes sum to 100 mm gives 300, doubled to 600, then
                                    // raised to 1000.
                                    var tempHeightRadius = TempDuct.GetWeightOrDiameter() + TempDuct.GetHeightOrDiameter() + AssistFunc.mmToFeet(200);
                                    double dMiseingOrOutTemp = AssistFunc.mmToFeet(1000);
                                    if (BranchMep2 is Duct)
                                    {
                                        if (tempHeightRadius < dMiseingOrOutTemp / 2)
                                        {
                                            tempHeightRadius = dMiseingOrOutTemp / 2;
                                        }
                                    }
                                    else if (BranchMep2 is CableTray)
                                    {
                                        tempHeightRadius *= 2; //电缆桥架高度比较小，此处调整一下公差
                                        if (tempHeightRadius < dMiseingOrOutTemp)
                                        {
                                            tempHeightRadius = dMiseingOrOutTemp;
                                        }
                                    }
                                    // The stub is a second zero-offset copy of the main run, laid
                                    // from the crossing along vector2 for the stub length to
                                    // tempPoint2.
                                    mepCVCopy = doc.GetElement(ElementTransformUtils.CopyElement(doc, splitMepCv.Id, XYZ.Zero).First()) as MEPCurve; //获取对齐段主管管道
                                    var locationCVCopy2 = (mepCVCopy.Location as LocationCurve);
                                    var tempPoint1 = pSharePointTemp;//对齐中心线点
                                    var tempPoint2 = pSharePointTemp + vector2.Multiply(tempHeightRadius);//延伸之后的点1
                                    locationCVCopy2.Curve = Line.CreateBound(tempPoint1, tempPoint2);


                                    //主管斜接段也需要延伸
                                    punPointS += vector2.Multiply(tempHeightRadius);
                                    var point3 = tempPoint2;
                                    // The slope keeps its angle but is shifted tempHeightRadius
                                    // along vector2, so its top ends at the far end of the stub.
                                    locationCVCopy.Curve = Line.CreateBound(punPointS, point3);


                                    //创建对齐段三通连接
                                    if ((branchPS - punPointS).Normalize().IsAlmostEqualTo(vector1, 0.001))
                                    {
                                        // The main run is shortened again to the shifted foot of
                                        // the slope, keeping its direction as before.
                                        locationCV.Curve = Line.CreateBound(punPointS, branchPS);
                                    }
                                    else
                                    {
                                        locationCV.Curve = Line.CreateBound(branchPS, punPointS);
                                    }


                                    double dTeeHight1 = 0;
                                    // These are the stub's end connectors: conTemp at the crossing
                                    // feeds the tee, and conTemp22 at tempPoint2 feeds the elbow
                                    // to the slope. The height output is not used.
                                    conTemp = GetNearestConnector(mepCVCopy, tempPoint1, out dTeeHight1);
                                    conTemp22 = GetNearestConnector(mepCVCopy, tempPoint2, out dTeeHight1);

                                }


                                double dTeeHight = 0;
                                // Connectors are looked up only now that every curve has its final
                                // location, because each is chosen by nearness to a point: the
                                // slope's lower end, the slope's end nearer the crossing, and the
                                // main run's end at the foot.
                                connTemp1 = GetNearestConnector(mepCVCopyTemp, punPointS, out dTeeHight);
                                connTemp2 = GetNearestConnector(mepCVCopyTemp, pSharePointTemp, out dTeeHight);
                                connTemp3 = GetNearestConnector(splitMepCv, punPointS, out dTeeHight);
                                if (connTemp3 != null && connTemp1 != null)
                                {
                                    // This elbow joins the trimmed main run to the foot of the
                                    // slope; it is skipped if either connector was not found.
                                    doc.Create.NewElbowFitting(connTemp3, connTemp1);
                                }
                                if (connTemp2 != null)
                                {
                                    if (mepCVCopy != null)
                                    {
                                        // With the stub, the tee joins the two branch halves to
                                        // the stub's start, and an elbow joins the top of the
                                        // slope to the stub's far end.
                                        doc.Create.NewTeeFitting(lstBranchCon.First(), lstBranchCon.Last(), conTemp);
                                        doc.Create.NewElbowFitting(connTemp2, conTemp22);
                                        // The connectors recorded before reshaping are passed to
                                        // ConnectToNewMep with the curves that now carry those
                                        // ends.
                                        ConnectToNewMep(lstConeMepTemp, BranchMep1);
                                        ConnectToNewMep(lstConeMep2, splitMepCv);
                                    }
                                    else
                                    {
                                        // Without the stub, the tee takes the top of the slope
                                        // directly as its third connector.
                                        doc.Create.NewTeeFitting(lstBranchCon.First(), lstBranchCon.Last(), connTemp2);
                                        ConnectToNewMep(lstConeMepTemp, BranchMep1);
                                        ConnectToNewMep(lstConeMep2, splitMepCv);
                                    }
                                }
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                else if (lstMepCv.Count == 3)
                {
                    //存在一根支风管和水平风管存在高差
                    MEPCurve mepBranch1 = lstMepCv.ElementAt(0);
                    MEPCurve mepBranch2 = lstMepCv.ElementAt(1);
                    MEPCurve mepBranch3 = lstMepCv.ElementAt(2);
                    double dHeight = 0;
                    // Three curves are attempted only if at least one is horizontal and a level
                    // offset exists between the first and second or between the second and third;
                    // the first and third pair is not tested here.
                    if ((IsHoriMepCurve(mepBranch1) || IsHoriMepCurve(mepBranch2) || IsHoriMepCurve(mepBranch3))
                        && (IsTwoPipeHasLevelOffset(new List<MEPCurve>() {mepBranch1, mepBranch2}, out dHeight)
                            || IsTwoPipeHasLevelOffset(new List<MEPCurve>() {mepBranch2, mepBranch3}, out dHeight)))
                    {
                        MEPCurve someLineFirst;
                        MEPCurve someLineLast;
                        MEPCurve notSomeLine;
                        // The collinear pair is taken as the two branch pieces and the remaining
                        // curve as the main run; if no pair is collinear the method returns false.
                        if (!ThreePipesFindTwoSomeLinePipe(lstMepCv, out someLineFirst, out someLineLast, out notSomeLine))
                        {
                            return false;
                        }

                        // Only a horizontal main run is handled. The steps below mirror the
                        // two-curve case, with notSomeLine as the run to trim and no split, since
                        // the branch is already in two pieces.
                        if (IsHoriMepCurve(notSomeLine))//水平风管段分段
                        {
                            Line lineTemp1 = ((someLineFirst.Location as LocationCurve).Curve as Line);
                            Line lineTemp2 = ((someLineLast.Location as LocationCurve).Curve as Line);
                            Line lineTemp3 = ((notSomeLine.Location as LocationCurve).Curve as Line);
                            HYLine hyLine1 = new HYLine(lineTemp1);
                            HYLine hyLine2 = new HYLine(lineTemp2);
                            HYLine hyLine3 = new HYLine(lineTemp3);
                            XYZ pSharePoint = null;
                            // The crossing is taken between the first branch piece and the main
                            // run; the boolean result is not used.
                            IsTwoPipeIntersection(new List<MEPCurve>() { someLineFirst, notSomeLine }, out pSharePoint); //两个管中心线的交点


                            //---------------------------------------水平管道分段及三通连接件创建
                            //主管道分段在分支主管连接点

                            XYZ hlineSP = null;
                            XYZ hlineTemp = null;
                            var locationHlineTemp = (notSomeLine.Location as LocationCurve);
                            var hlinePointS = locationHlineTemp.Curve.GetEndPoint(0);
                            var hlinePointE = locationHlineTemp.Curve.GetEndPoint(1);
                            XYZ vector1Temp = (hlinePointE - hlinePointS).Normalize();
                            XYZ hShareLevelPoint = new XYZ(pSharePoint.X, pSharePoint.Y, hlinePointS.Z);
                            var dist1Temp = hlinePointS.DistanceTo(hShareLevelPoint);
                            var dist2Temp = hlinePointE.DistanceTo(hShareLevelPoint);
                            Line hLineTemp = Line.CreateBound(hlinePointS, hlinePointE);
                            // As in the two-curve case, the main run's endpoint farther from the
                            // crossing is kept, and the curve is cut back to the crossing in its
                            // original direction.
                            if (dist1Temp > dist2Temp)
                            {
                                hlineSP = hlinePointS;
                                hlineTemp = hShareLevelPoint;
                                hLineTemp = Line.CreateBound(hlineSP, hlineTemp);
                            }
                            else
                            {
                                hlineSP = hlinePointE;
                                hlineTemp = hShareLevelPoint;
                                hLineTemp = Line.CreateBound(hlineTemp, hlineSP);
                            }
                            // Connectors on the main run are recorded before reshaping, for
                            // ConnectToNewMep at the end.
                            var hLineConn = GetConnectedConnectors(notSomeLine);
                            locationHlineTemp.Curve = hLineTemp;


                            //水平主管线上面计算斜接 方向
                            XYZ branchHorizonP1 = hlineSP;
                            XYZ vector2 = (hlineSP - hlineTemp).Normalize(); //方向

                            //两段支管在交点处的连接件
                            List<Connector> llstBranchCon = new List<Connector>();
                            double dTeeHight = 0;
                            // The tee's run connectors are, for each branch piece, its connector
                            // nearest the HYLine EndPoint of the other piece; both must be found
                            // or the method returns false.
                            Connector branchConn1 = GetNearestConnector(someLineFirst, hyLine2.EndPoint, out dTeeHight);
                            Connector branchConn2 = GetNearestConnector(someLineLast, hyLine1.EndPoint, out dTeeHight);
                            if (branchConn1 != null && branchConn2 != null)
                            {
                                llstBranchCon.Add(branchConn1);
                                llstBranchCon.Add(branchConn2);
                            }
                            else
                            {
                                return false;
                            }

                            //计算斜接角度高差
                            hlineSP = new XYZ(pSharePoint.X, pSharePoint.Y, hlinePointS.Z);
                            // The branch elevation comes from the first of these connectors. The
                            // run along the main is again gap × tan(π/2 − dTeeAngle), so a 1.5 ft
                            // gap at 30° gives about 2.6 ft.
                            hlineTemp = new XYZ(pSharePoint.X, pSharePoint.Y, llstBranchCon.First().Origin.Z);
                            double dDuctRad = System.Math.PI / 2 - dTeeAngle;
                            double distTemp = hlineSP.DistanceTo(hlineTemp);
                            var dLevelH = System.Math.Tan(dDuctRad) * distTemp;
                            XYZ newPointE = hShareLevelPoint + vector2.Multiply(dLevelH);
                            XYZ vector3 = (branchHorizonP1 - newPointE).Normalize();
                            // If the foot overshoots past the kept end, the direction check fails
                            // and false is returned; otherwise the main run is cut to the foot,
                            // keeping its direction.
                            if (vector2.IsAlmostEqualTo(vector3))
                            {
                                if (vector3.IsAlmostEqualTo(vector1Temp, 0.001))
                                {
                                    locationHlineTemp.Curve = Line.CreateBound(newPointE, branchHorizonP1);
                                }
                                else
                                {
                                    locationHlineTemp.Curve = Line.CreateBound(branchHorizonP1, newPointE);
                                }
                            }
                            else
                            {
                                return false; //此时斜接之后的管道方向与原始主管道方向不一致
                            }
                            Line hLineNew = Line.CreateBound(hlineSP, hlineTemp);
                            if (vector2.IsAlmostEqualTo(vector3))
                            {
                                hLineNew = Line.CreateBound(newPointE, hlineTemp);
                                hlineSP = newPointE;
                            }

                            //创建支管与交点之后的管道段的对齐
                            var hMepCopyTemp = doc.GetElement(ElementTransformUtils.CopyElement(doc, notSomeLine.Id, XYZ.Zero).First()) as MEPCurve;
                            var locationHCopy = (hMepCopyTemp.Location as LocationCurve);
                            locationHCopy.Curve = Line.CreateBound(hlineTemp, hlineTemp + vector2.Multiply(locationHCopy.Curve.Length));
                            var hTempVector = (hShareLevelPoint - hlineTemp).Normalize();
                            var hRotate = Transform.CreateRotationAtPoint(hTempVector, System.Math.PI / 2, hlineTemp);
                            Line hLineRotate = locationHCopy.Curve.CreateTransformed(hRotate) as Line;
                            var hAngle = vector2.AngleOnPlaneTo(hTempVector, hLineRotate.Direction);
                            ElementTransformUtils.RotateElement(doc, hMepCopyTemp.Id, hLineRotate, hAngle);
                            locationHCopy.Curve = hLineNew;

                            //最后创建对齐三通连接件
                            MEPCurve hMepCopy = null;
                            Connector hConnAlign1 = null, hConnAlign2 = null;
                            Connector hConn1 = null, hConn2 = null, hConn3 = null;
                            if (bCreteHoriMep)
                            {
                                //创建支风管对齐
                                HYPiping<MEPCurve> tempDuct = new HYPiping<MEPCurve>(someLineLast);
                                // The stub length uses someLineLast, one of the branch pieces,
                                // with the same floors: at least 500 mm for ducts, and doubled
                                // then at least 1000 mm for cable trays.
                                var tempHeightRadius = tempDuct.GetWeightOrDiameter() + tempDuct.GetHeightOrDiameter() + AssistFunc.mmToFeet(200);
                                double dMiseingOrOutTemp = AssistFunc.mmToFeet(1000);
                                if (someLineLast is Duct)
                                {
                                    if (tempHeightRadius < dMiseingOrOutTemp / 2)
                                    {
                                        tempHeightRadius = dMiseingOrOutTemp / 2;
                                    }
                                }
                                else if (someLineLast is CableTray)
                                {
                                    tempHeightRadius *= 2; //电缆桥架高度比较小，此处调整一下公差
                                    if (tempHeightRadius < dMiseingOrOutTemp)
                                    {
                                        tempHeightRadius = dMiseingOrOutTemp;
                                    }
                                }
                                // A stub copy of the main run goes from the crossing to
                                // tempPoint2; the slope and the main run's end are then moved
                                // along vector2 by the stub length, so the slope's top meets the
                                // stub's far end.
                                hMepCopy = doc.GetElement(ElementTransformUtils.CopyElement(doc, notSomeLine.Id, XYZ.Zero).First()) as MEPCurve;
                                var locationHCopy2 = (hMepCopy.Location as LocationCurve);
                                var tempPoint1 = hlineTemp;//对齐中心线点
                                var tempPoint2 = hlineTemp + vector2.Multiply(tempHeightRadius);//延伸之后的点
                                locationHCopy2.Curve = Line.CreateBound(tempPoint1, tempPoint2);

                                //主管斜接段也需要延伸
                                hlineSP += vector2.Multiply(tempHeightRadius);
                                locationHCopy.Curve = Line.CreateBound(hlineSP, tempPoint2);

                                //创建对齐段三通连接
                                if ((branchHorizonP1 - hlineSP).Normalize().IsAlmostEqualTo(vector1Temp, 0.001))
                                {
                                    locationHlineTemp.Curve = Line.CreateBound(hlineSP, branchHorizonP1);
                                }
                                else
                                {
                                    locationHlineTemp.Curve = Line.CreateBound(branchHorizonP1, hlineSP);
                                }

                                double dTeeHight1 = 0;
                                hConnAlign1 = GetNearestConnector(hMepCopy, tempPoint1, out dTeeHight1);
                                hConnAlign2 = GetNearestConnector(hMepCopy, tempPoint2, out dTeeHight1);
                            }

                            dTeeHight = 0;
                            // Connectors are found after all curves are final: the slope's lower
                            // end, the slope's end nearer the crossing, and the main run's end at
                            // the foot.
                            hConn1 = GetNearestConnector(hMepCopyTemp, hlineSP, out dTeeHight);
                            hConn2 = GetNearestConnector(hMepCopyTemp, hlineTemp, out dTeeHight);
                            hConn3 = GetNearestConnector(notSomeLine, hlineSP, out dTeeHight);
                            // First an elbow joins the main run to the slope, then a tee joins the
                            // two branch pieces with either the stub start or the slope top as its
                            // third connector.
                            if (hConn3 != null && hConn1 != null)
                            {
                                doc.Create.NewElbowFitting(hConn3, hConn1);
                            }
                            if (hConn2 != null)
                            {
                                if (hMepCopy != null)
                                {
                                    doc.Create.NewTeeFitting(llstBranchCon.First(), llstBranchCon.Last(), hConnAlign1);
                                    doc.Create.NewElbowFitting(hConn2, hConnAlign2);
                                    // Only the main run's recorded connectors are passed on, since
                                    // the branch pieces were not reshaped in this case.
                                    ConnectToNewMep(hLineConn, notSomeLine);
                                }
                                else
                                {
                                    doc.Create.NewTeeFitting(llstBranchCon.First(), llstBranchCon.Last(), hConn2);
                                    ConnectToNewMep(hLineConn, notSomeLine);
                                }
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }



                }




            }
            catch (Exception ex)
            {
                // Any exception in either case, such as from a location cast that yields null
                // being used, turns into false.
                return false;
            }
            // Success is reported whenever no earlier return fires, even if an elbow or tee was
            // skipped because a connector lookup returned null.
            return true;
        }

        #endregion

        #region ------简单判断两管是否在同一条线上--------
        /// <summary>
        /// 简单判断两根管子是否在一条线上
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsTwoDuctOnSameLine(List<MEPCurve> lstPipe)
        {
            try
            {
                // Only the first and last entries are compared. With one entry both are the same
                // curve, and an empty list makes First throw, which the catch turns into false.
                Line pipeLine1 = (lstPipe.First().Location as LocationCurve).Curve as Line;
                HYLine hyLine1 = new HYLine(pipeLine1);
                Line pipeLine2 = (lstPipe.Last().Location as LocationCurve).Curve as Line;
                // Collinearity is decided by HYLine.IsLineOnLine; a location that is not a Line
                // gives null here, and any exception that results also yields false.
                return hyLine1.IsLineOnLine(pipeLine2);
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        #endregion

        #region-------简单判断三管是否在一条线上-------
        /// <summary>
        /// 从三根管子中找出在同一条线上的两根
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ThreePipesFindTwoSomeLinePipe(List<MEPCurve> lstMepCurve, out MEPCurve someLineFirst, out MEPCurve someLineLast, out MEPCurve notSomeLine)
        {
            // The outputs are cleared first, so every false return leaves all three null.
            someLineFirst = null;
            someLineLast = null;
            notSomeLine = null;
            // Anything other than exactly three curves fails at once.
            if (lstMepCurve == null || lstMepCurve.Count != 3)
            {
                return false;
            }

            MEPCurve mepCV1 = lstMepCurve[0];
            MEPCurve mepCV2 = lstMepCurve[1];
            MEPCurve mepCV3 = lstMepCurve[2];
            // Pairs are tried in the order (1,2), (1,3), (3,2), and the first collinear pair wins;
            // if all three are collinear, the third curve is reported as the one off the line.
            if (IsTwoDuctOnSameLine(new List<MEPCurve>() { mepCV1, mepCV2 }))
            {
                someLineFirst = mepCV1;
                someLineLast = mepCV2;
                notSomeLine = mepCV3;
            }
            else if (IsTwoDuctOnSameLine(new List<MEPCurve>() { mepCV1, mepCV3 }))
            {
                someLineFirst = mepCV1;
                someLineLast = mepCV3;
                notSomeLine = mepCV2;
            }
            else if (IsTwoDuctOnSameLine(new List<MEPCurve>() { mepCV3, mepCV2 }))
            {
                // For the last pair the outputs follow list position, so mepCV2 is first and
                // mepCV3 is last, whatever the argument order in the test.
                someLineFirst = mepCV2;
                someLineLast = mepCV3;
                notSomeLine = mepCV1;
            }
            else
            {
                return false;
            }
            return true;
        }
        #endregion
    }
}
