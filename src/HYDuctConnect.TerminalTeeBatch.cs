/*
 * Connects an air terminal to a main duct inside a Revit sub-transaction and returns the new duct
 * that joins the main run. Both methods draw a line from the terminal connector through an offset
 * point and intersect it, extended without limits, with the line of the main duct. If the two
 * lines meet, a branch runs from that point to the terminal, the main duct is split there and a
 * tee joins the three ducts. If they do not meet, GetIntersectionPoints supplies two points, a
 * connecting leg is joined to the branch by an elbow, and it then meets the main duct by a tee or
 * an elbow. Each method replaces the ref duct with a piece of the main run and returns null on any
 * exception, after rolling back the sub-transaction. The second method also puts the split pieces
 * in order relative to originPnt and picks the tee routine from the shape of the main duct.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using HYRevit = WelviVio.Revit;
using WelviVio.Revit.RevitExtension;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

using System.Runtime.CompilerServices;
using Autodesk.Revit.ApplicationServices;
using Document = Autodesk.Revit.DB.Document;

namespace WelviVio.HVAC
{
    public partial class HYDuctConnect
    {
        /// <summary>
        /// 风管连接风口
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Duct DuctConnectAirTerminalTee(ref Duct duct, FamilyInstance airTerminal, ref XYZ endPoint, int terminalConnType)
        {
            // Holds the duct that ends up joined to the main run: the terminal branch when the
            // lines meet, the connecting leg in the two-point case. It stays null when the
            // geometry yields no usable points.
            Duct newConnectDuct = null;
            // Declared outside the try so the finally block can roll back a sub-transaction that
            // was started but never committed, which undoes every duct and fitting created here.
            SubTransaction subTransaction = null;
            try
            {
                Autodesk.Revit.DB.Document doc = duct.Document;

                // The connector origin of the terminal and the offset point derived from it set
                // the direction in which the branch must leave the terminal.
                Connector airConnector = GetValidConnector(airTerminal);

                subTransaction = new SubTransaction(doc);
                subTransaction.Start();

                IList<XYZ> piontList = new List<XYZ>();
                piontList.Add(airConnector.Origin);
                piontList.Add(GetConnectorOffsetPoint(airConnector));
                Duct oldDuct = duct;
                // The wrapper supplies the connectors, splitting and connector lookup that every
                // later step uses on the main duct.
                HYRevit.HYPiping<Duct> hyPiping_Duct = new HYRevit.HYPiping<Duct>(oldDuct);

                Curve curve = piontList[0].HYGetBound(piontList[1]);
                Curve ductCurve = hyPiping_Duct.StartConnector.Origin.HYGetBound(hyPiping_Duct.EndConnector.Origin);
                // Both curves are made unbound so the intersection is found on infinite lines and
                // may lie beyond the drawn ends of either segment.
                curve.MakeUnbound();
                ductCurve.MakeUnbound();
                var interPnt = IntersectCurves(curve, ductCurve);
                if (interPnt != null)
                {
                    Duct newDuct = null;
                    // terminalConnType 0 draws a rigid duct of the main duct's type from the
                    // intersection to the terminal and connects it. Any other value hands the work
                    // to CreateFlexDuctConnection.
                    if (terminalConnType == 0)
                    {
                        newDuct = HYRevit.HYRevitTools.NewDuct(hyPiping_Duct.Piping, interPnt, airConnector.Origin);
                        ConnectNearConnector(airConnector, newDuct);
                    }
                    else
                    {
                        newDuct = CreateFlexDuctConnection(doc, interPnt, airConnector, hyPiping_Duct);
                    }

                    // Regenerate runs first so the new duct's connectors are current; the branch
                    // is then sized from the terminal connector.
                    doc.Regenerate();
                    SetDuctSizeFromConnector(airConnector, newDuct, false);
                    HYRevit.HYPiping<Duct> hyNewDuct = new HYRevit.HYPiping<Duct>(newDuct);
                    // Splits the main duct at the intersection. The tee takes the connector
                    // nearest interPnt on the original wrapper, on ductList[1] and on the branch.
                    IList<Duct> ductList = hyPiping_Duct.Separate(interPnt);
                    doc.Regenerate();
                    if (ductList != null)
                    {
                        HYRevit.HYPiping<Duct> hyConnectDuct = new HYRevit.HYPiping<Duct>(ductList[1]);
                        doc.Create.NewTeeFitting(hyPiping_Duct.GetAppropriateConnector(interPnt),
                                                 hyConnectDuct.GetAppropriateConnector(interPnt),
                                                 hyNewDuct.GetAppropriateConnector(interPnt));
                        doc.Regenerate();
                        newConnectDuct = hyNewDuct.Piping;
                        // The ref duct is replaced by the piece that PickDuctNearestPoint chooses
                        // from the two halves. endPoint is passed by ref so that call can update
                        // it for the caller.
                        duct = PickDuctNearestPoint(hyPiping_Duct, hyConnectDuct, ref endPoint);
                    }
                    else
                    {
                        newConnectDuct = null;
                    }
                }
                else
                {
                    // Starts at 1; GetIntersectionPoints can change it through ref, and the value
                    // then decides below whether the main duct is split or joined by an elbow.
                    int ductSplitCase = 1;
                    // When the lines do not meet, connectedPnt[0] is where the main duct is joined
                    // and connectedPnt[1] is the bend point where the branch from the terminal
                    // ends. Fewer than two points leaves the result null.
                    IList<XYZ> connectedPnt = GetIntersectionPoints(piontList[0], piontList[1], hyPiping_Duct, ref ductSplitCase);

                    if (connectedPnt != null && connectedPnt.Count > 1)
                    {
                        Duct newDuct = null;
                        if (terminalConnType == 0)
                        {
                            newDuct = HYRevit.HYRevitTools.NewDuct(hyPiping_Duct.Piping, connectedPnt[1], airConnector.Origin);
                            ConnectNearConnector(airConnector, newDuct);
                        }
                        else
                        {
                            newDuct = CreateFlexDuctConnection(doc, connectedPnt[1], airConnector, hyPiping_Duct);
                        }
                        doc.Regenerate();
                        SetDuctSizeFromConnector(airConnector, newDuct, false);
                        // The connecting leg runs from connectedPnt[0] to connectedPnt[1] and is
                        // sized from the terminal connector, so the branch and the leg get the
                        // same size.
                        Duct connectDuct = HYRevit.HYRevitTools.NewDuct(hyPiping_Duct.Piping, connectedPnt[0], connectedPnt[1]);
                        SetDuctSizeFromConnector(airConnector, connectDuct, false);
                        doc.Regenerate();
                        HYRevit.HYPiping<Duct> hyNewDuct = new HYRevit.HYPiping<Duct>(newDuct);
                        HYRevit.HYPiping<Duct> hyConnectDuct = new HYRevit.HYPiping<Duct>(connectDuct);
                        // Only a rectangular leg lying along the X axis gets Rotate90 before the
                        // elbow is made; every other leg keeps the shape it was drawn with.
                        if (hyConnectDuct.IsXAxis() && hyConnectDuct.IsRect())
                        {
                            hyConnectDuct.Rotate90();
                        }
                        // This elbow at the bend point joins the terminal branch to the connecting
                        // leg.
                        doc.Create.NewElbowFitting(hyNewDuct.GetAppropriateConnector(connectedPnt[1]), hyConnectDuct.GetAppropriateConnector(connectedPnt[1]));
                        // Case 1 splits the main duct at connectedPnt[0] and joins both halves to
                        // the leg with a tee. Any other value joins the leg to the main duct with
                        // an elbow and does not split it.
                        if (ductSplitCase == 1)
                        {
                            IList<Autodesk.Revit.DB.Mechanical.Duct> ductList = hyPiping_Duct.Separate(connectedPnt[0]);
                            doc.Regenerate();
                            if (ductList != null)
                            {
                                HYRevit.HYPiping<Duct> hyConnectDuct1 = new HYRevit.HYPiping<Duct>(ductList[1]);
                                doc.Create.NewTeeFitting(hyPiping_Duct.GetAppropriateConnector(connectedPnt[0]),
                                                         hyConnectDuct1.GetAppropriateConnector(connectedPnt[0]),
                                                         hyConnectDuct.GetAppropriateConnector(connectedPnt[0]));
                                doc.Regenerate();
                                newConnectDuct = hyConnectDuct.Piping;
                                duct = PickDuctNearestPoint(hyPiping_Duct, hyConnectDuct1, ref endPoint);
                            }
                            else
                            {
                                newConnectDuct = null;
                            }
                        }
                        else
                        {
                            doc.Create.NewElbowFitting(hyPiping_Duct.GetAppropriateConnector(connectedPnt[0]), hyConnectDuct.GetAppropriateConnector(connectedPnt[0]));
                            newConnectDuct = hyConnectDuct.Piping;
                            // The main duct was not split here, so the ref duct is taken from the
                            // main duct itself by PickDuctNearestEnd.
                            duct = PickDuctNearestEnd(hyPiping_Duct, ref endPoint);
                        }
                    }
                }

                // Commit comes last; once committed, the finally block sees the Committed status
                // and skips the rollback.
                doc.Regenerate();
                subTransaction.Commit();
                return newConnectDuct;
            }
            catch (Exception)
            {
                // Every failure inside the try ends here and returns null. The sub-transaction is
                // still uncommitted, so the finally block rolls it back.
                newConnectDuct = null;
                return newConnectDuct;
            }
            finally
            {
                // Runs on every exit, including early returns and exceptions, so no partial
                // geometry is left behind unless Commit succeeded.
                if (subTransaction != null && TransactionStatus.Committed != subTransaction.GetStatus())
                {
                    subTransaction.RollBack();
                }
            }
        }

        /// <summary>
        /// 三通连接风口
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Duct DuctTeeConnTerminal(ref Duct duct, FamilyInstance airTerminal, ref XYZ endPoint, int terminalConnType, XYZ originPnt, int alignType)
        {
            // Follows the same structure as DuctConnectAirTerminalTee, with two differences: the
            // tee routine depends on the connector shape of the main duct, and the pieces pass
            // through MovePiping. alignType reaches the creation and offset of the connecting leg.
            Duct returnConnectDuct = null;
            SubTransaction subTransaction = null;
            try
            {
                Autodesk.Revit.DB.Document doc = duct.Document;

                Connector airConnector = GetValidConnector(airTerminal);

                subTransaction = new SubTransaction(doc);
                subTransaction.Start();

                IList<XYZ> piontList = new List<XYZ>();
                piontList.Add(airConnector.Origin);
                piontList.Add(GetConnectorOffsetPoint(airConnector));
                Duct oldDuct = duct;
                HYRevit.HYPiping<Duct> hyPiping_Duct = new HYRevit.HYPiping<Duct>(oldDuct);

                Curve curve = piontList[0].HYGetBound(piontList[1]);
                Curve ductCurve = hyPiping_Duct.StartConnector.Origin.HYGetBound(hyPiping_Duct.EndConnector.Origin);
                curve.MakeUnbound();
                ductCurve.MakeUnbound();
                IList<Duct> newConnectDucts = new List<Duct>();
                List<string> teeNames = new List<string>();
                IList<XYZ> basePnt = new List<XYZ>();
                string ConnName = "";
                var interPnt = IntersectCurves(curve, ductCurve);
                // MovePiping is applied to each split piece, to the returned duct and to the final
                // ref duct; connectDuctsByFitting places the tee for one of the two supported
                // shapes.
                HYRevit.HYRotateFamilyInstance hyFamIns_Ex = new HYRevit.HYRotateFamilyInstance();
                WelviVio.Public.ConnectDuctsByFitting connectDuctsByFitting = new WelviVio.Public.ConnectDuctsByFitting();

                // The shape name is read from the main duct's start connector before any split and
                // decides the tee strategy below. Any shape other than the two handled throws,
                // which ends in null and a rollback.
                string sharpName = HYRevit.HYRevitTools.GetConnectorSharpName(hyPiping_Duct.StartConnector.Connector);
                if (interPnt != null)
                {
                    Duct newDuct = null;
                    if (terminalConnType == 0)
                    {
                        newDuct = HYRevit.HYRevitTools.NewDuct(hyPiping_Duct.Piping, interPnt, airConnector.Origin);
                        SetDuctSizeFromConnector(airConnector, newDuct, false);
                        WelviVio.Revit.HYPiping<Duct> hyNewPiping = new WelviVio.Revit.HYPiping<Duct>(newDuct);
                        // When the main duct is not along Y, the rigid branch is rotated by π
                        // minus the main duct's X-axis angle. For example, an angle of π/6 gives a
                        // turn of 5π/6.
                        if (!hyPiping_Duct.IsYAxis())
                        {
                            var angleMove = hyPiping_Duct.GetXAxisAngle();
                            hyNewPiping.Rotate(Math.PI - angleMove);
                        }
                        // Takes the branch connector nearest the terminal origin. If its basis Y
                        // is not parallel to the terminal's, the branch gets a further quarter
                        // turn before the two connect.
                        var connNpiping = hyNewPiping.GetCloseConnector(airConnector.Origin, false);
                        if (!AreBasisYParallel(airConnector, connNpiping))
                        {
                            hyNewPiping.Rotate(Math.PI / 2);
                        }
                        connNpiping.ConnectTo(airConnector);
                        doc.Regenerate();
                    }
                    else
                    {
                        newDuct = CreateFlexDuctConnection(doc, interPnt, airConnector, hyPiping_Duct);
                    }
                    WelviVio.Revit.HYPiping<Duct> hyNewDuct = new WelviVio.Revit.HYPiping<Duct>(newDuct);
                    // Only the rigid path above sizes the branch; the flex result is split against
                    // as returned by CreateFlexDuctConnection.
                    IList<Duct> ductList = hyPiping_Duct.Separate(interPnt);
                    doc.Regenerate();
                    if (ductList != null)
                    {
                        hyFamIns_Ex.MovePiping(ductList[0]);
                        hyFamIns_Ex.MovePiping(ductList[1]);
                        newConnectDucts = new List<Duct>();
                        basePnt = new List<XYZ>();
                        // Sets the order the tee routines receive. The half that IsFirstDuctNearer
                        // favours for originPnt goes first, the other half second and the branch
                        // third.
                        if (IsFirstDuctNearer(ductList[0], ductList[1], originPnt) == true)
                        {
                            newConnectDucts.Add(ductList[0]);
                            newConnectDucts.Add(ductList[1]);
                        }
                        else
                        {
                            newConnectDucts.Add(ductList[1]);
                            newConnectDucts.Add(ductList[0]);
                        }
                        newConnectDucts.Add(newDuct);
                        teeNames = new List<string>();

                        // The wrapper is re-pointed at the first ordered piece, so the final pick
                        // chooses between the two ordered halves.
                        hyPiping_Duct = new HYRevit.HYPiping<Duct>(newConnectDucts[0]);
                        // basePnt holds each duct's midpoint, the average of GetElementCurve at 0
                        // and 1, and its indices match newConnectDucts. For example, ends (0,0,0)
                        // and (10,0,0) give (5,0,0).
                        basePnt.Add((HYRevit.HYRevitTools.GetElementCurve(newConnectDucts[0], 0) + HYRevit.HYRevitTools.GetElementCurve(newConnectDucts[0], 1)) / 2);
                        basePnt.Add((HYRevit.HYRevitTools.GetElementCurve(newConnectDucts[1], 0) + HYRevit.HYRevitTools.GetElementCurve(newConnectDucts[1], 1)) / 2);
                        basePnt.Add((HYRevit.HYRevitTools.GetElementCurve(newConnectDucts[2], 0) + HYRevit.HYRevitTools.GetElementCurve(newConnectDucts[2], 1)) / 2);
                        // The first shape uses the names from GetRoundAngleTeeNames with
                        // IsConnecteddByRoundAngleTee. The second uses three fixed names and
                        // chooses NewTeeFittingHT or NewTeeFittingT by whether IsRiserDuct holds
                        // for the branch.
                        if (sharpName == StringLookup.StringTable.GetString(190))
                        {
                            ConnectDuctManage connectDuctManage = new ConnectDuctManage();
                            teeNames = connectDuctManage.GetRoundAngleTeeNames();
                            connectDuctsByFitting.IsConnecteddByRoundAngleTee(newConnectDucts, basePnt, teeNames, ref ConnName);
                        }
                        else if (sharpName == StringLookup.StringTable.GetString(7412))
                        {
                            teeNames.Add(StringLookup.StringTable.GetString(6518));
                            teeNames.Add(StringLookup.StringTable.GetString(6542));
                            teeNames.Add(StringLookup.StringTable.GetString(6568));
                            if (WelviVio.Revit.HYRevitTools.IsRiserDuct(newDuct))
                            {
                                NewTeeFittingHT(newConnectDucts, basePnt, teeNames, ref ConnName);
                            }
                            else
                            {
                                NewTeeFittingT(newConnectDucts, basePnt, teeNames, ref ConnName);
                            }
                        }
                        else
                        {
                            throw new Exception(StringLookup.StringTable.GetString(6376));
                        }
                        WelviVio.Revit.HYPiping<Duct> newhyPiping_Duct1 = new HYRevit.HYPiping<Duct>(newConnectDucts[1]);
                        doc.Regenerate();
                        returnConnectDuct = hyNewDuct.Piping;
                        hyFamIns_Ex.MovePiping(returnConnectDuct);
                        // The ref duct becomes the pick between the first and second ordered
                        // pieces, with endPoint passed through by ref.
                        duct = PickDuctNearestPoint(hyPiping_Duct, newhyPiping_Duct1, ref endPoint);
                        hyFamIns_Ex.MovePiping(duct);

                    }
                    else
                    {
                        returnConnectDuct = null;
                    }
                }
                else
                {
                    // Two-point path; ductSplitCase and connectedPnt play the same roles as in the
                    // first method.
                    int ductSplitCase = 1;
                    IList<XYZ> connectedPnt = GetIntersectionPoints(piontList[0], piontList[1], hyPiping_Duct, ref ductSplitCase);
                    // This early return skips Commit, so the finally block rolls back the
                    // sub-transaction.
                    if (connectedPnt == null || connectedPnt.Count < 2)
                    {
                        returnConnectDuct = null;
                        return returnConnectDuct;
                    }
                    Duct newDuct = null;
                    Duct newConnectDuct = null;
                    // CreateConnectedDucts fills newDuct with the terminal branch and
                    // newConnectDuct with the leg, using terminalConnType and alignType.
                    CreateConnectedDucts(ref newDuct, ref newConnectDuct, hyPiping_Duct, airConnector, connectedPnt, terminalConnType, alignType);

                    HYRevit.HYPiping<Duct> hyNewConnectPiping = new HYRevit.HYPiping<Duct>(newDuct);
                    HYRevit.HYPiping<Duct> hyConnectPiping = new HYRevit.HYPiping<Duct>(newConnectDuct);

                    // After a rectangular leg along X is turned, SetConnectOffset uses alignType
                    // to place it relative to the main duct.
                    if (hyConnectPiping.IsXAxis() && hyConnectPiping.IsRect())
                    {
                        hyConnectPiping.Rotate90();
                        SetConnectOffset(hyPiping_Duct.Piping, newConnectDuct, alignType);
                    }
                    // The branch gets the same π minus X-axis-angle rotation as in the direct
                    // path.
                    if (!hyPiping_Duct.IsYAxis())
                    {
                        var angleMove = hyPiping_Duct.GetXAxisAngle();
                        hyNewConnectPiping.Rotate(Math.PI - angleMove);
                    }
                    // Joins the branch and the leg at the bend point connectedPnt[1].
                    ConnectDuctsWithElbow(hyNewConnectPiping, hyConnectPiping, connectedPnt[1], doc);
                    // For any case other than 1, an elbow joins the main duct and the leg at their
                    // connectors nearest connectedPnt[0], and no split is made.
                    if (ductSplitCase != 1)
                    {
                        doc.Create.NewElbowFitting(hyPiping_Duct.GetNearConnectorToPoint(connectedPnt[0]), hyConnectPiping.GetNearConnectorToPoint(connectedPnt[0]));
                        returnConnectDuct = hyConnectPiping.Piping;
                        duct = PickDuctNearestEnd(hyPiping_Duct, ref endPoint);
                    }
                    else
                    {
                        // Case 1 splits the main duct at connectedPnt[0]. A null result returns
                        // early, and the finally block rolls everything back.
                        IList<Duct> ductList = hyPiping_Duct.Separate(connectedPnt[0]);
                        doc.Regenerate();
                        if (ductList == null)
                        {
                            returnConnectDuct = null;
                            return returnConnectDuct;
                        }

                        hyFamIns_Ex.MovePiping(ductList[0]);
                        hyFamIns_Ex.MovePiping(ductList[1]);
                        newConnectDucts = new List<Duct>();
                        basePnt = new List<XYZ>();
                        if (IsFirstDuctNearer(ductList[0], ductList[1], originPnt) == true)
                        {
                            newConnectDucts.Add(ductList[0]);
                            newConnectDucts.Add(ductList[1]);
                        }
                        else
                        {
                            newConnectDucts.Add(ductList[1]);
                            newConnectDucts.Add(ductList[0]);
                        }
                        newConnectDucts.Add(newConnectDuct);
                        teeNames = new List<string>();

                        hyPiping_Duct = new HYRevit.HYPiping<Duct>(newConnectDucts[0]);
                        basePnt.Add((HYRevit.HYRevitTools.GetElementCurve(newConnectDucts[0], 0) + HYRevit.HYRevitTools.GetElementCurve(newConnectDucts[0], 1)) / 2);
                        basePnt.Add((HYRevit.HYRevitTools.GetElementCurve(newConnectDucts[1], 0) + HYRevit.HYRevitTools.GetElementCurve(newConnectDucts[1], 1)) / 2);
                        basePnt.Add((HYRevit.HYRevitTools.GetElementCurve(newConnectDucts[2], 0) + HYRevit.HYRevitTools.GetElementCurve(newConnectDucts[2], 1)) / 2);
                        if (sharpName == StringLookup.StringTable.GetString(190))
                        {
                            ConnectDuctManage connectDuctManage = new ConnectDuctManage();
                            teeNames = connectDuctManage.GetRoundAngleTeeNames();
                            connectDuctsByFitting.IsConnecteddByRoundAngleTee(newConnectDucts, basePnt, teeNames, ref ConnName);
                        }
                        else if (sharpName == StringLookup.StringTable.GetString(7412))
                        {
                            teeNames.Add(StringLookup.StringTable.GetString(6518));
                            teeNames.Add(StringLookup.StringTable.GetString(6542));
                            teeNames.Add(StringLookup.StringTable.GetString(6568));
                            // Here the riser test is made on the connecting leg, not on the
                            // terminal branch.
                            if (WelviVio.Revit.HYRevitTools.IsRiserDuct(newConnectDuct))
                            {
                                NewTeeFittingHT(newConnectDucts, basePnt, teeNames, ref ConnName);
                            }
                            else
                            {
                                NewTeeFittingT(newConnectDucts, basePnt, teeNames, ref ConnName);
                            }
                        }
                        else
                        {
                            throw new Exception(StringLookup.StringTable.GetString(6376));
                        }
                        WelviVio.Revit.HYPiping<Duct> newhyPiping_Duct1 = new HYRevit.HYPiping<Duct>(newConnectDucts[1]);
                        doc.Regenerate();
                        hyFamIns_Ex.MovePiping(hyConnectPiping.Piping);
                        // The connecting leg is returned, not the branch, because the leg is the
                        // duct that meets the main run.
                        returnConnectDuct = hyConnectPiping.Piping;
                        duct = PickDuctNearestPoint(hyPiping_Duct, newhyPiping_Duct1, ref endPoint);
                        hyFamIns_Ex.MovePiping(duct);

                    }
                }
                // Reached only when no early return fired; Commit keeps the sub-transaction's
                // changes.
                doc.Regenerate();
                subTransaction.Commit();
                return returnConnectDuct;
            }
            catch (Exception)
            {
                // The exception is not passed on; the caller sees only null, and the finally block
                // undoes the sub-transaction.
                returnConnectDuct = null;
                return returnConnectDuct;
            }
            finally
            {
                if (subTransaction != null && TransactionStatus.Committed != subTransaction.GetStatus())
                {
                    subTransaction.RollBack();
                }
            }
        }
    }
}
