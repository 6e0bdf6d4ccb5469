using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using Xunit;
using static WelviVio.HVAC.Tests.Model;

namespace WelviVio.HVAC.Tests
{
    public class TerminalBatchTests
    {
        /// <summary>Duct types with cross, tee (also used as takeoff), elbow and transition rules.</summary>
        private static Model Rules()
        {
            Model m = new Model();
            m.Rule(RoutingPreferenceRuleGroupType.Crosses, "连接件", "批量四通");
            m.Rule(RoutingPreferenceRuleGroupType.Junctions, "连接件", "批量三通");
            m.Rule(RoutingPreferenceRuleGroupType.Elbows, "连接件", "矩形弯头");
            m.Rule(RoutingPreferenceRuleGroupType.Transitions, "连接件", "HY_体育场馆_665_变径管_方圆");
            return m;
        }

        /// <summary>An instance at p turned about Z so that the family's +X faces 'facing'.</summary>
        private static FamilyInstance Place(Model m, string folder, string name, XYZ p, XYZ facing)
        {
            FamilySymbol symbol = new FilteredElementCollector(m.Doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .FirstOrDefault(s => s.Family.Name == name) ?? m.Symbol(folder, name);
            symbol.Activate();
            FamilyInstance fi = m.Doc.Create.NewFamilyInstance(p, symbol, m.Level, StructuralType.NonStructural);
            ElementTransformUtils.RotateElement(m.Doc, fi.Id, Line.CreateBound(p, p + XYZ.BasisZ), Math.Atan2(facing.Y, facing.X));
            return fi;
        }

        /// <summary>A side terminal whose connector faces the given direction.</summary>
        private static FamilyInstance Side(Model m, XYZ p, XYZ facing) => Place(m, "风口", "批量侧送风口", p, facing);

        /// <summary>A ceiling terminal below a duct, connector facing up.</summary>
        private static FamilyInstance Ceiling(Model m, XYZ p) => Place(m, "风口", "批量下送风口", p, XYZ.BasisX);

        private static Connector Conn(Element e) => (e as FamilyInstance)?.MEPModel.ConnectorManager.Connectors.Cast<Connector>().First();

        private static FamilyInstance[] Named(Model m, string family) => m.Fittings().Where(f => f.Symbol.Family.Name == family).ToArray();

        private static Duct[] Ducts(Model m) => new FilteredElementCollector(m.Doc).OfClass(typeof(Duct)).Cast<Duct>().ToArray();

        // Two terminals facing each other across a duct.
        [Fact]
        public void CrossJoinsTwoOppositeTerminals()
        {
            Model m = Rules();
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance t1 = Side(m, P(5, 4), -XYZ.BasisY);
            FamilyInstance t2 = Side(m, P(5, -4), XYZ.BasisY);
            string msg = "";
            Assert.True(new HYDuctConnect().DuctConnectAirTerminalCross(duct, t1, t2, ref msg));
            FamilyInstance cross = Assert.Single(Named(m, "批量四通"));
            Assert.Equal(4, Joined(cross).Distinct().Count());
            Assert.Contains(duct.Id, Joined(cross));
            Assert.Equal(4, Ducts(m).Length);
            Assert.True(Conn(t1).IsConnected && Conn(t2).IsConnected);
        }

        // TerminalCrossBatch.cs:132: with no family handed in, the batch step takes the shipped 矩形直管弯弯交叉管1 for two rectangular branches.
        [Fact]
        public void BatchCrossTakesShippedRectangularCross()
        {
            Model m = Rules();
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance t1 = Side(m, P(5, 4), -XYZ.BasisY);
            FamilyInstance t2 = Side(m, P(5, -4), XYZ.BasisY);
            XYZ end = P(10, 0);
            Assert.Equal(2, new HYDuctConnect().DuctConnectAirTerminalCross(ref duct, t1, t2, ref end, 0, P(0, 0), null).Count);
            FamilyInstance cross = Assert.Single(Named(m, "矩形直管弯弯交叉管1"));
            Assert.Equal(4, Joined(cross).Distinct().Count());
            Assert.True(Conn(t1).IsConnected && Conn(t2).IsConnected);
        }

        [Fact]
        public void BatchCrossReturnsBranchesAndKeepsOneHalf()
        {
            Model m = Rules();
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            Duct original = duct;
            FamilyInstance t1 = Side(m, P(5, 4), -XYZ.BasisY);
            FamilyInstance t2 = Side(m, P(5, -4), XYZ.BasisY);
            XYZ end = P(10, 0);
            IList<Duct> branches = new HYDuctConnect().DuctConnectAirTerminalCross(ref duct, t1, t2, ref end, 0, P(0, 0));
            Assert.Equal(2, branches.Count);
            Assert.Equal(new[] { Conn(t1).AllRefs.Cast<Connector>().Single().Owner.Id, Conn(t2).AllRefs.Cast<Connector>().Single().Owner.Id }, branches.Select(b => b.Id));
            FamilyInstance cross = Assert.Single(Named(m, "批量四通"));
            Assert.Contains(original.Id, Joined(cross));
            Assert.Contains(duct.Id, Joined(cross));
        }

        // A second terminal whose line runs along the duct meets it nowhere: the cross entries (TerminalCross.cs:196, TerminalTeeCross.cs:366,
        // TerminalCross.cs:364, TerminalCrossBatch.cs:133) draw nothing and say so, without throwing.
        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        public void CrossRefusesTerminalAlongDuct(int entry)
        {
            Model m = Rules();
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance t1 = Side(m, P(5, 4), -XYZ.BasisY);
            FamilyInstance t2 = Side(m, P(12, 1), -XYZ.BasisX);
            string msg = "";
            XYZ end = P(10, 0);
            HYDuctConnect connect = new HYDuctConnect();
            Assert.True(entry == 0 ? !connect.DuctConnectAirTerminalCross(duct, t1, t2, ref msg)
                : entry == 1 ? !connect.DuctConnectAirTerminalCross(duct, t1, t2)
                : entry == 2 ? connect.DuctConnectAirTerminalCross(ref duct, t1, t2, ref end, 0, null).Count == 0
                : connect.DuctConnectAirTerminalCross(ref duct, t1, t2, ref end, 0, P(0, 0)).Count == 0);
            Assert.Single(Ducts(m));
            Assert.DoesNotContain(m.Fittings(), f => f.Id != t1.Id && f.Id != t2.Id);
        }

        [Fact]
        public void CrossRefusesConnectedTerminal()
        {
            Model m = Rules();
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance t1 = Side(m, P(5, 4), -XYZ.BasisY);
            FamilyInstance t2 = Side(m, P(5, -4), XYZ.BasisY);
            Duct.Create(m.Doc, m.Rect.Id, m.Level.Id, Conn(t1), P(5, 6));
            string msg = "";
            Assert.False(new HYDuctConnect().DuctConnectAirTerminalCross(duct, t1, t2, ref msg, 1, P(0, 0)));
            Assert.Equal("请查看管件是否已经连接", msg);
            Assert.Empty(Named(m, "批量四通"));
        }

        // TerminalCross.cs:37 splits and makes both branches, then ConnectCrossFitting compares the shape with
        // hidden names (TerminalCrossFitting.cs:307/314) and returns without a cross; the method still says true.
        [Fact]
        public void AlignedCrossEndsAtHiddenShapeName()
        {
            Model m = Rules();
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance t1 = Side(m, P(5, 4), -XYZ.BasisY);
            FamilyInstance t2 = Side(m, P(5, -4), XYZ.BasisY);
            string msg = "";
            Assert.True(new HYDuctConnect().DuctConnectAirTerminalCross(duct, t1, t2, ref msg, 1, P(0, 0)));
            Assert.Equal(4, Ducts(m).Length);
            Assert.Empty(Named(m, "批量四通"));
        }

        // Terminals 2 ft above the duct: risers and elbows are built, then the shape test against
        // hidden names (TerminalCrossFitting.cs:178/184) throws, the method returns null and the rollback undoes them.
        [Fact]
        public void OffsetCrossEndsAtHiddenShapeName()
        {
            Model m = Rules();
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance t1 = Side(m, P(5, 4, 12), -XYZ.BasisY);
            FamilyInstance t2 = Side(m, P(5, -4, 12), XYZ.BasisY);
            XYZ end = P(10, 0);
            Assert.Null(new HYDuctConnect().DuctCrossConnTerminal(ref duct, t1, t2, ref end, 0, P(0, 0), 1));
            Assert.Empty(Named(m, "矩形弯头"));
            Assert.Empty(Named(m, "批量四通"));
        }

        // Terminals along one side of a duct, joined by takeoffs.
        [Fact]
        public void ManyTerminalsAlongDuctByTakeoff()
        {
            Model m = Rules();
            Duct duct = m.Duct(P(0, 0), P(20, 0));
            List<Element> terminals = new List<Element> { Side(m, P(5, 4), -XYZ.BasisY), Side(m, P(12, 4), -XYZ.BasisY) };
            Assert.True(new HYDuctConnect().DuctConnectAirTerminalByRectangleN(ref duct, terminals, 0, 0, P(0, 0), 1));
            Assert.Equal(2, Named(m, "批量三通").Length);
            Assert.All(terminals, t => Assert.True(Conn(t).IsConnected));
            Assert.All(Named(m, "批量三通"), f => Assert.Single(Joined(f)));
        }

        // The same by tees (connectType 1): each rigid branch is joined to its terminal (TerminalTeeBatch.cs:31).
        [Fact]
        public void ManyTerminalsAlongDuctByTee()
        {
            Model m = Rules();
            Duct duct = m.Duct(P(0, 0), P(20, 0));
            List<Element> terminals = new List<Element> { Side(m, P(5, 4), -XYZ.BasisY), Side(m, P(12, 4), -XYZ.BasisY) };
            Assert.True(new HYDuctConnect().DuctConnectAirTerminalByRectangle(ref duct, terminals, 1, 0));
            FamilyInstance[] tees = Named(m, "批量三通");
            Assert.Equal(2, tees.Length);
            Assert.All(terminals, t => Assert.Contains(tees, f => Joined(f).Contains(Conn(t).AllRefs.Cast<Connector>().Single().Owner.Id)));
        }

        // Equipment with two connectors, ducts in line with them.
        [Fact]
        public void EquipmentJoinsDuctsByFlexAndTransition()
        {
            Model m = Rules();
            FlexDuctType.Create(m.Doc, "矩形软管", ConnectorProfileType.Rectangular);
            FamilyInstance unit = Place(m, "设备", "双口空调箱", P(0, 0), XYZ.BasisX);
            Duct d1 = m.Duct(P(10, 0), P(20, 0));
            Duct d2 = m.Duct(P(-10, 0), P(-20, 0));
            List<Duct> ducts = new List<Duct> { d1, d2 };
            Assert.True(new HYDuctConnect().NewBeatchDuctEquipment(unit, ducts));
            Assert.Empty(ducts);
            Assert.Equal(2, Joined(unit).Count(id => m.Doc.GetElement(id) is FlexDuct));
            FamilyInstance[] transitions = Named(m, "HY_体育场馆_665_变径管_方圆");
            Assert.Equal(2, transitions.Length);
            Assert.Equal(new[] { d1.Id, d2.Id }, transitions.SelectMany(Joined).Where(id => id == d1.Id || id == d2.Id));
        }

        [Fact]
        public void EquipmentRigidJoinsEachDuctByTransition()
        {
            Model m = Rules();
            FamilyInstance unit = Place(m, "设备", "双口空调箱", P(0, 0), XYZ.BasisX);
            Duct d1 = m.Duct(P(10, 0), P(20, 0));
            Duct d2 = m.Duct(P(-10, 0), P(-20, 0));
            Assert.True(new HYDuctConnect().NewBeatchDuctEquipment(unit, new List<Duct> { d1, d2 }, false, 300));
            FamilyInstance[] transitions = Named(m, "HY_体育场馆_665_变径管_方圆");
            Assert.Equal(new[] { d1.Id, d2.Id }, transitions.Select(t => Joined(t).First()));
            Assert.All(transitions, t => Assert.Contains(unit.Id, Joined(t)));
        }

        // With flex the fitting symbol is looked up by hidden names (Equipment.cs:511/516): none is found
        // and placing a null symbol throws.
        [Fact]
        public void EquipmentFlexEndsAtHiddenFittingName()
        {
            Model m = Rules();
            FamilyInstance unit = Place(m, "设备", "双口空调箱", P(0, 0), XYZ.BasisX);
            List<Duct> ducts = new List<Duct> { m.Duct(P(10, 0), P(20, 0)) };
            Assert.Throws<Autodesk.Revit.Exceptions.ArgumentNullException>(() => new HYDuctConnect().NewBeatchDuctEquipment(unit, ducts, true, 300));
        }

        [Fact]
        public void EquipmentWithoutDuctsThrows()
        {
            Model m = Rules();
            FamilyInstance unit = Place(m, "设备", "双口空调箱", P(0, 0), XYZ.BasisX);
            Assert.Throws<ArgumentNullException>(() => new HYDuctConnect().NewBeatchDuctEquipment(unit, new List<Duct>()));
        }

        // A ceiling terminal (mode 33) is joined by riser and takeoff; the side terminal
        // (mode 22) loads its takeoff by a hidden family name (Util:188/192, 2959) and fails.
        [Fact]
        public void BatchTakeoffConnectsCeilingTerminal()
        {
            Model m = Rules();
            Duct duct = m.Duct(P(0, 0), P(20, 0));
            FamilyInstance side = Side(m, P(5, 4), -XYZ.BasisY);
            FamilyInstance ceiling = Ceiling(m, P(10, 0, 8));
            Assert.Equal(1, new HYDuctConnectUtil().BatchConnTerminalByTakeOff(duct, new List<FamilyInstance> { side, ceiling }, 0, 1));
            Duct riser = (Duct)Conn(ceiling).AllRefs.Cast<Connector>().Single().Owner;
            Assert.Equal(new[] { riser.Id }, Joined(Assert.Single(Named(m, "批量三通"))));
        }

        // A round terminal is aligned by its diameter and goes as far as a rectangular one.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SideTakeoffEndsAtHiddenFamilyName(bool round)
        {
            Model m = Rules();
            Duct duct = m.Duct(P(0, 0), P(20, 0));
            string msg = "";
            FamilyInstance terminal = round ? TerminalTests.Terminal(m, P(5, 4, 9.5), -XYZ.BasisY, 0, 150 * Mm) : Side(m, P(5, 4), -XYZ.BasisY);
            Assert.False(new HYDuctConnectUtil().DirectSideConnectTerminalNew(duct, terminal, 22, 1, ref msg));
            Assert.Equal("#13576", msg);
            Assert.Empty(Named(m, "批量三通"));
        }

        // The pair at x = 5 splits the duct and gets branches, then the cross shape test
        // against hidden names (Util:780/786) throws; the count is 0. With top alignment (0) the
        // branches sit above the axis and the split point comes from the plan projection.
        [Theory]
        [InlineData(1)]
        [InlineData(0)]
        public void BatchFittingEndsAtHiddenShapeName(int alignType)
        {
            Model m = Rules();
            Duct duct = m.Duct(P(0, 0), P(20, 0));
            List<FamilyInstance> terminals = new List<FamilyInstance> { Side(m, P(5, 4), -XYZ.BasisY), Side(m, P(5, -4), XYZ.BasisY), Side(m, P(12, 4), -XYZ.BasisY) };
            Assert.Equal(0, new HYDuctConnectUtil().BatchConnTerminalByFitting(duct, terminals, P(0, 0), 0, 0, alignType));
            Assert.True(P(20, 0).IsAlmostEqualTo(((LocationCurve)duct.Location).Curve.GetEndPoint(1)));
            Assert.Empty(Named(m, "批量四通"));
        }

        // Both joints take their takeoff family by the hidden name GetString(7164).
        [Fact]
        public void BatchJointEndsAtHiddenFamilyName()
        {
            Model m = Rules();
            Duct duct = m.Duct(P(0, 0), P(20, 0));
            List<FamilyInstance> terminals = new List<FamilyInstance> { Side(m, P(5, 4), -XYZ.BasisY), Ceiling(m, P(10, 0, 8)) };
            Assert.Equal(0, new HYDuctConnectUtil().BatchConnTerminalByJoint(duct, terminals, 0, 1));
            Assert.Empty(Named(m, "批量三通"));
        }

        // CheckTerminalBeCovered decides which terminals the batch jobs take.
        [Theory]
        [InlineData(200, 4, "", 22)]
        [InlineData(100, 4, "连接件尺寸大于风管尺寸，无法连接！", 22)]
        [InlineData(200, 0, "", 33)]
        public void CoveredTerminalMode(double heightMm, double side, string message, int mode)
        {
            Model m = Rules();
            Duct duct = m.Duct(P(0, 0), P(20, 0));
            duct.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM).Set(heightMm * Mm);
            FamilyInstance terminal = side > 0 ? Side(m, P(5, side), -XYZ.BasisY) : Ceiling(m, P(5, 0, 8));
            int connType = -1;
            Assert.Equal(message, new HYDuctConnect().CheckTerminalBeCovered(duct, terminal, ref connType, true));
            Assert.Equal(mode, connType);
        }

