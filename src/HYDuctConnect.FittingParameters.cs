/*
 * Writes duct sizes, angles and a length onto the parameters of duct fitting family instances, and
 * builds four-way cross fittings where two duct runs meet. Each Set helper looks up one fitting
 * parameter by a fixed id or by a name from the string table. It writes the value only when that
 * parameter exists and is writable, and it reports the outcome as an integer code instead of
 * throwing. SetConnectionAngleParameters copies a branch duct's size, and its angle against the
 * main duct, onto the first or second branch slot of a fitting. Both NewCrossFitting overloads
 * reorder the ducts, find where the two runs cross, and turn each run into two opposite pieces.
 * They create the cross inside a sub-transaction, which the finally block rolls back unless it was
 * committed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

using WelviVio.Revit;
using WelviVio.Manuscript;

namespace WelviVio.HVAC
{
    public partial class HYDuctConnect
    {
        /// <summary>
        /// Copies the duct's size onto the fitting connector slot chosen by connectorIndex, which
        /// runs from 1 to 5. Slots 3 and 4 both write the P3 parameters, and slot 5 writes P4.
        /// Returns -1 when fitting or duct is null, 0 when a diameter was written, 1 when both
        /// rectangular sides were written, -2 when the first side was written but the second
        /// failed, and -3 in every other case. An index outside 1 to 5 also gives -3.
        /// </summary>
        private int SetConnectorParameters(FamilyInstance fitting, Duct duct, int connectorIndex, bool isWidthFirst = false)
        {
            if (fitting == null || duct == null) { return -1; }

            Parameter param = null;
            Parameter paramH = null;
            // The diameter is read first. When it is readable and copied successfully, the
            // rectangular sides are never touched.
            Parameter paramD = duct.GetParameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
            // isWidthFirst decides which duct side goes to the H_W slot and which goes to the
            // string-table slot. When it is false, height goes to H_W and width goes to the second
            // slot; when it is true, the two are swapped.
            if (isWidthFirst)
            {
                param = duct.GetParameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                paramH = duct.GetParameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
            }
            else
            {
                param = duct.GetParameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
                paramH = duct.GetParameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
            }

            Parameter paramConnectHeight = null;
            Parameter paramConnectWidth = null;
            Parameter paramConnectDiameter = null;
            bool ret = false;
            // A diameter that is read-only or has no value skips the round path completely. A
            // write that fails also falls through to the rectangular path, because ret stays
            // false.
            if (paramD != null && !paramD.IsReadOnly && paramD.HasValue)
            {
                switch (connectorIndex)
                {
                    case 1:
                        paramConnectDiameter = fitting.GetParameter(ParamId.D_N_P1);
                        if (paramConnectDiameter != null && !paramConnectDiameter.IsReadOnly)
                        {
                            ret = paramConnectDiameter.Set(paramD.AsDouble());
                        }
                        break;
                    case 2:
                        paramConnectDiameter = fitting.GetParameter(ParamId.D_N_P2);
                        if (paramConnectDiameter != null && !paramConnectDiameter.IsReadOnly)
                        {
                            ret = paramConnectDiameter.Set(paramD.AsDouble());
                        }
                        break;
                    case 3:
                        paramConnectDiameter = fitting.GetParameter(ParamId.D_N_P3);
                        if (paramConnectDiameter != null && !paramConnectDiameter.IsReadOnly)
                        {
                            ret = paramConnectDiameter.Set(paramD.AsDouble());
                        }
                        break;
                    // Index 4 reads the same D_N_P3 parameter as index 3. For example, a 0.4
                    // diameter passed with connectorIndex 4 lands in D_N_P3 and the method returns
                    // 0.
                    case 4:
                        paramConnectDiameter = fitting.GetParameter(ParamId.D_N_P3);
                        if (paramConnectDiameter != null && !paramConnectDiameter.IsReadOnly)
                        {
                            ret = paramConnectDiameter.Set(paramD.AsDouble());
                        }
                        break;
                    case 5:
                        paramConnectDiameter = fitting.GetParameter(ParamId.D_N_P4);
                        if (paramConnectDiameter != null && !paramConnectDiameter.IsReadOnly)
                        {
                            ret = paramConnectDiameter.Set(paramD.AsDouble());
                        }
                        break;
                }
                if (ret) { return 0; }
            }
            // ret is still false here, since a successful round write has already returned. It
            // becomes true only if the first rectangular side is written.
            if (param != null && !param.IsReadOnly && param.HasValue)
            {
                switch (connectorIndex)
                {
                    case 1:
                        paramConnectWidth = fitting.GetParameter(ParamId.H_W_P1);
                        if (paramConnectWidth != null && !paramConnectWidth.IsReadOnly)
                        {
                            ret = paramConnectWidth.Set(param.AsDouble());
                        }
                        break;
                    case 2:
                        paramConnectWidth = fitting.GetParameter(ParamId.H_W_P2);
                        if (paramConnectWidth != null && !paramConnectWidth.IsReadOnly)
                        {
                            ret = paramConnectWidth.Set(param.AsDouble());
                        }
                        break;
                    case 3:
                        paramConnectWidth = fitting.GetParameter(ParamId.H_W_P3);
                        if (paramConnectWidth != null && !paramConnectWidth.IsReadOnly)
                        {
                            ret = paramConnectWidth.Set(param.AsDouble());
                        }
                        break;
                    case 4:
                        paramConnectWidth = fitting.GetParameter(ParamId.H_W_P3);
                        if (paramConnectWidth != null && !paramConnectWidth.IsReadOnly)
                        {
                            ret = paramConnectWidth.Set(param.AsDouble());
                        }
                        break;
                    case 5:
                        paramConnectWidth = fitting.GetParameter(ParamId.H_W_P4);
                        if (paramConnectWidth != null && !paramConnectWidth.IsReadOnly)
                        {
                            ret = paramConnectWidth.Set(param.AsDouble());
                        }
                        break;
                }
            }
            // The second side is tried only after the first succeeded. If the first side was not
            // written, the method skips this block and returns -3, even when paramH itself is
            // usable.
            if (paramH != null && !paramH.IsReadOnly && paramH.HasValue && ret)
            {
                switch (connectorIndex)
                {
                    case 1:
                        // The second-side parameter of each slot is looked up by a name taken from
                        // the string table, not by a ParamId. Indices 3 and 4 share the same name.
                        paramConnectHeight = fitting.GetParameter(StringLookup.StringTable.GetString(2120));
                        if (paramConnectHeight != null && !paramConnectHeight.IsReadOnly)
                        {
                            ret = paramConnectHeight.Set(paramH.AsDouble());
                        }
                        break;
                    case 2:
                        paramConnectHeight = fitting.GetParameter(StringLookup.StringTable.GetString(4632));
                        if (paramConnectHeight != null && !paramConnectHeight.IsReadOnly)
                        {
                            ret = paramConnectHeight.Set(paramH.AsDouble());
                        }
                        break;
                    case 3:
                        paramConnectHeight = fitting.GetParameter(StringLookup.StringTable.GetString(4646));
                        if (paramConnectHeight != null && !paramConnectHeight.IsReadOnly)
                        {
                            ret = paramConnectHeight.Set(paramH.AsDouble());
                        }
                        break;
                    case 4:
                        paramConnectHeight = fitting.GetParameter(StringLookup.StringTable.GetString(4646));
                        if (paramConnectHeight != null && !paramConnectHeight.IsReadOnly)
                        {
                            ret = paramConnectHeight.Set(paramH.AsDouble());
                        }
                        break;
                    case 5:
                        paramConnectHeight = fitting.GetParameter(StringLookup.StringTable.GetString(4660));
                        if (paramConnectHeight != null && !paramConnectHeight.IsReadOnly)
                        {
                            ret = paramConnectHeight.Set(paramH.AsDouble());
                        }
                        break;
                }

                // At this point ret reflects only the second write, so a failure here gives -2
                // even though the first side has already been set on the fitting.
                if (ret) { return 1; }
                return -2;
            }

            return -3;
        }

        /// <summary>
        /// Writes value to the ANGLE_N_P parameter picked by index, from 1 to 6. Returns -1 for a
        /// null fitting or a value of zero or less, 0 when the write succeeds, and -2 for an
        /// unknown index, a missing or read-only parameter, or a rejected Set.
        /// </summary>
        private int SetSizeParameter(FamilyInstance fitting, double value, int index)
        {
            if (fitting == null || value <= 0) { return -1; }

            Parameter paramAngle = null;
            // An index outside 1 to 6 leaves paramAngle null, so the method returns -2 without
            // writing anything.
            switch (index)
            {
                case 1:
                    paramAngle = fitting.GetParameter(ParamId.ANGLE_N_P1);
                    break;
                case 2:
                    paramAngle = fitting.GetParameter(ParamId.ANGLE_N_P2);
                    break;
                case 3:
                    paramAngle = fitting.GetParameter(ParamId.ANGLE_N_P3);
                    break;
                case 4:
                    paramAngle = fitting.GetParameter(ParamId.ANGLE_N_P4);
                    break;
                case 5:
                    paramAngle = fitting.GetParameter(ParamId.ANGLE_N_P5);
                    break;
                case 6:
                    paramAngle = fitting.GetParameter(ParamId.ANGLE_N_P6);
                    break;
            }

            bool ret = false;
            if (paramAngle != null && !paramAngle.IsReadOnly)
            {
                ret = paramAngle.Set(value);
            }

            if (ret) { return 0; }
            return -2;
        }

        /// <summary>
        /// Writes value to the H_INTE_JUNCTION_P parameter picked by index, from 1 to 5. It uses
        /// the same return codes as SetSizeParameter: -1 for bad input, 0 on success and -2
        /// otherwise.
        /// </summary>
        private int SetAngleParameter(FamilyInstance fitting, double value, int index)
        {
            if (fitting == null || value <= 0) { return -1; }

            Parameter paramHeight = null;
            switch (index)
            {
                case 1:
                    paramHeight = fitting.GetParameter(ParamId.H_INTE_JUNCTION_P1);

                    break;
                case 2:
                    paramHeight = fitting.GetParameter(ParamId.H_INTE_JUNCTION_P2);

                    break;
                case 3:
                    paramHeight = fitting.GetParameter(ParamId.H_INTE_JUNCTION_P3);

                    break;
                case 4:
                    paramHeight = fitting.GetParameter(ParamId.H_INTE_JUNCTION_P4);

                    break;
                case 5:
                    paramHeight = fitting.GetParameter(ParamId.H_INTE_JUNCTION_P5);
                    break;
            }

            bool ret = false;
            if (paramHeight != null && !paramHeight.IsReadOnly)
            {
                ret = paramHeight.Set(value);
            }
            if (ret) { return 0; }
            return -2;
        }

        /// <summary>
        /// Returns the single largest size across both ducts, taking the larger of each duct's two
        /// reported sizes. For example, a 0.5 by 0.3 rectangular duct against a round 0.4 duct
        /// gives w = 0.5 and h = 0.4, so the result is 0.5.
        /// </summary>
        private double GetLargerDuctSize(Duct firstDuct, Duct secondDuct)
        {
            HYPiping<Duct> hyPiping0 = new HYPiping<Duct>(firstDuct);
            HYPiping<Duct> hyPiping1 = new HYPiping<Duct>(secondDuct);

            double w0 = hyPiping0.GetWeightOrDiameter();
            double h0 = hyPiping0.GetHeightOrDiameter();

            double w1 = hyPiping1.GetWeightOrDiameter();
            double h1 = hyPiping1.GetHeightOrDiameter();

            // Ties keep the first duct's value. Because only the maximum is returned, the order of
            // the arguments does not change the result.
            double w = w0 >= w1 ? w0 : w1;
            double h = h0 >= h1 ? h0 : h1;

            return w >= h ? w : h;
        }

        /// <summary>
        /// Writes value to DUCT_SLOPE_P1, which is the only parameter this method touches. Returns
        /// -1 for a null fitting or a value of zero or less, 0 on success and -2 when the parameter
        /// is missing, read-only or rejects the value.
        /// </summary>
        private int SetLengthParameter(FamilyInstance fitting, double value)
        {
            if (fitting == null || value <= 0) { return -1; }

            Parameter param = null;

            param = fitting.GetParameter(ParamId.DUCT_SLOPE_P1);

            bool ret = false;
            if (param != null && !param.IsReadOnly)
            {
                ret = param.Set(value);
            }
            if (ret) { return 0; }
            return -2;
        }

        /// <summary>
        /// Fills branch slot 1 or 2 of the fitting from branchPiping. Slot 1 uses the P2 size
        /// parameters and ANGLE_N_P1; slot 2 uses the P3 size parameters and ANGLE_N_P2. Any other
        /// index writes nothing. The results of the individual Set calls are ignored.
        /// </summary>
        private void SetConnectionAngleParameters(FamilyInstance fitting, HYPiping<Duct> mainPiping, HYPiping<Duct> branchPiping, int index)
        {
            IList<Connector> hyConnectors = mainPiping.GetAppropriateConnector(branchPiping.Piping);
            double angle = 0;
            // With fewer than two connectors the angle stays 0, so no angle parameter is written
            // later.
            if (hyConnectors != null && hyConnectors.Count > 1)
            {
                // Connectors whose Z axes point in exactly opposite directions face each other, as
                // on a straight run, so the angle is forced to 0 instead of relying on AngleTo for
                // that case.
                if (hyConnectors[0].CoordinateSystem.BasisZ.IsAlmostEqualTo(-hyConnectors[1].CoordinateSystem.BasisZ))
                {
                    angle = 0;
                }
                else
                {
                    // AngleTo gives radians between 0 and pi. For example, perpendicular
                    // connectors give pi/2, about 1.5708.
                    angle = hyConnectors[0].CoordinateSystem.BasisZ.AngleTo(-hyConnectors[1].CoordinateSystem.BasisZ);
                }
            }

            var param0 = branchPiping.Piping.GetParameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
            var param1 = branchPiping.Piping.GetParameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
            var param2 = branchPiping.Piping.GetParameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
            if (1 == index)
            {
                // A branch that reports a diameter parameter is treated as round. Otherwise it is
                // treated as rectangular, with height going to H_W_P2 and width going to the
                // string-table slot.
                if (param0 != null)
                {
                    var paramP1 = fitting.GetParameter(ParamId.D_N_P2);
                    if (paramP1 != null && !paramP1.IsReadOnly) { paramP1.Set(param0.AsDouble()); }
                }
                else
                {
                    var paramP1 = fitting.GetParameter(ParamId.H_W_P2);
                    if (paramP1 != null && !paramP1.IsReadOnly) { paramP1.Set(param2.AsDouble()); }
                    var paramP2 = fitting.GetParameter(StringLookup.StringTable.GetString(4632));
                    if (paramP2 != null && !paramP2.IsReadOnly) { paramP2.Set(param1.AsDouble()); }
                }
                // Angles at or below 0.0001 radians count as straight, so they are not written.
                if (angle > 0.0001)
                {
                    var paramA0 = fitting.GetParameter(ParamId.ANGLE_N_P1);
                    if (paramA0 != null && !paramA0.IsReadOnly) { paramA0.Set(angle); }
                    else
                    {
                        // A fitting without a writable angle parameter is accepted only when the
                        // branch sits within 0.0001 radians of a right angle. Any other angle
                        // throws with the slot-specific message.
                        if (Math.Abs(angle - Math.PI / 2) > 0.0001)
                        {
                            throw new Exception(StringConst.HYTranAngle2);
                        }
                    }
                }
            }
            else if (2 == index)
            {
                // This is the same logic as slot 1, shifted to the P3 size parameters and
                // ANGLE_N_P2.
                if (param0 != null)
                {
                    var paramP1 = fitting.GetParameter(ParamId.D_N_P3);
                    if (paramP1 != null && !paramP1.IsReadOnly) { paramP1.Set(param0.AsDouble()); }
                }
                else
                {
                    var paramP1 = fitting.GetParameter(ParamId.H_W_P3);
                    if (paramP1 != null && !paramP1.IsReadOnly) { paramP1.Set(param2.AsDouble()); }
                    var paramP2 = fitting.GetParameter(StringLookup.StringTable.GetString(4646));
                    if (paramP2 != null && !paramP2.IsReadOnly) { paramP2.Set(param1.AsDouble()); }
                }
                if (angle > 0.0001)
                {
                    var paramA0 = fitting.GetParameter(ParamId.ANGLE_N_P2);
                    if (paramA0 != null && !paramA0.IsReadOnly) { paramA0.Set(angle); }
                    else
                    {
                        if (Math.Abs(angle - Math.PI / 2) > 0.0001)
                        {
                            throw new Exception(StringConst.HYTranAngle3);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Needs at least four ducts and an open transaction on the document, because the
        /// SubTransaction can only start inside one. Any failure, including the count check, is
        /// replaced by an exception carrying the HYTranCrossFailed message. When the runs do not
        /// cross, or their connectors are unsuitable, the method returns false without throwing.
        /// </summary>
        public bool NewCrossFitting(IList<Duct> ducts, XYZ direction = null)
        {
            bool isSucceed = false;
            SubTransaction subTransaction = null;            
            try
            {
                if (ducts.Count < 4) { throw new ArgumentNullException("", ""); }

                Document doc = ducts[0].Document;
                // Later steps assume the order this call returns: entries 0 and 1 form one run,
                // and entries 2 and 3 form the crossing run.
                IList<Duct> arrangedDucts = ArrangeTeeDucts(ducts);
                HYPiping<Duct> p0 = new HYPiping<Duct>(arrangedDucts[0]);
                HYPiping<Duct> p1 = new HYPiping<Duct>(arrangedDucts[1]);
                HYPiping<Duct> p2 = new HYPiping<Duct>(arrangedDucts[2]);
                HYPiping<Duct> p3 = new HYPiping<Duct>(arrangedDucts[3]);
                HYPiping<Duct> pp1 = null;
                HYPiping<Duct> pp3 = null;

                subTransaction = new SubTransaction(doc);
                subTransaction.Start();

                // ct is the point where the two runs cross. When it is null, nothing is created,
                // yet the sub-transaction is still committed and false is returned.
                XYZ ct = p0.IntersectionPoint(p2.Piping);
                if (ct != null)
                {
                    // When one duct passes straight through the crossing point, it is split at ct
                    // and the piece at index 1 becomes the opposite leg. That split stays
                    // committed even if no fitting is created afterwards.
                    if (p0.Piping.UniqueId == p1.Piping.UniqueId)
                    {
                        pp1 = new HYPiping<Duct>(p0.Separate(ct)[1]);
                    }
                    else
                    {
                        // A separate duct counts as the opposite leg only when it lies on the
                        // first duct's line. Otherwise pp1 stays null and no fitting is made.
                        if (p0.IsPipingOnLine(p1.Piping))
                        {
                            pp1 = new HYPiping<Duct>(p1.Piping);
                        }
                    }

                    if (p2.Piping.UniqueId == p3.Piping.UniqueId)
                    {
                        pp3 = new HYPiping<Duct>(p2.Separate(ct)[1]);
                    }
                    else
                    {
                        if (p2.IsPipingOnLine(p3.Piping))
                        {
                            pp3 = new HYPiping<Duct>(p3.Piping);
                        }
                    }

                    if (pp1 != null && pp3 != null)
                    {
                        // Each leg supplies the connector it has at ct. All four must exist and be
                        // free, so a leg that is already attached to something blocks the cross.
                        Connector c0 = p0.GetAppropriateConnector(ct);
                        Connector c1 = pp1.GetAppropriateConnector(ct);
                        Connector c2 = p2.GetAppropriateConnector(ct);
                        Connector c3 = pp3.GetAppropriateConnector(ct);
                        if (c0 != null && !c0.IsConnected && c1 != null && !c1.IsConnected && c2 != null && !c2.IsConnected && c3 != null && !c3.IsConnected)
                        {
                            // With a direction, the connectors are reordered by
                            // SortConnectorsByDirection before creation, and the new fitting is
                            // not passed to ResizeFitting. Without one, the arranged order is used
                            // and the fitting is resized.
                            if (direction != null)
                            {
                                List<Connector> hyConnectors = new List<Connector>() { c0, c1, c2, c3 };
                                List<Connector> newConnectors = SortConnectorsByDirection(hyConnectors, direction);
                                doc.Create.NewCrossFitting(newConnectors[0], newConnectors[1], newConnectors[2], newConnectors[3]);
                                isSucceed = true;
                            }
                            else
                            {
                                FamilyInstance fitting = doc.Create.NewCrossFitting(c0, c1, c2, c3);
                                ResizeFitting(fitting);
                                isSucceed = true;
                            }
                        }
                    }
                }
                // The document is regenerated before commit, so geometry and connections reflect
                // the new fitting and any split.
                doc.Regenerate();
                subTransaction.Commit();

                return isSucceed;
            }
            catch (Exception)
            {
                isSucceed = false;
                throw new Exception(StringConst.HYTranCrossFailed);

            }
            finally
            {
                // This also runs after a normal return. The check on GetStatus keeps a committed
                // sub-transaction from being rolled back, while one left open by an exception is
                // undone.
                if (subTransaction != null)
                {
                    var status = subTransaction.GetStatus();
                    if (TransactionStatus.Committed != status)
                    {
                        subTransaction.RollBack();
                    }
                }
            }
        }
        /// <summary>
        /// Builds the cross exactly as the overload above does. The only difference is that the
        /// caller's list is then replaced in place with main, main's opposite piece, branch and
        /// branch's opposite piece, which hands back any duct created by the split.
        /// </summary>
        public bool NewCrossFitting(ref IList<Duct> ducts, XYZ direction = null)
        {
            bool isSucceed = false;
            SubTransaction subTransaction = null;
            try
            {
                if (ducts.Count < 4) { throw new ArgumentNullException("", ""); }

                Document doc = ducts[0].Document;
                IList<Duct> arrangedDucts = ArrangeTeeDucts(ducts);
                HYPiping<Duct> p0 = new HYPiping<Duct>(arrangedDucts[0]);
                HYPiping<Duct> p1 = new HYPiping<Duct>(arrangedDucts[1]);
                HYPiping<Duct> p2 = new HYPiping<Duct>(arrangedDucts[2]);
                HYPiping<Duct> p3 = new HYPiping<Duct>(arrangedDucts[3]);
                HYPiping<Duct> pp1 = null;
                HYPiping<Duct> pp3 = null;

                subTransaction = new SubTransaction(doc);
                subTransaction.Start();

                XYZ ct = p0.IntersectionPoint(p2.Piping);
                if (ct != null)
                {
                    if (p0.Piping.UniqueId == p1.Piping.UniqueId)
                    {
                        pp1 = new HYPiping<Duct>(p0.Separate(ct)[1]);
                    }
                    else
                    {
                        if (p0.IsPipingOnLine(p1.Piping))
                        {
                            pp1 = new HYPiping<Duct>(p1.Piping);
                        }
                    }

                    if (p2.Piping.UniqueId == p3.Piping.UniqueId)
                    {
                        pp3 = new HYPiping<Duct>(p2.Separate(ct)[1]);
                    }
                    else
                    {
                        if (p2.IsPipingOnLine(p3.Piping))
                        {
                            pp3 = new HYPiping<Duct>(p3.Piping);
                        }
                    }

                    if (pp1 != null && pp3 != null)
                    {
                        Connector c0 = p0.GetAppropriateConnector(ct);
                        Connector c1 = pp1.GetAppropriateConnector(ct);
                        Connector c2 = p2.GetAppropriateConnector(ct);
                        Connector c3 = pp3.GetAppropriateConnector(ct);
                        if (c0 != null && !c0.IsConnected && c1 != null && !c1.IsConnected && c2 != null && !c2.IsConnected && c3 != null && !c3.IsConnected)
                        {
                            if (direction != null)
                            {
                                List<Connector> hyConnectors = new List<Connector>() { c0, c1, c2, c3 };
                                List<Connector> newConnectors = SortConnectorsByDirection(hyConnectors, direction);
                                doc.Create.NewCrossFitting(newConnectors[0], newConnectors[1], newConnectors[2], newConnectors[3]);
                                isSucceed = true;
                            }
                            else
                            {
                                FamilyInstance fitting = doc.Create.NewCrossFitting(c0, c1, c2, c3);
                                ResizeFitting(fitting);
                                isSucceed = true;
                            }
                        }
                    }
                }
                // The list is rebuilt before commit, only when both pairs were found, so lines
                // that do not meet give false as in the overload above.
                if (pp1 != null && pp3 != null)
                {
                    // Clear and Add work on the caller's own list object, so the list must be
                    // modifiable. A fixed-size list such as an array makes Clear throw, and that
                    // error surfaces as HYTranCrossFailed.
                    ducts.Clear();
                    ducts.Add(p0.Piping);
                    ducts.Add(pp1.Piping);
                    ducts.Add(p2.Piping);
                    ducts.Add(pp3.Piping);
                }

                doc.Regenerate();
                subTransaction.Commit();

                return isSucceed;
            }
            catch (Exception)
            {
                isSucceed = false;
                throw new Exception(StringConst.HYTranCrossFailed);

            }
            finally
            {
                if (subTransaction != null)
                {
                    var status = subTransaction.GetStatus();
                    if (TransactionStatus.Committed != status)
                    {
                        subTransaction.RollBack();
                    }
                }
            }
        }
    }
}
