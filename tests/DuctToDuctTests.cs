/*
 * Tests the HYDuctConnect entries that join two ducts with an elbow, transition, takeoff, offset
 * (a link duct or reducer) or accessory, and also HYDuctConnectUtil.ConnectDucts. Each test builds
 * a fresh Model, draws ducts at height 10 through P, and calls one entry. It then checks the
 * returned message, the fittings in the document, and the elements each fitting's connectors
 * reach. Refusal theories use a mistake keyword to pick the duct layout and the argument list, and
 * expect a null or false result with the exact message.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using Xunit;
using static WelviVio.HVAC.Tests.Model;

namespace WelviVio.HVAC.Tests
{
    public class DuctToDuctTests
    {
        /// <summary>
        /// Family name of the reducer. It is loaded as a symbol for the transition tests, and it is
        /// also the family expected when NewLHWFitting is given an elbow symbol but places a
        /// reducer for close ducts.
        /// </summary>
        private const string Reducer = "HY_体育场馆_665_变径管_方圆";

        /// <summary>
        /// Sorting by IntegerValue makes comparisons ignore pick order. An element joined through
        /// two connectors appears twice in JoinedIds, so equality with Ids means each duct is
        /// reached exactly once.
        /// </summary>
        private static ElementId[] Ids(params Element[] elements) => elements.Select(e => e.Id).OrderBy(id => id.IntegerValue).ToArray();

        private static ElementId[] JoinedIds(FamilyInstance fitting) => Joined(fitting).OrderBy(id => id.IntegerValue).ToArray();

        /// <summary>
        /// Converts millimetres to feet through Mm (1/304.8), so 300 mm becomes about 0.984 ft.
        /// </summary>
        private static void SetWidth(Duct duct, double mm) => duct.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM).Set(mm * Mm);

        [Fact]
        public void ElbowJoinsTwoDuctsAtRightAngle()
        {
            Model m = new Model();
            // Adds the elbow family to the routing preferences of both duct types, so the overload
            // without a symbol argument can find an elbow.
            m.Rule(RoutingPreferenceRuleGroupType.Elbows, "连接件", "矩形弯头");
            // d1 ends at (10, 0) and d2 starts at (12, 2), so their centre lines meet at (12, 0).
            Duct d1 = m.Duct(P(0, 0), P(10, 0));
            Duct d2 = m.Duct(P(12, 2), P(12, 12));
            string msg = "";
            // The boolean overload reports success through its return value and leaves msg for
            // refusals.
            Assert.True(new HYDuctConnect().NewElbowFitting(new[] { d1, d2 }, ref msg));
            FamilyInstance elbow = Assert.Single(m.Fittings());
            // The elbow must reach exactly d1 and d2, nothing more.
            Assert.Equal(new[] { d1.Id, d2.Id }, Joined(elbow).OrderBy(id => id.IntegerValue));
            // The elbow sits at the corner (12, 0); the duct ends are trimmed onto its ports, 0.5 ft from it.
            Assert.True(P(11.5, 0).IsAlmostEqualTo(((LocationCurve)d1.Location).Curve.GetEndPoint(1)));
            Assert.True(P(12, 0.5).IsAlmostEqualTo(((LocationCurve)d2.Location).Curve.GetEndPoint(0)));
        }

        [Fact]
        public void ElbowRefusesParallelDucts()
        {
            Model m = new Model();
            string msg = "";
            // Lines y = 0 and y = 5 never meet, so there is no corner for an elbow.
            Assert.False(new HYDuctConnect().NewElbowFitting(new[] { m.Duct(P(0, 0), P(10, 0)), m.Duct(P(0, 5), P(10, 5)) }, ref msg));
            Assert.Equal("两根风管之间的位置产生错位，无法执行弯头连接。", msg);
        }

        // The picked-point entry sets the symbol as the ducts' first elbow and joins the picked ends.
        [Fact]
        public void ElbowFromPickedPointsJoinsPickedEnds()
        {
            Model m = new Model();
            FamilySymbol fs = m.Symbol("连接件", "矩形弯头");
            Duct d1 = m.Duct(P(0, 0), P(10, 0));
            Duct d2 = m.Duct(P(12, 2), P(12, 12));
            string msg = "";
            // Picked points (8, 0) and (12, 4) lie on d1 and d2. The entry uses fs as the elbow
            // and returns the placed instance.
            FamilyInstance elbow = new HYDuctConnect().NewElbowFitting(new[] { d1, d2 }, new[] { P(8, 0), P(12, 4) }, fs, ref msg);
            Assert.Equal("", msg);
            // Checks that the returned instance is the only fitting in the document.
            Assert.Equal(elbow.Id, Assert.Single(m.Fittings()).Id);
            Assert.Equal(Ids(d1, d2), JoinedIds(elbow));
        }

        [Theory]
        [InlineData("one", "选择的风管数量不是两个!")]
        [InlineData("same", "选择的风管ID相同!")]
        [InlineData("parallel", "选择的风管在同一条线上，无法打断!")]
        [InlineData("round", "选中的两风管与当前载入的弯头尺寸类型不同，请先重置尺寸类型在进行放置！")]
        [InlineData("joined", "风管已经连接，无法打断!")]
        [InlineData("acute", "两风管在同一平面上，无法打断")]
        public void ElbowFromPickedPointsRefuses(string mistake, string expected)
        {
            Model m = new Model();
            FamilySymbol fs = m.Symbol("连接件", "矩形弯头");
            // With "round", both ducts are round while fs is a rectangular elbow, which triggers
            // the shape refusal.
            bool round = mistake == "round";
            Duct d1 = m.Duct(P(0, 0), P(10, 0), round);
            // "parallel" moves d2 to y = 5. "acute" runs d2 from (12, 2) towards (4, 10), which is
            // diagonal to d1 rather than at a right angle.
            Duct d2 = mistake == "parallel" ? m.Duct(P(0, 5), P(10, 5)) : mistake == "acute" ? m.Duct(P(12, 2), P(4, 10)) : m.Duct(P(12, 2), P(12, 12), round);
            // "one" passes a single duct and "same" passes d1 twice, so both fail the checks on
            // the picked ducts.
            Duct[] ducts = mistake == "one" ? new[] { d1 } : mistake == "same" ? new[] { d1, d1 } : new[] { d1, d2 };
            // Evaluate(0.5, true) takes each duct's midpoint, so every pick lies on its own duct.
            XYZ[] points = ducts.Select(d => ((LocationCurve)d.Location).Curve.Evaluate(0.5, true)).ToArray();
            string msg = "";
            // For "joined", a first successful call occupies the picked ends, so the second call
            // meets connectors that are already joined.
            if (mistake == "joined")
            {
                new HYDuctConnect().NewElbowFitting(ducts, points, fs, ref msg);
            }
            Assert.Null(new HYDuctConnect().NewElbowFitting(ducts, points, fs, ref msg));
            Assert.Equal(expected, msg);
            // Only the "joined" case keeps a fitting, the one left by the first call.
            Assert.Equal(mistake == "joined" ? 1 : 0, m.Fittings().Length);
        }

        [Fact]
        public void ElbowWithoutMessageThrowsOnShapeAndRemovesProbe()
        {
            Model m = new Model();
            FamilySymbol fs = m.Symbol("连接件", "矩形弯头");
            Duct[] ducts = { m.Duct(P(0, 0), P(10, 0), true), m.Duct(P(12, 2), P(12, 12), true) };
            // This overload has no message parameter. It throws an Exception carrying the same
            // text that the ref overload writes to msg.
            Exception e = Assert.Throws<Exception>(() => new HYDuctConnect().NewElbowFitting(ducts, new[] { P(5, 0), P(12, 6) }, fs));
            Assert.Equal("选中的两风管与当前载入的弯头尺寸类型不同，请先重置尺寸类型在进行放置！", e.Message);
            // No fitting may remain after the throw, not even one placed to read the family's
            // shape.
            Assert.Empty(m.Fittings());
        }

        [Fact]
        public void ElbowRefusesBusyConnector()
        {
            Model m = new Model();
            m.Rule(RoutingPreferenceRuleGroupType.Elbows, "连接件", "矩形弯头");
            Duct[] ducts = { m.Duct(P(0, 0), P(10, 0)), m.Duct(P(12, 2), P(12, 12)) };
            string msg = "";
            // The first call joins the ends. The second call on the same pair finds the elbow
            // connectors occupied.
            Assert.True(new HYDuctConnect().NewElbowFitting(ducts));
            Assert.False(new HYDuctConnect().NewElbowFitting(ducts, ref msg));
            Assert.Equal("检查弯头连接件是否被占用！", msg);
        }

        // Two collinear ducts of different widths get a reducer between their facing ends.
        [Fact]
        public void TransitionJoinsCollinearDuctsOfDifferentSize()
        {
            Model m = new Model();
            FamilySymbol fs = m.Symbol("连接件", Reducer);
            Duct d1 = m.Duct(P(0, 0), P(10, 0));
            Duct d2 = m.Duct(P(12, 0), P(20, 0));
            // d2 becomes 300 mm wide while d1 keeps the type's width, so the collinear pair
            // differs only in size.
            SetWidth(d2, 300);
            string msg = "";
            // The ducts are collinear with facing ends at x = 10 and x = 12. The reducer goes
            // between those ends, and the returned fitting must reach both ducts.
            FamilyInstance fi = new HYDuctConnect().NewTransitionFitting(new[] { d1, d2 }, true, fs, ref msg);
            Assert.Equal("", msg);
            Assert.Equal(Ids(d1, d2), JoinedIds(fi));
        }

        [Fact]
        public void TransitionJoinsRectangularToRound()
        {
            Model m = new Model();
            FamilySymbol fs = m.Symbol("连接件", Reducer);
            Duct d1 = m.Duct(P(0, 0), P(10, 0));
            // A round d2 against a rectangular d1 checks that the same reducer family also joins
            // the two shapes.
            Duct d2 = m.Duct(P(12, 0), P(20, 0), true);
            string msg = "";
            FamilyInstance fi = new HYDuctConnect().NewTransitionFitting(new[] { d1, d2 }, true, fs, ref msg);
            Assert.Equal(Ids(d1, d2), JoinedIds(fi));
        }

        [Fact]
        public void TransitionFromRoutingRule()
        {
            Model m = new Model();
            // With the reducer registered as a transition rule, the duct-only overload needs no
            // symbol.
            m.Rule(RoutingPreferenceRuleGroupType.Transitions, "连接件", Reducer);
            Duct d1 = m.Duct(P(0, 0), P(10, 0));
            Duct d2 = m.Duct(P(12, 0), P(20, 0));
            SetWidth(d2, 300);
            Assert.True(new HYDuctConnect().NewTransitionFitting(new[] { d1, d2 }));
            Assert.Equal(Ids(d1, d2), JoinedIds(Assert.Single(m.Fittings())));
        }

        [Theory]
        [InlineData("same", "选择的风管ID相同!")]
        [InlineData("crossing", "风管类型或尺寸不同!")]
        [InlineData("joined", "风管已经连接，无法打断!")]
        public void TransitionRefuses(string mistake, string expected)
        {
            Model m = new Model();
            FamilySymbol fs = m.Symbol("连接件", Reducer);
            Duct d1 = m.Duct(P(0, 0), P(10, 0));
            // For "crossing", d2 runs perpendicular from (12, 2), which fails the type or size
            // check.
            Duct d2 = mistake == "crossing" ? m.Duct(P(12, 2), P(12, 12)) : m.Duct(P(12, 0), P(20, 0));
            Duct[] ducts = mistake == "same" ? new[] { d1, d1 } : new[] { d1, d2 };
            string msg = "";
            // As in the elbow theory, a first call occupies the ends so that the second call is
            // refused.
            if (mistake == "joined")
            {
                new HYDuctConnect().NewTransitionFitting(ducts, true, fs, ref msg);
            }
            Assert.Null(new HYDuctConnect().NewTransitionFitting(ducts, true, fs, ref msg));
            Assert.Equal(expected, msg);
        }

        // The branch end nearest the main duct is tapped into the side of the main duct.
        [Fact]
        public void TakeoffTapsBranchIntoMainDuct()
        {
            Model m = new Model();
            FamilySymbol fs = m.Symbol("连接件", "矩形开三通");
            Duct main = m.Duct(P(0, 0), P(10, 0));
            // The branch end (5, 3) is nearer the main duct than (5, 10), so that end is tapped
            // into the main duct at x = 5.
            Duct branch = m.Duct(P(5, 3), P(5, 10));
            string msg = "";
            FamilyInstance fi = new HYDuctConnect().NewTakeOffFitting(new[] { main, branch }, new[] { P(2, 0), P(5, 6) }, fs, ref msg);
            Assert.Equal("", msg);
            // The takeoff reaches only the branch.
            Assert.Equal(Ids(branch), JoinedIds(fi));
            // The main duct is not split, so the duct count stays at two.
            Assert.Equal(2, new FilteredElementCollector(m.Doc).OfClass(typeof(Duct)).Cast<Duct>().Count());
        }

        [Theory]
        [InlineData("same", "相同风管之间无法执行开三通连接。")]
        [InlineData("slanted", "两根风管必须垂直时才能执行开三通连接。")]
        [InlineData("apart", "空间位置产生交汇后的出错。")]
        [InlineData("joined", "检查弯头连接件是否被占用！")]
        public void TakeoffRefuses(string mistake, string expected)
        {
            Model m = new Model();
            FamilySymbol fs = m.Symbol("连接件", "矩形开三通");
            Duct main = m.Duct(P(0, 0), P(10, 0));
            // "slanted" runs from (5, 3) to (8, 10), which is not perpendicular to the main.
            // "apart" sits at x = 15, beyond the main duct's end at x = 10, so it has no meeting
            // point on it.
            Duct branch = mistake == "slanted" ? m.Duct(P(5, 3), P(8, 10)) : mistake == "apart" ? m.Duct(P(15, 3), P(15, 10)) : m.Duct(P(5, 3), P(5, 10));
            Duct[] ducts = mistake == "same" ? new[] { main, main } : new[] { main, branch };
            // The same picks serve every case, because the refusal comes from the ducts and not
            // from the points.
            XYZ[] points = { P(2, 0), P(5, 6) };
            string msg = "";
            if (mistake == "joined")
            {
                new HYDuctConnect().NewTakeOffFitting(ducts, points, fs, ref msg);
            }
            Assert.Null(new HYDuctConnect().NewTakeOffFitting(ducts, points, fs, ref msg));
            Assert.Equal(expected, msg);
        }

        [Fact]
        public void UtilConnectDucts()
        {
            Model m = new Model();
            FamilySymbol fs = m.Symbol("连接件", "矩形开三通");
            Duct main = m.Duct(P(0, 0), P(10, 0));
            Duct branch = m.Duct(P(5, 3), P(5, 10));
            XYZ[] points = { P(2, 0), P(5, 6) };
            // The helper returns the takeoff, which reaches only the branch, as the HYDuctConnect
            // entry does.
            FamilyInstance fi = new HYDuctConnectUtil().ConnectDucts(new[] { main, branch }, points, fs);
            Assert.Equal(Ids(branch), JoinedIds(fi));
            // Repeating the call on the now-joined pair throws the message stored at index 348 of
            // the string table.
            Exception e = Assert.Throws<Exception>(() => new HYDuctConnectUtil().ConnectDucts(new[] { main, branch }, points, fs));
            Assert.Equal(StringLookup.StringTable.GetString(348), e.Message);
        }

        // Offset.cs:204: ducts farther apart than 1.5 x the width get a 45° link duct and two elbows.
        [Fact]
        public void OffsetJoinsParallelDuctsWithLinkAndTwoElbows()
        {
            Model m = new Model();
            FamilySymbol fs = m.Symbol("连接件", "矩形弯头");
            Duct d1 = m.Duct(P(0, 0), P(10, 0));
            // d2 starts 2.05 ft along x and 2.05 ft along y from d1's end at (10, 0), so the gap
            // runs at 45°.
            Duct d2 = m.Duct(P(12.05, 2.05), P(22, 2.05));
            string msg = "";
            // The result holds one elbow at each end of the link. fittings[0] joins d1 and
            // fittings[1] joins d2.
            var fittings = new HYDuctConnect().NewLHWFitting(new[] { d1, d2 }, true, fs, ref msg);
            Assert.Equal("", msg);
            Assert.Equal(2, fittings.Count);
            // The link is the only duct that is neither d1 nor d2.
            Duct link = new FilteredElementCollector(m.Doc).OfClass(typeof(Duct)).Cast<Duct>().Single(d => !d.Id.Equals(d1.Id) && !d.Id.Equals(d2.Id));
            Assert.Equal(Ids(d1, link), JoinedIds(fittings[0]));
            Assert.Equal(Ids(d2, link), JoinedIds(fittings[1]));
            Assert.Equal(2, m.Fittings().Length);

            // A pair whose picked end is already joined is refused after the link is drawn; the rollback undoes the link.
            Duct d3 = m.Duct(P(0, 20), P(10, 20));
            Duct d4 = m.Duct(P(12.05, 22.05), P(22, 22.05));
            // A new duct is connected to d3's end at (10, 20), so the end facing d4 is already
            // occupied.
            m.Duct(P(10, 20), P(10, 15)).ConnectorManager.Lookup(0).ConnectTo(d3.ConnectorManager.Lookup(1));
            Assert.Null(new HYDuctConnect().NewLHWFitting(new[] { d3, d4 }, true, fs, ref msg));
            Assert.StartsWith("风管拾取错误", msg);
            // Six ducts means d1, d2, their link, d3, d4 and the extra duct, so no link is left
            // for the refused pair.
            Assert.Equal(6, new FilteredElementCollector(m.Doc).OfClass(typeof(Duct)).GetElementCount());
            // The fitting count stays at two because the refused pair adds no elbow.
            Assert.Equal(2, m.Fittings().Length);
        }

        [Fact]
        public void OffsetJoinsCloseParallelDuctsWithReducer()
        {
            Model m = new Model();
            FamilySymbol fs = m.Symbol("连接件", "矩形弯头");
            Duct d1 = m.Duct(P(0, 0), P(10, 0));
            // A 1 ft offset in x and y is close enough that a single reducer replaces the link
            // duct and two elbows.
            Duct d2 = m.Duct(P(11, 1), P(20, 1));
            string msg = "";
            FamilyInstance fi = Assert.Single(new HYDuctConnect().NewLHWFitting(new[] { d1, d2 }, true, fs, ref msg));
            // The reducer family is placed even though fs is an elbow symbol.
            Assert.Equal(Reducer, fi.Symbol.FamilyName);
            Assert.Equal(Ids(d1, d2), JoinedIds(fi));
        }

        [Theory]
        [InlineData("one", "请至少选择两根风管！")]
        [InlineData("same", "所选的风管是需要相同的风管，无需连接专业处理方式，请重新选择！")]
        [InlineData("shapes", "所选风管的形状不相同，无法进行连接专业处理，请重新选择！")]
        [InlineData("inline", "不支持重叠或者端头重叠的风管进行连接专业处理！")]
        [InlineData("crossing", "所选的风管不平行，无法进行连接专业处理，请重新选择！")]
        [InlineData("round", "选定的管件尺寸与风管尺寸不一致，请检查风管与系统中设置的弯头是否一致！")]
        [InlineData("far", "两风管方向不相交无法进行连接专业处理，建议使用点连接方式！")]
        public void OffsetRefuses(string mistake, string expected)
        {
            Model m = new Model();
            FamilySymbol fs = m.Symbol("连接件", "矩形弯头");
            // For "round", both ducts are round against the rectangular elbow. For "shapes", only
            // d2 is round.
            Duct d1 = m.Duct(P(0, 0), P(10, 0), mistake == "round");
            // "inline" is collinear with d1, "crossing" is perpendicular to it, and "far" starts
            // at (15, 5), where the 45° link cannot reach.
            Duct d2 = mistake == "inline" ? m.Duct(P(12, 0), P(20, 0))
                : mistake == "crossing" ? m.Duct(P(12, 2), P(12, 12))
                : mistake == "far" ? m.Duct(P(15, 5), P(25, 5))
                : m.Duct(P(11, 1), P(20, 1), mistake == "round" || mistake == "shapes");
            Duct[] ducts = mistake == "one" ? new[] { d1 } : mistake == "same" ? new[] { d1, d1 } : new[] { d1, d2 };
            string msg = "";
            Assert.Null(new HYDuctConnect().NewLHWFitting(ducts, true, fs, ref msg));
            Assert.Equal(expected, msg);
            // No case may leave a fitting in the document.
            Assert.Empty(m.Fittings());
        }

        // Offset.cs:485, Offset.cs:103, Offset.cs:24: a link duct between the projections of the facing ends, elbows from the duct types.
        [Fact]
        public void OffsetOverloadsLinkThroughProjectedDuct()
        {
            Model m = new Model();
            FamilySymbol fs = m.Symbol("连接件", "矩形弯头");
            Duct[] ducts = { m.Duct(P(0, 0), P(10, 0)), m.Duct(P(12, 5), P(22, 5)) };
            string msg = "";
            // This overload returns an empty list, yet it still places two elbows, each joined to
            // two elements.
            Assert.Empty(new HYDuctConnect().NewLHWFitting(ducts, true, fs, null, ref msg));
            Assert.Equal("", msg);
            Assert.All(m.Fittings(), fi => Assert.Equal(2, Joined(fi).Length));
            // The pairs share one model, so the fitting count grows by two per pair: 2, then 4,
            // then 6.
            Assert.Equal(2, m.Fittings().Length);

            Duct[] ducts2 = { m.Duct(P(0, 20), P(10, 20)), m.Duct(P(12, 25), P(22, 25)) };
            Assert.Empty(new HYDuctConnect().NewLHWFitting(ducts2, true, fs));
            Assert.Equal(4, m.Fittings().Length);

            Duct[] ducts3 = { m.Duct(P(0, 40), P(10, 40)), m.Duct(P(12, 45), P(22, 45)) };
            // The duct-only overload reports success as a boolean and takes its elbow from the
            // duct types.
            Assert.True(new HYDuctConnect().NewLHWFitting(ducts3));
            Assert.Equal(6, m.Fittings().Length);
        }

        // OffsetFamily.cs:26: the link duct runs at the user angle (45°); elbows without "d" fit, so no prompt is shown.
        [Fact]
        public void OffsetAtUserAngleJoinsWithTwoElbows()
        {
            Model m = new Model();
            FamilySymbol fs = m.Symbol("连接件", "矩形弯头");
            Duct d1 = m.Duct(P(0, 0), P(10, 0));
            Duct d2 = m.Duct(P(12.05, 2.05), P(22, 2.05));
            string msg = "";
            // The extra final true selects the user-angle path of the overload.
            var fittings = new HYDuctConnect().NewLHWFitting(new[] { d1, d2 }, true, fs, ref msg, true);
            Assert.Equal("", msg);
            Assert.Equal(2, fittings.Count);
            Assert.Contains(d1.Id, Joined(fittings[0]));
            Assert.Contains(d2.Id, Joined(fittings[1]));
        }

        // The two duct ends at the break are joined to the accessory's free connectors.
        [Fact]
        public void AccessoryJoinsBothDuctEnds()
        {
            Model m = new Model();
            string path = Path.Combine(Path.GetTempPath(), "风管阀门.rfa");
            // The family text gives two connectors at ±0.5 ft, facing outward along x. With the
            // valve at (10.5, 0) they sit at x = 10 and x = 11, matching the ends of d1 and d2.
            File.WriteAllText(path, "category=OST_DuctAccessory\nconnector=-0.5,0,0;-1,0,0;Rectangular;1.3123;0.6562;0\nconnector=0.5,0,0;1,0,0;Rectangular;1.3123;0.6562;0\n");
            m.Doc.LoadFamily(path, out Family family);
            FamilySymbol symbol = (FamilySymbol)m.Doc.GetElement(family.GetFamilySymbolIds().First());
            // The symbol is activated before NewFamilyInstance places it.
            symbol.Activate();
            FamilyInstance valve = m.Doc.Create.NewFamilyInstance(P(10.5, 0), symbol, StructuralType.NonStructural);
            Duct d1 = m.Duct(P(0, 0), P(10, 0));
            Duct d2 = m.Duct(P(11, 0), P(20, 0));
            // Each duct is wrapped in HYPiping<Duct>, the form this entry takes.
            var ducts = new[] { d1, d2 }.Select(d => new WelviVio.Revit.HYPiping<Duct>(d)).ToList();
            new HYDuctConnect().NewDuctAccessory(ducts, P(10.5, 0), new[] { valve.Id }, m.Doc);
            Assert.Equal(Ids(d1, d2), JoinedIds(valve));
            // With only one duct in the list, the entry throws ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => new HYDuctConnect().NewDuctAccessory(ducts.Take(1).ToList(), P(10.5, 0), new[] { valve.Id }, m.Doc));
        }
    }
}