        // ConnectCoveredTerminalByTakeOff runs mode 33 through DuctConnectAirTerminalTakeOff
        // (riser + takeoff); mode 55 does nothing.
        [Theory]
        [InlineData(33, true)]
        [InlineData(55, false)]
        public void CoveredTakeoffByMode(int connType, bool made)
        {
            Model m = Rules();
            Duct duct = m.Duct(P(0, 0), P(20, 0));
            FamilyInstance ceiling = Ceiling(m, P(10, 0, 8));
            Assert.Equal(made, new HYDuctConnectUtil().ConnectCoveredTerminalByTakeOff(duct, ceiling, connType, 0, 1));
            Assert.Equal(made, Conn(ceiling).IsConnected);
            Assert.Equal(made ? 1 : 0, Named(m, "批量三通").Length);
        }

        // A terminal touching the duct is moved onto its face and takes the takeoff straight on (TerminalTakeOffAligned.cs:106, TerminalTakeOff.cs:345,
        // TerminalElbowTakeOff.cs:524; VerticalTerminal.cs code 220 runs TerminalTakeOff.cs:312): the takeoff takes the joint of the temporary riser's end.
        [Theory]
        [InlineData(0, "活动中心(飞心造)")]
        [InlineData(1, "四通")]
        [InlineData(2, "四通")]
        [InlineData(3, "RevitSamplesDuctTextTakeOff")]
        [InlineData(4, "四通")]
        public void TouchingTerminalTakesTakeoffOnDuctFace(int entry, string family)
        {
            Model m = new Model();
            m.Rule(RoutingPreferenceRuleGroupType.Junctions, "风管管件", "活动中心(飞心造)");
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            FamilyInstance terminal = entry == 4 ? Side(m, P(5, 0.8), -XYZ.BasisY) : Ceiling(m, P(5, 0, 9.4));
            string msg = "";
            List<Duct> joined = null;
            HYDuctConnect hdc = new HYDuctConnect();
            Assert.True(entry == 0 ? hdc.DuctConnectAirTerminalTakeOff(duct, terminal, ref msg, 1, false)
                : entry == 1 ? hdc.DuctConnectAirTerminalTakeOff(duct, terminal, ref msg, 1)
                : entry == 2 ? hdc.DuctConnectAirTerminalTakeOff(duct, terminal, ref msg)
                : entry == 3 ? hdc.DuctConnectAirTerminalTakeOff(duct, terminal)
                : hdc.ConnectVerticalTerminal(terminal, duct, ref msg, ref joined), msg);
            Assert.Equal("", msg);
            XYZ face = entry == 4 ? P(5, 200 * Mm) : P(5, 0, 10 - 100 * Mm);
            Assert.True(Conn(terminal).Origin.IsAlmostEqualTo(face));
            FamilyInstance takeoff = Assert.Single(Named(m, family));
            Assert.Equal(new[] { terminal.Id }, Joined(takeoff));
            Connector inner = takeoff.MEPModel.ConnectorManager.Connectors.Cast<Connector>().Single(c => !c.IsConnected);
            Assert.True(inner.Origin.IsAlmostEqualTo(face) && inner.CoordinateSystem.BasisZ.IsAlmostEqualTo((P(5, 0) - face).Normalize()));
            Assert.Equal(duct.Id, Assert.Single(Ducts(m)).Id);
        }

