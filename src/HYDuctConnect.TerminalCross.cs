/*
 * Joins two terminal family instances to one main duct with a four-way cross fitting, in three
 * overloads of DuctConnectAirTerminalCross that share one geometric test. Each overload takes one
 * connector per terminal and forms a line from its origin to its offset point. It intersects both
 * lines with the unbound axis of the main duct. When both lines meet the axis at the same point,
 * branch ducts run from that point to the terminals, the main duct is split there and a cross
 * joins the four ends. When neither line meets the axis, GetIntersectionPoints supplies a split
 * point and a corner point per terminal, so each terminal gets an elbowed two-duct branch. Any
 * other mix places nothing. The first two overloads report success as a bool and write no
 * transaction of their own, so the caller must hold an open Revit transaction; the third wraps its
 * work in a SubTransaction, returns the new branch ducts and hands back a remaining main-duct
 * piece through ref.
 */
namespace WelviVio.HVAC
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Mechanical;
    using Autodesk.Revit.UI;
    using Autodesk.Revit.UI.Selection;
    using Autodesk.Revit.DB.Plumbing;
    using Autodesk.Revit.Exceptions;
    using WelviVio.Revit;
    using WelviVio.Revit.Utilities;
    using WelviVio.Revit.RevitExtension;
    using WelviVio.Revit.RevitExtension.ElementId;
    using WelviVio.Revit.RevitExtension.Color;
    using WelviVio.UI;
    using WelviVio.Revit.Controls.IO;
    using Autodesk.Revit.Attributes;

    /*风管连接类*/
    public partial class HYDuctConnect
    {

        /// <summary>
        /// 连接四通风管交叉布置
        /// </summary>
        /// <param name="duct"></param>
        /// <param name="airTerminal"></param>
        /// <param name="airTerminal2"></param>
        /// <param name="connMSG"></param>
        /// <param name="alignType">对齐方式 【0：基准，1：靠上】</param>
        /// <param name="globalPoint"></param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool DuctConnectAirTerminalCross(Duct duct, FamilyInstance airTerminal, FamilyInstance airTerminal2,
            ref string connMSG, int alignType, XYZ globalPoint)
        {
            // Stays false unless a cross fitting is placed; any case that matches neither
            // geometric branch below falls through and returns this false.
            bool result = false;
            try
            {
                Document document = duct.Document;
                // GetValidConnector supplies the terminal connector used for every later point;
                // the IsConnected test below runs only when both lookups return a connector.
                Connector airTerminal1_1 = GetValidConnector(airTerminal);
                Connector airTerminal2_2 = GetValidConnector(airTerminal2);
                if (airTerminal1_1 != null && airTerminal2_2 != null)
                {
                    // A terminal that is already connected stops the whole operation before any
                    // element is created; the message asks the user to check whether the fittings
                    // are already connected.
                    if (airTerminal1_1.IsConnected || airTerminal2_2.IsConnected)
                    {
                        connMSG = "请查看管件是否已经连接";
                        return false;
                    }
                }
                // Each list holds exactly two points: [0] is the connector origin and [1] is the
                // point from GetConnectorOffsetPoint; the pair defines the terminal's connection
                // line and is passed as a pair to GetIntersectionPoints later.
                IList<XYZ> airterminal1Points = new List<XYZ>();
                IList<XYZ> airterminal2Points = new List<XYZ>();
                airterminal1Points.Add(airTerminal1_1.Origin);
                airterminal1Points.Add(GetConnectorOffsetPoint(airTerminal1_1));
                airterminal2Points.Add(airTerminal2_2.Origin);
                airterminal2Points.Add(GetConnectorOffsetPoint(airTerminal2_2));
                HYPiping<Duct> ductP1 = new HYPiping<Duct>(duct);
                Curve curve1 = airterminal1Points[0].HYGetBound(airterminal1Points[1]);
                // The main duct's axis is taken from its start and end connector origins, not from
                // its location curve.
                Curve curve2 = ductP1.StartConnector.Origin.HYGetBound(ductP1.EndConnector.Origin);
                Curve curve3 = airterminal2Points[0].HYGetBound(airterminal2Points[1]);
                // MakeUnbound turns the three segments into infinite lines, so an intersection is
                // still found when it lies beyond the end of a segment, for example when a
                // terminal's short offset segment stops before the duct axis.
                curve1.MakeUnbound();
                curve2.MakeUnbound();
                curve3.MakeUnbound();
                // IntersectCurves yields a point or null; jiaoPoint1 is terminal 1's line against
                // the duct axis, jiaoPoint2 is terminal 2's.
                XYZ jiaoPoint1 = IntersectCurves(curve1, curve2);
                XYZ jiaoPoint2 = IntersectCurves(curve3, curve2);
                // Read from the start connector before the duct is split, because the split below
                // changes the duct's connectors; the name is later handed to ConnectCrossFitting.
                string ductStandardName = HYRevitTools.GetConnectorSharpName(ductP1.StartConnector.Connector);
                // Straight case, where both lines hit the axis at one point within IsAlmostEqualTo
                // tolerance. Example: duct axis along X at height z, terminal lines along Y
                // through (5, 2, z) and (5, -2, z); both meet the axis at (5, 0, z), which becomes
                // the cross centre.
                if (jiaoPoint1 != null && jiaoPoint2 != null && jiaoPoint1.IsAlmostEqualTo(jiaoPoint2))
                {
                    // Both branch ducts start at the shared point, so their free ends coincide
                    // there with the split ends of the main duct.
                    Duct terminalDuct1 = CreateAndConnectDuct(jiaoPoint1, airTerminal1_1, ductP1);
                    Duct terminalDuct2 = CreateAndConnectDuct(jiaoPoint1, airTerminal2_2, ductP1);
                    HYPiping<Duct> terminalDuctP1 = new HYPiping<Duct>(terminalDuct1);
                    HYPiping<Duct> terminalDuctP2 = new HYPiping<Duct>(terminalDuct2);
                    // Separate cuts the main duct at the shared point; Regenerate makes the new
                    // pieces and their connectors current before any fitting is placed on them.
                    IList<Duct> splitDucts = ductP1.Separate(jiaoPoint1);
                    document.Regenerate();
                    if (!ductP1.IsYAxis())
                    {
                        double xyYAngle = ductP1.GetXAxisAngle();
                    }
                    // A null split result gives false; the branch ducts made above are not removed
                    // by this method.
                    if (splitDucts != null)
                    {
                        // OrderSplitDucts puts the two pieces in an order based on globalPoint,
                        // and the code then takes [0] and [1] as the run pair, so it needs at
                        // least two pieces.
                        splitDucts = OrderSplitDucts(splitDucts, globalPoint);
                        HYPiping<Duct> splitDuctP1 = new HYPiping<Duct>(splitDucts[0]);
                        HYPiping<Duct> splitDuctP2 = new HYPiping<Duct>(splitDucts[1]);
                        // The two run pieces, the two branch ducts and the standard name read
                        // before the split go to ConnectCrossFitting.
                        ConnectCrossFitting(splitDuctP1, splitDuctP2, terminalDuctP1, terminalDuctP2, ductStandardName);
                        result = true;
                    }
                    else
                    {
                        result = false;
                    }
                }
                else if (jiaoPoint1 == null && jiaoPoint2 == null)
                {
                    // Both flags start at 1 and GetIntersectionPoints may change them through ref;
                    // a cross is placed only when both are still 1 afterwards.
                    int result1 = 1;
                    int result2 = 1;
                    IList<XYZ> verticalPoint1 = GetIntersectionPoints(airterminal1Points[0], airterminal1Points[1], ductP1, ref result1);
                    IList<XYZ> verticalPoint2 = GetIntersectionPoints(airterminal2Points[0], airterminal2Points[1], ductP1, ref result2);
                    // Needs two points per terminal and the same first point for both; [0] is
                    // later the split point on the main duct and [1] the corner where the elbow
                    // goes.
                    if (verticalPoint1 != null && verticalPoint1.Count > 1 && verticalPoint2 != null && verticalPoint2.Count > 1 && verticalPoint1[0].IsAlmostEqualTo(verticalPoint2[0]))
                    {
                        // For each terminal, a branch duct runs from the corner point to the
                        // terminal and a connector duct runs from the split point to the corner,
                        // both sized from the terminal connector.
                        Duct terminalDuct1 = CreateAndConnectDuct(verticalPoint1[1], airTerminal1_1, ductP1);
                        Duct ductTemp1 = HYRevitTools.NewDuct(ductP1.Piping, verticalPoint1[0], verticalPoint1[1]);
                        SetDuctSizeFromConnector(airTerminal1_1, ductTemp1, false);
                        Duct terminalDuct2 = CreateAndConnectDuct(verticalPoint2[1], airTerminal2_2, ductP1);
                        Duct ductTemp2 = HYRevitTools.NewDuct(ductP1.Piping, verticalPoint2[0], verticalPoint2[1]);
                        SetDuctSizeFromConnector(airTerminal2_2, ductTemp2, false);
                        // Regenerate so the new ducts' sizes and connectors are current before
                        // they are wrapped, rotated and joined.
                        document.Regenerate();
                        HYPiping<Duct> terminalDuctP1 = new HYPiping<Duct>(terminalDuct1);
                        HYPiping<Duct> ductPTemp1 = new HYPiping<Duct>(ductTemp1);
                        HYPiping<Duct> terminalDuctP2 = new HYPiping<Duct>(terminalDuct2);
                        HYPiping<Duct> ductPTemp2 = new HYPiping<Duct>(ductTemp2);
                        if (!ductP1.IsYAxis())
                        {
                            ductP1.GetXAxisAngle();
                        }
                        // A rectangular connector duct lying along X is turned 90 degrees by
                        // Rotate90 before its elbow is made, so the elbow is built on the rotated
                        // section.
                        if (ductPTemp1.IsXAxis() && ductPTemp1.IsRect())
                            ductPTemp1.Rotate90();
                        if (ductPTemp2.IsXAxis() && ductPTemp2.IsRect())
                            ductPTemp2.Rotate90();
                        // Each elbow is placed at the terminal's corner point, joining its branch
                        // duct to its connector duct.
                        ConnectDuctsWithElbow(terminalDuctP1, ductPTemp1, verticalPoint1[1], document);
                        ConnectDuctsWithElbow(terminalDuctP2, ductPTemp2, verticalPoint2[1], document);
                        // alignType (0 = base, 1 = top, per the parameter note) is applied between
                        // the main duct and each connector duct after the elbows exist.
                        SetConnectOffset(ductP1.Piping, ductPTemp1.Piping, alignType);
                        SetConnectOffset(ductP1.Piping, ductPTemp2.Piping, alignType);
                        // If either flag changed, the message says this connection type is not
                        // base alignment and false is returned; the ducts and elbows already made
                        // stay in place.
                        if (result1 == 1 && result2 == 1)
                        {
                            // The main duct is split at the shared first point, where both
                            // connector ducts begin.
                            IList<Duct> splitDucts = ductP1.Separate(verticalPoint1[0]);
                            document.Regenerate();
                            if (splitDucts != null)
                            {
                                splitDucts = OrderSplitDucts(splitDucts, globalPoint);
                                HYPiping<Duct> splitDuctP1 = new HYPiping<Duct>(splitDucts[0]);
                                HYPiping<Duct> splitDuctP2 = new HYPiping<Duct>(splitDucts[1]);
                                // In this case the cross joins the two connector ducts, not the
                                // branch ducts that reach the terminals.
                                ConnectCrossFitting(splitDuctP1, splitDuctP2, ductPTemp1, ductPTemp2, ductStandardName);
                                result = true;
                            }
                            else
                            {
                                result = false;
                            }
                        }
                        else
                        {
                            connMSG = "此连接类型不是基准对齐";
                            return false;
                        }
                    }
                }
                // Returns true only from a branch that placed a cross; otherwise false from its
                // initial value.
                return result;
            }
            catch (Exception ex)
            {
                // Any exception gives false, and connMSG keeps whatever value it had, so the
                // caller gets false with no message from this path.
                result = false;
                string mes = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// 连接四通风管交叉布置
        /// </summary>
        /// <param name="duct"></param>
        /// <param name="airTerminal"></param>
        /// <param name="airTerminal2"></param>
        /// <param name="connMSG"></param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool DuctConnectAirTerminalCross(Duct duct, FamilyInstance airTerminal, FamilyInstance airTerminal2,
            ref string connMSG)
        {
            // Same decision flow as the overload above, but branch ducts are built, sized and
            // connected inline, fittings come straight from document.Create, no alignment offset
            // is set, and exceptions reach the caller.
            bool result = false;
            try
            {
                // Modifying calls below need an open transaction held by the caller, since this
                // overload starts none.
                Document document = duct.Document;
                Connector airTerminal1_1 = GetValidConnector(airTerminal);
                Connector airTerminal2_2 = GetValidConnector(airTerminal2);
                if (airTerminal1_1 != null && airTerminal2_2 != null)
                {
                    if (airTerminal1_1.IsConnected || airTerminal2_2.IsConnected)
                    {
                        connMSG = "请查看管件是否已经连接";
                        return false;
                    }
                }
                IList<XYZ> airterminal1Points = new List<XYZ>();
                IList<XYZ> airterminal2Points = new List<XYZ>();
                airterminal1Points.Add(airTerminal1_1.Origin);
                airterminal1Points.Add(GetConnectorOffsetPoint(airTerminal1_1));
                airterminal2Points.Add(airTerminal2_2.Origin);
                airterminal2Points.Add(GetConnectorOffsetPoint(airTerminal2_2));
                HYPiping<Duct> ductP1 = new HYPiping<Duct>(duct);
                Curve curve1 = airterminal1Points[0].HYGetBound(airterminal1Points[1]);
                Curve curve2 = ductP1.StartConnector.Origin.HYGetBound(ductP1.EndConnector.Origin);
                Curve curve3 = airterminal2Points[0].HYGetBound(airterminal2Points[1]);
                curve1.MakeUnbound();
                curve2.MakeUnbound();
                curve3.MakeUnbound();
                XYZ jiaoPoint1 = IntersectCurves(curve1, curve2);
                XYZ jiaoPoint2 = IntersectCurves(curve3, curve2);
                if (jiaoPoint1 != null && jiaoPoint2 != null && jiaoPoint1.IsAlmostEqualTo(jiaoPoint2))
                {
                    // Branch duct from the shared point to terminal 1's origin, sized from that
                    // connector; Regenerate runs before ConnectNearConnector so the connection
                    // sees the new size and geometry.
                    Duct terminalDuct1 = HYRevitTools.NewDuct(ductP1.Piping, jiaoPoint1, airTerminal1_1.Origin);
                    SetDuctSizeFromConnector(airTerminal1_1, terminalDuct1, false);
                    document.Regenerate();
                    ConnectNearConnector(airTerminal1_1, terminalDuct1);
                    Duct terminalDuct2 = HYRevitTools.NewDuct(ductP1.Piping, jiaoPoint1, airTerminal2_2.Origin);
                    SetDuctSizeFromConnector(airTerminal2_2, terminalDuct2, false);
                    document.Regenerate();
                    ConnectNearConnector(airTerminal2_2, terminalDuct2);

                    HYPiping<Duct> terminalDuctP1 = new HYPiping<Duct>(terminalDuct1);
                    HYPiping<Duct> terminalDuctP2 = new HYPiping<Duct>(terminalDuct2);
                    // Split at the shared point; the cross below joins ductP1's connector at that
                    // point with splitDucts[1], so it relies on ductP1 still wrapping a piece that
                    // ends there after Separate.
                    IList<Duct> splitDucts = ductP1.Separate(jiaoPoint1);
                    document.Regenerate();
                    // For a main duct not along Y, both branches are turned by PI/2 minus the
                    // duct's angle to X. Example: a duct at PI/6 (30 degrees) gives a turn of PI/3
                    // (60 degrees).
                    if (!ductP1.IsYAxis())
                    {
                        double xyYAngle = ductP1.GetXAxisAngle();
                        terminalDuctP1.Rotate(Math.PI / 2 - xyYAngle);
                        terminalDuctP2.Rotate(Math.PI / 2 - xyYAngle);
                    }
                    if (splitDucts != null)
                    {
                        HYPiping<Duct> splitDuctP2 = new HYPiping<Duct>(splitDucts[1]);
                        // Each cross connector is picked by GetAppropriateConnector as the one
                        // matching the shared point, in the order main piece, other piece, branch
                        // 1, branch 2.
                        document.Create.NewCrossFitting(ductP1.GetAppropriateConnector(jiaoPoint1),
                        splitDuctP2.GetAppropriateConnector(jiaoPoint1),
                        terminalDuctP1.GetAppropriateConnector(jiaoPoint1),
                        terminalDuctP2.GetAppropriateConnector(jiaoPoint1));
                        result = true;
                    }
                    else
                    {
                        result = false;
                    }
                }
                else if (jiaoPoint1 == null && jiaoPoint2 == null)
                {
                    // Same two flags as above; only when both remain 1 is the main duct split and
                    // a cross placed.
                    int result1 = 1;
                    int result2 = 1;
                    IList<XYZ> verticalPoint1 = GetIntersectionPoints(airterminal1Points[0], airterminal1Points[1], ductP1, ref result1);
                    IList<XYZ> verticalPoint2 = GetIntersectionPoints(airterminal2Points[0], airterminal2Points[1], ductP1, ref result2);
                    if (verticalPoint1 != null && verticalPoint1.Count > 1 && verticalPoint2 != null && verticalPoint2.Count > 1 && verticalPoint1[0].IsAlmostEqualTo(verticalPoint2[0]))
                    {
                        // Terminal 1's branch is created, sized, regenerated and connected before
                        // its connector duct is made; terminal 2 follows the same order below.
                        Duct terminalDuct1 = HYRevitTools.NewDuct(ductP1.Piping, verticalPoint1[1], airTerminal1_1.Origin);
                        SetDuctSizeFromConnector(airTerminal1_1, terminalDuct1, false);
                        document.Regenerate();
                        ConnectNearConnector(airTerminal1_1, terminalDuct1);
                        Duct ductTemp1 = HYRevitTools.NewDuct(ductP1.Piping, verticalPoint1[0], verticalPoint1[1]);
                        SetDuctSizeFromConnector(airTerminal1_1, ductTemp1, false);
                        Duct terminalDuct2 = HYRevitTools.NewDuct(ductP1.Piping, verticalPoint2[1], airTerminal2_2.Origin);
                        SetDuctSizeFromConnector(airTerminal2_2, terminalDuct2, false);
                        document.Regenerate();
                        ConnectNearConnector(airTerminal2_2, terminalDuct2);
                        Duct ductTemp2 = HYRevitTools.NewDuct(ductP1.Piping, verticalPoint2[0], verticalPoint2[1]);
                        SetDuctSizeFromConnector(airTerminal2_2, ductTemp2, false);
                        document.Regenerate();
                        HYPiping<Duct> terminalDuctP1 = new HYPiping<Duct>(terminalDuct1);
                        HYPiping<Duct> ductPTemp1 = new HYPiping<Duct>(ductTemp1);
                        HYPiping<Duct> terminalDuctP2 = new HYPiping<Duct>(terminalDuct2);
                        HYPiping<Duct> ductPTemp2 = new HYPiping<Duct>(ductTemp2);
                        // The same angle-based turn as the straight case is applied to the branch
                        // ducts, not to the connector ducts.
                        if (!ductP1.IsYAxis())
                        {
                            double xyYAngle = ductP1.GetXAxisAngle();
                            terminalDuctP1.Rotate(Math.PI / 2 - xyYAngle);
                            terminalDuctP2.Rotate(Math.PI / 2 - xyYAngle);
                        }
                        // Rectangular connector ducts along X are turned 90 degrees before the
                        // elbows, as in the first overload.
                        if (ductPTemp1.IsXAxis() && ductPTemp1.IsRect())
                            ductPTemp1.Rotate90();
                        if (ductPTemp2.IsXAxis() && ductPTemp2.IsRect())
                            ductPTemp2.Rotate90();
                        // Elbows join each branch duct to its connector duct at the corner point;
                        // the returned instance is kept in a local only.
                        FamilyInstance elbowFitting = document.Create.NewElbowFitting(terminalDuctP1.GetAppropriateConnector(verticalPoint1[1]),
                        ductPTemp1.GetAppropriateConnector(verticalPoint1[1]));
                        document.Create.NewElbowFitting(terminalDuctP2.GetAppropriateConnector(verticalPoint2[1]),
                        ductPTemp2.GetAppropriateConnector(verticalPoint2[1]));
                        // A change to either flag ends with the base-alignment message and false,
                        // leaving the ducts and elbows created above.
                        if (result1 == 1 && result2 == 1)
                        {
                            IList<Duct> splitDucts = ductP1.Separate(verticalPoint1[0]);
                            document.Regenerate();
                            if (splitDucts != null)
                            {
                                HYPiping<Duct> splitDuctP2 = new HYPiping<Duct>(splitDucts[1]);
                                // Cross at the shared split point: main piece, other split piece,
                                // then both connector ducts.
                                document.Create.NewCrossFitting(ductP1.GetAppropriateConnector(verticalPoint1[0]),
                                splitDuctP2.GetAppropriateConnector(verticalPoint1[0]),
                                ductPTemp1.GetAppropriateConnector(verticalPoint1[0]), ductPTemp2.GetAppropriateConnector(verticalPoint1[0]));
                                result = true;
                            }
                            else
                            {
                                result = false;
                            }
                        }
                        else
                        {
                            connMSG = "此连接类型不是基准对齐";
                            return false;
                        }
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                result = false;
                // The exception is passed on to the caller instead of being turned into a false
                // result.
                throw ex;
            }
        }

        /// <summary>
        /// 连接四通风管交叉布置
        /// </summary>
        /// <param name="duct">原管</param>
        /// <param name="airTerminal">弯头或电动阀1</param>
        /// <param name="airTerminal2">弯头或电动阀2</param>
        /// <param name="endPoint">风管的Endpoint</param>
        /// <param name="terminalConnType">末端的连接类型 【0-插入，1-对齐】</param>
        /// <param name="crossDirection">连接方向 【若该值不为空, 则第一个终端项做主连接】</param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public IList<Duct> DuctConnectAirTerminalCross(ref Duct duct, FamilyInstance airTerminal, 
            FamilyInstance airTerminal2, ref XYZ endPoint, int terminalConnType, XYZ crossDirection = null)
        {
            // Starts as an empty list; it stays empty when neither geometric case matches, and
            // becomes null when a split fails or an exception occurs.
            IList<Duct> terminalDucts = new List<Duct>();
            SubTransaction tran = null;
            try
            {
                Document document = duct.Document;
                Connector airTerminal1_1 = GetValidConnector(airTerminal);
                Connector airTerminal2_2 = GetValidConnector(airTerminal2);
                // The SubTransaction groups every change made here; the finally block rolls it
                // back unless it was committed, so an exception undoes all ducts and fittings this
                // call created.
                tran = new SubTransaction(document);
                tran.Start();
                IList<XYZ> airterminal1Points = new List<XYZ>();
                IList<XYZ> airterminal2Points = new List<XYZ>();
                airterminal1Points.Add(airTerminal1_1.Origin);
                airterminal1Points.Add(GetConnectorOffsetPoint(airTerminal1_1));
                airterminal2Points.Add(airTerminal2_2.Origin);
                airterminal2Points.Add(GetConnectorOffsetPoint(airTerminal2_2));
                HYPiping<Duct> ductP1 = new HYPiping<Duct>(duct);
                Curve curve1 = airterminal1Points[0].HYGetBound(airterminal1Points[1]);
                Curve curve2 = ductP1.StartConnector.Origin.HYGetBound(ductP1.EndConnector.Origin);
                Curve curve3 = airterminal2Points[0].HYGetBound(airterminal2Points[1]);
                curve1.MakeUnbound();
                curve2.MakeUnbound();
                curve3.MakeUnbound();
                XYZ jiaoPoint1 = IntersectCurves(curve1, curve2);
                XYZ jiaoPoint2 = IntersectCurves(curve3, curve2);
                if (jiaoPoint1 != null && jiaoPoint2 != null && jiaoPoint1.IsAlmostEqualTo(jiaoPoint2))
                {
                    // terminalConnType 0 makes a straight duct from the shared point to the
                    // terminal and connects it; any other value uses CreateFlexDuctConnection from
                    // the same point.
                    Duct terminalDuct1 = null;
                    if (terminalConnType == 0)
                    {
                        terminalDuct1 = HYRevitTools.NewDuct(ductP1.Piping, jiaoPoint1, airTerminal1_1.Origin);
                        document.Regenerate();
                        SetDuctSizeFromConnector(airTerminal1_1, terminalDuct1, false);
                        ConnectNearConnector(airTerminal1_1, terminalDuct1);
                    }
                    else
                    {
                        terminalDuct1 = CreateFlexDuctConnection(document, jiaoPoint1, airTerminal1_1, ductP1);
                        document.Regenerate();
                        SetDuctSizeFromConnector(airTerminal1_1, terminalDuct1, false);
                    }
                    Duct terminalDuct2 = null;
                    if (terminalConnType == 0)
                    {
                        terminalDuct2 = HYRevitTools.NewDuct(ductP1.Piping, jiaoPoint1, airTerminal2_2.Origin);
                        document.Regenerate();
                        SetDuctSizeFromConnector(airTerminal2_2, terminalDuct2, false);
                        ConnectNearConnector(airTerminal2_2, terminalDuct2);
                    }
                    else
                    {
                        terminalDuct2 = CreateFlexDuctConnection(document, jiaoPoint1, airTerminal2_2, ductP1);
                        document.Regenerate();
                        SetDuctSizeFromConnector(airTerminal2_2, terminalDuct2, false);
                    }
                    HYPiping<Duct> terminalDuctP1 = new HYPiping<Duct>(terminalDuct1);
                    HYPiping<Duct> terminalDuctP2 = new HYPiping<Duct>(terminalDuct2);
                    // Split at the shared point; as in the overload above, the cross pairs ductP1
                    // with splitDucts[1] at that point.
                    IList<Duct> splitDucts = ductP1.Separate(jiaoPoint1);
                    document.Regenerate();
                    if (splitDucts != null)
                    {
                        HYPiping<Duct> splitDuctP2 = new HYPiping<Duct>(splitDucts[1]);
                        List<Connector> connectors = new List<Connector>();
                        connectors.Add(ductP1.GetAppropriateConnector(jiaoPoint1));
                        connectors.Add(splitDuctP2.GetAppropriateConnector(jiaoPoint1));
                        connectors.Add(terminalDuctP1.GetAppropriateConnector(jiaoPoint1));
                        connectors.Add(terminalDuctP2.GetAppropriateConnector(jiaoPoint1));
                        // The four connectors are reordered by SortConnectorsByDirection using
                        // crossDirection before the cross is made; the parameter note says a
                        // non-null direction makes the first terminal the main connection.
                        List<Connector> appropriateConnectors = this.SortConnectorsByDirection(connectors, crossDirection);
                        document.Create.NewCrossFitting(appropriateConnectors[0],
                        appropriateConnectors[1],
                        appropriateConnectors[2],
                        appropriateConnectors[3]);
                        document.Regenerate();
                        // In the straight case the returned list holds the two branch ducts that
                        // reach the terminals.
                        terminalDucts.Add(terminalDuctP1.Piping);
                        terminalDucts.Add(terminalDuctP2.Piping);
                        // PickDuctNearestPoint chooses between the two main-duct pieces using
                        // endPoint, which it may update through ref; the chosen piece replaces the
                        // caller's duct so later work continues on it.
                        duct = PickDuctNearestPoint(ductP1, splitDuctP2, ref endPoint);
                    }
                    else
                    {
                        // A failed split returns null, but the transaction still commits, keeping
                        // the branch ducts made above.
                        terminalDucts = null;
                    }
                }
                else if (jiaoPoint1 == null && jiaoPoint2 == null)
                {
                    int result1 = 1;
                    int result2 = 1;
                    IList<XYZ> verticalPoint1 = GetIntersectionPoints(airterminal1Points[0], airterminal1Points[1], ductP1, ref result1);
                    IList<XYZ> verticalPoint2 = GetIntersectionPoints(airterminal2Points[0], airterminal2Points[1], ductP1, ref result2);
                    if (verticalPoint1 != null && verticalPoint1.Count > 1 && verticalPoint2 != null && verticalPoint2.Count > 1 && verticalPoint1[0].IsAlmostEqualTo(verticalPoint2[0]))
                    {
                        // Branch creation follows terminalConnType as in the straight case, with
                        // sizing done before Regenerate here.
                        Duct terminalDuct1 = null;
                        if (terminalConnType == 0)
                        {
                            terminalDuct1 = HYRevitTools.NewDuct(ductP1.Piping, verticalPoint1[1], airTerminal1_1.Origin);
                            SetDuctSizeFromConnector(airTerminal1_1, terminalDuct1, false);
                            document.Regenerate();
                            ConnectNearConnector(airTerminal1_1, terminalDuct1);
                        }
                        else
                        {
                            terminalDuct1 = CreateFlexDuctConnection(document, verticalPoint1[1], airTerminal1_1, ductP1);
                            SetDuctSizeFromConnector(airTerminal1_1, terminalDuct1, false);
                            document.Regenerate();
                        }
                        // Connector duct from the split point to the corner point, sized from
                        // terminal 1's connector.
                        Duct ductTemp1 = HYRevitTools.NewDuct(ductP1.Piping, verticalPoint1[0], verticalPoint1[1]);
                        SetDuctSizeFromConnector(airTerminal1_1, ductTemp1, false);
                        Duct terminalDuct2 = null;
                        if (terminalConnType == 0)
                        {
                            terminalDuct2 = HYRevitTools.NewDuct(ductP1.Piping, verticalPoint2[1], airTerminal2_2.Origin);
                            SetDuctSizeFromConnector(airTerminal2_2, terminalDuct2, false);
                            document.Regenerate();
                            ConnectNearConnector(airTerminal2_2, terminalDuct2);
                        }
                        else
                        {
                            terminalDuct2 = CreateFlexDuctConnection(document, verticalPoint2[1], airTerminal2_2, ductP1);
                            SetDuctSizeFromConnector(airTerminal2_2, terminalDuct2, false);
                            document.Regenerate();
                        }
                        Duct ductTemp2 = HYRevitTools.NewDuct(ductP1.Piping, verticalPoint2[0], verticalPoint2[1]);
                        SetDuctSizeFromConnector(airTerminal2_2, ductTemp2, false);
                        document.Regenerate();
                        HYPiping<Duct> terminalDuctP1 = new HYPiping<Duct>(terminalDuct1);
                        HYPiping<Duct> ductPTemp1 = new HYPiping<Duct>(ductTemp1);
                        HYPiping<Duct> terminalDuctP2 = new HYPiping<Duct>(terminalDuct2);
                        HYPiping<Duct> ductPTemp2 = new HYPiping<Duct>(ductTemp2);
                        // This overload does not turn the branch ducts; only rectangular connector
                        // ducts along X are rotated, before their elbows.
                        if (ductPTemp1.IsXAxis() && ductPTemp1.IsRect())
                            ductPTemp1.Rotate90();
                        if (ductPTemp2.IsXAxis() && ductPTemp2.IsRect())
                            ductPTemp2.Rotate90();
                        FamilyInstance elbowFitting = document.Create.NewElbowFitting(terminalDuctP1.GetAppropriateConnector(verticalPoint1[1]), ductPTemp1.GetAppropriateConnector(verticalPoint1[1]));
                        document.Create.NewElbowFitting(terminalDuctP2.GetAppropriateConnector(verticalPoint2[1]), ductPTemp2.GetAppropriateConnector(verticalPoint2[1]));
                        // Both flags at 1 means the main duct is split and a cross is placed;
                        // otherwise a tee is used instead of reporting an error.
                        if (result1 == 1 && result2 == 1)
                        {
                            IList<Duct> splitDucts = ductP1.Separate(verticalPoint1[0]);
                            document.Regenerate();
                            if (splitDucts != null)
                            {
                                HYPiping<Duct> splitDuctP2 = new HYPiping<Duct>(splitDucts[1]);
                                List<Connector> connectors = new List<Connector>();
                                connectors.Add(ductP1.GetAppropriateConnector(verticalPoint1[0]));
                                connectors.Add(splitDuctP2.GetAppropriateConnector(verticalPoint1[0]));
                                connectors.Add(ductPTemp1.GetAppropriateConnector(verticalPoint1[0]));
                                connectors.Add(ductPTemp2.GetAppropriateConnector(verticalPoint1[0]));
                                // The same direction-based ordering as the straight case is
                                // applied before placing the cross.
                                List<Connector> appropriateConnectors = this.SortConnectorsByDirection(connectors, crossDirection);
                                document.Create.NewCrossFitting(appropriateConnectors[0], appropriateConnectors[1], appropriateConnectors[2], appropriateConnectors[3]);
                                // In the offset case the returned list holds the connector ducts
                                // that meet the cross, not the branch ducts at the terminals.
                                terminalDucts.Add(ductPTemp1.Piping);
                                terminalDucts.Add(ductPTemp2.Piping);
                                duct = PickDuctNearestPoint(ductP1, splitDuctP2, ref endPoint);
                            }
                            else
                            {
                                terminalDucts = null;
                            }
                        }
                        else
                        {
                            // With a flag changed, the main duct is not split: a tee joins the two
                            // connector ducts (first two arguments) to the main duct (third) at
                            // the shared point, and PickDuctNearestEnd chooses the duct handed
                            // back.
                            document.Create.NewTeeFitting(ductPTemp1.GetAppropriateConnector(verticalPoint1[0]),
                                                          ductPTemp2.GetAppropriateConnector(verticalPoint1[0]),
                                                          ductP1.GetAppropriateConnector(verticalPoint1[0]));
                            terminalDucts.Add(ductPTemp1.Piping);
                            terminalDucts.Add(ductPTemp2.Piping);
                            duct = PickDuctNearestEnd(ductP1, ref endPoint);
                        }
                    }
                }
                // Commits even when the list is empty, null or partly built, so whatever was
                // created stays in the document.
                tran.Commit();
                return terminalDucts;
            }
            catch (Exception ex)
            {
                // Any exception returns null; the finally block then rolls back the uncommitted
                // SubTransaction.
                terminalDucts = null;
                return terminalDucts;
            }
            finally
            {
                // The status check keeps the rollback from running after a successful commit, and
                // the null check covers a failure before the SubTransaction was created.
                if (tran != null && tran.GetStatus() != TransactionStatus.Committed)
                {
                    tran.RollBack();
                }
            }
        }
    }
}
