/*
 * Builds a four-way duct fitting where two parallel running ducts meet two branch ducts, each
 * branch joining at an angle from 90 to 180 degrees against the running direction.
 * NewCrossFittingY checks the four picked ducts and points. When both running picks are on one
 * duct, it splits that duct at the intersection. It chooses a family name from listName by the
 * relation code between the running and system ducts, then places, orients and, if needed, mirrors
 * the instance inside a SubTransaction. Each outlet is joined to its duct either directly or
 * through a transition fitting. The transition is built from a short stub made by
 * CreateConnectingDuct and re-linked with GetFaceToConnector, and IsSameSizeAndShape decides which
 * path each outlet takes.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using WelviVio.ConnectionJudgmentPro;
using WelviVio.DataManage.DB;
using WelviVio.Revit;
using WelviVio.Revit.RevitExtension;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace WelviVio.HVAC
{
    public partial class HYDuctConnect
    {
        /// <summary>
        /// new风管左右，系统风管
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Autodesk.Revit.DB.FamilyInstance NewCrossFittingY(IList<Autodesk.Revit.DB.Mechanical.Duct> ducts, IList<XYZ> xyzs, List<string> listName, ref string connMSG)
        {
            // result and nullSymbol are both null and are returned interchangeably on every failed
            // check, with connMSG carrying the reason text.
            FamilyInstance result = null;
            SubTransaction subTransaction = null;
            FamilyInstance nullSymbol = null;
            Document doc = null;
            // The finally block below rolls back a started but uncommitted SubTransaction, so
            // every failed return and every exception after Start leaves no partial fitting.
            try
            {
                // The order of ducts is fixed: running, other running, system, other system. xyzs
                // is read in parallel, so it needs at least four entries as well.
                if (ducts.Count != 4)
                {
                    connMSG = ConnLang.ChadiansiSimpInd;
                    return result;
                }
                doc = ducts[0].Document;
                // Each HYPiping pairs a duct with the point picked on it, and GlobalPoint is
                // reused when the wrappers are rebuilt after a split.
                HYPiping<Duct> running_duct = new HYPiping<Duct>(ducts[0], xyzs[0]);
                HYPiping<Duct> running_other_duct = new HYPiping<Duct>(ducts[1], xyzs[1]);
                HYPiping<Duct> system_duct = new HYPiping<Duct>(ducts[2], xyzs[2]);
                HYPiping<Duct> system_other_duct = new HYPiping<Duct>(ducts[3], xyzs[3]);
                HYPiping<Duct> xFitting_running_duct = null;
                HYPiping<Duct> xFitting_system_duct = null;
                // These three Id checks reject any selection where a running pick and a system
                // pick name the same duct. Both running picks may name one duct, which leads to
                // the split below. Two system picks on one duct are rejected later.
                if (running_duct.Piping.Id.Equals(running_other_duct.Piping.Id) && running_duct.Piping.Id.Equals(system_duct.Piping.Id) && running_duct.Piping.Id.Equals(system_other_duct.Piping.Id))
                {
                    connMSG = ConnLang.ChadiansiSimpInd;
                    return nullSymbol;
                }
                if ((running_duct.Piping.Id.Equals(system_duct.Piping.Id) || running_duct.Piping.Id.Equals(system_other_duct.Piping.Id)))
                {
                    connMSG = ConnLang.ChadiansiSimpInd;
                    return nullSymbol;
                }
                if ((running_other_duct.Piping.Id.Equals(system_duct.Piping.Id) || running_other_duct.Piping.Id.Equals(system_other_duct.Piping.Id)))
                {
                    connMSG = ConnLang.ChadiansiSimpInd;
                    return nullSymbol;
                }
                // Connector origins give each duct's end points, and the centre lines are built
                // from these for the parallel and on-line tests.
                Autodesk.Revit.DB.XYZ global_base_point = running_duct.StartConnector.Origin;
                Autodesk.Revit.DB.XYZ global_end_point = running_duct.EndConnector.Origin;
                HYLine line_runningduct = new HYLine(global_base_point, global_end_point);
                Autodesk.Revit.DB.XYZ globalbase_otherrunningduct = running_other_duct.StartConnector.Origin;
                Autodesk.Revit.DB.XYZ globalend_otherrunningduct = running_other_duct.EndConnector.Origin;
                HYLine line_otherRunningDuct = new HYLine(globalbase_otherrunningduct, globalend_otherrunningduct);
                Autodesk.Revit.DB.XYZ globalbase_systemduct = system_duct.StartConnector.Origin;
                Autodesk.Revit.DB.XYZ globalend_systemduct = system_duct.EndConnector.Origin;
                HYLine linesystemduct = new HYLine(globalbase_systemduct, globalend_systemduct);
                Autodesk.Revit.DB.XYZ globalbase_othersystemduct = system_other_duct.StartConnector.Origin;
                Autodesk.Revit.DB.XYZ globalend_othersystemduct = system_other_duct.EndConnector.Origin;
                new HYLine(globalbase_othersystemduct, globalend_othersystemduct);
                // The two running ducts must be parallel within 0.0001, otherwise no straight
                // through-run exists and the method stops.
                if (!line_runningduct.IsParallel(line_otherRunningDuct.Line, 0.0001))
                {
                    connMSG = ConnLang.ChadiansiSimpInd;
                    return result;
                }
                // The two calls swap their argument pairs. The first result is then tested against
                // the running line and the second against the system line, and a null from either
                // call ends the method.
                Autodesk.Revit.DB.XYZ runningduct_center = HYRevitTools.GetDLineP(globalbase_systemduct, globalend_systemduct, global_base_point, global_end_point);
                Autodesk.Revit.DB.XYZ systemduct_center = HYRevitTools.GetDLineP(global_base_point, global_end_point, globalbase_systemduct, globalend_systemduct);
                if (runningduct_center == null || systemduct_center == null)
                {
                    connMSG = ConnLang.ChadiansiSimpInd;
                    return result;
                }
                // These flags record whether each computed point lies on its own duct's line. Only
                // is_runningconnection is read, and only in the split case.
                bool is_runningconnection = line_runningduct.IsPointOnLine(runningduct_center);
                bool is_systemconnection = linesystemduct.IsPointOnLine(systemduct_center);
                //同一个连接对象
                if (running_duct.Piping.UniqueId == running_other_duct.Piping.UniqueId)
                {
                    if (!is_runningconnection)
                    {
                        connMSG = HYLangShare.QuanGuahuCvenInd;
                        return result;
                    }
                    //连接对象分割处理
                    IList<Duct> plist = new List<Duct>();
                    // Separate returns the two pieces of the duct. Both lengths below are summed
                    // distances to the end points of plist[1], taken from pick 0 and from pick 1.
                    plist = running_other_duct.Separate(runningduct_center);
                    double lenght0 = xyzs[0].DistanceTo(HYRevitTools.GetElementCurve(plist[1], 0)) + xyzs[0].DistanceTo(HYRevitTools.GetElementCurve(plist[1], 1));
                    double len = xyzs[1].DistanceTo(HYRevitTools.GetElementCurve(plist[1], 0)) + xyzs[1].DistanceTo(HYRevitTools.GetElementCurve(plist[1], 1));
                    // For example, with pick 0 at the left end, pick 1 at the right end and
                    // plist[1] as the right half, lenght0 is the larger value. The right half then
                    // goes to xFitting_running_duct, and running_duct keeps the left half.
                    if (lenght0 > len)
                    {
                        xFitting_running_duct = new HYPiping<Duct>(plist[1], running_duct.GlobalPoint);
                        running_duct = new HYPiping<Duct>(plist[0], running_duct.GlobalPoint);

                    }
                    else
                    {
                        xFitting_running_duct = new HYPiping<Duct>(plist[0], running_duct.GlobalPoint);//打断连接管
                        running_duct = new HYPiping<Duct>(plist[1], running_duct.GlobalPoint);

                    }
                    // Regenerate so the connectors of the split pieces are current before
                    // GetCloseConnector reads them.
                    doc.Regenerate();
                }
                else
                {
                    // When the running picks are on two ducts, the second duct is used unchanged
                    // as the through side.
                    xFitting_running_duct = new HYPiping<Duct>(running_other_duct.Piping, running_other_duct.GlobalPoint);
                }
                //同一个连接对象
                if (system_duct.Piping.UniqueId == system_other_duct.Piping.UniqueId)
                {
                    connMSG = ConnLang.ChadiansiSimpInd;
                    return result;
                }
                xFitting_system_duct = new HYPiping<Duct>(system_other_duct.Piping, system_other_duct.GlobalPoint);
                // Each of the four connectors is the one closest to runningduct_center. These are
                // the ends that will face the new fitting.
                Autodesk.Revit.DB.Connector crunningconnector = running_duct.GetCloseConnector(runningduct_center, false);
                Autodesk.Revit.DB.Connector crunningcrossconnector = xFitting_running_duct.GetCloseConnector(runningduct_center, false);
                Autodesk.Revit.DB.Connector conn_system = system_duct.GetCloseConnector(runningduct_center, false);
                Autodesk.Revit.DB.Connector conn_systemother = xFitting_system_duct.GetCloseConnector(runningduct_center, false);
                //检查双通连接角度
                if (!crunningconnector.CoordinateSystem.BasisZ.IsAlmostEqualTo(-1.0 * crunningcrossconnector.CoordinateSystem.BasisZ, 0.0005))
                {
                    connMSG = ConnLang.ChadiansiSimpInd;
                    return result;
                }
                //system 主管夹角
                double angle_system = (crunningconnector.CoordinateSystem.BasisZ.AngleTo(conn_system.CoordinateSystem.BasisZ));
                //other system主管夹角
                double angle_systemother = crunningconnector.CoordinateSystem.BasisZ.AngleTo(conn_systemother.CoordinateSystem.BasisZ);
                if (angle_system < Math.PI / 2 || angle_system > Math.PI)
                {
                    connMSG = ConnLang.ChadiansiSimpInd;
                    return result;
                }
                if (angle_systemother < Math.PI / 2 || angle_systemother > Math.PI)
                {
                    connMSG = ConnLang.ChadiansiSimpInd;
                    return result;
                }
                // With no family names, the four ducts go to NewSomeConnect, and this method
                // returns null without placing a fitting itself.
                if (listName == null)
                {
                    IList<Duct> ducklist = new List<Duct>();
                    ducklist.Add(running_duct.Piping);
                    ducklist.Add(xFitting_running_duct.Piping);
                    ducklist.Add(system_duct.Piping);
                    ducklist.Add(xFitting_system_duct.Piping);
                    NewSomeConnect(ducklist);
                    return nullSymbol;
                }
                string familyName = "";
                // The relation code picks the family name. -1 fails, 0, 1 and 2 index listName
                // directly, and any other code falls back to listName[1]. listName therefore needs
                // three entries whenever code 2 can occur.
                int type = running_duct.CheckDuctsRelation(running_duct.Piping, system_duct.Piping);
                if (type == -1)
                {
                    connMSG = ConnLang.ChadiansiSimpInd;
                    return nullSymbol;
                }
                if (type == 0)
                {
                    familyName = listName[0];
                }
                else if (type == 1)
                {
                    familyName = listName[1];
                }
                else if (type == 2)
                {
                    familyName = listName[2];
                }
                else
                {
                    familyName = listName[1];
                }
                string messageSymbol = "";
                ConnectDuctManage manageD = new ConnectDuctManage();
                FamilySymbol symbol = manageD.GetFamilySymbol(familyName, doc, ref messageSymbol);
                // A specific message from the symbol lookup is passed on when present, otherwise
                // the generic message is used.
                if (symbol == null)
                {
                    if (!string.IsNullOrEmpty(messageSymbol))
                    {
                        connMSG = messageSymbol;
                        return nullSymbol;
                    }
                    connMSG = ConnLang.ChadiansiSimpInd;
                    return nullSymbol;
                }
                ConnectHelper tools = new ConnectHelper();
                // All model changes from here run inside this sub-transaction, and any return
                // before Commit is undone by the finally block.
                subTransaction = new SubTransaction(doc);
                subTransaction.Start();
                HYRotateFamilyInstance rotateSymbol = new HYRotateFamilyInstance();
                UnifiedModified.ActivateFamilySymbol(symbol);
                // The instance is placed at the intersection on the running line. Regenerate
                // creates its connectors before the parameters are set and before connectors are
                // looked up.
                FamilyInstance connector = doc.Create.NewFamilyInstance(runningduct_center, symbol, StructuralType.NonStructural);
                doc.Regenerate();
                // Each duct is passed with index 1, 2, 4 or 5. The same indices return in the
                // SetAngleParameter calls after the ducts are joined.
                SetConnectorParameters(connector, running_duct.Piping, 1, false);
                SetConnectorParameters(connector, xFitting_running_duct.Piping, 2, false);
                SetConnectorParameters(connector, system_duct.Piping, 4, false);
                SetConnectorParameters(connector, xFitting_system_duct.Piping, 5, false);
                // connectorone is found from the main connector's direction. connectortwo and
                // connectorthird are found from directions 45° either side of the negative X axis,
                // (-√2/2, -√2/2, 0) and (-√2/2, √2/2, 0), both taken in the fitting's placed
                // orientation.
                Autodesk.Revit.DB.Connector mainconnector = tools.GetTeeMainConnector(connector);
                Autodesk.Revit.DB.Connector connectorone = tools.GetTeeOutConnector(connector, mainconnector.CoordinateSystem.BasisZ);
                Autodesk.Revit.DB.Connector connectortwo = tools.GetTeeOutConnector(connector, -1.0 * new XYZ(Math.Sqrt(2) / 2, Math.Sqrt(2) / 2, 0));
                Autodesk.Revit.DB.Connector connectorthird = tools.GetTeeOutConnector(connector, -1.0 * new XYZ(Math.Sqrt(2) / 2, -1.0 * Math.Sqrt(2) / 2, 0));
                // The branch angle is stored as its supplement. For example, a branch at 3π/4
                // against the running end gives π/4 for index 3.
                SetSizeParameter(connector, Math.PI - angle_system, 3);
                SetSizeParameter(connector, Math.PI - angle_systemother, 4);
                // The instance is shifted 0.05 internal length units along the main connector's
                // direction before it is rotated.
                rotateSymbol.MoveFamilyInstance(connector, mainconnector.CoordinateSystem.BasisZ * 0.05);
                //旋转角度转换
                Line rotate_line = HYLineEx.HYGetBound(runningduct_center, runningduct_center + new XYZ(0, 0, 1));
                rotate_line.MakeUnbound();
                double rotate_angle = 0;
                // The target is to have the main connector face the running duct's connector.
                // rotate_angle stays 0 when they already face each other.
                if (mainconnector != null && crunningconnector != null && (!mainconnector.CoordinateSystem.BasisZ.IsAlmostEqualTo(-1.0 * crunningconnector.CoordinateSystem.BasisZ)))
                {
                    rotate_angle = crunningconnector.CoordinateSystem.BasisZ.AngleTo(-1.0 * mainconnector.CoordinateSystem.BasisZ);
                }
                // AngleTo gives no sign, so the first turn may go the wrong way. The second turn
                // of 2π − 2θ then nets to −θ. For example, with θ = π/2, +90° plus a further 180°
                // equals −90°.
                if (rotate_angle > 0.0001)
                {
                    ElementTransformUtils.RotateElement(doc, connector.Id, rotate_line, rotate_angle);
                    doc.Regenerate();
                    if (!crunningconnector.CoordinateSystem.BasisZ.IsAlmostEqualTo(-mainconnector.CoordinateSystem.BasisZ))
                    {
                        ElementTransformUtils.RotateElement(doc, connector.Id, rotate_line, 2 * Math.PI - 2.0 * rotate_angle);
                        doc.Regenerate();
                    }
                }
                // Codes 1 and 0 from CheckConnLocation accept the branch side as it is. Any other
                // code mirrors the fitting. That call can replace connector by ref and returns the
                // connectors in the order main, one, two, three. An empty list ends the method.
                int checkstate = running_duct.CheckConnLocation(connectortwo, conn_system);
                if (checkstate != 1 && checkstate != 0)
                {
                    IList<Connector> resetconnectors = MirrorFittingAndFindTeeConnectors(ref connector, mainconnector, connectorone, conn_system, conn_systemother);
                    if (resetconnectors.Count <= 0)
                    {
                        connMSG = ConnLang.ChadiansiSimpInd;
                        return nullSymbol;
                    }
                    else
                    {
                        connectorone = resetconnectors[1];
                        mainconnector = resetconnectors[0];
                        connectortwo = resetconnectors[2];
                        connectorthird = resetconnectors[3];
                    }
                }
                // Both branch outlets are checked again after any mirroring, and -1 or -2 for
                // either one ends the method.
                checkstate = running_duct.CheckConnLocation(connectortwo, conn_system);
                if (checkstate == -1)
                {
                    connMSG = ConnLang.ChadiansiSimpInd;
                    return nullSymbol;
                }
                else if (checkstate == -2)
                {
                    connMSG = ConnLang.ChadiansiSimpInd;
                    return nullSymbol;
                }
                checkstate = running_duct.CheckConnLocation(connectorthird, conn_systemother);
                if (checkstate == -1)
                {
                    connMSG = ConnLang.ChadiansiSimpInd;
                    return nullSymbol;
                }
                else if (checkstate == -2)
                {
                    connMSG = ConnLang.ChadiansiSimpInd;
                    return nullSymbol;
                }
                Connector cDuct = null;
                Duct jduct = null;
                FamilyInstance nWFitting = null;
                Connector reconn = null;
                Connector createconn = null;
                // The main connector is joined straight to the running duct with no size test,
                // then the reduce-fitting setting is applied to all four ducts before the other
                // outlets are joined.
                crunningconnector.ConnectTo(mainconnector);
                IList<Duct> reducelist = new List<Duct>();
                reducelist.Add(running_duct.Piping);
                reducelist.Add(system_duct.Piping);
                reducelist.Add(xFitting_running_duct.Piping);
                reducelist.Add(xFitting_system_duct.Piping);
                manageD.SetDuctReduceFitting(reducelist);
                // An outlet joins its duct directly only when the location code is 1 and the shape
                // and size match. Otherwise it takes the transition path.
                if (running_duct.CheckConnLocation(connectorone, crunningcrossconnector) == 1)
                {
                    if (IsSameSizeAndShape(connectorone, crunningcrossconnector))
                    {
                        connectorone.ConnectTo(crunningcrossconnector);
                    }
                    else
                    {
                        // The name test only chooses which duct the stub copies its type from:
                        // running_duct on a match, the through duct otherwise.
                        if (familyName.Contains(ConnLang.weiT94QcRBrc))
                        {
                            cDuct = CreateConnectingDuct(running_duct.Piping, connectorone, ref jduct);
                        }
                        else
                        {
                            cDuct = CreateConnectingDuct(xFitting_running_duct.Piping, connectorone, ref jduct);
                        }
                        // In the transition path, a fitting is made between the stub's free end
                        // and the duct connector. The stub is then deleted and the document
                        // regenerated. The cross fitting's open connector facing the duct is then
                        // joined to the transition's open connector facing the outlet.
                        nWFitting = doc.Create.NewTransitionFitting(cDuct, crunningcrossconnector);
                        RevitDocumentExtension.DeleteElement(doc, jduct);
                        doc.Regenerate();
                        reconn = GetFaceToConnector(connector, crunningcrossconnector);
                        createconn = GetFaceToConnector(nWFitting, connectorone);
                        // If either open facing connector is not found, that outlet is left
                        // unjoined and no error is raised.
                        if (reconn != null && createconn != null)
                        {
                            reconn.ConnectTo(createconn);
                        }
                    }
                }
                else
                {
                    // A failed location check always takes the transition path, even when sizes
                    // match.
                    if (familyName.Contains(ConnLang.weiT94QcRBrc))
                    {
                        cDuct = CreateConnectingDuct(running_duct.Piping, connectorone, ref jduct);
                    }
                    else
                    {
                        cDuct = CreateConnectingDuct(xFitting_running_duct.Piping, connectorone, ref jduct);
                    }

                    nWFitting = doc.Create.NewTransitionFitting(cDuct, crunningcrossconnector);
                    RevitDocumentExtension.DeleteElement(doc, jduct);
                    doc.Regenerate();
                    reconn = GetFaceToConnector(connector, crunningcrossconnector);
                    createconn = GetFaceToConnector(nWFitting, connectorone);
                    if (reconn != null && createconn != null)
                    {
                        reconn.ConnectTo(createconn);
                    }
                }
                // The system duct's outlet follows the same direct-or-transition rule, with the
                // stub always copying the system duct.
                if (running_duct.CheckConnLocation(connectortwo, conn_system) == 1)
                {
                    if (IsSameSizeAndShape(connectortwo, conn_system))
                    {
                        connectortwo.ConnectTo(conn_system);
                    }
                    else
                    {
                        cDuct = CreateConnectingDuct(system_duct.Piping, connectortwo, ref jduct);
                        nWFitting = doc.Create.NewTransitionFitting(cDuct, conn_system);
                        RevitDocumentExtension.DeleteElement(doc, jduct);
                        doc.Regenerate();
                        reconn = GetFaceToConnector(connector, conn_system);
                        createconn = GetFaceToConnector(nWFitting, connectortwo);
                        if (reconn != null && createconn != null)
                        {
                            reconn.ConnectTo(createconn);
                        }
                    }
                }
                else
                {
                    cDuct = CreateConnectingDuct(system_duct.Piping, connectortwo, ref jduct);
                    nWFitting = doc.Create.NewTransitionFitting(cDuct, conn_system);
                    RevitDocumentExtension.DeleteElement(doc, jduct);
                    doc.Regenerate();
                    reconn = GetFaceToConnector(connector, conn_system);
                    createconn = GetFaceToConnector(nWFitting, connectortwo);
                    if (reconn != null && createconn != null)
                    {
                        reconn.ConnectTo(createconn);
                    }
                }
                // The other system duct's outlet follows the same rule, with the stub copying that
                // duct.
                if (running_duct.CheckConnLocation(connectorthird, conn_systemother) == 1)
                {
                    if (IsSameSizeAndShape(connectorthird, conn_systemother))
                    {
                        connectorthird.ConnectTo(conn_systemother);
                    }
                    else
                    {
                        cDuct = CreateConnectingDuct(xFitting_system_duct.Piping, connectorthird, ref jduct);
                        nWFitting = doc.Create.NewTransitionFitting(cDuct, conn_systemother);
                        RevitDocumentExtension.DeleteElement(doc, jduct);
                        doc.Regenerate();
                        reconn = GetFaceToConnector(connector, conn_systemother);
                        createconn = GetFaceToConnector(nWFitting, connectorthird);
                        if (reconn != null && createconn != null)
                        {
                            reconn.ConnectTo(createconn);
                        }
                    }
                }
                else
                {
                    cDuct = CreateConnectingDuct(xFitting_system_duct.Piping, connectorthird, ref jduct);
                    nWFitting = doc.Create.NewTransitionFitting(cDuct, conn_systemother);
                    RevitDocumentExtension.DeleteElement(doc, jduct);
                    doc.Regenerate();
                    reconn = GetFaceToConnector(connector, conn_systemother);
                    createconn = GetFaceToConnector(nWFitting, connectorthird);
                    if (reconn != null && createconn != null)
                    {
                        reconn.ConnectTo(createconn);
                    }
                }
                // Regenerate after all joins, then the length parameter is set from the larger of
                // the two branch duct sizes.
                doc.Regenerate();
                SetLengthParameter(connector, GetLargerDuctSize(xFitting_system_duct.Piping, system_duct.Piping));
                // lw is half the system duct's size and goes to indices 1 and 2. hD is half the
                // running duct's size and goes to indices 4 and 5.
                double lw = system_duct.GetDiameter() / 2.0;
                double hD = running_duct.GetDiameter() / 2.0;
                SetAngleParameter(connector, lw, 1);
                SetAngleParameter(connector, lw, 2);
                SetAngleParameter(connector, hD, 4);
                SetAngleParameter(connector, hD, 5);
                //调整位置
                rotateSymbol.MovePiping(running_duct.Piping);
                rotateSymbol.MovePiping(system_duct.Piping);
                rotateSymbol.MovePiping(xFitting_running_duct.Piping);
                rotateSymbol.MovePiping(xFitting_system_duct.Piping);
                // Commit happens only after every join succeeds. The returned instance may be the
                // mirrored replacement set through ref.
                subTransaction.Commit();
                return connector;
            }
            catch (Exception)
            {
                // The exception is rethrown after result is cleared, and the finally block still
                // rolls back.
                result = null;
                throw;
            }
            finally
            {
                // Rollback runs for any status other than Committed, covering exceptions and early
                // returns made after Start.
                if (subTransaction != null)
                {
                    var state = subTransaction.GetStatus();
                    if (TransactionStatus.Committed != state)
                    {
                        subTransaction.RollBack();
                    }
                }
            }
        }
        /// <summary>
        /// 创建风管
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Connector CreateConnectingDuct(Duct caduct, Connector kong, ref Duct createduct)
        {
            // Builds a 5 mm stub duct from the outlet kong, joins one end of the stub to kong, and
            // returns the other end for the transition fitting. The stub itself goes back through
            // createduct so the caller can delete it.
            Connector resultC = null;
            Autodesk.Revit.DB.XYZ cp = kong.Origin;
            Autodesk.Revit.DB.XYZ cBasis = kong.CoordinateSystem.BasisZ;
            // The stub copies caduct's type and runs from kong's origin along kong's facing
            // direction. 5.0 / 304.8 converts 5 mm into internal feet.
            Duct ducts = HYRevitTools.NewDuct(caduct, cp, cp + 5.0d / 304.8d * cBasis);
            caduct.Document.Regenerate();
            HYPiping<Duct> m_DuctPipe = new HYPiping<Duct>(ducts);
            HYRotateFamilyInstance m_DuctConnect = new HYRotateFamilyInstance();
            Connector connectConnect = null;
            // The stub end whose direction matches kong's within 0.0001 is kept free and returned,
            // and the other end is joined to kong.
            if (kong.CoordinateSystem.BasisZ.IsAlmostEqualTo(m_DuctPipe.StartConnector.Connector.CoordinateSystem.BasisZ, 0.0001))
            {
                connectConnect = m_DuctPipe.EndConnector.Connector;
                resultC = m_DuctPipe.StartConnector.Connector;
            }
            else
            {
                resultC = m_DuctPipe.EndConnector.Connector;
                connectConnect = m_DuctPipe.StartConnector.Connector;
            }
            connectConnect.ConnectTo(kong);
            createduct = ducts;
            return resultC;
        }
        /// <summary>
        /// 寻求匹配接口
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Connector GetFaceToConnector(FamilyInstance connector, Connector conn)
        {
            // Scans every connector of the instance and keeps an unconnected one facing opposite
            // to conn within 0.0005. When several match, the last one wins, and the result is null
            // when there is no match or no instance.
            ConnectorSetIterator connectiterator = null;
            Connector resultConnector = null;
            if (connector != null)
            {
                connectiterator = connector.MEPModel.ConnectorManager.Connectors.ForwardIterator();
                while (connectiterator.MoveNext())
                {
                    Connector connectorAll = connectiterator.Current as Connector;
                    if (connectorAll != null && !connectorAll.IsConnected && connectorAll.CoordinateSystem.BasisZ.IsAlmostEqualTo(-1.0 * conn.CoordinateSystem.BasisZ, 0.0005))
                    {
                        resultConnector = connectorAll;
                    }
                }
            }
            return resultConnector;
        }
        /// <summary>
        /// 寻找族symbol
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private FamilySymbol GetOrLoadFamilySymbol(string symbolName, Document doc, ref string outMessage)
        {
            // Returns the named symbol from the document, otherwise loads the family file from the
            // server path. An empty name or a missing file sets outMessage and returns null.
            FamilySymbol resultSymbol = null;
            if (string.IsNullOrEmpty(symbolName))
            {
                outMessage = ConnLang.TD85CHBRwGinb;
                return resultSymbol;
            }
            resultSymbol = WelviVio.Revit.HYRevitTools.GetFamilySymbol(symbolName, doc);
            if (resultSymbol == null)
            {
                // The file path is the server path, then the symbol name, then the RVT extension
                // constant.
                string filePath = HYConnectDataManage.GetServerPath() + symbolName + ConnFilePath.RVT;
                if (!File.Exists(filePath))
                {
                    outMessage = ConnLang.ParhoyTongD;
                    return resultSymbol;
                }
                // Loading runs in its own sub-transaction. A failed load rolls back and returns
                // null without setting outMessage, while success looks the symbol up again before
                // committing.
                SubTransaction transaction = new SubTransaction(doc);
                transaction.Start();
                Family loadFamily = null;
                doc.LoadFamily(filePath, out loadFamily);
                if (loadFamily == null)
                {
                    transaction.RollBack();
                    return null;
                }
                resultSymbol = WelviVio.Revit.HYRevitTools.GetFamilySymbol(symbolName, doc);
                transaction.Commit();
            }
            return resultSymbol;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsAlignedAndSameSize(Connector conn, Connector findConn)
        {
            // Requires both connectors present, facing exactly opposite, of the same shape and the
            // same size within 0.0001. Rectangular and oval connectors compare width and height,
            // and round connectors compare radius.
            bool isConnect = true;
            if (conn == null || findConn == null)
            {
                return false;
            }
            int type = 0;
            if (conn.Shape == WelviVio.Revit.ConnectorSharp.Rect)
            {
                type = 1;
            }
            else if (conn.Shape == WelviVio.Revit.ConnectorSharp.Round)
            {
                type = 2;
            }
            else if (conn.Shape == WelviVio.Revit.ConnectorSharp.Oval)
            {
                type = 3;
            }
            else if (conn.Shape == WelviVio.Revit.ConnectorSharp.Invalid)
            {
                type = 0;
            }
            // The angle test and IsAlmostEqualTo together reject any pair whose directions are not
            // opposite within 0.0001 radians.
            double ang = conn.CoordinateSystem.BasisZ.AngleTo(-1.0 * findConn.CoordinateSystem.BasisZ);
            if (!conn.CoordinateSystem.BasisZ.IsAlmostEqualTo(-1.0 * findConn.CoordinateSystem.BasisZ) || ang > 0.0001)
            {
                isConnect = false;
            }
            else if (conn.Shape != findConn.Shape)
            {
                isConnect = false;
            }
            else if ((1 == type || 3 == type))
            {
                if (Math.Abs(conn.Width - findConn.Width) > 0.0001 || Math.Abs(conn.Height - findConn.Height) > 0.0001)
                {
                    isConnect = false;
                }
            }
            else if (2 == type)
            {
                if (Math.Abs(conn.Radius - findConn.Radius) > 0.0001)
                {
                    isConnect = false;
                }
            }
            else if (type == 0)
            {
                isConnect = false;
                throw new Exception(ConnLang.BCmuWwnSi5K);
            }
            return isConnect;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsSameSizeAndShape(Connector conn, Connector findConn)
        {
            // Same shape and size test as IsAlignedAndSameSize but with no direction check.
            // NewCrossFittingY uses it to choose a direct join over a transition.
            bool isConnect = true;
            if (conn == null || findConn == null)
            {
                return false;
            }
            int type = 0;
            if (conn.Shape == WelviVio.Revit.ConnectorSharp.Rect)
            {
                type = 1;
            }
            else if (conn.Shape == WelviVio.Revit.ConnectorSharp.Round)
            {
                type = 2;
            }
            else if (conn.Shape == WelviVio.Revit.ConnectorSharp.Oval)
            {
                type = 3;
            }
            else if (conn.Shape == WelviVio.Revit.ConnectorSharp.Invalid)
            {
                type = 0;
            }
            // Different shapes give false before any size is read, so the exception below is
            // reached only when the two shapes are equal.
            if (conn.Shape != findConn.Shape)
            {
                isConnect = false;
            }
            else if ((1 == type || 3 == type))
            {
                if (Math.Abs(conn.Width - findConn.Width) > 0.0001 || Math.Abs(conn.Height - findConn.Height) > 0.0001)
                {
                    isConnect = false;
                }
            }
            else if (2 == type)
            {
                if (Math.Abs(conn.Radius - findConn.Radius) > 0.0001)
                {
                    isConnect = false;
                }
            }
            else if (type == 0)
            {
                isConnect = false;
                throw new Exception(ConnLang.BCmuWwnSi5K);
            }
            return isConnect;
        }
    }
}
