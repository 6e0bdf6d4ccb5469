/*
 * Joins two parallel ducts by placing fittings between their nearest ends inside a Revit
 * sub-transaction, so the caller must already have a transaction open. NewLHWFitting first
 * validates the pair and the chosen elbow symbol, then picks a route. If the ducts are within 1.5
 * times the larger size of each other, it places one transition fitting. Otherwise, depending on
 * the user settings, it adds either an angled or a straight middle duct with two elbows. If two
 * elbows result and IsWithinLengthLimit finds them too long for the gap, the user may accept new
 * elbow radius coefficients from ApplyFittingOffset and CalculateCurvatureCoefficient.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using WelviVio.Controls;
using WelviVio.DataModel;
using WelviVio.Revit;
namespace WelviVio.HVAC
{
    public partial class HYDuctConnect
    {
        /// <summary>
        /// Tee connection styles numbered 0 to 5 explicitly; the last value carries no label.
        /// </summary>
        public enum DuctTeeConnStyle
        {
            TShapeTee = 0,//T形
            RoundAngleTee = 1,//斜接塔
            RightAngleTee = 2,//直角塔
            IntubationTee = 3,//插入式三通
            YShapeTee = 4,//Y形三通连接件
            CommonTee = 5,
        }
        /// <summary>
        /// Returns the created fittings, or null with a message in connMSG; some failure paths
        /// return null with connMSG empty. resultFlag and isBackFitting are not read here. Checks
        /// run in order: count, distinct elements, matching connector shapes, not collinear,
        /// parallel.
        /// </summary>
        public IList<FamilyInstance> NewLHWFitting(IList<Duct> ducts,
            bool resultFlag, FamilySymbol fs, ref string connMSG, bool isBackFitting)
        {
            IList<FamilyInstance> fttings = new List<FamilyInstance>();
            Document doc = null;
            SubTransaction subAction = null;
            try
            {
                if (ducts.Count != 2)
                {
                    connMSG = "只能选择两个平行风管";
                    return null;
                }
                doc = ducts[0].Document;
                HYPiping<Duct> piping1 = new HYPiping<Duct>(ducts[0]);
                HYPiping<Duct> piping2 = new HYPiping<Duct>(ducts[1]);
                if (piping1.Piping.UniqueId.Equals(piping2.Piping.UniqueId))
                {
                    connMSG = "请选择两个平行风管";
                    return null;
                }

                if (piping2.StartConnector.Connector.Shape != piping1.StartConnector.Connector.Shape)
                {
                    connMSG = "风管形状连接件不兼容";
                    return null;
                }
                if (piping1.IsPipingOnLine(piping2.Piping))
                {
                    connMSG = "多机组回风管与新风管在一条直线上，请手动绘制弯头";
                    return null;
                }

                if (!piping1.IsParallel(piping2.Piping))
                {
                    connMSG = "风管不是平行的，不能连接,请手动绘制";
                    return null;
                }



                // The symbol is activated before any instance of it is placed.
                UnifiedModified.ActivateFamilySymbol(fs);
                // A trial instance is placed at the origin on the level nearest the view's level,
                // and the document is regenerated so its connector exists, purely to compare its
                // connector shape with both ducts'. It is deleted on both outcomes.
                var level = HYRevitTools.GetLevelClose(doc.ActiveView.GenLevel, new XYZ(0, 0, 0), doc);
                FamilyInstance fittingTest = doc.Create.NewFamilyInstance(new XYZ(0, 0, 0), fs, level, StructuralType.NonStructural);
                doc.Regenerate();
                Connector c1 = new ConnectHelper().GetHYElementConnector(fittingTest);
                if (piping1.StartConnector.Connector.Shape != c1.Shape || piping2.StartConnector.Connector.Shape != c1.Shape)
                {
                    connMSG = "弯头连接件不兼容";
                    if (fittingTest != null) doc.DeleteElement(fittingTest);
                    return null;
                }
                if (fittingTest != null) doc.DeleteElement(fittingTest);
                // Both ducts must accept the new elbow type. This happens before the
                // sub-transaction starts, so a later rollback does not undo it.
                bool firstIsChanged = piping1.ChangeFirstElbow(fs);
                bool secondIsChanged = piping2.ChangeFirstElbow(fs);
                if (!firstIsChanged || !secondIsChanged)
                {
                    connMSG = "连接风管弯头替换失败";
                    return null;

                }
                doc.Regenerate();
                // From here on, every return without Commit, and every exception, is rolled back
                // by the finally block, discarding the ducts and fittings created below.
                subAction = new SubTransaction(doc);
                subAction.Start();
                IList<Connector> searchConns = new List<Connector>();

                //中间管两个附近的连接件
                searchConns = piping1.GetAppropriateConnector(piping2.Piping);//얻기中间管子附近两個管子連接件

                Connector warmAppendConnectorS = searchConns[0];
                Connector warmConnectorS = null;
                // The far end of piping1 is whichever connector is not the near one.
                if (searchConns[0].Origin.IsAlmostEqualTo(piping1.StartConnector.Origin))
                {

                    warmConnectorS = piping1.EndConnector.Connector;
                }
                else
                {

                    warmConnectorS = piping1.StartConnector.Connector;
                }

                Connector warmReturnAppendConnector = searchConns[1];
                Connector warmReturnConnector = null;
                if (searchConns[1].Origin.IsAlmostEqualTo(piping2.StartConnector.Origin))
                {

                    warmReturnConnector = piping2.EndConnector.Connector;

                }
                else
                {

                    warmReturnConnector = piping2.StartConnector.Connector;

                }

                // vec1 points from piping1's far end to its near end; vec2 points from piping2's
                // near end to its far end. They match only when piping2 carries on in the
                // direction piping1 was heading, an offset rather than a U-turn.
                var vec1 = warmAppendConnectorS.Origin.Subtract(warmConnectorS.Origin).Normalize();
                var vec2 = warmReturnConnector.Origin.Subtract(warmReturnAppendConnector.Origin).Normalize();
                //上方方向相同
                if (!vec1.IsAlmostEqualTo(vec2, 0.001))
                {
                    connMSG = "新风/回风风管连接处朝向不同，需要手动调整";
                    return null;
                }
                // BasisZ is the near connector's facing direction. vec3 is perpendicular to both
                // it and the gap, vec4 lies in their shared plane across the gap, and vec5 bisects
                // BasisZ and vec4 at 45 degrees. A 3-foot line along vec5 is then intersected with
                // piping2's centreline, with a small tolerance.
                var originZ = warmAppendConnectorS.CoordinateSystem.BasisZ;
                var vec3 = warmReturnAppendConnector.Origin.Subtract(warmAppendConnectorS.Origin).CrossProduct(originZ).Normalize();
                var vec4 = originZ.CrossProduct(vec3).Normalize();
                var vec5 = originZ.Add(vec4).Normalize();
                var originLine = Line.CreateBound(warmAppendConnectorS.Origin, warmAppendConnectorS.Origin + 3 * vec5);

                XYZ intersection = new HYLine(Line.CreateBound(warmReturnAppendConnector.Origin,
                    warmReturnConnector.Origin)).IntersectionPoint(originLine, 0.0003);

                if (intersection == null)
                {
                    connMSG = "新风/回风风管中心线相交四舍五入后为0，请手动绘制";
                    return null;
                }
                //先判断大小，再判断直角、任意角度
                if (warmAppendConnectorS.Origin.DistanceTo(intersection) > warmAppendConnectorS.Origin.DistanceTo(warmReturnConnector.Origin))
                {
                    connMSG = "风管处于两平行面，但不能进行矩形连接,请手动绘制";
                    return null;
                }

                double piping1Diameter = piping1.GetDiameter();
                double piping2Diameter = piping2.GetDiameter();
                // Example: both ducts 400 mm and 550 mm apart give 550 <= 600, so a single
                // transition is used instead of elbows.
                double distance = piping1.GetDistance(piping2.Piping); //两风管之间距离
                double largePipingDiameter = piping1Diameter > piping2Diameter ? piping1Diameter : piping2Diameter;

                if (distance <=
                    1.5 * largePipingDiameter)
                {
                    // Both near connectors must be free, or the method fails with an empty
                    // message.
                    if (warmAppendConnectorS != null && !warmAppendConnectorS.IsConnected &&
                       warmReturnAppendConnector != null && !warmReturnAppendConnector.IsConnected)
                    {
                        var manage = new ConnectDuctManage();
                        var ductType = ConnectDuctStyle.Empty;
                        // Shape codes 1 and 0 map to the two transition styles; any other code
                        // fails quietly with an empty message.
                        int duck = manage.GetDuctShape(piping1.Piping);
                        if (duck == 1)
                            ductType = ConnectDuctStyle.Variable;
                        if (duck == 0)
                            ductType = ConnectDuctStyle.VariableRound;
                        if (ductType == ConnectDuctStyle.Empty)
                        {
                            connMSG = "";
                            return null;
                        }
                        var fittingName = manage.GetFittingName(ductType);
                        connMSG = "";
                        // GetFamilySymbol reports failure only through connMSG, which is cleared
                        // first so that a non-empty value after the call means failure.
                        var ductFittingTransition = manage.GetFamilySymbol(fittingName, doc, ref connMSG);
                        if (!string.IsNullOrEmpty(connMSG))
                        {
                            return null;
                        }
                        // The transition type is set on piping1 and regenerated before the fitting
                        // is created between the two near connectors.
                        piping1.ChangeFirstTransition(ductFittingTransition);
                        doc.Regenerate();
                        fttings.Add(doc.Create.NewTransitionFitting(warmAppendConnectorS, warmReturnAppendConnector));

                    }
                    else
                    {
                        connMSG = "";
                        return null;
                    }
                }
                else
                {
                    HVACUserSetting userSetting = new HVACUserSetting();
                    string backIsLength = userSetting.GetDuctConnBackIsLength();
                    string backAngle = userSetting.GetDuctConnBackAngle();
                    string backCurvature = userSetting.GetDuctConnBackCurvature();
                    if (backIsLength == "")//2*弯头//1*直线风管，系统距离近。
                    {
                        Transform trf = null;
                        // Ducts at the same elevation are turned about the vertical axis;
                        // otherwise the turn is about the connector's BasisX. Degrees become
                        // radians, e.g. 45 gives about 0.785.
                        if (Math.Abs(warmAppendConnectorS.Origin.Z - warmReturnAppendConnector.Origin.Z) < 0.001)
                        {
                            trf = Transform.CreateRotation(new XYZ(0, 0, 1), Convert.ToDouble(backAngle) * Math.PI / 180);
                        }
                        else
                        {
                            trf = Transform.CreateRotation(warmAppendConnectorS.CoordinateSystem.BasisX, Convert.ToDouble(backAngle) * Math.PI / 180);
                        }
                        var dir3 = trf.OfVector(vec1);
                        HYLine sLine = new HYLine(warmAppendConnectorS.Origin, warmAppendConnectorS.Origin.Add(dir3 * 1000));
                        Line eLine = Autodesk.Revit.DB.Line.CreateBound(warmReturnConnector.Origin, warmReturnConnector.Origin.Subtract(vec2 * 1000));
                        XYZ ptIntersection = sLine.IntersectionPoint(eLine);
                        // If the first turn misses piping2's line, the same angle is tried in the
                        // opposite sense.
                        if (ptIntersection == null)
                        {
                            if (Math.Abs(warmAppendConnectorS.Origin.Z - warmReturnAppendConnector.Origin.Z) < 0.001)
                            {
                                trf = Transform.CreateRotation(new XYZ(0, 0, 1), Convert.ToDouble(backAngle) * Math.PI * -1 / 180);
                            }
                            else
                            {
                                trf = Transform.CreateRotation(warmAppendConnectorS.CoordinateSystem.BasisX, Convert.ToDouble(backAngle) * Math.PI * -1 / 180);
                            }
                            var dir4 = trf.OfVector(vec1);

                            HYLine sLine1 = new HYLine(warmAppendConnectorS.Origin, warmAppendConnectorS.Origin.Add(dir4 * 1000));
                            Line eLine1 = Line.CreateBound(warmReturnConnector.Origin, warmReturnConnector.Origin.Subtract(vec2 * 1000));
                            ptIntersection = sLine1.IntersectionPoint(eLine1);

                        }
                        // If neither turn meets the line, no duct or elbow is created and the
                        // method goes on to commit and return an empty list.
                        if (ptIntersection != null)
                        {
                            intersection = ptIntersection;
                            // The new duct copies the smaller-sized duct, or piping1 on a tie, and
                            // runs from piping1's near end to the intersection point.
                            HYPiping<Duct> tempDuct = new HYPiping<Duct>(HYRevitTools.NewDuct(
                                (piping1Diameter <= piping2Diameter ? piping1.Piping : piping2.Piping), warmAppendConnectorS.Origin, intersection));
                            Connector warmAppendConnectorA = null;
                            Connector warmConnectorA = null;
                            Connector warmReturnAppendConnectorB = null;
                            Connector warmReturnConnectorB = null;
                            // Whichever end of the new duct sits at piping1's near connector is
                            // paired with it; the other end pairs with piping2's near connector.
                            if (searchConns[0].Origin.IsAlmostEqualTo(tempDuct.StartConnector.Origin))
                            {
                                warmAppendConnectorA = warmAppendConnectorS;
                                warmConnectorA = tempDuct.StartConnector.Connector;

                                warmReturnAppendConnectorB = warmReturnAppendConnector;
                                warmReturnConnectorB = tempDuct.EndConnector.Connector;
                            }
                            else
                            {
                                warmAppendConnectorA = warmAppendConnectorS;
                                warmConnectorA = tempDuct.EndConnector.Connector;

                                warmReturnAppendConnectorB = warmReturnAppendConnector;
                                warmReturnConnectorB = tempDuct.StartConnector.Connector;
                            }
                            // All four connectors must be free, or nothing is placed and the
                            // method fails with an empty message.
                            if (warmAppendConnectorA != null && !warmAppendConnectorA.IsConnected &&
                              warmConnectorA != null && !warmConnectorA.IsConnected &&
                              warmReturnAppendConnectorB != null && !warmReturnAppendConnectorB.IsConnected &&
                              warmReturnConnectorB != null && !warmReturnConnectorB.IsConnected)
                            {
                                var elbow2 = doc.Create.NewElbowFitting(warmAppendConnectorA, warmConnectorA);
                                if (elbow2 != null)
                                {
                                    // Each elbow gets the user's radius coefficient if the family
                                    // has that parameter; a missing parameter is skipped.
                                    Parameter curvatureRadiusPa = elbow2.GetParameter("弯管半径系数");
                                    if (curvatureRadiusPa != null)
                                    {
                                        curvatureRadiusPa.Set(Convert.ToDouble(backCurvature));
                                    }
                                }
                                fttings.Add(elbow2);
                                var elbow3 = doc.Create.NewElbowFitting(warmReturnAppendConnectorB, warmReturnConnectorB);
                                if (elbow3 != null)
                                {
                                    Parameter curvatureRadiusPa = elbow3.GetParameter("弯管半径系数");
                                    if (curvatureRadiusPa != null)
                                    {
                                        curvatureRadiusPa.Set(Convert.ToDouble(backCurvature));
                                    }
                                }
                                fttings.Add(elbow3);
                            }
                            else
                            {
                                connMSG = "";
                                return null;
                            }
                        }
                    }
                    else
                    {
                        // Straight route: a middle duct runs directly between the two near
                        // connectors, sized like the smaller duct.
                        HYPiping<Duct> ductMiddle = new HYPiping<Duct>(HYRevitTools.NewDuct(
                            (piping1Diameter <= piping2Diameter ? piping1.Piping : piping2.Piping), warmAppendConnectorS.Origin, warmReturnAppendConnector.Origin));
                        Connector warmAppendConnectorA = null;
                        Connector warmConnectorA = null;
                        Connector warmReturnAppendConnectorB = null;
                        Connector warmReturnConnectorB = null;
                        // Same end-pairing rule as the angled route.
                        if (searchConns[0].Origin.IsAlmostEqualTo(ductMiddle.StartConnector.Origin))
                        {
                            warmAppendConnectorA = warmAppendConnectorS;
                            warmConnectorA = ductMiddle.StartConnector.Connector;

                            warmReturnAppendConnectorB = warmReturnAppendConnector;
                            warmReturnConnectorB = ductMiddle.EndConnector.Connector;
                        }
                        else
                        {
                            warmAppendConnectorA = warmAppendConnectorS;
                            warmConnectorA = ductMiddle.EndConnector.Connector;

                            warmReturnAppendConnectorB = warmReturnAppendConnector;
                            warmReturnConnectorB = ductMiddle.StartConnector.Connector;
                        }
                        if (warmAppendConnectorA != null && !warmAppendConnectorA.IsConnected &&
                          warmConnectorA != null && !warmConnectorA.IsConnected &&
                          warmReturnAppendConnectorB != null && !warmReturnAppendConnectorB.IsConnected &&
                          warmReturnConnectorB != null && !warmReturnConnectorB.IsConnected)
                        {//两个弯头连接回水部分
                            // As on the angled route, each elbow takes the user's radius
                            // coefficient when the parameter exists.
                            var elbow2 = doc.Create.NewElbowFitting(warmAppendConnectorA, warmConnectorA);
                            if (elbow2 != null)
                            {
                                Parameter curvatureRadiusPa = elbow2.GetParameter("弯管半径系数");
                                if (curvatureRadiusPa != null)
                                {
                                    curvatureRadiusPa.Set(Convert.ToDouble(backCurvature));
                                }
                            }

                            fttings.Add(elbow2);
                            var elbow3 = doc.Create.NewElbowFitting(warmReturnAppendConnectorB, warmReturnConnectorB);
                            if (elbow3 != null)
                            {
                                Parameter curvatureRadiusPa = elbow3.GetParameter("弯管半径系数");
                                if (curvatureRadiusPa != null)
                                {
                                    curvatureRadiusPa.Set(Convert.ToDouble(backCurvature));
                                }
                            }
                            fttings.Add(elbow3);
                        }
                        else
                        {
                            connMSG = "";
                            return null;
                        }
                    }

                }
                // Only the two-elbow routes produce exactly two fittings; a transition yields one
                // and skips this check.
                doc.Regenerate();
                //如果是风管正好对两个管子，调整两个弯头的“弯管半径系数”，其实就是解直角三角形知道一边求另一边

                if (fttings.Count == 2 && !IsWithinLengthLimit(fttings, distance))//如果只有两个（风管正好对两个管子）
                {
                    // The coefficient is changed only when the user answers OK; on Cancel the
                    // elbows are kept as placed.
                    if (HYMessageBox.Show("目前风管空间无法满足弯头的最小长度，是否缩小弯头中心线弯曲曲率半径?", MessageBoxButtons.OKCancel) == DialogResult.OK)
                    {
                        ApplyFittingOffset(ref fttings, piping1, distance);
                    }
                }
                doc.Regenerate();
                subAction.Commit();
                return fttings;

            }
            catch (Exception exc)
            {
                // Any exception shows a generic error and returns null; the finally block then
                // rolls back the sub-transaction if it was started.
                exc.ToString();
                HYMessageBox.Show("未知错误");
                return null;

            }
            finally
            {
                if (subAction != null)
                {
                    // Rollback happens for every status other than Committed, so a successful
                    // return keeps its changes.
                    TransactionStatus sts = new TransactionStatus();
                    sts = subAction.GetStatus();
                    if (TransactionStatus.Committed != sts) subAction.RollBack();

                }
            }



        }

        //判断两弯头能满足最小长度
        private bool IsWithinLengthLimit(IList<FamilyInstance> fittings, double dis)
        {

            // Each elbow's "d" value is read in display units, with 0 used when the parameter is
            // missing. Their sum plus 6 is taken as millimetres and divided by 304.8 to compare
            // with the distance in feet. Example: 150 + 200 + 6 = 356 mm, about 1.168 ft, which
            // fits a 1.2 ft gap.
            Parameter pa1 = fittings[0].GetParameter("d");
            string D1l1 = "0", D1l2 = "0";
            if (pa1 != null)
            {
                D1l1 = GetParameterValue(pa1);
            }
            Parameter pa2 = fittings[1].GetParameter("d");
            if (pa2 != null)
            {
                D1l2 = GetParameterValue(pa2);
            }
            if (((Convert.ToDouble(D1l1) + Convert.ToDouble(D1l2) + 6) / 304.8) <= dis)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns a parameter's value as text by storage type. Doubles are converted from internal
        /// units to the parameter's display unit, and a null parameter or None storage gives an
        /// empty string.
        /// </summary>
        public static string GetParameterValue(Parameter parm)
        {
            string sRes = "";
            if (parm == null)
            {
                return sRes;
            }

            switch (parm.StorageType)
            {

                case StorageType.Double:
                    sRes = WelviVio.Revit.UnitConvert.CovertFromAPI(parm.DisplayUnitType, parm.AsDouble()).ToString();
                    break;
                case StorageType.ElementId:
                    sRes = parm.AsElementId().ToString();
                    break;
                case StorageType.Integer:
                    sRes = parm.AsInteger().ToString();
                    break;
                case StorageType.String:
                    sRes = parm.AsString();
                    break;
                case StorageType.None:
                    break;
            }
            return sRes;

        }
        /// <summary>
        /// 如果风管正好对两个管子，则调整两个弯头的“弯管半径系数”，其实就是解直角三角形知道一边求另一边
        /// </summary>
        /// <param name="fittings">两个弯头</param>
        private void ApplyFittingOffset(ref IList<FamilyInstance> fittings, HYPiping<Duct> duct, double distance)
        {
            //distance:风管正好对两个管子间的距离
            //duct:风管之一
            //fittings:两个弯头

            double curvatureRadiusTemp = CalculateCurvatureCoefficient(duct, fittings, distance);
            // A non-positive result, such as the -1 returned when no bend angle is found, leaves
            // both elbows unchanged. Otherwise both elbows receive the same coefficient.
            if (curvatureRadiusTemp > 0)
            {
                foreach (FamilyInstance fitting in fittings)
                {
                    Parameter para = fitting.GetParameter("弯管半径系数");
                    if (para != null)
                    {
                        para.Set(curvatureRadiusTemp);
                    }

                }
            }
        }
        /// <summary>
        /// 当风管正对两个随便方向的管道时，两个弯头的长度由弯头的直径和弯曲半径系数决定，
        /// 所以当两个弯头刚好需要一个最小边就可以满足时，弯头可以看作是平行四边形，该函数用来计算弯曲半径系数
        /// </summary>
        private double CalculateCurvatureCoefficient(HYPiping<Duct> dictPiping, IList<FamilyInstance> fittings, double dis)
        {
            // Takes 100 mm (converted to feet) off the gap and splits the rest between the two
            // elbows. The bend angle is read in radians from the first fitting. With a 1.0 ft gap,
            // a 0.5 ft size and a 90-degree bend, the coefficient is (1.0 − 0.328)/2 / (0.5 × tan
            // 45° × sin 90°) ≈ 0.672.
            double val = (dis - 100.0 / 304.8) / 2;
            double angle = 0;
            double coefficient = -1;//系数

            //直径
            double d = dictPiping.GetWeightOrDiameter();
            Parameter para = fittings[0].GetParameter("弯折角度");
            if (para != null)
            {
                angle = para.AsDouble();
            }
            // A zero or missing angle would make the divisor zero, so -1 is returned in that case.
            if (angle != 0)
            {
                coefficient = (val) / (d * Math.Tan(angle / 2) * Math.Sin(angle));
            }
            return coefficient;
        }
    }
}
