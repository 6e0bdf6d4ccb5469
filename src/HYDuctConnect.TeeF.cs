/*
 * Places a tee fitting where two opposite branch ducts meet a perpendicular main duct, and returns
 * the tee or null with a reason in connMSG. Both methods follow the same path. They check the
 * three ducts and their geometry, split a branch duct that was picked twice, and choose a family
 * name from listName through CheckDuctsRelation. Then, inside one SubTransaction, they place the
 * tee and orient it. The main duct is joined directly, each branch either directly or through a
 * transition fitting, and the tee's size parameters are set before commit. NewTeeFittingF turns
 * the tee only in plan to face the main duct; NewTeeFittingHF first tips it 90 degrees about a
 * horizontal axis and then aligns it to branch 1. Any uncommitted sub-transaction is rolled back
 * in the finally block.
 */
#region NameSpaces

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
    #region HYDuctConnect

    public partial class HYDuctConnect
    {
        #region 代码区
            
        #region NewTeeFittingF

        /// <summary>
        /// The attribute tells the JIT not to inline this method. ducts[0] is the main duct and
        /// ducts[1], ducts[2] are the branches, each paired with the pick point at the same index
        /// in xyzs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public FamilyInstance NewTeeFittingF( IList<Duct> ducts, IList<XYZ> xyzs, List<string> listName, ref string connMSG)
        {

            // These are declared outside try so finally can reach them. subTransaction stays null
            // until a family symbol is found, so exits before that point leave nothing to roll
            // back.
            SubTransaction subTransaction = null;
            // familyInstance is never assigned, so every early return yields null; only the last
            // return hands back the tee.
            FamilyInstance familyInstance = null;
            Document doc = null;
            try
            {
                if (ducts.Count != 3 || xyzs.Count != 3)
                {
                    connMSG = "选择的风管数量不是3个！";
                    return familyInstance;
                }
                // Creation, regeneration and the sub-transaction all use the main duct's document,
                // so all three ducts are expected to belong to it.
                doc = ducts[0].Document;
                // Each HYPiping pairs a duct with its pick point; StartConnector, EndConnector,
                // GlobalPoint, Separate and the location checks below come from these wrappers.
                HYPiping<Duct> hYPipingMain = new HYPiping<Duct>(ducts[0], xyzs[0]);
                HYPiping<Duct> hYPipingBranch1 = new HYPiping<Duct>(ducts[1], xyzs[1]);
                HYPiping<Duct> hYPipingBranch2 = new HYPiping<Duct>(ducts[2], xyzs[2]);
                HYPiping<Duct> hYPipingBranch1new = null;
                // The family choice later reads listName[0], [1] or [2], so the list must hold
                // three names whenever CheckDuctsRelation returns 2; here only an empty list is
                // rejected.
                if (listName.Count <= 0)
                {
                    connMSG = "没有名称！";
                    return familyInstance;
                }
                // The main duct may not serve as either branch, but the two branches may be one
                // duct, which is split further down; the combined test runs before the two single
                // tests.
                if (hYPipingMain.Piping.Id.Equals(hYPipingBranch1.Piping.Id) && hYPipingMain.Piping.Id.Equals(hYPipingBranch2.Piping.Id))
                {
                    connMSG = "请选择正确的支风管1！";
                    return familyInstance;
                }
                if (hYPipingMain.Piping.Id.Equals(hYPipingBranch2.Piping.Id))
                {
                    connMSG = "请选择正确的支风管2！";
                    return familyInstance;
                }
                if (hYPipingMain.Piping.Id.Equals(hYPipingBranch1.Piping.Id))
                {
                    connMSG = "请选择正确的支风管1！";
                    return familyInstance;
                }

                // Connector origins give the end points of each duct's axis. The main and branch-2
                // axes are wrapped in HYLine for the IsVertical and IsPointOnLine tests, while
                // branch 1 only becomes a bound Line.
                XYZ pMain = hYPipingMain.StartConnector.Origin;
                XYZ pMain1 = hYPipingMain.EndConnector.Origin;
                HYLine hYLineMain = new HYLine(pMain, pMain1);
                XYZ pBranch1 = hYPipingBranch1.StartConnector.Origin;
                XYZ QWpBranch1 = hYPipingBranch1.EndConnector.Origin;
                Line hYLinehYLineBranch = pBranch1.HYGetBound(QWpBranch1);
                XYZ pBranch2 = hYPipingBranch2.StartConnector.Origin;
                XYZ pBranch21 = hYPipingBranch2.EndConnector.Origin;
                HYLine hYLineBranch2 = new HYLine(pBranch2, pBranch21);
                // Both branch axes must pass the IsVertical test against the main axis before any
                // intersection is computed.
                if (!hYLineMain.IsVertical(hYLineBranch2.Line))
                {
                    connMSG = "支路1和主线的风管不相互垂直！";
                    return familyInstance;
                }

                if (!hYLineMain.IsVertical(hYLinehYLineBranch))
                {
                    connMSG = "支路2和主线的风管不相互垂直！";
                    return familyInstance;
                }

                //求主线和支路的交点
                XYZ pResult = HYRevitTools.GetDLineP(pBranch2, pBranch21, pMain, pMain1);
                // GetDLineP runs with the line pairs in both orders. pResult is where the tee is
                // placed and where the close connectors are sought; pResult2 is tested against
                // branch 2 and used as the cut point. Either being null aborts.
                XYZ pResult2 = HYRevitTools.GetDLineP(pMain, pMain1, pBranch2, pBranch21);
                if (pResult == null || pResult2 == null)
                {
                    connMSG = "支路1和支路2没有交点！";
                    return familyInstance;
                }

                // When both branch picks are the same duct, that duct crosses the main and is cut
                // at pResult2 into one piece per side; the cut is only made if pResult2 satisfies
                // IsPointOnLine on branch 2.
                bool blIspointBranch2 = hYLineBranch2.IsPointOnLine(pResult2);
                //如果两个支路选的是一个风管，把支路1分离成两段
                if (hYPipingBranch2.Piping.UniqueId == hYPipingBranch1.Piping.UniqueId)
                {
                    if (!blIspointBranch2)
                    {
                        connMSG = "分支线重复选择的线必须在支线上！";
                        return familyInstance;
                    }
                    List<Duct> ListDuct = new List<Duct>();
                    // Separate's piece at index 1 becomes branch 1 and index 0 becomes branch 2,
                    // both wrapped with branch 1's pick point. This split runs before the
                    // sub-transaction starts, so the rollback in finally does not undo it.
                    ListDuct = hYPipingBranch2.Separate(pResult2);
                    hYPipingBranch1new = new HYPiping<Duct>(ListDuct[1], hYPipingBranch1.GlobalPoint);
                    hYPipingBranch2 = new HYPiping<Duct>(ListDuct[0], hYPipingBranch1.GlobalPoint);
                    doc.Regenerate();
                }
                else
                {
                    // With two separate ducts, branch 1 is rewrapped unchanged, so later code can
                    // use hYPipingBranch1new in both cases.
                    hYPipingBranch1new = new HYPiping<Duct>(hYPipingBranch1.Piping, hYPipingBranch1.GlobalPoint);
                }
                // For each duct, the connector nearest pResult is taken as the open end that will
                // face the tee.
                Connector ConnCloseMain = hYPipingMain.GetCloseConnector(pResult, false);
                Connector ConnCloseBranch1 = hYPipingBranch1new.GetCloseConnector(pResult, false);
                Connector ConnCloseBranch2 = hYPipingBranch2.GetCloseConnector(pResult, false);

                // The branch ends must point in opposite directions within 0.0005, so the branches
                // are collinear and lie on both sides of the main: BasisZ (1,0,0) and (-1,0,0)
                // pass, while (1,0,0) and (0,1,0) fail.
                if (!ConnCloseBranch2.CoordinateSystem.BasisZ.IsAlmostEqualTo(-1.0 * ConnCloseBranch1.CoordinateSystem.BasisZ, 0.0005))
                {
                    connMSG = "竖直方向的支路不共线！";
                    return familyInstance;
                }

                string strFamilyName = "";
                // CheckDuctsRelation compares the main duct with branch 2. -1 rejects the pair, 0,
                // 1 and 2 pick listName at that index, and any other value falls back to
                // listName[1].
                int nCheckD = hYPipingMain.CheckDuctsRelation(hYPipingMain.Piping, hYPipingBranch2.Piping);
                if (nCheckD == -1)
                {
                    connMSG = "管道类型与族类型不匹配！";
                    return familyInstance;
                }
                else if (nCheckD == 0)
                {
                    strFamilyName = listName[0]; ;
                }
                else if (nCheckD == 1)
                {
                    strFamilyName = listName[1];
                }
                else if (nCheckD == 2)
                {
                    strFamilyName = listName[2];
                }
                else
                {
                    strFamilyName = listName[1];
                }
                string ErroStr = "";
                ConnectDuctManage ConnDuctManage = new ConnectDuctManage();
                // GetFamilySymbol can report its own reason in ErroStr, and that text takes
                // precedence over the generic not-found message.
                FamilySymbol familySymbolInfo = ConnDuctManage.GetFamilySymbol(strFamilyName, doc, ref ErroStr);
                if (familySymbolInfo == null)
                {
                    if (!string.IsNullOrEmpty(ErroStr))
                    {
                        connMSG = ErroStr;
                        return familyInstance;
                    }
                    connMSG = "主元件族没有在项目文件中找到！";
                    return familyInstance;
                }
                else
                {
                    ConnectHelper connectHelper = new ConnectHelper();
                    //Transaction
                    subTransaction = new SubTransaction(doc);
                    // From here every document change is inside this sub-transaction. A return
                    // before Commit, or an exception, makes finally roll it back, which removes
                    // the tee and any fittings made so far.
                    subTransaction.Start();
                    HYRotateFamilyInstance rotateFamilyInstance = new HYRotateFamilyInstance();

                    // The symbol is activated before NewFamilyInstance, and the document is
                    // regenerated afterwards, so the tee's connectors exist before they are sized
                    // and queried.
                    UnifiedModified.ActivateFamilySymbol(familySymbolInfo);
                    FamilyInstance familyInstanceTee = doc.Create.NewFamilyInstance(pResult, familySymbolInfo, StructuralType.NonStructural);


                    doc.Regenerate();
                    //族的连接件，做为一个参考
                    int nBranchMain = SetConnectorParameters(familyInstanceTee, hYPipingMain.Piping, 1, false);
                    // SetConnectorParameters sizes tee connectors 1, 2 and 3 from the main,
                    // branch-1 and branch-2 ducts; a result of 0 or 1 counts as success.
                    if (nBranchMain != 0 && nBranchMain != 1)
                    {
                        connMSG = "连接件1错误！";
                        return familyInstance;
                    }
                    nBranchMain = SetConnectorParameters(familyInstanceTee, hYPipingBranch1new.Piping, 2, false);
                    if (nBranchMain != 0 && nBranchMain != 1)
                    {
                        connMSG = "连接件2错误！";
                        return familyInstance;
                    }
                    nBranchMain = SetConnectorParameters(familyInstanceTee, hYPipingBranch2.Piping, 3, false);
                    // Connectors are picked while the tee still has its placement orientation: the
                    // main one through GetTeeMainConnector, branch 1 as the out connector toward
                    // -Y, and branch 2 toward +Y.
                    Connector ConnectorMain = connectHelper.GetTeeMainConnector(familyInstanceTee);
                    Connector ConnectorBranch1 = connectHelper.GetTeeOutConnector(familyInstanceTee, new XYZ(0, -1, 0));
                    Connector ConnectorBranch2 = connectHelper.GetTeeOutConnector(familyInstanceTee, new XYZ(0, 1, 0));
                    //修改族的偏移量以及太小
                    rotateFamilyInstance.MoveFamilyInstance(familyInstanceTee, ConnectorMain.CoordinateSystem.BasisZ * 0.05);
                    // After the tee is shifted 0.05 internal units along its main connector's
                    // direction, it is turned about an unbounded vertical axis through pResult, so
                    // only its plan orientation changes.
                    Line lineZ = pResult.HYGetBound(pResult + new XYZ(0, 0, 1));
                    lineZ.MakeUnbound();
                    double dAngleFull = 0;
                    // dAngleFull is the unsigned angle, from 0 to pi, between the main duct's open
                    // end and the reversed tee main connector. It stays 0 when they already face
                    // each other or when either connector is null.
                    if (ConnectorMain != null && ConnCloseMain != null && !ConnectorMain.CoordinateSystem.BasisZ.IsAlmostEqualTo(-ConnCloseMain.CoordinateSystem.BasisZ))
                    {
                        dAngleFull = ConnCloseMain.CoordinateSystem.BasisZ.AngleTo(-ConnectorMain.CoordinateSystem.BasisZ);
                    }

                    // AngleTo carries no sign, so the first turn may go the wrong way. The
                    // correction turn of 2*pi - 2*theta gives a net 2*pi - theta, which equals
                    // -theta. Example: -90 degrees is needed and theta = pi/2; the first turn is
                    // +90, then +180, for a net 270 = -90. Angles up to 0.0001 are ignored.
                    if (dAngleFull > 0.0001)
                    {
                        ElementTransformUtils.RotateElement(doc, familyInstanceTee.Id, lineZ, dAngleFull);
                        doc.Regenerate();

                        if (!ConnCloseMain.CoordinateSystem.BasisZ.IsAlmostEqualTo(-ConnectorMain.CoordinateSystem.BasisZ))
                        {
                            ElementTransformUtils.RotateElement(doc, familyInstanceTee.Id, lineZ, 2 * Math.PI - 2 * dAngleFull);
                            doc.Regenerate();
                        }
                    }
                    // Every earlier assignment to connMSG is followed by a return, so only a
                    // non-empty message already held on entry can end the method here; the tee is
                    // then rolled back.
                    if (!string.IsNullOrEmpty(connMSG))
                    {
                        return familyInstance;
                    }
                    // CheckConnLocation rates the tee's branch-2 connector against branch 2's open
                    // end. 1 and 0 are kept; any other value mirrors the tee.
                    // MirrorFittingAndFindConnectors returns the main, branch-1 and branch-2
                    // connectors at indices 0, 1 and 2, or an empty list on failure.
                    int nLocation = hYPipingMain.CheckConnLocation(ConnectorBranch2, ConnCloseBranch2);
                    if (nLocation != 1 && nLocation != 0)
                    {
                        IList<Connector> ListConnector = MirrorFittingAndFindConnectors(ConnectorMain, ConnCloseBranch1, ConnCloseBranch2, ref familyInstanceTee);
                        if (ListConnector.Count <= 0)
                        {
                            connMSG = "调整方向错误！";
                            return familyInstance;
                        }
                        ConnectorBranch1 = ListConnector[1];
                        ConnectorMain = ListConnector[0];
                        ConnectorBranch2 = ListConnector[2];
                    }

                    // The mirrored or unchanged tee is rated again. -1 and -2 abort; 1 leads to a
                    // possible direct joint, and any other value leads to a transition fitting.
                    nLocation = hYPipingMain.CheckConnLocation(ConnectorBranch2, ConnCloseBranch2);
                    if (nLocation == -1)
                    {
                        connMSG = "调整方向错误！";
                        return familyInstance;
                    }
                    else if (nLocation == -2)
                    {
                        connMSG = "调整方向错误！";
                        return familyInstance;
                    }
                    //进行管道的变径分配
                    Connector ConnectorSeconds = null;
                    Duct DuctSeconds = null;
                    FamilyInstance familyInstanceReducer = null;
                    Connector ConnectorReducerMain = null;
                    Connector ConnectorMainReducer = null;
                    // The main duct joins the tee main connector directly, with no transition. The
                    // document is regenerated and MovePiping is applied to the main duct before
                    // the branches are handled.
                    ConnCloseMain.ConnectTo(ConnectorMain);
                    doc.Regenerate();
                    rotateFamilyInstance.MovePiping(hYPipingMain.Piping);
                    List<Duct> ListSeparteDuct = new List<Duct>();
                    ListSeparteDuct.Add(hYPipingMain.Piping);
                    ListSeparteDuct.Add(hYPipingBranch2.Piping);
                    ListSeparteDuct.Add(hYPipingBranch1new.Piping);
                    // SetDuctReduceFitting receives the main, branch 2 and branch 1, in that
                    // order, before any transition fitting is created.
                    ConnDuctManage.SetDuctReduceFitting(ListSeparteDuct);


                    if (nLocation == 1)//if 该管道变径
                    {
                        //接上变径件
                        if (IsSameSizeAndShape(ConnectorBranch2, ConnCloseBranch2))
                        {
                            // Matching size and shape allow a direct joint; otherwise the
                            // transition route in the else branch is used.
                            ConnCloseBranch2.ConnectTo(ConnectorBranch2);
                        }
                        else
                        {
                            // Transition route: a temporary duct is drawn from the tee's branch-2
                            // connector with branch 1's duct as its source. A transition fitting
                            // joins its connector to the duct's open end, and the temporary duct
                            // is then deleted. The tee and the reducer are joined through the
                            // connectors GetFaceToConnector finds; if either is null, no joint is
                            // made.
                            ConnectorSeconds = CreateConnectingDuct(hYPipingBranch1new.Piping, ConnectorBranch2, ref DuctSeconds);
                            familyInstanceReducer = doc.Create.NewTransitionFitting(ConnectorSeconds, ConnCloseBranch2);
                            doc.DeleteElement(DuctSeconds);
                            doc.Regenerate();
                            //变径连接变径
                            ConnectorReducerMain = GetFaceToConnector(familyInstanceTee, ConnCloseBranch2);
                            ConnectorMainReducer = GetFaceToConnector(familyInstanceReducer, ConnectorBranch2);
                            if (ConnectorReducerMain != null && ConnectorMainReducer != null)
                            {
                                ConnectorReducerMain.ConnectTo(ConnectorMainReducer);
                            }
                        }

                    }
                    else
                    {
                        //接上变径件
                        ConnectorSeconds = CreateConnectingDuct(hYPipingBranch1new.Piping, ConnectorBranch2, ref DuctSeconds);
                        // An nLocation of 0, or any value other than 1, -1 and -2, always gets a
                        // transition fitting, even for equal sizes, by the same steps.
                        familyInstanceReducer = doc.Create.NewTransitionFitting(ConnectorSeconds, ConnCloseBranch2);
                        doc.DeleteElement(DuctSeconds);
                        doc.Regenerate();
                        //变径连接变径
                        ConnectorReducerMain = GetFaceToConnector(familyInstanceTee, ConnCloseBranch2);
                        ConnectorMainReducer = GetFaceToConnector(familyInstanceReducer, ConnectorBranch2);
                        if (ConnectorReducerMain != null && ConnectorMainReducer != null)
                        {
                            ConnectorReducerMain.ConnectTo(ConnectorMainReducer);
                        }
                    }


                    //调整
                    int nLocationMain = hYPipingMain.CheckConnLocation(ConnCloseBranch1, ConnectorBranch1);
                    // Branch 1 is rated with the arguments in the reverse order from branch 2,
                    // duct end first. A result of 1 joins directly, 0 inserts a transition built
                    // from branch 1's duct, and anything else aborts with rollback.
                    if (nLocationMain == 1)
                    {
                        ConnCloseBranch1.ConnectTo(ConnectorBranch1);
                    }
                    else if (nLocationMain == 0)
                    {
                        ConnectorSeconds = CreateConnectingDuct(hYPipingBranch1new.Piping, ConnectorBranch1, ref DuctSeconds);
                        familyInstanceReducer = doc.Create.NewTransitionFitting(ConnectorSeconds, ConnCloseBranch1);
                        doc.DeleteElement(DuctSeconds);
                        doc.Regenerate();
                        //变径连接变径
                        ConnectorReducerMain = GetFaceToConnector(familyInstanceTee, ConnCloseBranch1);
                        ConnectorMainReducer = GetFaceToConnector(familyInstanceReducer, ConnectorBranch1);
                        if (ConnectorReducerMain != null && ConnectorMainReducer != null)
                        {
                            ConnectorReducerMain.ConnectTo(ConnectorMainReducer);
                        }

                    }
                    else
                    {
                        connMSG = "调整方向错误！";
                        return familyInstance;
                    }
                    // The length parameter comes from the larger of the two branch ducts.
                    // Parameters 1 and 2 get half of branch 2's GetDiameter and parameter 3 gets
                    // half of the main's; for example, a diameter of 0.8 gives 0.4.
                    SetLengthParameter(familyInstanceTee, GetLargerDuctSize(hYPipingBranch2.Piping, hYPipingBranch1new.Piping));

                    double dBranch2 = hYPipingBranch2.GetDiameter() / 2;
                    double dMain = hYPipingMain.GetDiameter() / 2;
                    SetAngleParameter(familyInstanceTee, dBranch2, 1);
                    SetAngleParameter(familyInstanceTee, dBranch2, 2);
                    SetAngleParameter(familyInstanceTee, dMain, 3);
                    // MovePiping is applied to all three ducts after the parameter changes, and a
                    // final regeneration precedes Commit. Once the sub-transaction is committed,
                    // finally leaves it in place and the tee is returned.
                    rotateFamilyInstance.MovePiping(hYPipingMain.Piping);
                    rotateFamilyInstance.MovePiping(hYPipingBranch2.Piping);
                    rotateFamilyInstance.MovePiping(hYPipingBranch1new.Piping);
                    doc.Regenerate();
                    FamilyInstance familyInstanceA = familyInstanceTee;
                    subTransaction.Commit();
                    return familyInstanceA;
                }
            }
            catch (Exception exception)
            {
                // Exceptions propagate to the caller, and finally still runs on the way out,
                // rolling back an uncommitted sub-transaction.
                throw exception;
            }
            finally
            {
                if (familyInstance != null)
                    doc.DeleteElement(familyInstance);
                if (subTransaction != null)
                {
                    // Any status other than Committed, whether from an early return or an
                    // exception after Start, is rolled back.
                    TransactionStatus transactionStatus = subTransaction.GetStatus();
                    if (TransactionStatus.Committed != transactionStatus)
                        subTransaction.RollBack();
                }
            }
        }


        #endregion

        #region NewTeeFittingHF

          /// <summary>
          /// Takes the same inputs and gives the same return value and connMSG use as
          /// NewTeeFittingF; only the orientation of the placed tee and the steps after the main
          /// joint differ.
          /// </summary>
          [MethodImpl(MethodImplOptions.NoInlining)]
        public FamilyInstance NewTeeFittingHF( IList<Duct> ducts, IList<XYZ> xyzs, List<string> listName, ref string connMSG)
        {

            SubTransaction subTransaction = null;
            FamilyInstance familyInstance = null;
            Document doc = null;
            try
            {
                if (ducts.Count != 3 || xyzs.Count != 3)
                {
                    connMSG = "选择的风管数量不是3个！";
                    return familyInstance;
                }
                doc = ducts[0].Document;
                // As in NewTeeFittingF, index 0 is the main duct and indices 1 and 2 are the
                // branches, each with its pick point.
                HYPiping<Duct> hYPipingMain = new HYPiping<Duct>(ducts[0], xyzs[0]);
                HYPiping<Duct> hYPipingBranch1 = new HYPiping<Duct>(ducts[1], xyzs[1]);
                HYPiping<Duct> hYPipingBranch2 = new HYPiping<Duct>(ducts[2], xyzs[2]);
                HYPiping<Duct> hYPipingBranch1new = null;
                if (listName.Count <= 0)
                {
                    connMSG = "没有名称！";
                    return familyInstance;
                }
                // The main duct cannot double as a branch, but both branches may be the same duct,
                // which is split below.
                if (hYPipingMain.Piping.Id.Equals(hYPipingBranch1.Piping.Id) && hYPipingMain.Piping.Id.Equals(hYPipingBranch2.Piping.Id))
                {
                    connMSG = "请选择正确的支风管1！";
                    return familyInstance;
                }
                if (hYPipingMain.Piping.Id.Equals(hYPipingBranch2.Piping.Id))
                {
                    connMSG = "请选择正确的支风管2！";
                    return familyInstance;
                }
                if (hYPipingMain.Piping.Id.Equals(hYPipingBranch1.Piping.Id))
                {
                    connMSG = "请选择正确的支风管1！";
                    return familyInstance;
                }

                XYZ pMain = hYPipingMain.StartConnector.Origin;
                XYZ pMain1 = hYPipingMain.EndConnector.Origin;
                HYLine hYLineMain = new HYLine(pMain, pMain1);
                XYZ pBranch1 = hYPipingBranch1.StartConnector.Origin;
                XYZ QWpBranch1 = hYPipingBranch1.EndConnector.Origin;
                Line hYLinehYLineBranch = pBranch1.HYGetBound(QWpBranch1);
                XYZ pBranch2 = hYPipingBranch2.StartConnector.Origin;
                XYZ pBranch21 = hYPipingBranch2.EndConnector.Origin;
                HYLine hYLineBranch2 = new HYLine(pBranch2, pBranch21);
                // Both branch axes must pass IsVertical against the main axis before the
                // intersection points are computed.
                if (!hYLineMain.IsVertical(hYLineBranch2.Line))
                {
                    connMSG = "支路1和主线的风管不相互垂直！";
                    return familyInstance;
                }

                if (!hYLineMain.IsVertical(hYLinehYLineBranch))
                {
                    connMSG = "支路2和主线的风管不相互垂直！";
                    return familyInstance;
                }

                //求主线和支路的交点
                XYZ pResult = HYRevitTools.GetDLineP(pBranch2, pBranch21, pMain, pMain1);
                // pResult places the tee and finds the close connectors; pResult2 is the cut point
                // checked against branch 2. Either being null aborts.
                XYZ pResult2 = HYRevitTools.GetDLineP(pMain, pMain1, pBranch2, pBranch21);
                if (pResult == null || pResult2 == null)
                {
                    connMSG = "支路1和支路2没有交点！";
                    return familyInstance;
                }

                bool blIspointBranch2 = hYLineBranch2.IsPointOnLine(pResult2);
                //如果两个支路选的是一个风管，把支路1分离成两段
                if (hYPipingBranch2.Piping.UniqueId == hYPipingBranch1.Piping.UniqueId)
                {
                    // When one duct was picked for both branches, it is cut only if pResult2 lies
                    // on it by IsPointOnLine.
                    if (!blIspointBranch2)
                    {
                        connMSG = "分支线重复选择的线必须在支线上！";
                        return familyInstance;
                    }
                    List<Duct> ListDuct = new List<Duct>();
                    // As in NewTeeFittingF, the split happens outside the sub-transaction, with
                    // piece 1 as branch 1 and piece 0 as branch 2.
                    ListDuct = hYPipingBranch2.Separate(pResult2);
                    hYPipingBranch1new = new HYPiping<Duct>(ListDuct[1], hYPipingBranch1.GlobalPoint);
                    hYPipingBranch2 = new HYPiping<Duct>(ListDuct[0], hYPipingBranch1.GlobalPoint);
                    doc.Regenerate();
                }
                else
                {
                    hYPipingBranch1new = new HYPiping<Duct>(hYPipingBranch1.Piping, hYPipingBranch1.GlobalPoint);
                }
                Connector ConnCloseMain = hYPipingMain.GetCloseConnector(pResult, false);
                Connector ConnCloseBranch1 = hYPipingBranch1new.GetCloseConnector(pResult, false);
                Connector ConnCloseBranch2 = hYPipingBranch2.GetCloseConnector(pResult, false);

                // Branch open ends must be opposite within 0.0005, which means the branches are
                // collinear on both sides of the main.
                if (!ConnCloseBranch2.CoordinateSystem.BasisZ.IsAlmostEqualTo(-1.0 * ConnCloseBranch1.CoordinateSystem.BasisZ, 0.0005))
                {
                    connMSG = "竖直方向的支路不共线！";
                    return familyInstance;
                }

                string strFamilyName = "";
                // -1 rejects the pair, 0 to 2 index listName directly, and other values use
                // listName[1].
                int nCheckD = hYPipingMain.CheckDuctsRelation(hYPipingMain.Piping, hYPipingBranch2.Piping);
                if (nCheckD == -1)
                {
                    connMSG = "管道类型与族类型不匹配！";
                    return familyInstance;
                }
                else if (nCheckD == 0)
                {
                    strFamilyName = listName[0]; ;
                }
                else if (nCheckD == 1)
                {
                    strFamilyName = listName[1];
                }
                else if (nCheckD == 2)
                {
                    strFamilyName = listName[2];
                }
                else
                {
                    strFamilyName = listName[1];
                }
                string ErroStr = "";
                ConnectDuctManage ConnDuctManage = new ConnectDuctManage();
                FamilySymbol familySymbolInfo = ConnDuctManage.GetFamilySymbol(strFamilyName, doc, ref ErroStr);
                if (familySymbolInfo == null)
                {
                    if (!string.IsNullOrEmpty(ErroStr))
                    {
                        connMSG = ErroStr;
                        return familyInstance;
                    }
                    connMSG = "主元件族没有在项目文件中找到！";
                    return familyInstance;
                }
                else
                {
                    ConnectHelper connectHelper = new ConnectHelper();
                    //Transaction
                    subTransaction = new SubTransaction(doc);
                    // Changes from here are covered by the sub-transaction and rolled back by
                    // finally unless Commit is reached.
                    subTransaction.Start();
                    HYRotateFamilyInstance rotateFamilyInstance = new HYRotateFamilyInstance();

                    UnifiedModified.ActivateFamilySymbol(familySymbolInfo);

                    // The tee is placed at pResult and regenerated before its connectors are
                    // sized.
                    FamilyInstance familyInstanceTee = doc.Create.NewFamilyInstance(pResult, familySymbolInfo, StructuralType.NonStructural);

                    doc.Regenerate();
                    //族的连接件，做为一个参考
                    int nBranchMain = SetConnectorParameters(familyInstanceTee, hYPipingMain.Piping, 1, false);
                    // Connectors 1 to 3 are sized from the main, branch 1 and branch 2; 0 and 1
                    // are accepted.
                    if (nBranchMain != 0 && nBranchMain != 1)
                    {
                        connMSG = "连接件1错误！";
                        return familyInstance;
                    }
                    nBranchMain = SetConnectorParameters(familyInstanceTee, hYPipingBranch1new.Piping, 2, false);
                    if (nBranchMain != 0 && nBranchMain != 1)
                    {
                        connMSG = "连接件2错误！";
                        return familyInstance;
                    }
                    nBranchMain = SetConnectorParameters(familyInstanceTee, hYPipingBranch2.Piping, 3, false);
                    Connector ConnectorMain = connectHelper.GetTeeMainConnector(familyInstanceTee);
                    // Branch connectors are picked by their -Y and +Y out directions while the tee
                    // is still unrotated.
                    Connector ConnectorBranch1 = connectHelper.GetTeeOutConnector(familyInstanceTee, new XYZ(0, -1, 0));
                    Connector ConnectorBranch2 = connectHelper.GetTeeOutConnector(familyInstanceTee, new XYZ(0, 1, 0));
                    //修改族的偏移量以及太小
                    rotateFamilyInstance.MoveFamilyInstance(familyInstanceTee, ConnectorMain.CoordinateSystem.BasisZ * 0.05);
                    // After the 0.05 shift, the tee is turned 90 degrees about an unbounded axis
                    // parallel to Y through pResult, which swaps the roles of its local X and Z
                    // directions.
                    Line lineZ = pResult.HYGetBound(pResult + new XYZ(0, 1, 0));
                    lineZ.MakeUnbound();
                    double dAngle =90 * Math.PI/180;
                    ElementTransformUtils.RotateElement(doc, familyInstanceTee.Id, lineZ, dAngle);
                    doc.Regenerate();

                    // If the main connector now points the same way as the main duct's open end
                    // instead of against it, a half turn about an X-parallel axis negates its Y
                    // and Z components: (0,0,1) becomes (0,0,-1).
                    if (ConnectorMain.CoordinateSystem.BasisZ.IsAlmostEqualTo( ConnCloseMain.CoordinateSystem.BasisZ))
                    {
                        lineZ = pResult.HYGetBound(pResult + new XYZ(1, 0, 0));
                        lineZ.MakeUnbound();
                        dAngle = Math.PI;
                        ElementTransformUtils.RotateElement(doc, familyInstanceTee.Id, lineZ, dAngle);
                        doc.Regenerate();
                    }
                    lineZ = pResult.HYGetBound(pResult + new XYZ(0, 0, 1));
                    lineZ.MakeUnbound();
                    double dAngleFull = 0;
                    // The plan rotation is driven by branch 1 rather than the main. dAngleFull
                    // measures how far the tee's branch-1 connector is from facing branch 1's open
                    // end, and stays 0 if either connector is null.
                    if (ConnectorBranch1 != null && ConnCloseBranch1 != null && !ConnectorBranch1.CoordinateSystem.BasisZ.IsAlmostEqualTo(-ConnCloseBranch1.CoordinateSystem.BasisZ))
                    {
                        dAngleFull = ConnCloseBranch1.CoordinateSystem.BasisZ.AngleTo(-ConnectorBranch1.CoordinateSystem.BasisZ);
                    }

                    // The same two-step sign correction as in NewTeeFittingF applies: turn by
                    // theta, and if still misaligned, by 2*pi - 2*theta for a net -theta.
                    if (dAngleFull > 0.0001)
                    {
                        ElementTransformUtils.RotateElement(doc, familyInstanceTee.Id, lineZ, dAngleFull);
                        doc.Regenerate();

                        if (!ConnCloseBranch1.CoordinateSystem.BasisZ.IsAlmostEqualTo(-ConnectorBranch1.CoordinateSystem.BasisZ))
                        {
                            ElementTransformUtils.RotateElement(doc, familyInstanceTee.Id, lineZ, 2 * Math.PI - 2 * dAngleFull);
                            doc.Regenerate();
                        }
                    }
                    // This is reached only with a non-empty connMSG passed in by the caller, which
                    // leads to null and rollback.
                    if (!string.IsNullOrEmpty(connMSG))
                    {
                        return familyInstance;
                    }
                    // Values other than 1 and 0 mirror the tee and take the main, branch-1 and
                    // branch-2 connectors from indices 0, 1 and 2.
                    int nLocation = hYPipingMain.CheckConnLocation(ConnectorBranch2, ConnCloseBranch2);
                    if (nLocation != 1 && nLocation != 0)
                    {
                        IList<Connector> ListConnector = MirrorFittingAndFindConnectors(ConnectorMain, ConnCloseBranch1, ConnCloseBranch2, ref familyInstanceTee);
                        if (ListConnector.Count <= 0)
                        {
                            connMSG = "调整方向错误！";
                            return familyInstance;
                        }
                        ConnectorBranch1 = ListConnector[1];
                        ConnectorMain = ListConnector[0];
                        ConnectorBranch2 = ListConnector[2];
                    }

                    // After the mirror, -1 and -2 abort, 1 may join directly, and other values
                    // take a transition.
                    nLocation = hYPipingMain.CheckConnLocation(ConnectorBranch2, ConnCloseBranch2);
                    if (nLocation == -1)
                    {
                        connMSG = "调整方向错误！";
                        return familyInstance;
                    }
                    else if (nLocation == -2)
                    {
                        connMSG = "调整方向错误！";
                        return familyInstance;
                    }
                    //进行管道的变径分配
                    Connector ConnectorSeconds = null;
                    Duct DuctSeconds = null;
                    FamilyInstance familyInstanceReducer = null;
                    Connector ConnectorReducerMain = null;
                    Connector ConnectorMainReducer = null;
                    // Unlike NewTeeFittingF, no regeneration or MovePiping follows the main joint;
                    // the next regeneration comes with the first transition fitting or at the end.
                    ConnCloseMain.ConnectTo(ConnectorMain);
                   
                    List<Duct> ListSeparteDuct = new List<Duct>();
                    ListSeparteDuct.Add(hYPipingMain.Piping);
                    ListSeparteDuct.Add(hYPipingBranch2.Piping);
                    ListSeparteDuct.Add(hYPipingBranch1new.Piping);
                    // SetDuctReduceFitting gets the main, branch 2 and branch 1 before any branch
                    // is joined.
                    ConnDuctManage.SetDuctReduceFitting(ListSeparteDuct);


                    if (nLocation == 1)//if 该管道变径
                    {
                        //接上变径件
                        if (IsSameSizeAndShape(ConnectorBranch2, ConnCloseBranch2))
                        {
                            // A direct joint is made only when size and shape match; otherwise a
                            // transition is built.
                            ConnCloseBranch2.ConnectTo(ConnectorBranch2);
                        }
                        else
                        {
                            // The temporary duct from branch 1's duct bridges the tee connector to
                            // the transition fitting and is deleted at once; the tee and the
                            // reducer are then joined through their facing connectors if both are
                            // found.
                            ConnectorSeconds = CreateConnectingDuct(hYPipingBranch1new.Piping, ConnectorBranch2, ref DuctSeconds);
                            familyInstanceReducer = doc.Create.NewTransitionFitting(ConnectorSeconds, ConnCloseBranch2);
                            doc.DeleteElement(DuctSeconds);
                            doc.Regenerate();
                            //变径连接变径
                            ConnectorReducerMain = GetFaceToConnector(familyInstanceTee, ConnCloseBranch2);
                            ConnectorMainReducer = GetFaceToConnector(familyInstanceReducer, ConnectorBranch2);
                            if (ConnectorReducerMain != null && ConnectorMainReducer != null)
                            {
                                ConnectorReducerMain.ConnectTo(ConnectorMainReducer);
                            }
                        }

                    }
                    else
                    {
                        //接上变径件
                        ConnectorSeconds = CreateConnectingDuct(hYPipingBranch1new.Piping, ConnectorBranch2, ref DuctSeconds);
                        // Any accepted nLocation other than 1 always gets a transition, by the
                        // same steps.
                        familyInstanceReducer = doc.Create.NewTransitionFitting(ConnectorSeconds, ConnCloseBranch2);
                        doc.DeleteElement(DuctSeconds);
                        doc.Regenerate();
                        //变径连接变径
                        ConnectorReducerMain = GetFaceToConnector(familyInstanceTee, ConnCloseBranch2);
                        ConnectorMainReducer = GetFaceToConnector(familyInstanceReducer, ConnectorBranch2);
                        if (ConnectorReducerMain != null && ConnectorMainReducer != null)
                        {
                            ConnectorReducerMain.ConnectTo(ConnectorMainReducer);
                        }
                    }


                    //调整

                    int nLocationMain = hYPipingMain.CheckConnLocation(ConnCloseBranch1, ConnectorBranch1);
                    // The duct end comes first in this check. 1 joins directly, 0 adds a
                    // transition, and anything else aborts and rolls back.
                    if (nLocationMain == 1)
                    {
                        ConnCloseBranch1.ConnectTo(ConnectorBranch1);
                    }
                    else if (nLocationMain == 0)
                    {
                        ConnectorSeconds = CreateConnectingDuct(hYPipingBranch1new.Piping, ConnectorBranch1, ref DuctSeconds);
                        familyInstanceReducer = doc.Create.NewTransitionFitting(ConnectorSeconds, ConnCloseBranch1);
                        doc.DeleteElement(DuctSeconds);
                        doc.Regenerate();
                        //变径连接变径
                        ConnectorReducerMain = GetFaceToConnector(familyInstanceTee, ConnCloseBranch1);
                        ConnectorMainReducer = GetFaceToConnector(familyInstanceReducer, ConnectorBranch1);
                        if (ConnectorReducerMain != null && ConnectorMainReducer != null)
                        {
                            ConnectorReducerMain.ConnectTo(ConnectorMainReducer);
                        }

                    }
                    else
                    {
                        connMSG = "调整方向错误！";
                        return familyInstance;
                    }
                    // Length comes from the larger branch duct; parameters 1 and 2 take branch 2's
                    // radius and parameter 3 the main's.
                    SetLengthParameter(familyInstanceTee, GetLargerDuctSize(hYPipingBranch2.Piping, hYPipingBranch1new.Piping));

                    double dBranch2 = hYPipingBranch2.GetDiameter() / 2;
                    double dMain = hYPipingMain.GetDiameter() / 2;
                    SetAngleParameter(familyInstanceTee, dBranch2, 1);
                    SetAngleParameter(familyInstanceTee, dBranch2, 2);
                    SetAngleParameter(familyInstanceTee, dMain, 3);
                    rotateFamilyInstance.MovePiping(hYPipingMain.Piping);
                    rotateFamilyInstance.MovePiping(hYPipingBranch2.Piping);
                    rotateFamilyInstance.MovePiping(hYPipingBranch1new.Piping);
                    doc.Regenerate();
                    FamilyInstance familyInstanceA = familyInstanceTee;
                    // Commit happens after MovePiping on all three ducts and a final regeneration,
                    // so finally does not roll back.
                    subTransaction.Commit();
                    return familyInstanceA;
                }
            }
            catch (Exception exception)
            {
                throw exception;
            }
            finally
            {
                if (familyInstance != null)
                    doc.DeleteElement(familyInstance);
                if (subTransaction != null)
                {
                    TransactionStatus transactionStatus = subTransaction.GetStatus();
                    // Only an uncommitted sub-transaction is rolled back, from an early return or
                    // an exception after Start.
                    if (TransactionStatus.Committed != transactionStatus)
                        subTransaction.RollBack();
                }
            }
        }
        #endregion
        #endregion
    }
    #endregion
}