        /// <summary>Every joined port of the fittings sits on its partner.</summary>
        private static void AssertSeated(Model m) => Assert.All(m.Fittings().SelectMany(f => f.MEPModel.ConnectorManager.Connectors.Cast<Connector>()),
            c => Assert.All(c.AllRefs.Cast<Connector>(), r => Assert.True(r.Origin.IsAlmostEqualTo(c.Origin, 1e-4))));

        // Flex (terminalConnType 1): each riser ends 50 mm above its terminal on an H_弯头 outlet piece, type 斜三通
        // for a rectangular outlet, joined to both (TerminalTakeOffAligned.cs CreateTransitionDuct).
        [Fact]
        public void BatchTakeoffFlexJoinsOutletPiece()
        {
            Model m = Rules();
            Duct duct = m.Duct(P(0, 0), P(20, 0));
            List<FamilyInstance> terminals = new List<FamilyInstance> { Ceiling(m, P(6, 2, 8)), Ceiling(m, P(14, -2, 8)) };
            Assert.Equal(2, new HYDuctConnectUtil().BatchConnTerminalByTakeOff(duct, terminals, 1, 1));
            FamilyInstance[] pieces = Named(m, "H_弯头");
            Assert.Equal(terminals.Select(t => t.Id), pieces.Select(f => Joined(f)[0]));
            Assert.All(pieces, f => Assert.Equal("斜三通", f.Symbol.Name));
            Assert.All(pieces, f => Assert.IsType<Duct>(m.Doc.GetElement(Joined(f)[1])));
            Assert.Equal(2, Named(m, "矩形弯头").Length);
            AssertSeated(m);
        }

