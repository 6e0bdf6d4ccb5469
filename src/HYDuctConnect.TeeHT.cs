/*
 * Builds a duct tee where a branch duct meets a main run, checking the three ducts and picked
 * points before anything is created. A family name is chosen from listName by how the main and
 * branch ducts relate, and the fitting is placed, turned to face the main connector, and joined to
 * the main, branch and second main. Each join is direct, or goes through a transition fitting when
 * sizes or positions differ. All model changes run in one SubTransaction, which the finally block
 * rolls back unless it was committed. The three Is* methods each hand their arguments to a new
 * ConnectDuctsByFitting.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using WelviVio.Public;
using WelviVio.Revit;
using WelviVio.Revit.RevitExtension;

namespace WelviVio.HVAC;

public partial class HYDuctConnect
{
	[MethodImpl(MethodImplOptions.NoInlining)]
	public FamilyInstance NewTeeFittingHT(IList<Duct> ducts, IList<XYZ> xyzs, List<string> listName, ref string connMSG)
	{
		SubTransaction ST = null;
		FamilyInstance Fi = null;
		Document doc = null;
		try
		{
			// Index 0 is the main duct, 1 the second main piece and 2 the branch, each paired with
			// the point at the same index in xyzs.
			if (ducts.Count != 3 || xyzs.Count != 3)
			{
				connMSG = "提供的风管或点为空";
				return Fi;
			}
			doc = ducts[0].Document;
			HYPiping<Duct> DuctMain = new HYPiping<Duct>(ducts[0], xyzs[0]);
			HYPiping<Duct> DuctMain2 = new HYPiping<Duct>(ducts[1], xyzs[1]);
			HYPiping<Duct> DuctDropOut = new HYPiping<Duct>(ducts[2], xyzs[2]);
			HYPiping<Duct> DuctMainSecond = null;
			if (DuctMain.Piping.Id.Equals(DuctMain2.Piping.Id) && DuctMain.Piping.Id.Equals(DuctDropOut.Piping.Id))
			{
				connMSG = "三个连线元素均为同一个风管，无法生成三通管件！";
				return Fi;
			}
			if (DuctMain.Piping.Id.Equals(DuctDropOut.Piping.Id))
			{
				connMSG = "两个风管为同一个，请在竖向风管上指定点，生成斜三通更合适！";
				return Fi;
			}
			if (DuctMain2.Piping.Id.Equals(DuctDropOut.Piping.Id))
			{
				connMSG = "干管为同一个，请在另一个横向风管上指定点，生成斜三通更合适！";
				return Fi;
			}
			// A null listName skips fitting placement and passes the ducts to NewSomeConnect,
			// returning null without setting connMSG.
			if (listName == null)
			{
				List<Duct> ducts2 = new List<Duct>();
				ducts2.Add(ducts[0]);
				// When the first two entries are the same duct it is added only once, so
				// NewSomeConnect receives two ducts instead of three.
				if (ducts[0].Id != ducts[1].Id)
				{
					ducts2.Add(ducts[1]);
				}
				ducts2.Add(ducts[2]);
				NewSomeConnect(ducts2);
				return null;
			}
			if (listName.Count <= 0)
			{
				connMSG = "风管类型命名为空，请输入对应的风管类型";
				return Fi;
			}
			HYLine lineHYMain = new HYLine(DuctMain.StartConnector.Origin, DuctMain.EndConnector.Origin);
			HYLine yLineHY = new HYLine(DuctDropOut.StartConnector.Origin, DuctDropOut.EndConnector.Origin);
			if (!lineHYMain.IsVertical(yLineHY.Line) && !listName[0].Contains("小变径"))
			{
				connMSG = "竖向风管连接支管，请使用竖向类型风管！";
				return Fi;
			}
			XYZ p1Main = DuctMain.StartConnector.Origin;
			XYZ p2Main = DuctMain.EndConnector.Origin;
			HYLine line1Main = new HYLine(p1Main, p2Main);
			XYZ p1Drop = DuctDropOut.StartConnector.Origin;
			XYZ p2Drop = DuctDropOut.EndConnector.Origin;
			p1Drop.HYGetBound(p2Drop);
			if (!DuctMain.IsParallel(DuctMain2.Piping))
			{
				connMSG = "Ducts 未平行连接！";
				return Fi;
			}
			// cp, the tee insertion point, is derived from the branch and main connector lines; a
			// null result stops the method.
			XYZ cp = HYRevitTools.GetDLineP(p1Drop, p2Drop, p1Main, p2Main);
			if (cp == null)
			{
				connMSG = "获取两连线平行线逻辑错误，获取三通插入点失败!";
				return Fi;
			}
			HYRotateFamilyInstance RotateFI = new HYRotateFamilyInstance();
			bool bOn = line1Main.IsPointOnLine(cp);
			// Picking the same main duct twice splits it at cp, so cp must lie on the main line.
			// The sub-transaction starts here so the split is undone if a later step fails.
			if (DuctMain.Piping.UniqueId == DuctMain2.Piping.UniqueId)
			{
				if (!bOn)
				{
					connMSG = "干管在主管线上指定";
					return Fi;
				}
				ST = new SubTransaction(doc);
				ST.Start();
				IList<Duct> list = new List<Duct>();
				list = DuctMain.Separate(cp);
				RotateFI.MovePiping(list[0]);
				RotateFI.MovePiping(list[1]);
				doc.Regenerate();
				// Sorting by distance to the first picked point makes the half nearest that point
				// DuctMain and the other half DuctMainSecond.
				IList<Duct> ductsOriginal = SortDuctsByDistance(list, xyzs[0]);
				DuctMain = new HYPiping<Duct>(ductsOriginal[0]);
				DuctMainSecond = new HYPiping<Duct>(ductsOriginal[1]);
			}
			else
			{
				DuctMainSecond = new HYPiping<Duct>(DuctMain2.Piping, DuctMain2.GlobalPoint);
			}
			Connector ductMainClosedConnector = DuctMain.GetCloseConnector(cp, false);
			Connector ductMain2ClosedConnector = DuctMainSecond.GetCloseConnector(cp, false);
			Connector ductDropOutClosedConnector = DuctDropOut.GetCloseConnector(cp, false);
			// Opposite connector directions are compared with a 0.0005 tolerance; a main pair that
			// is not opposite is refused unless cp lies on the main line.
			if (!ductMainClosedConnector.CoordinateSystem.BasisZ.IsAlmostEqualTo(-1.0 * ductMain2ClosedConnector.CoordinateSystem.BasisZ, 0.0005) && !bOn)
			{
				connMSG = "forminMessage是线上点，且接管存在偏置角度，请先角度偏置";
				return Fi;
			}
			string fn = "";
			// Any flag except -1 picks a fitting name. 0 picks listName[0], 2 picks listName[2],
			// and 1 or any other value picks listName[1]; a list too short for the pick is refused.
			int checkFlag = DuctMain.CheckDuctsRelation(DuctMain.Piping, DuctDropOut.Piping);
			if (checkFlag == -1)
			{
				connMSG = "三通管件至少存在一个干管";
				return Fi;
			}
			// For example, a flag of 2 with only two names fails the count check below instead of
			// throwing on the index.
			int nameIndex = (checkFlag == 0) ? 0 : ((checkFlag == 2) ? 2 : 1);
			if (listName.Count <= nameIndex)
			{
				connMSG = "风管类型命名为空，请输入对应的风管类型";
				return Fi;
			}
			fn = listName[nameIndex];
			string loadMSG = "";
			ConnectDuctManage connectDuctManage = new ConnectDuctManage();
			FamilySymbol familySymbol = connectDuctManage.GetFamilySymbol(fn, doc, ref loadMSG);
			if (familySymbol == null)
			{
				if (!string.IsNullOrEmpty(loadMSG))
				{
					connMSG = loadMSG;
					return Fi;
				}
				connMSG = "新建族失败，请检查族是否存在！";
				return Fi;
			}
			ConnectHelper connectHelper = new ConnectHelper();
			// Starts the sub-transaction only when the split branch above has not already started
			// it.
			if (ST == null)
			{
				ST = new SubTransaction(doc);
				ST.Start();
			}
			UnifiedModified.ActivateFamilySymbol(familySymbol);
			FamilyInstance teeFi = doc.Create.NewFamilyInstance(cp, familySymbol, StructuralType.NonStructural);
			doc.Regenerate();
			// Only results 0 and 1 count as success; any other return ends the method and the
			// finally block rolls back.
			int setRes = SetConnectorParameters(teeFi, DuctMain.Piping, 1, false);
			if (setRes != 0 && setRes != 1)
			{
				connMSG = "设置风管连接件参数异常";
				return Fi;
			}
			setRes = SetConnectorParameters(teeFi, DuctDropOut.Piping, 3, false);
			if (setRes != 0 && setRes != 1)
			{
				connMSG = "设置风管连接件参数异常";
				return Fi;
			}
			// Angle in degrees between the main connector direction and the reversed branch
			// direction; a branch at a right angle to the main gives 90.
			double angleDeg = ductMainClosedConnector.CoordinateSystem.BasisZ.AngleTo(-1.0 * ductDropOutClosedConnector.CoordinateSystem.BasisZ) * 180.0 / Math.PI;
			if (fn.Contains("小变径") && (angleDeg > 90.0 || angleDeg < 25.0))
			{
				connMSG = "小变径与支管夹角不在合适范围25-90度以内";
				return Fi;
			}
			// The angle is converted back to radians before it is written to the fitting.
			SetSizeParameter(teeFi, angleDeg * Math.PI / 180.0, 2);
			Connector ductStraightConnector = connectHelper.GetTeeMainConnector(teeFi);
			Connector ductLeftConnector = connectHelper.GetTeeOutConnector(teeFi, ductStraightConnector.CoordinateSystem.BasisZ);
			Connector ductRightConnector = connectHelper.GetTeeSideConnector(teeFi, ductStraightConnector.CoordinateSystem.BasisZ);
			// Nudges the tee by 0.05 along its straight connector direction before it is rotated.
			RotateFI.MoveFamilyInstance(teeFi, ductStraightConnector.CoordinateSystem.BasisZ * 0.05);
			Line line = cp.HYGetBound(cp + 1 * XYZ.BasisX);
			line.MakeUnbound();
			double angle5 = Math.PI;
			// Turns the tee a quarter turn (π/2) about an unbounded X-direction axis through cp.
			ElementTransformUtils.RotateElement(doc, teeFi.Id, line, angle5 / 2.0);
			doc.Regenerate();
			line = cp.HYGetBound(cp + 1 * XYZ.BasisZ);
			line.MakeUnbound();
			double angle6 = 0.0;
			// angle6 is how far the straight connector is from facing the main connector; a later
			// rotation about the vertical axis through cp closes that gap.
			if (ductStraightConnector != null && ductMainClosedConnector != null && !ductStraightConnector.CoordinateSystem.BasisZ.IsAlmostEqualTo(-ductMainClosedConnector.CoordinateSystem.BasisZ))
			{
				angle6 = ductMainClosedConnector.CoordinateSystem.BasisZ.AngleTo(-ductStraightConnector.CoordinateSystem.BasisZ);
			}
			if (angle6 > 0.0001)
			{
				ElementTransformUtils.RotateElement(doc, teeFi.Id, line, angle6);
				doc.Regenerate();
				// If turning by angle6 went the wrong way, a further 2π − 2·angle6 leaves a net
				// turn of −angle6. For angle6 = 30°, 30° + 300° = 330°, which is the same as −30°.
				if (!ductMainClosedConnector.CoordinateSystem.BasisZ.IsAlmostEqualTo(-ductStraightConnector.CoordinateSystem.BasisZ))
				{
					ElementTransformUtils.RotateElement(doc, teeFi.Id, line, Math.PI * 2.0 - 2.0 * angle6);
					doc.Regenerate();
				}
			}
			// Any message already in connMSG, including one passed in by the caller, ends the
			// method here without a commit.
			if (!string.IsNullOrEmpty(connMSG))
			{
				return Fi;
			}
			// A result other than 0 or 1 mirrors the tee. The returned list is read as straight
			// connector at 0, left at 1 and side at 2.
			int firRes = DuctMain.CheckConnLocation(ductRightConnector, ductDropOutClosedConnector);
			if (firRes != 1 && firRes != 0)
			{
				IList<Connector> listFConn = MirrorFittingAndFindConnectors(ductStraightConnector, ductMain2ClosedConnector, ductDropOutClosedConnector, ref teeFi);
				if (listFConn.Count <= 0)
				{
					connMSG = "连接逻辑异常，请联系管理员！";
					return Fi;
				}
				ductLeftConnector = listFConn[1];
				ductStraightConnector = listFConn[0];
				ductRightConnector = listFConn[2];
			}
			// After any mirroring, -1 means the branch cannot reach the side connector and -2
			// means the fittings overlap.
			firRes = DuctMain.CheckConnLocation(ductRightConnector, ductDropOutClosedConnector);
			if (firRes == -1)
			{
				connMSG = "支管与接管无法进行连接！";
				return Fi;
			}
			if (firRes == -2)
			{
				connMSG = "支管与接管管件部分重合，无法连接三通";
				return Fi;
			}
			Connector conn1 = null;
			Duct ductTemp = null;
			FamilyInstance fittingBase = null;
			Connector conn2 = null;
			Connector conn3 = null;
			// The main duct is always joined directly to the tee's straight connector.
			ductMainClosedConnector.ConnectTo(ductStraightConnector);
			List<Duct> Ducts = new List<Duct>();
			Ducts.Add(DuctMain.Piping);
			Ducts.Add(DuctDropOut.Piping);
			Ducts.Add(DuctMainSecond.Piping);
			connectDuctManage.SetDuctReduceFitting(Ducts);
			// A result of 1 allows a direct join. A result of 0 adds a temporary duct on the side
			// connector, builds a transition fitting from it to the branch, and deletes the
			// temporary duct before the facing connectors are joined.
			if (firRes == 1)
			{
				ductDropOutClosedConnector.ConnectTo(ductRightConnector);
			}
			else
			{
				conn1 = CreateConnectingDuct(DuctDropOut.Piping, ductRightConnector, ref ductTemp);
				fittingBase = doc.Create.NewTransitionFitting(conn1, ductDropOutClosedConnector);
				doc.DeleteElement(ductTemp);
				doc.Regenerate();
				conn2 = GetFaceToConnector(teeFi, ductDropOutClosedConnector);
				conn3 = GetFaceToConnector(fittingBase, ductRightConnector);
				if (conn2 != null && conn3 != null)
				{
					conn2.ConnectTo(conn3);
				}
			}
			// For the second main, 1 joins directly only when size and shape match, 0 always goes
			// through a transition fitting, and any other value is refused.
			int secRes = DuctMain.CheckConnLocation(ductMain2ClosedConnector, ductLeftConnector);
			if (secRes == 1)
			{
				if (IsSameSizeAndShape(ductMain2ClosedConnector, ductLeftConnector))
				{
					ductMain2ClosedConnector.ConnectTo(ductLeftConnector);
				}
				else
				{
					conn1 = CreateConnectingDuct(DuctMain.Piping, ductLeftConnector, ref ductTemp);
					fittingBase = doc.Create.NewTransitionFitting(conn1, ductMain2ClosedConnector);
					doc.DeleteElement(ductTemp);
					doc.Regenerate();
					conn2 = GetFaceToConnector(teeFi, ductMain2ClosedConnector);
					conn3 = GetFaceToConnector(fittingBase, ductLeftConnector);
					if (conn2 != null && conn3 != null)
					{
						conn2.ConnectTo(conn3);
					}
				}
			}
			else if (secRes == 0)
			{
				conn1 = CreateConnectingDuct(DuctMain.Piping, ductLeftConnector, ref ductTemp);
				fittingBase = doc.Create.NewTransitionFitting(conn1, ductMain2ClosedConnector);
				doc.DeleteElement(ductTemp);
				doc.Regenerate();
				conn2 = GetFaceToConnector(teeFi, ductMain2ClosedConnector);
				conn3 = GetFaceToConnector(fittingBase, ductLeftConnector);
				if (conn2 != null && conn3 != null)
				{
					conn2.ConnectTo(conn3);
				}
			}
			else
			{
				connMSG = "管件连接支管对应连接器与干管管件连接无法正确匹配！存在管件重叠！";
				return Fi;
			}
			// Half the branch width goes to angle parameters 1 and 2, and half the main width goes
			// to parameter 3.
			double MainUp = HYRevitTools.getDuctWidth(DuctDropOut.Piping) / 2.0;
			double MainDown = HYRevitTools.getDuctWidth(DuctMain.Piping) / 2.0;
			SetAngleParameter(teeFi, MainUp, 1);
			SetAngleParameter(teeFi, MainUp, 2);
			SetAngleParameter(teeFi, MainDown, 3);
			// Each of the three ducts is passed to MovePiping before the final regenerate.
			RotateFI.MovePiping(DuctMain.Piping);
			RotateFI.MovePiping(DuctDropOut.Piping);
			RotateFI.MovePiping(DuctMainSecond.Piping);
			doc.Regenerate();
			FamilyInstance result = teeFi;
			// The commit comes before the return, so the finally block sees Committed and does not
			// roll back.
			ST.Commit();
			return result;
		}
		catch (Exception ex3)
		{
			throw ex3;
		}
		finally
		{
			// On every early return or exception the sub-transaction is rolled back, which also
			// undoes a duct split made earlier.
			if (ST != null)
			{
				TransactionStatus status = ST.GetStatus();
				if (TransactionStatus.Committed != status)
				{
					ST.RollBack();
				}
			}
		}
	}

	/// <summary>
	/// Each check creates a fresh ConnectDuctsByFitting, so nothing is shared between calls.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool IsConnecteddByRoundAngleTee(IList<Duct> ducts, IList<XYZ> xyzs, List<string> listName, ref string connMSG)
	{
		return new ConnectDuctsByFitting().IsConnecteddByRoundAngleTee(ducts, xyzs, listName, ref connMSG);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool IsConnecteddByYShapeTee(IList<Duct> ducts, IList<XYZ> xyzs, List<string> listName, ref string connMSG)
	{
		return new ConnectDuctsByFitting().IsConnecteddByYShapeTee(ducts, xyzs, listName, ref connMSG);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool IsConnecteddByCross(IList<Duct> ducts, IList<XYZ> xyzs, List<string> listName, ref string connMSG)
	{
		return new ConnectDuctsByFitting().IsConnecteddByCross(ducts, xyzs, listName, ref connMSG);
	}
}
