using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Xunit;
using static WelviVio.HVAC.Tests.Model;

namespace WelviVio.HVAC.Tests
{
    public class TeeCrossTests
    {
        // Shipped maker fittings (Family/2021/连接件); index 0 is used for equal sizes.
        private static readonly List<string> TeeNames = new List<string> { "HY_Standard_TeeJunction_圆形_左上法兰", "HY_Standard_TeeJunction_圆形_左下直接连接", "HY_Standard_TeeJunction_圆形_左中法兰" };
        private static readonly List<string> YNames = new List<string> { "HY_Bevel_RoundTeeJunction_圆形_上左_左上法兰", "HY_Bevel_RoundTeeJunction_圆形_上左_左下直接连接", "HY_Bevel_RoundTeeJunction_圆形_上左_左中法兰" };
        private static readonly List<string> CrossNames = new List<string> { "HY_Bevel_RoundCrossJunction_上直连法兰_左上法兰", "HY_Bevel_RoundCrossJunction_上直连法兰_左下直连", "HY_Bevel_RoundCrossJunction_上直连法兰_左中法兰" };

        // F/HF tee names as VerticalTerminalFittings.cs CollectTeeFittingInputs passes them for rectangular mains (maker constants LBL_NEW_YTEE...).
        private static readonly List<string> FNames = new List<string> { "Y型三通", "Y型三通(上)", "Y型三通(下)" };

        // A rectangular T tee (ConnectDuctManage RightAngleTee) for the TeeTByName.cs entries, which take any family name.
        private static readonly string RectTeeName = "HY_Standard_TeeJunction_方形_左上法兰";
        private static readonly List<string> YCrossNames = new List<string> { "HY_Bevel_RoundCrossJunction_上左直连下左直连_左上法兰", "HY_Bevel_RoundCrossJunction_上左直连下左直连_左下直连", "HY_Bevel_RoundCrossJunction_上左直连下左直连_左中法兰" };

        private static Duct[] Ducts(Model m) => new FilteredElementCollector(m.Doc).OfClass(typeof(Duct)).Cast<Duct>().ToArray();

        private static FamilyInstance Fitting(Model m, string family) => Assert.Single(m.Fittings(), f => f.Symbol.Family.Name == family);

        // Elements joined to the fitting, transitions replaced by the duct behind them.
        private static int[] Reached(FamilyInstance fitting) =>
            Joined(fitting).Select(id => fitting.Document.GetElement(id)).Select(e => e is FamilyInstance t ? Joined(t).First(i => i != fitting.Id) : e.Id)
                .Select(id => id.IntegerValue).OrderBy(i => i).ToArray();

        private static int[] Ids(params Element[] elements) => elements.Select(e => e.Id.IntegerValue).OrderBy(i => i).ToArray();

