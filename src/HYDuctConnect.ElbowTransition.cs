/*
 * Checks whether a fitting connector lines up with a duct end, classifies how a family instance
 * connector meets a duct, and places elbows, transitions and accessories between two ducts in the
 * Revit document. The alignment checks take their two texts from BuildConnectMessages, project the
 * connector origin onto the unbounded duct axis, and compare the horizontal and vertical parts of
 * that offset with half the size difference; an empty string means the connector fits. The
 * placement methods wrap each duct in HYPiping, call ChangeFirstElbow, ChangeFirstTransition or
 * ChangeFirstTYDF with the given symbol, pick the facing connectors and call the Revit create API.
 * The overloads with a ref connMSG report most rejections through that string and return null
 * instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using System.Windows.Forms;
using WelviVio.Revit;
using WelviVio.Controls;
using Autodesk.Revit.DB.Mechanical;

namespace WelviVio.HVAC
{
    public partial class HYDuctConnect
    {
        #region 连接检查
        /// <summary>
        /// Returns exactly two entries: index 0 is the position text and index 1 the oversize text.
        /// Callers read them by index, so this order must stay. When checkSize is false the second
        /// entry is an empty string.
        /// </summary>
        private List<string> BuildConnectMessages(bool checkSize)
        {
            List<string> messages = new List<string>();
            string firstMessage = string.Empty;
            string secondMessage = string.Empty;

            if (checkSize)
            {
                firstMessage = "连接件与风管位置不匹配，无法连接！";
                secondMessage = "连接件尺寸大于风管尺寸，无法连接！";
            }
            else
            {
                firstMessage = "连接件偏离风管，无法连接！";
                secondMessage = "";
            }

            messages.Add(firstMessage);
            messages.Add(secondMessage);
            return messages;
        }

        private string CheckConnectorAlignment(Connector conn, HYPiping<Duct> hyDuct, bool checkSize = true)
        {
            List<string> messages = BuildConnectMessages(checkSize);
            XYZ origin = conn.Origin;
            XYZ start = hyDuct.StartConnector.Origin;
            XYZ end = hyDuct.EndConnector.Origin;
            // Uses whichever duct end is nearer to the fitting connector; on equal distances the
            // start connector is taken, because the comparison is strict.
            Connector ductConn = start.DistanceTo(origin) > end.DistanceTo(origin) ? hyDuct.EndConnector.Connector : hyDuct.StartConnector.Connector;
            double tolerance = 0.0001;

            // The connectors must face each other: the fitting's Z basis must equal the reversed Z
            // basis of the duct end within 0.0001, otherwise the position text is returned.
            if (!conn.CoordinateSystem.BasisZ.IsAlmostEqualTo(ductConn.CoordinateSystem.BasisZ * -1, tolerance))
            {
                return messages[0];
            }

            // Unbounding the axis lets the on-curve test and the projection work for points beyond
            // the duct ends.
            HYLine line = new HYLine(start, end);
            line.MakeUnBound();

            // A connector larger than the duct end in width or height is let through only when its
            // origin lies on the duct axis; off the axis it gets the second text.
            if (conn.Width > ductConn.Width || conn.Height > ductConn.Height)
            {
                if (!line.IsPointOnCurveLine(origin))
                {
                    return messages[1];
                }
            }

            // levelProject keeps the projection's X and Y at the connector's height, so
            // horizontalOffset is the distance within that horizontal plane and verticalOffset is
            // the pure height difference. Example: origin (0,1,2) projecting to (0,0,0) gives
            // levelProject (0,0,2), horizontal 1, vertical 2.
            XYZ project = line.GetProject(origin);
            XYZ levelProject = new XYZ(project.X, project.Y, origin.Z);
            double horizontalOffset = origin.DistanceTo(levelProject);
            double verticalOffset = levelProject.DistanceTo(project);
            double widthMargin = (ductConn.Width - conn.Width) / 2;

            // The connector must stay inside the duct section: duct height 1.0 and connector
            // height 0.6 allow a vertical offset of 0.2, so 0.25 returns the position text.
            if ((ductConn.Height - conn.Height) / 2 < verticalOffset || widthMargin < horizontalOffset)
            {
                return messages[0];
            }

            // An empty string signals that the connector fits.
            return "";
        }

        /// <summary>
        /// Measures against the duct's end connector only, not the nearer end. With checkSize, an
        /// oversized connector is rejected before any geometry is computed: a side connection
        /// compares the duct width with the connector height, any other compares the duct height.
        /// </summary>
        private string CheckConnectorFit(Connector conn, HYPiping<Duct> hyDuct, bool isSideConnect = false, bool checkSize = true)
        {
            List<string> messages = BuildConnectMessages(checkSize);
            Connector ductConn = hyDuct.EndConnector.Connector;

            if (checkSize)
            {
                if (isSideConnect)
                {
                    if (ductConn.Width < conn.Height)
                    {
                        return messages[1];
                    }
                }
                else if (ductConn.Height < conn.Height)
                {
                    return messages[1];
                }
            }

            // Same decomposition as in CheckConnectorAlignment: the horizontal offset in the
            // connector's plane and the vertical offset from the axis projection.
            XYZ origin = conn.Origin;
            XYZ start = hyDuct.StartConnector.Origin;
            XYZ end = hyDuct.EndConnector.Origin;
            HYLine line = new HYLine(start, end);
            line.MakeUnBound();
            XYZ project = line.GetProject(origin);
            XYZ levelProject = new XYZ(project.X, project.Y, origin.Z);
            double horizontalOffset = origin.DistanceTo(levelProject);
            double verticalOffset = levelProject.DistanceTo(project);

            // Offsets may exceed half the size difference by 5 percent. Example: duct width 1.0
            // and connector height 0.6 give a margin of 0.2, so a side connection passes up to a
            // horizontal offset of 0.21.
            if (checkSize)
            {
                double widthMargin = (ductConn.Width - conn.Height) / 2;
                double heightMargin = (ductConn.Height - conn.Height) / 2;
                if (isSideConnect)
                {
                    if (horizontalOffset > widthMargin * 1.05)
                    {
                        return messages[0];
                    }
                }
                else if (verticalOffset > heightMargin * 1.05)
                {
                    return messages[0];
                }
            }
            else if (ductConn.Shape == ConnectorSharp.Round && conn.Shape == ConnectorSharp.Round)
            {
                // Without size checks, a round-to-round pair compares only the horizontal offset
                // with the radius difference plus 5 percent; the vertical offset is not looked at.
                double radiusMargin = ductConn.Radius - conn.Radius;
                if (horizontalOffset > radiusMargin * 1.05)
                {
                    return messages[0];
                }
            }
            else if (ductConn.Shape == ConnectorSharp.Rect && conn.Shape == ConnectorSharp.Rect)
            {
                // Rect-to-rect pairs use the same margins as the sized check; any mixed-shape pair
                // skips every offset test and returns the empty string.
                double widthMargin = (ductConn.Width - conn.Height) / 2;
                double heightMargin = (ductConn.Height - conn.Height) / 2;
                if (isSideConnect)
                {
                    if (horizontalOffset > widthMargin * 1.05)
                    {
                        return messages[0];
                    }
                }
                else if (verticalOffset > heightMargin * 1.05)
                {
                    return messages[0];
                }
            }

            return "";
        }

        /// <summary>
        /// Writes a code into connType and returns true on the first matching case, or returns
        /// false with connType left at -1. Cases are tested in order, so a connector that matches
        /// more than one gets the earliest code.
        /// </summary>
        public bool JudgeFamilyInstanceConn(HYPiping<Duct> hyDuct, Connector fiConn, ref int connType)
        {
            connType = -1;
            XYZ ductDir = hyDuct.StartConnector.Origin.Subtract(hyDuct.EndConnector.Origin).Normalize();
            XYZ connDir = fiConn.CoordinateSystem.BasisZ;
            double tolerance = 0.0001;

            // A connector pointing either way along the duct axis gives 11.
            if (connDir.IsAlmostEqualTo(ductDir, tolerance) || connDir.IsAlmostEqualTo(-1 * ductDir, tolerance))
            {
                connType = 11;
                return true;
            }

            XYZ zAxis = new XYZ(0, 0, 1);
            // Code 33 needs the connector to point straight up and its origin to sit below the
            // duct's start point.
            if (connDir.IsAlmostEqualTo(zAxis, tolerance) && fiConn.Origin.Z < hyDuct.StartConnector.Origin.Z)
            {
                connType = 33;
                return true;
            }

            // A cross product along Z means the connector direction and duct axis both lie in a
            // horizontal plane. Example: connector (0,1,0) and axis (1,0,0) give (0,0,-1), so the
            // code is 22.
            XYZ normal = connDir.CrossProduct(ductDir).Normalize();
            if (normal.IsAlmostEqualTo(zAxis, tolerance) || normal.IsAlmostEqualTo(-1 * zAxis, tolerance))
            {
                connType = 22;
                return true;
            }

            return false;
        }
        #endregion

        #region 放置附件
        /// <summary>
        /// 两风管均可更改的情况下放置附件
        /// </summary>
        public FamilyInstance NewElbowFitting(IList<Duct> ducts, IList<XYZ> xyzs, FamilySymbol fs)
        {
            FamilyInstance newELB = null;
            FamilyInstance temp_FamilyInstance = null;
            Document doc = null;

            try
            {
                // Throws when fewer than two ducts or points are given; only the first two are
                // used, pairing duct i with point i.
                if (ducts.Count < 2 || xyzs.Count < 2)
                {
                    throw new ArgumentNullException("风管数量不足", "方法：NewElbowFitting");
                }
                doc = ducts[0].Document;
                HYPiping<Duct> InsA = new HYPiping<Duct>(ducts[0], xyzs[0]);
                HYPiping<Duct> InsB = new HYPiping<Duct>(ducts[1], xyzs[1]);

                UnifiedModified.ActivateFamilySymbol(fs);

                // The instance at the origin exists only so its connector shape can be compared
                // with both ducts; the finally block deletes it whether placement succeeds or
                // throws.
                temp_FamilyInstance = doc.Create.NewFamilyInstance(new XYZ(0, 0, 0), fs, StructuralType.NonStructural);
                doc.Regenerate();

                ConnectHelper helper = new ConnectHelper();
                Connector tempConn = helper.GetHYElementConnector(temp_FamilyInstance);

                if (InsA.StartConnector.Connector.Shape != tempConn.Shape || InsB.StartConnector.Connector.Shape != tempConn.Shape)
                {
                    throw new Exception("选中的两风管与当前载入的弯头尺寸类型不同，请先重置尺寸类型在进行放置！");
                }

                InsA.ChangeFirstElbow(fs);
                InsB.ChangeFirstElbow(fs);

                // When the ducts do not intersect, no elbow is created and null is returned
                // without an error.
                XYZ intersectionPoint = InsA.IntersectionPoint(InsB.Piping, true);

                if (intersectionPoint != null)
                {
                    Connector ConnA = InsA.GetCloseConnector(intersectionPoint, false);
                    Connector ConnB = InsB.GetCloseConnector(intersectionPoint, false);
                    // Both ends nearest the intersection must exist and be free, otherwise an
                    // exception is thrown.
                    if (ConnA != null && ConnB != null && !(ConnA).IsConnected && !(ConnB).IsConnected)
                    {
                        newELB = doc.Create.NewElbowFitting(ConnA, ConnB);
                    }
                    else
                    {
                        throw new Exception("出现错误！");
                    }
                }

                return newELB;
            }
            catch (Exception ex)
            {
                newELB = null;
                throw ex;
            }
            finally
            {
                if (temp_FamilyInstance != null)
                {
                    doc.DeleteElement(temp_FamilyInstance);
                }
            }
        }

        /// <summary>
        /// 两风管均可更改的情况下放置附件
        /// </summary>
        public FamilyInstance NewElbowFitting(IList<Duct> ducts, IList<XYZ> xyzs, FamilySymbol fs, ref string connMSG)
        {
            FamilyInstance newELB = null;
            FamilyInstance temp_FamilyInstance = null;
            Document doc = null;

            try
            {
                // Exactly two ducts and two points are required; each rejection below sets connMSG
                // and returns null.
                if (ducts.Count != 2 || xyzs.Count != 2)
                {
                    connMSG = "选择的风管数量不是两个!";
                    return newELB;
                }
                doc = ducts[0].Document;
                HYPiping<Duct> InsA = new HYPiping<Duct>(ducts[0], xyzs[0]);
                HYPiping<Duct> InsB = new HYPiping<Duct>(ducts[1], xyzs[1]);

                #region 判断ID是否相同
                if (InsA.Piping.UniqueId.Equals(InsB.Piping.UniqueId))
                {
                    connMSG = "选择的风管ID相同!";
                    return newELB;
                }
                #endregion

                #region 判断元素是否在同一条线上
                if (InsA.IsParallel(InsB.Piping))
                {
                    connMSG = "选择的风管在同一条线上，无法打断!";
                    return newELB;
                }
                #endregion

                // A null symbol skips fitting placement and hands the ducts to NewSomeConnect; the
                // caller gets null with connMSG unchanged.
                if (fs == null)
                {
                    NewSomeConnect(ducts);
                    return null;
                }

                UnifiedModified.ActivateFamilySymbol(fs);

                temp_FamilyInstance = doc.Create.NewFamilyInstance(new XYZ(0, 0, 0), fs, StructuralType.NonStructural);
                doc.Regenerate();

                ConnectHelper helper = new ConnectHelper();
                Connector tempConn = helper.GetHYElementConnector(temp_FamilyInstance);

                // With no finally block here, the temporary instance is deleted on both paths,
                // before ChangeFirstElbow runs.
                if (InsA.StartConnector.Connector.Shape != tempConn.Shape || InsB.StartConnector.Connector.Shape != tempConn.Shape)
                {
                    connMSG = "选中的两风管与当前载入的弯头尺寸类型不同，请先重置尺寸类型在进行放置！";

                    if (temp_FamilyInstance != null)
                    {
                        doc.DeleteElement(temp_FamilyInstance);
                    }
                    return newELB;
                }

                if (temp_FamilyInstance != null)
                {
                    doc.DeleteElement(temp_FamilyInstance);
                }

                bool firstFlagA = InsA.ChangeFirstElbow(fs);
                bool firstFlagB = InsB.ChangeFirstElbow(fs);

                if (!firstFlagA || !firstFlagB)
                {
                    connMSG = "类型更改失败，无法打断！";
                    return newELB;
                }

                XYZ intersectionPoint = InsA.IntersectionPoint(InsB.Piping, true);

                if (intersectionPoint == null)
                {
                    connMSG = "两风管不相交，无法打断，请衍伸风管后重试！";
                    return newELB;
                }

                // Unlike the first overload, the end is chosen with the matching pick point from
                // xyzs rather than by distance to the intersection alone.
                Connector ConnA = FindClosestConnector(intersectionPoint, xyzs[0], InsA);
                Connector ConnB = FindClosestConnector(intersectionPoint, xyzs[1], InsB);

                if (ConnA == null || ConnB == null)
                {
                    connMSG = "选择的风管无法打断，请确认后重试！";
                    return newELB;
                }

                if (ConnA.IsConnected || ConnB.IsConnected)
                {
                    connMSG = "风管已经连接，无法打断!";
                    return newELB;
                }

                // 获取两个连接件的基础平面的法向量之间的夹角
                double ang = ConnA.CoordinateSystem.BasisZ.AngleTo(ConnB.CoordinateSystem.BasisZ) * 180 / Math.PI;

                // ang is the angle between the connector directions in degrees; only values from
                // 89.5 up to below 178 pass, such as 90 for perpendicular ducts.
                if (ang < 89.5 || ang >= 178)
                {
                    connMSG = "两风管在同一平面上，无法打断";
                    return newELB;
                }

                newELB = doc.Create.NewElbowFitting(ConnA, ConnB);

                return newELB;
            }
            catch (Exception ex)
            {
                // Any exception is swallowed: a message box is shown and null is returned, so
                // connMSG may stay empty.
                ex.ToString();
                HYMessageBox.Show("出现错误，如果连接失败，可能右键使用<连接所有，直接风管打断>重试");
                return null;
            }
        }

        private XYZ SetElevation(XYZ xyz, double z)
        {
            // Returns a new point with only Z replaced; used below to flatten points onto Z = 0.
            return new XYZ(xyz.X, xyz.Y, z);
        }

        private Connector FindClosestConnector(XYZ inter, XYZ Point, HYPiping<Duct> hyduct)
        {
            // Works in plan: the duct ends and the intersection are flattened to Z = 0 before
            // comparing directions.
            XYZ start1 = SetElevation(hyduct.StartConnector.Origin, 0);  // 起点投影
            XYZ end1 = SetElevation(hyduct.EndConnector.Origin, 0); // 终点投影
            XYZ inter1 = SetElevation(inter, 0);  // 交点投影

            HYLine l1 = new HYLine(Line.CreateBound(start1, end1));
            XYZ PointDefaultResult1 = l1.GetProject(Point);

            XYZ defaultV1 = (SetElevation(PointDefaultResult1, 0) - SetElevation(inter, 0)).Normalize();

            bool flag2 = l1.IsPointOnLine(SetElevation(inter, 0));

            XYZ projectA = (start1 - inter1).Normalize();
            XYZ projectB = (end1 - inter1).Normalize();

            Connector ConnStart = (hyduct).StartConnector.Connector;
            Connector ConnEnd = (hyduct).EndConnector.Connector;

            // When the flattened intersection is off the flattened duct segment, the end nearer
            // the intersection is returned.
            if (!flag2)
            {
                return (hyduct).GetCloseConnector(inter, false);
            }
            // Otherwise the pick point's projection decides: if the direction from the
            // intersection to it matches the direction to the start, the end connector is
            // returned. Example: start (0,0), end (10,0), intersection (4,0), pick (2,0) gives
            // both directions (-1,0), so the end connector is used.
            if (projectA.DistanceTo(defaultV1) < 0.001)
            {
                return (hyduct).EndConnector.Connector;
            }
            return (hyduct).StartConnector.Connector;
        }

        private bool IsCenteredOnGlobalPoint(HYPiping<Duct> hyduct)
        {
            // A duct with no GlobalPoint counts as centred.
            XYZ intersectionPoint = hyduct.GlobalPoint;

            if (intersectionPoint == null)
            {
                return true;
            }

            double distA = hyduct.StartConnector.Origin.DistanceTo(intersectionPoint);
            double distB = hyduct.EndConnector.Origin.DistanceTo(intersectionPoint);

            // Both ends must be equally far from the point within 0.00984251968503937; distances
            // 5.0 and 5.005 pass.
            if (Math.Abs(distA - distB) < 0.00984251968503937)
            {
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// 通过打断，放置附件
        /// </summary>
        public void NewDuctAccessory(List<HYPiping<Duct>> lldu, XYZ intersectionPoint, ICollection<ElementId> fi, Document doc)
        {
            // Throws on fewer than two ducts; only the first two are joined.
            if (lldu.Count < 2)
            {
                throw new ArgumentNullException("风管数量不足");
            }

            HYPiping<Duct> ductA = lldu[0];
            HYPiping<Duct> ductB = lldu[1];

            ConnectHelper hc = new ConnectHelper();

            // Each duct contributes the end nearer the intersection point.
            Connector ductConnectnerA = ductA.GetCloseConnector(intersectionPoint, false);
            Connector ductConnectnerB = ductB.GetCloseConnector(intersectionPoint, false);

            ConnectorSetIterator ConnectorSetIt = null;

            IList<Connector> lConnectors = new List<Connector>();
            // Gathers unconnected HVAC connectors from the given instances without duplicates;
            // each id must resolve to a FamilyInstance, since the cast result is dereferenced
            // directly.
            if (fi.Count > 0)
            {
                foreach (var cc in fi)
                {
                    ConnectorSetIt = (doc.GetElementById(cc) as FamilyInstance).MEPModel.ConnectorManager.Connectors.ForwardIterator();
                    int nnn = 0;
                    while (ConnectorSetIt.MoveNext())
                    {
                        nnn++;
                        Connector familyInsanceConnectors = ConnectorSetIt.Current as Connector;
                        if (familyInsanceConnectors != null)
                        {
                            if (!familyInsanceConnectors.IsConnected && !lConnectors.Contains(familyInsanceConnectors) && familyInsanceConnectors.Domain == Domain.DomainHvac)
                            {
                                lConnectors.Add(familyInsanceConnectors);
                            }
                        }
                        // Stops reading an instance after its eleventh connector has been
                        // examined.
                        if (nnn > 10) break;
                    }
                }
            }

            // Each duct end is matched to the collected connector whose origin is nearest its own.
            Connector newConnnA = getthenearstConnector(ductConnectnerA, lConnectors);   //提取出连接件中距离型类元素最近的连接件
            Connector newConnnB = getthenearstConnector(ductConnectnerB, lConnectors);   //提取出连接件中距离型类元素最近的连接件

            XYZ vecP = null;
            // vecP, the direction from B's connector to A's, is taken before connecting, from the
            // original connector positions.
            vecP = (ductConnectnerA.Origin - ductConnectnerB.Origin).Normalize();
            ductConnectnerA.ConnectTo(newConnnA);
            doc.Regenerate();
            ductConnectnerB.ConnectTo(newConnnB);
            doc.Regenerate();

            #region 错位
            // Each duct is moved 1e-6 along vecP and straight back, so its net position is
            // unchanged; the moves run after both connections and end with one regeneration.
            ElementTransformUtils.MoveElement(doc, ductA.Piping.Id, vecP * (1 * Math.Pow(10, -6)));
            ElementTransformUtils.MoveElement(doc, ductA.Piping.Id, (-1) * vecP * (1 * Math.Pow(10, -6)));
            ElementTransformUtils.MoveElement(doc, ductB.Piping.Id, vecP * (1 * Math.Pow(10, -6)));
            ElementTransformUtils.MoveElement(doc, ductB.Piping.Id, (-1) * vecP * (1 * Math.Pow(10, -6)));
            doc.Regenerate();
            #endregion
        }

        public Connector getthenearstConnector(Connector conn, IList<Connector> list)
        {
            List<double> ldb = new List<double>();
            foreach (Connector item in list)
            {
                ldb.Add(conn.Origin.DistanceTo(item.Origin));
            }
            // Picks the first index holding the minimum distance, so ties go to the earliest
            // connector; an empty list makes Min throw.
            int idx = ldb.FindIndex(x => x.Equals(ldb.Min()));
            return list.ElementAt(idx);
        }

        /// <summary>
        /// 两风管均可更改的情况下放置附件
        /// </summary>
        public bool NewTransitionFitting(IList<Duct> ducts)
        {
            bool flag = false;

            try
            {
                if (ducts.Count < 2)
                {
                    throw new ArgumentNullException("风管数量不足", "方法：NewTransitionFitting");
                }

                Document doc = ducts[0].Document;
                HYPiping<Duct> InsA = new HYPiping<Duct>(ducts[0]);

                HYPiping<Duct> InsB = new HYPiping<Duct>(ducts[1]);
                IList<Connector> conns = new List<Connector>();
                // GetAppropriateConnector supplies the pair to join; a fitting is made only when
                // two non-null, unconnected connectors come back, otherwise false is returned.
                conns = InsA.GetAppropriateConnector(ducts[1]);
                if (conns.Count > 1 && conns[0] != null && conns[1] != null && !conns[0].IsConnected && !conns[1].IsConnected)
                {
                    doc.Create.NewTransitionFitting(conns[0], conns[1]);
                    flag = true;
                }
                doc.Regenerate();

                return flag;
            }
            catch (Exception)
            {
                // Every failure, including the count check above, reaches the caller as the same
                // generic exception.
                flag = false;
                throw new Exception("出现错误！");
            }

        }

        /// <summary>
        /// 两风管均可更改的情况下放置附件
        /// </summary>
        public FamilyInstance NewTransitionFitting(IList<Duct> ducts, bool resultFlag, FamilySymbol fs)
        {
            FamilyInstance newELB = null;

            try
            {
                if (ducts.Count < 2)
                {
                    throw new ArgumentNullException("风管数量不足", "方法：NewTransitionFitting");
                }

                Document doc = ducts[0].Document;
                HYPiping<Duct> InsA = new HYPiping<Duct>(ducts[0]);
                HYPiping<Duct> InsB = new HYPiping<Duct>(ducts[1]);

                // Same-shaped ducts call ChangeFirstTransition, differing shapes ChangeFirstTYDF,
                // both with the same symbol; their return values are not checked here.
                if (InsA.Shape == InsB.Shape)
                {
                    InsA.ChangeFirstTransition(fs);
                    InsB.ChangeFirstTransition(fs);
                }
                else
                {
                    InsA.ChangeFirstTYDF(fs);
                    InsB.ChangeFirstTYDF(fs);
                }

                doc.Regenerate();
                IList<Connector> conns = new List<Connector>();
                conns = InsA.GetAppropriateConnector(ducts[1]);

                // Fewer than two connectors throws the type text; a missing or already connected
                // one throws the generic text.
                if (conns.Count > 1)
                {
                    if (conns[0] != null && conns[1] != null && !conns[0].IsConnected && !conns[1].IsConnected)
                    {
                        newELB = doc.Create.NewTransitionFitting(conns[0], conns[1]);
                    }
                    else
                    {
                        throw new Exception("出现错误！");
                    }
                }
                else
                {
                    throw new Exception("风管无法连接，请检查风管类型！");
                }
                return newELB;
            }
            catch (Exception e)
            {
                newELB = null;
                throw e;
            }



        }

        /// <summary>
        /// 两风管均可更改的情况下放置附件
        /// </summary>
        public FamilyInstance NewTransitionFitting(IList<Duct> ducts, bool resultFlag, FamilySymbol fs, ref string connMSG)
        {
            FamilyInstance newELB = null;

            try
            {
                // Exactly two ducts are required; each rejection below sets connMSG and returns
                // null.
                if (ducts.Count != 2)
                {
                    connMSG = "选择的风管数量不是两个!";
                    return newELB;
                }

                Document doc = ducts[0].Document;
                HYPiping<Duct> InsA = new HYPiping<Duct>(ducts[0]);
                HYPiping<Duct> InsB = new HYPiping<Duct>(ducts[1]);

                #region 判断ID是否相同
                if (InsA.Piping.UniqueId.Equals(InsB.Piping.UniqueId))
                {
                    connMSG = "选择的风管ID相同!";
                    return newELB;
                }
                #endregion

                // A null symbol hands the ducts to NewSomeConnect and returns null with connMSG
                // unchanged.
                if (fs == null)
                {
                    NewSomeConnect(ducts);
                    return null;
                }

                bool changeA = false;
                bool changeB = false;

                if (InsA.Shape == InsB.Shape)
                {
                    changeA = InsA.ChangeFirstTransition(fs);
                    changeB = InsB.ChangeFirstTransition(fs);
                }
                else
                {
                    changeA = InsA.ChangeFirstTYDF(fs);
                    changeB = InsB.ChangeFirstTYDF(fs);
                }

                // If either type change reports failure, no fitting is attempted.
                if (!changeA || !changeB)
                {
                    connMSG = "类型更改失败，无法打断！";
                    return newELB;
                }

                doc.Regenerate();

                // Ducts failing IsXYParallel are rejected before any connectors are sought.
                if (!InsA.IsXYParallel(ducts[1]))
                {
                    connMSG = "风管类型或尺寸不同!";
                    return null;
                }
                
                IList<Connector> conns = new List<Connector>();
                conns = InsA.GetAppropriateConnector(ducts[1]);

                // Requires exactly two non-null connectors from GetAppropriateConnector.
                if (conns.Count != 2 || conns[0] == null || conns[1] == null)
                {
                    connMSG = "两风管无法连接!";
                    return null;
                }

                if (conns[0].IsConnected || conns[1].IsConnected)
                {
                    connMSG = "风管已经连接，无法打断!";
                    return null;
                }

                newELB = doc.Create.NewTransitionFitting(conns[0], conns[1]);
                return newELB;
            }
            catch (Exception e)
            {
                // Unlike the ref-message elbow overload, exceptions here are rethrown to the
                // caller rather than shown in a message box.
                newELB = null;
                throw e;
            }
        }
        #endregion
    }
}
