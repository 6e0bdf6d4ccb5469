using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using Xunit;
using static WelviVio.HVAC.Tests.Model;

namespace WelviVio.HVAC.Tests
{
    public class TerminalTests
    {
        /// <summary>Places an air terminal with one supply connector facing dir (round when w == 0, diameter h; none when dir is null).</summary>
        internal static FamilyInstance Terminal(Model m, XYZ at, XYZ dir, double w = 400 * Mm, double h = 200 * Mm)
        {
            string file = Path.Combine(Path.GetTempPath(), "hvac-terminal-" + Guid.NewGuid().ToString("N"), "风口" + m.Fittings().Length + ".rfa");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            string conn = w == 0 ? FormattableString.Invariant($"Round;0;0;{h / 2}") : FormattableString.Invariant($"Rectangular;{w};{h};0");
            File.WriteAllText(file, "category=OST_DuctTerminal\n" + (dir == null ? "" : FormattableString.Invariant($"connector=0,0,0;{dir.X},{dir.Y},{dir.Z};{conn};SupplyAir\n")));
            m.Doc.LoadFamily(file, out Family family);
            FamilySymbol symbol = (FamilySymbol)m.Doc.GetElement(family.GetFamilySymbolIds().First());
            symbol.Activate();
            return m.Doc.Create.NewFamilyInstance(at, symbol, m.Level, StructuralType.NonStructural);
        }

        private static FamilyInstance[] Fittings(Model m) => m.Fittings().Where(f => f.MEPModel is MechanicalFitting).ToArray();

        private static Duct[] Ducts(Model m) => new FilteredElementCollector(m.Doc).OfClass(typeof(Duct)).Cast<Duct>().ToArray();

        private static Connector[] Ports(Element e) => (e is Duct d ? d.ConnectorManager : ((FamilyInstance)e).MEPModel.ConnectorManager).Connectors.Cast<Connector>().ToArray();

        /// <summary>
        /// A branch built from the terminals to the main duct on the line y = 0, z = 10: every element is reached from the
        /// terminal through joined ports, each joined duct end sits on its port, every duct off the main's line is joined
        /// at both ends, and the branch reaches the main (or a takeoff, whose inner port is left open on the main's side).
        /// </summary>
        private static void AssertBranchToMain(Model m, FamilyInstance terminal)
        {
            HashSet<int> reached = new HashSet<int>();
            Stack<Element> todo = new Stack<Element>(new[] { terminal });
            while (todo.Count > 0)
            {
                Element e = todo.Pop();
                if (reached.Add(e.Id.IntegerValue))
                {
                    foreach (Connector c in Ports(e))
                    {
                        foreach (Connector r in c.AllRefs)
                        {
                            Assert.True(!(e is Duct) || r.Origin.IsAlmostEqualTo(c.Origin), "port off its duct end");
                            todo.Push(r.Owner);
                        }
                    }
                }
            }
            Func<XYZ, bool> onMain = p => Math.Abs(p.Y) < 1e-6 && Math.Abs(p.Z - 10) < 1e-6;
            Func<Element, bool> isMain = e => e is Duct && Ports(e).All(c => onMain(c.Origin));
            Assert.All(Ducts(m).Cast<Element>().Concat(m.Fittings()).Where(e => !isMain(e)), e => Assert.Contains(e.Id.IntegerValue, reached));
            Assert.All(Ducts(m).Where(d => !isMain(d)), d => Assert.All(Ports(d), c => Assert.True(c.IsConnected)));
            Assert.True(Ducts(m).Any(d => isMain(d) && reached.Contains(d.Id.IntegerValue)) || Fittings(m).SelectMany(Ports)
                .Any(c => !c.IsConnected && onMain(c.Origin + c.CoordinateSystem.BasisZ * Math.Sqrt(c.Origin.Y * c.Origin.Y + (c.Origin.Z - 10) * (c.Origin.Z - 10)))));
        }

        [Fact]
        public void ElbowJoinsTerminalBesideDuctEnd()
        {
            Model m = new Model();
            m.Rule(RoutingPreferenceRuleGroupType.Elbows, "连接件", "矩形弯头");
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance terminal = Terminal(m, P(10, 5), new XYZ(0, -1, 0));
            string msg = "";
            Assert.True(new HYDuctConnect().DuctConnectTerminalByElbow(duct, terminal, ref msg, 0), msg);
            FamilyInstance elbow = Assert.Single(Fittings(m));
            // The elbow joins the duct end and the stub that runs on to the terminal.
            Assert.Equal(new[] { duct.Id }.Concat(Joined(terminal)), Joined(elbow).OrderBy(id => id.IntegerValue));
        }

        [Fact]
        public void TakeoffJoinsTerminalBelowDuct()
        {
            Model m = new Model();
            m.Rule(RoutingPreferenceRuleGroupType.Junctions, "风管管件", "活动中心(飞心造)");
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance terminal = Terminal(m, P(5, 0, 7), XYZ.BasisZ);
            string msg = "";
            Assert.True(new HYDuctConnect().DuctConnectAirTerminalTakeOff(duct, terminal, ref msg, 0, false), msg);
            FamilyInstance takeoff = Assert.Single(Fittings(m));
            // The riser from the terminal ends in the takeoff, which sits on the duct's bottom face.
            Assert.Equal(Joined(terminal), Joined(takeoff));
            Assert.Equal(10 - 100 * Mm, takeoff.MEPModel.ConnectorManager.Lookup(2).Origin.Z, 6);
            // Top alignment leaves the riser between the takeoff's tap and the terminal.
            Curve riser = ((LocationCurve)m.Doc.GetElement(Joined(terminal).Single()).Location).Curve;
            Assert.Equal(10 - 100 * Mm, riser.GetEndPoint(0).Z, 6);
            Assert.Equal(7, riser.GetEndPoint(1).Z, 6);
        }

