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
        /// <summary>Places an air terminal with one supply connector facing dir (round when w == 0, diameter h).</summary>
        private static FamilyInstance Terminal(Model m, XYZ at, XYZ dir, double w = 400 * Mm, double h = 200 * Mm)
        {
            string file = Path.Combine(Path.GetTempPath(), "hvac-terminal-" + Guid.NewGuid().ToString("N"), "风口.rfa");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            string conn = w == 0 ? FormattableString.Invariant($"Round;0;0;{h / 2}") : FormattableString.Invariant($"Rectangular;{w};{h};0");
            File.WriteAllText(file, FormattableString.Invariant($"category=OST_DuctTerminal\nconnector=0,0,0;{dir.X},{dir.Y},{dir.Z};{conn};SupplyAir\n"));
            m.Doc.LoadFamily(file, out Family family);
            FamilySymbol symbol = (FamilySymbol)m.Doc.GetElement(family.GetFamilySymbolIds().First());
            symbol.Activate();
            return m.Doc.Create.NewFamilyInstance(at, symbol, m.Level, StructuralType.NonStructural);
        }

        private static FamilyInstance[] Fittings(Model m) => m.Fittings().Where(f => f.MEPModel is MechanicalFitting).ToArray();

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

        [Fact]
        public void TransitionJoinsLargerTerminal()
        {
            Model m = new Model();
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance terminal = Terminal(m, P(10, 5), new XYZ(0, -1, 0), 800 * Mm, 400 * Mm);
            Duct branch = new HYDuctConnect().DuctTransitionConnectTerminal(duct, terminal, m.Doc, P(10, 5), P(10, 0), out FamilyInstance transition);
            Assert.Equal(new[] { terminal.Id, branch.Id }, Joined(transition).OrderBy(id => id.IntegerValue));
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
        public void TeeOnRectangularDuctStopsAtHiddenWidthName()
        {
            // NewTeeFittingT writes the tee's width under StringTable 2120 (HYDuctConnect.11.cs:142), which no family names.
            Model m = new Model();
            m.Symbol("连接件", "H型三通");
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance terminal = Terminal(m, P(5, 3), new XYZ(0, -1, 0));
            string msg = "";
            Assert.True(new HYDuctConnect().ConnectAirTerminalByTee(duct, terminal, P(0, 0), ref msg, 0));
            Assert.Equal("主管被占用，请重新调整支管B!", msg);
            Assert.Empty(Joined(Assert.Single(Fittings(m))));
        }

        [Theory]
        [InlineData(-1, "风管在风口上方已封闭，请自行处理。")]
        [InlineData(0, "风管与末端连接点距离过大，无法连接。")]
        public void VerticalTerminalFacingAwayIsRefused(int facingX, string expected)
        {
            // Beyond the duct end facing along it (code 100), or beside the duct facing away (code 200).
            Model m = new Model();
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance terminal = facingX != 0 ? Terminal(m, P(-5, 0), new XYZ(facingX, 0, 0)) : Terminal(m, P(5, 3), XYZ.BasisY);
            string msg = "";
            List<Duct> joined = null;
            Assert.False(new HYDuctConnect().ConnectVerticalTerminal(terminal, duct, ref msg, ref joined));
            Assert.Equal(expected, msg);
        }

        [Fact]
        public void DuctJoinsLargerTerminalByTransition()
        {
            Model m = new Model();
            Duct duct = m.Duct(P(10, 0), P(10, 4));
            FamilyInstance terminal = Terminal(m, P(10, 5), new XYZ(0, -1, 0), 800 * Mm, 400 * Mm);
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
    }
}
