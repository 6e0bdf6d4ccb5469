/*
 * Joins two parallel, side-by-side ducts with an offset made of elbows, or with a transition when
 * they lie close together, and can join a branch duct to a main duct with a tee. Each
 * NewLHWFitting overload wraps the ducts in HYPiping and takes the facing connector pair from
 * GetAppropriateConnector. It then builds a connecting duct with HYRevitTools.NewDuct and places
 * fittings through NewElbowFitting or the document's create methods. Later overloads first place a
 * probe instance of the chosen elbow symbol to compare connector shapes, and swap existing end
 * elbows to that symbol before the sub-transaction opens. Each connecting method rolls its
 * SubTransaction back in finally unless it was committed.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using WelviVio.Controls;
using WelviVio.Revit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace WelviVio.HVAC
{
	public partial class HYDuctConnect
	{
		#region 连接风管弯接头和绘图区域的构件（只考虑同一水平面上、同向连接的风管）

		/// <summary>
		/// 连接风管并创建弯接头。（连接目标可以是不在一条线上、同向的风管）
		/// </summary>
		/// <param name="ducts">两个风管</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool NewLHWFitting(IList<Duct> ducts)
		{
			bool flag = false;
			SubTransaction subTrans = null;
			try
			{
				// Only the first two entries are used; any further ducts are ignored.
				if (ducts.Count < 2)
				{
					throw new ArgumentNullException("ducts", "connectors参数数量必须大于2。");
				}

				Document familyDoc = ducts[0].Document;

				HYPiping<Duct> mFirstPiping = new HYPiping<Duct>(ducts[0]);
				HYPiping<Duct> mSecondPiping = new HYPiping<Duct>(ducts[1]);

				// Revit only lets a SubTransaction start inside an open Transaction, so callers
				// must already hold one on this document.
				subTrans = new SubTransaction(familyDoc);
				subTrans.Start();

				HYPiping<Duct> midH = null;
				// The code treats index 0 as the facing connector on the first duct and index 1 as
				// the one on the second duct.
				IList<Connector> ppcs = mFirstPiping.GetAppropriateConnector(mSecondPiping.Piping);
				if (ppcs != null && ppcs.Count > 1)
				{
					// Example: ducts along X at y=0 and y=2 with facing connectors at (0,0,0) and
					// (4,2,0) give org (2,1,0). Projected onto each duct's line, this gives
					// (2,0,0) and (2,2,0), so the middle duct crosses between the two ducts at the
					// midpoint.
					XYZ org = (ppcs[0].Origin + ppcs[1].Origin) / 2;
					XYZ pro1 = mFirstPiping.GetLineProject(org);
					XYZ pro2 = mSecondPiping.GetLineProject(org);

					midH = new HYPiping<Duct>(HYRevitTools.NewDuct(mFirstPiping.Piping, pro1, pro2));
				}
				else
				{
					// Reached when fewer than two facing connectors were found, so there is no
					// pair to bridge.
					throw new Exception("转角连接点不能均为交点,");
				}

				// Each outer duct is elbowed to the same middle duct, first on the first duct's
				// side and then on the second duct's side.
				IList<Duct> DuctList = new List<Duct>();
				DuctList.Add(mFirstPiping.Piping);
				DuctList.Add(midH.Piping);
				NewElbowFitting(DuctList);

				// The list is reused, so it must be cleared; otherwise the second call would
				// receive four ducts instead of the second pair.
				DuctList.Clear();
				DuctList.Add(mSecondPiping.Piping);
				DuctList.Add(midH.Piping);
				NewElbowFitting(DuctList);

				// Regenerating before commit makes the new fittings' geometry current inside the
				// sub-transaction.
				familyDoc.Regenerate();
				subTrans.Commit();
				flag = true;

				return flag;
			}
			catch (Exception ex)
			{
				flag = false;
				// The finally block still runs after the rethrow and rolls the uncommitted
				// sub-transaction back.
				throw ex;
			}
			finally
			{
				// Any path that did not reach Commit, whether by exception or early return, ends
				// here with a rollback. This undoes the middle duct and elbows together.
				if (subTrans != null)
				{
					TransactionStatus status = new TransactionStatus();
					status = subTrans.GetStatus();
					if (TransactionStatus.Committed != status)
					{
						subTrans.RollBack();
					}
				}
			}
		}

		/// <summary>
		/// 连接风管并创建弯接头。（连接目标可以是不在一条线上、同向的风管）
		/// </summary>
		/// <param name="ducts">两个风管</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public IList<FamilyInstance> NewLHWFitting(IList<Duct> ducts, bool resultFlag, FamilySymbol fs)
		{
			IList<FamilyInstance> elbowslist = new List<FamilyInstance>();

			Document familyDoc = null;
			SubTransaction subTrans = null;
			FamilyInstance fi = null;
			try
			{
				if (ducts.Count < 2)
				{
					throw new ArgumentNullException("ducts", "connectors参数数量必须大于2。");
				}

				familyDoc = ducts[0].Document;

				HYPiping<Duct> mFirstPiping = new HYPiping<Duct>(ducts[0]);
				HYPiping<Duct> mSecondPiping = new HYPiping<Duct>(ducts[1]);

				//更改的弯接头与选定的管件尺寸需一致，方可进行操作
				UnifiedModified.ActivateFamilySymbol(fs);
				// The probe instance is placed at the origin only so that its connector shape can
				// be read. It is created outside the sub-transaction, so the later rollback does
				// not remove it.
				fi = familyDoc.Create.NewFamilyInstance(new XYZ(0, 0, 0), fs, StructuralType.NonStructural);
				familyDoc.Regenerate();

				Connector elbow = new ConnectHelper().GetHYElementConnector(fi);

				// Both ducts' start connectors must match the probe elbow's shape. For example, a
				// round elbow symbol against rectangular ducts throws here, before any duct is
				// changed.
				if (mFirstPiping.StartConnector.Connector.Shape != elbow.Shape || mSecondPiping.StartConnector.Connector.Shape != elbow.Shape)
				{
					throw new Exception("选定的管件尺寸与管段尺寸不一致！");
				}

				// The elbow swaps run outside the sub-transaction, so a rollback of the
				// sub-transaction does not undo them.
				mFirstPiping.ChangeFirstElbow(fs);
				mSecondPiping.ChangeFirstElbow(fs);
				familyDoc.Regenerate();

				subTrans = new SubTransaction(familyDoc);
				subTrans.Start();

				HYPiping<Duct> midH = null;
				IList<Connector> ppcs = mFirstPiping.GetAppropriateConnector(mSecondPiping.Piping);
				if (ppcs != null && ppcs.Count > 1)
				{
					XYZ org = (ppcs[0].Origin + ppcs[1].Origin) / 2;
					XYZ pro1 = mFirstPiping.GetLineProject(org);
					XYZ pro2 = mSecondPiping.GetLineProject(org);

					midH = new HYPiping<Duct>(HYRevitTools.NewDuct(mFirstPiping.Piping, pro1, pro2));
					// The middle duct gets the same elbow symbol, so both new elbows use the
					// chosen family.
					midH.ChangeFirstElbow(fs);
				}
				else
				{
					throw new Exception("转角连接点不能均为交点,");
				}

				IList<Duct> DuctList = new List<Duct>();
				DuctList.Add(mFirstPiping.Piping);
				DuctList.Add(midH.Piping);
				NewElbowFitting(DuctList);

				DuctList.Clear();
				DuctList.Add(mSecondPiping.Piping);
				DuctList.Add(midH.Piping);
				NewElbowFitting(DuctList);

				familyDoc.Regenerate();
				subTrans.Commit();

				return elbowslist;
			}
			catch (Exception ex)
			{
				elbowslist = null;
				throw ex;
			}
			finally
			{
				if (subTrans != null)
				{
					TransactionStatus status = new TransactionStatus();
					status = subTrans.GetStatus();
					if (TransactionStatus.Committed != status)
					{
						subTrans.RollBack();
					}
				}

				// The probe instance is deleted on every path, success included, after the
				// rollback, which would otherwise restore it.
				if (fi != null)
				{
					familyDoc.DeleteElement(fi);
				}
			}
		}

		/// <summary>
		/// 根据弯头形式创建弯头，并在那个管线上添加弯头。（连接目标可以是不在一条线上、同向的风管）
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public IList<FamilyInstance> NewLHWFitting(IList<Duct> ducts, bool resultFlag, FamilySymbol fs, ref string connMSG)
		{
			IList<FamilyInstance> elbowslist = new List<FamilyInstance>();

			Document familyDoc = null;
			SubTransaction subTrans = null;
			FamilyInstance fi = null;
			try
			{
				// From here on, failures set connMSG and return null instead of throwing, so
				// callers must check for null.
				if (ducts.Count != 2)
				{
					connMSG = "请至少选择两根风管！";
					return null;
				}

				familyDoc = ducts[0].Document;

				HYPiping<Duct> mFirstPiping = new HYPiping<Duct>(ducts[0]);
				HYPiping<Duct> mSecondPiping = new HYPiping<Duct>(ducts[1]);

				// Picking the same duct twice has nothing to connect.
				if (mFirstPiping.Piping.UniqueId.Equals(mSecondPiping.Piping.UniqueId))
				{
					connMSG = "所选的风管是需要相同的风管，无需连接专业处理方式，请重新选择！";
					return null;
				}

				if (mSecondPiping.StartConnector.Connector.Shape != mFirstPiping.StartConnector.Connector.Shape)
				{
					connMSG = "所选风管的形状不相同，无法进行连接专业处理，请重新选择！";
					return null;
				}

				// Ducts that are collinear or overlap end to end are rejected; only offset
				// parallel ducts pass the next two checks.
				if (mFirstPiping.IsPipingOnLine(mSecondPiping.Piping))
				{
					connMSG = "不支持重叠或者端头重叠的风管进行连接专业处理！";
					return null;
				}

				if (!mFirstPiping.IsParallel(mSecondPiping.Piping))
				{
					connMSG = "所选的风管不平行，无法进行连接专业处理，请重新选择！";
					return null;
				}

				//更改的弯接头与选定的管件尺寸需一致，方可进行操作
				UnifiedModified.ActivateFamilySymbol(fs);
				fi = familyDoc.Create.NewFamilyInstance(new XYZ(0, 0, 0), fs, StructuralType.NonStructural);
				familyDoc.Regenerate();

				Connector elbow = new ConnectHelper().GetHYElementConnector(fi);

				if (mFirstPiping.StartConnector.Connector.Shape != elbow.Shape || mSecondPiping.StartConnector.Connector.Shape != elbow.Shape)
				{
					connMSG = "选定的管件尺寸与风管尺寸不一致，请检查风管与系统中设置的弯头是否一致！";
					// This overload has no cleanup in finally, so the probe is deleted here and
					// again on the success path just below.
					if (fi != null)
					{
						familyDoc.DeleteElement(fi);
					}

					return null;
				}

				if (fi != null)
				{
					familyDoc.DeleteElement(fi);
				}

				// Both swaps must report success before any geometry is built.
				bool flag = mFirstPiping.ChangeFirstElbow(fs);
				bool flag1 = mSecondPiping.ChangeFirstElbow(fs);

				if (!flag || !flag1)
				{
					connMSG = "弯头更换过程出现异常，请尽量只选择一段连接有弯头的风管！";
					return null;
				}
				familyDoc.Regenerate();

				subTrans = new SubTransaction(familyDoc);
				subTrans.Start();

				IList<Connector> so = new List<Connector>();
				// so[0] is compared with the first duct's start connector and so[1] with the
				// second duct's start connector, so each index belongs to one duct.
				so = mFirstPiping.GetAppropriateConnector(mSecondPiping.Piping);

				// chaD is the first duct's facing end and faultD its far end. If the facing
				// connector sits at the start, the far end is the end connector, and the reverse
				// otherwise.
				Connector chaD = so[0]; //不删除的风管的连接口  1-1
				Connector faultD = null;        //要删除的风管的连接口
				if (so[0].Origin.IsAlmostEqualTo(mFirstPiping.StartConnector.Origin))
				{
					faultD = mFirstPiping.EndConnector.Connector;
				}
				else
				{
					faultD = mFirstPiping.StartConnector.Connector;
				}

				// Same split for the second duct: chaD1 is its facing end and faultD1 its far end.
				Connector chaD1 = so[1];        //不删除的风管的连接口 2-1
				Connector faultD1 = null;       //要删除的风管的连接口
				if (so[1].Origin.IsAlmostEqualTo(mSecondPiping.StartConnector.Origin))
				{
					faultD1 = mSecondPiping.EndConnector.Connector;
				}
				else
				{
					faultD1 = mSecondPiping.StartConnector.Connector;
				}

				// Both vectors point along the run direction. For example, a first duct from
				// (0,0,0) to (5,0,0) and a second from (6,2,0) to (15,2,0) both give (1,0,0), so
				// the check passes. Ducts whose facing ends point the same way give opposite
				// vectors and are rejected.
				XYZ oo = chaD.Origin.Subtract(faultD.Origin).Normalize();
				XYZ oo1 = faultD1.Origin.Subtract(chaD1.Origin).Normalize();
				if (!oo.IsAlmostEqualTo(oo1, 0.001))
				{
					connMSG = "两管段并不平行，无法进行连接专业处理，请重新选择！";
					return null;
				}

				/********根据弯头方向来计算交点坐标************/
				XYZ directhionXYZ = chaD.CoordinateSystem.BasisZ;
				// BasisZ is chaD's outward axis, (1,0,0) in the example. The cross product of
				// (chaD1 - chaD) = (1,2,0) with that axis gives (0,0,-2), normalized to (0,0,-1),
				// which is the normal of the plane through both ducts. Crossing the axis with that
				// normal gives (0,1,0), a unit vector pointing sideways toward the second duct.
				XYZ xiangliangXY = chaD1.Origin.Subtract(chaD.Origin).CrossProduct(directhionXYZ);
				xiangliangXY = xiangliangXY.Normalize();
				XYZ XYZ1 = directhionXYZ.CrossProduct(xiangliangXY);
				XYZ1 = XYZ1.Normalize();
				// Adding the two unit vectors gives a 45-degree heading, (1,1,0)/√2, which is the
				// direction the offset leaves the first duct.
				XYZ DirectionXYZ2 = directhionXYZ.Add(XYZ1);
				DirectionXYZ2 = DirectionXYZ2.Normalize();

				//获取弯头的方向的线
				Line line = Line.CreateBound(chaD.Origin, chaD.Origin + 3 * DirectionXYZ2);
				//获取假设用直线连接时直线的方向的线
				HYLine lineD = new HYLine(Line.CreateBound(chaD1.Origin, faultD1.Origin));
				//获取两直线交点，此交点为执行弯头连接时弯头的连接点
				XYZ lxPoint = lineD.IntersectionPoint(line, 0.0003);

				// In the example, the 3-foot 45-degree line from (5,0,0) meets the second duct's
				// line at (7,2,0); no intersection within 0.0003 gives this message.
				if (lxPoint == null)
				{
					connMSG = "两风管方向不相交无法进行连接专业处理，建议使用点连接方式！";
					return null;
				}

				// The crossing must lie no farther from chaD than the second duct's far end. In
				// the example, 2.83 ft against about 10.2 ft passes.
				if (chaD.Origin.DistanceTo(lxPoint) > chaD.Origin.DistanceTo(faultD1.Origin))
				{
					connMSG = "两风管方向相交点在风管操作长度外无法进行连接专业处理，请重新选择风管！";
					return null;
				}

				double diameter = mFirstPiping.GetDiameter();
				double diameter1 = mSecondPiping.GetDiameter();

				double ddd2 = mFirstPiping.GetDistance(mSecondPiping.Piping);
				double max = diameter > diameter1 ? diameter : diameter1;
				// When the ducts sit close together, a transition replaces the two elbows.
				// Example: diameters 1.0 and 0.8 with a distance of 1.2 between ducts give 1.2 ≤
				// 1.5, so a transition is used.
				if (ddd2 <= 1.5 * max)
				{
					// Both facing connectors must be free, because a connector already joined to
					// another element cannot take a new fitting.
					if (chaD != null && (!chaD.IsConnected) && chaD1 != null && (!chaD1.IsConnected))
					{
						ConnectDuctManage connDuctManage = new ConnectDuctManage();
						ConnectDuctStyle connectDuctStyle = ConnectDuctStyle.Empty;
						// Shape code 1 selects Variable and 0 selects VariableRound; any other
						// code leaves Empty and stops here.
						int shapeType = connDuctManage.GetDuctShape(mFirstPiping.Piping);
						if (shapeType == 1)
						{
							connectDuctStyle = ConnectDuctStyle.Variable;
						}
						if (shapeType == 0)
						{
							connectDuctStyle = ConnectDuctStyle.VariableRound;
						}
						if (connectDuctStyle == ConnectDuctStyle.Empty)
						{
							connMSG = "不是变径连接类型。";
							return null;
						}
						List<string> names = connDuctManage.GetFittingNames(connectDuctStyle);
						FamilySymbol familySymbol = connDuctManage.GetFamilySymbol(names[0], familyDoc, ref connMSG);
						// GetFamilySymbol reports failure only through connMSG, so any non-empty
						// message aborts. A caller that passes a non-empty connMSG in also gets
						// null here.
						if (string.IsNullOrEmpty(connMSG) == false)
						{
							return null;
						}
						// The first duct's transition is swapped to the looked-up symbol and
						// regenerated before the transition fitting is placed between the two
						// facing ends.
						mFirstPiping.ChangeFirstTransition(familySymbol);
						familyDoc.Regenerate();

						elbowslist.Add(familyDoc.Create.NewTransitionFitting(chaD, chaD1));
					}
					else
					{
						connMSG = "风管拾取错误，未在风管端部拾取风管，请重新选择！";
						return null;
					}
				}
				else
				{
					//新添加风管采用直径较小的风管
					HYPiping<Duct> temp = new HYPiping<Duct>(HYRevitTools.NewDuct(diameter <= diameter1 ? mFirstPiping.Piping : mSecondPiping.Piping, chaD.Origin, lxPoint));

					// The new duct runs from chaD to the crossing point, so the connectors are
					// paired by which end of it lies at so[0].
					Connector newd = null;      //用于针对chaD新建的风管的连接口
					Connector changeChaD = null;
					Connector newd1 = null;     //用于针对faultD1新建的风管的连接口
					Connector changeChaD1 = null;
					// If the new duct's start sits on the first duct's facing end, that start
					// pairs with so[0] and its end pairs with so[1]; otherwise the two ends swap
					// roles.
					if (so[0].Origin.IsAlmostEqualTo(temp.StartConnector.Origin))
					{
						newd = so[0];
						changeChaD = temp.StartConnector.Connector;
						newd1 = so[1];
						changeChaD1 = temp.EndConnector.Connector;
					}
					else
					{
						newd = so[0];
						changeChaD = temp.EndConnector.Connector;
						newd1 = so[1];
						changeChaD1 = temp.StartConnector.Connector;
					}


					// All four connectors must be free before either elbow is placed, so a
					// half-built offset is never attempted.
					if (newd != null && !newd.IsConnected
						&& changeChaD != null && !changeChaD.IsConnected
						&& newd1 != null && !newd1.IsConnected
						&& changeChaD1 != null && !changeChaD1.IsConnected)
					{
						// These two elbows, or the transition in the close branch, are the
						// instances handed back to the caller.
						elbowslist.Add(familyDoc.Create.NewElbowFitting(newd, changeChaD));
						elbowslist.Add(familyDoc.Create.NewElbowFitting(newd1, changeChaD1));
					}
					else
					{
						connMSG = "风管拾取错误，未在风管端部拾取风管，请重新选择！";
						return null;
					}
				}

				familyDoc.Regenerate();
				subTrans.Commit();

				return elbowslist;
			}
			catch (Exception ex)
			{
				// Exceptions are not passed on: a message box is shown, null is returned, connMSG
				// keeps its last value, and finally still rolls back.
				ex.ToString();
				HYMessageBox.Show("新风管连接出现异常,请检查风管与接管是否连接，如未连接请直接用接管进行连接处理");
				return null;
			}
			finally
			{
				if (subTrans != null)
				{
					TransactionStatus status = new TransactionStatus();
					status = subTrans.GetStatus();
					if (TransactionStatus.Committed != status)
					{
						subTrans.RollBack();
					}
				}
			}
		}

		/// <summary>
		/// 根据弯头形式创建弯头，并在那个管线上添加弯头。（连接目标可以是不在一条线上、同向的风管）
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public IList<FamilyInstance> NewLHWFitting(IList<Duct> ducts, bool resultFlag, FamilySymbol elbowFS, FamilySymbol reduceFS, ref string connMSG)
		{
			IList<FamilyInstance> elbowslist = new List<FamilyInstance>();

			Document familyDoc = null;
			SubTransaction subTrans = null;
			FamilyInstance fi = null;
			try
			{
				if (ducts.Count != 2)
				{
					connMSG = "请至少选择两根风管！";
					return null;
				}

				familyDoc = ducts[0].Document;

				HYPiping<Duct> mFirstPiping = new HYPiping<Duct>(ducts[0]);
				HYPiping<Duct> mSecondPiping = new HYPiping<Duct>(ducts[1]);

				if (mFirstPiping.Piping.UniqueId.Equals(mSecondPiping.Piping.UniqueId))
				{
					connMSG = "所选的风管是需要相同的风管，无需连接专业处理方式，请重新选择！";
					return null;
				}

				if (mSecondPiping.StartConnector.Connector.Shape != mFirstPiping.StartConnector.Connector.Shape)
				{
					connMSG = "所选风管的形状不相同，无法进行连接专业处理，请重新选择！";
					return null;
				}

				//更改的弯接头与选定的管件尺寸需一致，方可进行操作
				UnifiedModified.ActivateFamilySymbol(elbowFS);
				fi = familyDoc.Create.NewFamilyInstance(new XYZ(0, 0, 0), elbowFS, StructuralType.NonStructural);
				familyDoc.Regenerate();

				Connector elbow = new ConnectHelper().GetHYElementConnector(fi);

				if (mFirstPiping.StartConnector.Connector.Shape != elbow.Shape || mSecondPiping.StartConnector.Connector.Shape != elbow.Shape)
				{
					connMSG = "选定的管件尺寸与风管尺寸不一致，请检查风管与系统中设置的弯头是否一致！";
					if (fi != null)
					{
						familyDoc.DeleteElement(fi);
					}

					return null;
				}

				if (fi != null)
				{
					familyDoc.DeleteElement(fi);
				}

				bool flag = mFirstPiping.ChangeFirstElbow(elbowFS);
				bool flag1 = mSecondPiping.ChangeFirstElbow(elbowFS);

				if (!flag || !flag1)
				{
					connMSG = "弯头更换过程出现异常，请尽量只选择一段连接有弯头的风管！";
					return null;
				}
				familyDoc.Regenerate();

				subTrans = new SubTransaction(familyDoc);
				subTrans.Start();

				HYPiping<Duct> midH = null;
				IList<Connector> ppcs = mFirstPiping.GetAppropriateConnector(mSecondPiping.Piping);
				// Exactly two facing connectors are required, one on each duct, before the
				// midpoint is taken.
				if (ppcs == null || ppcs.Count != 2)
				{
					connMSG = "获取风管交点集合出现异常.";
					return null;
				}

				double offset = mFirstPiping.GetDistance(mSecondPiping.Piping);


				// The midpoint is projected onto each duct just as in the first overload, and a
				// failed projection aborts here instead of building a duct to a null point.
				XYZ org = (ppcs[0].Origin + ppcs[1].Origin) / 2;
				XYZ pro1 = mFirstPiping.GetLineProject(org);
				XYZ pro2 = mSecondPiping.GetLineProject(org);
				if (null == pro1 || null == pro2)
				{
					connMSG = "获取风管投影点集合出现异常.";
					return null;
				}

				// The middle duct is modelled on the duct with the smaller or equal diameter; for
				// diameters 1.0 and 0.8 the second duct is used.
				midH = new HYPiping<Duct>(HYRevitTools.NewDuct(mFirstPiping.GetDiameter() <= mSecondPiping.GetDiameter() ? mFirstPiping.Piping : mSecondPiping.Piping, pro1, pro2));
				if (!midH.ChangeFirstElbow(elbowFS))
				{
					connMSG = "弯头更换过程出现异常，请尽量只选择一段连接有弯头的风管！";
					return null;
				}

				IList<Duct> DuctList = new List<Duct>();
				DuctList.Add(mFirstPiping.Piping);
				DuctList.Add(midH.Piping);

				// This NewElbowFitting form reports failure by returning false and filling
				// connMSG; returning null triggers the rollback in finally.
				if (NewElbowFitting(DuctList, ref connMSG) == false)
				{
					return null;
				}

				DuctList.Clear();
				DuctList.Add(mSecondPiping.Piping);
				DuctList.Add(midH.Piping);

				if (NewElbowFitting(DuctList, ref connMSG) == false)
				{
					return null;
				}

				familyDoc.Regenerate();
				subTrans.Commit();

				return elbowslist;
			}
			catch (Exception ex)
			{
				elbowslist = null;
				throw ex;
			}
			finally
			{
				if (subTrans != null)
				{
					TransactionStatus status = new TransactionStatus();
					status = subTrans.GetStatus();
					if (TransactionStatus.Committed != status)
					{
						subTrans.RollBack();
					}
				}
			}
		}

		#endregion

		#region 取消

		/// <summary>
		/// Builds a tee where a branch duct meets a main duct. The main may be given as one duct
		/// picked twice, which is split at the meeting point, or as two collinear ducts.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool NewTeeFitting(IList<Duct> ducts)
		{
			bool flag = false;
			SubTransaction subTrans = null;
			try
			{
				// At least three ducts are needed, and ArrangeTeeDucts reads the first three by
				// index.
				if (ducts.Count < 3)
				{
					throw new ArgumentNullException("ducts", "connectors参数数量必须大于2。");
				}

				Document familyDoc = ducts[0].Document;

				IList<Duct> duplst = new List<Duct>();
				// After sorting, index 0 is the branch, the duct that is neither collinear with
				// nor parallel to the others, and indexes 1 and 2 are the main.
				duplst = ArrangeTeeDucts(ducts);

				HYPiping<Duct> mFirstPiping = new HYPiping<Duct>(duplst[0]);
				HYPiping<Duct> mSecondPiping = new HYPiping<Duct>(duplst[1]);
				HYPiping<Duct> mThirdPiping = new HYPiping<Duct>(duplst[2]);
				HYPiping<Duct> midH = null;//中间的那跟

				subTrans = new SubTransaction(familyDoc);
				subTrans.Start();

				// A null intersection skips all fitting work, but the sub-transaction is still
				// committed and false is returned.
				XYZ point = mFirstPiping.IntersectionPoint(mSecondPiping.Piping);
				if(point != null)
				{
					// The same duct picked twice is split at the meeting point, and the second
					// piece becomes the main's other side.
					if (mSecondPiping.Piping.UniqueId == mThirdPiping.Piping.UniqueId)
					{
						IList<Duct> lst = new List<Duct>();
						IList<Duct> addDucts = mSecondPiping.Separate(point);
						midH = new HYPiping<Duct>(addDucts[1]);
					}
					else if (mSecondPiping.IsPipingOnLine(mThirdPiping.Piping))
					{
						midH = new HYPiping<Duct>(mThirdPiping.Piping);
					}

					if (midH != null)
					{
						// Each duct's connector nearest the meeting point is used. Revit's
						// NewTeeFitting takes the two main connectors first and the branch
						// connector last.
						Connector zero = mFirstPiping.GetAppropriateConnector(point);
						Connector one = mSecondPiping.GetAppropriateConnector(point);
						Connector two = midH.GetAppropriateConnector(point);

						if (zero != null && (!zero.IsConnected))
						{
							familyDoc.Create.NewTeeFitting(one, two, zero);
							flag = true;
						}
					}
				}

				// The commit also happens when no tee was placed, so a split main stays split
				// while flag is false.
				familyDoc.Regenerate();
				subTrans.Commit();
				return flag;
			}
			catch (Exception)
			{
				flag = false;
				// Any failure is replaced by one generic exception, and the sub-transaction is
				// rolled back in finally.
				throw new Exception("添加三通失败。");
			}
			finally
			{
				if (subTrans != null)
				{
					TransactionStatus status = new TransactionStatus();
					status = subTrans.GetStatus();
					if (TransactionStatus.Committed != status)
					{
						subTrans.RollBack();
					}
				}
			}
		}

		#endregion

		#region 附属方法
		/// <summary>
		/// 调整风管顺序：三根风管时将与另两根不平行的风管放在首位，四根风管时将与第一根平行的风管放在第二位。
		/// </summary>
		/// <param name="o">风管集合</param>
		/// <returns>调整顺序后的风管集合</returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private IList<Duct> ArrangeTeeDucts(IList<Duct> o)
		{
			// o must hold at least three ducts because the third is read before the count check.
			// Counts other than three or four return an empty list.
			IList<Duct> tDucts = new List<Duct>();
			HYPiping<Duct> mFirstPiping = new HYPiping<Duct>(o[0]);
			HYPiping<Duct> mSecondPiping = new HYPiping<Duct>(o[1]);
			HYPiping<Duct> mThirdPiping = new HYPiping<Duct>(o[2]);

			if (3 == o.Count)
			{
				// With three ducts, the one not paired as collinear or parallel with the first is
				// moved to the front as the branch; if the first pairs with neither, the order is
				// kept.
				if (mFirstPiping.IsPipingOnLine(mSecondPiping.Piping) || mFirstPiping.IsParallel(mSecondPiping.Piping))
				{
					tDucts.Add(mThirdPiping.Piping);
					tDucts.Add(mFirstPiping.Piping);
					tDucts.Add(mSecondPiping.Piping);
				}
				else if (mFirstPiping.IsPipingOnLine(mThirdPiping.Piping) || mFirstPiping.IsParallel(mThirdPiping.Piping))
				{
					tDucts.Add(mSecondPiping.Piping);
					tDucts.Add(mFirstPiping.Piping);
					tDucts.Add(mThirdPiping.Piping);
				}
				else
				{
					tDucts = o;
				}
			}
			else if (4 == o.Count)
			{
				HYPiping<Duct> mfourthPiping = new HYPiping<Duct>(o[3]);
				// With four ducts, the first duct's parallel or collinear partner is moved to
				// second place and the other two follow in their original order.
				if (mFirstPiping.IsPipingOnLine(mSecondPiping.Piping) || mFirstPiping.IsParallel(mSecondPiping.Piping))
				{
					tDucts = o;
				}
				else if (mFirstPiping.IsPipingOnLine(mThirdPiping.Piping) || mFirstPiping.IsParallel(mThirdPiping.Piping))
				{
					tDucts.Add(mFirstPiping.Piping);
					tDucts.Add(mThirdPiping.Piping);
					tDucts.Add(mSecondPiping.Piping);
					tDucts.Add(mfourthPiping.Piping);
				}
				else if (mFirstPiping.IsPipingOnLine(mfourthPiping.Piping) || mFirstPiping.IsParallel(mfourthPiping.Piping))
				{
					tDucts.Add(mFirstPiping.Piping);
					tDucts.Add(mfourthPiping.Piping);
					tDucts.Add(mSecondPiping.Piping);
					tDucts.Add(mThirdPiping.Piping);
				}
				else
				{
					tDucts = o;
				}
			}

			return tDucts;
		}

		#endregion
	}
}
