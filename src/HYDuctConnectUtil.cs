using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using WelviVio.Public;
using WelviVio.Revit;
using WelviVio.Revit.RevitExtension;
using StringLookup;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OpenData = WelviVio.LIB;

namespace WelviVio.HVAC
{
    /// <summary>
    /// Holds only two pieces of state. offset is the stub length used by the branch builders, and
    /// isDefault is forwarded to HYDuctConnect by ConnectCoveredTerminalByTakeOff. Everything else
    /// is created per call, so one instance can serve several batches; the main duct, the terminals
    /// and the pick point arrive as arguments and are edited in the document as the methods run.
    /// </summary>
    public class HYDuctConnectUtil
    {
        /// <summary>
        /// Stub length in millimetres, set to 50 by both constructors. ReorganizedTakeOftDuct and
        /// CreateTerminalBranchDuct divide it by 304.8 to get feet (50 / 304.8 ≈ 0.164 ft), while
        /// ReorganizedOffsetDuct, CreateFlexConnectedDuct and CreateAlignedTerminalDuct convert it
        /// through UnitConvert. Changing it moves the free end of every rigid stub and the anchor
        /// duct of every flex connection.
        /// </summary>
        private int offset;

        /// <summary>
        /// Read only in ConnectCoveredTerminalByTakeOff, where it goes into the HYDuctConnect
        /// constructor. Every other HYDuctConnect in this class is built with the parameterless
        /// constructor, so the flag does not reach the joint or fitting paths.
        /// </summary>
        public bool isDefault;

        /// <summary>
        /// Leaves isDefault at false, so ConnectCoveredTerminalByTakeOff builds its HYDuctConnect
        /// with false.
        /// </summary>
        public HYDuctConnectUtil()
        {
            offset = 50;
        }

        public HYDuctConnectUtil(bool flag)
        {
            offset = 50;
            isDefault = flag;
        }

        /// <summary>
        /// 通过提管批量自动连接风口
        /// </summary>
        public int BatchConnTerminalByTakeOff(Duct duct, IList<FamilyInstance> terminals, int terminalConnType, int alignType)
        {
            int succCount = 0;
            try
            {
                HYDuctConnect hyductConnect = new HYDuctConnect();
                foreach (FamilyInstance terminal in terminals)
                {
                    // Terminals with no HVAC connector, or whose connector already has a
                    // connection, are skipped. Running the batch twice on one selection therefore
                    // only touches what is still open.
                    Connector terminalConnector = HYRevitTools.GetElementConnector(Domain.DomainHvac, terminal);
                    //如果风口没有连接过
                    if (terminalConnector == null || terminalConnector.IsConnected)
                    {
                        continue;
                    }
                    // Starts at -1, and CheckTerminalBeCovered writes the case code through ref.
                    // Its returned message is not consulted here, whereas BatchConnTerminalByJoint
                    // only goes on when the message is empty.
                    int forbitAngle = -1;
                    //风口能否直接对接或开三通连接
                    hyductConnect.CheckTerminalBeCovered(duct, terminal, ref forbitAngle, true);
                    int terminalLocation = 0;
                    // Only the first connector of each element feeds the location checks. For the
                    // duct this is whichever end GetConnectors yields first, not the end nearest
                    // the terminal.
                    Connector firstTerminalConnector = terminal.GetConnectors().First();
                    Connector firstDuctConnector = duct.GetConnectors().First();
                    //水平风口纵向位置
                    if (IsHorizontalTerminal(terminal))
                    {
                        terminalLocation = ConnectHelper.CheckTerminalLocation(firstTerminalConnector, firstDuctConnector);
                    }
                    //垂直风口纵向位置
                    else
                    {
                        terminalLocation = ConnectHelper.CheckPositionBetweenElement(firstTerminalConnector, firstDuctConnector);
                    }

                    // Codes 22, 33, 44 and 55 get ConnectHelper.RotateTerminal when the location
                    // result is 1 or 2. Any other code, including the -1 start value, leaves the
                    // terminal as it is. The rotation runs before the connection attempt and
                    // outside its subtransaction, so it stays even when the attempt fails.
                    switch (forbitAngle)
                    {
                        case 22:
                        case 33:
                        case 44:
                        case 55:
                            {
                                if (terminalLocation == 1 || terminalLocation == 2)
                                {
                                    ConnectHelper.RotateTerminal(firstTerminalConnector);
                                }

                                break;
                            }
                    }
                    // The case code, not the location, is passed on as connType. The count rises
                    // once for each terminal whose routine reports success.
                    if (ConnectCoveredTerminalByTakeOff(duct, terminal, forbitAngle, terminalConnType, alignType))
                    {
                        succCount++;
                    }
                }
            }
            catch (Exception)
            {
                succCount = 0;
            }

            return succCount;
        }

