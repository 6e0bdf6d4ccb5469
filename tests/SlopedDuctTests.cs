/*
 * Tests HYDuctConnect's sloped duct connections on small models built by Model, whose ducts use
 * the supply system and the default 400 × 200 mm rectangular or 300 mm round size. Each test lays
 * level or inclined ducts at known points, calls one routine with a slope angle (and sometimes a
 * flag for an extra horizontal piece), and checks its boolean result. It then checks geometry:
 * which duct now runs between which points, how many fittings exist and which ducts each fitting
 * joins. The helpers find a duct by its two end points, allowing for the 0.5 ft trim at any end
 * where a fitting sits. Refusal cases expect false and no fittings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Xunit;
using static WelviVio.HVAC.Tests.Model;

namespace WelviVio.HVAC.Tests
{
    public class SlopedDuctTests
    {
        /// <summary>
        /// Adds the elbow family as the Elbows rule and the tee family as the Junctions rule on
        /// both the rectangular and the round duct type; every test that asserts on fittings starts
        /// from this model.
        /// </summary>
        private static Model WithRules()
        {
            Model m = new Model();
            m.Rule(RoutingPreferenceRuleGroupType.Elbows, "连接件", "矩形弯头");
            m.Rule(RoutingPreferenceRuleGroupType.Junctions, "连接件", "斜接三通");
            return m;
        }

        /// <summary>
        /// The casts are direct, so a duct whose location is not a line fails with an
        /// InvalidCastException rather than an assertion message.
        /// </summary>
        private static Line L(MEPCurve c) => (Line)((LocationCurve)c.Location).Curve;

        /// <summary>
        /// Covers every duct in the document, including those the routine under test added.
        /// </summary>
        private static Duct[] Ducts(Model m) => new FilteredElementCollector(m.Doc).OfClass(typeof(Duct)).Cast<Duct>().ToArray();

        // The duct laid from a to b (either way round); an end at a fitting placed there is trimmed back to its port, 0.5 ft.
        private static Duct At(Model m, XYZ a, XYZ b) => Ducts(m).Single(d => Ends(m, d, a, b) || Ends(m, d, b, a));

        /// <summary>
        /// Each end is checked against its own expected point, with the other point given as the
        /// direction to shift toward if a fitting sits there; At uses Single, so no match or two
        /// matches both fail the test.
        /// </summary>
        private static bool Ends(Model m, Duct d, XYZ a, XYZ b) => End(m, L(d).GetEndPoint(0), a, b) && End(m, L(d).GetEndPoint(1), b, a);

        /// <summary>
        /// If any fitting's location point lies within 1e-6 of p, the expected end is p moved 0.5
        /// ft toward other, otherwise p itself: with a fitting at (10, 0, 10), p = (10, 0, 10) and
        /// other = (0, 0, 10) expect the end at (9.5, 0, 10).
        /// </summary>
        private static bool End(Model m, XYZ end, XYZ p, XYZ other) =>
            end.IsAlmostEqualTo(m.Fittings().Any(f => ((LocationPoint)f.Location).Point.IsAlmostEqualTo(p, 1e-6)) ? p + (other - p).Normalize() * 0.5 : p, 1e-6);

        // Asserts that exactly one fitting joins exactly these ducts.
        private static void Joins(Model m, PartType part, params Duct[] ducts) =>
            Assert.Single(m.Fittings(), f => ((MechanicalFitting)f.MEPModel).PartType == part &&
                Joined(f).Select(id => id.IntegerValue).OrderBy(i => i).SequenceEqual(ducts.Select(d => d.Id.IntegerValue).OrderBy(i => i)));

        // Length of the optional horizontal piece: width + height + 0.2 m (at least 0.5 m).
        private static double Piece(Duct d) => Math.Max(d.Width + d.Height + 0.2 / 0.3048, 0.5 / 0.3048);

        /// <summary>
        /// The branch ends over the plan crossing (10, 0) at z = 10; the main runs along x = 10
        /// from y = 2 to y = 20, 5 ft lower, so the riser has a 5 ft drop to make.
        /// </summary>
        [Fact]
        public void ElbowsJoinLevelDuctsBySlopedRiser()
        {
            Model m = WithRules();
            Duct branch = m.Duct(P(0, 0, 10), P(10, 0, 10));
            Duct main = m.Duct(P(10, 2, 5), P(10, 20, 5));
            Assert.True(HYDuctConnect.ConnectMepElbowFittingForAngle(new List<MEPCurve> { branch, main }, Math.PI / 4, m.Doc));
            // base trimmed back by tan(45°) x 5 ft; the riser climbs from there to the branch end
            Assert.Same(main, At(m, P(10, 5, 5), P(10, 20, 5)));
            Duct riser = At(m, P(10, 5, 5), P(10, 0, 10));
            // Only the two elbows at the riser's ends exist, and each Joins call checks that one
            // of them joins exactly its pair.
            Assert.Equal(2, m.Fittings().Length);
            Joins(m, PartType.Elbow, main, riser);
            Joins(m, PartType.Elbow, riser, branch);
        }

        [Fact]
        public void ElbowsWithHorizontalPieceAtBranchLevel()
        {
            Model m = WithRules();
            Duct branch = m.Duct(P(0, 0, 10), P(10, 0, 10));
            Duct main = m.Duct(P(10, 2, 5), P(10, 20, 5));
            // The trailing true asks for a horizontal piece at branch level, which shifts the
            // riser and the main's new start k further along the main.
            Assert.True(HYDuctConnect.ConnectMepElbowFittingForAngle(new List<MEPCurve> { branch, main }, Math.PI / 4, m.Doc, true));
            // For these default ducts Piece gives 400 + 200 + 200 mm = 0.8 m ≈ 2.625 ft, above the
            // 0.5 m floor; it reads Width and Height, which throw on a round duct, so it takes
            // only rectangular ones.
            double k = Piece(main);
            Duct riser = At(m, P(10, 5 + k, 5), P(10, k, 10));
            Duct piece = At(m, P(10, 0, 10), P(10, k, 10));
            Assert.Same(main, At(m, P(10, 5 + k, 5), P(10, 20, 5)));
            Assert.Equal(3, m.Fittings().Length);
            Joins(m, PartType.Elbow, main, riser);
            Joins(m, PartType.Elbow, riser, piece);
            Joins(m, PartType.Elbow, branch, piece);
        }

        /// <summary>
        /// For π/16 the 5 ft drop needs 5 / tan(π/16) ≈ 25.1 ft of plan run from the crossing at y
        /// = 0, past the main's far end at y = 20.
        /// </summary>
        [Theory]
        [InlineData(10, Math.PI / 4)] // same level
        [InlineData(5, Math.PI / 16)] // the riser foot would pass the far end of the base
        [InlineData(-20, Math.PI / 4)] // base is vertical
        public void ElbowRefusedLeavesModelAlone(double baseZ, double angle)
        {
            Model m = WithRules();
            Duct branch = m.Duct(P(0, 0, 10), P(10, 0, 10));
            // A negative baseZ selects a vertical main from (10, 2, 5) down to (10, 2, 0);
            // otherwise the main runs level at baseZ.
            Duct main = baseZ < 0 ? m.Duct(P(10, 2, 5), P(10, 2, 0)) : m.Duct(P(10, 2, baseZ), P(10, 20, baseZ));
            // The main's ends are read before the call so the last assertion can show they did not
            // move.
            XYZ a = L(main).GetEndPoint(0), b = L(main).GetEndPoint(1);
            Assert.False(HYDuctConnect.ConnectMepElbowFittingForAngle(new List<MEPCurve> { branch, main }, angle, m.Doc));
            Assert.Empty(m.Fittings());
            // Nothing was split or added; with no fittings present, At needs the main's exact
            // original ends.
            Assert.Equal(2, Ducts(m).Length);
            Assert.Same(main, At(m, a, b));
        }

        [Fact]
        public void TeeJoinsSplitRunToSlopedMain()
        {
            Model m = WithRules();
            Duct run = m.Duct(P(0, 0, 10), P(16, 0, 10));
            Duct main = m.Duct(P(10, 2, 5), P(10, 20, 5));
            Assert.True(new HYDuctConnect().ConnectMepTeeFittingForAngle(new List<MEPCurve> { run, main }, Math.PI / 4, m.Doc));
            // The run passes the crossing and goes on to x = 16, so it is split there: the
            // original duct keeps the part from x = 0 and a new duct takes the rest.
            Assert.Same(run, At(m, P(0, 0, 10), P(10, 0, 10)));
            Duct rest = At(m, P(10, 0, 10), P(16, 0, 10));
            Assert.Same(main, At(m, P(10, 5, 5), P(10, 20, 5)));
            Duct slope = At(m, P(10, 5, 5), P(10, 0, 10));
            Assert.Equal(2, m.Fittings().Length);
            // One elbow sits at the slope's foot on the main, and the tee at the split joins both
            // run halves and the slope.
            Joins(m, PartType.Elbow, main, slope);
            Joins(m, PartType.Tee, run, rest, slope);
        }

        // InclinedTee.cs GetSplitMepCurve: the main ends on the run (a skew plan crossing, known only to rounding), so the
        // run is found as the one to split by the main's end.
        [Fact]
        public void TeeJoinsRunToSlopedMainEndingOnIt()
        {
            Model m = WithRules();
            Duct run = m.Duct(P(0.1, 0.3, 10), P(16.7, 7.1, 10));
            Duct main = m.Duct(P(10.06, 4.38, 5), P(3.26, 20.98, 5));
            Assert.True(new HYDuctConnect().ConnectMepTeeFittingForAngle(new List<MEPCurve> { run, main }, Math.PI / 4, m.Doc));
            // The split and trim points are not round numbers here, so the added ducts are told
            // apart by direction: a 45° slope has a Z component of about 0.707, above 0.5, while
            // the split-off rest of the run is level.
            Duct[] added = Ducts(m).Where(d => d.Id != run.Id && d.Id != main.Id).ToArray();
            Duct slope = Assert.Single(added, d => Math.Abs(L(d).Direction.Z) > 0.5);
            Joins(m, PartType.Elbow, main, slope);
            // Single over the added ducts other than the slope also fails if more than two ducts
            // were added.
            Joins(m, PartType.Tee, run, Assert.Single(added, d => d != slope), slope);
        }

        [Fact]
        public void TeeWithHorizontalPieceJoinsThreeDucts()
        {
            // a and b are collinear at z = 10 with a 2 ft gap around x = 10, so the tee at (10, 0,
            // 10) joins them and takes the horizontal piece as its third branch.
            Model m = WithRules();
            Duct a = m.Duct(P(0, 0, 10), P(9, 0, 10));
            Duct main = m.Duct(P(10, 2, 5), P(10, 20, 5));
            Duct b = m.Duct(P(11, 0, 10), P(20, 0, 10));
            Assert.True(new HYDuctConnect().ConnectMepTeeFittingForAngle(new List<MEPCurve> { a, main, b }, Math.PI / 4, m.Doc, true));
            // All three ducts have the default size, so Piece(b) equals Piece(a) and Piece(main).
            double k = Piece(b);
            Duct slope = At(m, P(10, 5 + k, 5), P(10, k, 10));
            Duct piece = At(m, P(10, 0, 10), P(10, k, 10));
            Assert.Same(main, At(m, P(10, 5 + k, 5), P(10, 20, 5)));
            Assert.Equal(3, m.Fittings().Length);
            Joins(m, PartType.Elbow, main, slope);
            Joins(m, PartType.Elbow, slope, piece);
            Joins(m, PartType.Tee, a, b, piece);
        }

        [Theory]
        [InlineData(10, Math.PI / 4, false)] // same level
        [InlineData(5, Math.PI / 4, true)] // three ducts, none collinear
        [InlineData(5, Math.PI / 16, false)] // the slope would pass the far end of the main
        public void TeeRefused(double mainZ, double angle, bool third)
        {
            Model m = WithRules();
            List<MEPCurve> ducts = new List<MEPCurve> { m.Duct(P(0, 0, 10), P(16, 0, 10)), m.Duct(P(10, 2, mainZ), P(10, 20, mainZ)) };
            if (third)
            {
                // The third duct runs diagonally from (0, 5) to (5, 10), collinear with neither
                // other duct.
                ducts.Add(m.Duct(P(0, 5, 10), P(5, 10, 10)));
            }
            // Only the fittings are checked here, not whether the ducts kept their ends.
            Assert.False(new HYDuctConnect().ConnectMepTeeFittingForAngle(ducts, angle, m.Doc));
            Assert.Empty(m.Fittings());
        }

        [Fact]
        public void InclinedRunMeetsLevelRunByTee()
        {
            Model m = WithRules();
            Duct run = m.Duct(P(0, 0, 10), P(16, 0, 10));
            // The inclined run rises 5 ft over 10 ft of plan, so z = 12 + (y − 3) / 2; a 45° leg
            // from (10, 0, 10) is at (10, t, 10 + t), and equating the heights gives t = 1.
            Duct incl = m.Duct(P(10, 3, 12), P(10, 13, 17));
            Assert.True(HYDuctConnect.ConnectInclinedMepTeeFitting(new List<MEPCurve> { run, incl }, Math.PI / 4, m.Doc));
            // a 45° leg from the split point meets the 1:2 inclined run at (10, 1, 11)
            Assert.Same(run, At(m, P(0, 0, 10), P(10, 0, 10)));
            Duct rest = At(m, P(10, 0, 10), P(16, 0, 10));
            // The inclined run's lower end moves from (10, 3, 12) back to (10, 1, 11), extending
            // it down to the leg.
            Assert.Same(incl, At(m, P(10, 13, 17), P(10, 1, 11)));
            Duct leg = At(m, P(10, 0, 10), P(10, 1, 11));
            Assert.Equal(2, m.Fittings().Length);
            Joins(m, PartType.Elbow, incl, leg);
            Joins(m, PartType.Tee, run, rest, leg);
        }

        [Fact]
        public void InclinedTeeWithHorizontalBranch()
        {
            Model m = WithRules();
            Duct run = m.Duct(P(0, 0, 10), P(16, 0, 10));
            Duct incl = m.Duct(P(10, 3, 12), P(10, 13, 17));
            Assert.True(HYDuctConnect.ConnectInclinedMepTeeFitting(new List<MEPCurve> { run, incl }, Math.PI / 4, m.Doc, true));
            // With a branch of length k the leg is at (10, k + t, 10 + t); equating 10 + t with 12
            // + (k + t − 3) / 2 gives t = k + 1, so for k ≈ 2.625 the meet point is about (10,
            // 6.25, 13.62), inside the inclined run, whose lower end is trimmed up to it.
            double k = Piece(run);
            Duct rest = At(m, P(10, 0, 10), P(16, 0, 10));
            Duct branch = At(m, P(10, 0, 10), P(10, k, 10));
            // the 45° leg from the branch end meets the inclined run at y = 2k + 1
            Duct leg = At(m, P(10, k, 10), P(10, 2 * k + 1, 11 + k));
            Assert.Same(incl, At(m, P(10, 13, 17), P(10, 2 * k + 1, 11 + k)));
            Assert.Equal(3, m.Fittings().Length);
            Joins(m, PartType.Elbow, incl, leg);
            Joins(m, PartType.Elbow, leg, branch);
            Joins(m, PartType.Tee, run, rest, branch);
        }

        [Fact]
        public void TeeSplitsInclinedRunAboveCrossing()
        {
            Model m = WithRules();
            // The inclined run climbs 10 ft over 20 ft along y = 10, so z = 4 + x / 2, which is 8
            // over the plan crossing at x = 8; the level duct stops at y = 6, short of the
            // crossing.
            Duct incl = m.Duct(P(0, 10, 4), P(20, 10, 14));
            Duct level = m.Duct(P(8, 0, 5), P(8, 6, 5));
            Assert.True(HYDuctConnect.ConnectInclinedMepTeeFitting(new List<MEPCurve> { incl, level }, Math.PI / 4, m.Doc));
            // the inclined run is split at its own height over the plan crossing (8, 10)
            Duct[] halves = { At(m, P(0, 10, 4), P(8, 10, 8)), At(m, P(8, 10, 8), P(20, 10, 14)) };
            // The 45° leg drops 3 ft from z = 8 to z = 5 over 3 ft of plan, landing at (8, 7, 5),
            // so the level duct is extended from y = 6 to y = 7.
            Duct leg = At(m, P(8, 10, 8), P(8, 7, 5));
            Assert.Same(level, At(m, P(8, 0, 5), P(8, 7, 5)));
            // Four ducts: the two halves, the leg and the level duct.
            Assert.Equal(4, Ducts(m).Length);
            Assert.Equal(2, m.Fittings().Length);
            Joins(m, PartType.Tee, halves[0], halves[1], leg);
            Joins(m, PartType.Elbow, leg, level);
        }

        [Theory]
        [InlineData("level")] // neither duct is inclined
        [InlineData("leg parallel")] // the 45° leg runs parallel to the inclined run
        [InlineData("plan parallel")] // no crossing in plan
        [InlineData("three")] // only two ducts are taken
        public void InclinedTeeRefused(string fault)
        {
            Model m = WithRules();
            List<MEPCurve> ducts = new List<MEPCurve> { m.Duct(P(0, 0, 10), P(16, 0, 10)) };
            // The "leg parallel" duct climbs 10 ft over 10 ft of plan, the same 45° as the leg;
            // the "plan parallel" duct runs along x like the level run, so their plan lines never
            // cross.
            ducts.Add(fault == "level" ? m.Duct(P(10, 3, 10), P(10, 13, 10))
                : fault == "leg parallel" ? m.Duct(P(10, 3, 12), P(10, 13, 22))
                : fault == "plan parallel" ? m.Duct(P(0, 3, 12), P(10, 3, 17))
                : m.Duct(P(10, 3, 12), P(10, 13, 17)));
            // The third duct is added to the otherwise valid pair of
            // InclinedRunMeetsLevelRunByTee, so the count alone must cause the refusal.
            if (fault == "three")
            {
                ducts.Add(m.Duct(P(20, 0, 10), P(30, 0, 10)));
            }
            Assert.False(HYDuctConnect.ConnectInclinedMepTeeFitting(ducts, Math.PI / 4, m.Doc));
            Assert.Empty(m.Fittings());
        }

        [Theory]
        [InlineData(false, Math.PI / 4)]
        [InlineData(true, Math.PI / 4)]
        [InlineData(false, Math.PI / 16)] // the slope foot would pass the far end: refused
        public void ExtendMovesUnsplitDuctToSlopeFoot(bool round, double angle)
        {
            // A model without routing rules; nothing below looks at fittings, only at the ref
            // results and the main's position.
            Model m = new Model();
            Duct branch = m.Duct(P(0, 0, 10), P(16, 0, 10), round);
            Duct main = m.Duct(P(10, 2, 5), P(10, 20, 5), round);
            List<MEPCurve> ducts = new List<MEPCurve> { branch, main };
            XYZ ptExtend = null, ptSplit = null;
            MEPCurve notSplit = null, split = null;
            bool ok = round
                ? HYDuctConnect.GetExtend3DMepForCircularDuct(ducts, angle, ref ptExtend, ref ptSplit, ref notSplit, ref split)
                : HYDuctConnect.GetExtend3DMep(ducts, angle, ref ptExtend, ref ptSplit, ref notSplit, ref split);
            // These refs are checked before ok, so they are expected to be filled even when the
            // extend is refused.
            Assert.Same(branch, split);
            Assert.Same(main, notSplit);
            Assert.True(ptSplit.IsAlmostEqualTo(P(10, 0, 10), 1e-6));
            // π/4 ≈ 0.785 is above 0.5 and π/16 ≈ 0.196 below it, so only the π/16 case expects
            // refusal.
            Assert.Equal(angle > 0.5, ok);
            // on success the unsplit duct starts tan(45°) x 5 ft back from the crossing
            Assert.Same(main, ok ? At(m, P(10, 5, 5), P(10, 20, 5)) : At(m, P(10, 2, 5), P(10, 20, 5)));
        }

        [Fact]
        public void DuctQueries()
        {
            Model m = new Model();
            Duct level = m.Duct(P(0, 0, 10), P(16, 0, 10));
            Duct low = m.Duct(P(10, 2, 5), P(10, 20, 5));
            // A vertical duct, which must not count as horizontal.
            Duct riser = m.Duct(P(0, 5, 0), P(0, 5, 10));
            Duct incl = m.Duct(P(10, 3, 12), P(10, 13, 17));
            Assert.True(HYDuctConnect.IsHoriMepCurve(level));
            Assert.False(HYDuctConnect.IsHoriMepCurve(riser));
            Assert.True(HYDuctConnect.IsInclinedMepCurve(incl));
            Assert.False(HYDuctConnect.IsInclinedMepCurve(level));
            Assert.True(HYDuctConnect.IsTwoPipeHasLevelOffset(new List<MEPCurve> { level, low }, out double offset));
            // The offset is the 5 ft height difference between z = 10 and z = 5, compared to 9
            // decimal places; the next pair shares z = 10 and gives false.
            Assert.Equal(5, offset, 9);
            Assert.False(HYDuctConnect.IsTwoPipeHasLevelOffset(new List<MEPCurve> { level, m.Duct(P(0, 9, 10), P(5, 9, 10)) }, out offset));
            Assert.True(HYDuctConnect.IsTwoPipeIntersection(new List<MEPCurve> { level, low }, out XYZ cross));
            // The plan crossing of x = 10 and y = 0 comes back at z = 0, not at either duct's
            // height.
            Assert.True(cross.IsAlmostEqualTo(P(10, 0, 0), 1e-9));
            // A duct along y = 9 is parallel in plan to the run along y = 0, so there is no
            // crossing although the heights differ.
            Assert.False(HYDuctConnect.IsTwoPipeIntersection(new List<MEPCurve> { level, m.Duct(P(0, 9, 3), P(5, 9, 3)) }, out cross));
        }
    }
}
