/*
 * Connects three ducts with a Y-shaped tee fitting in a Revit document, and orients and aligns a
 * single family instance onto a duct line. NewTeeFittingY runs a chain of checks on the ducts,
 * their geometry and the angles between their nearest connectors, then picks a family name from
 * the caller's list. It places the tee, sizes it, turns it about a vertical axis and mirrors it
 * when the branch lands on the wrong side. Each branch is then joined directly or through a
 * transition fitting, all inside one SubTransaction that its finally block rolls back unless it
 * committed. The mirror helpers share one pattern: list the duct fittings, mirror, find the new
 * instance by comparing lists, delete the old one and hand the new one back through the ref
 * parameter.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using WelviVio.Revit;
using WelviVio.Revit.RevitExtension;
using System;
using System.Collections.Generic;

namespace WelviVio.HVAC
{
    /// <summary>
    /// HVAC专业 风管构件连接相关
    /// 1.连接三通
    /// </summary>
    public partial class HYDuctConnect
    {
        #region 调整构件旋转角度 移动构件
        /// <summary>
        /// 1.旋转构件使其风管连接件朝向与传入方向相反
        /// 2.移动构件使得连接件处于风管中心线位置
        /// </summary>
        public void RotateFamilyInstance(FamilyInstance terminal, XYZ faceVector, XYZ pointOnDuctLine)
        {
            // World up direction, used to detect a vertical face vector and as the default
            // rotation axis.
            XYZ xyZ = new XYZ(0.0, 0.0, 1.0);
            // Tolerance for the vertical test below.
            double num2 = 0.0001;
            // Rotation axis; stays world Z unless the face vector is vertical.
            XYZ xyZ2 = new XYZ(0.0, 0.0, 1.0);
            double angle = 0.0;
            // Current facing of the instance's HVAC connector, taken before any rotation; the
            // angle below is measured from it.
            XYZ vector = HYRevitTools.GetElementConnector(Domain.DomainHvac, terminal).CoordinateSystem.BasisZ;
            // Rotation pivot; the cast assumes a point-based instance, otherwise this line throws
            // a NullReferenceException.
            XYZ point = (terminal.Location as LocationPoint).Point;
            HYRotateFamilyInstance hYRotateFamilyInstance = new HYRotateFamilyInstance();
            // Turning about world Z cannot change a vertical facing, so for an up or down face
            // vector the axis becomes the normalized cross product of the connector direction and
            // Z, which is horizontal and perpendicular to the connector.
            if (faceVector.IsAlmostEqualTo(xyZ, num2) || faceVector.IsAlmostEqualTo(xyZ * -1.0, num2))
            {
                xyZ2 = vector.CrossProduct(xyZ).Normalize();
            }
            // The target is the reversed face vector, so the connector ends up pointing back
            // against faceVector. The angle comes from GetTwoVectorAngle about the chosen axis, in
            // radians.
            angle = HYRevitTools.GetTwoVectorAngle(vector, faceVector * -1.0, xyZ2);
            // Converted to degrees because RotateElem is given degrees here; for example π/2
            // becomes 90.
            hYRotateFamilyInstance.RotateElem(terminal, point, xyZ2, angle * 180.0 / Math.PI);
            // Alignment runs after the rotation because it reads the connector origin, which the
            // rotation moves.
            AlignTerminalToDuctLine(terminal, faceVector, pointOnDuctLine);
        }
        #endregion

        #region 构件对齐
        /// <summary>
        /// 移动构件实例 使得其风管连接件落在经过给定点、沿给定方向的直线上
        /// 移动量为连接件原点到该直线投影点的向量
        /// </summary>
        private void AlignTerminalToDuctLine(FamilyInstance terminal, XYZ faceVector, XYZ pointOnDuctLine)
        {
            // Re-read after any earlier rotation, so the origin below reflects the instance's
            // current placement.
            Connector connectorWithDomainTypeDuct1 = HYRevitTools.GetElementConnector(Domain.DomainHvac, terminal);
            HYRotateFamilyInstance hYRotateFamilyInstance = new HYRotateFamilyInstance();
            // The second point is 2 × faceVector past the given point, which only fixes the
            // direction; the length does not matter once the line is unbounded.
            HYLine hYLine = new HYLine(pointOnDuctLine, pointOnDuctLine.Add(2.0 * faceVector));
            // Unbounded so the projection below is not clamped to the segment's two ends.
            hYLine.MakeUnBound();
            XYZ origin = connectorWithDomainTypeDuct1.Origin;
            // Offset from the connector to its foot point on the line, perpendicular to
            // faceVector. Example: line through (0,0,0) along X, connector at (3,1,2): the
            // projection is (3,0,0) and the move is (0,-1,-2).
            XYZ move = hYLine.GetProject(origin) - origin;
            hYRotateFamilyInstance.MoveElem(move, terminal);
        }
        #endregion

        #region 新建三通构件 三个直接连接的管道
        /// <summary>
        /// 用Y形三通连接三根风管
        /// listName为null时直接连接风管；否则按风管关系从listName中选取三通族名称
        /// </summary>
        public FamilyInstance NewTeeFittingY(IList<Autodesk.Revit.DB.Mechanical.Duct> ducts, IList<XYZ> xyzs, List<string> listName, ref string connMSG)
        {
            // Kept outside the try so the finally block can roll it back on any early return or
            // exception.
            SubTransaction subTransaction = null;
            // Every failure path returns this variable, so failures return null with connMSG set.
            FamilyInstance familyInstance = null;
            // Needed by the finally block; stays null when the count check fails.
            Document document = null;
            FamilyInstance result;
            try
            {
                // Each duct must come with a pick point at the same index; the points pick which
                // end of each duct faces the tee.
                if (ducts.Count != 3 || xyzs.Count != 3)
                {
                    connMSG = StringLookup.StringTable.GetString(2200);
                    result = familyInstance;
                }
                else
                {
                    document = ducts[0].Document;
                    // Wraps each duct with its pick point; index 0 is the main duct joined to the
                    // tee's main connector, and indexes 1 and 2 are the branches.
                    HYPiping<Autodesk.Revit.DB.Mechanical.Duct> hYPiping = new HYPiping<Autodesk.Revit.DB.Mechanical.Duct>(ducts[0], xyzs[0]);
                    HYPiping<Autodesk.Revit.DB.Mechanical.Duct> hYPiping2 = new HYPiping<Autodesk.Revit.DB.Mechanical.Duct>(ducts[1], xyzs[1]);
                    HYPiping<Autodesk.Revit.DB.Mechanical.Duct> hYPiping3 = new HYPiping<Autodesk.Revit.DB.Mechanical.Duct>(ducts[2], xyzs[2]);
                    // Assigned later as a fresh wrapper around duct 2; every later use of the
                    // second branch goes through it.
                    HYPiping<Autodesk.Revit.DB.Mechanical.Duct> hYPiping4 = null;
                    // The four identity checks reject all three ducts being one element, then each
                    // pair being the same element, each with its own message.
                    if (hYPiping.Piping.Id.Equals(hYPiping2.Piping.Id) && hYPiping.Piping.Id.Equals(hYPiping3.Piping.Id))
                    {
                        connMSG = StringLookup.StringTable.GetString(2228);
                        result = familyInstance;
                    }
                    else
                    {
                        if (hYPiping.Piping.Id.Equals(hYPiping3.Piping.Id))
                        {
                            connMSG = StringLookup.StringTable.GetString(2260);
                            result = familyInstance;
                        }
                        else
                        {
                            if (hYPiping.Piping.Id.Equals(hYPiping2.Piping.Id))
                            {
                                connMSG = StringLookup.StringTable.GetString(2972);
                                result = familyInstance;
                            }
                            else
                            {
                                if (hYPiping2.Piping.Id.Equals(hYPiping3.Piping.Id))
                                {
                                    connMSG = StringLookup.StringTable.GetString(2302);
                                    result = familyInstance;
                                }
                                else
                                {
                                    XYZ origin;
                                    XYZ xYZ;
                                    HYLine hYLine;
                                    XYZ origin2;
                                    XYZ xYZ3;
                                    Line line;
                                    XYZ origin3;
                                    XYZ xYZ2;
                                    HYLine other;
                                    XYZ dLineP;
                                    // A null listName skips placing a named family and hands the
                                    // ducts to NewSomeConnect; this path always returns null even
                                    // when the connection is made.
                                    if (listName == null)
                                    {
                                        IList<Autodesk.Revit.DB.Mechanical.Duct> list = new List<Autodesk.Revit.DB.Mechanical.Duct>();
                                        list.Add(ducts[0]);
                                        // Duct 1 is added only when its Id differs from duct 0, so
                                        // the list never holds the same element twice at its head.
                                        if (ducts[0].Id != ducts[1].Id)
                                        {
                                            list.Add(ducts[1]);
                                        }
                                        list.Add(ducts[2]);
                                        this.NewSomeConnect(list);
                                        result = null;
                                    }
                                    else
                                    {
                                        // An empty, non-null list has no family name to place, so
                                        // it is a failure rather than the direct-connect path.
                                        if (listName.Count <= 0)
                                        {
                                            connMSG = StringLookup.StringTable.GetString(2344);
                                            result = familyInstance;
                                        }
                                        else
                                        {
                                            // Segments between each duct's start and end
                                            // connectors: an HYLine for duct 0 and duct 2, a
                                            // bounded Line for duct 1.
                                            origin = hYPiping.StartConnector.Origin;
                                            xYZ = hYPiping.EndConnector.Origin;
                                            hYLine = new HYLine(origin, xYZ);
                                            origin2 = hYPiping2.StartConnector.Origin;
                                            xYZ3 = hYPiping2.EndConnector.Origin;
                                            line = HYLineEx.HYGetBound(origin2, xYZ3);
                                            origin3 = hYPiping3.StartConnector.Origin;
                                            xYZ2 = hYPiping3.EndConnector.Origin;
                                            other = new HYLine(origin3, xYZ2);
                                            // Rejects a main duct that HYLine.IsVertical flags
                                            // against duct 2, or that is parallel to it within
                                            // 0.0001.
                                            if (hYLine.IsVertical(other.Line) || hYLine.IsParallel(other.Line, 0.0001))
                                            {
                                                connMSG = StringLookup.StringTable.GetString(3154);
                                                result = familyInstance;
                                            }
                                            else
                                            {
                                                // The same two tests against duct 1, with a
                                                // different message.
                                                if (hYLine.IsVertical(line) || hYLine.IsParallel(line, 0.0001))
                                                {
                                                    connMSG = StringLookup.StringTable.GetString(3204);
                                                    result = familyInstance;
                                                }
                                                else
                                                {
                                                    // GetDLineP takes duct 2's endpoints and then duct
                                                    // 0's; the point it returns is the tee's insertion
                                                    // point and the reference for picking each duct's
                                                    // nearer connector. A null result ends the attempt.
                                                    dLineP = HYRevitTools.GetDLineP(origin3, xYZ2, origin, xYZ);
                                                    if (dLineP == null)
                                                    {
                                                        connMSG = StringLookup.StringTable.GetString(2454);
                                                        result = familyInstance;
                                                    }
                                                    else
                                                    {
                                                        if (hYPiping3.Piping.UniqueId == hYPiping2.Piping.UniqueId)
                                                        {
                                                            connMSG = StringLookup.StringTable.GetString(3254);
                                                            result = familyInstance;
                                                        }
                                                        else
                                                        {
                                                            // Wraps duct 1 again with its original pick point;
                                                            // the rest of the method uses this wrapper for duct
                                                            // 1.
                                                            hYPiping4 = new HYPiping<Autodesk.Revit.DB.Mechanical.Duct>(hYPiping2.Piping, hYPiping2.GlobalPoint);
                                                            // For each duct, the connector nearer to the tee
                                                            // point; the false argument is passed through
                                                            // unchanged to GetCloseConnector.
                                                            Connector closeConnector = hYPiping.GetCloseConnector(dLineP, false);
                                                            Connector closeConnector2 = hYPiping4.GetCloseConnector(dLineP, false);
                                                            Connector closeConnector3 = hYPiping3.GetCloseConnector(dLineP, false);
                                                            // Connector Z axes point out of each duct end, so
                                                            // the angles between them are the angles between the
                                                            // duct ends meeting at the tee.
                                                            XYZ basisZ = closeConnector.CoordinateSystem.BasisZ;
                                                            XYZ basisZ2 = closeConnector2.CoordinateSystem.BasisZ;
                                                            XYZ basisZ3 = closeConnector3.CoordinateSystem.BasisZ;
                                                            // Pairwise angles in degrees: num is main to duct 1,
                                                            // num2 is main to duct 2 and num3 is between the two
                                                            // branches.
                                                            double num = basisZ.AngleTo(basisZ2) * 180.0 / Math.PI;
                                                            double num2 = basisZ.AngleTo(basisZ3) * 180.0 / Math.PI;
                                                            double num3 = basisZ2.AngleTo(basisZ3) * 180.0 / Math.PI;
                                                            // Each branch must meet the main duct at 119° to
                                                            // 151° inclusive; for example 135 passes, and 118 or
                                                            // 152 fails.
                                                            if (num - 119.0 < 0.0 || num - 151.0 > 0.0)
                                                            {
                                                                connMSG = StringLookup.StringTable.GetString(3290);
                                                                result = familyInstance;
                                                            }
                                                            else
                                                            {
                                                                if (num2 - 119.0 < 0.0 || num2 - 151.0 > 0.0)
                                                                {
                                                                    connMSG = StringLookup.StringTable.GetString(3358);
                                                                    result = familyInstance;
                                                                }
                                                                else
                                                                {
                                                                    // Three unit vectors give angles adding to 360 only
                                                                    // when they lie in one plane and no one of them sits
                                                                    // between the other two. Example: 135 + 135 + 90 =
                                                                    // 360 passes; a branch tilted out of the plane gives
                                                                    // a smaller sum and fails.
                                                                    if (Math.Abs(num + num2 + num3 - 360.0) > 0.0001)
                                                                    {
                                                                        connMSG = StringLookup.StringTable.GetString(3426);
                                                                        result = familyInstance;
                                                                    }
                                                                    else
                                                                    {
                                                                        string text = "";
                                                                        // The relation code between the main duct and duct 2
                                                                        // picks the family name: -1 fails, 0 uses
                                                                        // listName[0], 1 uses listName[1], 2 uses
                                                                        // listName[2], and any other value falls back to
                                                                        // listName[1]. The list must hold an entry at the
                                                                        // chosen index.
                                                                        int num4 = hYPiping.CheckDuctsRelation(hYPiping.Piping, hYPiping3.Piping);
                                                                        if (num4 == -1)
                                                                        {
                                                                            connMSG = StringLookup.StringTable.GetString(2580);
                                                                            result = familyInstance;
                                                                        }
                                                                        else
                                                                        {
                                                                            if (num4 == 0)
                                                                            {
                                                                                text = listName[0];
                                                                            }
                                                                            else
                                                                            {
                                                                                if (num4 == 1)
                                                                                {
                                                                                    text = listName[1];
                                                                                }
                                                                                else
                                                                                {
                                                                                    if (num4 == 2)
                                                                                    {
                                                                                        text = listName[2];
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        text = listName[1];
                                                                                    }
                                                                                }
                                                                            }
                                                                            string text2 = "";
                                                                            ConnectDuctManage connectDuctManage = new ConnectDuctManage();
                                                                            // text2 receives a message from GetFamilySymbol;
                                                                            // when no symbol comes back, that message is used if
                                                                            // it has text, otherwise a default one.
                                                                            FamilySymbol familySymbol = connectDuctManage.GetFamilySymbol(text, document, ref text2);
                                                                            if (familySymbol == null)
                                                                            {
                                                                                if (!string.IsNullOrEmpty(text2))
                                                                                {
                                                                                    connMSG = text2;
                                                                                    result = familyInstance;
                                                                                }
                                                                                else
                                                                                {
                                                                                    connMSG = StringLookup.StringTable.GetString(2602);
                                                                                    result = familyInstance;
                                                                                }
                                                                            }
                                                                            else
                                                                            {
                                                                                WelviVio.Revit.ConnectHelper connectHelper = new WelviVio.Revit.ConnectHelper();
                                                                                // All model changes from here on belong to this
                                                                                // subtransaction. Any return before Commit leaves it
                                                                                // uncommitted, so the finally block rolls back the
                                                                                // placed tee and any connections.
                                                                                subTransaction = new SubTransaction(document);
                                                                                subTransaction.Start();
                                                                                HYRotateFamilyInstance hYRotateFamilyInstance = new HYRotateFamilyInstance();
                                                                                // Revit requires a symbol to be active before an
                                                                                // instance of it can be placed.
                                                                                WelviVio.Revit.UnifiedModified.ActivateFamilySymbol(familySymbol);
                                                                                // Placed at the tee point with the symbol's default
                                                                                // orientation; the rotation and mirror below fix its
                                                                                // facing.
                                                                                FamilyInstance familyInstance2 = document.Create.NewFamilyInstance(dLineP, familySymbol, StructuralType.NonStructural);
                                                                                // Regenerates so the new instance's connectors have
                                                                                // real positions and directions before they are
                                                                                // queried.
                                                                                document.Regenerate();
                                                                                Connector teeMainConnector = connectHelper.GetTeeMainConnector(familyInstance2);
                                                                                // Horizontal unit diagonals at +45° and −45° about
                                                                                // the X axis. Their negations are handed to
                                                                                // GetTeeOutConnector to pick the two outlet
                                                                                // connectors of the unrotated tee.
                                                                                XYZ teeOutConnectorVector = new XYZ(Math.Sqrt(2.0) / 2.0, Math.Sqrt(2.0) / 2.0, 0.0);
                                                                                XYZ teeOutConnectorVector2 = new XYZ(Math.Sqrt(2.0) / 2.0, -1.0 * Math.Sqrt(2.0) / 2.0, 0.0);
                                                                                Connector teeOutConnector = connectHelper.GetTeeOutConnector(familyInstance2, -1.0 * teeOutConnectorVector);
                                                                                Connector teeOutConnector2 = connectHelper.GetTeeOutConnector(familyInstance2, -1.0 * teeOutConnectorVector2);
                                                                                // Sets tee connector 1 from the main duct; a result
                                                                                // of 0 or 1 counts as success and anything else
                                                                                // fails.
                                                                                int num5 = this.SetConnectorParameters(familyInstance2, hYPiping.Piping, 1, false);
                                                                                if (num5 != 0 && num5 != 1)
                                                                                {
                                                                                    connMSG = StringLookup.StringTable.GetString(3482);
                                                                                    result = familyInstance;
                                                                                }
                                                                                else
                                                                                {
                                                                                    // Connector 2 takes the first branch's values.
                                                                                    num5 = this.SetConnectorParameters(familyInstance2, hYPiping4.Piping, 2, false);
                                                                                    if (num5 != 0 && num5 != 1)
                                                                                    {
                                                                                        connMSG = StringLookup.StringTable.GetString(3532);
                                                                                        result = familyInstance;
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        // The branch angle parameter (slot 5) is the
                                                                                        // deviation from straight, in radians: a 135° angle
                                                                                        // between connectors gives 45°, which is π/4.
                                                                                        num5 = this.SetSizeParameter(familyInstance2, (180.0 - num) * Math.PI / 180.0, 5);
                                                                                        if (num5 != 0)
                                                                                        {
                                                                                            connMSG = StringLookup.StringTable.GetString(3582);
                                                                                            result = familyInstance;
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            // Connector 3 takes the second branch's values.
                                                                                            num5 = this.SetConnectorParameters(familyInstance2, hYPiping3.Piping, 3, false);
                                                                                            if (num5 != 0 && num5 != 1)
                                                                                            {
                                                                                                connMSG = StringLookup.StringTable.GetString(3632);
                                                                                                result = familyInstance;
                                                                                            }
                                                                                            else
                                                                                            {
                                                                                                // Slot 6 takes the second branch's deviation, worked
                                                                                                // out the same way from num2.
                                                                                                num5 = this.SetSizeParameter(familyInstance2, (180.0 - num2) * Math.PI / 180.0, 6);
                                                                                                if (num5 != 0)
                                                                                                {
                                                                                                    connMSG = StringLookup.StringTable.GetString(3682);
                                                                                                    result = familyInstance;
                                                                                                }
                                                                                                else
                                                                                                {
                                                                                                    // Shifts the tee 0.05 internal units along its main
                                                                                                    // connector's facing before it is turned.
                                                                                                    hYRotateFamilyInstance.MoveFamilyInstance(familyInstance2, teeMainConnector.CoordinateSystem.BasisZ * 0.05);
                                                                                                    // Vertical axis through the tee point, unbounded, so
                                                                                                    // the turn below stays in plan and keeps the tee's
                                                                                                    // height.
                                                                                                    Line line2 = HYLineEx.HYGetBound(dLineP, dLineP + new XYZ(0.0, 0.0, 1.0));
                                                                                                    line2.MakeUnbound();
                                                                                                    // Stays 0 when either connector is null or the tee's
                                                                                                    // main connector already faces duct 0's connector
                                                                                                    // head-on, so no turn is made.
                                                                                                    double num6 = 0.0;
                                                                                                    if (teeMainConnector != null && closeConnector != null && !teeMainConnector.CoordinateSystem.BasisZ.IsAlmostEqualTo(-closeConnector.CoordinateSystem.BasisZ))
                                                                                                    {
                                                                                                        // AngleTo is unsigned (0 to π), so this gives how
                                                                                                        // far to turn but not which way.
                                                                                                        num6 = closeConnector.CoordinateSystem.BasisZ.AngleTo(-teeMainConnector.CoordinateSystem.BasisZ);
                                                                                                    }
                                                                                                    if (num6 > 0.0001)
                                                                                                    {
                                                                                                        // Tries the positive direction first.
                                                                                                        ElementTransformUtils.RotateElement(document, familyInstance2.Id, line2, num6);
                                                                                                        document.Regenerate();
                                                                                                        // If the positive turn went the wrong way, turning
                                                                                                        // by 2π − 2·num6 more gives a net −num6. Example:
                                                                                                        // num6 = 0.3 gives +0.3, then +5.68, which equals
                                                                                                        // −0.3 overall.
                                                                                                        if (!closeConnector.CoordinateSystem.BasisZ.IsAlmostEqualTo(-teeMainConnector.CoordinateSystem.BasisZ))
                                                                                                        {
                                                                                                            ElementTransformUtils.RotateElement(document, familyInstance2.Id, line2, System.Math.PI * 2.0 - 2.0 * num6);
                                                                                                            document.Regenerate();
                                                                                                        }
                                                                                                    }
                                                                                                    // Text already in connMSG at this point ends the
                                                                                                    // attempt; the result is null and the finally block
                                                                                                    // rolls back.
                                                                                                    if (!string.IsNullOrEmpty(connMSG))
                                                                                                    {
                                                                                                        result = familyInstance;
                                                                                                    }
                                                                                                    else
                                                                                                    {
                                                                                                        // The result of CheckConnLocation for the outlet
                                                                                                        // meant for duct 2 against that duct's connector.
                                                                                                        // Any value other than 0 or 1 is taken to mean the
                                                                                                        // tee has the wrong handedness, so it is mirrored.
                                                                                                        int num7 = hYPiping.CheckConnLocation(teeOutConnector2, closeConnector3);
                                                                                                        if (num7 != 1 && num7 != 0)
                                                                                                        {
                                                                                                            // Mirroring swaps familyInstance2 for a new instance
                                                                                                            // through the ref argument, so the old connector
                                                                                                            // references are stale and are replaced from the
                                                                                                            // returned list.
                                                                                                            IList<Connector> list2 = this.MirrorFittingAndFindConnectors(teeMainConnector, closeConnector2, closeConnector3, ref familyInstance2);
                                                                                                            // An empty list means no new fitting was found after
                                                                                                            // mirroring.
                                                                                                            if (list2.Count <= 0)
                                                                                                            {
                                                                                                                connMSG = StringLookup.StringTable.GetString(2712);
                                                                                                                result = familyInstance;
                                                                                                                // Returning inside the try still runs finally, which
                                                                                                                // rolls back the uncommitted subtransaction.
                                                                                                                return result;
                                                                                                            }
                                                                                                            // The helper returns [main, outlet facing duct 1,
                                                                                                            // outlet facing duct 2], which is why index 1 goes
                                                                                                            // to the first outlet and index 0 to the main
                                                                                                            // connector.
                                                                                                            teeOutConnector = list2[1];
                                                                                                            teeMainConnector = list2[0];
                                                                                                            teeOutConnector2 = list2[2];
                                                                                                        }
                                                                                                        // Rechecked after any mirror: -1 and -2 are failures
                                                                                                        // with their own messages, 1 allows a direct join
                                                                                                        // and 0 needs a transition.
                                                                                                        num7 = hYPiping.CheckConnLocation(teeOutConnector2, closeConnector3);
                                                                                                        if (num7 == -1)
                                                                                                        {
                                                                                                            connMSG = StringLookup.StringTable.GetString(2736);
                                                                                                            result = familyInstance;
                                                                                                        }
                                                                                                        else
                                                                                                        {
                                                                                                            if (num7 == -2)
                                                                                                            {
                                                                                                                connMSG = StringLookup.StringTable.GetString(2758);
                                                                                                                result = familyInstance;
                                                                                                            }
                                                                                                            else
                                                                                                            {
                                                                                                                Connector newMadeConnector = null;
                                                                                                                Autodesk.Revit.DB.Mechanical.Duct duct = null;
                                                                                                                FamilyInstance familyInstance3 = null;
                                                                                                                Connector connector = null;
                                                                                                                Connector connector2 = null;
                                                                                                                // The main duct always joins the tee's main
                                                                                                                // connector directly.
                                                                                                                closeConnector.ConnectTo(teeMainConnector);
                                                                                                                IList<Autodesk.Revit.DB.Mechanical.Duct> list3 = new List<Autodesk.Revit.DB.Mechanical.Duct>();
                                                                                                                list3.Add(hYPiping.Piping);
                                                                                                                list3.Add(hYPiping3.Piping);
                                                                                                                list3.Add(hYPiping4.Piping);
                                                                                                                // The three ducts are handed to SetDuctReduceFitting
                                                                                                                // before the branch joins are made.
                                                                                                                connectDuctManage.SetDuctReduceFitting(list3);
                                                                                                                if (num7 == 1)
                                                                                                                {
                                                                                                                    // A direct join needs matching size and shape;
                                                                                                                    // otherwise a transition fitting bridges the gap.
                                                                                                                    if (this.IsSameSizeAndShape(teeOutConnector2, closeConnector3))
                                                                                                                    {
                                                                                                                        closeConnector3.ConnectTo(teeOutConnector2);
                                                                                                                    }
                                                                                                                    else
                                                                                                                    {
                                                                                                                        // The transition is built by creating a temporary
                                                                                                                        // duct from the outlet (using duct 1 as the source),
                                                                                                                        // fitting a transition between its new connector and
                                                                                                                        // duct 2's connector, then deleting the temporary
                                                                                                                        // duct.
                                                                                                                        newMadeConnector = this.CreateConnectingDuct(hYPiping4.Piping, teeOutConnector2, ref duct);
                                                                                                                        familyInstance3 = document.Create.NewTransitionFitting(newMadeConnector, closeConnector3);
                                                                                                                        document.DeleteElement(duct);
                                                                                                                        // Regenerates after the delete so the connector
                                                                                                                        // lookups below see the current model.
                                                                                                                        document.Regenerate();
                                                                                                                        connector = this.GetFaceToConnector(familyInstance2, closeConnector3);
                                                                                                                        connector2 = this.GetFaceToConnector(familyInstance3, teeOutConnector2);
                                                                                                                        // The tee and the transition are connected only when
                                                                                                                        // a facing connector is found on each; otherwise
                                                                                                                        // they stay unjoined and no message is set.
                                                                                                                        if (connector != null && connector2 != null)
                                                                                                                        {
                                                                                                                            connector.ConnectTo(connector2);
                                                                                                                        }
                                                                                                                    }
                                                                                                                }
                                                                                                                else
                                                                                                                {
                                                                                                                    // Result 0 always takes the transition route, built
                                                                                                                    // the same way as above.
                                                                                                                    newMadeConnector = this.CreateConnectingDuct(hYPiping4.Piping, teeOutConnector2, ref duct);
                                                                                                                    familyInstance3 = document.Create.NewTransitionFitting(newMadeConnector, closeConnector3);
                                                                                                                    document.DeleteElement(duct);
                                                                                                                    document.Regenerate();
                                                                                                                    connector = this.GetFaceToConnector(familyInstance2, closeConnector3);
                                                                                                                    connector2 = this.GetFaceToConnector(familyInstance3, teeOutConnector2);
                                                                                                                    if (connector != null && connector2 != null)
                                                                                                                    {
                                                                                                                        connector.ConnectTo(connector2);
                                                                                                                    }
                                                                                                                }
                                                                                                                // The same test for duct 1 and its outlet, with the
                                                                                                                // two connectors passed in the other order; 1 allows
                                                                                                                // a direct join, 0 needs a transition, and anything
                                                                                                                // else fails.
                                                                                                                int num8 = hYPiping.CheckConnLocation(closeConnector2, teeOutConnector);
                                                                                                                if (num8 == 1)
                                                                                                                {
                                                                                                                    if (this.IsSameSizeAndShape(closeConnector2, teeOutConnector))
                                                                                                                    {
                                                                                                                        closeConnector2.ConnectTo(teeOutConnector);
                                                                                                                    }
                                                                                                                    else
                                                                                                                    {
                                                                                                                        newMadeConnector = this.CreateConnectingDuct(hYPiping4.Piping, teeOutConnector, ref duct);
                                                                                                                        familyInstance3 = document.Create.NewTransitionFitting(newMadeConnector, closeConnector2);
                                                                                                                        document.DeleteElement(duct);
                                                                                                                        document.Regenerate();
                                                                                                                        connector = this.GetFaceToConnector(familyInstance2, closeConnector2);
                                                                                                                        connector2 = this.GetFaceToConnector(familyInstance3, teeOutConnector);
                                                                                                                        if (connector != null && connector2 != null)
                                                                                                                        {
                                                                                                                            connector.ConnectTo(connector2);
                                                                                                                        }
                                                                                                                    }
                                                                                                                }
                                                                                                                else
                                                                                                                {
                                                                                                                    if (num8 == 0)
                                                                                                                    {
                                                                                                                        newMadeConnector = this.CreateConnectingDuct(hYPiping4.Piping, teeOutConnector, ref duct);
                                                                                                                        familyInstance3 = document.Create.NewTransitionFitting(newMadeConnector, closeConnector2);
                                                                                                                        document.DeleteElement(duct);
                                                                                                                        document.Regenerate();
                                                                                                                        connector = this.GetFaceToConnector(familyInstance2, closeConnector2);
                                                                                                                        connector2 = this.GetFaceToConnector(familyInstance3, teeOutConnector);
                                                                                                                        if (connector != null && connector2 != null)
                                                                                                                        {
                                                                                                                            connector.ConnectTo(connector2);
                                                                                                                        }
                                                                                                                    }
                                                                                                                    else
                                                                                                                    {
                                                                                                                        // By now the main duct and duct 2 are already
                                                                                                                        // joined, but returning without Commit lets the
                                                                                                                        // finally block roll all of it back.
                                                                                                                        connMSG = StringLookup.StringTable.GetString(2776);
                                                                                                                        result = familyInstance;
                                                                                                                        return result;
                                                                                                                    }
                                                                                                                }
                                                                                                                // The tee's length parameter is set from whichever
                                                                                                                // of the two branch ducts GetLargerDuctSize reports
                                                                                                                // as larger.
                                                                                                                this.SetLengthParameter(familyInstance2, this.GetLargerDuctSize(hYPiping3.Piping, hYPiping4.Piping));
                                                                                                                // MovePiping is called on each of the three ducts
                                                                                                                // after all joins are made.
                                                                                                                hYRotateFamilyInstance.MovePiping(hYPiping.Piping);
                                                                                                                hYRotateFamilyInstance.MovePiping(hYPiping3.Piping);
                                                                                                                hYRotateFamilyInstance.MovePiping(hYPiping4.Piping);
                                                                                                                document.Regenerate();
                                                                                                                FamilyInstance familyInstance4 = familyInstance2;
                                                                                                                // Commit comes last, so the finally block sees
                                                                                                                // Committed and skips the rollback; this is the only
                                                                                                                // path that returns a fitting.
                                                                                                                subTransaction.Commit();
                                                                                                                result = familyInstance4;
                                                                                                            }
                                                                                                        }
                                                                                                    }
                                                                                                }
                                                                                            }
                                                                                        }
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is rethrown after the finally block's cleanup has run.
                throw ex;
            }
            finally
            {
                // Deletes familyInstance when it is set; the failure paths return this variable.
                if (familyInstance != null)
                {
                    document.DeleteElement(familyInstance);
                }
                // Null when the attempt ended before the tee was placed, in which case there is
                // nothing to undo.
                if (subTransaction != null)
                {
                    TransactionStatus status = subTransaction.GetStatus();
                    // Anything but a committed subtransaction is rolled back, undoing placement,
                    // resizing, rotation, mirroring and every connection made in it.
                    if (TransactionStatus.Committed != status)
                    {
                        subTransaction.RollBack();
                    }
                }
            }
            return result;
        }
        #endregion

        #region 风管排序与三通镜像辅助函数
        /// <summary>
        /// 按到给定点的距离对前两根风管排序 距离近的在前
        /// </summary>
        private IList<Autodesk.Revit.DB.Mechanical.Duct> SortDuctsByDistance(IList<Autodesk.Revit.DB.Mechanical.Duct> ducts, XYZ point)
        {
            // Ranks only ducts[0] and ducts[1]; the result always has exactly those two, and the
            // input needs at least two entries.
            IList<Autodesk.Revit.DB.Mechanical.Duct> list = new List<Autodesk.Revit.DB.Mechanical.Duct>();
            HYPiping<Autodesk.Revit.DB.Mechanical.Duct> hYPiping = new HYPiping<Autodesk.Revit.DB.Mechanical.Duct>(ducts[0]);
            HYPiping<Autodesk.Revit.DB.Mechanical.Duct> hYPiping2 = new HYPiping<Autodesk.Revit.DB.Mechanical.Duct>(ducts[1]);
            // Distance from the point to its projection on each duct, as computed by
            // HYPiping.GetProject.
            double num = hYPiping.GetProject(point).DistanceTo(point);
            double num2 = hYPiping2.GetProject(point).DistanceTo(point);
            // Swaps only when the first duct is strictly farther, so ties keep the input order.
            // Example: distances 3 and 1 give [ducts[1], ducts[0]].
            if (num > num2)
            {
                list.Add(ducts[1]);
                list.Add(ducts[0]);
            }
            else
            {
                list.Add(ducts[0]);
                list.Add(ducts[1]);
            }
            return list;
        }
        /// <summary>
        /// 镜像三通实例 使其适应外连的风管 返回新实例上对应的主连接件和两个支连接件
        /// </summary>
        private IList<Autodesk.Revit.DB.Connector> MirrorFittingAndFindConnectors(Autodesk.Revit.DB.Connector mainConnector, Autodesk.Revit.DB.Connector branchConnector1, Autodesk.Revit.DB.Connector branchConnector2, ref FamilyInstance fitting)
        {
            // The caller's instance is replaced through the ref parameter, so any connector taken
            // from it earlier is stale after this call.
            Document document = fitting.Document;
            IList<Autodesk.Revit.DB.Connector> list = new List<Autodesk.Revit.DB.Connector>();
            HYSystemElementFilter hYSystemElementFilter = new HYSystemElementFilter(document);
            HYRotateFamilyInstance hYRotateFamilyInstance = new HYRotateFamilyInstance();
            // Snapshot before mirroring; comparing it with the list afterwards is how the new
            // instance is found.
            IList<Element> allDuctFitting = hYSystemElementFilter.GetAllDuctFitting();
            // Mirrors using the main connector's Z axis, Y axis and origin as arguments.
            hYRotateFamilyInstance.MirrorFamilyInstance(fitting, mainConnector.CoordinateSystem.BasisZ, mainConnector.CoordinateSystem.BasisY, mainConnector.Origin);
            fitting.Document.Regenerate();
            IList<Element> allDuctFitting2 = hYSystemElementFilter.GetAllDuctFitting();
            // The fitting present after the mirror but not before.
            FamilyInstance familyInstance = hYSystemElementFilter.GetNewDuctFitting(allDuctFitting, allDuctFitting2) as FamilyInstance;
            // When no new fitting is found, the empty list is returned and the original instance
            // stays in place and in the ref parameter.
            if (familyInstance == null)
            {
                return list;
            }
            // The main connector is looked up by its own direction (FindConnectorFacing negates
            // its argument). Each branch lookup passes a duct connector's direction, so it finds
            // the connector pointing back at that duct.
            list.Add(this.FindConnectorFacing(familyInstance, -1.0 * mainConnector.CoordinateSystem.BasisZ));
            list.Add(this.FindConnectorFacing(familyInstance, branchConnector1.CoordinateSystem.BasisZ));
            list.Add(this.FindConnectorFacing(familyInstance, branchConnector2.CoordinateSystem.BasisZ));
            FamilyInstance familyInstance2 = fitting;
            // The original tee is deleted only after the new one's connectors have been collected.
            document.DeleteElement(familyInstance2);
            fitting = familyInstance;
            return list;
        }
        /// <summary>
        /// 镜像三通实例 返回新实例上的两个出口连接件和侧向连接件
        /// </summary>
        private IList<Autodesk.Revit.DB.Connector> MirrorFittingAndGetTeeOutConnectors(ref FamilyInstance fitting, Autodesk.Revit.DB.Connector connector31, Autodesk.Revit.DB.Connector connector32, Autodesk.Revit.DB.Connector connector33)
        {
            Document document = fitting.Document;
            IList<Autodesk.Revit.DB.Connector> list = new List<Autodesk.Revit.DB.Connector>();
            HYSystemElementFilter hYSystemElementFilter = new HYSystemElementFilter(document);
            HYRotateFamilyInstance hYRotateFamilyInstance = new HYRotateFamilyInstance();
            IList<Element> allDuctFitting = hYSystemElementFilter.GetAllDuctFitting();
            // Same snapshot, mirror and compare pattern as above, mirroring with connector31's
            // axes and origin.
            hYRotateFamilyInstance.MirrorFamilyInstance(fitting, connector31.CoordinateSystem.BasisZ, connector31.CoordinateSystem.BasisY, connector31.Origin);
            fitting.Document.Regenerate();
            IList<Element> allDuctFitting2 = hYSystemElementFilter.GetAllDuctFitting();
            FamilyInstance familyInstance = hYSystemElementFilter.GetNewDuctFitting(allDuctFitting, allDuctFitting2) as FamilyInstance;
            // No new fitting leaves the original in place and returns an empty list.
            if (familyInstance == null)
            {
                return list;
            }
            ConnectHelper connectHelper = new ConnectHelper();
            // Order: outlet found from the reversed connector31 direction, outlet from the
            // reversed connector32 direction, then the side connector from connector31's
            // direction.
            list.Add(connectHelper.GetTeeOutConnector(familyInstance, -1.0 * connector31.CoordinateSystem.BasisZ));
            list.Add(connectHelper.GetTeeOutConnector(familyInstance, -1.0 * connector32.CoordinateSystem.BasisZ));
            list.Add(connectHelper.GetTeeSideConnector(familyInstance, connector31.CoordinateSystem.BasisZ));
            FamilyInstance e = fitting;
            // The mirrored copy replaces the original in the caller's variable after the old
            // instance is deleted.
            document.DeleteElement(e);
            fitting = familyInstance;
            return list;
        }
        /// <summary>
        /// 查找构件上朝向与给定方向相反的连接件
        /// </summary>
        private Autodesk.Revit.DB.Connector FindConnectorFacing(FamilyInstance fitting, XYZ direction)
        {
            ConnectorSetIterator connectorSetIterator = null;
            Autodesk.Revit.DB.Connector connector = null;
            // A null fitting gives a null result instead of an exception.
            if (fitting != null)
            {
                connectorSetIterator = fitting.MEPModel.ConnectorManager.Connectors.ForwardIterator();
                while (connectorSetIterator.MoveNext())
                {
                    // Matches a connector whose Z axis is within 0.01 of the reversed direction,
                    // so passing a duct connector's facing finds the tee connector that points
                    // back at it.
                    if (connectorSetIterator.Current is Autodesk.Revit.DB.Connector connector2 && connector2.CoordinateSystem.BasisZ.IsAlmostEqualTo(-direction, 0.01))
                    {
                        // Keeps overwriting, so when several connectors match the last one in
                        // iteration order is returned; null when none match.
                        connector = connector2;
                    }
                }
            }
            return connector;
        }
        /// <summary>
        /// 查找构件上既不与给定方向同向也不反向的连接件（侧向连接件）
        /// </summary>
        private Autodesk.Revit.DB.Connector FindSideConnector(FamilyInstance fitting, XYZ direction)
        {
            ConnectorSetIterator connectorSetIterator = null;
            Autodesk.Revit.DB.Connector connector = null;
            if (fitting != null)
            {
                connectorSetIterator = fitting.MEPModel.ConnectorManager.Connectors.ForwardIterator();
                while (connectorSetIterator.MoveNext())
                {
                    // Skips connectors pointing along the direction or against it, using the
                    // default IsAlmostEqualTo tolerance, so on a straight-through fitting only an
                    // off-axis connector can match.
                    if (connectorSetIterator.Current is Autodesk.Revit.DB.Connector connector2 && !connector2.CoordinateSystem.BasisZ.IsAlmostEqualTo(-direction) && !connector2.CoordinateSystem.BasisZ.IsAlmostEqualTo(direction))
                    {
                        // As above, the last qualifying connector wins, and null comes back when
                        // every connector lies on the axis.
                        connector = connector2;
                    }
                }
            }
            return connector;
        }
        /// <summary>
        /// 镜像三通实例 返回新实例上的两个出口连接件及与另两个方向相对的连接件
        /// </summary>
        private IList<Autodesk.Revit.DB.Connector> MirrorFittingAndFindTeeConnectors(ref FamilyInstance fitting, Autodesk.Revit.DB.Connector connector1, Autodesk.Revit.DB.Connector connector2, Autodesk.Revit.DB.Connector connector3, Autodesk.Revit.DB.Connector connector4)
        {
            Document document = fitting.Document;
            IList<Autodesk.Revit.DB.Connector> list = new List<Autodesk.Revit.DB.Connector>();
            HYSystemElementFilter hYSystemElementFilter = new HYSystemElementFilter(document);
            HYRotateFamilyInstance hYRotateFamilyInstance = new HYRotateFamilyInstance();
            IList<Element> allDuctFitting = hYSystemElementFilter.GetAllDuctFitting();
            // Same snapshot, mirror and compare pattern, mirroring with connector1's axes and
            // origin.
            hYRotateFamilyInstance.MirrorFamilyInstance(fitting, connector1.CoordinateSystem.BasisZ, connector1.CoordinateSystem.BasisY, connector1.Origin);
            fitting.Document.Regenerate();
            IList<Element> allDuctFitting2 = hYSystemElementFilter.GetAllDuctFitting();
            FamilyInstance familyInstance = hYSystemElementFilter.GetNewDuctFitting(allDuctFitting, allDuctFitting2) as FamilyInstance;
            // No new fitting leaves the original untouched and returns an empty list.
            if (familyInstance == null)
            {
                return list;
            }
            ConnectHelper connectHelper = new ConnectHelper();
            // Four results in order: outlets found from the reversed connector1 and connector2
            // directions, then the connectors pointing back against connector3 and connector4.
            list.Add(connectHelper.GetTeeOutConnector(familyInstance, -1.0 * connector1.CoordinateSystem.BasisZ));
            list.Add(connectHelper.GetTeeOutConnector(familyInstance, -1.0 * connector2.CoordinateSystem.BasisZ));
            list.Add(this.FindConnectorFacing(familyInstance, connector3.CoordinateSystem.BasisZ));
            list.Add(this.FindConnectorFacing(familyInstance, connector4.CoordinateSystem.BasisZ));
            FamilyInstance e = fitting;
            // The old instance is deleted and the ref parameter now points at the mirrored copy.
            document.DeleteElement(e);
            fitting = familyInstance;
            return list;
        }
        #endregion
    }
}
