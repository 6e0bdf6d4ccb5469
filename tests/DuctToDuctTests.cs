using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Xunit;
using static WelviVio.HVAC.Tests.Model;

namespace WelviVio.HVAC.Tests
{
    public class DuctToDuctTests
    {
        [Fact]
        public void ElbowJoinsTwoDuctsAtRightAngle()
        {
            Model m = new Model();
            m.Rule(RoutingPreferenceRuleGroupType.Elbows, "连接件", "矩形弯头");
            Duct d1 = m.Duct(P(0, 0), P(10, 0));
            Duct d2 = m.Duct(P(12, 2), P(12, 12));
            string msg = "";
            Assert.True(new HYDuctConnect().NewElbowFitting(new[] { d1, d2 }, ref msg));
            FamilyInstance elbow = Assert.Single(m.Fittings());
            Assert.Equal(new[] { d1.Id, d2.Id }, Joined(elbow).OrderBy(id => id.IntegerValue));
        }

        [Fact]
        public void ElbowRefusesParallelDucts()
        {
            Model m = new Model();
            string msg = "";
            Assert.False(new HYDuctConnect().NewElbowFitting(new[] { m.Duct(P(0, 0), P(10, 0)), m.Duct(P(0, 5), P(10, 5)) }, ref msg));
            Assert.Equal("两根风管之间的位置产生错位，无法执行弯头连接。", msg);
        }
    }
}
