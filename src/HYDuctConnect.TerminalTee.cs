/*
 * Connects an air terminal's free duct connector to a main duct by drawing a branch duct and
 * joining it to the main duct with a tee. The three connection methods take the terminal connector
 * and an offset point from GetConnectorOffsetPoint, and intersect the line through them with the
 * main duct's axis. When the lines meet, one branch runs from the crossing to the connector, the
 * main duct is split there, and the two halves and the branch are joined by a tee. Otherwise a
 * riser duct is drawn between points on the two lines, joined to the branch by an elbow and to the
 * split main duct by a tee. The overload taking a global point works inside a SubTransaction,
 * orders the split halves by that point and chooses tee families by connector shape.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using WelviVio.Revit;
using WelviVio.Revit.RevitExtension;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
namespace WelviVio.HVAC
{
    public partial class HYDuctConnect 
	{
		/// <summary>
		/// Returns true only when the tee is placed. It returns false with connMSG set when the
		/// terminal has no usable free connector or no riser points are found. It returns false
		/// without a message when the split fails, leaving the branch ducts already drawn. Any
		/// exception is rethrown to the caller.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool DuctConnectAirTerminalTee(Duct duct, FamilyInstance airTerminal
			, ref string connMSG)
		{
			bool bl = false;
			try
			{
				Document doc = duct.Document;
				// The terminal must expose an HVAC connector that is not yet connected; later
				// steps attach new ducts to it.
				Connector connectorFree = GetValidConnector(airTerminal);
				if (connectorFree == null || connectorFree.IsConnected)
				{
					// An outlet with no duct connector, or one already connected, is not linked.
					connMSG = "此设备不能进行自动连接";
					return false;
				}
				// The connector origin and its offset point define the terminal's connection line,
				// used below for the intersection and riser points.
				IList<XYZ> terminalLinePoints = new List<XYZ>();
				terminalLinePoints.Add(connectorFree.Origin);
				terminalLinePoints.Add(GetConnectorOffsetPoint(connectorFree));
				WelviVio.Revit.HYPiping<Duct> mainDuct = new Revit.HYPiping<Duct>(duct);
				var curveConn = Revit.RevitExtension.HYLineEx.HYGetBound(terminalLinePoints[0], terminalLinePoints[1]);
				var curveDuct = Revit.RevitExtension.HYLineEx.HYGetBound(
					mainDuct.StartConnector.Origin, mainDuct.EndConnector.Origin);
				// Both lines are made unbound so the crossing is searched on their infinite
				// extensions, not only between the segment ends. A null result sends the code to
				// the riser path.
				curveConn.MakeUnbound();
				curveDuct.MakeUnbound();
				var projectP = IntersectCurves(curveConn, curveDuct);

                if (projectP != null)
				{
					var neDuct = HYRevitTools.NewDuct(
						mainDuct.Piping, projectP, connectorFree.Origin);
					// The new branch takes its size from the terminal connector rather than from
					// the main duct it was created from.
					SetDuctSizeFromConnector(connectorFree, neDuct, false);
					// Regenerating first places the new duct's connectors so ConnectNearConnector
					// can find the one at the terminal.
					doc.Regenerate();
					ConnectNearConnector(connectorFree, neDuct);
					WelviVio.Revit.HYPiping<Duct> branchPiping = new Revit.HYPiping<Duct>(neDuct);
					// Splitting keeps one half in mainDuct and returns the other as element 1. The tee
					// joins those two halves and the branch. A null split leaves the branch drawn
					// and returns false.
					var constSpliced = mainDuct.Separate(projectP);
					doc.Regenerate();
					if (constSpliced != null)
					{
						WelviVio.Revit.HYPiping<Duct> otherHalfPiping = 
							new WelviVio.Revit.HYPiping<Duct>(constSpliced[1]);
						// Revit treats the first two connectors of NewTeeFitting as the run and
						// the third as the branch, so the two main halves come first and the
						// branch last.
						doc.Create.NewTeeFitting(
							mainDuct.GetAppropriateConnector(projectP),
							otherHalfPiping.GetAppropriateConnector(projectP),
							branchPiping.GetAppropriateConnector(projectP));
						bl = true;
					}
					else
					{
						bl = false;
					}
				}
				else
				{
					// ductSplitCase starts at 1 and may be changed by GetIntersectionPoints; only
					// case 1 with at least two points is handled here. Point 0 lies on the main
					// duct, where it is split, and point 1 is where the branch meets the riser.
					var ductSplitCase = 1;
					var intersectionPoints = GetIntersectionPoints(terminalLinePoints[0], terminalLinePoints[1], mainDuct, ref ductSplitCase);
					if (ductSplitCase == 1 && intersectionPoints != null && intersectionPoints.Count > 1)
					{
						var neDuct = HYRevitTools.NewDuct(mainDuct.Piping, intersectionPoints[1],
							connectorFree.Origin);
						SetDuctSizeFromConnector(connectorFree, neDuct, false);
						var riserDuct = HYRevitTools.NewDuct(mainDuct.Piping, intersectionPoints[0],
							intersectionPoints[1]);
						SetDuctSizeFromConnector(connectorFree, 
							riserDuct, false);
						doc.Regenerate();
						ConnectNearConnector(connectorFree, neDuct);
						WelviVio.Revit.HYPiping<Duct> branchPiping = new Revit.HYPiping<Duct>(neDuct);
						WelviVio.Revit.HYPiping<Duct> riserPiping =
							new Revit.HYPiping<Duct>(riserDuct);
						// A rectangular riser lying along the X axis is turned with Rotate90
						// before the elbow is made against the branch.
						if (riserPiping.IsXAxis() && riserPiping.IsRect())
						{
							riserPiping.Rotate90();
						}
						doc.Create.NewElbowFitting(
							branchPiping.GetAppropriateConnector(intersectionPoints[1]),
							riserPiping.GetAppropriateConnector(intersectionPoints[1]));
						// The riser's other end at point 0 becomes the branch of the tee on the
						// split main duct.
						var splitDucts = mainDuct.Separate(intersectionPoints[0]);
						doc.Regenerate();
						if (splitDucts != null)
						{
							var otherHalfPiping = new WelviVio.Revit.HYPiping<Duct>(
								splitDucts[1]);
							doc.Create.NewTeeFitting(
								mainDuct.GetAppropriateConnector(intersectionPoints[0]),
								otherHalfPiping.GetAppropriateConnector(intersectionPoints[0]),
								riserPiping.GetAppropriateConnector(intersectionPoints[0]));
							bl = true;
						}
						else
						{
							bl = false;
						}
					}
					else
					{
						connMSG = "连接点附近没有相连接的风管";
						return false;
					}
				}
				return bl;
			}
			catch (Exception ex)
			{
				bl = false;
				// Rethrowing leaves any ducts already created in place for the caller's
				// transaction to handle.
				throw ex;

			}
			
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public Connector GetValidConnector(FamilyInstance airTerminal)
		{
			// Returns null for a null terminal or when no HVAC connector has a valid profile
			// shape. The loop does not stop early, so with several valid connectors the last one
			// enumerated is returned.
			Connector validConnector = null;
			if (airTerminal == null)
			{
				return validConnector;
			}
			var ductConnectorS = HYRevitTools.GetElementConnector(
				airTerminal, Domain.DomainHvac);
			foreach (var ductConnector in ductConnectorS)
			{
				if (ductConnector.Shape != ConnectorProfileType.Invalid)
				{
					validConnector = ductConnector;
				}
			}
			return validConnector;
		}

		//主风管连接新风口 （有三通）
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool ConnectAirTerminalByTee(Duct duct, FamilyInstance airTerminal
			, Autodesk.Revit.DB.XYZ globalPoint, ref string connMSG,int alignType)
		{
			// Returns true only after the SubTransaction commits. Any exception is swallowed, and
			// the finally block rolls back every change made here. alignType only reaches
			// CreateConnectedDucts and SetConnectOffset on the riser path.
			bool bl = false;
			
			// Cleared first so that any text left after the call comes from the tee helpers during
			// this call.
			connMSG = string.Empty;

			Duct riserDuctToMove = null;
			SubTransaction subTransaction = null;
			try
			{
				Document doc = duct.Document;
				// There is no null check here: a missing connector makes the Origin access below
				// throw, which ends in rollback and a false result.
				Connector connectorFree = GetValidConnector(airTerminal);
				// A Revit SubTransaction can only start inside an open Transaction, so the caller
				// must already hold one on this document.
				subTransaction = new SubTransaction(doc);
				subTransaction.Start();
				IList<XYZ> terminalLinePoints = new List<XYZ>();
				terminalLinePoints.Add(connectorFree.Origin);
				terminalLinePoints.Add(GetConnectorOffsetPoint(connectorFree));
				WelviVio.Revit.HYPiping<Duct> mainDuct = new Revit.HYPiping<Duct>(duct);
				var curveConn = Revit.RevitExtension.HYLineEx.HYGetBound(terminalLinePoints[0], terminalLinePoints[1]);
				var curveDuct = Revit.RevitExtension.HYLineEx.HYGetBound(
					mainDuct.StartConnector.Origin, mainDuct.EndConnector.Origin);
				curveConn.MakeUnbound();
				curveDuct.MakeUnbound();
				IList<Duct> teeDucts = new List<Duct>();
				var teeFamilyNames = new List<string>();
				IList<XYZ> connectPS = new List<XYZ>();
				var projectP = IntersectCurves(curveConn, curveDuct);
				var rotateHelper = new HYRotateFamilyInstance();
				var fittingConnector = new WelviVio.Public.ConnectDuctsByFitting();
				// The shape name of the main duct's start connector picks the tee strategy: a
				// round shape uses the ConnectDuctManage family list, a rectangular shape uses
				// three fixed family names, and any other shape throws, which rolls everything
				// back.
				var connectorShapeName = HYRevitTools.GetConnectorSharpName(mainDuct.StartConnector.Connector);
               
                if (projectP != null)
				{
					Duct neDuct = null;
                    neDuct = HYRevitTools.NewDuct(
                      mainDuct.Piping, projectP, connectorFree.Origin);
                    doc.Regenerate();
                    SetDuctSizeFromConnector(connectorFree, neDuct, false);
                    WelviVio.Revit.HYPiping<Duct> branchPiping = new Revit.HYPiping<Duct>(neDuct);
                    // For a main duct not along Y, the branch is rotated by π minus the main
                    // duct's angle to X. A main duct at π/6 gives a 5π/6 turn.
                    if (!mainDuct.IsYAxis())
                    {
                        var axisangle = mainDuct.GetXAxisAngle();
                        branchPiping.Rotate(Math.PI - axisangle);
                    }
                    var branchEndConnector = branchPiping.GetCloseConnector(connectorFree.Origin, false);
                    // If the branch end connector's Y basis still is not parallel to the
                    // terminal's, a further quarter turn lines up the rectangular profiles before
                    // they are connected.
                    if (!AreBasisYParallel(connectorFree, branchEndConnector))
                    {
                        branchPiping.Rotate(Math.PI / 2);
                    }
                    branchEndConnector.ConnectTo(connectorFree);

					//连接三通
					var splitDucts = mainDuct.Separate(projectP);
					doc.Regenerate();
					if (splitDucts != null)
					{
                        rotateHelper.MovePiping(splitDucts[0]);
						rotateHelper.MovePiping(splitDucts[1]);
						teeDucts = new List<Duct>();
						connectPS = new List<XYZ>();
						// OrderSplitDucts puts the half related to globalPoint first, and the
						// branch is appended third. teeDucts is therefore main half, other half,
						// branch, and connectPS holds each duct's midpoint in the same order.
						teeDucts = OrderSplitDucts(splitDucts, globalPoint);
						teeDucts.Add(neDuct);
						teeFamilyNames = new List<string>();

                        mainDuct = new Revit.HYPiping<Duct>(teeDucts[0]);

                        // A midpoint is the average of the duct curve's two end points from
                        // GetElementCurve with index 0 and 1.
                        connectPS.Add((HYRevitTools.GetElementCurve(teeDucts[0],0)+HYRevitTools.GetElementCurve(teeDucts[0],1))/2);
                        connectPS.Add((HYRevitTools.GetElementCurve(teeDucts[1], 0) + HYRevitTools.GetElementCurve(teeDucts[1], 1)) / 2);
                        connectPS.Add((HYRevitTools.GetElementCurve(teeDucts[2], 0) + HYRevitTools.GetElementCurve(teeDucts[2], 1)) / 2);
						if (connectorShapeName == "圆形")
						{
							var connectDuctManage = new ConnectDuctManage();
							teeFamilyNames = connectDuctManage.GetRoundAngleTeeNames();
							fittingConnector.IsConnecteddByRoundAngleTee(teeDucts, connectPS, teeFamilyNames, ref connMSG);
						}
						else if (connectorShapeName == "矩形")
						{
							teeFamilyNames.Add("H型三通: 标准");
							teeFamilyNames.Add("HT型三通：半圆弧");
							teeFamilyNames.Add("T型三通: 标准");
							// A vertical branch gets the HT tee builder, and any other branch gets
							// the T tee builder; both receive the same three family names.
							if (HYRevitTools.IsRiserDuct(neDuct))
							{
                                NewTeeFittingHT(teeDucts, connectPS, teeFamilyNames,ref connMSG);
							}
							else
							{
								NewTeeFittingT(teeDucts, connectPS, teeFamilyNames,ref connMSG);
							}

						}
						else
						{
							throw new Exception("主风管规格不是标准的矩形风管，矩形风管使用的规格为：T型标准风管、圆弧风管！");
						}
                        HYPiping<Duct> hyDuct = new HYPiping<Duct>(teeDucts[1]);
                        doc.Regenerate();
                    }
                }
				else
				{
					var ductSplitCase = 1;
					var intersectionPoints = GetIntersectionPoints(terminalLinePoints[0], terminalLinePoints[1], mainDuct, ref ductSplitCase);

					Duct neDuct = null;Duct riserDuct = null;
					// CreateConnectedDucts fills both neDuct and riserDuct through ref from the
					// two intersection points.
					CreateConnectedDucts(ref neDuct, ref riserDuct, mainDuct, connectorFree, 
						intersectionPoints,0,alignType);

					WelviVio.Revit.HYPiping<Duct> branchPiping = new Revit.HYPiping<Duct>(neDuct);
					WelviVio.Revit.HYPiping<Duct> riserPiping = new Revit.HYPiping<Duct>(riserDuct);
					if (riserPiping.IsXAxis() && riserPiping.IsRect())
					{
						riserPiping.Rotate90();
						// After a rectangular X-axis riser is turned, SetConnectOffset repositions
						// it against the main duct according to alignType.
						SetConnectOffset(mainDuct.Piping, riserDuct, alignType);
					}
					if (!mainDuct.IsYAxis())
					{
						var axisangle = mainDuct.GetXAxisAngle();
						branchPiping.Rotate(Math.PI - axisangle);
					}

					ConnectDuctsWithElbow(branchPiping, riserPiping, intersectionPoints[1], doc);
					// For any split case other than 1, the main duct is not split; the riser joins
					// it with a second elbow at point 0.
					if (ductSplitCase != 1)
					{
						ConnectDuctsWithElbow(mainDuct, riserPiping, intersectionPoints[0], doc);
					}
					else
					{
						// The rest mirrors the crossing path above, but the riser, not the branch,
						// is the tee's third duct.
						var splitDucts = mainDuct.Separate(intersectionPoints[0]);
						doc.Regenerate();
						rotateHelper.MovePiping(splitDucts[0]);
						rotateHelper.MovePiping(splitDucts[1]);

						teeDucts = new List<Duct>();
						connectPS = new List<XYZ>();
						teeDucts = OrderSplitDucts(splitDucts, globalPoint);
						teeDucts.Add(riserDuct);
						teeFamilyNames = new List<string>();

                        mainDuct = new Revit.HYPiping<Duct>(teeDucts[0]);
                        connectPS.Add((HYRevitTools.GetElementCurve(teeDucts[0], 0) + HYRevitTools.GetElementCurve(teeDucts[0], 1)) / 2);
                        connectPS.Add((HYRevitTools.GetElementCurve(teeDucts[1], 0) + HYRevitTools.GetElementCurve(teeDucts[1], 1)) / 2);
                        connectPS.Add((HYRevitTools.GetElementCurve(teeDucts[2], 0) + HYRevitTools.GetElementCurve(teeDucts[2], 1)) / 2);
                        if (connectorShapeName == "圆形")
                        {
                            var connectDuctManage = new ConnectDuctManage();
                            teeFamilyNames = connectDuctManage.GetRoundAngleTeeNames();
                            fittingConnector.IsConnecteddByRoundAngleTee(teeDucts, connectPS, teeFamilyNames, ref connMSG);
                        }
                        else if (connectorShapeName == "矩形")
                        {
                            teeFamilyNames.Add("H型三通: 标准");
                            teeFamilyNames.Add("HT型三通：半圆弧");
                            teeFamilyNames.Add("T型三通: 标准");
							if (HYRevitTools.IsRiserDuct(riserDuct))
							{
								NewTeeFittingHT(teeDucts, connectPS, teeFamilyNames,ref connMSG );
							}
							else
							{
								NewTeeFittingT(teeDucts, connectPS, teeFamilyNames, ref connMSG);
							}
                        }
                        else
                        {
                            throw new Exception("主风管规格不是标准的矩形风管，矩形风管使用的规格为：T型标准风管、圆弧风管！");
                        }
                        HYPiping<Duct> hyDuct = new HYPiping<Duct>(teeDucts[1]);
                        doc.Regenerate();
						riserDuctToMove = riserPiping.Piping;
						rotateHelper.MovePiping(riserDuctToMove);
                    }
				}
				doc.Regenerate();
				
				// Commit must come before bl is set, so a commit failure still returns false.
				subTransaction.Commit();
				bl = true;
			}
			catch (Exception ex)
			{
				bl = false;
				var errorMessage = ex.Message;
			}
			finally
			{
				// Anything not committed is rolled back, whether a throw stopped the work or
				// commit was never reached.
				if (subTransaction != null && TransactionStatus.Committed != subTransaction.GetStatus())
				{
					subTransaction.RollBack();
				}
				
			}
			
			return bl;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public IList<Duct> OrderSplitDucts(IList<Duct> mainDucts, XYZ globalPoint)
		{
			// Returns an empty list for null or fewer than two ducts, otherwise the first two
			// ducts in a chosen order.
			IList<Duct> orderedDucts = new List<Duct>();
			
			if (mainDucts == null || mainDucts.Count<2)
			{
				return orderedDucts;
			}
			var dct1 = new WelviVio.Revit.HYPiping<Duct>(mainDucts[0]);
			var dct2 = new WelviVio.Revit.HYPiping<Duct>(mainDucts[1]);
			var line1 = new Revit.HYLine(dct1.StartConnector.Origin, dct1.EndConnector.Origin);
			line1.MakeUnBound();
			var line2 = new Revit.HYLine(dct2.StartConnector.Origin, dct2.EndConnector.Origin);
			line2.MakeUnBound();
			var project1 = line1.GetProject(globalPoint);
			var project2 = line2.GetProject(globalPoint);

			// The first duct whose unbound line passes IsPointOnLine for its projection of
			// globalPoint comes first, and the first duct is tested first.
			if (line1.IsPointOnLine(project1))
			{
				orderedDucts.Add(mainDucts[0]);
				orderedDucts.Add(mainDucts[1]);
			}
			else if (line2.IsPointOnLine(project2))
			{
				orderedDucts.Add(mainDucts[1]);
				orderedDucts.Add(mainDucts[0]);
			}
			else
			{
				var xyz1 = (HYRevitTools.GetElementCurve(mainDucts[0], 0) + HYRevitTools.GetElementCurve(mainDucts[0], 1))/2;
				var xyz2 = (HYRevitTools.GetElementCurve(mainDucts[1], 0) + HYRevitTools.GetElementCurve(mainDucts[1], 1))/2;
				// If neither projection passes, the duct whose midpoint is nearer globalPoint
				// comes first, and ties keep the given order. Midpoints 2 and 5 away keep duct 0
				// first.
				if (xyz1.DistanceTo(globalPoint) <= xyz2.DistanceTo(globalPoint))
				{
					orderedDucts.Add(mainDucts[0]);
					orderedDucts.Add(mainDucts[1]);
				}
				else
				{
					orderedDucts.Add(mainDucts[1]);
					orderedDucts.Add(mainDucts[0]);
				}
			}
			return orderedDucts;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool ConnectAirTerminalByTee(Duct duct, FamilyInstance airTerminal, ref string connMSG)
		{
			// This overload rejects the placement and returns false with connMSG set when the
			// connector is missing or connected, or when the projection falls outside the usable
			// part of the duct. It also rejects a terminal connector whose Z axis matches a main
			// duct end's. Exceptions are turned into messages rather than thrown.
			bool bl = false;
			try
			{
				Document doc = duct.Document;
				Connector connectorFree = GetValidConnector(airTerminal);
				if (connectorFree == null || connectorFree.IsConnected)
				{
					connMSG = "此设备不能进行自动连接";
					return false;
				}
				WelviVio.Revit.HYPiping<Duct> mainDuct = new Revit.HYPiping<Duct>(duct);
				IList<XYZ> terminalLinePoints = new List<XYZ>();
				terminalLinePoints.Add(connectorFree.Origin);
				terminalLinePoints.Add(GetConnectorOffsetPoint(connectorFree));
				var curveConn = Revit.RevitExtension.HYLineEx.HYGetBound(terminalLinePoints[0], terminalLinePoints[1]);
				var curveDuct = Revit.RevitExtension.HYLineEx.HYGetBound(
					mainDuct.StartConnector.Origin, mainDuct.EndConnector.Origin);
                HYLine hYLine = new HYLine(mainDuct.StartConnector.Origin, mainDuct.EndConnector.Origin);
				hYLine.MakeUnBound();
				var projectP = hYLine.GetProject(connectorFree.Origin);
				// The projection must stay at least 1.5 diameters from both ends. With a diameter
				// of 0.5 the limit is 0.75, so a projection 0.6 from the start is refused.
				var minEndDistance = mainDuct.GetDiameter() * 1.5;
				var disStart = mainDuct.StartConnector.Origin.DistanceTo(projectP);
				var disEnd = mainDuct.EndConnector.Origin.DistanceTo(projectP);
                if (hYLine.IsPointOnLineExtension(projectP) || disStart < minEndDistance || disEnd < minEndDistance)
				{
					connMSG = "在直线上，而不是在直线夹角处，不能自动连接";
					return false;
				}
				// Unlike the other overloads, the two curves stay bounded here, and
				// GetNearIntersection looks for a crossing within a fixed tolerance.
				var projectP1 = GetNearIntersection(curveConn, curveDuct, 0.00984251968503937);
                if (connectorFree.IsConnected)
                {
					connMSG = "描述被连接件已连接";
					return false;
				}
				// π/180 serves as the tolerance when comparing the connector Z directions.
				var angleTolerance = Math.PI / 180;
				if (mainDuct.StartConnector.Connector.CoordinateSystem.BasisZ.IsAlmostEqualTo(connectorFree.CoordinateSystem.BasisZ, angleTolerance)
					|| mainDuct.EndConnector.Connector.CoordinateSystem.BasisZ.IsAlmostEqualTo(connectorFree.CoordinateSystem.BasisZ, angleTolerance))
				{
					connMSG = StringLookup.StringTable.GetString(7500);
					return false;
				}
				if (projectP1 != null)
				{
					var neDuct = HYRevitTools.NewDuct(
						mainDuct.Piping, projectP1, connectorFree.Origin);
					SetDuctSizeFromConnector(connectorFree, neDuct, false);
					doc.Regenerate();
					ConnectNearConnector(connectorFree, neDuct);
					WelviVio.Revit.HYPiping<Duct> branchPiping = new Revit.HYPiping<Duct>(neDuct);
					if (!mainDuct.IsYAxis())
					{
						var axisangle = mainDuct.GetXAxisAngle();
						// The branch turn here is π/2 minus the main duct's angle to X, so a main
						// duct at π/6 turns the branch by π/3.
						branchPiping.Rotate(Math.PI / 2 - axisangle);
					}

					var constSpliced = mainDuct.Separate(projectP1);
					doc.Regenerate();
					if (constSpliced != null)
					{
                        HYPiping<Duct> otherHalfPiping = new WelviVio.Revit.HYPiping<Duct>(constSpliced[1]);
						doc.Create.NewTeeFitting(
							mainDuct.GetAppropriateConnector(projectP1),
							otherHalfPiping.GetAppropriateConnector(projectP1),
							branchPiping.GetAppropriateConnector(projectP1));
						bl = true;
						return bl;
					}
					// A failed split returns false with a table message while the new branch stays
					// in the model.
					connMSG = StringLookup.StringTable.GetString(7536);
					return bl;
				}
				// GetDLineP is called in both argument orders. projects lies on the main duct line
				// and is where it is split; projectsConn lies on the terminal line and becomes the
				// elbow point.
				var projects = HYRevitTools.GetDLineP(
					terminalLinePoints[0], terminalLinePoints[1], mainDuct.StartConnector.Origin, mainDuct.EndConnector.Origin);
				var projectsConn = HYRevitTools.GetDLineP(
					mainDuct.StartConnector.Origin, mainDuct.EndConnector.Origin, terminalLinePoints[0], terminalLinePoints[1]);
				// The riser must be at least two diameters long. With a diameter of 0.5, a
				// distance of 0.8 is refused because it is under 1.0.
				if (projectsConn.DistanceTo(projects) < mainDuct.GetDiameter() * 2)
				{
					connMSG = "连接线必须长于风管直径的1.5倍";
					return false;
				}
				var neDuctConn = HYRevitTools.NewDuct(
					mainDuct.Piping, projectsConn, connectorFree.Origin);
				SetDuctSizeFromConnector(connectorFree, neDuctConn, false);
				var riserDuct = HYRevitTools.NewDuct(
					mainDuct.Piping, projects, projectsConn);
				SetDuctSizeFromConnector(connectorFree, riserDuct, false);
				doc.Regenerate();
				ConnectNearConnector(connectorFree, neDuctConn);
				var outletBranchPiping = new WelviVio.Revit.HYPiping<Duct>(neDuctConn);
				var riserPiping = new Revit.HYPiping<Duct>(riserDuct);
				if (!mainDuct.IsYAxis())
				{
					var axisangle = mainDuct.GetXAxisAngle();
					outletBranchPiping.Rotate(Math.PI / 2 - axisangle);
				}
				if (riserPiping.IsXAxis() && riserPiping.IsRect())
				{
					riserPiping.Rotate90();
				}
				doc.Create.NewElbowFitting(
					outletBranchPiping.GetAppropriateConnector(projectsConn),
					riserPiping.GetAppropriateConnector(projectsConn));
				var splitDucts = mainDuct.Separate(projects);
				doc.Regenerate();
				// If the split returns null, the method returns false with no message, and the
				// ducts and elbow already made remain.
				if (splitDucts != null)
				{
					var otherHalfPiping = new WelviVio.Revit.HYPiping<Duct>(splitDucts[1]);
					doc.Create.NewTeeFitting(
						mainDuct.GetAppropriateConnector(projects),
						otherHalfPiping.GetAppropriateConnector(projects),
						riserPiping.GetAppropriateConnector(projects));
					bl = true;
				}
				
				return bl;
			}
			catch (Exception ex)
			{
				// The exception text is handed back through connMSG, and the caller sees only
				// false.
				connMSG = ex.Message;
				bl = false;
				return bl;
			}
			
		}

		#region set element Position
		[MethodImpl(MethodImplOptions.NoInlining)]
		private Duct PickDuctNearestPoint(WelviVio.Revit.HYPiping<Duct> firstPiping,
			WelviVio.Revit.HYPiping<Duct> secondPiping, ref XYZ intrPoint)
		{
			Duct ductT = null;
			// Each duct is scored by the sum of the distances from intrPoint to its two end
			// connectors.
			var dis1 = (firstPiping.StartConnector.Origin.DistanceTo(intrPoint) +firstPiping.EndConnector.Origin.DistanceTo(intrPoint));
			var dis2 = (secondPiping.StartConnector.Origin.DistanceTo(intrPoint) + secondPiping.EndConnector.Origin.DistanceTo(intrPoint));
			// The second duct is taken whenever dis1 is less than dis2 plus 0.0001, so equal sums
			// pick it. dis1 3 and dis2 5 also pick the second.
			if (dis1- dis2<0.0001)
			{
				ductT = secondPiping.Piping;
				if (secondPiping.StartConnector.Origin.DistanceTo(intrPoint)>
					secondPiping.EndConnector.Origin.DistanceTo(intrPoint))
				{
					// intrPoint is replaced by the chosen duct's nearer end, and equal end
					// distances keep the start.
					intrPoint = secondPiping.EndConnector.Origin;
				}
				else
				{
					intrPoint = secondPiping.StartConnector.Origin;
				}
			}
			else
			{
				ductT = firstPiping.Piping;
				if (firstPiping.StartConnector.Origin.DistanceTo(intrPoint) >
				   firstPiping.EndConnector.Origin.DistanceTo(intrPoint))
				{
					intrPoint = firstPiping.EndConnector.Origin;
				}
				else
				{
					intrPoint = firstPiping.StartConnector.Origin;
				}
			}
			return ductT;
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		private Duct PickDuctNearestEnd(WelviVio.Revit.HYPiping<Duct> ductPiping, ref XYZ intrPoint)
		{
			// The duct is returned unchanged; only intrPoint moves, to the nearer end connector
			// origin, and equal distances pick the end.
			Duct ductT = ductPiping.Piping;
			if (ductPiping.StartConnector.Origin.DistanceTo(intrPoint) <
			   ductPiping.EndConnector.Origin.DistanceTo(intrPoint))
			{
				intrPoint = ductPiping.StartConnector.Origin;
			}
			else
			{
				intrPoint = ductPiping.EndConnector.Origin;
			}
			return ductT;
		}
		#endregion
    }
}
