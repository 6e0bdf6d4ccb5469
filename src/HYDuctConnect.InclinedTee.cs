/*
 * Joins two MEP runs that cross in plan, at least one of them sloped, with a tee and a sloped leg.
 * ConnectInclinedMepTeeFitting drives the work: GetSplitMepCurve picks which run is cut and which
 * is kept, SplitMepAtPoint cuts the first run into two pieces, and a copy of the kept run becomes
 * the sloped leg. The leg is found by turning a line through dTeeAngle and intersecting it with
 * the kept run. Fittings are then created, and ConnectToNewMep restores the neighbour connections
 * that were captured before anything moved. Two helpers test whether a duct lies over a terminal
 * and whether a terminal connector faces sideways.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Assist;
using WelviVio.Revit;

namespace WelviVio.HVAC
{
	public partial class HYDuctConnect
	{
		/// <summary>
		/// Returns true after any path that gets past every geometric check, and false on bad
		/// input, no crossing, no clear split or unsplit run, an empty leg intersection, or any
		/// exception. Changes already made to the document are not undone here. dTeeAngle is passed
		/// straight to Transform.CreateRotationAtPoint, so it is in radians.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static bool ConnectInclinedMepTeeFitting(List<MEPCurve> lstMepCv, double dTeeAngle, Document doc, bool bCreteHoriMep = false)
		{
			try
			{
				if (lstMepCv == null || lstMepCv.Count != 2)
				{
					return false;
				}
				MEPCurve mepFir = lstMepCv.First();
				MEPCurve mepSec = lstMepCv.Last();
				// Only one of the two runs needs to be sloped.
				if (!IsInclinedMepCurve(mepFir) && !IsInclinedMepCurve(mepSec))
				{
					// 不是斜管，返回

					return false;
				}

				XYZ ptRealInter = null;

				if (!IsTwoPipeIntersection(lstMepCv, out ptRealInter))
				{
					return false;
				}
				MEPCurve notSplitMep = null;
				MEPCurve splitMep = GetSplitMepCurve(lstMepCv, ptRealInter, out notSplitMep);
				if (splitMep != null && notSplitMep != null)
				{
					LocationCurve lcNotSplit = notSplitMep.Location as LocationCurve;
					XYZ ptNotSplitStart = lcNotSplit.Curve.GetEndPoint(0);
					XYZ ptNotSplitEnd = lcNotSplit.Curve.GetEndPoint(1);
					XYZ vecNotSplitDir = (ptNotSplitEnd - ptNotSplitStart).Normalize();
					// The connections of both runs are collected before any geometry changes, so
					// ConnectToNewMep can reattach them afterwards.
					List<Connector> lstNotSplitConnector = GetConnectedConnectors(notSplitMep);
					XYZ ptNotSplitFixed = null;
					XYZ ptRealNewInter = null;
					MEPCurve mepCurveOld = null;
					List<Connector> lstConnerNew = GetConnectedConnectors(splitMep);
					List<Connector> lstConnConnector = new List<Connector>();
					MEPCurve mepCurveNewSplit = null;
					MEPCurve mepCurveOldSplit = null;
					// The plan crossing has Z = 0; the run is split at its own point above or below it.
					ptRealInter = new HYLine((splitMep.Location as LocationCurve).Curve as Line).IntersectionPoint(Line.CreateUnbound(ptRealInter, XYZ.BasisZ));
					bool bSplitNew = SplitMepAtPoint(splitMep, ptRealInter, lstConnConnector, out mepCurveNewSplit, out mepCurveOldSplit);
					MEPCurve mepCurveNew = null;
					Connector connOld = null;
					Connector connNew = null;
					// The sloped leg and fittings are built in both cases; bCreteHoriMep only adds the
					// horizontal branch between the tee and the sloped leg.
					{
						// 创建水平MEP模型
						HYPiping<MEPCurve> hYPipingOld = new HYPiping<MEPCurve>(mepCurveOldSplit);
						// Sets the length of the horizontal branch: the two section sizes plus 200
						// mm. A 400×200 mm duct gives 800 mm, which passes the 500 mm duct
						// minimum. A 200×100 mm cable tray gives 500 mm, doubled to 1000 mm, which
						// meets the tray minimum. Other run types get no minimum.
						double dRealWidthOrRadius = hYPipingOld.GetWeightOrDiameter() + hYPipingOld.GetHeightOrDiameter() + AssistFunc.mmToFeet(200);
						double dDefultSectionHeight = AssistFunc.mmToFeet(1000);
						if (mepCurveOldSplit is Duct)
						{
							if (dRealWidthOrRadius < dDefultSectionHeight / 2)
							{
								dRealWidthOrRadius = dDefultSectionHeight / 2;
							}
						}
						else if (mepCurveOldSplit is CableTray)
						{
							// 放大两倍，为了增加显示效果
							dRealWidthOrRadius *= 2;
							// 最小1000
							if (dRealWidthOrRadius < dDefultSectionHeight)
							{
								dRealWidthOrRadius = dDefultSectionHeight;
							}
						}

						// The unsplit run is copied to form the horizontal branch only when
						// bCreteHoriMep is set. Otherwise mepCurveNew stays null, and that null
						// later selects the fitting layout.
						mepCurveNew = bCreteHoriMep ? doc.GetElement(ElementTransformUtils.CopyElement(doc, notSplitMep.Id, XYZ.Zero).First()) as MEPCurve : null;
						LocationCurve lcNew = mepCurveNew?.Location as LocationCurve;
						Curve curveNew = (mepCurveNewSplit.Location as LocationCurve).Curve;
						Curve curveOld = (mepCurveOldSplit.Location as LocationCurve).Curve;

						XYZ ptJoint = null;
						// Picks the end of the new piece that sits at the split. If a run from 0
						// to 10 is cut at 7, the new piece is 7→10 and the old piece is 0→7. Point
						// 7 is closer to the old start (distance 7) than point 10 is (distance
						// 10), so the joint is 7.
						if (curveNew.GetEndPoint(0).DistanceTo(curveOld.GetEndPoint(0)) < curveNew.GetEndPoint(1).DistanceTo(curveOld.GetEndPoint(0)))
						{
							ptJoint = curveNew.GetEndPoint(0);
						}
						else
						{
							ptJoint = curveNew.GetEndPoint(1);
						}
						XYZ ptBranchEnd = null;
						// The end of the unsplit run nearer the joint is the one replaced; its far
						// end stays fixed. The branch heads from the joint toward that far end,
						// flattened to the joint's height, for dRealWidthOrRadius.
						if (ptNotSplitStart.DistanceTo(ptJoint) < ptNotSplitEnd.DistanceTo(ptJoint))
						{
							XYZ vecToEnd = new XYZ(ptNotSplitEnd.X, ptNotSplitEnd.Y, ptJoint.Z).Subtract(ptJoint).Normalize();
							ptBranchEnd = ptJoint.Add(vecToEnd.Multiply(dRealWidthOrRadius));
							ptNotSplitFixed = ptNotSplitEnd;
							ptRealNewInter = ptNotSplitStart;
						}
						else
						{
							XYZ vecToStart = new XYZ(ptNotSplitStart.X, ptNotSplitStart.Y, ptJoint.Z).Subtract(ptJoint).Normalize();
							ptBranchEnd = ptJoint.Add(vecToStart.Multiply(dRealWidthOrRadius));
							ptNotSplitFixed = ptNotSplitStart;
							ptRealNewInter = ptNotSplitEnd;
						}
						Line lineBranch = Line.CreateBound(ptJoint, ptBranchEnd);
						if (lcNew != null)
						{
							lcNew.Curve = lineBranch;
						}

						XYZ vector1 = new XYZ();
						var angle = vector1.AngleOnPlaneTo(vecNotSplitDir, XYZ.BasisZ);

						// A second copy of the unsplit run becomes the sloped leg. It starts at
						// the branch end if there is a branch, and at the joint otherwise.
						mepCurveOld = doc.GetElement(ElementTransformUtils.CopyElement(doc, notSplitMep.Id, XYZ.Zero).First()) as MEPCurve;
						XYZ point1 = bCreteHoriMep ? ptBranchEnd : ptJoint;
						// This horizontal axis is perpendicular to the branch. For a horizontal
						// direction d, (d×Z)×d equals Z, so a positive angle about this axis tilts
						// the line upward.
						XYZ direction1 = lineBranch.Direction.CrossProduct(new XYZ(0, 0, 1));
						Transform transform = null;

						// The leg tilts up when the replaced end of the unsplit run lies above the
						// joint, and down otherwise.
						if (ptRealNewInter.Z > ptJoint.Z)
						{
							transform = Transform.CreateRotationAtPoint(direction1, dTeeAngle, point1);
						}
						else
						{
							transform = Transform.CreateRotationAtPoint(direction1, -dTeeAngle, point1);
						}
						Line line1 = Line.CreateUnbound(point1, lineBranch.Direction);
						line1 = line1.CreateTransformed(transform) as Line;
						IntersectionResultArray results;
						Line lineNotSplit = Line.CreateUnbound(lcNotSplit.Curve.GetEndPoint(0), vecNotSplitDir);
						// Both lines are unbound, so a parallel or skew pair gives no result and
						// the method stops.
						lineNotSplit.Intersect(line1, out results);
						if (results == null || results.IsEmpty)
						{
							return false;
						}

						ptRealNewInter = results.get_Item(0).XYZPoint;
						// The unsplit run is trimmed to run from its fixed end to the new meeting
						// point, and the leg runs from its start to that same point.
						lcNotSplit.Curve = Line.CreateBound(ptNotSplitFixed, ptRealNewInter);
						(mepCurveOld.Location as LocationCurve).Curve = Line.CreateBound(point1, ptRealNewInter);
						double dOldSection = 0;

						// These look up the horizontal branch's connectors at the joint and at the
						// branch end. The section output is not read.
						connOld = GetNearestConnector(mepCurveNew, ptJoint, out dOldSection);
						connNew = GetNearestConnector(mepCurveNew, ptBranchEnd, out dOldSection);
						// If the split did not produce a connector pair, the geometry stays as
						// changed, no fittings are made, and true is still returned.
						if (bSplitNew)
						{
							double dDefUse = 0;
							Connector connOldInter = GetNearestConnector(mepCurveOld, ptRealNewInter, out dDefUse);
							Connector connOldBranch = GetNearestConnector(mepCurveOld, point1, out dDefUse);
							Connector connNotSplitInter = GetNearestConnector(notSplitMep, ptRealNewInter, out dDefUse);

							// An elbow turns from the trimmed unsplit run into the sloped leg at
							// their meeting point.
							if (connNotSplitInter != null && connOldInter != null)
							{
								// 连接弯头
								doc.Create.NewElbowFitting(connNotSplitInter, connOldInter);
							}

							if (connOldBranch != null)
							{
								// Without a branch, the tee joins the two split halves straight to
								// the leg. With a branch, the tee takes the branch's joint
								// connector, and an elbow joins the leg to the branch end.
								if (mepCurveNew == null)
								{
									// 连接Tee
									doc.Create.NewTeeFitting(lstConnConnector.First(), lstConnConnector.Last(), connOldBranch);

									// 使新建的非弯头的MEP连接
									ConnectToNewMep(lstConnerNew, mepCurveNewSplit);

									// 使自己那段的mep连接
									ConnectToNewMep(lstNotSplitConnector, notSplitMep);
								}
								else
								{
									// lstConnConnector holds the old piece's split connector first
									// and the new piece's second, as SplitMepAtPoint added them.
									doc.Create.NewTeeFitting(lstConnConnector.First(), lstConnConnector.Last(), connOld);
									doc.Create.NewElbowFitting(connOldBranch, connNew);

									// 使新建的非弯头的MEP连接
									ConnectToNewMep(lstConnerNew, mepCurveNewSplit);
									ConnectToNewMep(lstNotSplitConnector, notSplitMep);
								}
							}
						}
					}
				}
				else
				{
					return false;
				}
			}
			catch (Exception ex)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// For each connector that was attached before the change and is now free, finds the
		/// nearest connector on newMep. It connects them only when their origins coincide, so
		/// connectors left at moved or trimmed ends stay unconnected. The angle output is not used.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void ConnectToNewMep(List<Connector> lstFamConn, MEPCurve newMep)
		{

			// 创建后的mep,创建之前的族的所有连接件
			double dAngle = 0;
			foreach (var item in lstFamConn)
			{
				// 连接件可能已连接，已连接的排除
				if (item.IsConnected)
				{
					continue;
				}
				Connector connMatch = GetNearestConnector(newMep, item.Origin, out dAngle);
				if (connMatch != null && connMatch.Origin.IsAlmostEqualTo(item.Origin))
				{
					item.ConnectTo(connMatch);
				}
			}
		}


		/// <summary>
		/// Drops a vertical line through ptInter onto each run's unbound line. A run whose single
		/// hit lies inside it, more than LengthTolerance from its nearer end, becomes the split
		/// run. A run whose hit falls outside it becomes the unsplit run. A run with no single hit,
		/// or with a hit near its end, is assigned by neither test.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static MEPCurve GetSplitMepCurve(List<MEPCurve> lstPipe, XYZ ptInter, out MEPCurve notSplitMep)
		{
			notSplitMep = null;
			MEPCurve mepCur = null;
			foreach (var item in lstPipe)
			{
				LocationCurve lc = item.Location as LocationCurve;
				Line line = lc.Curve as Line;
				Line lineUnbound = line.Clone() as Line;
				lineUnbound.MakeUnbound();
				Line line1 = Line.CreateUnbound(ptInter, new XYZ(0, 0, 1));

				IntersectionResultArray results;
				var result = lineUnbound.Intersect(line1, out results);
				// A run parallel to the vertical line gives no single hit and is skipped here.
				if (results != null && results.Size == 1)
				{
					XYZ xYZPoint = results.get_Item(0).XYZPoint;
					HYLine hyLine = new HYLine(line);
					bool bOnLine = hyLine.IsPointOnLine(xYZPoint);
					double dDistanceToPt = GetFarthestEndDistance(item, xYZPoint);
					if (bOnLine)
					{

						if (dDistanceToPt > LengthTolerance)
						{
							mepCur = item;
						}
					}
					else
					{
						notSplitMep = item;
						continue;
					}
				}
			}

			// Fallback for when every run passed the in-line test: the run with an end at the
			// intersection's X and Y, to within rounding, is the unsplit one, and the other
			// becomes the split run.
			if (notSplitMep == null)
			{
				foreach (var item in lstPipe)
				{
					var line1 = (item.Location as LocationCurve).Curve as Line;
					var endPoint1 = line1.GetEndPoint(0);
					var endPoint2 = line1.GetEndPoint(1);
					if (new XYZ(endPoint1.X, endPoint1.Y, ptInter.Z).IsAlmostEqualTo(ptInter) ||
						new XYZ(endPoint2.X, endPoint2.Y, ptInter.Z).IsAlmostEqualTo(ptInter))
					{
						notSplitMep = item;
						break;
					}
				}
				// If the fallback finds no unsplit run, the result from the first loop is returned
				// with notSplitMep left null.
				if (notSplitMep != null)
				{
					foreach (var itemMep in lstPipe)
					{
						if (itemMep != notSplitMep)
						{
							mepCur = itemMep;
						}
					}
				}
			}
			return mepCur;
		}

		/// <summary>
		/// Copies the run and shortens the original and the copy so that together they cover it
		/// from end to end, meeting at the projection of ptSplit. The copy spans from the end
		/// connector nearer the split. Cutting a run from 0 to 10 at 7 gives the copy 7→10 and the
		/// original 0→7. Each piece is flipped when needed so it keeps the run's direction. The two
		/// connectors at the cut are added to lstConnConnector, the original's first.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static bool SplitMepAtPoint(MEPCurve mepCurve, XYZ ptSplit, List<Connector> lstConnConnector, out MEPCurve newMep, out MEPCurve oldMep)
		{
			newMep = null;
			oldMep = null;
			try
			{
				LocationCurve locationCurve = mepCurve.Location as LocationCurve;
				Curve curveUnbound = locationCurve.Curve.Clone();
				curveUnbound.MakeUnbound();
				IntersectionResult result = curveUnbound.Project(ptSplit);
				XYZ ptProject = result.XYZPoint;

				List<Connector> lstConnector = GetEndConnectors(mepCurve, ptProject);
				// A run with fewer than two connectors yields an empty list, so nothing is copied.
				if (lstConnector.Count != 2)
				{
					return false;
				}
				Line lineNewCurve = Line.CreateBound(lstConnector.First().Origin, ptProject);
				Line lineOldCurve = Line.CreateBound(ptProject, lstConnector.Last().Origin);
				ElementId elementId = ElementTransformUtils.CopyElement(mepCurve.Document, mepCurve.Id, XYZ.Zero).First();

				newMep = mepCurve.Document.GetElement(elementId) as MEPCurve;
				LocationCurve lcNew = newMep.Location as LocationCurve;

				Line lineNew = lcNew.Curve as Line;
				if (null != lineNew)
				{
					if (!lineNew.Direction.IsAlmostEqualTo(lineNewCurve.Direction))
					{
						lineNewCurve = Line.CreateBound(ptProject, lstConnector.First().Origin);
					}
				}
				lcNew.Curve = lineNewCurve;

				Line lineOld = locationCurve.Curve as Line;
				if (null != lineOld)
				{
					if (!lineOld.Direction.IsAlmostEqualTo(lineOldCurve.Direction))
					{
						lineOldCurve = Line.CreateBound(lstConnector.Last().Origin, ptProject);
					}
				}
				locationCurve.Curve = lineOldCurve;

				oldMep = mepCurve;

				double dOut = 0;
				Connector connOld = GetNearestConnector(oldMep, ptProject, out dOut);
				Connector connNew = GetNearestConnector(newMep, ptProject, out dOut);
				if (connOld != null && connNew != null)
				{
					lstConnConnector.Add(connOld);
					lstConnConnector.Add(connNew);
				}
				else
				{
					return false;
				}
			}
			catch (Exception ex)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Returns the connector nearest ptBase and the farthest other connector, or an empty list
		/// when either one is missing.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static List<Connector> GetEndConnectors(MEPCurve mepCurve, XYZ ptBase)
		{
			List<Connector> lstConnector = new List<Connector>();
			double dDistance = double.MaxValue;
			Connector connNearest = null;
			Connector connFarthest;
			foreach (Connector connector in mepCurve.ConnectorManager.Connectors)
			{
				double dCurDistance = ptBase.DistanceTo(connector.Origin);
				if (dCurDistance < dDistance)
				{
					dDistance = dCurDistance;
					connNearest = connector;
				}
			}
			dDistance = double.MinValue;
			connFarthest = null;
			foreach (Connector connector in mepCurve.ConnectorManager.Connectors)
			{
				double dCurDistance = ptBase.DistanceTo(connector.Origin);
				if (dCurDistance > dDistance && connector != connNearest)
				{
					dDistance = dCurDistance;
					connFarthest = connector;
				}
			}
			if (connNearest != null && connFarthest != null)
			{
				lstConnector.Add(connNearest);
				lstConnector.Add(connFarthest);
			}
			return lstConnector;
		}

		/// <summary>
		/// Despite its name, this returns the distance to the nearer end of the run.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static double GetFarthestEndDistance(MEPCurve mepCurve, XYZ ptDis)
		{
			var curve = (mepCurve.Location as LocationCurve).Curve;
			var endPoint1 = curve.GetEndPoint(0);
			var endPoint2 = curve.GetEndPoint(1);
			double d1 = endPoint1.DistanceTo(ptDis);
			double d2 = endPoint2.DistanceTo(ptDis);
			if (d1 > d2)
			{
				return d2;
			}
			else
			{
				return d1;
			}
		}


		/// <summary>
		/// 检查风管和终端设备是否覆盖
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool CheckDuctCoverTerminalEx(Duct duct, FamilyInstance terminal)
		{
			// The terminal's HVAC connector is projected onto the duct's unbound centre line.
			// ptProjectOnLevel keeps that projection's X and Y at the terminal's height.
			HYPiping<Duct> hYDuct = new HYPiping<Duct>(duct);
			XYZ vecHand = terminal.HandOrientation.Normalize();
			XYZ ptStart = hYDuct.StartConnector.Origin;
			XYZ ptEnd = hYDuct.EndConnector.Origin;
			Connector connTerminal = HYRevitTools.GetElementConnector(Domain.DomainHvac, terminal);
			XYZ ptTerminal = connTerminal.Origin;
			double dDuctWidth = HYRevitTools.GetDuctWidthorDiameter(hYDuct.Piping);
			double dDuctHeight = HYRevitTools.GetDuctHeightorDiameter(hYDuct.Piping);

			HYLine line = new HYLine(ptStart, ptEnd);
			line.MakeUnBound();
			XYZ ptProject = line.GetProject(ptTerminal);
			XYZ ptProjectOnLevel = new XYZ(ptProject.X, ptProject.Y, ptTerminal.Z);
			// When IsBasisZVertical holds, the plan offset from the centre line is tested against
			// half the duct width plus half the terminal size. With a 600 mm duct and a round
			// terminal of radius 150 mm, the limit is 300 + 150 = 450 mm, so a 400 mm offset
			// counts as covered.
			if (IsBasisZVertical(connTerminal))
			{
				double dDistance = ptTerminal.DistanceTo(ptProjectOnLevel);

				double dWidth = 0;
				if (connTerminal.Shape == ConnectorProfileType.Round)
				{
					dWidth = connTerminal.Radius * 2;
				}
				else
				{
					XYZ vecDuct = ptEnd.Subtract(ptStart).Normalize();
					// For a rectangular terminal, its Height is used when the duct runs along the
					// terminal's hand direction, either way; its Width is used otherwise.
					if (vecDuct.IsAlmostEqualTo(vecHand, 0.01) || vecDuct.IsAlmostEqualTo(-vecHand, 0.01))
					{
						dWidth = connTerminal.Height;
					}
					else
					{
						dWidth = connTerminal.Width;
					}
				}
				if (dDistance > dDuctWidth / 2 + dWidth / 2)
				{
					return false;
				}
				return true;
			}
			else if (IsVerTerminal(connTerminal))
			{
				double dWidth = 0;
				// In this case the vertical gap between the centre line and the terminal is tested
				// against half the duct height plus half the terminal size. The hand-direction
				// test here uses the default tolerance, not 0.01.
				double dDistance = ptProject.DistanceTo(ptProjectOnLevel);
				if (connTerminal.Shape == ConnectorProfileType.Round)
				{
					dWidth = connTerminal.Radius * 2;
				}
				else
				{
					XYZ vecDuct = ptEnd.Subtract(ptStart).Normalize();
					if (vecDuct.IsAlmostEqualTo(vecHand) || vecDuct.IsAlmostEqualTo(-vecHand))
					{
						dWidth = connTerminal.Height;
					}
					else
					{
						dWidth = connTerminal.Width;
					}
				}
				if (dDistance > dDuctHeight / 2 + dWidth / 2)
				{
					return false;
				}
				return true;
			}
			return false;
		}
		/// <summary>
		/// A connector counts as sideways when its local Z axis has exactly zero vertical
		/// component, as for a connector facing along X. Even a tiny rounding residue makes this
		/// return false.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool CheckTerminalIsSide(Connector conn)
		{
			if (conn.CoordinateSystem.BasisZ.Z == 0)
			{
				return true;
			}
			else
			{
				return false;
			}
		}
	}
}