        // SetConnectOffset (TerminalCrossFitting.cs:402) moves the joined 200 high level branch to the top (0) or bottom (2) of a 400 high
        // duct: its takeoff and elbow go with it, the riser stretches from the elbow to the terminal.
        [Theory]
        [InlineData(0, 10.328)]
        [InlineData(2, 9.672)]
        public void BatchTakeoffAlignsLevelBranch(int alignType, double z)
        {
            Model m = Rules();
            Duct duct = m.Duct(P(0, 0), P(20, 0));
            duct.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM).Set(400 * Mm);
            FamilyInstance ceiling = Ceiling(m, P(6, 2, 8));
            Assert.Equal(1, new HYDuctConnectUtil().BatchConnTerminalByTakeOff(duct, new List<FamilyInstance> { ceiling }, 0, alignType));
            Duct riser = (Duct)Conn(ceiling).AllRefs.Cast<Connector>().Single().Owner;
            FamilyInstance elbow = Assert.Single(Named(m, "矩形弯头"));
            Duct level = (Duct)m.Doc.GetElement(Joined(elbow).Single(id => id != riser.Id));
            Assert.All(level.ConnectorManager.Connectors.Cast<Connector>(), c => Assert.Equal(z, c.Origin.Z, 3));
            Assert.Equal(2, m.Fittings().Count(f => f.MEPModel is MechanicalFitting && Joined(f).Contains(level.Id)));
            Assert.Equal(new[] { z - 0.5, 8 }, riser.ConnectorManager.Connectors.Cast<Connector>().Select(c => Math.Round(c.Origin.Z, 3)));
            AssertSeated(m);
        }