        /// <summary>
        /// 通过提管自动连接单个风口
        /// </summary>
        public bool ConnectCoveredTerminalByTakeOff(Duct duct, FamilyInstance terminal, int connType, int terminalConnType, int alignType)
        {
            HYDuctConnect hyDuctConnect = new HYDuctConnect(isDefault);
            // Null inputs return false without touching the document.
            if (duct == null || terminal == null)
            {
                return false;
            }
            bool result = false;
            string connMsg = string.Empty;
            bool defaultFix = terminalConnType == 1;
            try
            {
                switch (connType)
                {
                    case 22:
                        result = DirectSideConnectTerminalNew(duct, terminal, connType, alignType, ref connMsg, defaultFix);
                        break;

                    case 33:
                        result = hyDuctConnect.DuctConnectAirTerminalTakeOff(duct, terminal, ref connMsg, alignType, defaultFix);
                        break;

                    case 55:
                        break;
                }
            }
            catch (Exception)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Builds one branch and takeoff inside a subtransaction. The terminal is first moved to
        /// the alignType height. CreateTerminalBranchDuct then draws the branch, adding a
        /// transition when the terminal is larger than the main. A takeoff family is chosen by the
        /// branch profile, and CreateTakeOffFitting joins the branch to the main. Only a created
        /// fitting makes the result true. If no branch is made, the subtransaction still commits
        /// and the terminal's vertical move stays. Exceptions end in connMSG and a rollback.
        /// </summary>
        public bool DirectSideConnectTerminalNew(Duct duct, FamilyInstance terminal, int connType, int alignType, ref string connMSG, bool beFlex = false)
        {
            bool result = false;
            //开启事务
            SubTransaction st = null;
            try
            {
                Duct directDuct = null;
                Document doc = duct.Document;
                Revit.HYPiping<Duct> mainHyPiping = new Revit.HYPiping<Duct>(duct);

                st = new SubTransaction(doc);
                st.Start();

                // The terminal is aligned before the branch is drawn because the branch starts at
                // the terminal connector; moving the terminal afterwards would leave the branch at
                // the old height.
                AlignTerminalCenterByDuctP(duct, terminal, alignType);

                IList<Element> newElements;
                directDuct = CreateTerminalBranchDuct(duct, terminal, beFlex, out newElements, null);
                if (directDuct != null)
                {
                    FamilySymbol familySymbol = null;
                    Revit.HYPiping<Duct> terminalDuctHyPiping = new Revit.HYPiping<Duct>(directDuct);
                    // Round branches get the family named by string-table entry 8210, and every
                    // other profile gets the one named by 8228. LoadTakeOffFamilySymbol loads the
                    // family file when no such symbol is in the document.
                    if (terminalDuctHyPiping.Shape == ConnectorProfileType.Round)
                    {
                        familySymbol = LoadTakeOffFamilySymbol(doc, StringTable.GetString(8210));
                    }
                    else
                    {
                        familySymbol = LoadTakeOffFamilySymbol(doc, StringTable.GetString(8228));
                    }

                    // CreateTakeOffFitting first slides the branch so that its axis passes through
                    // the main's axis, then ConnectDucts places the takeoff where the two axes
                    // cross. A null result means the axes did not meet.
                    FamilyInstance fitting = CreateTakeOffFitting(mainHyPiping, terminalDuctHyPiping, familySymbol);
                    if (fitting != null)
                    {
                        // Height alignment of the branch runs after the fitting exists and only on
                        // success. A failed attempt leaves the branch where
                        // CreateTerminalBranchDuct put it.
                        UnionSetAlignType(mainHyPiping.Piping, directDuct, alignType);
                        result = true;
                    }
                }

                doc.Regenerate();
                st.Commit();
            }
            catch (Exception e)
            {
                connMSG = e.Message;
            }
            finally
            {
                //1.检查是否开始事务
                TransactionStatus stStatus = st.GetStatus();
                // Any path that did not reach Commit rolls the subtransaction back, including an
                // exception absorbed by the catch above. A failed terminal therefore leaves none
                // of its new ducts or fittings.
                if (st != null && TransactionStatus.Committed != stStatus)
                {
                    //3.回滚
                    st.RollBack();
                }
            }
            return result;
        }

        /// <summary>
        /// 通过风管节点批量自动连接风口
        /// </summary>
        public int BatchConnTerminalByFitting(Duct mainDuct, IList<FamilyInstance> terminals, XYZ globalPoint, int ductConnType, int terminalConnType, int alignType)
        {
            int result = 0;
            try
            {
                Connector startConn = null;
                Connector endConn = null;
                // startConn becomes the end nearer globalPoint. CheckMainDuctConnectorRelation
                // throws when the duct does not have exactly two end connectors, and the catch
                // below turns that into a return of 0.
                CheckMainDuctConnectorRelation(mainDuct, globalPoint, ref startConn, ref endConn);
                if (startConn == null || endConn == null)
                {
                    return result;
                }
                // From here on, the start connector's origin is the reference instead of the raw
                // pick point. Group keys are distances from it, and split pieces are ordered
                // against it.
                XYZ transPoint = startConn.Origin;
                //筛选出属于主风管的风口
                IList<FamilyInstance> projecttedTerminals = InMainDuctTerminal(mainDuct, terminals, startConn, endConn);
                // ConnectEndTerminals removes the terminals it handled from projecttedTerminals in
                // place, so the Count test below sees only what is left. When nothing remains, the
                // end count is the whole result.
                int taketoffType = ConnectEndTerminals(projecttedTerminals, mainDuct, transPoint, terminalConnType, alignType);
                if (projecttedTerminals.Count <= 0)
                {
                    result = taketoffType;
                    return result;
                }
                //尺寸匹配的风口
                IDictionary<double, List<FamilyInstance>> sizematchTerminals = TerminalBySizeGroup(mainDuct, projecttedTerminals, transPoint);
                IList<FamilyInstance> forbitTakeoffTerminals;
                // For each group, the map holds the first clean code-33 or code-22 terminal, plus
                // one later code-22 terminal whose connector faces exactly opposite it.
                // forbitTakeoffTerminals lists every code-22 or code-33 terminal that was
                // examined, whether it was selected or not.
                IDictionary<double, Dictionary<FamilyInstance, int>> takeOffTerminals = GetTakeoffForbitAngle(mainDuct, sizematchTerminals, out forbitTakeoffTerminals);
                IList<Duct> segDucts;
                // Splits the main at the selected groups in map order. segDucts receives the first
                // piece of each split plus the remaining tail, or only the unsplit main when no
                // group was selected.
                int veritype = VerticalConnTerminal(mainDuct, takeOffTerminals, transPoint, terminalConnType, alignType, out segDucts);
                // Removes from the groups, in place, every terminal the previous step examined,
                // including the ones it did not select, and drops groups left empty. What remains
                // is for the per-segment stage.
                IDictionary<double, List<FamilyInstance>> groupTerminals = NoHorConnTerminal(sizematchTerminals, forbitTakeoffTerminals);
                IList<FamilyInstance> unallocateTerminals;
                // Each remaining terminal goes to the first segment in segDucts order whose span
                // contains it away from the segment ends and whose direction test it passes.
                // Terminals that match no segment are not connected in this call.
                IDictionary<Duct, List<FamilyInstance>> noTryTaskTerminals = NoHorDucGtTerminal(segDucts, groupTerminals, transPoint, out unallocateTerminals);
                //尝试性风管连接风口
                HYDuctConnect hyductConnect = new HYDuctConnect();
                Duct divideDuct = null;
                List<FamilyInstance> divideInstance = null;
                int tryCount = 0;
                // DuctConnectAirTerminalByRectangleN reports one boolean per segment, so either
                // all of a segment's terminals are counted or none are. divideDuct is passed by
                // ref and may be replaced by the routine; the loop does not read it afterwards.
                foreach (var item in noTryTaskTerminals)
                {
                    divideDuct = item.Key;
                    divideInstance = item.Value;
                    if (hyductConnect.DuctConnectAirTerminalByRectangleN(ref divideDuct, divideInstance.ToList<Element>(), ductConnType, terminalConnType, transPoint, alignType))
                    {
                        tryCount += divideInstance.Count;
                    }
                }
                // taketoffType counts end connections and veritype counts tee and cross
                // connections, with a cross counting 2. tryCount counts the terminals of segments
                // that were joined successfully.
                result = taketoffType + veritype + tryCount;
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// 连接风管两端的风口
        /// </summary>
        private int ConnectEndTerminals(IList<FamilyInstance> terminals, Duct mainDuct, XYZ globalPoint, int terminalConnType, int alignType)
        {
            int count = 0;
            if (mainDuct == null || terminals == null || terminals.Count <= 0)
            {
                return count;
            }

            Revit.HYPiping<Duct> mainHyPiping = new Revit.HYPiping<Duct>(mainDuct);
            Connector startConnector = mainHyPiping.GetCloseConnector(globalPoint, false);
            Connector endConnector = mainHyPiping.GetCloseConnector(globalPoint, true);
            IList<FamilyInstance> groupTerminals;
            IList<FamilyInstance> endTerminals;
            bool allHandled;
            // CheckProjectionInExtDuct looks only beyond endConnector, in the direction of its
            // BasisZ. Ties within 0.001 ft all join the group.
            if (CheckProjectionInExtDuct(terminals, startConnector, endConnector, out groupTerminals))
            {
                count = TakeoffConnTerminalByTakeoff(groupTerminals, mainDuct, terminalConnType, alignType, out allHandled);
                if (allHandled)
                {
                    foreach (FamilyInstance item in groupTerminals)
                    {
                        terminals.Remove(item);
                    }
                }
            }
            else if (FindClosestTerminalsToEnds(terminals, mainDuct, startConnector, endConnector, out groupTerminals, out endTerminals))
            {
                if (groupTerminals != null && groupTerminals.Count > 0)
                {
                    count = TakeoffConnTerminalByTakeoff(groupTerminals, mainDuct, terminalConnType, alignType, out allHandled);
                    if (allHandled)
                    {
                        foreach (FamilyInstance item in groupTerminals)
                        {
                            terminals.Remove(item);
                        }
                    }
                }
                else if (endTerminals != null && endTerminals.Count > 0)
                {
                    count = TakeoffConnTerminalByTakeoff(endTerminals, mainDuct, terminalConnType, alignType, out allHandled);
                    if (allHandled)
                    {
                        foreach (FamilyInstance item in endTerminals)
                        {
                            terminals.Remove(item);
                        }
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// 查找距离风管起点和终点最近的风口
        /// </summary>
        private bool FindClosestTerminalsToEnds(IList<FamilyInstance> terminals, Duct mainDuct, Connector startConnector, Connector endConnector, out IList<FamilyInstance> startTerminals, out IList<FamilyInstance> endTerminals)
        {
            startTerminals = new List<FamilyInstance>();
            endTerminals = new List<FamilyInstance>();
            XYZ terminalPoint = null;
            // The search radius starts at the main duct's width or diameter. Only terminals whose
            // projected distance is below this value, or exactly equal to it, are
            // collected.
            double minDistance = HYRevitTools.GetDuctWidthorDiameter(mainDuct);
            double distance = 0d;
            HYLine mainLine = new HYLine(startConnector.Origin, endConnector.Origin);
            mainLine.MakeUnBound();
            foreach (FamilyInstance item in terminals)
            {
                terminalPoint = (item.Location as LocationPoint).Point;
                // Projection distances are in Revit feet, the same unit as the duct width.
                distance = mainLine.GetProject(terminalPoint).DistanceTo(startConnector.Origin);
                if (distance < minDistance)
                {
                    minDistance = distance;
                    startTerminals.Clear();
                    startTerminals.Add(item);
                }
                else if (distance == minDistance)
                {
                    startTerminals.Add(item);
                }
            }
            foreach (FamilyInstance item in terminals)
            {
                terminalPoint = (item.Location as LocationPoint).Point;
                distance = mainLine.GetProject(terminalPoint).DistanceTo(endConnector.Origin);
                if (distance < minDistance)
                {
                    minDistance = distance;
                    endTerminals.Clear();
                    endTerminals.Add(item);
                }
                else if (distance == minDistance)
                {
                    endTerminals.Add(item);
                }
            }
            // True when either list is non-empty. ConnectEndTerminals uses the start list first
            // and looks at the end list only when the start list is empty.
            return startTerminals.Count > 0 || endTerminals.Count > 0;
        }

        /// <summary>
        /// 通过直接对接批量连接风口
        /// </summary>
        public int BatchConnTerminalByJoint(Duct duct, IList<FamilyInstance> terminals, int terminalConnType, int alignType)
        {
            int succCount = 0;
            try
            {
                HYDuctConnect hyductConnect = new HYDuctConnect();
                foreach (FamilyInstance terminal in terminals)
                {
                    Connector terminalConnector = HYRevitTools.GetElementConnector(Domain.DomainHvac, terminal);
                    if (terminalConnector == null || terminalConnector.IsConnected)
                    {
                        continue;
                    }
                    int forbitAngle = -1;
                    if (string.IsNullOrEmpty(hyductConnect.CheckTerminalBeCovered(duct, terminal, ref forbitAngle, true))
                        && ConnectCoveredTerminalByJoint(duct, terminal, forbitAngle, terminalConnType, alignType))
                    {
                        succCount++;
                    }
                }
            }
            catch (Exception)
            {
                succCount = 0;
            }
            return succCount;
        }

        /// <summary>
        /// Code 22 goes to DirectSideConnectTerminal, code 33 goes to the four-argument
        /// DirectConnectTerminal, and any other code returns false. DirectConnectTerminal rethrows
        /// its exceptions after rolling back its own subtransaction, and the catch here turns them
        /// into false.
        /// </summary>
        public bool ConnectCoveredTerminalByJoint(Duct duct, FamilyInstance terminal, int connType, int terminalConnType, int alignType)
        {
            if (duct == null || terminal == null)
            {
                return false;
            }
            bool result = false;
            string connMsg = string.Empty;
            bool defaultFix = terminalConnType == 1;
            try
            {
                switch (connType)
                {
                    case 22:
                        result = DirectSideConnectTerminal(duct, terminal, connType, alignType, ref connMsg, defaultFix);
                        break;

                    case 33:
                        result = DirectConnectTerminal(duct, terminal, ref connMsg, defaultFix);
                        break;
                }
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Flattens every group into one pool and offers the pool to the segments in order. A
        /// terminal is claimed by the first segment for which both Extinsionrojecttion and
        /// IsTerminalInDuct are true, and it then leaves the pool. A terminal that fails
        /// IsTerminalInDuct is appended to unallocateInstances for each segment it fails, so one
        /// terminal can appear there several times. Returns null when either input is null.
        /// </summary>
        private IDictionary<Duct, List<FamilyInstance>> NoHorDucGtTerminal(IList<Duct> mainDucts, IDictionary<double, List<FamilyInstance>> aInstances, XYZ globalPoint, out IList<FamilyInstance> unallocateInstances)
        {
            unallocateInstances = new List<FamilyInstance>();
            if (mainDucts == null || aInstances == null)
            {
                return null;
            }
            //1.结果集合
            IDictionary<Duct, List<FamilyInstance>> result = new Dictionary<Duct, List<FamilyInstance>>();
            List<FamilyInstance> montageInstances = null;
            List<FamilyInstance> restrictInstances = new List<FamilyInstance>();
            //2.总的Terminal集合
            foreach (var item in aInstances)
            {
                restrictInstances.AddRange(item.Value);
            }
            bool isInDuct = false;
            foreach (var item in mainDucts)
            {
                montageInstances = new List<FamilyInstance>();
                foreach (var inItem in restrictInstances)
                {
                    // Both tests are evaluated for every pair, because & does not short-circuit. A
                    // terminal inside the span that fails the direction test is neither claimed
                    // nor listed, and it stays in the pool for later segments.
                    bool projectRes = Extinsionrojecttion(item, inItem, globalPoint);
                    isInDuct = IsTerminalInDuct(item, inItem);
                    if (projectRes & isInDuct)
                    {
                        montageInstances.Add(inItem);
                    }
                    else if (!isInDuct)
                    {
                        unallocateInstances.Add(inItem);
                    }
                }
                // The pool is only cleaned when this segment claimed something. Terminals
                // outside this segment stay in it for the later segments.
                if (montageInstances.Count > 0)
                {
                    result.Add(item, montageInstances);
                    foreach (var inItem in montageInstances)
                    {
                        restrictInstances.Remove(inItem);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 判断Terminal是否在风管投影范围内
        /// </summary>
        private bool Extinsionrojecttion(Duct duct, FamilyInstance terminal, XYZ globalPoint)
        {
            if (duct == null || terminal == null)
            {
                return false;
            }
            Revit.HYPiping<Duct> hyDuctPiping = new Revit.HYPiping<Duct>(duct);
            Connector startConnector = hyDuctPiping.GetCloseConnector(globalPoint, false);
            Connector endConnector = hyDuctPiping.GetCloseConnector(globalPoint, true);
            HYLine line = new HYLine(startConnector.Origin, endConnector.Origin);
            line.MakeUnBound();
            XYZ terminalP = (terminal.Location as LocationPoint).Point;

            XYZ offsetVec = line.GetProject(terminalP).Subtract(startConnector.Origin).Normalize();
            //通过向量的方向判断是否在投影范围内
            if (offsetVec.IsAlmostEqualTo(new XYZ(0, 0, 0)))
            {
                return false;
            }

            if (offsetVec.IsAlmostEqualTo(startConnector.CoordinateSystem.BasisZ.Normalize()))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 判断Terminal是否在风管几何模型范围内
        /// </summary>
        private bool IsTerminalInDuct(Duct duct, FamilyInstance terminal)
        {
            if (duct == null || terminal == null)
            {
                return false;
            }

            Revit.HYPiping<Duct> hyDuctPiping = new Revit.HYPiping<Duct>(duct);
            HYLine line = new HYLine(hyDuctPiping.StartConnector.Origin, hyDuctPiping.EndConnector.Origin);
            line.MakeUnBound();
            XYZ terminalPoint = (terminal.Location as LocationPoint).Point;

            XYZ projectPoint = line.GetProject(terminalPoint);
            double ductWidth = HYRevitTools.GetDuctWidthorDiameter(hyDuctPiping.Piping);
            double projectDistance = projectPoint.DistanceTo(hyDuctPiping.StartConnector.Origin);
            double ProjectEnd = projectPoint.DistanceTo(hyDuctPiping.EndConnector.Origin);
            if (projectDistance <= ductWidth || ProjectEnd <= ductWidth)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Removes each listed terminal from every group in place, which also changes the lists
        /// held in the caller's dictionary. It then copies the non-empty groups, with their
        /// original keys, into a new dictionary. Returns null when either argument is null.
        /// </summary>
        private IDictionary<double, List<FamilyInstance>> NoHorConnTerminal(IDictionary<double, List<FamilyInstance>> groupTerminals, IList<FamilyInstance> unallocateTerminals)
        {
            IDictionary<double, List<FamilyInstance>> result = new Dictionary<double, List<FamilyInstance>>();
            if (groupTerminals == null || unallocateTerminals == null)
            {
                return null;
            }

            foreach (var instance in unallocateTerminals)
            {
                foreach (var item in groupTerminals)
                {
                    // List.Remove drops only the first occurrence and does nothing when the
                    // terminal is absent from a group.
                    item.Value.Remove(instance);
                }
            }

            foreach (var item in groupTerminals)
            {
                if (item.Value.Count > 0)
                {
                    result.Add(item.Key, item.Value);
                }
            }

            return result;
        }

        /// <summary>
        /// Walks the selected groups in the map's enumeration order and splits the current tail
        /// segment at each one. A single entry is connected with a tee by
        /// ConnectCoveredTerminalByTee. Two entries are connected with a cross by
        /// ConnectTerminalsInAngle, but only when both codes are 22; other entry shapes are
        /// skipped. On success, the first piece goes to segDucts and the second becomes the next
        /// segment to split. Example: groups at 3 ft and 8 ft with one terminal each give pieces
        /// A|B, then C|D from B, so segDucts = [A, C, D] and the return is 2.
        /// </summary>
        private int VerticalConnTerminal(Duct mainDuct, IDictionary<double, Dictionary<FamilyInstance, int>> needRotateTerminals, XYZ globalPoint, int terminalConnType, int alignType, out IList<Duct> segDucts)
        {
            int result = 0;
            segDucts = new List<Duct>();
            if (mainDuct == null)
            {
                return result;
            }

            // With no selected groups, the whole main is the only segment, so the later stage
            // still gets a duct to work on.
            if (needRotateTerminals == null || needRotateTerminals.Count <= 0)
            {
                segDucts.Add(mainDuct);
                return result;
            }

            string connMSG = string.Empty;
            FamilyInstance takeOffTerminal = null;
            int forbitAngle = -1;
            //顶部分段开始三通的风管
            Duct segmentDuct = mainDuct;
            bool defaultFix = terminalConnType == 1;
            Dictionary<FamilyInstance, int> terminals = new Dictionary<FamilyInstance, int>();
            IList<Duct> resultDucts;
            foreach (var item in needRotateTerminals)
            {
                terminals = item.Value;
                switch (terminals.Count)
                {
                    case 1:
                        foreach (var inTerminal in terminals)
                        {
                            takeOffTerminal = inTerminal.Key;
                            forbitAngle = inTerminal.Value;
                            resultDucts = ConnectCoveredTerminalByTee(segmentDuct, takeOffTerminal, globalPoint, forbitAngle, ref connMSG, alignType, defaultFix);
                            // A usable result holds at least the two split pieces. Index 0 is the
                            // piece OrderSplitDucts put first relative to globalPoint, and index 1
                            // is the other. A failed or rolled-back attempt leaves segmentDuct
                            // unchanged, so the next group splits the same duct.
                            if (resultDucts != null && resultDucts.Count > 1)
                            {
                                segmentDuct = resultDucts[1];
                                segDucts.Add(resultDucts[0]);
                                result++;
                            }
                        }
                        break;

                    case 2:
                        int[] forbitAngles = terminals.Values.ToArray();
                        // A pair that mixes codes 33 and 22 is skipped, and neither of its
                        // terminals is connected here. A successful cross connects both terminals,
                        // so the count rises by 2.
                        if (forbitAngles.Length == 2 && forbitAngles[0] == forbitAngles[1] && forbitAngles[0] == 22)
                        {
                            FamilyInstance[] tTerminals = terminals.Keys.ToArray();
                            resultDucts = ConnectTerminalsInAngle(segmentDuct, tTerminals[0], tTerminals[1], globalPoint, alignType, defaultFix);
                            if (resultDucts != null && resultDucts.Count > 1)
                            {
                                segmentDuct = resultDucts[1];
                                segDucts.Add(resultDucts[0]);
                                result = result + 2;
                            }
                        }
                        break;
                }
            }
            // The last tail segment is appended unless it is already listed. When no split
            // succeeded, the tail is mainDuct itself.
            if (!segDucts.Contains(segmentDuct))
            {
                segDucts.Add(segmentDuct);
            }
            return result;
        }

        /// <summary>
        /// Copies the main's ReferenceLevel onto the new duct unless IsRiserDuct reports the new
        /// duct as a riser; a riser keeps the level it was created with.
        /// </summary>
        private void TransferDuctLevelParameber(Duct durtHoseValue, Duct tartetAssignmentValue)
        {
            if (!HYRevitTools.IsRiserDuct(durtHoseValue))
            {
                durtHoseValue.ReferenceLevel = tartetAssignmentValue.ReferenceLevel;
            }
        }

        /// <summary>
        /// 用四通连接主风管两侧的两个风口
        /// </summary>
        private IList<Duct> ConnectTerminalsInAngle(Duct xMainDuct, FamilyInstance xTerminalOne, FamilyInstance xTerminalTwo, XYZ transPoint, int alignType, bool isFix)
        {
            IList<Duct> resultDucts = new List<Duct>();
            SubTransaction subt = null;
            try
            {
                //开启子事务
                Document doc = xMainDuct.Document;
                subt = new SubTransaction(doc);
                subt.Start();
                AlignTerminalCenterByDuctP(xMainDuct, xTerminalOne, alignType);
                AlignTerminalCenterByDuctP(xMainDuct, xTerminalTwo, alignType);
                Duct tempOneDuct = ReorganizedTakeOftDuct(xMainDuct, xTerminalOne, isFix);
                Duct tempTwoDuct = ReorganizedTakeOftDuct(xMainDuct, xTerminalTwo, isFix);
                Revit.HYPiping<Duct> mainHyPiping = new Revit.HYPiping<Duct>(xMainDuct);
                // The shape name is read before the split. Values other than string-table entries
                // 190 and 7412 throw below, and the catch absorbs the exception so that finally
                // rolls the subtransaction back.
                string connectorName = HYRevitTools.GetConnectorSharpName(mainHyPiping.StartConnector.Connector);
                Revit.HYPiping<Duct> branchPiping = new Revit.HYPiping<Duct>(tempOneDuct);
                // Only the first stub sets the split point; the second stub's position is not
                // consulted.
                XYZ Origin = GetOffsetProjection(mainHyPiping, branchPiping, false);
                if (Origin == null)
                {
                    throw new Exception(StringTable.GetString(13478));
                }

                IList<Duct> separatedDucts = mainHyPiping.Separate(Origin);
                // OrderSplitDucts decides which piece comes first relative to transPoint, and
                // VerticalConnTerminal keeps splitting the piece at index 1.
                separatedDucts = OrderSplitDucts(separatedDucts, transPoint);
                doc.Regenerate();
                //1.包含：mainduct,leftduct,rightduct,extduct
                List<Duct> mainDucts = new List<Duct>();
                //2.分支集合
                IList<XYZ> mainPoints = new List<XYZ>();
                mainDucts.AddRange(separatedDucts);
                mainDucts.Add(tempOneDuct);
                mainDucts.Add(tempTwoDuct);
                // Each pick point is the midpoint between a duct's two curve endpoints. The order
                // matches mainDucts: first split piece, second split piece, first stub, second
                // stub.
                mainPoints.Add((HYRevitTools.GetElementCurve(separatedDucts[0], 0) + HYRevitTools.GetElementCurve(separatedDucts[0], 1)) / 2);
                mainPoints.Add((HYRevitTools.GetElementCurve(separatedDucts[1], 0) + HYRevitTools.GetElementCurve(separatedDucts[1], 1)) / 2);
                mainPoints.Add((HYRevitTools.GetElementCurve(tempOneDuct, 0) + HYRevitTools.GetElementCurve(tempOneDuct, 1)) / 2);
                mainPoints.Add((HYRevitTools.GetElementCurve(tempTwoDuct, 0) + HYRevitTools.GetElementCurve(tempTwoDuct, 1)) / 2);

                List<string> selectedFittings = new List<string>();
                string result = string.Empty;
                if (connectorName == StringTable.GetString(190))
                {
                    var jManageR = new ConnectDuctManage();
                    selectedFittings = jManageR.GetRoundAngleCrossNames();
                    new ConnectDuctsByFitting().IsConnecteddByCross(mainDucts, mainPoints, selectedFittings, ref result);
                }
                else if (connectorName == StringTable.GetString(7412))
                {
                    selectedFittings.Add(StringTable.GetString(7660));
                    selectedFittings.Add(StringTable.GetString(7684));
                    selectedFittings.Add(StringTable.GetString(7710));
                    HYDuctConnect hyDuctConnect = new HYDuctConnect();
                    hyDuctConnect.NewCrossFitting(mainDucts, mainPoints, selectedFittings, ref result);
                }
                else
                {
                    throw new Exception(StringTable.GetString(6376));
                }
                if (string.IsNullOrEmpty(result))
                {
                    resultDucts.Add(separatedDucts[0]);
                    resultDucts.Add(separatedDucts[1]);
                }
                doc.Regenerate();
                subt.Commit();
            }
            catch (Exception e)
            {
                var msg = e.Message;
            }
            finally
            {
                //1.检查是否开始事务
                TransactionStatus stStatus = subt.GetStatus();
                if (subt != null && TransactionStatus.Committed != stStatus)
                {
                    //3.回滚
                    subt.RollBack();
                }
            }
            return resultDucts;
        }

        /// <summary>
        /// 查找避让Terminal
        /// </summary>
        private IDictionary<double, Dictionary<FamilyInstance, int>> GetTakeoffForbitAngle(Duct mainDuct, IDictionary<double, List<FamilyInstance>> terminals, out IList<FamilyInstance> matchTOTerminals)
        {
            matchTOTerminals = new List<FamilyInstance>();
            if (mainDuct == null || terminals == null)
            {
                return null;
            }

            IDictionary<double, Dictionary<FamilyInstance, int>> result =
                new Dictionary<double, Dictionary<FamilyInstance, int>>();
            HYDuctConnect hyductConnect = new HYDuctConnect();
            string connMsg = string.Empty;
            int forbitAngle = 0;
            Connector connector = null;
            FamilyInstance instance = null;
            foreach (var item in terminals)
            {
                Dictionary<FamilyInstance, int> dForbitTerminal = new Dictionary<FamilyInstance, int>();
                foreach (var inItem in item.Value)
                {
                    connMsg = hyductConnect.CheckTerminalBeCovered(mainDuct, inItem, ref forbitAngle, false);
                    // Only the first clean code-33 terminal enters the group's entry. Later ones
                    // are listed in matchTOTerminals only, so they are removed from the groups and
                    // not connected in this call.
                    if (forbitAngle == 33 && string.IsNullOrEmpty(connMsg))
                    {
                        if (dForbitTerminal.Count > 0)
                        {
                            matchTOTerminals.Add(inItem);
                        }
                        else
                        {
                            //第一个size match Terminal
                            dForbitTerminal.Add(inItem, forbitAngle);
                            matchTOTerminals.Add(inItem);
                        }
                    }
                    else if (forbitAngle == 22 && string.IsNullOrEmpty(connMsg))
                    {
                        if (dForbitTerminal.Count > 0)
                        {
                            instance = dForbitTerminal.First().Key;
                            Connector firstConnector = HYRevitTools.GetElementConnector(Domain.DomainHvac, instance);
                            connector = HYRevitTools.GetElementConnector(Domain.DomainHvac, inItem);
                            // The negated BasisZ test accepts only connectors whose directions are
                            // opposite, as with two terminals on either side of the main.
                            if (firstConnector.CoordinateSystem.BasisZ.IsAlmostEqualTo(connector.CoordinateSystem.BasisZ * -1))
                            {
                                dForbitTerminal.Add(inItem, forbitAngle);
                                matchTOTerminals.Add(inItem);
                                // break ends only this group's scan. Terminals after it are
                                // neither selected nor listed, so they stay in the groups for the
                                // per-segment stage.
                                break;
                            }
                            matchTOTerminals.Add(inItem);
                        }
                        else
                        {
                            dForbitTerminal.Add(inItem, forbitAngle);
                            matchTOTerminals.Add(inItem);
                        }
                    }
                }
                if (dForbitTerminal.Count > 0)
                {
                    result.Add(item.Key, dForbitTerminal);
                }
            }

            return result;
        }

        /// <summary>
        /// 将投影位置相同的风口分组
        /// </summary>
        private IDictionary<double, List<FamilyInstance>> TerminalBySizeGroup(Duct mainDuct, IList<FamilyInstance> terminals, XYZ globalPoint)
        {
            if (mainDuct == null || terminals == null)
            {
                return null;
            }

            IDictionary<double, List<FamilyInstance>> result = new Dictionary<double, List<FamilyInstance>>();
            Revit.HYPiping<Duct> hyDuctPiping = new Revit.HYPiping<Duct>(mainDuct);
            Connector startConnector = hyDuctPiping.GetCloseConnector(globalPoint, false);
            Connector endConnector = hyDuctPiping.GetCloseConnector(globalPoint, true);
            if (startConnector == null || endConnector == null)
            {
                return null;
            }
            XYZ fInstanceTrans = null;
            XYZ sInstanceTrans = null;
            XYZ vectorOrigin = null;
            var agree = 0.0;
            var acc = 0.0;
            Connector tempInstanceC = null;
            IList<FamilyInstance> vistorFamilyInstance = new List<FamilyInstance>();
            Revit.HYLine segHoriDuct = new Revit.HYLine(hyDuctPiping.StartConnector.Origin, hyDuctPiping.EndConnector.Origin);
            segHoriDuct.MakeUnBound();
            var fiarr = terminals.ToArray();
            bool circumJudge = true;
            // Rectangular mains use the terminal connector width, or diameter, as the grouping
            // tolerance. Round mains read it from a family parameter, or use 0 if the parameter is
            // missing. Because it is compared with the gap between centres, it acts as a half-size
            // allowance.
            if (startConnector.Shape == ConnectorProfileType.Rectangular)
            {
                circumJudge = true;
            }
            else if (startConnector.Shape == ConnectorProfileType.Round)
            {
                circumJudge = false;
            }

            for (int i = 0; i < fiarr.Length; i++)
            {
                if (vistorFamilyInstance.Contains(fiarr[i]))
                {
                    continue;
                }
                List<FamilyInstance> tempInstance = new List<FamilyInstance>();
                tempInstanceC = HYRevitTools.GetElementConnector(Domain.DomainHvac, fiarr[i]);

                double halfContainSize = 0;
                if (circumJudge)
                {
                    // For a round terminal connector the tolerance is its diameter; otherwise it
                    // is the connector's width.
                    halfContainSize = tempInstanceC.Shape == ConnectorProfileType.Round ? tempInstanceC.Radius * 2 : tempInstanceC.Width;
                }
                else
                {
                    Parameter param = fiarr[i].GetParameter(StringTable.GetString(13504));
                    if (param != null)
                    {
                        halfContainSize = param.AsDouble();
                    }
                }

                vectorOrigin = (fiarr[i].Location as LocationPoint).Point;
                fInstanceTrans = segHoriDuct.GetProject(vectorOrigin);

                agree = fInstanceTrans.DistanceTo(startConnector.Origin);
                for (int j = i + 1; j < fiarr.Length; j++)
                {
                    vectorOrigin = (fiarr[j].Location as LocationPoint).Point;
                    sInstanceTrans = segHoriDuct.GetProject(vectorOrigin);

                    acc = sInstanceTrans.DistanceTo(fInstanceTrans);
                    // The 0.0001 test catches coinciding projections even when the tolerance is 0,
                    // as it is for a round main whose terminal lacks the parameter.
                    if (!vistorFamilyInstance.Contains(fiarr[j]) && (fInstanceTrans.IsAlmostEqualTo(sInstanceTrans, 0.0001) || acc < halfContainSize))
                    {
                        tempInstance.Add(fiarr[j]);
                        vistorFamilyInstance.Add(fiarr[j]);
                    }
                }
                //最后添加第一个元素
                tempInstance.Add(fiarr[i]);
                result.Add(agree, tempInstance);
            }
            // Rebuilds the dictionary from the key-sorted sequence so that later stages meet the
            // groups nearest transPoint first. The split loop in VerticalConnTerminal always
            // continues on the second piece, so it depends on this order.
            result = result.OrderBy(X => X.Key).ToDictionary(P => P.Key, Q => Q.Value);
            return result;
        }

        /// <summary>
        /// Sorts the terminals into clean code 33, clean code 22 and flagged code 33; terminals
        /// with other codes are dropped. The first non-empty list in that order decides the
        /// connection, because a dictionary with no removals enumerates in insertion order. One
        /// terminal is joined by an elbow. Two terminals are joined together by a tee, unless for
        /// code 33 exactly one of them passes CheckLocation, in which case that one is joined
        /// alone. Three or more leave everything unconnected and set allHandled false; in every
        /// other case, including no filled list, allHandled stays true.
        /// </summary>
        private int TakeoffConnTerminalByTakeoff(IList<FamilyInstance> terminals, Duct mainDuct, int terminalConnType, int alignType, out bool allHandled)
        {
            int count = 0;
            allHandled = true;
            if (terminals == null || terminals.Count <= 0)
            {
                return count;
            }

            int forbitAngle = -1;
            string connMsg = string.Empty;
            List<FamilyInstance> coverTerminals = new List<FamilyInstance>();
            List<FamilyInstance> leftOrderTerminals = new List<FamilyInstance>();
            List<FamilyInstance> rightOrderTerminals = new List<FamilyInstance>();
            IDictionary<List<FamilyInstance>, int> cTerminals = new Dictionary<List<FamilyInstance>, int>();
            HYDuctConnect hyductConnect = new HYDuctConnect();
            foreach (var item in terminals)
            {
                connMsg = hyductConnect.CheckTerminalBeCovered(mainDuct, item, ref forbitAngle, false);
                if (forbitAngle == 22 && string.IsNullOrEmpty(connMsg))
                {
                    rightOrderTerminals.Add(item);
                }
                else if (forbitAngle == 33 && string.IsNullOrEmpty(connMsg))
                {
                    leftOrderTerminals.Add(item);
                }
                else if (forbitAngle == 33 && !string.IsNullOrEmpty(connMsg))
                {
                    coverTerminals.Add(item);
                }
            }
            if (leftOrderTerminals.Count > 0)
            {
                cTerminals.Add(leftOrderTerminals, 33);
            }
            if (rightOrderTerminals.Count > 0)
            {
                cTerminals.Add(rightOrderTerminals, 22);
            }
            if (coverTerminals.Count > 0)
            {
                cTerminals.Add(coverTerminals, 33);
            }

            if (cTerminals.Count <= 0)
            {
                return count;
            }
            var groupedTerminals = cTerminals.First().Key;
            forbitAngle = cTerminals.First().Value;
            switch (groupedTerminals.Count)
            {
                case 1:
                    count = DirectSideConnectStandAloneTerminalNew(mainDuct, groupedTerminals.First(), terminalConnType, alignType);
                    break;

                case 2:
                    FamilyInstance[] inTwoterminals = groupedTerminals.ToArray();
                    Revit.HYPiping<Duct> hyPipedMain = new Revit.HYPiping<Duct>(mainDuct);
                    // With includeDis false, CheckLocation is true only for a vertical terminal
                    // offset more than 1.5 × half the width sideways and 1.5 × half the height
                    // vertically. For sideways terminals it is always false, so a pair of those
                    // always goes to the tee branch.
                    if (forbitAngle == 33 && CheckLocation(hyPipedMain, inTwoterminals[0], false, true, 1.5f) && !CheckLocation(hyPipedMain, inTwoterminals[1], false, true, 1.5f))
                    {
                        count = DirectSideConnectStandAloneTerminalNew(mainDuct, inTwoterminals[0], terminalConnType, alignType);
                    }
                    else if (forbitAngle == 33 && !CheckLocation(hyPipedMain, inTwoterminals[0], false, true, 1.5f) && CheckLocation(hyPipedMain, inTwoterminals[1], false, true, 1.5f))
                    {
                        count = DirectSideConnectStandAloneTerminalNew(mainDuct, inTwoterminals[1], terminalConnType, alignType);
                    }
                    else
                    {
                        count = CrossConnectTerminalInPipeDirection(mainDuct, inTwoterminals[0], inTwoterminals[1], forbitAngle, terminalConnType, alignType);
                    }
                    break;

                default:
                    allHandled = false;
                    break;
            }

            return count;
        }

        /// <summary>
        /// 判断风口是否是竖直的
        /// </summary>
        private bool IsVerticalTerminal(FamilyInstance instance)
        {
            if (instance == null)
            {
                return false;
            }

            XYZ basisZ = HYRevitTools.GetElementConnector(Domain.DomainHvac, instance).CoordinateSystem.BasisZ;
            if (basisZ.X == 0 && basisZ.Y == 0 && basisZ.Z != 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 判断风口是否在水平面上
        /// </summary>
        private bool IsHorizontalTerminal(FamilyInstance terminal)
        {
            if (terminal == null)
            {
                return false;
            }

            if (HYRevitTools.GetElementConnector(Domain.DomainHvac, terminal).CoordinateSystem.BasisZ.Z == 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 用三通连接风管同一位置上的两个风口
        /// </summary>
        private int CrossConnectTerminalInPipeDirection(Duct xMainDuct, FamilyInstance xTerminalOne, FamilyInstance xTerminalTwo, int xForbitAngle, int terminalConnType, int alignType)
        {
            int result = 0;
            SubTransaction st = null;
            try
            {
                Document doc = xMainDuct.Document;
                Revit.HYPiping<Duct> mainHyPiping = new Revit.HYPiping<Duct>(xMainDuct);
                ConnectDuctsByFitting connectDucts = new ConnectDuctsByFitting();
                st = new SubTransaction(doc);
                st.Start();
                string connectorName = HYRevitTools.GetConnectorSharpName(mainHyPiping.StartConnector.Connector);
                IList<Duct> ducts = null;
                IList<XYZ> points = null;
                bool beFlex = terminalConnType == 1;
                Duct ductOne = null;
                Duct ductTwo = null;
                if (xForbitAngle == 22)
                {
                    AlignTerminalCenterByDuctP(xMainDuct, xTerminalOne, alignType);
                    AlignTerminalCenterByDuctP(xMainDuct, xTerminalTwo, alignType);
                    ductOne = ReorganizedTakeOftDuct(xMainDuct, xTerminalOne, beFlex);
                    ductTwo = ReorganizedTakeOftDuct(xMainDuct, xTerminalTwo, beFlex);
                }
                else if (xForbitAngle == 33)
                {
                    ductOne = CreateOffsetTerminalDuct(xMainDuct, xTerminalOne, beFlex);
                    ductTwo = CreateOffsetTerminalDuct(xMainDuct, xTerminalTwo, beFlex);
                    UnionSetAlignType(xMainDuct, ductOne, alignType);
                    UnionSetAlignType(xMainDuct, ductTwo, alignType);
                }
                else
                {
                    return result;
                }
                // A missing branch duct returns 0 from inside the try. finally then rolls back
                // everything made so far, including the terminal moves for code 22.
                if (ductOne == null || ductTwo == null)
                {
                    return result;
                }

                List<string> selectedFittings = new List<string>();
                ducts = new List<Duct>();
                points = new List<XYZ>();
                string msg = string.Empty;
                if (connectorName == StringTable.GetString(190))
                {
                    ducts.Add(xMainDuct);
                    points.Add((HYRevitTools.GetElementCurve(xMainDuct, 0) + HYRevitTools.GetElementCurve(xMainDuct, 1)) / 2);
                    ducts.Add(ductOne);
                    points.Add((HYRevitTools.GetElementCurve(ductOne, 0) + HYRevitTools.GetElementCurve(ductOne, 1)) / 2);
                    ducts.Add(ductTwo);
                    points.Add((HYRevitTools.GetElementCurve(ductTwo, 0) + HYRevitTools.GetElementCurve(ductTwo, 1)) / 2);
                    ConnectDuctManage jManage = new ConnectDuctManage();
                    selectedFittings = jManage.GetYShapeTeeNames();
                    if (connectDucts.IsConnecteddByYShapeTee(ducts, points, selectedFittings, ref msg))
                    {
                        result = 2;
                    }
                }
                else if (connectorName == StringTable.GetString(7412))
                {
                    ducts.Add(ductOne);
                    points.Add((HYRevitTools.GetElementCurve(ductOne, 0) + HYRevitTools.GetElementCurve(ductOne, 1)) / 2);
                    ducts.Add(ductTwo);
                    points.Add((HYRevitTools.GetElementCurve(ductTwo, 0) + HYRevitTools.GetElementCurve(ductTwo, 1)) / 2);
                    ducts.Add(xMainDuct);
                    points.Add((HYRevitTools.GetElementCurve(xMainDuct, 0) + HYRevitTools.GetElementCurve(xMainDuct, 1)) / 2);
                    selectedFittings.Add(StringTable.GetString(6302));
                    selectedFittings.Add(StringTable.GetString(6326));
                    selectedFittings.Add(StringTable.GetString(6352));
                    HYDuctConnect hyductConnect = new HYDuctConnect();
                    result = hyductConnect.NewTeeFittingT(ducts, points, selectedFittings, ref msg) == null ? 0 : 2;
                }
                else
                {
                    throw new Exception(StringTable.GetString(6376));
                }
                doc.Regenerate();
                st.Commit();
            }
            catch (Exception)
            {
            }
            finally
            {
                //1.检查是否开始事务
                TransactionStatus stStatus = st.GetStatus();
                if (st != null && TransactionStatus.Committed != stStatus)
                {
                    //3.回滚
                    st.RollBack();
                }
            }
            return result;
        }

        /// <summary>
        /// 为偏移的风口创建水平支管并用弯头连接
        /// </summary>
        private Duct CreateOffsetTerminalDuct(Duct mainDuct, FamilyInstance terminal, bool beFlex)
        {
            Document doc = mainDuct.Document;
            HYRotateFamilyInstance hyRotateFI = new HYRotateFamilyInstance();
            Revit.HYPiping<Duct> mainHyPiping = new Revit.HYPiping<Duct>(mainDuct);
            Connector cTerminal = HYRevitTools.GetElementConnector(Domain.DomainHvac, terminal);
            Revit.HYPiping<Duct> terminalDuctHyPiping = new Revit.HYPiping<Duct>(ReorganizedTakeOftDuct(mainDuct, terminal, beFlex));
            XYZ f_pt = cTerminal.Origin;
            XYZ s_pt = mainHyPiping.StartConnector.Origin;
            XYZ e_pt = mainHyPiping.EndConnector.Origin;
            HYLine line = new HYLine(s_pt, e_pt);
            line.MakeUnBound();
            XYZ projectP = line.GetProject(f_pt);
            XYZ targetP = new XYZ(f_pt.X, f_pt.Y, projectP.Z);
            Duct offsetDuct = HYRevitTools.NewDuct(mainHyPiping.Piping, projectP, targetP);
            doc.Regenerate();
            hyRotateFI.MovePiping(offsetDuct);
            // The horizontal duct takes the terminal connector's size and level, matching the stub
            // it meets at the elbow.
            TransferDuctSetting(cTerminal, offsetDuct, false);
            Revit.HYPiping<Duct> offsetHyPiping = new Revit.HYPiping<Duct>(offsetDuct);
            if (terminalDuctHyPiping.BeRotateDuct(offsetDuct))
            {
                offsetHyPiping.Rotate90();
            }
            ConnectElbowAtPoint(terminalDuctHyPiping, offsetHyPiping, targetP, doc);
            doc.Regenerate();
            hyRotateFI.MovePiping(offsetDuct);
            return offsetDuct;
        }

        /// <summary>
        /// Names the end nearer globalPoint as the start, and on a tie connectors[0] wins. Throws
        /// unless GetConnectorEnd yields exactly two connectors. A null duct returns without
        /// touching the refs, so the caller sees null and returns 0.
        /// </summary>
        private void CheckMainDuctConnectorRelation(Duct mainDuct, XYZ globalPoint, ref Connector startConnector, ref Connector endConnector)
        {
            if (mainDuct == null)
            {
                return;
            }

            List<Connector> connectors = HYRevitTools.GetConnectorEnd(mainDuct);
            if (connectors.Count != 2)
            {
                throw new Exception(StringTable.GetString(13516));
            }
            //判断哪个Connector是起点，哪个是终点
            if (globalPoint.DistanceTo(connectors[0].Origin) <= globalPoint.DistanceTo(connectors[1].Origin))
            {
                startConnector = connectors[0];
                endConnector = connectors[1];
            }
            else
            {
                startConnector = connectors[1];
                endConnector = connectors[0];
            }

            if (startConnector == null || endConnector == null)
            {
                throw new Exception(StringTable.GetString(13540));
            }
        }

        /// <summary>
        /// Keeps terminals that are unconnected and accepted by IsSupportConnect, that face across
        /// the duct, that pass CheckLocation, and whose projection lies on the right side of the
        /// ends. The side rule depends on which ends are already connected. With both ends
        /// connected, the projection must lie strictly between them. With neither connected, any
        /// point from the start inward is accepted, including the start and points past the far
        /// end. With only the start connected, the same applies except the start itself. With only
        /// the end connected, the point must also lie inward of the far end.
        /// </summary>
        private IList<FamilyInstance> InMainDuctTerminal(Duct xMainDuct, IList<FamilyInstance> terminals, Connector xGlobalStart, Connector xGlobalEnd)
        {
            IList<FamilyInstance> result = new List<FamilyInstance>();
            if (xGlobalStart == null || xGlobalEnd == null || terminals == null || terminals.Count <= 0)
            {
                return result;
            }
            XYZ projectedPoint = null;
            Connector xTerminal = null;
            XYZ xyzNormal = null;
            XYZ monolithEnd = null;
            XYZ adjunctNormal = null;
            XYZ targetBasis = null;
            ConnectHelper cHelper = new ConnectHelper();
            HYDuctConnect hyductConnect = new HYDuctConnect();
            Revit.HYPiping<Duct> hyDuctPiping = new Revit.HYPiping<Duct>(xMainDuct);
            int col = -1;
            HYLine hyMainline = new HYLine(xGlobalStart.Origin, xGlobalEnd.Origin);
            hyMainline.MakeUnBound();
            foreach (FamilyInstance terminalF in terminals)
            {
                xTerminal = HYRevitTools.GetElementConnector(Domain.DomainHvac, terminalF);
                // IsSupportConnect compares the terminal connector with the main's start
                // connector. Incompatible terminals are skipped before any geometry test.
                if (xTerminal.IsConnected || !cHelper.IsSupportConnect(xGlobalStart, xTerminal))
                {
                    continue;
                }

                projectedPoint = ((LocationPoint)(terminalF.Location)).Point;
                XYZ xyzTProject = hyMainline.GetProject(projectedPoint);

                xyzNormal = xyzTProject.Subtract(xGlobalStart.Origin).Normalize();
                monolithEnd = xyzTProject.Subtract(xGlobalEnd.Origin).Normalize();
                adjunctNormal = xGlobalStart.CoordinateSystem.BasisZ.Normalize();
                targetBasis = xGlobalEnd.CoordinateSystem.BasisZ.Normalize();
                // adjunctNormal lies along the main axis, so this keeps terminals whose connector
                // faces across the duct. IsPerpendicular allows a dot product of no more than 1e-9
                // either side of zero.
                if (IsPerpendicular(xTerminal.CoordinateSystem.BasisZ.Normalize(), adjunctNormal))
                {
                    bool beLocated;
                    // Terminals with an empty message use includeDis true. A vertical terminal
                    // then needs a vertical gap above 1.5 × half the duct height, and a sideways
                    // one needs a horizontal gap above 1.5 × half the width. Flagged terminals use
                    // includeDis false, which only a vertical terminal offset in both directions
                    // can pass.
                    if (string.IsNullOrEmpty(hyductConnect.CheckTerminalBeCovered(xMainDuct, terminalF, ref col, false)))
                    {
                        beLocated = CheckLocation(hyDuctPiping, terminalF, true, false, 1.5f);
                    }
                    else
                    {
                        beLocated = CheckLocation(hyDuctPiping, terminalF, false, false, 1.5f);
                    }
                    if (!beLocated)
                    {
                        continue;
                    }

                    if (xGlobalStart.IsConnected && xGlobalEnd.IsConnected)
                    {
                        if (xyzNormal.IsAlmostEqualTo(adjunctNormal * -1) && monolithEnd.IsAlmostEqualTo(targetBasis * -1))
                        {
                            result.Add(terminalF);
                        }
                    }
                    else if (!xGlobalStart.IsConnected && !xGlobalEnd.IsConnected)
                    {
                        if (xyzNormal.IsAlmostEqualTo(adjunctNormal * -1) || xyzNormal.IsAlmostEqualTo(new XYZ(0, 0, 0)))
                        {
                            result.Add(terminalF);
                        }
                    }
                    else if (xGlobalStart.IsConnected && !xGlobalEnd.IsConnected)
                    {
                        if (xyzNormal.IsAlmostEqualTo(adjunctNormal * -1))
                        {
                            result.Add(terminalF);
                        }
                    }
                    else if (xyzNormal.IsAlmostEqualTo(adjunctNormal * -1) || xyzNormal.IsAlmostEqualTo(new XYZ(0, 0, 0)))
                    {
                        //开三通必须保证投影至风管最端头才做连接
                        if (monolithEnd.IsAlmostEqualTo(targetBasis * -1))
                        {
                            result.Add(terminalF);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 查找投影在风管延长线上最远的风口
        /// </summary>
        public bool CheckProjectionInExtDuct(IList<FamilyInstance> terminals, Connector startConnector, Connector endConnector, out IList<FamilyInstance> farestTerminals)
        {
            bool res = false;
            farestTerminals = new List<FamilyInstance>();
            if (terminals == null || endConnector == null || terminals.Count <= 0)
            {
                return res;
            }

            XYZ projectedPoint = null;
            //投影最长尺寸
            double dFarestParam = 0;
            HYLine hyMainline = new HYLine(startConnector.Origin, endConnector.Origin);
            hyMainline.MakeUnBound();
            foreach (var item in terminals)
            {
                projectedPoint = ((LocationPoint)(item.Location)).Point;
                XYZ xyzTProject = hyMainline.GetProject(projectedPoint);
                if (xyzTProject.Subtract(endConnector.Origin).Normalize().IsAlmostEqualTo(endConnector.CoordinateSystem.BasisZ.Normalize()))
                {
                    double projectDistance = xyzTProject.DistanceTo(endConnector.Origin);
                    if (projectDistance - dFarestParam > 0.001)
                    {
                        farestTerminals.Clear();
                        farestTerminals.Add(item);
                        dFarestParam = projectDistance;
                    }
                    else if (Math.Abs(projectDistance - dFarestParam) <= 0.001)
                    {
                        farestTerminals.Add(item);
                    }
                }
            }
            return res = farestTerminals.Count > 0 ? true : false;
        }

        /// <summary>
        /// Runs the same search as CheckProjectionInExtDuct with different tolerances. A new
        /// farthest terminal must exceed the current maximum by more than 0.1 ft, and a tie must
        /// lie within 0.001 ft; distances between those bands are ignored. Example: a first
        /// terminal 0.05 ft past the end is neither above 0 + 0.1 nor within 0.001 of 0, so it is
        /// not collected. dHorFar holds the same list object as dfinalFar and only signals whether
        /// any maximum was set.
        /// </summary>
        private IList<FamilyInstance> GetFarestTerminals(IList<FamilyInstance> terminals, Connector startConnector, Connector endConnector)
        {
            IList<FamilyInstance> result = new List<FamilyInstance>();
            if (terminals == null || endConnector == null || terminals.Count <= 0)
            {
                return result;
            }

            XYZ projectedPoint = null;

            //投影最长尺寸
            double dFarestParam = 0;
            Dictionary<double, IList<FamilyInstance>> dHorFar = new Dictionary<double, IList<FamilyInstance>>();
            IList<FamilyInstance> dfinalFar = new List<FamilyInstance>();
            HYLine hyMainline = new HYLine(startConnector.Origin, endConnector.Origin);
            hyMainline.MakeUnBound();

            foreach (var item in terminals)
            {
                projectedPoint = ((LocationPoint)(item.Location)).Point;
                XYZ xyzTProject = hyMainline.GetProject(projectedPoint);
                if (xyzTProject.Subtract(endConnector.Origin).Normalize().IsAlmostEqualTo(endConnector.CoordinateSystem.BasisZ.Normalize()))
                {
                    double projectDistance = xyzTProject.DistanceTo(endConnector.Origin);
                    if (projectDistance - dFarestParam > 0.1)
                    {
                        dHorFar.Clear();
                        dfinalFar.Clear();
                        dFarestParam = projectDistance;
                        dfinalFar.Add(item);
                        dHorFar.Add(dFarestParam, dfinalFar);
                    }
                    else if (Math.Abs(projectDistance - dFarestParam) < 0.001)
                    {
                        dfinalFar.Add(item);
                    }
                }
            }
            if (!dHorFar.IsEmpty())
            {
                result = dfinalFar;
            }
            return result;
        }

        /// <summary>
        /// Connect Terminal By Tee
        /// </summary>
        public IList<Duct> ConnectCoveredTerminalByTee(Duct duct, FamilyInstance terminal, XYZ globalPoint, int connType, ref string connMsg, int alignType = 1, bool beFlex = false)
        {
            connMsg = string.Empty;
            if (duct == null || terminal == null)
            {
                return null;
            }

            IList<Duct> result = new List<Duct>();
            //开启事务
            SubTransaction st = null;
            try
            {
                st = new SubTransaction(duct.Document);
                st.Start();

                if (connType == 33)
                {
                    DirectConnectTerminalFixedIndex(duct, terminal);

                    Duct tempDuct = ReorganizedTakeOftDuct(duct, terminal, beFlex);
                    if (tempDuct == null)
                    {
                        return null;
                    }

                    // true asks BindDuctConnection for the 3D axis crossing, which suits a
                    // terminal that has just been moved onto the main.
                    result = BindDuctConnection(duct, tempDuct, globalPoint, true, ref connMsg);
                }
                else
                {
                    AlignTerminalCenterByDuctP(duct, terminal, alignType);

                    Duct tempDuct = ReorganizedTakeOftDuct(duct, terminal, beFlex);
                    if (tempDuct == null)
                    {
                        return null;
                    }
                    // false makes BindDuctConnection find the crossing on flattened axes, because
                    // this stub may sit at a different height from the main.
                    result = BindDuctConnection(duct, tempDuct, globalPoint, false, ref connMsg);
                }

                st.Commit();
            }
            catch (Exception e)
            {
                connMsg = e.Message;
            }
            finally
            {
                //1.检查是否开始事务
                TransactionStatus stStatus = st.GetStatus();
                if (st != null && TransactionStatus.Committed != stStatus)
                {
                    //3.回滚
                    st.RollBack();
                }
            }
            return result;
        }

        /// <summary>
        /// 水平面上,主要连接水平Terminal
        /// </summary>
        public IList<Duct> ConnectHorTerminal(Duct duct, FamilyInstance terminal, XYZ globalPoint, ref string connMSG, bool beflex = false)
        {
            connMSG = string.Empty;
            IList<Duct> result = new List<Duct>();
            //开启事务
            SubTransaction st = null;
            if (duct == null || terminal == null)
            {
                return result;
            }

            try
            {
                st = new SubTransaction(duct.Document);
                st.Start();
                DirectConnectTerminalFixedIndex(duct, terminal);

                Duct tempDuct = ReorganizedTakeOftDuct(duct, terminal, beflex);
                if (tempDuct == null)
                {
                    return result;
                }
                result = BindDuctConnection(duct, tempDuct, globalPoint, true, ref connMSG);
                st.Commit();
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                //1.检查是否开始事务
                TransactionStatus stStatus = st.GetStatus();
                if (st != null && TransactionStatus.Committed != stStatus)
                {
                    //3.回滚
                    st.RollBack();
                }
            }
            return result;
        }

        /// <summary>
        /// 水平面上，连接水平侧出的Terminal
        /// </summary>
        public IList<Duct> ConnectSideTerminal(Duct duct, FamilyInstance terminal, XYZ globalPoint, int alignType, ref string connMSG, bool beflex = false)
        {
            IList<Duct> result = null;
            connMSG = string.Empty;
            //开启事务
            SubTransaction st = null;
            if (duct == null || terminal == null)
            {
                return result;
            }

            try
            {
                Document doc = duct.Document;
                Connector cTerminal = HYRevitTools.GetElementConnector(Domain.DomainHvac, terminal);

                st = new SubTransaction(doc);
                st.Start();
                if (cTerminal != null && cTerminal.IsConnected)
                {
                    connMSG = StringTable.GetString(7142);
                    return result;
                }

                //创建TempDuct
                Duct tempDuct = ReorganizedTakeOftDuct(duct, terminal, beflex);

                //尺寸对齐
                UnionSetAlignType(duct, tempDuct, alignType);
                result = BindDuctConnection(duct, tempDuct, globalPoint, false, ref connMSG);

                st.Commit();
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                //1.检查是否开始事务
                TransactionStatus stStatus = st.GetStatus();
                if (st != null && TransactionStatus.Committed != stStatus)
                {
                    //3.回滚
                    st.RollBack();
                }
            }
            return result;
        }

        /// <summary>
        /// Splits the main at the branch position and adds a tee there. The split pieces are moved
        /// by MovePiping, ordered by OrderSplitDucts and followed by the stub, and each gets its
        /// curve midpoint as a pick point. Round-named mains use a special tee family when the stub
        /// is a riser, and otherwise a round-angle tee from ConnectDuctManage. Rectangular-named
        /// mains use three family names, with NewTeeFittingHT for risers and NewTeeFittingT
        /// otherwise. The three ducts are returned whatever the tee routine wrote into msg.
        /// </summary>
        private IList<Duct> BindDuctConnection(Duct mainDuct, Duct tempDuct, XYZ globalPoint, bool isDirect, ref string msg)
        {
            if (mainDuct == null || tempDuct == null)
            {
                return null;
            }

            IList<Duct> combiDuct = new List<Duct>();
            try
            {
                Document doc = mainDuct.Document;
                Revit.HYPiping<Duct> mainHyPiping = new Revit.HYPiping<Duct>(mainDuct);
                Revit.HYPiping<Duct> tempHyPiping = new Revit.HYPiping<Duct>(tempDuct);
                HYRotateFamilyInstance hyRotateFI = new HYRotateFamilyInstance();
                ConnectDuctsByFitting connectDucts = new ConnectDuctsByFitting();
                string connectorName = HYRevitTools.GetConnectorSharpName(mainHyPiping.StartConnector.Connector);
                // isDirect true intersects the real 3D axes. false flattens both axes to Z = 0,
                // intersects them and projects the result back onto the 3D main axis, so a stub at
                // another height still lands on the main. A null point throws the message of entry
                // 13478.
                XYZ transPoint = GetOffsetProjection(mainHyPiping, tempHyPiping, isDirect);
                if (transPoint == null)
                {
                    throw new Exception(StringTable.GetString(13478));
                }

                //segment the pipeline
                IList<Duct> separatedDucts = mainHyPiping.Separate(transPoint);
                doc.Regenerate();
                if (separatedDucts != null)
                {
                    // Both pieces go through MovePiping right after the split, before their curves
                    // are read for pick points. If Separate returns null, the method returns an
                    // empty list.
                    hyRotateFI.MovePiping(separatedDucts[0]);
                    hyRotateFI.MovePiping(separatedDucts[1]);
                    IList<Duct> mainDucts = new List<Duct>();
                    IList<XYZ> mainPoints = new List<XYZ>();
                    mainDucts = OrderSplitDucts(separatedDucts, globalPoint);
                    mainDucts.Add(tempDuct);
                    List<string> selectedFittings = new List<string>();
                    mainPoints.Add((HYRevitTools.GetElementCurve(mainDucts[0], 0) + HYRevitTools.GetElementCurve(mainDucts[0], 1)) / 2);
                    mainPoints.Add((HYRevitTools.GetElementCurve(mainDucts[1], 0) + HYRevitTools.GetElementCurve(mainDucts[1], 1)) / 2);
                    mainPoints.Add((HYRevitTools.GetElementCurve(mainDucts[2], 0) + HYRevitTools.GetElementCurve(mainDucts[2], 1)) / 2);
                    HYDuctConnect hyDuctConnect = new HYDuctConnect();
                    if (connectorName == StringTable.GetString(190))
                    {
                        var jManageR = new ConnectDuctManage();
                        if (HYRevitTools.IsRiserDuct(tempDuct))
                        {
                            string specialType = StringTable.GetString(9476);
                            hyDuctConnect.NewTeeFittingHT(mainDucts, mainPoints, specialType, ref msg, true);
                        }
                        else
                        {
                            selectedFittings = jManageR.GetRoundAngleTeeNames();
                            connectDucts.IsConnecteddByRoundAngleTee(mainDucts, mainPoints, selectedFittings, ref msg);
                        }
                    }
                    else if (connectorName == StringTable.GetString(7412))
                    {
                        selectedFittings.Add(StringTable.GetString(6518));
                        selectedFittings.Add(StringTable.GetString(6542));
                        selectedFittings.Add(StringTable.GetString(6568));
                        if (HYRevitTools.IsRiserDuct(tempDuct))
                        {
                            hyDuctConnect.NewTeeFittingHT(mainDucts, mainPoints, selectedFittings, ref msg);
                        }
                        else
                        {
                            hyDuctConnect.NewTeeFittingT(mainDucts, mainPoints, selectedFittings, ref msg);
                        }
                    }
                    else
                    {
                        throw new Exception(StringTable.GetString(6376));
                    }
                    // mainDucts already includes the stub, so the caller receives three ducts.
                    combiDuct = mainDucts;
                }
                doc.Regenerate();
            }
            catch (Exception e)
            {
                throw e;
            }
            return combiDuct;
        }

        /// <summary>
        /// Example: a main from (0, 0, 10) to (10, 0, 10) and a stub along Y at X 4 and Z 8.
        /// Flattened, the axes cross at (4, 0, 0), which projects onto the main as (4, 0, 10). With
        /// isDirect true, the 3D axes at Z 10 and Z 8 do not meet.
        /// </summary>
        private XYZ GetOffsetProjection(Revit.HYPiping<Duct> mainHyPiping, Revit.HYPiping<Duct> tempHyPiping, bool isDirect = false)
        {
            XYZ result = null;
            if (isDirect)
            {
                HYLine hyLine = GetDuctNormal(mainHyPiping, false);
                HYLine hyLineClose = GetDuctNormal(tempHyPiping, false);
                result = hyLine.IntersectionPoint(hyLineClose.Line);
            }
            else
            {
                HYLine hyLine = GetDuctNormal(mainHyPiping, true);
                HYLine hyLineClose = GetDuctNormal(tempHyPiping, true);
                //求解投影交点
                XYZ vector = hyLine.IntersectionPoint(hyLineClose.Line);
                result = GetDuctNormal(mainHyPiping, false).GetProject(vector);
            }
            return result;
        }

        /// <summary>
        /// Returns the unbounded line through the piping's start and end connector origins, with
        /// both Z values set to 0 when isMingZ is true.
        /// </summary>
        private HYLine GetDuctNormal(Revit.HYPiping<Duct> mainHyPiping, bool isMingZ = true)
        {
            XYZ startConnectP = null;
            XYZ endConnectP = null;
            if (isMingZ)
            {
                startConnectP = HYRevitTools.SetZToZero(mainHyPiping.StartConnector.Origin);
                endConnectP = HYRevitTools.SetZToZero(mainHyPiping.EndConnector.Origin);
            }
            else
            {
                startConnectP = mainHyPiping.StartConnector.Origin;
                endConnectP = mainHyPiping.EndConnector.Origin;
            }
            HYLine hyLine = new HYLine(startConnectP, endConnectP);
            hyLine.MakeUnBound();
            return hyLine;
        }

        /// <summary>
        /// 从风口引出提管
        /// </summary>
        private Duct ReorganizedTakeOftDuct(Duct mainDuct, FamilyInstance terminalF, bool beFlex)
        {
            Duct circeDuct = null;
            if (terminalF == null || mainDuct == null)
            {
                return circeDuct;
            }

            Document doc = mainDuct.Document;
            HYRotateFamilyInstance rotate = new HYRotateFamilyInstance();
            Revit.HYPiping<Duct> mainHyPiping = new Revit.HYPiping<Duct>(mainDuct);
            Connector cTerminal = HYRevitTools.GetElementConnector(Domain.DomainHvac, terminalF);
            if (beFlex)
            {
                circeDuct = CreateFlexConnectedDuct(doc, cTerminal, mainHyPiping);
                rotate.MovePiping(circeDuct);
            }
            else
            {
                // offset / 304.8 converts millimetres to feet, giving about 0.164 ft for the
                // default.
                XYZ startPoint = cTerminal.Origin + cTerminal.CoordinateSystem.BasisZ * offset / 304.8;
                circeDuct = HYRevitTools.NewDuct(mainDuct, startPoint, cTerminal.Origin);
                doc.Regenerate();
                TransferDuctSetting(cTerminal, circeDuct, false);
                rotate.MovePiping(circeDuct);
                Revit.HYPiping<Duct> tHyPiping = new Revit.HYPiping<Duct>(circeDuct);
                if (tHyPiping.BeRotateDuct(terminalF))
                {
                    tHyPiping.Rotate90();
                }
                // The duct end nearest the connector is the one created at cTerminal.Origin, so
                // this connects the terminal to the stub directly, without a fitting.
                tHyPiping.GetCloseConnector(cTerminal.Origin, false).ConnectTo(cTerminal);
                doc.Regenerate();
            }
            if (circeDuct != null && mainDuct != null)
            {
                TransferDuctLevelParameber(circeDuct, mainDuct);
            }
            return circeDuct;
        }

        /// <summary>
        /// 风口直接连接
        /// </summary>
        public bool DirectConnectTerminal(Duct duct, FamilyInstance terminal, ref string connMSG, bool beFlex = false)
        {
            bool res = false;
            //开启事务
            SubTransaction st = null;
            try
            {
                Document doc = duct.Document;
                Revit.HYPiping<Duct> mainHyPiping = new Revit.HYPiping<Duct>(duct);
                st = new SubTransaction(doc);
                st.Start();
                //1.连接Terminal
                DirectConnectTerminalFixedIndex(duct, terminal);
                Revit.HYPiping<Duct> tempHyPiping = new Revit.HYPiping<Duct>(ReorganizedTakeOftDuct(duct, terminal, beFlex));
                //3.开三通
                FamilySymbol fsCrossTemp = GetTakeOffFamilySymbol(mainHyPiping, doc, StringTable.GetString(7164));
                res = TryConnectByTakeOff(mainHyPiping, tempHyPiping, fsCrossTemp);
                doc.Regenerate();
                st.Commit();
            }
            catch (Exception e)
            {
                connMSG = e.Message;
                throw e;
            }
            finally
            {
                //1.检查是否开始事务
                TransactionStatus stStatus = st.GetStatus();
                if (st != null && TransactionStatus.Committed != stStatus)
                {
                    //3.回滚
                    st.RollBack();
                }
            }
            return res;
        }

        /// <summary>
        /// 水平面上水平方向的风口创建风管后直接连接
        /// </summary>
        public bool DirectConnectTerminal(Duct duct, FamilyInstance terminal, ref string connMSG, out IList<Element> allNewInstance, bool beFlex = false)
        {
            HYDuctConnect hyDuctConnect = new HYDuctConnect();
            bool res = false;
            //开启事务
            SubTransaction st = null;
            allNewInstance = new List<Element>();
            try
            {
                Document doc = duct.Document;
                Revit.HYPiping<Duct> mainHyPiping = new Revit.HYPiping<Duct>(duct);
                st = new SubTransaction(doc);
                st.Start();
                //记录原始位置
                XYZ terminalPt = (terminal.Location as LocationPoint).Point;
                //1.连接Terminal
                DirectConnectTerminalFixedIndex(duct, terminal);
                Duct tempDuct = null;

                // Both branches call CreateTerminalBranchDuct and differ only in the message
                // argument; CreateTerminalBranchDuct runs its own size check.
                if (!hyDuctConnect.CheckTerminalSizeBiggerThanDuctSize(duct, terminal))
                {
                    tempDuct = CreateTerminalBranchDuct(duct, terminal, beFlex, out allNewInstance, null);
                }
                else
                {
                    tempDuct = CreateTerminalBranchDuct(duct, terminal, beFlex, out allNewInstance, connMSG);
                }

                Revit.HYPiping<Duct> tempHyPiping = new Revit.HYPiping<Duct>(tempDuct);
                //3.开三通
                FamilySymbol fsCrossTemp = null;
                // Round branches use entry 7284 on either main. A rectangular branch uses 7164 on
                // a rectangular main and 13564 on a round one. Any other main profile leaves
                // fsCrossTemp null for CreateTakeOffFitting.
                if (mainHyPiping.Shape == ConnectorProfileType.Rectangular)
                {
                    if (tempHyPiping.Shape == ConnectorProfileType.Round)
                    {
                        fsCrossTemp = LoadTakeOffFamilySymbol(doc, StringTable.GetString(7284));
                    }
                    else
                    {
                        fsCrossTemp = LoadTakeOffFamilySymbol(doc, StringTable.GetString(7164));
                    }
                }
                else if (mainHyPiping.Shape == ConnectorProfileType.Round)
                {
                    if (tempHyPiping.Shape == ConnectorProfileType.Round)
                    {
                        fsCrossTemp = LoadTakeOffFamilySymbol(doc, StringTable.GetString(7284));
                    }
                    else
                    {
                        fsCrossTemp = LoadTakeOffFamilySymbol(doc, StringTable.GetString(13564));
                    }
                }
                FamilyInstance instance = CreateTakeOffFitting(mainHyPiping, tempHyPiping, fsCrossTemp);
                doc.Regenerate();
                // Commit comes before the bookkeeping and the position restore below, so the
                // restore is made in the enclosing transaction rather than in this subtransaction.
                // finally then finds the status Committed and does nothing.
                st.Commit();
                allNewInstance.Add(tempDuct);
                if (instance != null)
                {
                    allNewInstance.Add(instance);
                    res = true;
                }
                //将风口坐标还原Terminal原始位置
                if (hyDuctConnect.CheckTerminalSizeBiggerThanDuctSize(duct, terminal))
                {
                    (terminal.Location as LocationPoint).Point = terminalPt;
                }
            }
            catch (Exception e)
            {
                connMSG = e.Message;
                throw e;
            }
            finally
            {
                //1.检查是否开始事务
                TransactionStatus stStatus = st.GetStatus();
                if (st != null && TransactionStatus.Committed != stStatus)
                {
                    //3.回滚
                    st.RollBack();
                }
            }
            return res;
        }

        /// <summary>
        /// 从风口引出支管，风口大于风管时使用变径
        /// </summary>
        private Duct CreateTerminalBranchDuct(Duct mainDuct, FamilyInstance terminalF, bool beFlex, out IList<Element> newElements, string message = null)
        {
            Duct circeDuct = null;
            newElements = new List<Element>();
            if (terminalF == null || mainDuct == null)
            {
                return circeDuct;
            }

            Document doc = mainDuct.Document;
            HYRotateFamilyInstance rotate = new HYRotateFamilyInstance();
            Revit.HYPiping<Duct> mainHyPiping = new Revit.HYPiping<Duct>(mainDuct);
            Connector cTerminal = HYRevitTools.GetElementConnector(Domain.DomainHvac, terminalF);
            HYDuctConnect hyductConnect = new HYDuctConnect();
            if (!hyductConnect.CheckTerminalSizeBiggerThanDuctSize(mainDuct, terminalF))
            {
                if (beFlex)
                {
                    circeDuct = ReorganizedOffsetDuct(doc, cTerminal, mainHyPiping, out newElements);
                }
                else
                {
                    XYZ startPoint = cTerminal.Origin + cTerminal.CoordinateSystem.BasisZ * offset / 304.8;
                    circeDuct = CreateDuctByShape(mainDuct, cTerminal.Shape, startPoint, cTerminal.Origin);
                    TransferDuctSetting(cTerminal, circeDuct, false);
                    doc.Regenerate();
                    Revit.HYPiping<Duct> circeDuctHy = new Revit.HYPiping<Duct>(circeDuct);
                    hyductConnect.RotateRiserDuct(mainHyPiping, circeDuctHy, cTerminal);
                    Connector closeConnector = circeDuctHy.GetCloseConnector(cTerminal.Origin, false);
                    // When IsConnectSameDirection reports a mismatch between the terminal
                    // connector and the stub end, the stub is turned 90 degrees about its own axis
                    // before ConnectTo.
                    if (!HYRevitTools.IsConnectSameDirection(cTerminal, closeConnector))
                    {
                        Line line = HYLineEx.HYGetBound(circeDuctHy.StartConnector.Origin, circeDuctHy.EndConnector.Origin);
                        line.MakeUnbound();
                        ElementTransformUtils.RotateElement(doc, circeDuctHy.Piping.Id, line, Math.PI * 0.5);
                    }
                    closeConnector.ConnectTo(cTerminal);
                    doc.Regenerate();
                }
            }
            else if (beFlex)
            {
                circeDuct = ReorganizedOffsetDuct(doc, cTerminal, mainHyPiping, out newElements);
            }
            else
            {
                XYZ startPoint = cTerminal.Origin;
                // 100 / 304.8 ≈ 0.328 ft. Unlike the stub above, this duct starts at the connector
                // and runs outward.
                XYZ endPoint = cTerminal.Origin + cTerminal.CoordinateSystem.BasisZ * 100 / 304.8;
                circeDuct = CreateDuctByShape(mainDuct, cTerminal.Shape, startPoint, endPoint);
                doc.Regenerate();
                Revit.HYPiping<Duct> tempHyPiping = new Revit.HYPiping<Duct>(circeDuct);
                // Only vertical terminals whose BasisY is not parallel to the duct's are turned.
                if (hyductConnect.IsVerTerminal(cTerminal) && !hyductConnect.IsDuctBasisYParallelToConnectorBasisY(circeDuct, cTerminal))
                {
                    Line line = null;
                    // The rotation axis always runs from the lower end to the higher one, so the
                    // 90-degree turn has the same sense whichever connector is the start.
                    if (tempHyPiping.StartConnector.Origin.Z < tempHyPiping.EndConnector.Origin.Z)
                    {
                        line = HYLineEx.HYGetBound(tempHyPiping.StartConnector.Origin, tempHyPiping.EndConnector.Origin);
                    }
                    else
                    {
                        line = HYLineEx.HYGetBound(tempHyPiping.EndConnector.Origin, tempHyPiping.StartConnector.Origin);
                    }
                    ElementTransformUtils.RotateElement(doc, tempHyPiping.Piping.Id, line, Math.PI * 0.5);
                    doc.Regenerate();
                }

                hyductConnect.DuctSetParameter(mainDuct, circeDuct, false, null);
                hyductConnect.RotateRiserDuct(mainHyPiping, tempHyPiping, cTerminal);
                hyductConnect.ConnectDuctAndTerminal(circeDuct, cTerminal);
            }
            if (circeDuct != null && mainDuct != null)
            {
                TransferDuctLevelParameber(circeDuct, mainDuct);
            }
            rotate.MovePiping(circeDuct);
            return circeDuct;
        }

        /// <summary>
        /// 创建不同类型的风管
        /// </summary>
        public Duct CreateDuctByShape(Duct srcDuct, ConnectorProfileType shapeType, XYZ startXYZ, XYZ endXYZ)
        {
            Duct newDuct = null;
            Document doc = srcDuct.Document;
            Revit.HYPiping<Duct> srcHyPiping = new Revit.HYPiping<Duct>(srcDuct);
            //创建矩形风管
            if (srcHyPiping.Shape == ConnectorProfileType.Rectangular && shapeType == ConnectorProfileType.Round)
            {
                ElementId systemType = srcDuct.GetParameter(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM).AsElementId();
                ElementId ductTypeId = srcDuct.GetParameter(BuiltInParameter.ELEM_TYPE_PARAM).AsElementId();
                ElementId levelId = srcDuct.GetParameter(BuiltInParameter.RBS_START_LEVEL_PARAM).AsElementId();
                ElementClassFilter classFilter = new ElementClassFilter(typeof(DuctType));
                foreach (DuctType item in new FilteredElementCollector(doc).WherePasses(classFilter))
                {
                    string FamilyName = item.FamilyName + StringTable.GetString(170) + item.Name;
                    // The first type in collector order whose combined name contains entry 176 and
                    // does not contain entry 182 is taken.
                    if (FamilyName.Contains(StringTable.GetString(176)) && !FamilyName.Contains(StringTable.GetString(182)))
                    {
                        ductTypeId = item.Id;
                        break;
                    }
                }

                newDuct = Duct.Create(doc, systemType, ductTypeId, levelId, startXYZ, endXYZ);
            }
            else if ((srcHyPiping.Shape == ConnectorProfileType.Rectangular && shapeType == ConnectorProfileType.Rectangular)
                || (srcHyPiping.Shape == ConnectorProfileType.Round && shapeType == ConnectorProfileType.Round))
            {
                newDuct = HYRevitTools.NewDuct(srcDuct, startXYZ, endXYZ);
            }
            //创建圆形风管
            else if (srcHyPiping.Shape == ConnectorProfileType.Round && shapeType == ConnectorProfileType.Rectangular)
            {
                ElementId systemType = srcDuct.GetParameter(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM).AsElementId();
                ElementId ductTypeId = srcDuct.GetParameter(BuiltInParameter.ELEM_TYPE_PARAM).AsElementId();
                ElementId levelId = srcDuct.GetParameter(BuiltInParameter.RBS_START_LEVEL_PARAM).AsElementId();
                ElementClassFilter classFilter = new ElementClassFilter(typeof(DuctType));
                foreach (DuctType item in new FilteredElementCollector(doc).WherePasses(classFilter))
                {
                    if ((item.FamilyName + StringTable.GetString(170) + item.Name).Contains(StringTable.GetString(190)))
                    {
                        ductTypeId = item.Id;
                        break;
                    }
                }

                newDuct = Duct.Create(doc, systemType, ductTypeId, levelId, startXYZ, endXYZ);
            }
            else
            {
                throw new Exception(StringTable.GetString(198));
            }
            return newDuct;
        }

        /// <summary>
        /// 通过变径连接风口与新建风管
        /// </summary>
        private Duct ReorganizedOffsetDuct(Document doc, Connector cTerminal, Revit.HYPiping<Duct> mainHyPiping, out IList<Element> instance)
        {
            Duct circeDuct = null;
            instance = new List<Element>();
            SubTransaction stAll = new SubTransaction(doc);
            HYDuctConnect hyductConnect = new HYDuctConnect();
            try
            {
                stAll.Start();
                if (hyductConnect.CheckTerminalSizeBiggerThanDuctSize(mainHyPiping.Piping, cTerminal.Owner as FamilyInstance))
                {
                    // This branch always uses 50 mm rather than the offset field. The far end is
                    // twice that, 100 mm out along the connector direction.
                    double minSegLengthR = UnitConvert.CovertToAPI(50, DisplayUnitType.DUT_MILLIMETERS);
                    XYZ AxielEndPointR = cTerminal.Origin + cTerminal.CoordinateSystem.BasisZ * minSegLengthR * 2;
                    XYZ closePointHyDuctR = mainHyPiping.GetProject(cTerminal.Origin);
                    FamilyInstance instanceTrans = null;
                    // Only the transition that DuctTransitionConnectTerminal leaves in
                    // instanceTrans is kept. The duct it returns is deleted next and rebuilt from
                    // the main-axis projection.
                    circeDuct = hyductConnect.DuctTransitionConnectTerminal(mainHyPiping.Piping, cTerminal.Owner as FamilyInstance, doc, cTerminal.Origin, AxielEndPointR, out instanceTrans);
                    doc.Regenerate();

                    //连接端Connector
                    Connector closeConnector = null;
                    List<Connector> connectors = HYRevitTools.GetElementAllConnector(instanceTrans);
                    //把不应该生成的Duct删除掉
                    doc.Delete(circeDuct.Id);
                    // After the deletion, the loop keeps the last transition connector that
                    // reports no connection. It later receives the new transition's near
                    // connector.
                    foreach (Connector single in connectors)
                    {
                        if (!single.IsConnected)
                        {
                            closeConnector = single;
                        }
                    }

                    circeDuct = CreateDuctByShape(mainHyPiping.Piping, cTerminal.Shape, closePointHyDuctR, AxielEndPointR);
                    hyductConnect.DuctSetParameter(mainHyPiping.Piping, circeDuct, false, null);

                    Revit.HYPiping<Duct> ductHyPiping = new Revit.HYPiping<Duct>(circeDuct);
                    // The rebuilt duct is rotated by π minus the main's X-axis angle unless the
                    // main runs along Y. The non-oversized branch below also skips this rotation
                    // for a main along Z.
                    if (!mainHyPiping.IsYAxis())
                    {
                        double xAngle = mainHyPiping.GetXAxisAngle();
                        ductHyPiping.Rotate(Math.PI - xAngle);
                    }
                    Connector connectorSec = ductHyPiping.GetCloseConnector(cTerminal.Origin, false);
                    //非同一方向
                    if (!HYRevitTools.IsConnectSameDirection(cTerminal, connectorSec))
                    {
                        ductHyPiping.Rotate(Math.PI * 0.5);
                    }
                    doc.Regenerate();

                    string errorMsg = string.Empty;
                    FamilySymbol transitionSymbol = null;
                    if (cTerminal.Shape == ConnectorProfileType.Round)
                    {
                        transitionSymbol = HYRevitTools.GetFamilySymbolByName(StringTable.GetString(8246), StringTable.GetString(7990), doc, ref errorMsg);
                    }
                    else
                    {
                        transitionSymbol = HYRevitTools.GetFamilySymbolByName(StringTable.GetString(8246), StringTable.GetString(7950), doc, ref errorMsg);
                    }
                    // A lookup message from GetFamilySymbolByName is raised as an exception, and
                    // finally answers it with a rollback.
                    if (!string.IsNullOrEmpty(errorMsg))
                    {
                        throw new Exception(errorMsg);
                    }
                    // An inactive symbol has to be activated before NewFamilyInstance can place
                    // it.
                    if (transitionSymbol != null && !transitionSymbol.IsActive)
                    {
                        transitionSymbol.Activate();
                    }
                    // The level closest to the connector, starting from the active view's level,
                    // hosts the new fitting.
                    Level level = HYRevitTools.GetLevelClose(doc.ActiveView.GenLevel, cTerminal.Origin, doc);
                    FamilyInstance transition = doc.Create.NewFamilyInstance(cTerminal.Origin, transitionSymbol, level, StructuralType.NonStructural);
                    doc.Regenerate();
                    SetFittingSizeByDuct(mainHyPiping.Piping, transition, minSegLengthR);
                    RotateFittingToConnector(transition, cTerminal, doc);
                    // The subtransaction commits before the two ConnectTo calls, so those
                    // connections belong to the enclosing transaction. The return right after
                    // means finally sees Committed and does not roll back.
                    stAll.Commit();
                    GetCloseConnecter(transition, cTerminal).ConnectTo(closeConnector);
                    GetFarestInsConnecter(transition, cTerminal).ConnectTo(connectorSec);
                    doc.Regenerate();
                    instance.Add(transition);
                    return circeDuct;
                }

                //生成的风管距离主风管的最小距离
                double minSegLength = UnitConvert.CovertToAPI(offset, DisplayUnitType.DUT_MILLIMETERS);
                // The point offset millimetres out from the connector; the new duct runs from
                // there to the connector's projection on the main.
                XYZ AxielStartPoint = cTerminal.Origin + cTerminal.CoordinateSystem.BasisZ * minSegLength;
                XYZ closePointHyDuct = mainHyPiping.GetProject(cTerminal.Origin);
                // These two profile-mismatch cases repeat the type search of CreateDuctByShape
                // with these endpoints. Matching profiles copy the main through NewDuct.
                if (mainHyPiping.Shape == ConnectorProfileType.Rectangular && cTerminal.Shape == ConnectorProfileType.Round)
                {
                    ElementId systemType = mainHyPiping.Piping.GetParameter(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM).AsElementId();
                    ElementId ductTypeId = mainHyPiping.Piping.GetParameter(BuiltInParameter.ELEM_TYPE_PARAM).AsElementId();
                    ElementId levelId = mainHyPiping.Piping.GetParameter(BuiltInParameter.RBS_START_LEVEL_PARAM).AsElementId();
                    ElementClassFilter classFilter = new ElementClassFilter(typeof(DuctType));
                    foreach (DuctType item in new FilteredElementCollector(doc).WherePasses(classFilter))
                    {
                        string FamilyName = item.FamilyName + StringTable.GetString(170) + item.Name;
                        if (FamilyName.Contains(StringTable.GetString(176)) && !FamilyName.Contains(StringTable.GetString(182)))
                        {
                            ductTypeId = item.Id;
                            break;
                        }
                    }
                    circeDuct = Duct.Create(doc, systemType, ductTypeId, levelId, AxielStartPoint, closePointHyDuct);
                }
                else if (mainHyPiping.Shape == ConnectorProfileType.Round && cTerminal.Shape == ConnectorProfileType.Rectangular)
                {
                    ElementId systemType = mainHyPiping.Piping.GetParameter(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM).AsElementId();
                    ElementId ductTypeId = mainHyPiping.Piping.GetParameter(BuiltInParameter.ELEM_TYPE_PARAM).AsElementId();
                    ElementId levelId = mainHyPiping.Piping.GetParameter(BuiltInParameter.RBS_START_LEVEL_PARAM).AsElementId();
                    ElementClassFilter classFilter = new ElementClassFilter(typeof(DuctType));
                    foreach (DuctType item in new FilteredElementCollector(doc).WherePasses(classFilter))
                    {
                        if ((item.FamilyName + StringTable.GetString(170) + item.Name).Contains(StringTable.GetString(190)))
                        {
                            ductTypeId = item.Id;
                            break;
                        }
                    }
                    circeDuct = Duct.Create(doc, systemType, ductTypeId, levelId, AxielStartPoint, closePointHyDuct);
                }
                else
                {
                    circeDuct = HYRevitTools.NewDuct(mainHyPiping.Piping, AxielStartPoint, closePointHyDuct);
                }
                doc.Regenerate();
                TransferDuctSetting(cTerminal, circeDuct, false);

                Revit.HYPiping<Duct> tempHyPiping = new Revit.HYPiping<Duct>(circeDuct);
                if (!mainHyPiping.IsYAxis() && !mainHyPiping.IsZAxis())
                {
                    double xAngle = mainHyPiping.GetXAxisAngle();
                    tempHyPiping.Rotate(Math.PI - xAngle);
                }
                Connector tempConnector = tempHyPiping.GetCloseConnector(cTerminal.Origin, false);
                if (!HYRevitTools.IsConnectSameDirection(cTerminal, tempConnector))
                {
                    Line line = HYLineEx.HYGetBound(tempHyPiping.StartConnector.Origin, tempHyPiping.EndConnector.Origin);
                    line.MakeUnbound();
                    ElementTransformUtils.RotateElement(doc, tempHyPiping.Piping.Id, line, Math.PI * 0.5);
                }
                doc.Regenerate();

                string symbolMsg = string.Empty;
                FamilySymbol fittingSymbol = null;
                if (cTerminal.Shape == ConnectorProfileType.Round)
                {
                    fittingSymbol = HYRevitTools.GetFamilySymbolByName(StringTable.GetString(8246), StringTable.GetString(7990), doc, ref symbolMsg);
                }
                else
                {
                    fittingSymbol = HYRevitTools.GetFamilySymbolByName(StringTable.GetString(8246), StringTable.GetString(7950), doc, ref symbolMsg);
                }
                if (!string.IsNullOrEmpty(symbolMsg))
                {
                    throw new Exception(symbolMsg);
                }
                if (fittingSymbol != null && !fittingSymbol.IsActive)
                {
                    fittingSymbol.Activate();
                }
                Level closeLevel = HYRevitTools.GetLevelClose(doc.ActiveView.GenLevel, cTerminal.Origin, doc);
                FamilyInstance fitting = doc.Create.NewFamilyInstance(cTerminal.Origin, fittingSymbol, closeLevel, StructuralType.NonStructural);
                doc.Regenerate();
                // The fitting is sized from the terminal connector, and its length parameter is
                // set to offset, so it spans the gap between the connector and the duct's start.
                SetFittingSizeByConnector(cTerminal, fitting, minSegLength);
                RotateFittingToConnector(fitting, cTerminal, doc);
                doc.Regenerate();
                // The fitting end facing opposite the terminal, or else nearest it, takes the
                // terminal. The end facing the same way, or else farthest from it, takes the duct.
                GetCloseConnecter(fitting, cTerminal).ConnectTo(cTerminal);
                GetFarestInsConnecter(fitting, cTerminal).ConnectTo(tempConnector);
                doc.Regenerate();
                stAll.Commit();
                instance.Add(fitting);
                return circeDuct;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                //1.检查是否开始事务
                TransactionStatus stStatus = stAll.GetStatus();
                if (stAll != null && TransactionStatus.Committed != stStatus)
                {
                    //3.回滚
                    stAll.RollBack();
                }
            }
        }

        /// <summary>
        /// 查找管件上与风口方向相同或距离最远的Connector
        /// </summary>
        private Connector GetFarestInsConnecter(FamilyInstance instance, Connector cTerminal)
        {
            Connector C_One = null;
            double closeDLength = -1;
            XYZ closeConnectorO = cTerminal.Origin;
            XYZ closeBasis = cTerminal.CoordinateSystem.BasisZ;
            foreach (Connector connector in HYRevitTools.GetElementConnector(instance, Domain.DomainHvac))
            {
                if (closeBasis.IsAlmostEqualTo(connector.CoordinateSystem.BasisZ, 0.001))
                {
                    C_One = connector;
                    break;
                }

                if (connector.Origin.DistanceTo(closeConnectorO) > closeDLength)
                {
                    closeDLength = connector.Origin.DistanceTo(closeConnectorO);
                    C_One = connector;
                }
            }
            return C_One;
        }

        /// <summary>
        /// 查找管件上与风口方向相反或距离最近的Connector
        /// </summary>
        private Connector GetCloseConnecter(FamilyInstance instance, Connector cTerminal)
        {
            Connector C_Two = null;
            XYZ closeConnectorO = cTerminal.Origin;
            XYZ terminalBasis = cTerminal.CoordinateSystem.BasisZ;
            double closeDLength = double.MaxValue;
            foreach (Connector connector in HYRevitTools.GetElementConnector(instance, Domain.DomainHvac))
            {
                if (terminalBasis.IsAlmostEqualTo(-connector.CoordinateSystem.BasisZ, 0.001))
                {
                    C_Two = connector;
                    break;
                }

                if (connector.Origin.DistanceTo(closeConnectorO) < closeDLength)
                {
                    closeDLength = connector.Origin.DistanceTo(closeConnectorO);
                    C_Two = connector;
                }
            }
            return C_Two;
        }

        /// <summary>
        /// 旋转管件使其与风口连接器方向一致
        /// </summary>
        private void RotateFittingToConnector(FamilyInstance fitting, Connector cTerminal, Document doc)
        {
            Connector closeConnector = GetCloseConnecter(fitting, cTerminal);
            XYZ fittingBasis = closeConnector.CoordinateSystem.BasisZ.Normalize();
            XYZ terminalBasis = cTerminal.CoordinateSystem.BasisZ.Normalize();
            double angle = HYRevitTools.GetTwoVectorAngle(fittingBasis, terminalBasis, fittingBasis.CrossProduct(terminalBasis));
            double degree = angle * 180 / Math.PI;
            if (degree != 0 && degree != 180)
            {
                Line axis = Line.CreateBound(cTerminal.Origin, cTerminal.Origin.Add(fittingBasis.CrossProduct(terminalBasis).Normalize()));
                ElementTransformUtils.RotateElement(doc, fitting.Id, axis, angle);
            }
            double angleY = HYRevitTools.GetTwoVectorAngle(-closeConnector.CoordinateSystem.BasisY, cTerminal.CoordinateSystem.BasisY, -cTerminal.CoordinateSystem.BasisZ);
            degree = angleY * 180 / Math.PI;
            if (degree != 0 && degree != 180)
            {
                // This 100 is in feet and is not converted. Only the axis direction matters, so
                // its length has no effect.
                XYZ endPoint = cTerminal.Origin + cTerminal.CoordinateSystem.BasisZ * 100;
                Line axis = Line.CreateBound(cTerminal.Origin, endPoint);
                ElementTransformUtils.RotateElement(doc, fitting.Id, axis, -angleY);
            }
            new HYRotateFamilyInstance().MovePiping(fitting, terminalBasis);
        }

        /// <summary>
        /// 按风口连接器尺寸设置管件尺寸
        /// </summary>
        private void SetFittingSizeByConnector(Connector cTerminal, FamilyInstance fitting, double length)
        {
            if (cTerminal.Shape == ConnectorProfileType.Round)
            {
                double radius = cTerminal.Radius;
                if (fitting.GetParameter(StringTable.GetString(2092)) != null)
                {
                    fitting.GetParameter(StringTable.GetString(2092)).Set(radius * 2);
                }
            }
            else
            {
                double width = cTerminal.Width;
                double height = cTerminal.Height;
                if (fitting.GetParameter(StringTable.GetString(2106)) != null)
                {
                    fitting.GetParameter(StringTable.GetString(2106)).Set(width);
                }
                if (fitting.GetParameter(StringTable.GetString(2120)) != null)
                {
                    fitting.GetParameter(StringTable.GetString(2120)).Set(height);
                }
            }
            if (fitting.GetParameter(StringTable.GetString(7918)) != null)
            {
                fitting.GetParameter(StringTable.GetString(7918)).Set(length);
            }
        }

        /// <summary>
        /// 按风管尺寸设置管件尺寸
        /// </summary>
        private void SetFittingSizeByDuct(Duct duct, FamilyInstance fitting, double length)
        {
            Connector fittingConnector = HYRevitTools.GetElementConnector(fitting, Domain.DomainHvac).First();
            Connector ductConnector = duct.GetConnectors().First();
            if (ductConnector.Shape == ConnectorProfileType.Round && fittingConnector.Shape == ConnectorProfileType.Round)
            {
                double radius = ductConnector.Radius;
                if (fitting.GetParameter(StringTable.GetString(2092)) != null)
                {
                    fitting.GetParameter(StringTable.GetString(2092)).Set(radius * 2);
                }
            }
            else if (ductConnector.Shape == ConnectorProfileType.Rectangular && fittingConnector.Shape == ConnectorProfileType.Rectangular)
            {
                double width = ductConnector.Width;
                double height = ductConnector.Height;
                if (fitting.GetParameter(StringTable.GetString(2106)) != null)
                {
                    fitting.GetParameter(StringTable.GetString(2106)).Set(width);
                }
                if (fitting.GetParameter(StringTable.GetString(2120)) != null)
                {
                    fitting.GetParameter(StringTable.GetString(2120)).Set(height);
                }
            }
            else if (ductConnector.Shape == ConnectorProfileType.Round && fittingConnector.Shape == ConnectorProfileType.Rectangular)
            {
                double radius = ductConnector.Radius;
                if (fitting.GetParameter(StringTable.GetString(2106)) != null)
                {
                    fitting.GetParameter(StringTable.GetString(2106)).Set(radius * 2);
                }
                if (fitting.GetParameter(StringTable.GetString(2120)) != null)
                {
                    fitting.GetParameter(StringTable.GetString(2120)).Set(radius * 2);
                }
            }
            else if (ductConnector.Shape == ConnectorProfileType.Rectangular && fittingConnector.Shape == ConnectorProfileType.Round)
            {
                double width = ductConnector.Width;
                double height = ductConnector.Height;
                double diameter = width > height ? height : width;
                if (fitting.GetParameter(StringTable.GetString(2092)) != null)
                {
                    fitting.GetParameter(StringTable.GetString(2092)).Set(diameter);
                }
            }
            if (fitting.GetParameter(StringTable.GetString(7918)) != null)
            {
                fitting.GetParameter(StringTable.GetString(7918)).Set(length);
            }
        }

        /// <summary>
        /// 开三通连接，返回是否成功
        /// </summary>
        private bool TryConnectByTakeOff(Revit.HYPiping<Duct> hyPipeOne, Revit.HYPiping<Duct> hyPipeTwo, FamilySymbol instance)
        {
            bool res = false;
            try
            {
                //1.为了不产生错位必须生成管时调平
                AlignBranchDuctToMain(hyPipeOne, hyPipeTwo.Piping);
                List<Duct> mainDucts = new List<Duct>();
                mainDucts.Add(hyPipeOne.Piping);
                mainDucts.Add(hyPipeTwo.Piping);
                List<XYZ> mainPoints = new List<XYZ>();
                mainPoints.Add(hyPipeOne.StartConnector.Origin);
                mainPoints.Add(hyPipeTwo.StartConnector.Origin);
                if (ConnectDucts(mainDucts, mainPoints, instance) != null)
                {
                    res = true;
                }
            }
            catch (Exception e)
            {
                throw e;
            }

            return res;
        }

        /// <summary>
        /// 开三通连接
        /// </summary>
        private FamilyInstance CreateTakeOffFitting(Revit.HYPiping<Duct> hyPipeOne, Revit.HYPiping<Duct> hyPipeTwo, FamilySymbol instance)
        {
            FamilyInstance fitting = null;
            try
            {
                //1.为了不产生错位必须生成管时调平
                AlignBranchDuctToMain(hyPipeOne, hyPipeTwo.Piping);
                List<Duct> mainDucts = new List<Duct>();
                mainDucts.Add(hyPipeOne.Piping);
                mainDucts.Add(hyPipeTwo.Piping);
                List<XYZ> mainPoints = new List<XYZ>();
                mainPoints.Add(hyPipeOne.StartConnector.Origin);
                mainPoints.Add(hyPipeTwo.StartConnector.Origin);
                fitting = ConnectDucts(mainDucts, mainPoints, instance);
            }
            catch (Exception e)
            {
                throw e;
            }

            return fitting;
        }

        /// <summary>
        /// Joins one terminal to the main with a takeoff. Code 33 leaves the terminal in place and
        /// draws its stub. It then runs a second duct from the terminal's projection on the main
        /// axis to the point level with that projection, aligns that duct to the main, and joins
        /// the two with an elbow; the second duct then takes the takeoff. Other codes align the
        /// terminal height and use its stub directly. Height alignment runs again after a
        /// successful takeoff. Exceptions land in connMSG and are rolled back.
        /// </summary>
        public bool DirectSideConnectTerminal(Duct duct, FamilyInstance terminal, int connType, int alignType, ref string connMSG, bool beFlex = false)
        {
            bool res = false;
            //开启事务
            SubTransaction st = null;
            try
            {
                Duct directDuct = null;
                Document doc = duct.Document;
                HYRotateFamilyInstance hyRotateFI = new HYRotateFamilyInstance();
                Revit.HYPiping<Duct> mainHyPiping = new Revit.HYPiping<Duct>(duct);
                Connector cTerminal = HYRevitTools.GetElementConnector(Domain.DomainHvac, terminal);
                st = new SubTransaction(doc);
                st.Start();
                if (connType == 33)
                {
                    #region 创建端头风管
                    Revit.HYPiping<Duct> anotherHyPiping = new Revit.HYPiping<Duct>(ReorganizedTakeOftDuct(duct, terminal, beFlex));
                    XYZ nTPoint = cTerminal.Origin;
                    XYZ startProP = mainHyPiping.StartConnector.Origin;
                    XYZ ednProP = mainHyPiping.EndConnector.Origin;
                    HYLine line = new HYLine(startProP, ednProP);
                    line.MakeUnBound();
                    XYZ projectP = line.GetProject(nTPoint);
                    XYZ targetP = new XYZ(nTPoint.X, nTPoint.Y, projectP.Z);
                    Duct duct1 = HYRevitTools.NewDuct(mainHyPiping.Piping, projectP, targetP);
                    doc.Regenerate();

                    //旋转Duct
                    hyRotateFI.MovePiping(duct1);
                    TransferDuctSetting(cTerminal, duct1, false);

                    Revit.HYPiping<Duct> hyPiping = new Revit.HYPiping<Duct>(duct1);
                    if (anotherHyPiping.BeRotateDuct(duct1))
                    {
                        hyPiping.Rotate90();
                    }
                    // In this branch, alignment happens before the elbow, and it is repeated after
                    // the takeoff below.
                    UnionSetAlignType(duct, duct1, alignType);
                    ConnectElbowAtPoint(anotherHyPiping, hyPiping, targetP, doc);
                    doc.Regenerate();
                    #endregion

                    directDuct = duct1;
                }
                else
                {
                    AlignTerminalCenterByDuctP(duct, terminal, alignType);
                    directDuct = ReorganizedTakeOftDuct(duct, terminal, beFlex);
                }

                if (directDuct != null)
                {
                    //开三通
                    FamilySymbol fsCrossTemp = GetTakeOffFamilySymbol(mainHyPiping, doc, StringTable.GetString(7164));
                    Revit.HYPiping<Duct> tempHyPiping = new Revit.HYPiping<Duct>(directDuct);
                    res = TryConnectByTakeOff(mainHyPiping, tempHyPiping, fsCrossTemp);
                    if (res)
                    {
                        UnionSetAlignType(mainHyPiping.Piping, directDuct, alignType);
                    }
                }
                doc.Regenerate();
                st.Commit();
            }
            catch (Exception e)
            {
                connMSG = e.Message;
            }
            finally
            {
                //1.检查是否开始事务
                TransactionStatus stStatus = st.GetStatus();
                if (st != null && TransactionStatus.Committed != stStatus)
                {
                    //3.回滚
                    st.RollBack();
                }
            }
            return res;
        }

        /// <summary>
        /// 在指定点附近用弯头连接两根风管
        /// </summary>
        private void ConnectElbowAtPoint(Revit.HYPiping<Duct> hyPipingOne, Revit.HYPiping<Duct> hyPipingTwo, XYZ point, Document doc)
        {
            Connector connectorOne = hyPipingOne.GetNearConnectorToPoint(point);
            Connector connectorTwo = hyPipingTwo.GetNearConnectorToPoint(point);
            doc.Create.NewElbowFitting(connectorOne, connectorTwo);
        }

        /// <summary>
        /// 统一设置风管高度对齐方式
        /// </summary>
        private void UnionSetAlignType(Duct yuanduct, Duct ductT, int alignType)
        {
            if (yuanduct == null || ductT == null)
            {
                return;
            }

            Revit.HYPiping<Duct> mainDuct = new Revit.HYPiping<Duct>(yuanduct);
            Revit.HYPiping<Duct> moveDuct = new Revit.HYPiping<Duct>(ductT);
            double mainHeight = mainDuct.GetHeightOrDiameter();
            double mainHeightC = mainDuct.StartConnector.Origin.Z;
            double ductHeight = moveDuct.GetHeightOrDiameter();
            double ductHeightC = moveDuct.StartConnector.Origin.Z;

            XYZ zAxies = new XYZ(0, 0, 1);
            double moveZ = 0;
            Revit.HYRotateFamilyInstance hyRotateFI = new Revit.HYRotateFamilyInstance();

            if (alignType == 0)
            {
                moveZ = (mainHeightC + mainHeight / 2 - ductHeight / 2) - ductHeightC;
            }
            else if (alignType == 2)
            {
                moveZ = (mainHeightC - mainHeight / 2 + ductHeight / 2) - ductHeightC;
            }
            else if (alignType == 1)
            {
                moveZ = mainHeightC - ductHeightC;
            }
            //移动
            hyRotateFI.MoveElement(moveZ * zAxies, ductT);
            yuanduct.Document.Regenerate();
        }

        /// <summary>
        /// 按风管高度对齐方式移动风口
        /// </summary>
        private void AlignTerminalCenterByDuctP(Duct mainHyPiping, FamilyInstance terminalF, int alignType)
        {
            if (mainHyPiping == null || terminalF == null)
            {
                return;
            }

            Revit.HYPiping<Duct> mainDuct = new Revit.HYPiping<Duct>(mainHyPiping);
            double mainHeight = mainDuct.GetHeightOrDiameter();
            double mainHeightC = mainDuct.StartConnector.Origin.Z;
            Connector termainalConnector = HYRevitTools.GetElementConnector(Domain.DomainHvac, terminalF);
            double ductHeight = termainalConnector.Shape == ConnectorProfileType.Round ? termainalConnector.Radius * 2 : termainalConnector.Height;
            double ductHeightC = termainalConnector.Origin.Z;
            XYZ zAxies = new XYZ(0, 0, 1);
            double moveZ = 0;
            Revit.HYRotateFamilyInstance hyRotateFI = new Revit.HYRotateFamilyInstance();
            if (alignType == 0)
            {
                moveZ = (mainHeightC + mainHeight / 2 - ductHeight / 2) - ductHeightC;
            }
            else if (alignType == 2)
            {
                moveZ = (mainHeightC - mainHeight / 2 + ductHeight / 2) - ductHeightC;
            }
            else if (alignType == 1)
            {
                moveZ = mainHeightC - ductHeightC;
            }

            hyRotateFI.MoveElement(moveZ * zAxies, terminalF);

            mainHyPiping.Document.Regenerate();
        }

        /// <summary>
        /// 判断两个连接器的BasisY是否平行
        /// </summary>
        private bool IsBasisYParallel(Connector connectorOne, Connector connectorTwo)
        {
            double angle = connectorOne.CoordinateSystem.BasisY.AngleTo(connectorTwo.CoordinateSystem.BasisY);
            if (Math.Abs(angle - 0) < 0.001 || Math.Abs(angle - Math.PI) < 0.001)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 判断连接器投影是否在风管上
        /// </summary>
        private bool IsConnectorProjectOnDuct(Connector connector, Revit.HYPiping<Duct> hyPiping)
        {
            bool result = false;
            XYZ origin = connector.Origin;
            XYZ startPoint = hyPiping.StartConnector.Origin;
            XYZ endPoint = hyPiping.EndConnector.Origin;
            HYLine line = new HYLine(startPoint, endPoint);
            line.MakeUnBound();
            XYZ projectPoint = line.GetProject(origin);
            if (line.IsPointOnCurveLine(projectPoint))
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Moves the terminal so it sits on the main without changing its facing. A terminal facing
        /// up or down, within 0.0001, is moved sideways onto the main axis and keeps its Z. A
        /// sideways terminal, with |BasisZ.Z| below 0.0001, is moved up or down to the start
        /// connector's Z and keeps its X and Y. Other orientations are not moved. Example with a
        /// main along X at Y 0, Z 10 and a terminal at (4, 2, 8): facing down, it goes to (4, 0,
        /// 8); facing sideways, it goes to (4, 2, 10).
        /// </summary>
        private void DirectConnectTerminalFixedIndex(Duct dDuct, FamilyInstance dTerminal)
        {
            if (dDuct == null || dTerminal == null)
            {
                return;
            }

            //1.得到风口连接器
            Revit.HYPiping<Duct> v_HyPiping = new Revit.HYPiping<Duct>(dDuct);
            Connector cTerminal = HYRevitTools.GetElementConnector(Domain.DomainHvac, dTerminal);
            if (cTerminal == null)
            {
                return;
            }

            XYZ CenterPoint = (dTerminal.Location as LocationPoint).Point;
            XYZ startP = v_HyPiping.StartConnector.Origin;
            XYZ endP = v_HyPiping.EndConnector.Origin;
            XYZ localHand = null;
            if (cTerminal.CoordinateSystem.BasisZ.IsAlmostEqualTo(new XYZ(0, 0, 1), 0.0001) || cTerminal.CoordinateSystem.BasisZ.IsAlmostEqualTo(new XYZ(0, 0, 1) * -1, 0.0001))
            {
                HYLine line = new HYLine(startP, endP);
                line.MakeUnBound();
                XYZ CentertPoint = line.GetProject(CenterPoint);
                localHand = new XYZ(CentertPoint.X, CentertPoint.Y, CenterPoint.Z);
            }
            else if (cTerminal.CoordinateSystem.BasisZ.Normalize().Z < 0.0001 && cTerminal.CoordinateSystem.BasisZ.Normalize().Z > -0.0001)
            {
                localHand = new XYZ(CenterPoint.X, CenterPoint.Y, startP.Z);
            }

            if (localHand != null)
            {
                new HYRotateFamilyInstance().MoveElem(dTerminal, localHand);
                dDuct.Document.Regenerate();
            }
        }

        /// <summary>
        /// 按风口连接器设置风管尺寸和标高
        /// </summary>
        private void TransferDuctSetting(Connector cTerminal, Duct duct, bool isRotate = false)
        {
            if (cTerminal.Shape == ConnectorSharp.Rect)
            {
                double height = cTerminal.Height;
                double width = cTerminal.Width;
                ElementId levelId = null;
                if (cTerminal.Owner.GetHYLevel() != null)
                {
                    levelId = cTerminal.Owner.GetHYLevel().Id;
                }
                else
                {
                    levelId = cTerminal.Owner.GetParameter(BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM).AsElementId();
                }
                if (duct.GetParameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM) != null)
                {
                    Parameter heightParam = duct.GetParameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
                    Parameter widthParam = duct.GetParameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                    if (isRotate)
                    {
                        heightParam.Set(height);
                        widthParam.Set(width);
                    }
                    else
                    {
                        heightParam.Set(height);
                        widthParam.Set(width);
                    }
                }
                else
                {
                    // A duct without a height parameter is treated as round and gets the terminal
                    // height as its diameter.
                    duct.GetParameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM).Set(height);
                }
                duct.GetParameter(BuiltInParameter.RBS_START_LEVEL_PARAM).Set(levelId);
                return;
            }
            if (cTerminal.Shape == ConnectorSharp.Round)
            {
                double radius = cTerminal.Radius;
                ElementId levelId = null;
                if (cTerminal.Owner.GetHYLevel() != null)
                {
                    levelId = cTerminal.Owner.GetHYLevel().Id;
                }
                else
                {
                    levelId = cTerminal.Owner.GetParameter(BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM).AsElementId();
                }
                if (duct.GetParameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM) != null)
                {
                    duct.GetParameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM).Set(radius * 2);
                }
                else
                {
                    duct.GetParameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM).Set(radius * 2);
                    duct.GetParameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM).Set(radius * 2);
                }
                duct.GetParameter(BuiltInParameter.RBS_START_LEVEL_PARAM).Set(levelId);
            }
        }

        /// <summary>
        /// 获取连接器沿方向偏移后的点
        /// </summary>
        private XYZ GetConnectorOffsetPoint(Connector connector)
        {
            XYZ result = null;
            if (connector != null)
            {
                Transform coordinateSystem = connector.CoordinateSystem;
                result = connector.Origin + 0.1 * coordinateSystem.BasisZ;
            }
            return result;
        }

        /// <summary>
        /// 求两条曲线的交点
        /// </summary>
        private XYZ GetCurveIntersection(Curve curveOne, Curve curveTwo)
        {
            XYZ result = null;
            IntersectionResultArray results;
            SetComparisonResult comparison = curveOne.Intersect(curveTwo, out results);
            if (SetComparisonResult.Disjoint != comparison && !results.IsEmpty)
            {
                result = results[0].XYZPoint;
            }
            return result;
        }

        /// <summary>
        /// Looks for a loaded duct-fitting symbol whose family name equals familyName, and the
        /// first match wins. If there is none, it loads the family file from a path built from
        /// FamilyLocation, the Revit version folder, and the folder and file pattern in
        /// string-table entries 7300 and 7318, then takes its first symbol. Returns null when
        /// loading fails.
        /// </summary>
        private FamilySymbol GetTakeOffFamilySymbol(Revit.HYPiping<Duct> mainHyPiping, Document doc, string familyName)
        {
            bool isFound = false;
            List<Element> elements = HYElementFilter.GetElementByCategory(doc, typeof(FamilySymbol), BuiltInCategory.OST_DuctFitting);
            FamilySymbol result = null;
            foreach (Element item in elements)
            {
                if ((item as FamilySymbol).Family.Name == familyName)
                {
                    isFound = true;
                    result = item as FamilySymbol;
                    break;
                }
            }
            if (!isFound)
            {
                Family family = null;
                string familyPath = Path.Combine(OpenData.Product.FamilyLocation, RevitVersion.Version, StringTable.GetString(7300), string.Format(StringTable.GetString(7318), familyName));
                if (doc.LoadFamily(familyPath, out family))
                {
                    foreach (FamilySymbol symbol in family.GetSymbols())
                    {
                        if (symbol != null)
                        {
                            result = symbol;
                            break;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Performs the same lookup and load as GetTakeOffFamilySymbol, without the piping
        /// argument.
        /// </summary>
        private FamilySymbol LoadTakeOffFamilySymbol(Document doc, string familyName)
        {
            bool isFound = false;
            List<Element> elements = HYElementFilter.GetElementByCategory(doc, typeof(FamilySymbol), BuiltInCategory.OST_DuctFitting);
            FamilySymbol result = null;
            foreach (Element item in elements)
            {
                if ((item as FamilySymbol).Family.Name == familyName)
                {
                    isFound = true;
                    result = item as FamilySymbol;
                    break;
                }
            }
            if (!isFound)
            {
                Family family = null;
                string familyPath = Path.Combine(OpenData.Product.FamilyLocation, RevitVersion.Version, StringTable.GetString(7300), string.Format(StringTable.GetString(7318), familyName));
                if (doc.LoadFamily(familyPath, out family))
                {
                    foreach (FamilySymbol symbol in family.GetSymbols())
                    {
                        if (symbol != null)
                        {
                            result = symbol;
                            break;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Chooses the family name by takeOffType, with 0 giving one name and anything else the
        /// other. It finds the symbol or loads it using the family name plus entry 4488 as the file
        /// name. It then makes that symbol the main's first takeoff choice when CheckFirstTakeOff
        /// reports it is not already.
        /// </summary>
        private FamilySymbol GetDuctTakeOffFamilySymbol(Revit.HYPiping<Duct> mainHyPiping, Document doc, int takeOffType)
        {
            bool isFound = false;
            List<Element> elements = HYElementFilter.GetElementByCategory(doc, typeof(FamilySymbol), BuiltInCategory.OST_DuctFitting);
            FamilySymbol result = null;
            string familyName = takeOffType == 0 ? StringTable.GetString(7164) : StringTable.GetString(7358);
            foreach (Element item in elements)
            {
                FamilySymbol symbol = item as FamilySymbol;
                if (symbol != null && symbol.Family.Name == familyName)
                {
                    isFound = true;
                    result = item as FamilySymbol;
                    break;
                }
            }
            if (!isFound)
            {
                Family family = null;
                string fileName = familyName + StringTable.GetString(4488);
                string familyPath = Path.Combine(OpenData.Product.FamilyLocation, RevitVersion.Version, StringTable.GetString(7300), fileName);
                if (doc.LoadFamily(familyPath, out family))
                {
                    foreach (FamilySymbol symbol in family.GetSymbols())
                    {
                        if (symbol != null)
                        {
                            result = symbol;
                            break;
                        }
                    }
                }
            }
            if (!mainHyPiping.CheckFirstTakeOff(familyName))
            {
                mainHyPiping.ChangeFirstTakeOff(result);
            }
            return result;
        }

        /// <summary>
        /// Places a takeoff where the two ducts' axes cross. First, the routing-preference rule
        /// lists in group 6 of both duct types are saved and fs is set as the first takeoff on
        /// each; afterwards the saved lists are written back. The duct whose curve contains the
        /// crossing becomes the main, and the other supplies the branch connector, which must be
        /// free. Returns null without error when the axes do not meet. A crossing on neither curve,
        /// or a busy connector, throws.
        /// </summary>
        public FamilyInstance ConnectDucts(IList<Duct> ducts, IList<XYZ> xyzs, FamilySymbol fs)
        {
            FamilyInstance fitting = null;
            try
            {
                // Fewer than two ducts or points throws before anything is changed.
                if (ducts.Count < 2 || xyzs.Count < 2)
                {
                    throw new ArgumentNullException(StringTable.GetString(322), StringTable.GetString(234));
                }
                Document doc = ducts[0].Document;
                Revit.HYPiping<Duct> hyPipingOne = new Revit.HYPiping<Duct>(ducts[0], xyzs[0]);
                Revit.HYPiping<Duct> hyPipingTwo = new Revit.HYPiping<Duct>(ducts[1], xyzs[1]);
                IList<RoutingPreferenceRule> rules = UnifiedModified.GetSegmentRuleFitting(ducts[0].DuctType, 6);
                IList<RoutingPreferenceRule> rulesTwo = UnifiedModified.GetSegmentRuleFitting(ducts[1].DuctType, 6);
                if (!hyPipingOne.CheckFirstTakeOff(fs.FamilyName))
                {
                    hyPipingOne.ChangeFirstTakeOff(fs);
                }
                if (!hyPipingTwo.CheckFirstTakeOff(fs.FamilyName))
                {
                    hyPipingTwo.ChangeFirstTakeOff(fs);
                }
                doc.Regenerate();
                XYZ intersection = hyPipingOne.IntersectionPoint(hyPipingTwo.Piping);
                if (intersection != null)
                {
                    Duct mainDuct = null;
                    Connector branchConnector = null;
                    // Whichever curve contains the crossing becomes the main, and ducts[0] is
                    // tested first.
                    if (hyPipingOne.IsPointOnPipingCurve(intersection))
                    {
                        mainDuct = hyPipingOne.Piping;
                        branchConnector = hyPipingTwo.GetAppropriateConnector(intersection);
                    }
                    else if (hyPipingTwo.IsPointOnPipingCurve(intersection))
                    {
                        mainDuct = hyPipingTwo.Piping;
                        branchConnector = hyPipingOne.GetAppropriateConnector(intersection);
                    }
                    if (mainDuct != null && branchConnector != null && !branchConnector.IsConnected)
                    {
                        fitting = doc.Create.NewTakeoffFitting(branchConnector, mainDuct);
                    }
                    else
                    {
                        throw new Exception(StringTable.GetString(348));
                    }
                }
                // Both lists were captured before ChangeFirstTakeOff, so when the two ducts share
                // one type both writes store the same original list.
                UnifiedModified.SetSegmentRuleFitting(ducts[1].DuctType, 6, rulesTwo);
                UnifiedModified.SetSegmentRuleFitting(ducts[0].DuctType, 6, rules);
                return fitting;
            }
            catch (Exception e)
            {
                if (!e.Message.Contains(StringTable.GetString(348)))
                {
                    throw new Exception(StringTable.GetString(13576));
                }
                throw e;
            }
        }

        /// <summary>
        /// 将支管平移至主风管中心线上
        /// </summary>
        private void AlignBranchDuctToMain(Revit.HYPiping<Duct> hyPiping, Duct dudtTwo)
        {
            HYLine hyLine = new HYLine(hyPiping.StartConnector.Origin, hyPiping.EndConnector.Origin);
            hyLine.MakeUnBound();
            Revit.HYPiping<Duct> beAlignP = new Revit.HYPiping<Duct>(dudtTwo);

            XYZ beAlign = beAlignP.StartConnector.Origin;
            XYZ unAlign = beAlignP.StartConnector.Origin.Subtract(beAlignP.EndConnector.Origin).Normalize();
            XYZ closeGount = hyLine.GetProject(beAlign);
            HYLine hyLinectB = new HYLine(closeGount, closeGount.Add(unAlign));
            hyLinectB.MakeUnBound();
            XYZ xyzOffsetV = hyLinectB.GetProject(beAlign).Subtract(beAlign);
            if (xyzOffsetV == null || xyzOffsetV.IsAlmostEqualTo(new XYZ(0, 0, 0), 0.0001))
            {
                return;
            }
            new Revit.HYRotateFamilyInstance().MoveElement(xyzOffsetV, dudtTwo);
        }

        /// <summary>
        /// Puts first the piece for which HYLine.IsPointOnLine accepts the projection of
        /// globalPoint onto its own axis, testing mainDucts[0] first. When neither piece passes,
        /// the piece whose midpoint is nearer globalPoint comes first, with ties going to
        /// mainDucts[0]. Only the first two entries are used, and fewer than two gives an empty
        /// list.
        /// </summary>
        public IList<Duct> OrderSplitDucts(IList<Duct> mainDucts, XYZ globalPoint)
        {
            IList<Duct> result = new List<Duct>();
            if (mainDucts == null || mainDucts.Count < 2)
            {
                return result;
            }

            Revit.HYPiping<Duct> firstHyPiping = new Revit.HYPiping<Duct>(mainDucts[0]);
            Revit.HYPiping<Duct> secondHyPiping = new Revit.HYPiping<Duct>(mainDucts[1]);
            HYLine firstLine = new HYLine(firstHyPiping.StartConnector.Origin, firstHyPiping.EndConnector.Origin);
            firstLine.MakeUnBound();
            HYLine secondLine = new HYLine(secondHyPiping.StartConnector.Origin, secondHyPiping.EndConnector.Origin);
            secondLine.MakeUnBound();
            XYZ firstProject = firstLine.GetProject(globalPoint);
            XYZ secondProject = secondLine.GetProject(globalPoint);
            if (firstLine.IsPointOnLine(firstProject))
            {
                result.Add(mainDucts[0]);
                result.Add(mainDucts[1]);
            }
            else if (secondLine.IsPointOnLine(secondProject))
            {
                result.Add(mainDucts[1]);
                result.Add(mainDucts[0]);
            }
            else
            {
                XYZ firstMiddle = (HYRevitTools.GetElementCurve(mainDucts[0], 0) + HYRevitTools.GetElementCurve(mainDucts[0], 1)) / 2;
                XYZ secondMiddle = (HYRevitTools.GetElementCurve(mainDucts[1], 0) + HYRevitTools.GetElementCurve(mainDucts[1], 1)) / 2;
                if (firstMiddle.DistanceTo(globalPoint) <= secondMiddle.DistanceTo(globalPoint))
                {
                    result.Add(mainDucts[0]);
                    result.Add(mainDucts[1]);
                }
                else
                {
                    result.Add(mainDucts[1]);
                    result.Add(mainDucts[0]);
                }
            }
            return result;
        }

        /// <summary>
        /// 按风管方向旋转管件和支管
        /// </summary>
        private static void RotateFittingToDuct(FamilyInstance fitting, Revit.HYPiping<Duct> hyPiping, Duct duct, Document doc)
        {
            if (fitting.HandOrientation.Normalize().IsAlmostEqualTo(XYZ.BasisZ) || fitting.HandOrientation.Normalize().IsAlmostEqualTo(-XYZ.BasisZ))
            {
                LocationCurve locationCurve = hyPiping.Piping.Location as LocationCurve;
                if (locationCurve != null && locationCurve.Curve as Line != null)
                {
                    XYZ direction = (locationCurve.Curve as Line).Direction;
                    HYRotateFamilyInstance hyRotateFI = new HYRotateFamilyInstance();
                    double angle = doc.ActiveView.RightDirection.Normalize().AngleTo(direction);
                    angle = direction.AngleTo(doc.ActiveView.UpDirection) > Math.PI * 0.5 ? Math.PI - angle : angle;
                    hyRotateFI.RotateElem(doc, fitting, angle * 180 / Math.PI);
                    List<ElementId> elementIds = new List<ElementId>() { duct.Id };
                    XYZ fittingPoint = (fitting.Location as LocationPoint).Point;
                    Line axis = Line.CreateBound(fittingPoint, fittingPoint + XYZ.BasisZ);
                    if (axis != null)
                    {
                        ElementTransformUtils.RotateElements(doc, elementIds, axis, Math.PI * 0.5 + angle);
                    }
                    doc.Regenerate();
                }
            }
        }

        /// <summary>
        /// Joins one terminal near a duct end with an elbow instead of a takeoff, returning 1 or 0.
        /// Clean code 22 aligns the terminal height and draws a stub. Clean code 33 moves the
        /// terminal onto the main first. Flagged code 33 builds an offset duct with an elbow and
        /// aligns it. The final elbow joins the main's end connector nearest the terminal's
        /// projection with the new duct's end nearest it, and only when both are free.
        /// </summary>
        private int DirectSideConnectStandAloneTerminalNew(Duct xMainDuct, FamilyInstance xTerminal, int terminalConnType, int alignType)
        {
            int result = 0;
            //开启事务
            SubTransaction st = null;
            if (xMainDuct == null || xTerminal == null)
            {
                return result;
            }
            try
            {
                Document doc = xMainDuct.Document;
                st = new SubTransaction(doc);
                st.Start();
                Revit.HYPiping<Duct> mainHyPiping = new Revit.HYPiping<Duct>(xMainDuct);
                HYLine mainLine = new HYLine(mainHyPiping.StartConnector.Origin, mainHyPiping.EndConnector.Origin);
                XYZ xOrigin = ((LocationPoint)(xTerminal.Location)).Point;
                XYZ projectP = mainLine.GetProject(xOrigin);
                // A null projection returns 0, and finally then rolls back.
                if (projectP == null)
                {
                    return result;
                }
                bool beFlex = terminalConnType == 1;
                HYDuctConnect hyductConnect = new HYDuctConnect();
                int col = -1;
                if (string.IsNullOrEmpty(hyductConnect.CheckTerminalBeCovered(xMainDuct, xTerminal, ref col, false)) && (col == 22 || col == 33))
                {
                    Duct terminalDuct = null;
                    if (col == 22)
                    {
                        AlignTerminalCenterByDuctP(xMainDuct, xTerminal, alignType);
                        terminalDuct = ReorganizedTakeOftDuct(xMainDuct, xTerminal, beFlex);
                    }
                    else
                    {
                        DirectConnectTerminalFixedIndex(xMainDuct, xTerminal);
                        terminalDuct = ReorganizedTakeOftDuct(xMainDuct, xTerminal, beFlex);
                    }
                    Revit.HYPiping<Duct> cFitP = new Revit.HYPiping<Duct>(terminalDuct);
                    Connector ductMain = mainHyPiping.GetCloseConnector(projectP, false);
                    Connector ductTerminal = cFitP.GetCloseConnector(projectP, false);
                    // When either chosen end is already connected, the result stays 0 but the
                    // subtransaction still commits the new ducts.
                    if (ductMain != null && ductTerminal != null && !ductMain.IsConnected && !ductTerminal.IsConnected)
                    {
                        result = doc.Create.NewElbowFitting(ductMain, ductTerminal) == null ? 0 : 1;
                    }
                }
                else if (col == 33)
                {
                    Duct offsetDuct = CreateOffsetTerminalDuct(xMainDuct, xTerminal, beFlex);
                    UnionSetAlignType(xMainDuct, offsetDuct, alignType);
                    Revit.HYPiping<Duct> cFitP = new Revit.HYPiping<Duct>(offsetDuct);
                    Connector ductMain = mainHyPiping.GetCloseConnector(projectP, false);
                    Connector ductTerminal = cFitP.GetCloseConnector(projectP, false);
                    if (ductMain != null && ductTerminal != null && !ductMain.IsConnected && !ductTerminal.IsConnected)
                    {
                        result = doc.Create.NewElbowFitting(ductMain, ductTerminal) == null ? 0 : 1;
                    }
                }
                st.Commit();
            }
            catch (Exception)
            {
                result = 0;
            }
            finally
            {
                TransactionStatus stStatus = st.GetStatus();
                if (TransactionStatus.Committed != stStatus)
                {
                    //3.回滚
                    st.RollBack();
                }
            }
            return result;
        }

        /// <summary>
        /// 创建风管并用软管连接风口
        /// </summary>
        private Duct CreateFlexConnectedDuct(Document doc, Connector cTerminal, Revit.HYPiping<Duct> mainHyPiping)
        {
            Duct duct = null;
            SubTransaction st = new SubTransaction(doc);
            try
            {
                st.Start();
                double minSegLength = UnitConvert.CovertToAPI(offset, DisplayUnitType.DUT_MILLIMETERS);
                XYZ builderP = cTerminal.Origin + cTerminal.CoordinateSystem.BasisZ * minSegLength;
                XYZ prolongP = cTerminal.Origin + cTerminal.CoordinateSystem.BasisZ * minSegLength * 2;
                FlexDuctType flexDuctType = HYRevitTools.GetContainNameElement(HYElementFilter.GetElementByCategory(doc, BuiltInCategory.OST_FlexDuctCurves), HYRevitTools.GetConnectorSharpName(cTerminal)) as FlexDuctType;
                duct = HYRevitTools.NewDuct(mainHyPiping.Piping, builderP, prolongP);
                TransferDuctSetting(cTerminal, duct, false);
                // The rigid duct end nearest the connector, at offset, is the one the flex duct
                // reaches.
                Connector dbConnector = new Revit.HYPiping<Duct>(duct).GetCloseConnector(cTerminal.Origin, false);
                FlexDuct flexDuct = doc.Create.NewFlexDuct(cTerminal, dbConnector, flexDuctType);
                TransferConnectorSetting(cTerminal, flexDuct);
                doc.Regenerate();
                st.Commit();
                return duct;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                //1.检查是否开始事务
                TransactionStatus stStatus = st.GetStatus();
                if (st != null && TransactionStatus.Committed != stStatus)
                {
                    //3.回滚
                    st.RollBack();
                }
            }
        }

        /// <summary>
        /// Runs only when the flex duct's first connector has the same profile as the terminal.
        /// Every flex connector then takes the terminal's width and height for rectangular or oval,
        /// or its radius for round.
        /// </summary>
        private void TransferConnectorSetting(Connector cTerminal, FlexDuct flexDuct)
        {
            List<Connector> connectors = HYRevitTools.GetConnectorAll(flexDuct);
            if (connectors != null && connectors.Count > 0 && connectors[0].Shape == cTerminal.Shape)
            {
                foreach (Connector connector in connectors)
                {
                    if (cTerminal.Shape == ConnectorSharp.Rect || cTerminal.Shape == ConnectorSharp.Oval)
                    {
                        connector.Width = cTerminal.Width;
                        connector.Height = cTerminal.Height;
                    }
                    else if (cTerminal.Shape == ConnectorSharp.Round)
                    {
                        connector.Radius = cTerminal.Radius;
                    }
                }
            }
        }

        /// <summary>
        /// Accepts a dot product within ±1e-9. The call site passes unit vectors, so only angles
        /// within about 1e-9 rad of 90 degrees pass.
        /// </summary>
        public bool IsPerpendicular(XYZ vector1, XYZ vector2)
        {
            if (vector1 == XYZ.Zero || vector2 == XYZ.Zero)
            {
                return false;
            }
            double dotProduct = vector1.DotProduct(vector2);
            return dotProduct > -1e-09 && dotProduct < 1e-09;
        }

        /// <summary>
        /// 按对齐方式从主风管引出到风口的风管
        /// </summary>
        private Duct CreateAlignedTerminalDuct(Duct mainDuct, FamilyInstance terminal, int alignType, bool beFlex)
        {
            Duct result = null;
            if (terminal == null || mainDuct == null)
            {
                return result;
            }
            Document doc = mainDuct.Document;
            HYRotateFamilyInstance rotate = new HYRotateFamilyInstance();
            Revit.HYPiping<Duct> mainHyPiping = new Revit.HYPiping<Duct>(mainDuct);
            Connector cTerminal = HYRevitTools.GetElementConnector(Domain.DomainHvac, terminal);
            double mainHeight = mainHyPiping.GetHeightOrDiameter();
            HYLine hyMainline = new HYLine(mainHyPiping.StartConnector.Origin, mainHyPiping.EndConnector.Origin);
            hyMainline.MakeUnBound();
            XYZ xyzTProject = hyMainline.GetProject(cTerminal.Origin);
            XYZ newPoint = new XYZ(xyzTProject.X, xyzTProject.Y, xyzTProject.Z);
            if (alignType == 0)
            {
                newPoint = new XYZ(newPoint.X, newPoint.Y, newPoint.Z + mainHeight / 2);
            }
            if (alignType == 2)
            {
                newPoint = new XYZ(newPoint.X, newPoint.Y, newPoint.Z - mainHeight / 2);
            }
            if (beFlex)
            {
                double minSegLength = UnitConvert.CovertToAPI(offset, DisplayUnitType.DUT_MILLIMETERS);
                XYZ startPoint = cTerminal.Origin + cTerminal.CoordinateSystem.BasisZ * minSegLength;
                FlexDuctType flexDuctType = HYRevitTools.GetContainNameElement(HYElementFilter.GetElementByCategory(doc, BuiltInCategory.OST_FlexDuctCurves), HYRevitTools.GetConnectorSharpName(cTerminal)) as FlexDuctType;
                result = HYRevitTools.NewDuct(mainDuct, startPoint, newPoint);
                TransferDuctSetting(cTerminal, result, false);
                Connector ductConnector = new Revit.HYPiping<Duct>(result).GetCloseConnector(cTerminal.Origin, false);
                FlexDuct flexDuct = doc.Create.NewFlexDuct(cTerminal, ductConnector, flexDuctType);
                TransferConnectorSetting(cTerminal, flexDuct);
                doc.Regenerate();
                rotate.MovePiping(result);
            }
            else
            {
                // The rigid duct starts on the main side and ends at the connector, the reverse of
                // the stub in ReorganizedTakeOftDuct.
                result = HYRevitTools.NewDuct(mainDuct, newPoint, cTerminal.Origin);
                doc.Regenerate();
                TransferDuctSetting(cTerminal, result, false);
                rotate.MovePiping(result);
                Revit.HYPiping<Duct> resultHyPiping = new Revit.HYPiping<Duct>(result);
                if (resultHyPiping.BeRotateDuct(terminal))
                {
                    resultHyPiping.Rotate90();
                }
                resultHyPiping.GetCloseConnector(cTerminal.Origin, false).ConnectTo(cTerminal);
                doc.Regenerate();
            }
            return result;
        }

        /// <summary>
        /// 判断风口相对风管的偏移是否超出范围
        /// </summary>
        private bool CheckLocation(Revit.HYPiping<Duct> hyPiping, FamilyInstance terminal, bool includeDis, bool checkBoth = false, float factor = 1.5f)
        {
            if (hyPiping == null || terminal == null)
            {
                return false;
            }
            double ductWidth = HYRevitTools.GetDuctWidthorDiameter(hyPiping.Piping);
            double ductHeight = HYRevitTools.GetDuctHeightorDiameter(hyPiping.Piping);
            Connector cTerminal = HYRevitTools.GetElementConnector(Domain.DomainHvac, terminal);
            HYLine line = new HYLine(hyPiping.StartConnector.Origin, hyPiping.EndConnector.Origin);
            line.MakeUnBound();
            XYZ projectPoint = line.GetProject(cTerminal.Origin);
            XYZ levelPoint = new XYZ(projectPoint.X, projectPoint.Y, cTerminal.Origin.Z);
            double horizontalDistance = 0;
            double verticalDistance = 0;
            if (IsVerticalTerminal(terminal))
            {
                horizontalDistance = levelPoint.DistanceTo(cTerminal.Origin);
                verticalDistance = levelPoint.DistanceTo(projectPoint);
                if (includeDis)
                {
                    if (verticalDistance > ductHeight / 2 * factor)
                    {
                        return true;
                    }
                }
                else if (horizontalDistance > ductWidth / 2 * factor && verticalDistance > ductHeight / 2 * factor)
                {
                    return true;
                }
            }
            else
            {
                horizontalDistance = levelPoint.DistanceTo(cTerminal.Origin);
                verticalDistance = levelPoint.DistanceTo(projectPoint);
                if (includeDis && horizontalDistance > ductWidth / 2 * factor)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
