/*
 * Joins three ducts with one tee fitting: a main duct, a branch A that runs parallel to it (or is
 * the same duct), and a branch B whose centreline meets the main line. NewTeeFittingT checks the
 * inputs, finds where branch B meets the main line and loads the fitting type picked from
 * listName. It then places, turns and, if needed, mirrors the fitting inside a sub-transaction,
 * and joins each duct to it directly or through a transition fitting. Every refusal writes a
 * message into connMSG and returns null, and the finally block rolls back any sub-transaction left
 * uncommitted.
 */
#region Namespaces
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using WelviVio.Revit;
using WelviVio.Revit.RevitExtension;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
#endregion

namespace WelviVio.HVAC
{

    public partial class HYDuctConnect
    {

        /// <summary>
        /// 新建T型三通，返回值为生成的管件实例。
        /// </summary>
        /// <param name="ducts">系统管道（包含main，side1，side2）</param>
        /// <param name="xyzs">xyzs</param>
        /// <param name="listName">管件族文件名</param>
        /// <returns>返回族实例</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public FamilyInstance NewTeeFittingT(IList<Duct> ducts, IList<XYZ> xyzs, List<string> listName, ref string connMSG)
        {
            // The sub-transaction stays null until the model is first changed, so failures before that
            // point have nothing to roll back.
            SubTransaction subTrans = null;
            FamilyInstance returnInstance = null;
            Document doc = null;

            try
            {
                // Exactly three ducts and three pick points are required; item 0 is the main duct,
                // item 1 branch A and item 2 branch B, each paired with the pick point at the same
                // index.
                if (ducts.Count != 3 || xyzs.Count != 3)
                {
                    connMSG = "参数个数不符合要求!";
                    return returnInstance;
                }
                doc = ducts[0].Document;

                HYPiping<Duct> main = new HYPiping<Duct>(ducts[0], xyzs[0]);
                HYPiping<Duct> sideA = new HYPiping<Duct>(ducts[1], xyzs[1]);
                HYPiping<Duct> sideB = new HYPiping<Duct>(ducts[2], xyzs[2]);



                // Branch A may be the same duct as the main, which is handled later by splitting
                // it; only branch B must differ from both.
                if (main.Piping.Id.Equals(sideA.Piping.Id) && main.Piping.Id.Equals(sideB.Piping.Id))
                {
                    connMSG = "主管与支管相同,请重新选择管道!";
                    return returnInstance;
                };
                if (main.Piping.Id.Equals(sideB.Piping.Id))
                {
                    connMSG = "主管与支管B相同,请重新选择支管B!";
                    return returnInstance;
                };
                if (sideA.Piping.Id.Equals(sideB.Piping.Id))
                {
                    connMSG = "支管A与支管B相同,请重新选择支管B!";
                    return returnInstance;
                };

                // A null name list takes the generic connection path instead: the ducts go to
                // NewSomeConnect, with the duplicate dropped when main and branch A are one duct.
                // The method then returns null without setting a message. An empty list, by
                // contrast, is refused below.
                if (listName == null)
                {
                    IList<Duct> connDucts = new List<Duct>();
                    connDucts.Add(ducts[0]);
                    if (ducts[0].Id != ducts[1].Id)
                    {
                        connDucts.Add(ducts[1]);
                    }
                    connDucts.Add(ducts[2]);
                    NewSomeConnect(connDucts);
                    return null;
                }

                if (listName.Count <= 0)
                {
                    connMSG = StringLookup.StringTable.GetString(2344);
                    return returnInstance;
                }

                HYLine mainCheckLine = new HYLine(main.StartConnector.Origin, main.EndConnector.Origin);
                HYLine sideBLine = new HYLine(sideB.StartConnector.Origin, sideB.EndConnector.Origin);

                // When the main and branch B lines are not perpendicular, the first family name
                // must contain the text of string-table entry 2364, or the connection is refused.
                if (!mainCheckLine.IsVertical(sideBLine.Line) && !listName[0].Contains(StringLookup.StringTable.GetString(2364)))
                {
                    connMSG = StringLookup.StringTable.GetString(2380);
                    return returnInstance;
                }

                XYZ main_start_xyz = main.StartConnector.Origin;
                XYZ main_end_xyz = main.EndConnector.Origin;

                HYLine mainLine = new HYLine(main_start_xyz, main_end_xyz);

                XYZ sideB_start_xyz = sideB.StartConnector.Origin;
                XYZ sideB_end_xyz = sideB.EndConnector.Origin;

                //获取bounding
                HYLineEx.HYGetBound(sideB_start_xyz, sideB_end_xyz);

                if (!main.IsParallel(sideA.Piping))
                {
                    connMSG = "主管与支管A不平行，请重新选择支管A!";
                    return returnInstance;
                }

                //得到交点
                XYZ interXYZ = HYRevitTools.GetDLineP(sideB_start_xyz, sideB_end_xyz, main_start_xyz, main_end_xyz);

                if (interXYZ == null)
                {
                    connMSG = "交点为空,请重新调整管道!";
                    return returnInstance;
                }

                // The meeting point is pinned to the main start's elevation, so the fitting is
                // placed level with the main duct even when branch B lies at another height.
                interXYZ = new XYZ(interXYZ.X, interXYZ.Y, main_start_xyz.Z);

                HYRotateFamilyInstance frtFam = new HYRotateFamilyInstance();

                // Computed once and reused both for the single-duct case and for the direction
                // check further down.
                bool isInPointOnLine = mainLine.IsPointOnLine(interXYZ);

                //主支管为一条管道时
                if (main.Piping.UniqueId == sideA.Piping.UniqueId)
                {
                    //相交在主管上
                    if (!isInPointOnLine)
                    {
                        connMSG = "支管A错误，既不是叉管也不是三通或等径正四通，请重新选择支管A!";
                        return returnInstance;
                    }

                    // The model is first changed here, by the split, so the sub-transaction must
                    // start before it.
                    subTrans = new SubTransaction(doc);
                    subTrans.Start();

                    IList<Duct> listD = new List<Duct>();
                    listD = main.Separate(interXYZ);

                    frtFam.MovePiping(listD[0]);
                    frtFam.MovePiping(listD[1]);

                    doc.Regenerate();

                    // The two split pieces are ordered against the main pick point; the first
                    // becomes the main duct and the second branch A, so the user's pick decides
                    // which half counts as the main.
                    IList<Duct> listDuct = SortDuctsByDistance(listD, xyzs[0]);

                    main = new HYPiping<Duct>(listDuct[0]);
                    sideA = new HYPiping<Duct>(listDuct[1]);
                }
                else
                {
                    sideA = new HYPiping<Duct>(sideA.Piping, sideA.GlobalPoint);
                }

                Connector mainCon1 = main.GetCloseConnector(interXYZ, false);
                Connector sideACon1 = sideA.GetCloseConnector(interXYZ, false);
                Connector sideBCon1 = sideB.GetCloseConnector(interXYZ, false);

                // The non-short-circuit & evaluates both sides. Branch A is refused only when its
                // near connector does not face the main's near connector within 0.0005 and the
                // meeting point also lies off the main line.
                if (!mainCon1.CoordinateSystem.BasisZ.IsAlmostEqualTo(-1.0 * sideACon1.CoordinateSystem.BasisZ, 0.0005) & !isInPointOnLine)
                {
                    connMSG = "主管与支管A方向不同且不相交，请重新选择支管A!";
                    return returnInstance;
                }

                string name = "";

                // -1 rejects the duct sizes. Results 0, 1 and 2 pick that index in listName, and
                // any other result uses index 1; a list too short for the pick is refused.
                int udir = main.CheckDuctsRelation(main.Piping, sideB.Piping);

                if (udir == -1)
                {
                    connMSG = "管径错误，不满足连接关系，请重新选择支管B!";
                    return returnInstance;
                }
                // For example, udir 0 selects listName[0], 2 selects listName[2], and 1 or any
                // other value such as 3 selects listName[1].
                int nameIndex = (udir == 0) ? 0 : ((udir == 2) ? 2 : 1);
                if (listName.Count <= nameIndex)
                {
                    connMSG = StringLookup.StringTable.GetString(2344);
                    return returnInstance;
                }
                name = listName[nameIndex];

                string strFL2 = "";
                ConnectDuctManage cdm2 = new ConnectDuctManage();
                FamilySymbol fs2 = cdm2.GetFamilySymbol(name, doc, ref strFL2);

                if (fs2 == null)
                {
                    if (!string.IsNullOrEmpty(strFL2))
                    {
                        connMSG = strFL2;
                        return returnInstance;
                    }
                    else
                    {
                        connMSG = "输入的族不存在!";
                        return returnInstance;
                    }
                }

                ConnectHelper ch = new ConnectHelper();
                // Starts the sub-transaction only if the split branch has not already started it,
                // so both paths commit or roll back through the same object.
                if (subTrans == null)
                {
                    subTrans = new SubTransaction(doc);
                    subTrans.Start();
                }

                UnifiedModified.ActivateFamilySymbol(fs2);
                FamilyInstance fInstance = doc.Create.NewFamilyInstance(interXYZ, fs2, StructuralType.NonStructural);
                doc.Regenerate();

                // Connector slot 1 is set from the main duct and slot 3 from branch B; only
                // results 0 and 1 are accepted.
                int mconstate = SetConnectorParameters(fInstance, main.Piping, 1, false);

                if (mconstate != 0 && mconstate != 1)
                {
                    connMSG = "主管被占用，请重新调整支管B!";
                    return returnInstance;
                }

                int sconstate = SetConnectorParameters(fInstance, sideB.Piping, 3, false);

                if (sconstate != 0 && sconstate != 1)
                {
                    connMSG = "主管被占用，请重新调整支管B!";
                    return returnInstance;
                }

                // Angle in degrees between the main's near connector direction and the reverse of
                // branch B's near connector direction; perpendicular ducts give 90.
                double angle = mainCon1.CoordinateSystem.BasisZ.AngleTo(-1.0 * sideBCon1.CoordinateSystem.BasisZ) * 180 / Math.PI;

                if (name.Contains(StringLookup.StringTable.GetString(2364)))
                {
                    // For families whose name contains the entry-2364 text, only angles from 25 to
                    // 90 degrees inclusive are allowed; 20 or 100 are refused.
                    if (angle > 90 || angle < 25)
                    {
                        connMSG = "管道角度太小或太大，建议调整角度，请重新调整支管B!";
                        return returnInstance;
                    }
                }
                //三通角度处理
                SetSizeParameter(fInstance, angle * Math.PI / 180, 2);

                Connector fitTeeConMain = ch.GetTeeMainConnector(fInstance);
                Connector fitConMain1 = ch.GetTeeOutConnector(fInstance, fitTeeConMain.CoordinateSystem.BasisZ);
                Connector fitConMain2 = ch.GetTeeSideConnector(fInstance, fitTeeConMain.CoordinateSystem.BasisZ);

                // The fitting is first nudged 0.05 (Revit internal units are feet) along its own
                // main connector direction. It is then translated by the gap between that
                // connector and the main duct's near connector, so the two coincide.
                frtFam.MoveFamilyInstance(fInstance, fitTeeConMain.CoordinateSystem.BasisZ * 0.05);
                frtFam.MoveFamilyInstance(fInstance, mainCon1.Origin - fitTeeConMain.Origin);

                // Unbound vertical line through the main connector just placed on the main duct's
                // end, used as the rotation axis, so the turns keep it there.
                Line axisLine = WelviVio.Revit.RevitExtension.HYLineEx.HYGetBound(mainCon1.Origin, mainCon1.Origin + new XYZ(0, 0, 1));
                // Unbound, so the line works as an axis regardless of its drawn length.
                axisLine.MakeUnbound();

                double teeAngle = 0;

                if (fitTeeConMain != null && mainCon1 != null)
                {
                    if (!fitTeeConMain.CoordinateSystem.BasisZ.IsAlmostEqualTo(-mainCon1.CoordinateSystem.BasisZ))
                    {
                        // teeAngle is how far the fitting's main connector is from facing the main
                        // duct's connector; it stays 0 when they already face each other.
                        teeAngle = mainCon1.CoordinateSystem.BasisZ.AngleTo(-fitTeeConMain.CoordinateSystem.BasisZ);
                    }
                }

                if (teeAngle > 0.0001)
                {
                    //向主管方向旋转
                    ElementTransformUtils.RotateElement(doc, fInstance.Id, axisLine, teeAngle);

                    doc.Regenerate();

                    //向支管B方向旋转
                    if (!mainCon1.CoordinateSystem.BasisZ.IsAlmostEqualTo(-fitTeeConMain.CoordinateSystem.BasisZ))
                    {
                        // Turning by 2π − 2·teeAngle after the first turn gives a net turn of
                        // −teeAngle; with teeAngle 0.5 the total is 2π − 0.5, the same as turning
                        // 0.5 the other way.
                        ElementTransformUtils.RotateElement(doc, fInstance.Id, axisLine, 2 * Math.PI - 2 * teeAngle);
                        doc.Regenerate();
                    }
                }

                // Any text already in connMSG stops the method here, including text the caller
                // passed in.
                if (!string.IsNullOrEmpty(connMSG))
                {
                    return returnInstance;
                }

                // Results 0 and 1 mean the fitting's side outlet can reach branch B as placed. Any
                // other result mirrors the fitting, which hands back its main, outlet and side
                // connectors at indices 0, 1 and 2, or an empty list when this fails.
                int crossConMainC = main.CheckConnLocation(fitConMain2, sideBCon1);

                if (crossConMainC != 1 && crossConMainC != 0)
                {
                    IList<Connector> mySystemConList = MirrorFittingAndFindConnectors(fitTeeConMain, sideACon1, sideBCon1, ref fInstance);

                    if (mySystemConList.Count <= 0)
                    {
                        connMSG = "支管B被占用!";
                        return returnInstance;
                    }

                    fitConMain1 = mySystemConList[1];
                    fitTeeConMain = mySystemConList[0];
                    fitConMain2 = mySystemConList[2];
                }

                // Checked again because the mirror may have moved the side outlet; -1 and -2 are
                // the refusal cases reported here.
                crossConMainC = main.CheckConnLocation(fitConMain2, sideBCon1);

                if (crossConMainC == -1)
                {
                    connMSG = "主管被占用，请重新调整支管B!";
                    return returnInstance;
                }
                else if (crossConMainC == -2)
                {
                    connMSG = "支管B大于等于主管，主管需要大于支管，无法连接，请重新调整支管B!";
                    return returnInstance;
                }

                Connector curvCon = null;
                Duct duct1 = null;
                FamilyInstance familyTRDT = null;
                Connector tmp_conn1 = null;
                Connector tmp_conn2 = null;

                // The main duct is joined first; the regeneration and MovePiping then refresh the
                // main duct's position against the fitting before the branches are joined.
                mainCon1.ConnectTo(fitTeeConMain);
                doc.Regenerate();
                //重置虚线的位置
                frtFam.MovePiping(main.Piping);

                //管道类型包含主管，支管，数量为3的list
                IList<Duct> mtypeList = new List<Duct>();
                mtypeList.Add(main.Piping);
                mtypeList.Add(sideB.Piping);
                mtypeList.Add(sideA.Piping);

                // The reducer setup receives the ducts in the order main, branch B, branch A.
                cdm2.SetDuctReduceFitting(mtypeList);

                // Result 1 joins branch B straight to the side outlet. Result 0 bridges them: a
                // temporary duct is built from the outlet and a transition fitting is made between
                // its connector and branch B. The temporary duct is then deleted, and the tee
                // connector facing branch B is joined to the transition connector facing the
                // outlet, when both are found.
                if (crossConMainC == 1)
                {
                    sideBCon1.ConnectTo(fitConMain2);
                }
                else
                {
                    curvCon = CreateConnectingDuct(sideB.Piping, fitConMain2, ref duct1);
                    familyTRDT = doc.Create.NewTransitionFitting(curvCon, sideBCon1);

                    RevitDocumentExtension.DeleteElement(doc, duct1);

                    doc.Regenerate();
                    tmp_conn1 = GetFaceToConnector(fInstance, sideBCon1);
                    tmp_conn2 = GetFaceToConnector(familyTRDT, fitConMain2);

                    if (tmp_conn1 != null && tmp_conn2 != null)
                    {
                        tmp_conn1.ConnectTo(tmp_conn2);
                    }
                }

                // The same 1 / 0 / other result decides how branch A meets the tee's outlet
                // connector.
                int crossConSideB = main.CheckConnLocation(sideACon1, fitConMain1);

                if (crossConSideB == 1)
                {
                    // A direct join needs matching size and shape; otherwise a transition fitting
                    // bridges the difference, as for branch B.
                    if (IsSameSizeAndShape(sideACon1, fitConMain1))
                    {
                        sideACon1.ConnectTo(fitConMain1);
                    }
                    else
                    {
                        curvCon = CreateConnectingDuct(main.Piping, fitConMain1, ref duct1);
                        familyTRDT = doc.Create.NewTransitionFitting(curvCon, sideACon1);

                        RevitDocumentExtension.DeleteElement(doc, duct1);

                        doc.Regenerate();
                        tmp_conn1 = GetFaceToConnector(fInstance, sideACon1);
                        tmp_conn2 = GetFaceToConnector(familyTRDT, fitConMain1);

                        if (tmp_conn1 != null && tmp_conn2 != null)
                        {
                            tmp_conn1.ConnectTo(tmp_conn2);
                        }
                    }
                }
                else if (crossConSideB == 0)
                {
                    curvCon = CreateConnectingDuct(main.Piping, fitConMain1, ref duct1);
                    familyTRDT = doc.Create.NewTransitionFitting(curvCon, sideACon1);

                    RevitDocumentExtension.DeleteElement(doc, duct1);

                    doc.Regenerate();
                    tmp_conn1 = GetFaceToConnector(fInstance, sideACon1);
                    tmp_conn2 = GetFaceToConnector(familyTRDT, fitConMain1);

                    if (tmp_conn1 != null && tmp_conn2 != null)
                    {
                        tmp_conn1.ConnectTo(tmp_conn2);
                    }
                }
                else
                {
                    connMSG = "支管被占用，请重新调整支管B!";
                    return returnInstance;
                }

                //最后设置
                double twidth1 = HYRevitTools.getDuctWidth(sideB.Piping) / 2;
                double twidth2 = HYRevitTools.getDuctWidth(main.Piping) / 2;
                SetAngleParameter(fInstance, twidth1, 1);
                SetAngleParameter(fInstance, twidth1, 2);
                SetAngleParameter(fInstance, twidth2, 3);

                //调整虚线的位置
                frtFam.MovePiping(main.Piping);
                frtFam.MovePiping(sideB.Piping);
                frtFam.MovePiping(sideA.Piping);
                doc.Regenerate();

                FamilyInstance returnFin = fInstance;

                // Commit happens only here, so every earlier return after the sub-transaction
                // started leaves it uncommitted for the finally block to roll back.
                subTrans.Commit();

                return returnFin;
            }
            catch (Exception exc)
            {
                throw exc;
            }
            finally
            {
                if (returnInstance != null && doc != null)
                {
                    //如果最外层异常清理数据
                    RevitDocumentExtension.DeleteElement(doc, returnInstance);
                }

                // Rolls back whenever the sub-transaction exists but was not committed, whether an
                // early return or an exception led here, so the model keeps none of the split,
                // fitting or transition changes.
                if (subTrans != null)
                {
                    TransactionStatus status = subTrans.GetStatus();
                    if (TransactionStatus.Committed != status)
                    {
                        subTrans.RollBack();
                    }
                }
            }
        }
    }
}