        // Joint modes 22 (DirectSideConnectTerminal) and 33 (DirectConnectTerminal) both take the
        // takeoff family by the hidden name GetString(7164) (Util:2616, 1866 -> 2914/2924); 44 is no mode.
        [Theory]
        [InlineData(22)]
        [InlineData(33)]
        [InlineData(44)]
        public void CoveredJointEndsAtHiddenFamilyName(int connType)
        {
            Model m = Rules();
            Duct duct = m.Duct(P(0, 0), P(20, 0));
            FamilyInstance terminal = connType == 22 ? Side(m, P(5, 4), -XYZ.BasisY) : Ceiling(m, P(5, 0, 8));
            Assert.False(new HYDuctConnectUtil().ConnectCoveredTerminalByJoint(duct, terminal, connType, 0, 1));
            Assert.Empty(Named(m, "批量三通"));
        }

        // DirectConnectTerminal: a null takeoff symbol from the hidden family name makes
        // ConnectDucts throw its general failure (Util:3082), which is passed on.
        [Fact]
        public void DirectConnectEndsAtHiddenFamilyName()
        {
            Model m = Rules();
            Duct duct = m.Duct(P(0, 0), P(20, 0));
            FamilyInstance ceiling = Ceiling(m, P(5, 0.5, 8));
            string msg = "";
            Exception e = Assert.Throws<Exception>(() => new HYDuctConnectUtil().DirectConnectTerminal(duct, ceiling, ref msg));
            Assert.Equal("#13576", e.Message);
            Assert.Equal("#13576", msg);
        }

