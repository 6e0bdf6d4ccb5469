/*
 * Joins an air terminal to a duct inside one Revit sub-transaction, picking a fitting layout from
 * the position code that CheckRelatePosition returns for the pair. Each code either sets a failure
 * message in connMSG and returns false, or builds the connection. Building can mean changing the
 * duct line with ChangeDuctLine, adding short stub ducts sized from the terminal connector, and
 * joining them with elbow, transition, takeoff, tee or offset fittings through doc.Create and this
 * class's helpers. The ducts that end up joined are reported back in connDucts. The
 * sub-transaction commits only on success, and the finally block rolls back every other outcome.
 */
namespace WelviVio.HVAC
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Mechanical;
    using WelviVio.Revit;
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;

    public partial class HYDuctConnect
    {
        /// <summary>
        /// Returns true when a case that builds a connection finishes, or when PositionType matches
        /// no listed case; in the latter case an empty sub-transaction is committed. duct must be
        /// non-null because its Document is read before the try block, while a null terminal1 just
        /// returns false. Once the try block runs, connDucts is replaced by a new list before any
        /// check, so the caller's list is not reused, even on failure.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ConnectVerticalTerminal(FamilyInstance terminal1, Duct duct, ref string connMSG, ref List<Duct> connDucts)
        {
            // Starts true so that any position code the switch does not list falls through to a
            // commit and a true result.
            bool flag = true;
            Document doc = duct.Document;
            ConnVerticalTerminal conn0 = new ConnVerticalTerminal();
            Autodesk.Revit.DB.Connector connector = null;
            Duct duct2 = null;
            Duct duct4 = null;
            HYPiping<Duct> item = null;
            HYPiping<Duct> piping2 = null;
            HYRotateFamilyInstance instance = new HYRotateFamilyInstance();
            SubTransaction transaction = new SubTransaction(doc);
            HYPiping<Duct> piping3 = new HYPiping<Duct>(duct);
            // Held separately because ChangeDuctLine takes it by ref and may hand back a different
            // duct; the cases that call it report that result, not duct, in connDucts.
            Duct ductOrg = duct;
            // connDuct, pnts and branchName are filled only by the tee cases (through
            // CollectTeeFittingInputs) and by the offset case (by hand); every other case leaves
            // them empty.
            IList<Duct> connDuct = new List<Duct>();
            IList<XYZ> pnts = new List<XYZ>();
            List<string> branchName = new List<string>();
            try
            {
                // Started before anything is created so that the finally block can undo every
                // change of this call in one step.
                transaction.Start();
                if (terminal1 != null)
                {
                    connector = HYRevitTools.GetElementConnector(Domain.DomainHvac, terminal1);
                }
                connDucts = new List<Duct>();
                if (connector == null)
                {
                    // No HVAC connector was found, or there was no terminal: returns false with
                    // connMSG left as the caller passed it, and the finally block rolls back the
                    // started sub-transaction.
                    return false;
                }
                conn0 = this.CheckRelatePosition(terminal1, duct);
                // Codes -1, 0, 100, 113, 117, 119, 120, 0xdb and 200 only set a message and fail;
                // every other listed code tries to build a connection, though several of those
                // still fail when PointOnDuct is off the duct curve.
                switch (conn0.PositionType)
                {
                    case -1:
                        connMSG = "风口与风管位置关系判断失败。";
                        flag = false;
                        break;

                    case 0:
                        connMSG = "未找到风道连接关系";
                        flag = false;
                        break;

                    case 100:
                        connMSG = "风管在风口上方已封闭，请自行处理。";
                        flag = false;
                        break;

                    case 113:
                    case 117:
                    case 119:
                    case 120:
                        connMSG = "风管穿过风口，无法连接。请移动风口位置解决。";
                        flag = false;
                        break;

                    case 0xdb:
                        connMSG = "风管在末端后侧，无法连接";
                        flag = false;
                        break;

                    case 200:
                        connMSG = "风管与末端连接点距离过大，无法连接。";
                        flag = false;
                        break;

                    case 0x6f:
                        // After ChangeDuctLine with PointOnDuct, the connector GetCloseConnector
                        // picks for PointOnDuct is joined straight to the terminal connector with
                        // ConnectTo, with no fitting between them.
                        HYRevitTools.ChangeDuctLine(ref ductOrg, conn0.PointOnDuct);
                        piping3 = new HYPiping<Duct>(ductOrg);
                        piping3.GetCloseConnector(conn0.PointOnDuct, false).ConnectTo(conn0.Connector);
                        connDucts.Add(ductOrg);
                        doc.Regenerate();
                        flag = true;
                        break;

                    case 0x70:
                    case 0x73:
                    case 0x74:
                    case 0x76:
                        HYRevitTools.ChangeDuctLine(ref ductOrg, conn0.PointOnDuct);
                        piping3 = new HYPiping<Duct>(ductOrg);
                        // Same duct-line change as the direct case, but a transition fitting
                        // bridges the two, and the duct connector is picked by the terminal origin
                        // instead of PointOnDuct.
                        doc.Create.NewTransitionFitting(conn0.Connector, piping3.GetCloseConnector(conn0.Connector.Origin, false));
                        connDucts.Add(ductOrg);
                        flag = true;
                        break;

                    case 0x72:
                        // One stub runs from the terminal origin to PointOnDuct, then two elbows
                        // follow: main duct to stub at PointOnDuct, and stub to terminal at the
                        // origin.
                        duct2 = HYRevitTools.NewDuct(duct, conn0.Connector.Origin, conn0.PointOnDuct);
                        // Every stub in this method gets the same three steps in this order before
                        // any fitting touches it: sizing from the terminal connector, MovePiping,
                        // then Regenerate so that its connectors are current when HYPiping wraps
                        // it.
                        this.ApplyConnectorSizeToDuct(duct2, conn0.Connector);
                        instance.MovePiping(duct2);
                        doc.Regenerate();
                        item = new HYPiping<Duct>(duct2);
                        doc.Create.NewElbowFitting(piping3.GetCloseConnector(conn0.Connector.Origin, false), item.GetCloseConnector(conn0.PointOnDuct, false));
                        doc.Create.NewElbowFitting(item.GetCloseConnector(conn0.Connector.Origin, false), conn0.Connector);
                        connDucts.Add(duct);
                        doc.Regenerate();
                        flag = true;
                        break;

                    case 121:
                        // Two stubs meet at PointOnFace: duct2 from PointOnDuct, and later duct4
                        // from the terminal origin. Three elbows then chain main duct, duct2,
                        // duct4 and terminal in that order, so duct2 must exist before duct4's
                        // elbow can take its PointOnFace connector.
                        duct2 = HYRevitTools.NewDuct(duct, conn0.PointOnDuct, conn0.PointOnFace);
                        this.ApplyConnectorSizeToDuct(duct2, conn0.Connector);
                        instance.MovePiping(duct2);
                        doc.Regenerate();
                        item = new HYPiping<Duct>(duct2);
                        doc.Create.NewElbowFitting(piping3.GetCloseConnector(conn0.Connector.Origin, false), item.GetCloseConnector(conn0.PointOnDuct, false));
                        duct4 = HYRevitTools.NewDuct(duct, conn0.Connector.Origin, conn0.PointOnFace);
                        this.ApplyConnectorSizeToDuct(duct4, conn0.Connector);
                        instance.MovePiping(duct4);
                        doc.Regenerate();
                        piping2 = new HYPiping<Duct>(duct4);
                        doc.Create.NewElbowFitting(piping2.GetCloseConnector(conn0.PointOnFace, false), item.GetCloseConnector(conn0.PointOnFace, false));
                        doc.Create.NewElbowFitting(piping2.GetCloseConnector(conn0.Connector.Origin, false), conn0.Connector);
                        doc.Regenerate();
                        connDucts.Add(duct);
                        flag = true;
                        break;

                    case 0x7a:
                        connDuct = new List<Duct>();
                        instance.MovePiping(conn0.ConnDuct);
                        connDuct.Add(conn0.ConnDuct);
                        connDuct.Add(duct);
                        // A refused offset (null, connMSG set) is rolled back with the stub.
                        flag = this.NewLHWFitting(connDuct, true, this.GetDuctFamilySymbol(duct), ref connMSG) != null;
                        doc.Regenerate();
                        connDucts.Add(duct);
                        break;

                    case 0xd3:
                        // PointOnDuct counts as on the duct curve within a third of
                        // GetDuctWidthOrHeight(0); for a value of 1.5 the tolerance is 0.5. The
                        // same test gates every case from 0xd3 to 0xd8.
                        if (!piping3.IsPointOnPipingCurve(conn0.PointOnDuct, piping3.GetDuctWidthOrHeight(0) / 3.0))
                        {
                            connMSG = "风管弯头未在连接风管上，无法连接。";
                            flag = false;
                        }
                        else
                        {
                            // A takeoff runs directly from the terminal connector into the duct
                            // body, with no stub.
                            doc.Create.NewTakeoffFitting(conn0.Connector, piping3.Piping);
                            flag = true;
                            doc.Regenerate();
                            connDucts.Add(duct);
                        }
                        break;

                    case 0xd4:
                    {
                        if (!piping3.IsPointOnPipingCurve(conn0.PointOnDuct, piping3.GetDuctWidthOrHeight(0) / 3.0))
                        {
                            // Off the curve, a single elbow joins the terminal connector and the
                            // duct connector that GetCloseConnector picks for PointOnDuct.
                            doc.Create.NewElbowFitting(conn0.Connector, piping3.GetCloseConnector(conn0.PointOnDuct, false));
                            flag = true;
                            doc.Regenerate();
                            connDucts.Add(duct);
                            break;
                        }
                        // On the curve, CollectTeeFittingInputs fills connDuct, pnts and
                        // branchName from the duct, passed as both piping arguments, and from
                        // ConnDuct; NewTeeFittingT then builds the tee from them.
                        this.CollectTeeFittingInputs(piping3.Piping, piping3.Piping, conn0.ConnDuct, ref connDuct, ref pnts, ref branchName, 0);
                        this.NewTeeFittingT(connDuct, pnts, branchName, ref connMSG);
                        // Success is read only from connMSG being null or empty afterwards, not
                        // from a return value, so connMSG must be empty on entry for this branch
                        // to commit.
                        if (string.IsNullOrEmpty(connMSG))
                        {
                            flag = true;
                            doc.Regenerate();
                        }
                        else
                        {
                            flag = false;
                        }
                        // Both entries are reported even when the tee fails; if connDuct holds
                        // fewer than two ducts, the index throws and the catch block answers.
                        connDucts.Add(connDuct[0]);
                        connDucts.Add(connDuct[1]);
                        break;
                    }
                    case 0xd5:
                    case 0xda:
                        if (!piping3.IsPointOnPipingCurve(conn0.PointOnDuct, piping3.GetDuctWidthOrHeight(0) / 3.0))
                        {
                            connMSG = "风管弯头未在连接风管上，无法连接。";
                            flag = false;
                        }
                        else
                        {
                            // startPoint keeps the terminal origin's X and Y but takes
                            // PointOnDuct's Z. For example, origin (10, 4, 9) and PointOnDuct (10,
                            // 2, 8) give a stub from (10, 4, 8) to (10, 2, 8), level with the
                            // duct.
                            XYZ startPoint = new XYZ(conn0.Connector.Origin.X, conn0.Connector.Origin.Y, conn0.PointOnDuct.Z);
                            duct2 = HYRevitTools.NewDuct(duct, startPoint, conn0.PointOnDuct);
                            this.ApplyConnectorSizeToDuct(duct2, conn0.Connector);
                            instance.MovePiping(duct2);
                            doc.Regenerate();
                            item = new HYPiping<Duct>(duct2);
                            doc.Create.NewTakeoffFitting(item.GetCloseConnector(conn0.PointOnDuct, false), piping3.Piping);
                            // The transition joins the stub's startPoint end to the terminal
                            // connector, after the takeoff has tied its other end into the duct
                            // body.
                            doc.Create.NewTransitionFitting(item.GetCloseConnector(startPoint, false), conn0.Connector);
                            flag = true;
                            doc.Regenerate();
                            connDucts.Add(duct);
                        }
                        break;

                    case 0xd6:
                    case 0xd7:
                        if (!piping3.IsPointOnPipingCurve(conn0.PointOnDuct, piping3.GetDuctWidthOrHeight(0) / 3.0))
                        {
                            // Off the curve only 0xd7 goes on; 0xd6 fails with a message.
                            if (conn0.PositionType != 0xd7)
                            {
                                connMSG = "风管弯头未在连接风管上，无法连接。";
                                flag = false;
                                break;
                            }
                            // The stub runs from PointOnFace to PointOnDuct; one elbow ties its
                            // PointOnDuct end to the main duct connector picked by PointOnFace,
                            // and another ties its PointOnFace end to the terminal.
                            duct2 = HYRevitTools.NewDuct(duct, conn0.PointOnFace, conn0.PointOnDuct);
                            this.ApplyConnectorSizeToDuct(duct2, conn0.Connector);
                            instance.MovePiping(duct2);
                            doc.Regenerate();
                            item = new HYPiping<Duct>(duct2);
                            doc.Create.NewElbowFitting(item.GetCloseConnector(conn0.PointOnDuct, false), piping3.GetCloseConnector(conn0.PointOnFace, false));
                            doc.Create.NewElbowFitting(item.GetCloseConnector(conn0.PointOnFace, false), conn0.Connector);
                            flag = true;
                            doc.Regenerate();
                            connDucts.Add(duct);
                        }
                        else
                        {
                            // On the curve both codes share this layout: a takeoff from the stub's
                            // PointOnDuct end into the duct body, then an elbow from its
                            // PointOnFace end to the terminal.
                            duct2 = HYRevitTools.NewDuct(duct, conn0.PointOnFace, conn0.PointOnDuct);
                            this.ApplyConnectorSizeToDuct(duct2, conn0.Connector);
                            instance.MovePiping(duct2);
                            doc.Regenerate();
                            item = new HYPiping<Duct>(duct2);
                            doc.Create.NewTakeoffFitting(item.GetCloseConnector(conn0.PointOnDuct, false), piping3.Piping);
                            doc.Create.NewElbowFitting(item.GetCloseConnector(conn0.PointOnFace, false), conn0.Connector);
                            flag = true;
                            doc.Regenerate();
                            connDucts.Add(duct);
                        }
                        break;

                    case 0xd8:
                        // On the curve, the stub is first elbowed to the terminal and then teed
                        // into the duct with NewTeeFittingHT, with the stub as the branch; off the
                        // curve it gets the same two-elbow layout as 0xd7.
                        if (piping3.IsPointOnPipingCurve(conn0.PointOnDuct, piping3.GetDuctWidthOrHeight(0) / 3.0))
                        {
                            duct2 = HYRevitTools.NewDuct(duct, conn0.PointOnFace, conn0.PointOnDuct);
                            this.ApplyConnectorSizeToDuct(duct2, conn0.Connector);
                            instance.MovePiping(duct2);
                            doc.Regenerate();
                            item = new HYPiping<Duct>(duct2);
                            doc.Create.NewElbowFitting(item.GetCloseConnector(conn0.PointOnFace, false), conn0.Connector);
                            // This value is overwritten by the connMSG test below, so the tee
                            // alone decides the outcome.
                            flag = true;
                            this.CollectTeeFittingInputs(piping3.Piping, piping3.Piping, duct2, ref connDuct, ref pnts, ref branchName, 0);
                            this.NewTeeFittingHT(connDuct, pnts, branchName, ref connMSG);
                            if (string.IsNullOrEmpty(connMSG))
                            {
                                flag = true;
                                doc.Regenerate();
                                connDucts.Add(connDuct[0]);
                                connDucts.Add(connDuct[1]);
                            }
                            else
                            {
                                flag = false;
                            }
                            doc.Regenerate();
                        }
                        else
                        {
                            duct2 = HYRevitTools.NewDuct(duct, conn0.PointOnFace, conn0.PointOnDuct);
                            this.ApplyConnectorSizeToDuct(duct2, conn0.Connector);
                            instance.MovePiping(duct2);
                            doc.Regenerate();
                            item = new HYPiping<Duct>(duct2);
                            doc.Create.NewElbowFitting(item.GetCloseConnector(conn0.PointOnDuct, false), piping3.GetCloseConnector(conn0.PointOnFace, false));
                            doc.Create.NewElbowFitting(item.GetCloseConnector(conn0.PointOnFace, false), conn0.Connector);
                            flag = true;
                            doc.Regenerate();
                            connDucts.Add(duct);
                        }
                        break;

                    // The duct in ConnDuct is deleted before the takeoff join, whose result
                    // decides the outcome.
                    case 0xd9:
                    case 220:
                        doc.DeleteElement(conn0.ConnDuct);
                        flag = this.DuctConnectAirTerminalTakeOff(duct, terminal1, ref connMSG);
                        connDucts.Add(duct);
                        break;
                }
                // After a commit, the finally block sees Committed and skips its rollback.
                if (flag)
                {
                    transaction.Commit();
                }
                return flag;
            }
            catch (Exception)
            {
                // Any message set earlier in this call, such as one from an offset or tee helper,
                // is replaced by this generic one.
                connMSG = "数据处理异常，请重新绘制。";
                flag = false;
                return flag;
            }
            finally
            {
                // Anything not committed is rolled back here. That covers the early return for a
                // missing connector, every exception and the failure cases that break out of the
                // switch, with the classification stub.
                TransactionStatus transactionStatus = TransactionStatus.Uninitialized;
                transactionStatus = transaction.GetStatus();
                if (TransactionStatus.Committed != transactionStatus)
                {
                    transaction.RollBack();
                }
            }
        }
    }
}
