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
		/// Links an outlet to a main duct. If the outlet's line meets the duct's line, the branch
		/// is drawn straight to that point and a tee is added. If not, a riser and an elbow are
		/// added first. Runs only inside an open transaction, and errors are rethrown to the
		/// caller.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool DuctConnectAirTerminalTee(Duct duct, FamilyInstance airTerminal
			, ref string connMSG)
		{
			bool bl = false;
			try
			{
				Document doc = duct.Document;
				Connector connectorFree = GetValidConnector(airTerminal);
				if (connectorFree != null && connectorFree.IsConnected)
				{
					// An outlet whose connector is already connected is never linked again.
					connMSG = "此设备不能进行自动连接";
					return false;
				}
				IList<XYZ> pointsL = new List<XYZ>();
				pointsL.Add(connectorFree.Origin);
				pointsL.Add(GetConnectorOffsetPoint(connectorFree));
				WelviVio.Revit.HYPiping<Duct> ptom = new Revit.HYPiping<Duct>(duct);
				var curveConn = Revit.RevitExtension.HYLineEx.HYGetBound(pointsL[0], pointsL[1]);
				var curveDuct = Revit.RevitExtension.HYLineEx.HYGetBound(
					ptom.StartConnector.Origin, ptom.EndConnector.Origin);
				// Both lines are made unbound so a meeting point is found even when it lies beyond
				// either segment. A null result means the lines do not meet, which takes the elbow
				// path.
				curveConn.MakeUnbound();
				curveDuct.MakeUnbound();
				var projectP = IntersectCurves(curveConn, curveDuct);

                if (projectP != null)
				{
					var neDuct = HYRevitTools.NewDuct(
						ptom.Piping, projectP, connectorFree.Origin);
					SetDuctSizeFromConnector(connectorFree, neDuct, false);
					// Regenerates so the resized branch's connectors are current before the outlet
					// is attached.
					doc.Regenerate();
					ConnectNearConnector(connectorFree, neDuct);
					WelviVio.Revit.HYPiping<Duct> scndptb = new Revit.HYPiping<Duct>(neDuct);
					// Splitting keeps one half in ptom and returns the other as element 1. The tee
					// joins those two halves and the branch. A null split leaves the branch drawn
					// and returns false.
					var constSpliced = ptom.Separate(projectP);
					doc.Regenerate();
					if (constSpliced != null)
					{
						WelviVio.Revit.HYPiping<Duct> etimpdpt2 = 
							new WelviVio.Revit.HYPiping<Duct>(constSpliced[1]);
						doc.Create.NewTeeFitting(
							ptom.GetAppropriateConnector(projectP),
							etimpdpt2.GetAppropriateConnector(projectP),
							scndptb.GetAppropriateConnector(projectP));
						bl = true;
					}
					else
					{
						bl = false;
					}
				}
				else
				{
					// Starts at 1. The tee path runs only while GetIntersectionPoints leaves it at
					// 1 and returns at least two points.
					var islended = 1;
					var retunn_w = GetIntersectionPoints(pointsL[0], pointsL[1], ptom, ref islended);
					if (islended == 1 && retunn_w != null && retunn_w.Count > 1)
					{
						// Point 0 lies on the main duct and point 1 is the corner. The riser runs
						// from 0 to 1 and the branch runs from 1 to the outlet, so the elbow goes
						// at 1 and the tee at 0.
						var neDuct = HYRevitTools.NewDuct(ptom.Piping, retunn_w[1],
							connectorFree.Origin);
						SetDuctSizeFromConnector(connectorFree, neDuct, false);
						var quartveS = HYRevitTools.NewDuct(ptom.Piping, retunn_w[0],
							retunn_w[1]);
						SetDuctSizeFromConnector(connectorFree, 
							quartveS, false);
						doc.Regenerate();
						ConnectNearConnector(connectorFree, neDuct);
						WelviVio.Revit.HYPiping<Duct> scndptb = new Revit.HYPiping<Duct>(neDuct);
						WelviVio.Revit.HYPiping<Duct> etimpdpt2 =
							new Revit.HYPiping<Duct>(quartveS);
						if (etimpdpt2.IsXAxis() && etimpdpt2.IsRect())
						{
							etimpdpt2.Rotate90();
						}
						doc.Create.NewElbowFitting(
							scndptb.GetAppropriateConnector(retunn_w[1]),
							etimpdpt2.GetAppropriateConnector(retunn_w[1]));
						var splD = ptom.Separate(retunn_w[0]);
						doc.Regenerate();
						if (splD != null)
						{
							var ngspltduct2 = new WelviVio.Revit.HYPiping<Duct>(
								splD[1]);
							doc.Create.NewTeeFitting(
								ptom.GetAppropriateConnector(retunn_w[0]),
								ngspltduct2.GetAppropriateConnector(retunn_w[0]),
								etimpdpt2.GetAppropriateConnector(retunn_w[0]));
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
				throw ex;

			}
			
		}

		/// <summary>
		/// Returns the last HVAC connector whose shape is not Invalid. Returns null when the outlet
		/// is null or has no such connector.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public Connector GetValidConnector(FamilyInstance airTerminal)
		{
			Connector airTnotL = null;
			if (airTerminal == null)
			{
				return airTnotL;
			}
			var ductConnectorS = HYRevitTools.GetElementConnector(
				airTerminal, Domain.DomainHvac);
			foreach (var ductConnector in ductConnectorS)
			{
				if (ductConnector.Shape != ConnectorProfileType.Invalid)
				{
					airTnotL = ductConnector;
				}
			}
			return airTnotL;
		}

		//主风管连接新风口 （有三通）
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool ConnectAirTerminalByTee(Duct duct, FamilyInstance airTerminal
			, Autodesk.Revit.DB.XYZ globalPoint, ref string connMSG,int alignType)
		{
			bool bl = false;
			
			connMSG = string.Empty;

			Duct toL = null;
			SubTransaction strptn = null;
			try
			{
				Document doc = duct.Document;
				Connector connectorFree = GetValidConnector(airTerminal);
				strptn = new SubTransaction(doc);
				strptn.Start();
				IList<XYZ> pointsL = new List<XYZ>();
				pointsL.Add(connectorFree.Origin);
				pointsL.Add(GetConnectorOffsetPoint(connectorFree));
				WelviVio.Revit.HYPiping<Duct> ptom = new Revit.HYPiping<Duct>(duct);
				var curveConn = Revit.RevitExtension.HYLineEx.HYGetBound(pointsL[0], pointsL[1]);
				var curveDuct = Revit.RevitExtension.HYLineEx.HYGetBound(
					ptom.StartConnector.Origin, ptom.EndConnector.Origin);
				curveConn.MakeUnbound();
				curveDuct.MakeUnbound();
				IList<Duct> nridtsteL = new List<Duct>();
				var connectedDuctS = new List<string>();
				IList<XYZ> connectPS = new List<XYZ>();
				var projectP = IntersectCurves(curveConn, curveDuct);
				var connectandS = new HYRotateFamilyInstance();
				var htDctM = new WelviVio.Public.ConnectDuctsByFitting();
				var namescoret = HYRevitTools.GetConnectorSharpName(ptom.StartConnector.Connector);
               
                if (projectP != null)
				{
					Duct neDuct = null;
                    neDuct = HYRevitTools.NewDuct(
                      ptom.Piping, projectP, connectorFree.Origin);
                    doc.Regenerate();
                    SetDuctSizeFromConnector(connectorFree, neDuct, false);
                    WelviVio.Revit.HYPiping<Duct> scndptb = new Revit.HYPiping<Duct>(neDuct);
                    // Turns the branch by π minus the main duct's angle to X. For a main duct at
                    // 30°, the branch turns 150°.
                    if (!ptom.IsYAxis())
                    {
                        var axisangle = ptom.GetXAxisAngle();
                        scndptb.Rotate(Math.PI - axisangle);
                    }
                    var neConnd = scndptb.GetCloseConnector(connectorFree.Origin, false);
                    // If the outlet connector's Y basis still is not parallel to the branch end's,
                    // a further quarter turn is made before connecting.
                    if (!AreBasisYParallel(connectorFree, neConnd))
                    {
                        scndptb.Rotate(Math.PI / 2);
                    }
                    neConnd.ConnectTo(connectorFree);

					//连接三通
					var ducTS = ptom.Separate(projectP);
					doc.Regenerate();
					if (ducTS != null)
					{
                        connectandS.MovePiping(ducTS[0]);
						connectandS.MovePiping(ducTS[1]);
						nridtsteL = new List<Duct>();
						connectPS = new List<XYZ>();
						// The list ends up as [half nearest globalPoint, other half, branch]. The
						// tee helpers and the connect points below depend on this order.
						nridtsteL = OrderSplitDucts(ducTS, globalPoint);
						nridtsteL.Add(neDuct);
						connectedDuctS = new List<string>();

                        ptom = new Revit.HYPiping<Duct>(nridtsteL[0]);

                        connectPS.Add((HYRevitTools.GetElementCurve(nridtsteL[0],0)+HYRevitTools.GetElementCurve(nridtsteL[0],1))/2);
                        connectPS.Add((HYRevitTools.GetElementCurve(nridtsteL[1], 0) + HYRevitTools.GetElementCurve(nridtsteL[1], 1)) / 2);
                        connectPS.Add((HYRevitTools.GetElementCurve(nridtsteL[2], 0) + HYRevitTools.GetElementCurve(nridtsteL[2], 1)) / 2);
						// The tee family set is chosen by the shape name of the main duct's start
						// connector. Any other name throws.
						if (namescoret == "圆形")
						{
							var connectDuctManage = new ConnectDuctManage();
							connectedDuctS = connectDuctManage.GetRoundAngleTeeNames();
							htDctM.IsConnecteddByRoundAngleTee(nridtsteL, connectPS, connectedDuctS, ref connMSG);
						}
						else if (namescoret == "矩形")
						{
							connectedDuctS.Add("H型三通: 标准");
							connectedDuctS.Add("HT型三通：半圆弧");
							connectedDuctS.Add("T型三通: 标准");
							// A riser branch gets the HT tee and a level branch gets the T tee.
							if (HYRevitTools.IsRiserDuct(neDuct))
							{
                                NewTeeFittingHT(nridtsteL, connectPS, connectedDuctS,ref connMSG);
							}
							else
							{
								NewTeeFittingT(nridtsteL, connectPS, connectedDuctS,ref connMSG);
							}

						}
						else
						{
							throw new Exception("主风管规格不是标准的矩形风管，矩形风管使用的规格为：T型标准风管、圆弧风管！");
						}
                        HYPiping<Duct> hyDuct = new HYPiping<Duct>(nridtsteL[1]);
                        doc.Regenerate();
                    }
                }
				else
				{
					var intrP = 1;
					var reselementS = GetIntersectionPoints(pointsL[0], pointsL[1], ptom, ref intrP);

					Duct neDuct = null;Duct quartvS = null;
					CreateConnectedDucts(ref neDuct, ref quartvS, ptom, connectorFree, 
						reselementS,0,alignType);

					WelviVio.Revit.HYPiping<Duct> scndptb = new Revit.HYPiping<Duct>(neDuct);
					WelviVio.Revit.HYPiping<Duct> etimpdpt2 = new Revit.HYPiping<Duct>(quartvS);
					if (etimpdpt2.IsXAxis() && etimpdpt2.IsRect())
					{
						etimpdpt2.Rotate90();
						SetConnectOffset(ptom.Piping, quartvS, alignType);
					}
					if (!ptom.IsYAxis())
					{
						var axisangle = ptom.GetXAxisAngle();
						scndptb.Rotate(Math.PI - axisangle);
					}

					ConnectDuctsWithElbow(scndptb, etimpdpt2, reselementS[1], doc);
					// When the intersection helper sets this to anything but 1, the riser is
					// joined to the main duct with an elbow instead of splitting it for a tee.
					if (intrP != 1)
					{
						ConnectDuctsWithElbow(ptom, etimpdpt2, reselementS[0], doc);
					}
					else
					{
						var ducTS33 = ptom.Separate(reselementS[0]);
						doc.Regenerate();
						connectandS.MovePiping(ducTS33[0]);
						connectandS.MovePiping(ducTS33[1]);

						nridtsteL = new List<Duct>();
						connectPS = new List<XYZ>();
						nridtsteL = OrderSplitDucts(ducTS33, globalPoint);
						nridtsteL.Add(quartvS);
						connectedDuctS = new List<string>();

                        ptom = new Revit.HYPiping<Duct>(nridtsteL[0]);
                        connectPS.Add((HYRevitTools.GetElementCurve(nridtsteL[0], 0) + HYRevitTools.GetElementCurve(nridtsteL[0], 1)) / 2);
                        connectPS.Add((HYRevitTools.GetElementCurve(nridtsteL[1], 0) + HYRevitTools.GetElementCurve(nridtsteL[1], 1)) / 2);
                        connectPS.Add((HYRevitTools.GetElementCurve(nridtsteL[2], 0) + HYRevitTools.GetElementCurve(nridtsteL[2], 1)) / 2);
                        if (namescoret == "圆形")
                        {
                            var connectDuctManage = new ConnectDuctManage();
                            connectedDuctS = connectDuctManage.GetRoundAngleTeeNames();
                            htDctM.IsConnecteddByRoundAngleTee(nridtsteL, connectPS, connectedDuctS, ref connMSG);
                        }
                        else if (namescoret == "矩形")
                        {
                            connectedDuctS.Add("H型三通: 标准");
                            connectedDuctS.Add("HT型三通：半圆弧");
                            connectedDuctS.Add("T型三通: 标准");
							if (HYRevitTools.IsRiserDuct(quartvS))
							{
								NewTeeFittingHT(nridtsteL, connectPS, connectedDuctS,ref connMSG );
							}
							else
							{
								NewTeeFittingT(nridtsteL, connectPS, connectedDuctS, ref connMSG);
							}
                        }
                        else
                        {
                            throw new Exception("主风管规格不是标准的矩形风管，矩形风管使用的规格为：T型标准风管、圆弧风管！");
                        }
                        HYPiping<Duct> hyDuct = new HYPiping<Duct>(nridtsteL[1]);
                        doc.Regenerate();
						toL = etimpdpt2.Piping;
						connectandS.MovePiping(toL);
                    }
				}
				doc.Regenerate();
				
				strptn.Commit();
				bl = true;
			}
			catch (Exception ex)
			{
				bl = false;
				var txturl = ex.Message;
			}
			finally
			{
				if (strptn != null && TransactionStatus.Committed != strptn.GetStatus())
				{
					strptn.RollBack();
				}
				
			}
			
			return bl;
		}

		/// <summary>
		/// Orders the two halves of a split duct, putting first the half whose line reports
		/// globalPoint's projection as on it. If neither does, the half whose midpoint is nearer
		/// comes first, and a tie keeps mainDucts[0] first. Fewer than two ducts gives an empty
		/// list.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public IList<Duct> OrderSplitDucts(IList<Duct> mainDucts, XYZ globalPoint)
		{
			IList<Duct> nster = new List<Duct>();
			
			if (mainDucts == null || mainDucts.Count<2)
			{
				return nster;
			}
			var dct1 = new WelviVio.Revit.HYPiping<Duct>(mainDucts[0]);
			var dct2 = new WelviVio.Revit.HYPiping<Duct>(mainDucts[1]);
			var line1 = new Revit.HYLine(dct1.StartConnector.Origin, dct1.EndConnector.Origin);
			line1.MakeUnBound();
			var line2 = new Revit.HYLine(dct2.StartConnector.Origin, dct2.EndConnector.Origin);
			line2.MakeUnBound();
			var project1 = line1.GetProject(globalPoint);
			var project2 = line2.GetProject(globalPoint);

			if (line1.IsPointOnLine(project1))
			{
				nster.Add(mainDucts[0]);
				nster.Add(mainDucts[1]);
			}
			else if (line2.IsPointOnLine(project2))
			{
				nster.Add(mainDucts[1]);
				nster.Add(mainDucts[0]);
			}
			else
			{
				var xyz1 = (HYRevitTools.GetElementCurve(mainDucts[0], 0) + HYRevitTools.GetElementCurve(mainDucts[0], 1))/2;
				var xyz2 = (HYRevitTools.GetElementCurve(mainDucts[1], 0) + HYRevitTools.GetElementCurve(mainDucts[1], 1))/2;
				if (xyz1.DistanceTo(globalPoint) <= xyz2.DistanceTo(globalPoint))
				{
					nster.Add(mainDucts[0]);
					nster.Add(mainDucts[1]);
				}
				else
				{
					nster.Add(mainDucts[1]);
					nster.Add(mainDucts[0]);
				}
			}
			return nster;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool ConnectAirTerminalByTee(Duct duct, FamilyInstance airTerminal, ref string connMSG)
		{
			bool bl = false;
			try
			{
				Document doc = duct.Document;
				Connector connectorFree = GetValidConnector(airTerminal);
				if (connectorFree != null && connectorFree.IsConnected)
				{
					connMSG = "此设备不能进行自动连接";
					return false;
				}
				WelviVio.Revit.HYPiping<Duct> ptom = new Revit.HYPiping<Duct>(duct);
				IList<XYZ> pointsL = new List<XYZ>();
				pointsL.Add(connectorFree.Origin);
				pointsL.Add(GetConnectorOffsetPoint(connectorFree));
				var curveConn = Revit.RevitExtension.HYLineEx.HYGetBound(pointsL[0], pointsL[1]);
				var curveDuct = Revit.RevitExtension.HYLineEx.HYGetBound(
					ptom.StartConnector.Origin, ptom.EndConnector.Origin);
                HYLine hYLine = new HYLine(ptom.StartConnector.Origin, ptom.EndConnector.Origin);
				hYLine.MakeUnBound();
				var projectP = hYLine.GetProject(connectorFree.Origin);
				// The projection must be at least 1.5 diameters from both ends. For a 0.5 diameter
				// the limit is 0.75.
				var psD = ptom.GetDiameter() * 1.5;
				var disStart = ptom.StartConnector.Origin.DistanceTo(projectP);
				var disEnd = ptom.EndConnector.Origin.DistanceTo(projectP);
                if (hYLine.IsPointOnLineExtension(projectP) || disStart < psD || disEnd < psD)
				{
					connMSG = "在直线上，而不是在直线夹角处，不能自动连接";
					return false;
				}
				var projectP1 = GetNearIntersection(curveConn, curveDuct, 0.00984251968503937);
                if (connectorFree.IsConnected)
                {
					connMSG = "描述被连接件已连接";
					return false;
				}
				var angleTolerance = Math.PI / 180;
				// The outlet is refused when its connector faces the same way as either end of the
				// main duct, within 1° (π/180 ≈ 0.01745 rad).
				if (ptom.StartConnector.Connector.CoordinateSystem.BasisZ.IsAlmostEqualTo(connectorFree.CoordinateSystem.BasisZ, angleTolerance)
					|| ptom.EndConnector.Connector.CoordinateSystem.BasisZ.IsAlmostEqualTo(connectorFree.CoordinateSystem.BasisZ, angleTolerance))
				{
					connMSG = StringLookup.StringTable.GetString(7500);
					return false;
				}
				if (projectP1 != null)
				{
					var neDuct = HYRevitTools.NewDuct(
						ptom.Piping, projectP1, connectorFree.Origin);
					SetDuctSizeFromConnector(connectorFree, neDuct, false);
					doc.Regenerate();
					ConnectNearConnector(connectorFree, neDuct);
					WelviVio.Revit.HYPiping<Duct> scndptb = new Revit.HYPiping<Duct>(neDuct);
					if (!ptom.IsYAxis())
					{
						var axisangle = ptom.GetXAxisAngle();
						// This overload turns by π/2 minus the angle. A main duct at 30° gives a
						// 60° turn.
						scndptb.Rotate(Math.PI / 2 - axisangle);
					}

					var constSpliced = ptom.Separate(projectP1);
					doc.Regenerate();
					if (constSpliced != null)
					{
                        HYPiping<Duct> etimpdpt2 = new WelviVio.Revit.HYPiping<Duct>(constSpliced[1]);
						doc.Create.NewTeeFitting(
							ptom.GetAppropriateConnector(projectP1),
							etimpdpt2.GetAppropriateConnector(projectP1),
							scndptb.GetAppropriateConnector(projectP1));
						bl = true;
						return bl;
					}
					connMSG = StringLookup.StringTable.GetString(7536);
					return bl;
				}
				// Closest points between the two lines: projects is on the main duct and
				// projectsConn is on the outlet's line. The riser runs between them.
				var projects = HYRevitTools.GetDLineP(
					pointsL[0], pointsL[1], ptom.StartConnector.Origin, ptom.EndConnector.Origin);
				var projectsConn = HYRevitTools.GetDLineP(
					ptom.StartConnector.Origin, ptom.EndConnector.Origin, pointsL[0], pointsL[1]);
				// The two closest points must be at least twice the main duct's diameter apart.
				// For a 0.5 diameter they need 1.0.
				if (projectsConn.DistanceTo(projects) < ptom.GetDiameter() * 2)
				{
					connMSG = "连接线必须长于风管直径的1.5倍";
					return false;
				}
				var neDuctConn = HYRevitTools.NewDuct(
					ptom.Piping, projectsConn, connectorFree.Origin);
				SetDuctSizeFromConnector(connectorFree, neDuctConn, false);
				var nsrisin = HYRevitTools.NewDuct(
					ptom.Piping, projects, projectsConn);
				SetDuctSizeFromConnector(connectorFree, nsrisin, false);
				doc.Regenerate();
				ConnectNearConnector(connectorFree, neDuctConn);
				var quartveS = new WelviVio.Revit.HYPiping<Duct>(neDuctConn);
				var scndptbR = new Revit.HYPiping<Duct>(nsrisin);
				if (!ptom.IsYAxis())
				{
					var axisangle = ptom.GetXAxisAngle();
					quartveS.Rotate(Math.PI / 2 - axisangle);
				}
				if (scndptbR.IsXAxis() && scndptbR.IsRect())
				{
					scndptbR.Rotate90();
				}
				doc.Create.NewElbowFitting(
					quartveS.GetAppropriateConnector(projectsConn),
					scndptbR.GetAppropriateConnector(projectsConn));
				var splE = ptom.Separate(projects);
				doc.Regenerate();
				if (splE != null)
				{
					var ngspltduct2 = new WelviVio.Revit.HYPiping<Duct>(splE[1]);
					doc.Create.NewTeeFitting(
						ptom.GetAppropriateConnector(projects),
						ngspltduct2.GetAppropriateConnector(projects),
						scndptbR.GetAppropriateConnector(projects));
					bl = true;
				}
				
				return bl;
			}
			catch (Exception ex)
			{
				// Here errors come back as the message with a false result, rather than being
				// thrown.
				connMSG = ex.Message;
				bl = false;
				return bl;
			}
			
		}

		#region set element Position
		/// <summary>
		/// Picks a duct and moves intrPoint onto that duct's nearer end. The second duct is taken
		/// unless the first duct's summed end distance is at least 0.0001 larger than the second's.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private Duct PickDuctNearestPoint(WelviVio.Revit.HYPiping<Duct> scndptb,
			WelviVio.Revit.HYPiping<Duct> etimpdpt2, ref XYZ intrPoint)
		{
			Duct ductT = null;
			var dis1 = (scndptb.StartConnector.Origin.DistanceTo(intrPoint) +scndptb.EndConnector.Origin.DistanceTo(intrPoint));
			var dis2 = (etimpdpt2.StartConnector.Origin.DistanceTo(intrPoint) + etimpdpt2.EndConnector.Origin.DistanceTo(intrPoint));
			if (dis1- dis2<0.0001)
			{
				ductT = etimpdpt2.Piping;
				if (etimpdpt2.StartConnector.Origin.DistanceTo(intrPoint)>
					etimpdpt2.EndConnector.Origin.DistanceTo(intrPoint))
				{
					intrPoint = etimpdpt2.EndConnector.Origin;
				}
				else
				{
					intrPoint = etimpdpt2.StartConnector.Origin;
				}
			}
			else
			{
				ductT = scndptb.Piping;
				if (scndptb.StartConnector.Origin.DistanceTo(intrPoint) >
				   scndptb.EndConnector.Origin.DistanceTo(intrPoint))
				{
					intrPoint = scndptb.EndConnector.Origin;
				}
				else
				{
					intrPoint = scndptb.StartConnector.Origin;
				}
			}
			return ductT;
		}
		/// <summary>
		/// Moves intrPoint onto the duct's nearer end. A tie takes the end connector.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private Duct PickDuctNearestEnd(WelviVio.Revit.HYPiping<Duct> scndptb, ref XYZ intrPoint)
		{
			Duct ductT = scndptb.Piping;
			if (scndptb.StartConnector.Origin.DistanceTo(intrPoint) <
			   scndptb.EndConnector.Origin.DistanceTo(intrPoint))
			{
				intrPoint = scndptb.StartConnector.Origin;
			}
			else
			{
				intrPoint = scndptb.EndConnector.Origin;
			}
			return ductT;
		}
		#endregion
    }
}