        // The horizontal overload loads its takeoff by hidden names too (Util:1933 GetString(7164) -> 2947/2957).
        [Fact]
        public void DirectConnectHorizontalEndsAtHiddenFamilyName()
        {
            Model m = Rules();
            Duct duct = m.Duct(P(0, 0), P(20, 0));
            FamilyInstance side = Side(m, P(5, 4), -XYZ.BasisY);
            string msg = "";
            IList<Element> made = null;
            Assert.Throws<Exception>(() => new HYDuctConnectUtil().DirectConnectTerminal(duct, side, ref msg, out made));
            Assert.Equal("#13576", msg);
            Assert.Empty(Named(m, "批量三通"));
        }

        // Mode 33 builds the riser, a horizontal duct and their elbow before the hidden takeoff name.
        [Theory]
        [InlineData(22)]
        [InlineData(33)]
        public void DirectSideConnectEndsAtHiddenFamilyName(int connType)
        {
            Model m = Rules();
            Duct duct = m.Duct(P(0, 0), P(20, 0));
            FamilyInstance terminal = connType == 22 ? Side(m, P(5, 4), -XYZ.BasisY) : Ceiling(m, P(5, 3, 8));
            string msg = "";
            Assert.False(new HYDuctConnectUtil().DirectSideConnectTerminal(duct, terminal, connType, 1, ref msg));
            Assert.Equal("#13576", msg);
            Assert.Empty(Named(m, "批量三通"));
        }