        [Fact]
        public void ElbowRiserToTerminalAboveDuctEndStaysOnItsEnds()
        {
            // HYDuctConnect.cs:92 with top alignment: the riser runs from the stub down to the duct end, an elbow at each.
            Model m = new Model();
            m.Rule(RoutingPreferenceRuleGroupType.Elbows, "连接件", "矩形弯头");
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance terminal = Terminal(m, P(10, 5, 13.5), new XYZ(0, -1, 0));
            string msg = "";
            Assert.True(new HYDuctConnect().DuctConnectTerminalByElbow(duct, terminal, ref msg, 0), msg);
            ElementId[][] joined = Fittings(m).Select(Joined).ToArray();
            Assert.Equal(new[] { Joined(terminal).Single(), duct.Id }, new[] { joined[0][0], joined[1][0] });
            Curve riser = ((LocationCurve)m.Doc.GetElement(joined[0].Intersect(joined[1]).Single()).Location).Curve;
            // from the stub's height (13.5) to the duct's (10), each end on its elbow's port 0.5 ft from the corner
            Assert.Equal(new[] { 13.0, 10.5 }, new[] { riser.GetEndPoint(0).Z, riser.GetEndPoint(1).Z }.Select(z => Math.Round(z, 6)));
        }

        [Fact]
        public void TeeJoinsTerminalBesideDuct()
        {
            Model m = new Model();
            m.Rule(RoutingPreferenceRuleGroupType.Junctions, "连接件", "矩形三通");
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance terminal = Terminal(m, P(5, 3), new XYZ(0, -1, 0));
            string msg = "";
            Assert.True(new HYDuctConnect().DuctConnectAirTerminalTee(duct, terminal, ref msg), msg);
            FamilyInstance tee = Assert.Single(Fittings(m));
            Assert.Equal(3, Joined(tee).Distinct().Count());
        }

        [Fact]
        public void VerticalTerminalFacingDuctEndIsJoinedDirectly()
        {
            Model m = new Model();
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance terminal = Terminal(m, P(15, 0), new XYZ(-1, 0, 0));
            string msg = "";
            List<Duct> joined = null;
            Assert.True(new HYDuctConnect().ConnectVerticalTerminal(terminal, duct, ref msg, ref joined), msg);
            Assert.Equal(duct.Id, Assert.Single(joined).Id);
        }

        [Theory]
        [InlineData(800, "风管转换_矩形转矩形_常规")]
        [InlineData(0, "风管转换_圆形转矩形_常规")]
        public void TransitionJoinsLargerTerminal(int width, string family)
        {
            Model m = new Model();
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance terminal = Terminal(m, P(10, 5), new XYZ(0, -1, 0), width * Mm, 500 * Mm);
            Duct branch = new HYDuctConnect().DuctTransitionConnectTerminal(duct, terminal, m.Doc, P(10, 5), P(10, 0), out FamilyInstance transition);
            Assert.Equal(family, transition.Symbol.Family.Name);
            Assert.Equal(new[] { terminal.Id, branch.Id }, Joined(transition).OrderBy(id => id.IntegerValue));
        }

        // TerminalTakeOffAligned.cs:297/313: a terminal beside the duct takes the shipped takeoff of the duct's shape, at the end of an elbowed branch.
        [Theory]
        [InlineData(false, "直接头均匀送风段管-setup")]
        [InlineData(true, "段管-均分3侧送+连管")]
        public void TakeoffJoinsTerminalBesideDuct(bool round, string family)
        {
            Model m = new Model();
            m.Rule(RoutingPreferenceRuleGroupType.Elbows, "连接件", "矩形弯头");
            Duct duct = m.Duct(P(0, 0), P(10, 0), round);
            FamilyInstance terminal = Terminal(m, P(5, 3, 7), XYZ.BasisZ, 200 * Mm, 200 * Mm);
            string msg = "";
            Assert.True(new HYDuctConnect().DuctConnectAirTerminalTakeOff(duct, terminal, ref msg, 0, false), msg);
            FamilyInstance takeoff = Assert.Single(Fittings(m), f => f.Symbol.Family.Name == family);
            FamilyInstance elbow = Assert.Single(Fittings(m), f => f.Symbol.Family.Name == "矩形弯头");
            Assert.Equal(new[] { Joined(terminal).Single(), Joined(takeoff).Single() }, Joined(elbow));
        }

        [Fact]
        public void TerminalBelowDuctIsCovered()
        {
            Model m = new Model();
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance terminal = Terminal(m, P(5, 0, 10 - 100 * Mm), XYZ.BasisZ, 300 * Mm, 150 * Mm);
            int connType = 0;
            Assert.Equal("", new HYDuctConnect().CheckTerminalBeCovered(duct, terminal, ref connType));
            Assert.Equal(33, connType);
        }

        [Fact]
        public void ElbowRefusesTerminalNotFacingAcrossDuct()
        {
            Model m = new Model();
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance terminal = Terminal(m, P(15, 0), new XYZ(-1, 0, 0));
            string msg = "";
            Assert.False(new HYDuctConnect().DuctConnectTerminalByElbow(duct, terminal, ref msg, 0));
            Assert.Equal("终端连接件方向与风管方向不垂直。", msg);
        }

        [Fact]
        public void TakeoffRefusesConnectedTerminal()
        {
            Model m = new Model();
            m.Rule(RoutingPreferenceRuleGroupType.Junctions, "风管管件", "活动中心(飞心造)");
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance terminal = Terminal(m, P(5, 0, 7), XYZ.BasisZ);
            string msg = "";
            Assert.True(new HYDuctConnect().DuctConnectAirTerminalTakeOff(duct, terminal, ref msg, 0, false));
            Assert.False(new HYDuctConnect().DuctConnectAirTerminalTakeOff(duct, terminal, ref msg, 0, false));
            Assert.Equal(WelviVio.Prompts.风口连接失败, msg);
        }

        [Fact]
        public void HTTeeJoinsSmallerTerminalBesideRectangularDuct()
        {
            // TerminalTee.cs:257: a branch smaller than the duct takes the HT tee (AngleFittingOption.Teename_HT).
            Model m = new Model();
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance terminal = Terminal(m, P(5, 3), new XYZ(0, -1, 0), 200 * Mm, 100 * Mm);
            string msg = "";
            Assert.True(new HYDuctConnect().ConnectAirTerminalByTee(duct, terminal, P(0, 0), ref msg, 0));
            Assert.Equal("", msg);
            FamilyInstance tee = Assert.Single(Fittings(m));
            Assert.Equal(WelviVio.Revit.HVAC.AngleFittingOption.Teename_HT, tee.Symbol.Family.Name);
            Assert.Equal(new[] { duct.Id, Joined(terminal).Single() }, Joined(tee).Take(3).Where((id, i) => i != 1));
        }

