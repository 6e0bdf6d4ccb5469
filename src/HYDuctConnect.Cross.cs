/*
 * Creates four-way duct cross fittings for HYDuctConnect and provides the sizing, ordering and
 * geometry helpers used with them. Both NewCrossFitting overloads follow the same steps. They
 * place a temporary instance of the fitting type to compare connector shapes, prepare each duct
 * with ChangeFirstCross, and find where duct 1 meets duct 3. They split a duct that supplies both
 * sides of a run, then call Revit's NewCrossFitting inside a SubTransaction that is rolled back if
 * it is not committed. The first overload throws on failure; the second writes a localized message
 * into connMSG and returns null. Both need an open Revit transaction, as SubTransaction and
 * element creation require one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using WelviVio.Revit;

namespace WelviVio.HVAC {

    public partial class HYDuctConnect
    {

        /// <summary>
        /// 根据所连接的风管，自动将多通管件的连接件修改成相应的大小
        /// </summary>
        /// <param name="fi">多通管件</param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected void ResizeFitting(FamilyInstance fi)
        {
            // A null fitting, or one without an MEPModel, is left unchanged. Otherwise two passes
            // run over the same connectors: the first decides which orientation most connected
            // ducts use, and the second resizes each mismatched connector to that orientation.
            if (fi != null && fi.MEPModel != null)
            {
                // iRoundConnCount_PI counts rectangular connectors whose connected partner has the
                // same width and height. iRectConnCount_HL counts those whose partner has them
                // swapped. A square connector that matches its partner adds to both counters.
                int iRoundConnCount_PI = 0;
                int iRectConnCount_HL = 0;
                foreach (Connector connWait in fi.MEPModel.ConnectorManager.Connectors)
                {
                    Connector connInstance = RevitElementExtension.GetConnectedConnector(connWait);
                    // Round and other non-rectangular connectors are skipped in both passes.
                    if (connWait.Shape == ConnectorProfileType.Rectangular)
                    {
                        if ((connInstance.Width == connWait.Width) && (connInstance.Height == connWait.Height))
                        {
                            iRoundConnCount_PI++;
                        }
                        if ((connInstance.Width == connWait.Height) && (connInstance.Height == connWait.Width))
                        {
                            iRectConnCount_HL++;
                        }
                    }
                }
                // The majority orientation is applied to every rectangular connector. If the two
                // counts are equal, neither branch runs and nothing is resized. Example: three
                // connectors match as they are and one matches swapped, so 3 > 1 and mismatched
                // connectors copy their partner's width and height directly.
                foreach (Connector connWait in fi.MEPModel.ConnectorManager.Connectors)
                {
                    Connector connInstance = RevitElementExtension.GetConnectedConnector(connWait);
                    if (connWait.Shape == ConnectorProfileType.Rectangular)
                    {
                        if (iRoundConnCount_PI > iRectConnCount_HL)
                        {
                            // Both dimensions must differ. A connector where only the width or
                            // only the height differs from its partner keeps its size.
                            if ((connInstance.Width != connWait.Width) && (connInstance.Height != connWait.Height))
                            {
                                connWait.Width = connInstance.Width;
                                connWait.Height = connInstance.Height;
                            }
                        }
                        else if (iRectConnCount_HL > iRoundConnCount_PI)
                        {
                            // In swapped mode the partner's height becomes the width and its width
                            // becomes the height. Again this happens only when both values differ
                            // from the swapped pair.
                            if ((connInstance.Width != connWait.Height) && (connInstance.Height != connWait.Width))
                            {
                                connWait.Width = connInstance.Height;
                                connWait.Height = connInstance.Width;
                            }
                        }
                    }
                }//foreach (Connector connWait in fi.MEPModel.ConnectorManager.Connectors)
            }//if (fi != null && fi.MEPModel != null)
        }

        /// <summary>
        /// 创建多通
        /// </summary>
        /// <param name="ducts">需要连接的风管</param>
        /// <param name="xyzs">连接点坐标</param>
        /// <param name="fs">多通管件类型</param>
        /// <returns>多通管件实例</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public FamilyInstance NewCrossFitting(IList<Duct> ducts, IList<XYZ> xyzs, FamilySymbol fs)
        {
            FamilyInstance rValue = null;
            SubTransaction tran = null;
            FamilyInstance fiNew = null;
            Document doc = null;

            try
            {
                // Fewer than four ducts throws. More than four are accepted, but only ducts[0..3]
                // and xyzs[0..3] are read, so xyzs needs at least four points.
                if (ducts.Count < 4)
                {
                    throw new ArgumentNullException(XDictionaryHelper.GetMessageByResContext("Helper.IDefines.String.Combine", OnBankData.LanguageName) + "NewCrossFitting", XDictionaryHelper.GetMessageByResContext("Helper.IDefines.String.ConnNumLack", OnBankData.LanguageName));
                }

                doc = ducts[0].Document;

                // Each duct is paired with its pick point. Ducts 1 and 2 form one run and ducts 3
                // and 4 form the crossing run, which matches the connector order passed to
                // NewCrossFitting further down.
                HYPiping<Duct> hypipe1 = new HYPiping<Duct>(ducts[0], xyzs[0]);
                HYPiping<Duct> hypipe2 = new HYPiping<Duct>(ducts[1], xyzs[1]);
                HYPiping<Duct> hypipe3 = new HYPiping<Duct>(ducts[2], xyzs[2]);
                HYPiping<Duct> hypipe4 = new HYPiping<Duct>(ducts[3], xyzs[3]);
                HYPiping<Duct> hypipe5 = null;
                HYPiping<Duct> hypipe6 = null;

                // A probe instance of the fitting type is placed at the origin only to read its
                // connector shape. Regenerate makes its connectors available, and the finally
                // block deletes it.
                UnifiedModified.ActivateFamilySymbol(fs);
                fiNew = doc.Create.NewFamilyInstance(new XYZ(), fs, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                doc.Regenerate();

                Connector _Connector = new ConnectHelper().GetHYElementConnector(fiNew);
                // Every duct's start connector must have the same profile shape as the probe
                // connector. Otherwise the method throws before any duct is modified.
                if (hypipe1.StartConnector.Connector.Shape != _Connector.Shape || hypipe2.StartConnector.Connector.Shape != _Connector.Shape ||
                    hypipe3.StartConnector.Connector.Shape != _Connector.Shape || hypipe4.StartConnector.Connector.Shape != _Connector.Shape)
                {
                    throw new Exception(XDictionaryHelper.GetMessageByResContext("Helper.IDefines.HvacDuctConnect.NewCrossFitting_01", OnBankData.LanguageName));
                }

                // ChangeFirstCross receives the fitting type for each duct before the intersection
                // is computed. The document is then regenerated so later geometry reads see those
                // changes.
                hypipe1.ChangeFirstCross(fs);
                hypipe2.ChangeFirstCross(fs);
                hypipe3.ChangeFirstCross(fs);
                hypipe4.ChangeFirstCross(fs);

                doc.Regenerate();

                // Everything from the duct split to the fitting creation runs in this
                // subtransaction, so the finally block can undo it as one unit.
                tran = new SubTransaction(doc);
                tran.Start();

                // The point where duct 1 meets duct 3 is the cross centre. If no point is found,
                // the whole block is skipped, the subtransaction commits with nothing in it, and
                // null is returned without an error.
                XYZ intersectionPoint = hypipe1.IntersectionPoint(hypipe3.Piping, true);

                if (intersectionPoint != null)
                {
                    // When ducts 1 and 2 are the same element, that duct runs through the centre.
                    // It is split at the intersection, and the second piece becomes the far side
                    // of the run, keeping xyzs[1] as its point. A separate duct 2 is used only
                    // when it is collinear with or parallel to duct 1; otherwise hypipe5 stays
                    // null.
                    if (hypipe1.Piping.UniqueId == hypipe2.Piping.UniqueId)
                    {
                        List<Duct> ductsBranch = new List<Duct>();
                        ductsBranch.AddRange(hypipe1.Separate(intersectionPoint));
                        Duct ductSeparateBranch2 = ductsBranch[1];
                        hypipe5 = new HYPiping<Duct>(ductSeparateBranch2, xyzs[1]);
                    }
                    else if (hypipe1.IsPipingOnLine(hypipe2.Piping) || hypipe1.IsParallel(hypipe2.Piping))
                    {
                        hypipe5 = new HYPiping<Duct>(hypipe2.Piping, xyzs[1]);
                    }

                    // The crossing run is built the same way from ducts 3 and 4, giving hypipe6.
                    if (hypipe3.Piping.UniqueId == hypipe4.Piping.UniqueId)
                    {
                        List<Duct> ductsBranch = new List<Duct>();
                        ductsBranch.AddRange(hypipe3.Separate(intersectionPoint));
                        Duct ductSeparateBranch2 = ductsBranch[1];
                        hypipe6 = new HYPiping<Duct>(ductSeparateBranch2, xyzs[3]);
                    }
                    else if (hypipe3.IsPipingOnLine(hypipe4.Piping) || hypipe3.IsParallel(hypipe4.Piping))
                    {
                        hypipe6 = new HYPiping<Duct>(hypipe4.Piping, xyzs[3]);
                    }

                    if (hypipe5 != null && hypipe6 != null)
                    {
                        // For each of the four run ends, the connector closest to the centre is
                        // taken. All four must exist and be unconnected, because Revit's
                        // NewCrossFitting joins conn1 with conn2 on one run and conn3 with conn4
                        // on the other.
                        Connector conn1 = hypipe1.GetCloseConnector(intersectionPoint, false);
                        Connector conn2 = hypipe5.GetCloseConnector(intersectionPoint, false);
                        Connector conn3 = hypipe3.GetCloseConnector(intersectionPoint, false);
                        Connector conn4 = hypipe6.GetCloseConnector(intersectionPoint, false);
                        if (conn1 != null && !conn1.IsConnected && conn2 != null && !conn2.IsConnected && conn3 != null && !conn3.IsConnected && conn4 != null && !conn4.IsConnected)
                        {
                            rValue = doc.Create.NewCrossFitting(conn1, conn2, conn3, conn4);
                        }
                        else
                        {
                            throw new Exception(XDictionaryHelper.GetMessageByResContext("Helper.IDefines.HvacDuctConnect.NewCrossFitting_02", OnBankData.LanguageName));
                        }
                    }
                    else
                    {
                        throw new Exception(XDictionaryHelper.GetMessageByResContext("Helper.IDefines.Pipe.NothingGetFormLine", OnBankData.LanguageName));
                    }
                }//if (intersectionPoint != null)

                tran.Commit();
            }
            catch (Exception ex)
            {
                // The exception is passed on to the caller, and the finally block still runs its
                // cleanup.
                rValue = null;
                throw ex;
            }
            finally
            {
                // Rolling back an uncommitted subtransaction undoes the splits and the fitting
                // after any failure. The probe is deleted after the rollback, which would
                // otherwise restore it.
                if (tran != null && TransactionStatus.Committed != tran.GetStatus())
                {
                    tran.RollBack();
                }
                if (fiNew != null)
                {
                    doc.DeleteElement(fiNew);
                }
            }

            return rValue;
        }

        /// <summary>
        /// 创建多通
        /// </summary>
        /// <param name="ducts">需要连接的风管</param>
        /// <param name="xyzs">连接点坐标</param>
        /// <param name="fs">多通管件类型</param>
        /// <param name="connMSG">连接信息</param>
        /// <returns>多通管件实例</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public FamilyInstance NewCrossFitting(IList<Duct> ducts, IList<XYZ> xyzs, FamilySymbol fs, ref string connMSG)
        {
            FamilyInstance rValue = null;
            SubTransaction tran = null;
            FamilyInstance fiNew = null;
            Document doc = null;

            try
            {
                // Only exactly four ducts are processed. Any other count sets connMSG and returns
                // null without touching the document. Checks below report through connMSG and a
                // null result, but exceptions thrown by the calls still reach the caller.
                if (ducts.Count == 4)
                {
                    doc = ducts[0].Document;

                    HYPiping<Duct> hypipe1 = new HYPiping<Duct>(ducts[0], xyzs[0]);
                    HYPiping<Duct> hypipe2 = new HYPiping<Duct>(ducts[1], xyzs[1]);
                    HYPiping<Duct> hypipe3 = new HYPiping<Duct>(ducts[2], xyzs[2]);
                    HYPiping<Duct> hypipe4 = new HYPiping<Duct>(ducts[3], xyzs[3]);
                    HYPiping<Duct> hypipe5 = null;
                    HYPiping<Duct> hypipe6 = null;

                    UnifiedModified.ActivateFamilySymbol(fs);
                    fiNew = doc.Create.NewFamilyInstance(new XYZ(), fs, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                    doc.Regenerate();

                    Connector _Connector = new ConnectHelper().GetHYElementConnector(fiNew);
                    if (hypipe1.StartConnector.Connector.Shape != _Connector.Shape || hypipe2.StartConnector.Connector.Shape != _Connector.Shape ||
                        hypipe3.StartConnector.Connector.Shape != _Connector.Shape || hypipe4.StartConnector.Connector.Shape != _Connector.Shape)
                    {
                        // This overload has no probe cleanup in finally, so the probe is deleted
                        // here before returning on a shape mismatch.
                        connMSG = XDictionaryHelper.GetMessageByResContext("Helper.IDefines.HvacDuctConnect.NewCrossFitting_01", OnBankData.LanguageName);
                        if (fiNew != null)
                        {
                            doc.DeleteElement(fiNew);
                        }

                        return null;
                    }

                    // When the shapes match, the probe is deleted right away, before any duct is
                    // changed.
                    if (fiNew != null)
                    {
                        doc.DeleteElement(fiNew);
                    }

                    bool blnHyCon1 = false;
                    bool blnHyCon2 = false;
                    bool blnHyCon3 = false;
                    bool blnHyCon4 = false;

                    blnHyCon1 = hypipe1.ChangeFirstCross(fs);
                    blnHyCon2 = hypipe2.ChangeFirstCross(fs);
                    blnHyCon3 = hypipe3.ChangeFirstCross(fs);
                    blnHyCon4 = hypipe4.ChangeFirstCross(fs);

                    // If any ChangeFirstCross call returns false, the method stops before the
                    // subtransaction starts. Changes made by the calls that succeeded stay in the
                    // caller's transaction.
                    if (!blnHyCon1 || !blnHyCon2 || !blnHyCon3 || !blnHyCon4)
                    {
                        connMSG = XDictionaryHelper.GetMessageByResContext("Helper.IDefines.HvacDuctConnect.NewCrossFitting_05", OnBankData.LanguageName);
                        return null;
                    }

                    doc.Regenerate();

                    tran = new SubTransaction(doc);
                    tran.Start();

                    XYZ intersectionPoint = hypipe1.IntersectionPoint(hypipe3.Piping, true);

                    // From this point every early return leaves the subtransaction started but
                    // uncommitted. The finally block then rolls back any split made before null is
                    // returned.
                    if (intersectionPoint == null)
                    {
                        connMSG = XDictionaryHelper.GetMessageByResContext("Helper.IDefines.HvacDuctConnect.NewCrossFitting_06", OnBankData.LanguageName);
                        return null;
                    }

                    if (hypipe1.Piping.UniqueId == hypipe2.Piping.UniqueId)
                    {
                        List<Duct> ductsBranch = new List<Duct>();
                        ductsBranch.AddRange(hypipe1.Separate(intersectionPoint));
                        Duct ductSeparateBranch2 = ductsBranch[1];
                        hypipe5 = new HYPiping<Duct>(ductSeparateBranch2, xyzs[1]);
                    }
                    else if (hypipe1.IsPipingOnLine(hypipe2.Piping) || hypipe1.IsParallel(hypipe2.Piping))
                    {
                        hypipe5 = new HYPiping<Duct>(hypipe2.Piping, xyzs[1]);
                    }

                    // Message 07 reports that duct 2 is neither the same element as duct 1 nor
                    // collinear with or parallel to it.
                    if (hypipe5 == null)
                    {
                        connMSG = XDictionaryHelper.GetMessageByResContext("Helper.IDefines.HvacDuctConnect.NewCrossFitting_07", OnBankData.LanguageName);
                        return null;
                    }

                    if (hypipe3.Piping.UniqueId == hypipe4.Piping.UniqueId)
                    {
                        List<Duct> ductsBranch = new List<Duct>();
                        ductsBranch.AddRange(hypipe3.Separate(intersectionPoint));
                        Duct ductSeparateBranch2 = ductsBranch[1];
                        hypipe6 = new HYPiping<Duct>(ductSeparateBranch2, xyzs[3]);
                    }
                    else if (hypipe3.IsPipingOnLine(hypipe4.Piping) || hypipe3.IsParallel(hypipe4.Piping))
                    {
                        hypipe6 = new HYPiping<Duct>(hypipe4.Piping, xyzs[3]);
                    }

                    if (hypipe6 == null)
                    {
                        connMSG = XDictionaryHelper.GetMessageByResContext("Helper.IDefines.HvacDuctConnect.NewCrossFitting_08", OnBankData.LanguageName);
                        return null;
                    }

                    Connector conn1 = hypipe1.GetCloseConnector(intersectionPoint, false);
                    Connector conn2 = hypipe5.GetCloseConnector(intersectionPoint, false);
                    Connector conn3 = hypipe3.GetCloseConnector(intersectionPoint, false);
                    Connector conn4 = hypipe6.GetCloseConnector(intersectionPoint, false);

                    // Message 08 is also used when a run end has no connector near the centre.
                    if (conn1 == null || conn2 == null || conn3 == null || conn4 == null)
                    {
                        connMSG = XDictionaryHelper.GetMessageByResContext("Helper.IDefines.HvacDuctConnect.NewCrossFitting_08", OnBankData.LanguageName);
                        return null;
                    }

                    // A connector that is already joined to something blocks the fitting, and this
                    // case gets its own message.
                    if (conn1.IsConnected || conn2.IsConnected || conn3.IsConnected || conn4.IsConnected)
                    {
                        connMSG = XDictionaryHelper.GetMessageByResContext("Helper.IDefines.Pipe.IsConnected", OnBankData.LanguageName);
                        return null;
                    }

                    rValue = doc.Create.NewCrossFitting(conn1, conn2, conn3, conn4);

                    tran.Commit();
                }
                else
                {
                    // The message is built from two localized resources with the method name
                    // placed between them.
                    connMSG = XDictionaryHelper.GetMessageByResContext("Helper.IDefines.String.Combine", OnBankData.LanguageName) + "NewCrossFitting" + XDictionaryHelper.GetMessageByResContext("Helper.IDefines.String.ConnNumLack", OnBankData.LanguageName);
                }
            }
            catch (Exception ex)
            {
                // The exception is rethrown, and the finally block rolls back an uncommitted
                // subtransaction.
                throw ex;
            }
            finally
            {
                if (tran != null && TransactionStatus.Committed != tran.GetStatus())
                {
                    tran.RollBack();
                }
            }

            return rValue;
        }

        /// <summary>
        /// 重新排序连接件的序号
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private List<Connector> SortConnectorsByDirection(List<Connector> conns, XYZ NewZdir)
        {
            // With no direction given, the same list instance is returned unsorted.
            if (NewZdir == null)
            {
                return conns;
            }

            // A new list is built. A connector facing opposite NewZdir goes to the front, one
            // facing along NewZdir goes right after it, and all others are appended in input
            // order. Example: BasisZ values X, Z, -Z, Y with NewZdir Z end up ordered as -Z, Z, X,
            // Y.
            List<Connector> rValue = new List<Connector>(4);

            foreach (Connector conn in conns)
            {
                if (conn.CoordinateSystem.BasisZ.IsAlmostEqualTo(-NewZdir))
                {
                    rValue.Insert(0, conn);
                }
                else if (conn.CoordinateSystem.BasisZ.IsAlmostEqualTo(NewZdir))
                {
                    // A connector along NewZdir is placed behind a head that already faces
                    // -NewZdir. Otherwise it becomes the new head.
                    if (rValue.Count > 0)
                    {
                        if (rValue[0].CoordinateSystem.BasisZ.IsAlmostEqualTo(-NewZdir))
                        {
                            rValue.Insert(1, conn);
                        }
                        else
                        {
                            rValue.Insert(0, conn);
                        }
                    }
                    else
                    {
                        rValue.Insert(0, conn);
                    }
                }
                else
                {
                    rValue.Add(conn);
                }
            }

            return rValue;
        }

        /// <summary>
        /// Returns whichever end of the curve is farther from TestXYZ, and the last end point on a
        /// tie. MEPCur must have a LocationCurve.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private XYZ GetNearestEndPoint(MEPCurve MEPCur, XYZ TestXYZ)
        {
            XYZ rValue = null;
            LocationCurve lc = MEPCur.Location as LocationCurve;
            XYZ FistPT = lc.Curve.GetEndPoint(0);
            XYZ LastPT = lc.Curve.GetEndPoint(1);
            double dFirst = TestXYZ.DistanceTo(FistPT);
            double dLast = TestXYZ.DistanceTo(LastPT);
            if (dFirst > dLast)
            {
                rValue = FistPT;
            }
            else
            {
                rValue = LastPT;
            }

            return rValue;
        }

        /// <summary>
        /// 计算垂直投影点
        /// </summary>
        /// <param name="ptTest">测试点</param>
        /// <param name="planeProj">垂直平面</param>
        /// <returns>测试点投影的空间点</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static XYZ CalcProjPointByPlane(
            XYZ ptTest,
            Plane planeProj)
        {
            // 计算三维点关于三维平面的镜像点
            Transform trsf = Transform.CreateReflection(planeProj);
            // Reflecting the point through the plane and averaging it with the original gives its
            // perpendicular foot on the plane. Example: plane z = 0 and point (1,2,3) reflect to
            // (1,2,-3), so the midpoint is (1,2,0).
            XYZ ptTrans = trsf.OfPoint(ptTest);
            // 计算镜像中点
            XYZ ptMidTrans = (ptTrans + ptTest) * 0.5;

            return ptMidTrans;
        }

        /// <summary>
        ///  与重新排序连接件的序号配合使用，返回false，则不需要调整主管与支管的连接，返回true，则需要调整主管与支管的连接
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool NeedsOffsetTransition(List<Duct> TestConns)
        {
            bool rValue = false;
            // When dAngle is below a right angle (π/2), no transition is needed and the method
            // returns false at once.
            if (dAngle < (Math.PI / 2))
            {
                return rValue;
            }

            // Only the first and last ducts in the list are compared. Rectangular ducts supply
            // width and height through GetMepWidthOrHeight(0) and (1), round ducts supply their
            // diameter, and any value that does not apply stays 0.
            HYPiping<Duct> hyFirstDuct1 = new HYPiping<Duct>(TestConns.First());
            double iFirstWidth1 = 0;
            if (hyFirstDuct1.IsRect())
            {
                iFirstWidth1 = hyFirstDuct1.GetMepWidthOrHeight(0);
            }
            double iFirstHeigth1 = 0;
            if (hyFirstDuct1.IsRect())
            {
                iFirstHeigth1 = hyFirstDuct1.GetMepWidthOrHeight(1);
            }
            double dFirstDiameter1 = 0;
            if (!hyFirstDuct1.IsRect())
            {
                dFirstDiameter1 = hyFirstDuct1.GetDiameter();
            }

            HYPiping<Duct> hyLastDuct1 = new HYPiping<Duct>(TestConns.Last());
            double iLastWidth1 = 0;
            if (hyLastDuct1.IsRect())
            {
                iLastWidth1 = hyLastDuct1.GetMepWidthOrHeight(0);
            }
            double iLastHeigth1 = 0;
            if (hyLastDuct1.IsRect())
            {
                iLastHeigth1 = hyLastDuct1.GetMepWidthOrHeight(1);
            }
            double dLastDiameter1 = 0;
            if (!hyLastDuct1.IsRect())
            {
                dLastDiameter1 = hyLastDuct1.GetDiameter();
            }

            double iTestParatDis = 0;
            // The distance from the start of the last duct's curve to the point GetLineProject
            // gives for it on the first duct measures how far the last duct sits off the first
            // duct's line.
            XYZ lcOrigin = hyLastDuct1.GetLocationCurve().GetEndPoint(0);
            XYZ testParatXyz = hyFirstDuct1.GetLineProject(lcOrigin);
            iTestParatDis = lcOrigin.DistanceTo(testParatXyz);

            // The SortedSet sorts and removes duplicates, so Last() is the largest of the six
            // sizes. Because zeros are included, the result is never negative.
            double dMax1 = new SortedSet<double>() {iFirstWidth1, iFirstHeigth1, dFirstDiameter1, 
                iLastWidth1, iLastHeigth1,  dLastDiameter1}.Last();

            // Returns true only when the ducts differ in shape or any size and the offset is under
            // half the largest size. Example: 400×200 against 300×200 gives a maximum of 400, so
            // an offset of 150, which is below 200, returns true. Ducts of identical shape and
            // size return false at any offset.
            if (hyFirstDuct1.Shape != hyLastDuct1.Shape || iFirstWidth1 != iLastWidth1 || iFirstHeigth1 != iLastHeigth1 || dFirstDiameter1 != dLastDiameter1)
            {
                if (iTestParatDis < dMax1 / 2)
                {
                    rValue = true;
                }
            }

            return rValue;
        }

    }//public class HYDuctConnect

}//namespace WelviVio.HVAC