        // Tee entries: BindDuctConnection compares the duct's shape name with hidden names
        // (Util:1708/1722) and throws GetString(6376) (Util:1738).
        [Fact]
        public void CoveredTeeEndsAtHiddenShapeName()
        {
            Model m = Rules();
            Duct duct = m.Duct(P(0, 0), P(20, 0));
            string msg = "";
            Assert.Empty(new HYDuctConnectUtil().ConnectCoveredTerminalByTee(duct, Ceiling(m, P(5, 0, 8)), P(0, 0), 33, ref msg));
            Assert.Equal("#6376", msg);
            Assert.Null(new HYDuctConnectUtil().ConnectCoveredTerminalByTee(duct, null, P(0, 0), 33, ref msg));
            Assert.Empty(Named(m, "批量三通"));
        }

        [Fact]
        public void HorTerminalEndsAtHiddenShapeName()
        {
            Model m = Rules();
            Duct duct = m.Duct(P(0, 0), P(20, 0));
            string msg = "";
            Exception e = Assert.Throws<Exception>(() => new HYDuctConnectUtil().ConnectHorTerminal(duct, Side(m, P(5, 4), -XYZ.BasisY), P(0, 0), ref msg));
            Assert.Equal("#6376", e.Message);
        }

        [Fact]
        public void SideTerminalRefusesConnectedTerminal()
        {
            Model m = Rules();
            Duct duct = m.Duct(P(0, 0), P(20, 0));
            FamilyInstance side = Side(m, P(5, 4), -XYZ.BasisY);
            Duct.Create(m.Doc, m.Rect.Id, m.Level.Id, Conn(side), P(5, 6));
            string msg = "";
            Assert.Null(new HYDuctConnectUtil().ConnectSideTerminal(duct, side, P(0, 0), 1, ref msg));
            Assert.Equal("#7142", msg);
            Assert.Equal(2, Ducts(m).Length);
        }