        [Fact]
        public void TeeJoinsTerminalBesideRectangularDuct()
        {
            // TerminalTee.cs:169 on a duct sized like the terminal: "H型三通: 标准" (loaded in the project) is sized through 高度1-3.
            Model m = new Model();
            m.Symbol("连接件", "H型三通");
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance terminal = Terminal(m, P(5, 3), new XYZ(0, -1, 0));
            string msg = "";
            Assert.True(new HYDuctConnect().ConnectAirTerminalByTee(duct, terminal, P(0, 0), ref msg, 0));
            Assert.Equal("", msg);
            ElementId[] joined = Joined(Assert.Single(Fittings(m)));
            Assert.Equal(new[] { duct.Id, Joined(terminal).Single() }, new[] { joined[0], joined[2] });
            Assert.Equal(3, joined.Distinct().Count());
        }

        [Theory]
        [InlineData(14, 5, -1, 0)]
        [InlineData(5, 1.5, 0, -1)]
        public void VerticalTerminalBranchTakesStubPlace(double x, double y, double facingX, double facingY)
        {
            // VerticalTerminalFittings.cs:207 codes 13 (two elbows to the duct end) and 21 (takeoff): the branch built goes on the terminal, the stub goes.
            Model m = new Model();
            m.Rule(RoutingPreferenceRuleGroupType.Elbows, "连接件", "矩形弯头");
            m.Rule(RoutingPreferenceRuleGroupType.Junctions, "连接件", "矩形三通");
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance terminal = Terminal(m, P(x, y), new XYZ(facingX, facingY, 0), 150 * Mm, 150 * Mm);
            string msg = "";
            Assert.True(new HYDuctConnect().ConnectVerticalTerminal(duct, terminal, null, ref msg), msg);
            Assert.Equal("", msg);
            AssertBranchToMain(m, terminal);
        }

        [Theory]
        [InlineData(-5, 0, 10, -1, 0, "风管在风口上方已封闭，请自行处理。")]
        [InlineData(5, 3, 10, 0, 1, "风管与末端连接点距离过大，无法连接。")]
        [InlineData(14, 0, 11.5, -1, 0, "两风管方向不相交无法进行连接专业处理，建议使用点连接方式！")]
        [InlineData(5, 0.01, 10.2, 0, -1, "风管在末端后侧，无法连接")]
        public void VerticalTerminalFacingAwayIsRefused(double x, double y, double z, double facingX, double facingY, string expected)
        {
            // Beyond the duct end facing along it (code 100), beside the duct facing away (code 200), over the duct's line
            // beyond its end (code 122) so far that NewLHWFitting's 45 degree offset from the stub lands past the duct end,
            // or on the duct's axis within its height (code 219).
            Model m = new Model();
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance terminal = Terminal(m, P(x, y, z), new XYZ(facingX, facingY, 0));
            string msg = "";
            List<Duct> joined = null;
            Assert.False(new HYDuctConnect().ConnectVerticalTerminal(terminal, duct, ref msg, ref joined));
            Assert.Equal(expected, msg);
            // The refusal leaves the model as it was: the classification stub is rolled back.
            Assert.Equal(duct.Id, Assert.Single(Ducts(m)).Id);
            Assert.Empty(Joined(terminal));
        }

        // A round terminal takes the round-to-rectangular transition (TerminalTransition.cs:236).
        [Theory]
        [InlineData(800)]
        [InlineData(0)]
        public void DuctJoinsLargerTerminalByTransition(int width)
        {
            Model m = new Model();
            Duct duct = m.Duct(P(10, 0), P(10, 4));
            FamilyInstance terminal = Terminal(m, P(10, 5), new XYZ(0, -1, 0), width * Mm, 500 * Mm);
            new HYDuctConnect().ConnectDuctAndTerminal(duct, terminal.MEPModel.ConnectorManager.Lookup(1));
            FamilyInstance transition = Assert.Single(Fittings(m));
            Assert.Equal(new[] { duct.Id, terminal.Id }, Joined(transition).OrderBy(id => id.IntegerValue));
        }