        // A tee family with "连接管径" parameters, run picked twice (split), branch perpendicular; the ports take the
        // 500 x 250 size written to them.
        [Fact]
        public void TeeYSplitsRunAndJoinsThreeDucts()
        {
            Model m = new Model();
            FamilySymbol fs = m.Symbol("连接件", "矩形连接管径三通");
            Duct run = m.Duct(P(0, 0), P(20, 0));
            Duct branch = m.Duct(P(10, 2), P(10, 10));
            foreach (Duct d in new[] { run, branch })
            {
                d.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM).Set(500 * Mm);
                d.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM).Set(250 * Mm);
            }
            string msg = "";
            FamilyInstance tee = new HYDuctConnect().NewTeeFittingY(new[] { run, run, branch }, new[] { P(5, 0), P(15, 0), P(10, 5) }, fs, ref msg);
            Assert.Equal("", msg);
            Assert.Equal(3, Ducts(m).Length);
            Assert.Equal(Ids(Ducts(m)), Joined(tee).Select(id => id.IntegerValue).OrderBy(i => i));
        }

        // TeeY.cs:424: a tee family without "连接管径" is placed, rolled back, and the routing tee joins the ducts instead.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TeeYWithoutSizeParametersFallsBackToRoutingTee(bool runPickedTwice)
        {
            Model m = new Model();
            FamilySymbol fs = m.Symbol("连接件", "矩形三通");
            Duct run = m.Duct(P(0, 0), P(runPickedTwice ? 20 : 9, 0));
            Duct run2 = runPickedTwice ? run : m.Duct(P(11, 0), P(20, 0));
            Duct branch = m.Duct(P(10, 2), P(10, 10));
            string msg = "";
            FamilyInstance tee = new HYDuctConnect().NewTeeFittingY(new[] { run, run2, branch }, new[] { P(5, 0), P(15, 0), P(10, 5) }, fs, ref msg);
            Assert.Equal("", msg);
            Assert.Equal(tee.Id, Assert.Single(m.Fittings()).Id);
            Assert.Equal(3, Ducts(m).Length);
            Assert.Equal(Ids(Ducts(m)), Joined(tee).Select(id => id.IntegerValue).OrderBy(i => i));
        }

        // T tee through the ConnectDuctsByFitting wrapper.
        [Fact]
        public void RoundAngleTeeSplitsMainAndJoinsBranch()
        {
            Model m = new Model();
            Duct run = m.Duct(P(0, 0), P(20, 0), true);
            Duct branch = m.Duct(P(10, 2), P(10, 10), true);
            string msg = "";
            Assert.True(new HYDuctConnect().IsConnecteddByRoundAngleTee(new[] { run, run, branch }, new[] { P(5, 0), P(15, 0), P(10, 5) }, TeeNames, ref msg));
            Assert.Equal(Ids(Ducts(m)), Reached(Fitting(m, TeeNames[0])));
        }

        // A smaller branch (Ø200 on Ø300) takes the second name of the style's list.
        [Fact]
        public void TeeByNameTakesSecondFamilyForSmallerBranch()
        {
            Model m = new Model();
            Duct run = m.Duct(P(0, 0), P(20, 0), true);
            Duct branch = m.Duct(P(10, 2), P(10, 10), true);
            branch.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM).Set(200 * Mm);
            List<string> names = new ConnectDuctManage().GetFittingNames(ConnectDuctStyle.TShapeTee);
            string msg = "";
            FamilyInstance tee = new HYDuctConnect().NewTeeFittingT(new[] { run, run, branch }, new[] { P(5, 0), P(15, 0), P(10, 5) }, names, ref msg);
            Assert.Equal("", msg);
            Assert.Equal(names[1], tee.Symbol.Family.Name);
            Assert.Equal(Ids(Ducts(m)), Reached(tee));
            Connector port = tee.MEPModel.ConnectorManager.Lookup(3);
            Assert.Equal(200 * Mm, port.Radius * 2, 6);
            Assert.Equal(branch.Id, Assert.Single(port.AllRefs.Cast<Connector>()).Owner.Id);
        }

        // HT tee on a horizontal run with a riser.
        [Fact]
        public void HTTeeJoinsRiserToRun()
        {
            Model m = new Model();
            Duct run = m.Duct(P(0, 0), P(20, 0), true);
            Duct riser = m.Duct(P(10, 0, 12), P(10, 0, 20), true);
            string msg = "";
            FamilyInstance tee = new HYDuctConnect().NewTeeFittingHT(new[] { run, run, riser }, new[] { P(5, 0), P(15, 0), P(10, 0, 15) }, TeeNames, ref msg);
            Assert.Equal("", msg);
            Assert.Equal(Ids(Ducts(m)), Reached(tee));
        }

        // Y tee from a name list through the wrapper; two branches at ±30°, where the written angles turn the outlets.
        [Fact]
        public void YShapeTeeJoinsMainAndTwoBranches()
        {
            Model m = new Model();
            Duct main = m.Duct(P(-10, 0), P(-1, 0), true);
            Duct d2 = m.Duct(P(1.732, 1), P(8.66, 5), true);
            Duct d3 = m.Duct(P(1.732, -1), P(8.66, -5), true);
            string msg = "";
            Assert.True(new HYDuctConnect().IsConnecteddByYShapeTee(new[] { main, d2, d3 }, new[] { P(-5, 0), P(5.196, 3), P(5.196, -3) }, YNames, ref msg), msg);
            Assert.Equal(Ids(main, d2, d3), Reached(Fitting(m, YNames[0])));
        }

        // The common Y tee writes its angle to parameters named by hidden strings (CommonTeeY.cs:570), so it stops there.
        [Fact]
        public void CommonTeeYStopsAtHiddenAngleParameter()
        {
            Model m = new Model();
            Duct main = m.Duct(P(-10, 0), P(-1, 0), true);
            Duct d2 = m.Duct(P(1, 1.732), P(5, 8.66), true);
            Duct d3 = m.Duct(P(1, -1.732), P(5, -8.66), true);
            string msg = "";
            Assert.Null(new HYDuctConnect().NewCommonTeeFittingY(new[] { main, d2, d3 }, new[] { P(-5, 0), P(3, 5.196), P(3, -5.196) }, YNames[0], ref msg));
            Assert.Equal(StringLookup.StringTable.GetString(3582), msg);
        }

        // Maker cross through the wrapper, four 400 mm ducts ending short of the crossing: the ports take the size
        // written to them and the duct ends follow onto them, with no transitions.
        [Fact]
        public void CrossJoinsFourDucts()
        {
            Model m = new Model();
            Duct a1 = m.Duct(P(0, 0), P(9, 0), true);
            Duct a2 = m.Duct(P(11, 0), P(20, 0), true);
            Duct b1 = m.Duct(P(10, -10), P(10, -1), true);
            Duct b2 = m.Duct(P(10, 1), P(10, 10), true);
            foreach (Duct d in new[] { a1, a2, b1, b2 })
            {
                d.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM).Set(400 * Mm);
            }
            string msg = "";
            Assert.True(new HYDuctConnect().IsConnecteddByCross(new[] { a1, a2, b1, b2 }, new[] { P(5, 0), P(15, 0), P(10, -5), P(10, 5) }, CrossNames, ref msg));
            FamilyInstance cross = Assert.Single(m.Fittings());
            Assert.Equal(Ids(a1, a2, b1, b2), Joined(cross).Select(id => id.IntegerValue).OrderBy(i => i));
            Assert.All(cross.MEPModel.ConnectorManager.Connectors.Cast<Connector>(), c => Assert.True(c.AllRefs.Cast<Connector>().Single().Origin.IsAlmostEqualTo(c.Origin)));
        }

        // The duct type's routing cross; both through ducts are split at the crossing.
        [Fact]
        public void RoutingCrossSplitsTwoThroughDucts()
        {
            Model m = new Model();
            m.Rule(RoutingPreferenceRuleGroupType.Crosses, "连接件", "矩形四通");
            Duct a = m.Duct(P(0, 0), P(20, 0));
            Duct b = m.Duct(P(10, -10), P(10, 10));
            Assert.True(new HYDuctConnect().NewCrossFitting(new List<Duct> { a, a, b, b }));
            Assert.Equal(Ids(Ducts(m)), Joined(Assert.Single(m.Fittings())).Select(id => id.IntegerValue).OrderBy(i => i));
        }

        // F tee; the stem duct meets one through duct picked twice as both branches (split at the stem).
        [Fact]
        public void FTeeSplitsBranchesAndJoinsStem()
        {
            Model m = new Model();
            Duct main = m.Duct(P(0, 0), P(9, 0));
            Duct branch = m.Duct(P(10, -10), P(10, 10));
            string msg = "";
            FamilyInstance tee = new HYDuctConnect().NewTeeFittingF(new[] { main, branch, branch }, new[] { P(5, 0), P(10, 5), P(10, -5) }, FNames, ref msg);
            Assert.Equal("", msg);
            Assert.Equal(3, Ducts(m).Length);
            Assert.Equal(Ids(Ducts(m)), Reached(tee));
        }

        // HF tee; a riser stem meets two horizontal branch ducts leaving in opposite directions.
        [Fact]
        public void HFTeeJoinsRiserAndTwoBranches()
        {
            Model m = new Model();
            Duct riser = m.Duct(P(10, 0, 12), P(10, 0, 20));
            Duct b1 = m.Duct(P(10, 1), P(10, 10));
            Duct b2 = m.Duct(P(10, -10), P(10, -1));
            string msg = "";
            FamilyInstance tee = new HYDuctConnect().NewTeeFittingHF(new[] { riser, b1, b2 }, new[] { P(10, 0, 15), P(10, 5), P(10, -5) }, FNames, ref msg);
            Assert.Equal("", msg);
            Assert.Equal(Ids(riser, b1, b2), Reached(tee));
        }

        // TeeTByName.cs: wide-edge T tee by family name; the run picked twice is split, the branch joins the tee's port directly.
        [Fact]
        public void NamedTTeeSplitsRunAndJoinsBranch()
        {
            Model m = new Model();
            Duct run = m.Duct(P(0, 0), P(20, 0));
            Duct branch = m.Duct(P(10, 2), P(10, 10));
            string msg = "";
            FamilyInstance tee = new HYDuctConnect().NewTeeFittingT(new[] { run, run, branch }, new[] { P(5, 0), P(15, 0), P(10, 5) }, RectTeeName, ref msg);
            Assert.Equal("", msg);
            Assert.Equal(3, Ducts(m).Length);
            Assert.Equal(Ids(Ducts(m)), Reached(tee));
            Assert.Equal(branch.Id, Assert.Single(tee.MEPModel.ConnectorManager.Lookup(3).AllRefs.Cast<Connector>()).Owner.Id);
        }

        // Both entries: two run ducts along +Y, so the tee turns about its main port placed on the main duct's end.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void NamedTTeeTurnsOnMainDuctEnd(bool byName)
        {
            Model m = new Model();
            Duct main = m.Duct(P(0, 0), P(0, 9));
            Duct sideA = m.Duct(P(0, 11), P(0, 20));
            Duct branch = m.Duct(P(2, 10), P(10, 10));
            Duct[] ducts = { main, sideA, branch };
            XYZ[] points = { P(0, 5), P(0, 15), P(5, 10) };
            string msg = "";
            HYDuctConnect connect = new HYDuctConnect();
            FamilyInstance tee = byName ? connect.NewTeeFittingT(ducts, points, RectTeeName, ref msg) : connect.NewTeeFittingT(ducts, points, Enumerable.Repeat(RectTeeName, 3).ToList(), ref msg);
            Assert.Equal("", msg);
            Assert.Equal(Ids(ducts), Reached(tee));
        }

        // TeeT.cs: a branch drawn to the main duct's centre line lies behind the tee's side port, on its axis; it joins the port.
        [Fact]
        public void TTeeJoinsBranchDrawnToMainAxis()
        {
            Model m = new Model();
            Duct run = m.Duct(P(0, 0), P(20, 0));
            Duct branch = m.Duct(P(10, 0), P(10, 10));
            string msg = "";
            FamilyInstance tee = new HYDuctConnect().NewTeeFittingT(new[] { run, run, branch }, new[] { P(5, 0), P(15, 0), P(10, 5) }, Enumerable.Repeat(RectTeeName, 3).ToList(), ref msg);
            Assert.Equal("", msg);
            Assert.Equal(Ids(Ducts(m)), Reached(tee));
        }

        // TeeTByName.cs: wide-edge HT tee by family name; a riser on two run ducts, all joined directly.
        [Fact]
        public void NamedHTTeeJoinsRiserToTwoRuns()
        {
            Model m = new Model();
            Duct a1 = m.Duct(P(0, 0), P(9, 0));
            Duct a2 = m.Duct(P(11, 0), P(20, 0));
            Duct riser = m.Duct(P(10, 0, 12), P(10, 0, 20));
            string msg = "";
            FamilyInstance tee = new HYDuctConnect().NewTeeFittingHT(new[] { a1, a2, riser }, new[] { P(5, 0), P(15, 0), P(10, 0, 15) }, RectTeeName, ref msg);
            Assert.Equal("", msg);
            Assert.Equal(Ids(a1, a2, riser), Joined(tee).Select(id => id.IntegerValue).OrderBy(i => i));
        }

        // CrossY.cs: angled cross; the run picked twice is split, two branches leave at ±45°.
        [Fact]
        public void AngledCrossSplitsRunAndJoinsTwoBranches()
        {
            Model m = new Model();
            Duct run = m.Duct(P(0, 0), P(20, 0), true);
            Duct s1 = m.Duct(P(11, 1), P(16, 6), true);
            Duct s2 = m.Duct(P(11, -1), P(16, -6), true);
            string msg = "";
            FamilyInstance cross = new HYDuctConnect().NewCrossFittingY(new[] { run, run, s1, s2 }, new[] { P(5, 0), P(15, 0), P(13, 3), P(13, -3) }, YCrossNames, ref msg);
            Assert.Equal("", msg);
            Assert.Equal(4, Ducts(m).Length);
            Assert.Equal(Ids(Ducts(m)), Reached(cross));
        }

        // CrossY.cs: a system duct parallel to the run has no crossing point; refused with the message, nothing split.
        [Fact]
        public void AngledCrossRefusesParallelBranch()
        {
            Model m = new Model();
            Duct run = m.Duct(P(0, 0), P(20, 0), true);
            Duct s1 = m.Duct(P(11, 3), P(16, 3), true);
            Duct s2 = m.Duct(P(11, -1), P(16, -6), true);
            string msg = "";
            Assert.Null(new HYDuctConnect().NewCrossFittingY(new[] { run, run, s1, s2 }, new[] { P(5, 0), P(15, 0), P(13, 3), P(13, -3) }, YCrossNames, ref msg));
            Assert.Equal(WelviVio.ConnectionJudgmentPro.ConnLang.ChadiansiSimpInd, msg);
            Assert.Equal(3, Ducts(m).Length);
        }

        // Two collinear ducts of one size are merged.
        [Fact]
        public void SomeConnectMergesTwoCollinearDucts()
        {
            Model m = new Model();
            Assert.True(new HYDuctConnect().NewSomeConnect(new[] { m.Duct(P(0, 0), P(10, 0)), m.Duct(P(12, 0), P(20, 0)) }));
            Assert.Equal(20, ((LocationCurve)Assert.Single(Ducts(m)).Location).Curve.Length, 6);
        }

        // With the legacy tee: a run of two sizes and a branch get the routing tee.
        [Fact]
        public void SomeConnectTeesRunOfTwoSizes()
        {
            Model m = new Model();
            m.Rule(RoutingPreferenceRuleGroupType.Junctions, "连接件", "矩形三通");
            Duct d1 = m.Duct(P(0, 0), P(10, 0));
            Duct d2 = m.Duct(P(12, 0), P(20, 0));
            d2.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM).Set(300 * Mm);
            Duct d3 = m.Duct(P(11, 2), P(11, 10));
            Assert.True(new HYDuctConnect().NewSomeConnect(new[] { d1, d2, d3 }));
            Assert.Equal(Ids(d1, d2, d3), Joined(Assert.Single(m.Fittings())).Select(id => id.IntegerValue).OrderBy(i => i));
        }

        // Two skew ducts get a link duct (GetNewDuct) joined to each of them by an elbow.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SomeConnectLinksSkewDucts(bool round)
        {
            Model m = new Model();
            m.Rule(RoutingPreferenceRuleGroupType.Elbows, "连接件", "矩形弯头");
            Duct d1 = round ? m.Duct(P(0, 0, 3), P(0, 12, 3), true) : m.Duct(P(0, 0), P(10, 0));
            Duct d2 = round ? m.Duct(P(4, 16, 9), P(18, 16, 9), true) : m.Duct(P(14, 3, 4), P(14, 15, 4));
            Assert.True(new HYDuctConnect().NewSomeConnect(new[] { d1, d2 }));
            Duct link = Assert.Single(Ducts(m), d => d.Id != d1.Id && d.Id != d2.Id);
            Assert.Equal(new[] { Ids(d1, link), Ids(d2, link) }, m.Fittings().Select(f => Joined(f).Select(id => id.IntegerValue).OrderBy(i => i).ToArray()).OrderBy(i => i[0]));
        }

        // The batch join pairs the picked ducts without sorting.
        [Fact]
        public void BatchFittingJoinsTwoDucts()
        {
            Model m = new Model();
            m.Rule(RoutingPreferenceRuleGroupType.Elbows, "连接件", "矩形弯头");
            Duct d1 = m.Duct(P(0, 0), P(10, 0));
            Duct d2 = m.Duct(P(12, 2), P(12, 12));
            Assert.True(new HYDuctConnect().NewBeatchFitting(new[] { d1, d2 }));
            Assert.Equal(Ids(d1, d2), Joined(Assert.Single(m.Fittings())).Select(id => id.IntegerValue).OrderBy(i => i));
        }

        // Picks the T tee refuses before it places anything.
        [Theory]
        [InlineData(0, "主管与支管B相同,请重新选择支管B!")]
        [InlineData(1, "支管A与支管B相同,请重新选择支管B!")]
        [InlineData(2, "主管与支管A不平行，请重新选择支管A!")]
        public void RoundAngleTeeRefusesBadPicks(int fault, string expected)
        {
            Model m = new Model();
            Duct run = m.Duct(P(0, 0), P(20, 0), true);
            Duct branch = m.Duct(P(10, 2), P(10, 10), true);
            Duct other = m.Duct(P(12, 2), P(12, 10), true);
            Duct[] ducts = { run, new[] { branch, branch, other }[fault], new[] { run, branch, branch }[fault] };
            string msg = "";
            Assert.False(new HYDuctConnect().IsConnecteddByRoundAngleTee(ducts, new[] { P(5, 0), P(15, 0), P(10, 5) }, TeeNames, ref msg));
            Assert.Equal(expected, msg);
            Assert.Empty(m.Fittings());
        }

        // A slanted branch needs a family whose name holds hidden string 2364, which no shipped name can.
        [Fact]
        public void RoundAngleTeeRefusesSlantedBranch()
        {
            Model m = new Model();
            Duct run = m.Duct(P(0, 0), P(20, 0), true);
            Duct branch = m.Duct(P(11, 2), P(15, 10), true);
            string msg = "";
            Assert.False(new HYDuctConnect().IsConnecteddByRoundAngleTee(new[] { run, run, branch }, new[] { P(5, 0), P(15, 0), P(13, 6) }, TeeNames, ref msg));
            Assert.Equal(StringLookup.StringTable.GetString(2380), msg);
        }

        // The riser picked as a main duct.
        [Fact]
        public void HTTeeRefusesMainPickedAsRiser()
        {
            Model m = new Model();
            Duct run = m.Duct(P(0, 0), P(20, 0), true);
            string msg = "";
            Assert.Null(new HYDuctConnect().NewTeeFittingHT(new[] { run, m.Duct(P(10, 0, 12), P(10, 0, 20), true), run }, new[] { P(5, 0), P(10, 0, 15), P(15, 0) }, TeeNames, ref msg));
            Assert.Equal("两个风管为同一个，请在竖向风管上指定点，生成斜三通更合适！", msg);
        }

        // With the run picked twice, a refusal after the split (a family that is not there, a name list too short
        // for the smaller branch) leaves the run whole.
        [Theory]
        [InlineData(false, 3, "文件不存在")]
        [InlineData(false, 1, "#2344")]
        [InlineData(true, 1, "风管类型命名为空，请输入对应的风管类型")]
        [InlineData(false, 1, "文件不存在", true)]
        public void TeeRefusalAfterSplitLeavesRunWhole(bool riser, int names, string expected, bool byName = false)
        {
            Model m = new Model();
            Duct run = m.Duct(P(0, 0), P(20, 0), true);
            Duct branch = riser ? m.Duct(P(10, 0, 12), P(10, 0, 20), true) : m.Duct(P(10, 2), P(10, 10), true);
            branch.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM).Set(200 * Mm);
            string msg = "";
            HYDuctConnect connect = new HYDuctConnect();
            Assert.Null(riser ? connect.NewTeeFittingHT(new[] { run, run, branch }, new[] { P(5, 0), P(15, 0), P(10, 0, 15) }, TeeNames.Take(names).ToList(), ref msg)
                : byName ? connect.NewTeeFittingT(new[] { run, run, branch }, new[] { P(5, 0), P(15, 0), P(10, 5) }, "无此族", ref msg)
                : connect.NewTeeFittingT(new[] { run, run, branch }, new[] { P(5, 0), P(15, 0), P(10, 5) }, Enumerable.Repeat("无此族", names).ToList(), ref msg));
            Assert.Equal(expected, msg);
            Assert.Equal(Ids(run, branch), Ids(Ducts(m)));
            Assert.True(P(20, 0).IsAlmostEqualTo(((LocationCurve)run.Location).Curve.GetEndPoint(1)));
        }

        // A wrong number of picks gives each entry's own message.
        [Fact]
        public void WrongPickCountsGiveMessages()
        {
            Model m = new Model();
            Duct d1 = m.Duct(P(0, 0), P(10, 0), true);
            Duct d2 = m.Duct(P(12, 2), P(12, 12), true);
            Duct[] two = { d1, d2 };
            XYZ[] points = { P(5, 0), P(12, 5) };
            HYDuctConnect connect = new HYDuctConnect();
            string tee = "", f = "", y = "", cross = "";
            Assert.Null(connect.NewTeeFittingY(two, points, m.Symbol("连接件", "矩形连接管径三通"), ref tee));
            Assert.Null(connect.NewTeeFittingF(two, points, TeeNames, ref f));
            Assert.Null(connect.NewTeeFittingY(two, points, YNames, ref y));
            Assert.False(connect.IsConnecteddByCross(two, points, CrossNames, ref cross));
            Assert.Equal(new[] { "风管数量不等3条和坐标数量不等3个，请检查选择的数据；", "选择的风管数量不是3个！", StringLookup.StringTable.GetString(2200), "选择风管数量不匹配" }, new[] { tee, f, y, cross });
        }

        // Routing crosses need four ducts; lines that do not meet give false from both list overloads.
        [Fact]
        public void RoutingCrossRules()
        {
            Model m = new Model();
            m.Rule(RoutingPreferenceRuleGroupType.Crosses, "连接件", "矩形四通");
            Duct a = m.Duct(P(0, 0), P(20, 0));
            Duct b = m.Duct(P(0, 5), P(20, 5));
            HYDuctConnect connect = new HYDuctConnect();
            Assert.Equal("创建四通失败！", Assert.Throws<Exception>(() => connect.NewCrossFitting(new List<Duct> { a, a, b })).Message);
            Assert.False(connect.NewCrossFitting(new List<Duct> { a, a, b, b }));
            IList<Duct> picked = new List<Duct> { a, a, b, b };
            Assert.False(connect.NewCrossFitting(ref picked));
            Assert.Empty(m.Fittings());
        }

        // A failure after the sub-transaction starts leaves no probe instance (placed at the origin to read the
        // family's shape) and no split: Cross.cs (an arm off its line), TeeY.cs (a branch not at right angles),
        // Offset.cs (two ducts on one line give a link duct of no length).
        [Theory]
        [InlineData("cross")]
        [InlineData("tee")]
        [InlineData("offset")]
        public void FailureLeavesNoProbeFitting(string entry)
        {
            Model m = new Model();
            Duct a = m.Duct(P(0, 0), P(20, 0));
            Duct b = m.Duct(P(10, -10), P(10, -1));
            HYDuctConnect connect = new HYDuctConnect();
            if (entry == "cross")
            {
                Duct c = m.Duct(P(12, 1), P(15, 10));
                Assert.ThrowsAny<Exception>(() => connect.NewCrossFitting(new[] { a, a, b, c }, new[] { P(5, 0), P(15, 0), P(10, -5), P(12, 5) }, m.Symbol("连接件", "矩形四通")));
            }
            else if (entry == "tee")
            {
                Duct c = m.Duct(P(22, 1), P(25, 10));
                Assert.ThrowsAny<Exception>(() => connect.NewTeeFitting(new[] { b, a, c }, new[] { P(10, -5), P(5, 0), P(23, 5) }, m.Symbol("连接件", "矩形三通")));
            }
            else
            {
                Duct c = m.Duct(P(22, 0), P(30, 0));
                Assert.ThrowsAny<Exception>(() => connect.NewLHWFitting(new[] { a, c }, true, m.Symbol("连接件", "矩形弯头")));
            }
            Assert.Empty(m.Fittings());
            Assert.Equal(3, Ducts(m).Length);
        }

        // Too few ducts, and four ducts of mixed shapes.
        [Fact]
        public void SomeConnectRules()
        {
            Model m = new Model();
            HYDuctConnect connect = new HYDuctConnect();
            Assert.Equal("NewSomeConnect,参数为NULL 或者风管数量小于2", Assert.Throws<Exception>(() => connect.NewSomeConnect(new[] { m.Duct(P(0, 0), P(10, 0)) })).Message);
            Duct[] mixed = { m.Duct(P(0, 2), P(9, 2)), m.Duct(P(11, 2), P(20, 2)), m.Duct(P(10, 3), P(10, 10), true), m.Duct(P(10, -10), P(10, 1)) };
            Assert.Equal("'四个风管必须是同一类型风管'", Assert.Throws<Exception>(() => connect.NewSomeConnect(mixed)).Message);
        }

        // SomeConnect.cs:356: four ducts, 1-4 on one line but of two widths, 2-3 merged; the cross joins 1, 4 and both halves of the merged duct.
        [Fact]
        public void SomeConnectCrossesRunOfTwoWidthsAndMergedPair()
        {
            Model m = new Model();
            m.Rule(RoutingPreferenceRuleGroupType.Crosses, "连接件", "矩形四通");
            Duct d1 = m.Duct(P(0, 0), P(9, 0));
            Duct d2 = m.Duct(P(10, -10), P(10, -1));
            Duct d3 = m.Duct(P(10, 1), P(10, 10));
            Duct d4 = m.Duct(P(11, 0), P(20, 0));
            d4.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM).Set(300 * Mm);
            Assert.True(new HYDuctConnect().NewSomeConnect(new[] { d1, d2, d3, d4 }));
            Assert.Equal(Ids(Ducts(m)), Joined(Assert.Single(m.Fittings())).Select(id => id.IntegerValue).OrderBy(i => i));
        }

        // SomeConnect.cs:950: two collinear round ducts of one size are merged.
        [Fact]
        public void SomeConnectMergesTwoRoundDucts()
        {
            Model m = new Model();
            Assert.True(new HYDuctConnect().NewSomeConnect(new[] { m.Duct(P(0, 0), P(10, 0), true), m.Duct(P(12, 0), P(20, 0), true) }));
            Assert.Equal(20, ((LocationCurve)Assert.Single(Ducts(m)).Location).Curve.Length, 6);
        }

        // TeeYByName.cs:381: the Y tee's third port takes the size of duct 3.
        [Fact]
        public void YShapeTeeSizesThirdPortFromDuct3()
        {
            Model m = new Model();
            Duct main = m.Duct(P(-10, 0), P(-1, 0), true);
            Duct d2 = m.Duct(P(1, 1.732), P(5, 8.66), true);
            Duct d3 = m.Duct(P(1, -1.732), P(5, -8.66), true);
            d3.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM).Set(200 * Mm);
            string msg = "";
            Assert.True(new HYDuctConnect().IsConnecteddByYShapeTee(new[] { main, d2, d3 }, new[] { P(-5, 0), P(3, 5.196), P(3, -5.196) }, Enumerable.Repeat(YNames[0], 3).ToList(), ref msg), msg);
            Assert.Equal(200 * Mm, Fitting(m, YNames[0]).LookupParameter("直径3").AsDouble(), 6);
        }
    }
}