        // Batch step (Pro.cs:343): a side terminal already joined takes no second duct; the step gives null.
        [Fact]
        public void BatchTakeoffStepRefusesJoinedTerminal()
        {
            Model m = Rules();
            Duct duct = m.Duct(P(0, 0), P(20, 0));
            FamilyInstance side = Side(m, P(5, 4), -XYZ.BasisY);
            Duct stub = Duct.Create(m.Doc, m.Rect.Id, m.Level.Id, Conn(side), P(5, 6));
            Assert.Null(new HYDuctConnect().DuctConnectAirTerminalTakeOff(duct, side, true, 0));
            Assert.Equal(new[] { stub.Id }, Conn(side).AllRefs.Cast<Connector>().Select(c => c.Owner.Id));
        }

        // Same shape copies the source duct; a round branch from a rectangular duct looks for
        // its type by hidden markers (Util:2093) and keeps the source type; oval throws GetString(198).
        [Theory]
        [InlineData(ConnectorProfileType.Rectangular, "矩形风管")]
        [InlineData(ConnectorProfileType.Round, "矩形风管")]
        [InlineData(ConnectorProfileType.Oval, null)]
        public void CreateDuctByShapeChoosesType(ConnectorProfileType shape, string typeName)
        {
            Model m = Rules();
            Duct src = m.Duct(P(0, 0), P(10, 0));
            HYDuctConnectUtil util = new HYDuctConnectUtil();
            if (typeName == null)
            {
                Assert.Equal("#198", Assert.Throws<Exception>(() => util.CreateDuctByShape(src, shape, P(0, 5), P(3, 5))).Message);
                return;
            }
            Duct made = util.CreateDuctByShape(src, shape, P(0, 5), P(3, 5));
            Assert.Equal(typeName, made.DuctType.Name);
            Assert.True(P(3, 5).IsAlmostEqualTo(((LocationCurve)made.Location).Curve.GetEndPoint(1)));
        }

        [Fact]
        public void OrderSplitDuctsPutsHalfNearPointFirst()
        {
            Model m = Rules();
            Duct d1 = m.Duct(P(0, 0), P(5, 0));
            Duct d2 = m.Duct(P(5, 0), P(10, 0));
            HYDuctConnectUtil util = new HYDuctConnectUtil();
            Assert.Equal(new[] { d2.Id, d1.Id }, util.OrderSplitDucts(new[] { d1, d2 }, P(8, 3)).Select(d => d.Id));
            Assert.Equal(new[] { d1.Id, d2.Id }, util.OrderSplitDucts(new[] { d1, d2 }, P(-3, 0)).Select(d => d.Id));
            Assert.Empty(util.OrderSplitDucts(new[] { d1 }, P(8, 0)));
        }

        // Terminals beyond the end connector: the farthest ones (ties kept) are returned.
        [Fact]
        public void ProjectionInExtDuctFindsFarthest()
        {
            Model m = Rules();
            Duct duct = m.Duct(P(0, 0), P(10, 0));
            Connector[] ends = duct.ConnectorManager.Connectors.Cast<Connector>().OrderBy(c => c.Origin.X).ToArray();
            FamilyInstance a = Ceiling(m, P(14, 3, 8)), b = Ceiling(m, P(14, -3, 8)), c = Ceiling(m, P(12, 3, 8)), d = Ceiling(m, P(5, 3, 8));
            Assert.True(new HYDuctConnectUtil().CheckProjectionInExtDuct(new[] { c, a, d, b }, ends[0], ends[1], out IList<FamilyInstance> far));
            Assert.Equal(new[] { a.Id, b.Id }, far.Select(t => t.Id));
            Assert.False(new HYDuctConnectUtil().CheckProjectionInExtDuct(new[] { d }, ends[0], ends[1], out far));
        }
    }
}