        [Fact]
        public void CoverCheckAsksForRectangularConnector()
        {
            Model m = new Model();
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance terminal = Terminal(m, P(5, 0, 9), XYZ.BasisZ, 0, 150 * Mm);
            int connType = 0;
            Assert.Equal("族实例必须是带有矩形连接件。", new HYDuctConnect().CheckTerminalBeCovered(duct, terminal, ref connType));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        [InlineData(4)]
        public void ElbowEntriesJoinTerminalBesideDuctEnd(int entry)
        {
            // New.cs:436, New.cs:752, TerminalElbowTakeOff.cs:32, TerminalElbow.cs:181, TerminalElbow.cs:279.
            Model m = new Model();
            m.Rule(RoutingPreferenceRuleGroupType.Elbows, "连接件", "矩形弯头");
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance terminal = Terminal(m, P(10, 5), new XYZ(0, -1, 0));
            string msg = "";
            HYDuctConnect hdc = new HYDuctConnect();
            bool ok = entry == 0 ? hdc.DuctConnectTerminalByElbow(duct, terminal, ref msg, 0, P(2, 0))
                : entry == 1 ? hdc.DuctConnectTerminalByElbow(duct, terminal, ref msg)
                : entry == 2 ? hdc.ConnectAirTerminalByElbow(duct, terminal, ref msg)
                : entry == 3 ? hdc.DuctConnectAirTerminalElbow(duct, terminal, 0)
                : hdc.DuctConnectAirTerminalElbow(duct, terminal, 0, ref msg);
            Assert.True(ok, msg);
            ElementId[] joined = Joined(Assert.Single(Fittings(m)));
            Assert.Equal(duct.Id, joined[0]);
            Assert.Equal(new[] { joined[1] }, Joined(terminal));
            Connector port = terminal.MEPModel.ConnectorManager.Connectors.Cast<Connector>().Single();
            Assert.True(port.Origin.IsAlmostEqualTo(port.AllRefs.Cast<Connector>().Single().Origin));
        }

        // TerminalElbowTakeOff.cs:32: a terminal in line with the duct (its height off by rounding only) gets a straight
        // duct joined to it and to the duct's end, and no elbow.
        [Fact]
        public void ElbowEntryJoinsTerminalInLineByStraightDuct()
        {
            Model m = new Model();
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance terminal = Terminal(m, P(12, 0, 10 + 1e-6), -XYZ.BasisX);
            string msg = "";
            Assert.True(new HYDuctConnect().ConnectAirTerminalByElbow(duct, terminal, ref msg), msg);
            Duct straight = Assert.Single(Ducts(m), d => d.Id != duct.Id);
            Assert.Equal(new[] { straight.Id }, Joined(terminal));
            Assert.Equal(new[] { duct.Id, terminal.Id }, Ports(straight).SelectMany(c => c.AllRefs.Cast<Connector>()).Select(c => c.Owner.Id).OrderBy(id => id.IntegerValue));
            Assert.Empty(Fittings(m));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        public void TakeoffEntriesJoinRiserFromTerminalBelowDuct(int entry)
        {
            // TerminalElbowTakeOff.cs:487, TerminalTakeOff.cs:21 (centre alignment), TerminalTakeOff.cs:312, HYDuctConnectPro.cs:343.
            Model m = new Model();
            m.Rule(RoutingPreferenceRuleGroupType.Junctions, "风管管件", "活动中心(飞心造)");
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance terminal = Terminal(m, P(5, 0, 7), XYZ.BasisZ);
            string msg = "";
            HYDuctConnect hdc = new HYDuctConnect();
            bool ok = entry == 0 ? hdc.DuctConnectAirTerminalTakeOff(duct, terminal)
                : entry == 1 ? hdc.DuctConnectAirTerminalTakeOff(duct, terminal, ref msg, 1)
                : entry == 2 ? hdc.DuctConnectAirTerminalTakeOff(duct, terminal, ref msg)
                : hdc.DuctConnectAirTerminalTakeOff(duct, terminal, false, 0)?.Id == Joined(terminal).Single();
            Assert.True(ok, msg);
            // The riser runs from the duct axis down to the terminal and ends in the takeoff.
            Duct riser = (Duct)m.Doc.GetElement(Joined(terminal).Single());
            Assert.Equal(riser.Id, Joined(Assert.Single(Fittings(m))).Single());
            Assert.Equal(5, ((LocationCurve)riser.Location).Curve.GetEndPoint(0).X, 6);
        }

        [Theory]
        [InlineData(22, false)]
        [InlineData(33, true)]
        public void SideTerminalTakeoffPutsTerminalOnTakeoff(int connType, bool nozzle)
        {
            // TerminalTakeOff.cs:469 (ConnectDuctWithFitting) and TerminalTakeOff.cs:522 (InsertTakeOffFitting) with the 暖通族 takeoff.
            Model m = new Model();
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance terminal = Terminal(m, P(5, 3), new XYZ(0, -1, 0));
            string msg = "";
            HYDuctConnect hdc = new HYDuctConnect();
            Assert.True(nozzle ? hdc.DuctConnSideTerminalTakeOff(duct, terminal, ref msg, connType, 0) : hdc.DuctConnSideTerminalTakeOff(duct, terminal, ref msg, connType));
            FamilyInstance takeoff = Assert.Single(Fittings(m));
            Assert.Equal("风管端部接头", takeoff.Symbol.Family.Name);
            Assert.Equal(new[] { takeoff.Id }, Joined(terminal));
        }

        [Theory]
        [InlineData(0, true)]
        [InlineData(1, true)]
        [InlineData(2, false)]
        public void TeeEntriesSplitDuctAtTerminalAxis(int entry, bool branchJoinsTerminal)
        {
            // TerminalTeeBatch.cs:31, StringTable.cs:32, HYDuctConnectPro.cs:551 (returns true; the duct stands in).
            Model m = new Model();
            m.Rule(RoutingPreferenceRuleGroupType.Junctions, "连接件", "矩形三通");
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance terminal = Terminal(m, P(5, 3), new XYZ(0, -1, 0));
            XYZ end = P(10, 0);
            Duct main = duct;
            HYDuctConnect hdc = new HYDuctConnect();
            Duct branch = entry == 0 ? hdc.DuctConnectAirTerminalTee(ref main, terminal, ref end, 0)
                : entry == 1 ? hdc.DuctConnectAirTerminalTee(ref main, terminal, ref end, 0, P(0, 0))
                : hdc.DuctConnectAirTerminalTee(duct, terminal) ? duct : null;
            Assert.NotNull(branch);
            Assert.Equal(branchJoinsTerminal, Joined(terminal).Contains(branch.Id));
            if (entry == 1)
            {
                // StringTable.cs:151-153 asks for tees named after RectFrom DAZD/HD/HX; no shipped family has those names.
                Assert.Empty(Fittings(m));
                return;
            }
            ElementId[] joined = Joined(Assert.Single(Fittings(m)));
            Assert.Equal(3, joined.Distinct().Count());
            Assert.Contains(duct.Id, joined);
            if (entry == 0)
            {
                // The batch step goes on from the tee's port (0.7 ft short of the split point) with the half kept as the main duct.
                Assert.Equal(new[] { duct.Id, branch.Id }, new[] { main.Id, joined[2] });
                Assert.True(end.IsAlmostEqualTo(P(4.3, 0)));
            }
        }

        [Fact]
        public void TeeWithAlignmentSplitsDuctAtTerminalAxis()
        {
            // TerminalBranchTee.cs:31 (beFlex passed); the HT tee (AngleFittingOption.Teename_HT) joins both halves and the branch.
            Model m = new Model();
            m.Rule(RoutingPreferenceRuleGroupType.Junctions, "连接件", "矩形三通");
            m.Rule(RoutingPreferenceRuleGroupType.Elbows, "连接件", "矩形弯头");
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance terminal = Terminal(m, P(5, 3), new XYZ(0, -1, 0), 200 * Mm, 100 * Mm);
            string msg = "";
            Assert.True(new HYDuctConnect().ConnectAirTerminalByTee(duct, terminal, P(0, 0), ref msg, 1, false));
            Assert.Equal(5, ((LocationCurve)duct.Location).Curve.Length, 6);
            Duct branch = (Duct)m.Doc.GetElement(Joined(terminal).Single());
            Assert.True(((LocationCurve)branch.Location).Curve.GetEndPoint(0).IsAlmostEqualTo(P(5, 0.7)));   // on the tee's branch port
            Assert.Equal(3, Joined(Assert.Single(Fittings(m), f => f.Symbol.Family.Name == WelviVio.Revit.HVAC.AngleFittingOption.Teename_HT)).Distinct().Count());
        }

        [Fact]
        public void TeeStepStopsAtHiddenShapeName()
        {
            // DuctTeeConnTerminal compares the duct shape with StringTable 190/7412 (TerminalTeeBatch.cs:296, 302): it throws 6376 and returns null.
            Model m = new Model();
            m.Rule(RoutingPreferenceRuleGroupType.Junctions, "连接件", "矩形三通");
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance terminal = Terminal(m, P(5, 3), new XYZ(0, -1, 0));
            XYZ end = P(10, 0);
            Assert.Null(new HYDuctConnect().DuctTeeConnTerminal(ref duct, terminal, ref end, 0, P(0, 0), 1));
            Assert.Empty(Fittings(m));
        }

        [Fact]
        public void TwoTerminalsBeyondDuctEndsAreRefused()
        {
            // TerminalElbow.cs:335: both position codes (111) are below 200, message GetString(5548).
            Model m = new Model();
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance t1 = Terminal(m, P(15, 0), new XYZ(-1, 0, 0));
            FamilyInstance t2 = Terminal(m, P(-5, 0), new XYZ(1, 0, 0));
            string msg = "";
            List<Duct> joined = null;
            Assert.False(new HYDuctConnect().ConnectVerticalTerminal(t1, t2, duct, ref msg, ref joined));
            Assert.Equal(StringLookup.StringTable.GetString(5548), msg);
            Assert.Empty(joined);
        }

        [Fact]
        public void TwoTerminalsAtDifferentStationsGetOneStubEach()
        {
            // TerminalElbow.cs:335 hands each terminal on to VerticalTerminal.cs:18 (code 220, takeoff) once the classification stubs are gone.
            Model m = new Model();
            m.Rule(RoutingPreferenceRuleGroupType.Junctions, "风管管件", "活动中心(飞心造)");
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance t1 = Terminal(m, P(3, 1.5), new XYZ(0, -1, 0));
            FamilyInstance t2 = Terminal(m, P(7, -1.5), XYZ.BasisY);
            string msg = "";
            List<Duct> joined = null;
            Assert.True(new HYDuctConnect().ConnectVerticalTerminal(t1, t2, duct, ref msg, ref joined), msg);
            Assert.Equal("", msg);
            Assert.All(new[] { t1, t2 }, t => Assert.Contains(Fittings(m), f => Joined(f).Contains(Joined(t).Single())));
            Assert.Equal(3, new FilteredElementCollector(m.Doc).OfClass(typeof(Duct)).Count());
        }

        [Fact]
        public void TwoTerminalsAreRefusedWhenOneCannotBeJoined()
        {
            // TerminalElbow.cs:335: the first terminal joins by its takeoff (code 220), the second faces away (code 200);
            // the call fails with the second's message and the first is rolled back too.
            Model m = new Model();
            m.Rule(RoutingPreferenceRuleGroupType.Junctions, "风管管件", "活动中心(飞心造)");
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance t1 = Terminal(m, P(3, 0.8), new XYZ(0, -1, 0));
            FamilyInstance t2 = Terminal(m, P(7, 0.8), XYZ.BasisY);
            string msg = "";
            List<Duct> joined = null;
            Assert.False(new HYDuctConnect().ConnectVerticalTerminal(t1, t2, duct, ref msg, ref joined));
            Assert.Equal("风管与末端连接点距离过大，无法连接。", msg);
            Assert.Equal(duct.Id, Assert.Single(Ducts(m)).Id);
            Assert.Empty(Fittings(m));
            Assert.Empty(Joined(t1));
        }

        [Theory]
        [InlineData(false, "Y型三通")]
        [InlineData(true, "三通")]
        public void TwoTerminalsOverDuctShareTeeOnTakeoff(bool round, string tee)
        {
            // TerminalElbow.cs:335 code 215 each (213, 214, 218 take this path): a tee (HF, HT on a round duct) joins both stubs to the
            // riser, whose foot the takeoff puts on the main duct (TerminalElbow.cs:481).
            Model m = new Model();
            m.Rule(RoutingPreferenceRuleGroupType.Junctions, "风管管件", "活动中心(飞心造)");
            m.Rule(RoutingPreferenceRuleGroupType.Transitions, "连接件", "风管转换_矩形转矩形_常规");
            Duct duct = m.Duct(P(0, 0), P(10, 0), round);
            FamilyInstance t1 = Terminal(m, P(5, 1.5, 13), new XYZ(0, -1, 0), 150 * Mm, 150 * Mm);
            FamilyInstance t2 = Terminal(m, P(5, -1.5, 13), XYZ.BasisY, 150 * Mm, 150 * Mm);
            string msg = "";
            List<Duct> joined = null;
            Assert.True(new HYDuctConnect().ConnectVerticalTerminal(t1, t2, duct, ref msg, ref joined), msg);
            Assert.Equal("", msg);
            Assert.Single(Fittings(m), f => f.Symbol.Family.Name == tee);
            Assert.Single(Fittings(m), f => f.Symbol.Family.Name == "活动中心(飞心造)");
            AssertBranchToMain(m, t1);
        }

        [Fact]
        public void TerminalFacingDuctEndGetsOneStubJoinedToDuct()
        {
            // VerticalTerminalFittings.cs:207 code 11: the stub CheckRelatePosition made (CreatTerminalDuct) is joined to the duct end.
            Model m = new Model();
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance terminal = Terminal(m, P(15, 0), new XYZ(-1, 0, 0));
            string msg = "";
            Assert.True(new HYDuctConnect().ConnectVerticalTerminal(duct, terminal, null, ref msg), msg);
            Duct stub = (Duct)m.Doc.GetElement(Joined(terminal).Single());
            Assert.Contains(stub.ConnectorManager.Connectors.Cast<Connector>(), c => c.AllRefs.Cast<Connector>().Any(r => r.Owner.Id == duct.Id));
        }

        [Fact]
        public void PositionCodesOfBothClassifiers()
        {
            Model m = new Model();
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance end = Terminal(m, P(15, 0), new XYZ(-1, 0, 0));
            FamilyInstance below = Terminal(m, P(5, 0, 7), XYZ.BasisZ);
            HYDuctConnect hdc = new HYDuctConnect();
            // Each classifier leaves its stub duct joined to the terminal, which takes one; it goes before the other runs.
            Func<Revit.ConnVerticalTerminal, int> code = r => { m.Doc.Delete(r.ConnDuct.Id); return r.PositionType; };
            Assert.Equal(new[] { 11, 111 }, new[] { code(hdc.CheckRelatePosition(duct, end)), code(hdc.CheckRelatePosition(end, duct)) });
            // 3 ft below: off the duct (29) and too far (200).
            Assert.Equal(new[] { 29, 200 }, new[] { code(hdc.CheckRelatePosition(duct, below)), code(hdc.CheckRelatePosition(below, duct)) });
        }

        [Fact]
        public void ConnectorFacingRules()
        {
            Model m = new Model();
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance side = Terminal(m, P(12, 3), new XYZ(0, -1, 0));
            FamilyInstance up = Terminal(m, P(5, 0, 9.5), XYZ.BasisZ, 800 * Mm, 200 * Mm);
            FamilyInstance round = Terminal(m, P(5, 3, 9.5), XYZ.BasisZ, 0, 300 * Mm);
            Connector s = side.MEPModel.ConnectorManager.Lookup(1), u = up.MEPModel.ConnectorManager.Lookup(1);
            HYDuctConnect hdc = new HYDuctConnect();
            Assert.Equal(new[] { true, false }, new[] { hdc.CheckTerminalIsSide(s), hdc.CheckTerminalIsSide(u) });
            Assert.Equal(new[] { true, false }, new[] { hdc.IsVerTerminal(s), hdc.IsVerTerminal(u) });
            Assert.True(hdc.IsVerTerminalNoRotate(s));
            // Beyond the duct end the projection clamps to it (elbow); above the middle it does not.
            Assert.Equal(new[] { true, false }, new[] { hdc.IsElbow(duct, side), hdc.IsElbow(duct, up) });
            Assert.Equal(new[] { true, false }, new[] { hdc.DuctATerminalSharpCheck(duct, u), hdc.DuctATerminalSharpCheck(duct, round.MEPModel.ConnectorManager.Lookup(1)) });
            // 800 mm wide over a 400 mm duct is bigger; the round one 3 ft aside is not under the duct.
            Assert.Equal(new[] { true, false }, new[] { hdc.CheckTerminalSizeBiggerThanDuctSize(duct, up), hdc.CheckTerminalSizeBiggerThanDuctSize(duct, round) });
            Assert.Equal(new[] { true, false }, new[] { hdc.CheckDuctCoverTerminalEx(duct, up), hdc.CheckDuctCoverTerminalEx(duct, round) });
        }

        [Fact]
        public void TerminalIsTurnedAndMovedBeforeJoining()
        {
            Model m = new Model();
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance terminal = Terminal(m, P(12, 3), new XYZ(1, 0, 0));
            Connector conn = terminal.MEPModel.ConnectorManager.Lookup(1);
            HYDuctConnect hdc = new HYDuctConnect();
            // Turned to face against faceVector, then moved onto the line through the given point.
            hdc.RotateFamilyInstance(terminal, XYZ.BasisY, P(8, 0));
            Assert.True(conn.CoordinateSystem.BasisZ.IsAlmostEqualTo(-XYZ.BasisY));
            Assert.Equal(8, conn.Origin.X, 6);
            // Code 11 sets it 1.5 duct sizes (400 mm) beyond the nearer duct end.
            hdc.MoveTerminal(duct, terminal, 11);
            Assert.True(conn.Origin.IsAlmostEqualTo(P(10 + 600 * Mm, 0)));
            hdc.DuctSetParameter(duct);
            Assert.Equal(new[] { 50 * Mm, 50 * Mm }, new[] { duct.Width, duct.Height });
        }

        [Fact]
        public void TeeRouteFromDuctEndJoinsRoundTerminalRiser()
        {
            // TerminalBranchTee.cs:31, run from the duct end (n = 0): elbows join the duct end to the stub and the run to the riser.
            Model m = new Model();
            m.Rule(RoutingPreferenceRuleGroupType.Elbows, "连接件", "矩形弯头");
            m.Rule(RoutingPreferenceRuleGroupType.Transitions, "连接件", "HY_体育场馆_665_变径管_方圆");
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance terminal = Terminal(m, P(10, 3, 13), -XYZ.BasisZ, 0, 200 * Mm);
            string msg = "";
            Assert.True(new HYDuctConnect().ConnectAirTerminalByTee(duct, terminal, P(0, 0), ref msg, 1, false));
            Assert.Contains(Fittings(m), f => Joined(f).Contains(duct.Id));
            Assert.Contains(Fittings(m), f => Joined(f).Contains(Joined(terminal).Single()));
        }

        [Theory]
        [InlineData(true, 10, false, "Y型三通(上)")]
        [InlineData(true, 10, true, "斜三通")]
        [InlineData(false, 10, false, "Y型三通(上)")]
        [InlineData(false, 13, true, "斜三通")]
        public void VerticalTerminalTeeTakesMenuFamily(bool entry18, double z, bool round, string family)
        {
            // VerticalTerminalFittings.cs:207 code 23 and VerticalTerminal.cs:18 codes 212 (T tee) and 216 (HT tee, under an elbow): a branch smaller than the
            // duct takes [1] of the menu names (StringConstDefine.LBL_NEW_*), a T tee with its branch at the inlet end.
            Model m = new Model();
            m.Rule(RoutingPreferenceRuleGroupType.Elbows, "连接件", "矩形弯头");
            m.Rule(RoutingPreferenceRuleGroupType.Transitions, "连接件", "风管转换_矩形转矩形_常规");
            Duct duct = m.Duct(P(0, 0), P(10, 0), round);
            FamilyInstance terminal = Terminal(m, P(5, 3, z), new XYZ(0, -1, 0), 150 * Mm, 150 * Mm);
            string msg = "";
            List<Duct> joined = null;
            HYDuctConnect hdc = new HYDuctConnect();
            Assert.True(entry18 ? hdc.ConnectVerticalTerminal(duct, terminal, null, ref msg) : hdc.ConnectVerticalTerminal(terminal, duct, ref msg, ref joined), msg);
            Assert.Equal("", msg);
            Assert.Equal(3, Joined(Assert.Single(Fittings(m), f => f.Symbol.Family.Name == family)).Distinct().Count());
            AssertBranchToMain(m, terminal);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void VerticalTerminalOverDuctEndGetsOffset(bool round)
        {
            // VerticalTerminal.cs:18 code 122: NewLHWFitting joins the stub to the duct end with the duct type's accessory (VerticalTerminalFittings.cs:588,
            // 矩形风管附件 / 圆形风管附件): a transition when they lie close (rectangular here), else two elbows and a duct.
            Model m = new Model();
            m.Rule(RoutingPreferenceRuleGroupType.Transitions, "连接件", "风管转换_矩形转矩形_常规");
            Duct duct = m.Duct(P(0, 0), P(10, 0), round);
            FamilyInstance terminal = Terminal(m, P(11.5, 0, 11.5), new XYZ(-1, 0, 0), 150 * Mm, 150 * Mm);
            string msg = "";
            List<Duct> joined = null;
            Assert.True(new HYDuctConnect().ConnectVerticalTerminal(terminal, duct, ref msg, ref joined), msg);
            Assert.Equal("", msg);
            Assert.Equal(round ? 2 : 0, Fittings(m).Count(f => f.Symbol.Family.Name == "圆形风管附件"));
            AssertBranchToMain(m, terminal);
        }

        [Fact]
        public void VerticalTeeRefusalLeavesModelAsItWas()
        {
            // VerticalTerminalFittings.cs:207 code 24: V1 runs sloped from the duct's side up to the terminal, so no port of the tee faces it (TeeT.cs:344);
            // the refusal rolls back the stub, V1, V2 and the split duct.
            Model m = new Model();
            m.Rule(RoutingPreferenceRuleGroupType.Transitions, "连接件", "HY_体育场馆_665_变径管_方圆");
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance terminal = Terminal(m, P(5, 5, 12), new XYZ(0, -1, 0), 150 * Mm, 150 * Mm);
            string msg = "";
            Assert.False(new HYDuctConnect().ConnectVerticalTerminal(duct, terminal, null, ref msg));
            Assert.Equal("主管被占用，请重新调整支管B!", msg);
            Assert.Equal(duct.Id, Assert.Single(Ducts(m)).Id);
            Assert.Empty(Fittings(m));
            Assert.Empty(Joined(terminal));
        }

        [Fact]
        public void TerminalStubTakesSmallerSection()
        {
            // CreatTerminalDuct compares section areas: a Ø300 duct (0.071 m²) is smaller than a 400 x 200 outlet (0.08 m²).
            Model m = new Model();
            Duct duct = m.Duct(P(0, 0), P(10, 0), true);
            Connector outlet = Terminal(m, P(5, 4), -XYZ.BasisY).MEPModel.ConnectorManager.Connectors.Cast<Connector>().Single();
            Duct stub = null;
            new HYDuctConnect().CreatTerminalDuct(duct, outlet, ref stub);
            Assert.Equal(300 * Mm, stub.Diameter, 6);
            Assert.Equal(stub.Id, outlet.AllRefs.Cast<Connector>().Single().Owner.Id);
        }

        [Fact]
        public void VerticalEntryRefusesSecondTerminal()
        {
            // VerticalTerminalFittings.cs:207 joins one terminal; handed two, it says false and builds nothing.
            Model m = new Model();
            m.Rule(RoutingPreferenceRuleGroupType.Elbows, "连接件", "矩形弯头");
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance t1 = Terminal(m, P(14, 5), new XYZ(-1, 0, 0), 150 * Mm, 150 * Mm);
            FamilyInstance t2 = Terminal(m, P(5, 1.5), new XYZ(0, -1, 0), 150 * Mm, 150 * Mm);
            string msg = "";
            Assert.False(new HYDuctConnect().ConnectVerticalTerminal(duct, t1, t2, ref msg));
            Assert.Equal(duct.Id, Assert.Single(Ducts(m)).Id);
            Assert.Empty(Joined(t1).Concat(Joined(t2)));
        }

        [Fact]
        public void LargerTerminalJoinsBranchByTransition()
        {
            // TerminalBranchTee.cs:31 with routing families (isDefault): the transition has no "最小Inches2d".
            Model m = new Model();
            m.Rule(RoutingPreferenceRuleGroupType.Junctions, "连接件", "HY_Standard_TeeJunction_方形_左上法兰");
            m.Rule(RoutingPreferenceRuleGroupType.Transitions, "连接件", "风管转换_矩形转矩形_常规");
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance terminal = Terminal(m, P(5, 3), new XYZ(0, -1, 0), 800 * Mm, 400 * Mm);
            string msg = "";
            Assert.True(new HYDuctConnect(true).ConnectAirTerminalByTee(duct, terminal, P(0, 0), ref msg, 1, false));
            Assert.Equal(5, ((LocationCurve)duct.Location).Curve.Length, 6);
            FamilyInstance transition = (FamilyInstance)m.Doc.GetElement(Joined(terminal).Single());
            Assert.Equal("风管转换_矩形转矩形_常规", transition.Symbol.Family.Name);
        }

        [Fact]
        public void SideTerminalAboveDuctIsNotCovered()
        {
            // 250 mm above the axis of a 200 mm high duct, a 200 mm high face does not reach it.
            Model m = new Model();
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance terminal = Terminal(m, P(5, 3, 10 + 250 * Mm), new XYZ(0, -1, 0), 200 * Mm, 200 * Mm);
            Assert.False(new HYDuctConnect().CheckDuctCoverTerminalEx(duct, terminal));
        }

        [Fact]
        public void OffsetDuctsTransitionIgnoresEarlierMessage()
        {
            // OffsetFamily.cs:26: a message left from an earlier call no longer stops the join.
            Model m = new Model();
            FamilySymbol elbow = m.Rule(RoutingPreferenceRuleGroupType.Elbows, "连接件", "矩形弯头");
            Duct d1 = m.Duct(P(0, 0), P(10, 0));
            Duct d2 = m.Duct(P(10.5, 1), P(20, 1));
            string msg = "earlier";
            Assert.NotNull(new HYDuctConnect().NewLHWFitting(new List<Duct> { d1, d2 }, true, elbow, ref msg, false));
            Assert.Equal(new[] { d1.Id, d2.Id }, Joined(Assert.Single(Fittings(m))));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TeeJoinsTerminalBesideRoundDuct(bool routing)
        {
            // TerminalTee.cs:169 on a round duct: the first round tee name (…_圆接圆_上左直连) joins both halves and the branch.
            // With the routing flag TerminalBranchTee.cs:31 gets there through TerminalBranchTee.cs:555, whose empty name means the round tee names.
            Model m = new Model();
            Duct duct = m.Duct(P(0, 0), P(10, 0), true);
            FamilyInstance terminal = Terminal(m, P(5, 3), new XYZ(0, -1, 0), 0, 200 * Mm);
            string msg = "";
            Assert.True(routing ? new HYDuctConnect(true).ConnectAirTerminalByTee(duct, terminal, P(0, 0), ref msg, 0, false)
                : new HYDuctConnect().ConnectAirTerminalByTee(duct, terminal, P(0, 0), ref msg, 0));
            Assert.Equal("", msg);
            ElementId[] joined = Joined(Assert.Single(Fittings(m)));
            Assert.Equal(new[] { duct.Id, Joined(terminal).Single() }, new[] { joined[0], joined[2] });
            Assert.Equal(3, joined.Distinct().Count());
        }

        /// <summary>A round terminal (facing -Y at 'at') by TerminalBranchTee.cs:31 on a 400x200 duct; every joint is between elements of the model, on the port's own spot.</summary>
        private static (Model, FamilyInstance, FamilyInstance, FamilyInstance) RoundTerminalByTee(bool routing, int diameter, XYZ at)
        {
            Model m = new Model();
            m.Rule(RoutingPreferenceRuleGroupType.Junctions, "连接件", "HY_Standard_TeeJunction_方形_左上法兰");
            m.Rule(RoutingPreferenceRuleGroupType.Elbows, "连接件", "矩形弯头");
            m.Rule(RoutingPreferenceRuleGroupType.Transitions, "连接件", "风管转换_矩形转矩形_常规");
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance terminal = Terminal(m, at, new XYZ(0, -1, 0), 0, diameter * Mm);
            string msg = "";
            Assert.True(new HYDuctConnect(routing).ConnectAirTerminalByTee(duct, terminal, P(0, 0), ref msg, 0, false));
            Assert.Equal("", msg);
            Assert.All(m.Fittings().SelectMany(f => f.MEPModel.ConnectorManager.Connectors.Cast<Connector>()), c => Assert.All(c.AllRefs.Cast<Connector>(),
                r => Assert.True(m.Doc.GetElement(r.Owner.Id) != null && r.Origin.IsAlmostEqualTo(c.Origin))));
            // The tee joins both halves of the run and, on its branch port, the rectangular-to-round transition.
            FamilyInstance tee = Assert.Single(Fittings(m), f => Joined(f).Contains(duct.Id));
            FamilyInstance transition = Assert.Single(Fittings(m), f => f.Symbol.Family.Name == "TZD-TEEW40-Y-P");
            Assert.Equal(transition.Id, Joined(tee)[2]);
            Assert.Equal(3, Joined(tee).Distinct().Count());
            return (m, terminal, tee, transition);
        }

        // TerminalBranchTee.cs:107 (axes meet): the temporary ducts only lend the transition their ends; a riser runs on from it to the
        // terminal, through ST-TEEWfl-Y-RS when the terminal is larger than the duct.
        [Theory]
        [InlineData(true, 200)]
        [InlineData(false, 150)]
        [InlineData(false, 250)]
        public void TeeJoinsRoundTerminalBesideRectangularDuct(bool routing, int diameter)
        {
            var (m, terminal, tee, transition) = RoundTerminalByTee(routing, diameter, P(5, 3));
            Assert.True(((LocationPoint)tee.Location).Point.IsAlmostEqualTo(P(5, 0)));
            Duct riser = (Duct)m.Doc.GetElement(Joined(transition).Single(id => id != tee.Id));
            // The riser runs on from the transition, a fitting's length from the tee, to the terminal.
            Curve curve = ((LocationCurve)riser.Location).Curve;
            Assert.True(curve.GetEndPoint(0).Y < 1 && curve.GetEndPoint(1).IsAlmostEqualTo(P(5, 3)));
            ElementId atTerminal = Joined(terminal).Single();
            Assert.Equal(riser.Id, diameter > 200 ? Joined((FamilyInstance)m.Doc.GetElement(atTerminal))[0] : atTerminal);
        }

        // TerminalBranchTee.cs:578 (terminal 3 ft above the duct level): the riser from the transition on the tee ends in an elbow,
        // and a run goes on from it to the terminal.
        [Theory]
        [InlineData(true, 200)]
        [InlineData(false, 150)]
        public void TeeJoinsRoundTerminalAboveRectangularDuctByRiser(bool routing, int diameter)
        {
            var (m, terminal, tee, transition) = RoundTerminalByTee(routing, diameter, P(5, 3, 13));
            FamilyInstance elbow = Assert.Single(Fittings(m), f => f.Symbol.Family.Name == "矩形弯头");
            Assert.Equal(new[] { Joined(transition).Single(id => id != tee.Id), Joined(terminal).Single() }, Joined(elbow));
        }

        // A terminal with no duct connector is refused with the entry's message, and nothing is drawn.
        [Theory]
        [InlineData(0, "此设备不能进行自动连接")]
        [InlineData(1, "风口已连接！取消操作。")]
        [InlineData(2, "风口已连接！取消操作。")]
        [InlineData(3, "风口连接失败，末端风口已被占用！")]
        [InlineData(4, "风口已连接！取消操作。")]
        [InlineData(5, "侧滑塞风口已连接！取消操作。")]
        public void TerminalWithoutConnectorIsRefused(int entry, string expected)
        {
            Model m = new Model();
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance terminal = Terminal(m, P(5, 3), null);
            string msg = "";
            HYDuctConnect hdc = new HYDuctConnect();
            Assert.False(entry == 0 ? hdc.DuctConnectAirTerminalTee(duct, terminal, ref msg)
                : entry == 1 ? hdc.DuctConnectAirTerminalTakeOff(duct, terminal, ref msg, 1)
                : entry == 2 ? hdc.DuctConnectAirTerminalTakeOff(duct, terminal, ref msg)
                : entry == 3 ? hdc.DuctConnectAirTerminalTakeOff(duct, terminal, ref msg, 1, false)
                : entry == 4 ? hdc.DuctConnSideTerminalTakeOff(duct, terminal, ref msg, 11)
                : hdc.DuctConnSideTerminalTakeOff(duct, terminal, ref msg, 11, 0));
            Assert.Equal(expected, msg);
            Assert.Equal(duct.Id, Assert.Single(Ducts(m)).Id);
            Assert.Empty(Fittings(m));
        }
    }
}
