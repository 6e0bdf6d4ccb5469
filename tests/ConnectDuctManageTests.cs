/*
 * Unit tests for ConnectDuctManage. The first group builds small Windows Forms control trees in
 * code, through Add, StyleButton and the shared Dialog layout, and checks how style buttons are
 * found by the enum name in their Tag, highlighted, clicked and focused. It also checks how text
 * boxes are enabled and picked in order of Location.Y. The second group checks how a style maps to
 * family names, file names and picture paths and back again. The rest use a fresh Model document
 * per test to check family loading, duct shapes and the reducer rule written into duct routing
 * preferences.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using WelviVio.LIB;
using Xunit;
using static WelviVio.HVAC.Tests.Model;
using Button = System.Windows.Forms.Button;
using Control = System.Windows.Forms.Control;
using Point = System.Drawing.Point;

namespace WelviVio.HVAC.Tests
{
    public class ConnectDuctManageTests
    {
        /// <summary>
        /// xUnit makes a new class instance for each test, so every test gets its own
        /// ConnectDuctManage and no state carries over between tests.
        /// </summary>
        private readonly ConnectDuctManage manage = new ConnectDuctManage();

        /// <summary>
        /// Places the child at x 0 and the given y, and sets Text only when one is given, so the
        /// control otherwise keeps its default text. Location.Y is what the ordering tests below
        /// depend on. Returning the child lets a call build and capture a control in one
        /// expression.
        /// </summary>
        private static T Add<T>(Control parent, T child, int y = 0, string text = null) where T : Control
        {
            child.Location = new Point(0, y);
            if (text != null)
            {
                child.Text = text;
            }
            parent.Controls.Add(child);
            return child;
        }

        /// <summary>
        /// The Tag holds the enum member's name, such as "TShapeTee", which is the form
        /// GetConnectStyle parses back. The button sits at y 0 with no text.
        /// </summary>
        private static Button StyleButton(Control parent, ConnectDuctStyle style) => Add(parent, new Button { Tag = style.ToString() });

        // A style button in a shown dialog.
        [Fact]
        public void SelectButtonClicksAndFocusesTheButton()
        {
            // An untagged button is added to the group first, so the asserts show that the given
            // button, not the group's first one, gets the click and the focus.
            using (Form form = new Form())
            {
                GroupBox box = Add(form, new GroupBox());
                Add(box, new Button());
                Button button = StyleButton(box, ConnectDuctStyle.TShapeTee);
                int clicks = 0;
                button.Click += (s, e) => clicks++;
                // The form must be shown, because focus, and so ActiveControl, can only move to a
                // visible control.
                form.Show();
                manage.SelectButton(button);
                Assert.Equal(1, clicks);
                Assert.Same(button, form.ActiveControl);
            }
        }

        [Fact]
        public void ChangeButtnBackColorHighlightsOnlyTheGivenButton()
        {
            // The first variant changes only direct children: direct turns LightSkyBlue, other
            // turns from LightSkyBlue to white, and the nested Red button is untouched. The second
            // variant reaches nested buttons. White is also the box's own colour here, so the test
            // does not tell whether the method copies it or sets white directly.
            GroupBox box = new GroupBox { BackColor = Color.White };
            Button direct = StyleButton(box, ConnectDuctStyle.TShapeTee);
            Button other = StyleButton(box, ConnectDuctStyle.YShapeTee);
            Button nested = StyleButton(Add(box, new GroupBox()), ConnectDuctStyle.Side);
            other.BackColor = Color.LightSkyBlue;
            nested.BackColor = Color.Red;
            manage.ChangeButtnBackColor(box, direct);
            Assert.Equal(new[] { Color.LightSkyBlue, Color.White, Color.Red }, new[] { direct.BackColor, other.BackColor, nested.BackColor });
            manage.ChangeButtnBackColor2(box, nested);
            Assert.Equal(new[] { Color.White, Color.White, Color.LightSkyBlue }, new[] { direct.BackColor, other.BackColor, nested.BackColor });
        }

        [Fact]
        public void GetConnectStyleParsesTheExactTag()
        {
            // Parsing is case-sensitive, so the lower-case tag throws ArgumentException. A button
            // with no Tag throws NullReferenceException instead of giving a default style.
            Assert.Equal(ConnectDuctStyle.RightAngleTee, manage.GetConnectStyle(new Button { Tag = "RightAngleTee" }));
            Assert.Throws<ArgumentException>(() => manage.GetConnectStyle(new Button { Tag = "rightangletee" }));
            Assert.Throws<NullReferenceException>(() => manage.GetConnectStyle(new Button()));
        }

        [Fact]
        public void GetButtonByConnStyleFindsDirectAndNestedButtons()
        {
            // The first lookup sees only the box's direct children, so the nested Side button
            // gives null. The second variant searches nested groups as well, and a style with no
            // button, such as Empty, still gives null.
            GroupBox box = new GroupBox();
            Button direct = StyleButton(box, ConnectDuctStyle.Variable);
            Button nested = StyleButton(Add(box, new GroupBox()), ConnectDuctStyle.Side);
            Assert.Same(direct, manage.GetButtonByConnStyle(ConnectDuctStyle.Variable, box));
            Assert.Null(manage.GetButtonByConnStyle(ConnectDuctStyle.Side, box));
            Assert.Same(nested, manage.GetButtonByConnStyle2(ConnectDuctStyle.Side, box));
            Assert.Null(manage.GetButtonByConnStyle2(ConnectDuctStyle.Empty, box));
        }

        // A dialog box with two nested groups (button + two text boxes each) and one direct text box.
        private static (GroupBox box, Button button, TextBox[] texts, TextBox[] others, TextBox direct) Dialog()
        {
            // The text boxes are added out of Y order on purpose: in the button's group, "2" sits
            // at y 40 and an empty box at y 10; the other group has empty boxes at y 5 and 15; the
            // direct box is at y 20. This lets the tests tell ordering by Location.Y apart from
            // ordering by insertion.
            GroupBox box = new GroupBox();
            GroupBox group = Add(box, new GroupBox());
            GroupBox otherGroup = Add(box, new GroupBox());
            Button button = StyleButton(group, ConnectDuctStyle.Variable);
            TextBox[] texts = { Add(group, new TextBox(), 40, "2"), Add(group, new TextBox(), 10, "") };
            TextBox[] others = { Add(otherGroup, new TextBox(), 5, ""), Add(otherGroup, new TextBox(), 15, "") };
            TextBox direct = Add(box, new TextBox(), 20, "");
            return (box, button, texts, others, direct);
        }

        [Fact]
        public void SetTextBoxEnabledEnablesOnlyTheButtonsGroup()
        {
            // The other group's boxes start enabled, as text boxes do by default, so their asserts
            // show that the method disables them. The direct box was disabled beforehand, so the
            // test only shows it is not re-enabled.
            var d = Dialog();
            d.texts[0].Enabled = false;
            d.direct.Enabled = false;
            manage.SetTextBoxEnabled(d.box, d.button);
            Assert.All(d.texts, t => Assert.True(t.Enabled));
            Assert.All(d.others, t => Assert.False(t.Enabled));
            Assert.False(d.direct.Enabled);
        }

        [Fact]
        public void TextBoxListsAndFirstEmptyBoxFollowLocationY()
        {
            var d = Dialog();
            // The box at y 10 now holds "1" and the one at y 40 holds "2", so the result "1","2"
            // follows Y order, not the order the boxes were added.
            d.texts[1].Text = "1";
            Assert.Equal(new[] { "1", "2" }, manage.GetGroupboxTextBoxList(d.box, d.button));
            d.direct.Text = "3";
            // The second list yields only the direct box's "3". The nested boxes of the other
            // group are empty, so this step alone does not show whether they are skipped for being
            // nested or for being empty.
            Assert.Equal(new[] { "3" }, manage.GetGroupboxTextBoxList2(d.box, d.button));
            // Both boxes in the button's group hold text, so there is no empty box to return. Once
            // the y-40 box is cleared, that box is returned.
            Assert.Null(manage.GetTextNullTextBox(d.box, d.button));
            d.texts[0].Text = "";
            Assert.Same(d.texts[0], manage.GetTextNullTextBox(d.box, d.button));
            // This gives null even though the other group's boxes are empty, so the second variant
            // only looks at the box's direct children. The direct box holds "3". After an empty
            // direct box is added at y 30, that box is the one found.
            Assert.Null(manage.GetTextNullTextBox2(d.box));
            Add(d.box, new TextBox(), 30, "");
            Assert.Equal(30, manage.GetTextNullTextBox2(d.box).Location.Y);
        }

        // Names and pictures.
        [Fact]
        public void GetFittingNamesListsTheFamiliesOfAStyle()
        {
            // Three cases are shown: a style with no families gives an empty list, while
            // GetConnFittingNames gives null for Variable rather than an empty list.
            // GetFittingName returns a file name ending in .rfa, and an empty string for Empty.
            Assert.Equal(3, manage.GetFittingNames(ConnectDuctStyle.TShapeTee).Count);
            Assert.Equal(new[] { "HY_体育场馆_736_柔性弯头_圆形_法兰口" }, manage.GetFittingNames(ConnectDuctStyle.ArcElbow));
            Assert.Empty(manage.GetFittingNames(ConnectDuctStyle.PlugIn));
            Assert.Null(manage.GetConnFittingNames(ConnectDuctStyle.Variable));
            Assert.Equal("HY_标准_三通_圆形_T形.rfa", manage.GetFittingName(ConnectDuctStyle.TShapeTee));
            Assert.Equal("", manage.GetFittingName(ConnectDuctStyle.Empty));
        }

        // Every family a tee or cross style loads is recognised as that style again.
        [Theory]
        [InlineData(ConnectDuctStyle.TShapeTee)]
        [InlineData(ConnectDuctStyle.RoundAngleTee)]
        [InlineData(ConnectDuctStyle.RightAngleTee)]
        [InlineData(ConnectDuctStyle.IntubationTee)]
        [InlineData(ConnectDuctStyle.YShapeTee)]
        [InlineData(ConnectDuctStyle.RoundAngleCross)]
        [InlineData(ConnectDuctStyle.RightAngleCross)]
        [InlineData(ConnectDuctStyle.IntubationCross)]
        public void GetConnDuctStyleRecognisesTheLoadedFamilies(ConnectDuctStyle style)
        {
            // Each name that GetFittingNames lists for a tee or cross style must map back to that
            // same style. A name outside every style's list gives Empty.
            Assert.All(manage.GetFittingNames(style), name => Assert.Equal(style, manage.GetConnDuctStyle(name)));
            Assert.Equal(ConnectDuctStyle.Empty, manage.GetConnDuctStyle("矩形弯头"));
        }

        [Fact]
        public void GetImageNameGivesThePicturePath()
        {
            // Pictures live in a fixed subfolder of Product.FamilyImageLocation. Empty gives just
            // ".png", which shows the file name is built from a per-style part that is empty for
            // Empty.
            string folder = Path.Combine(Product.FamilyImageLocation, "连接件");
            Assert.Equal(Path.Combine(folder, "T形三通立点选中.png"), manage.GetImageName(ConnectDuctStyle.TShapeTee, true));
            Assert.Equal(Path.Combine(folder, ".png"), manage.GetImageName(ConnectDuctStyle.Empty, false));
            // The plain picture is the selected one without "选中".
            Assert.Equal(manage.GetImageName(ConnectDuctStyle.CircleSquare, true), manage.GetImageName(ConnectDuctStyle.CircleSquare, false).Replace(".png", "选中.png"));
        }

        [Fact]
        public void GetDuctConnStyleIgnoresCase()
        {
            // The numeric string "14" also resolves, to Side, so the parse accepts underlying
            // values as well as names in any case. A word that is no member name throws
            // ArgumentException.
            Assert.Equal(ConnectDuctStyle.RightAngleTee, manage.GetDuctConnStyle("rightangletee"));
            Assert.Equal(ConnectDuctStyle.Side, manage.GetDuctConnStyle("14"));
            Assert.Throws<ArgumentException>(() => manage.GetDuctConnStyle("Elbow"));
        }

        // Loading fitting families.
        [Fact]
        public void GetFamilySymbolLoadsTheFamilyOnce()
        {
            // A second call returns the very same symbol, and the document holds a single Family,
            // so a family already loaded is reused rather than loaded again. A successful load
            // leaves msg unchanged.
            Model m = new Model();
            string msg = "";
            FamilySymbol symbol = manage.GetFamilySymbol("HY_体育场馆_665_变径管_方圆", m.Doc, ref msg);
            Assert.Equal("HY_体育场馆_665_变径管_方圆", symbol.Family.Name);
            Assert.Same(symbol, manage.GetFamilySymbol("HY_体育场馆_665_变径管_方圆", m.Doc, ref msg));
            Assert.Single(new FilteredElementCollector(m.Doc).OfClass(typeof(Family)));
            Assert.Equal("", msg);
        }

        [Theory]
        [InlineData("", "类型名称为空")]
        [InlineData("HY_不存在的管件", "文件不存在")]
        public void GetFamilySymbolReportsWhyNothingLoaded(string name, string expected)
        {
            Model m = new Model();
            string msg = "";
            // Nothing is loaded in either row, and the call returns null. msg is set to the row's
            // message: one for an empty name and one for a family whose file is not found.
            Assert.Null(manage.GetFamilySymbol(name, m.Doc, ref msg));
            Assert.Equal(expected, msg);
        }

        // The first duct's shape picks the reducer, which becomes the first transition of every duct's type.
        [Theory]
        [InlineData(false, "HY_体育场馆_665_变径管_方圆")]
        [InlineData(true, "HY_体育场馆_676_变径管_圆圆")]
        public void SetDuctReduceFittingMakesTheReducerFirstTransition(bool round, string family)
        {
            Model m = new Model();
            // After the call, both duct types hold two transition rules with the reducer at index
            // 0, whatever shape the second duct has. The row's family follows only from the first
            // duct's shape (round false or true), and it is written into every duct's type.
            m.Rule(RoutingPreferenceRuleGroupType.Transitions, "连接件", "矩形弯头");
            Duct first = m.Duct(P(0, 0), P(10, 0), round);
            Duct other = m.Duct(P(0, 5), P(10, 5), !round);
            Assert.Equal("", manage.SetDuctReduceFitting(new[] { first, other }));
            foreach (DuctType type in new[] { m.Rect, m.Round })
            {
                RoutingPreferenceManager rpm = type.RoutingPreferenceManager;
                Assert.Equal(2, rpm.GetNumberOfRules(RoutingPreferenceRuleGroupType.Transitions));
                Assert.Equal(family, ((FamilySymbol)m.Doc.GetElement(rpm.GetRule(RoutingPreferenceRuleGroupType.Transitions, 0).MEPPartId)).Family.Name);
            }
        }

        [Fact]
        public void SetDuctReduceFittingLeavesOvalDuctsAndReportsAMissingFile()
        {
            Model m = new Model();
            DuctType oval = DuctType.Create(m.Doc, "椭圆风管", ConnectorProfileType.Oval);
            Duct ovalDuct = Autodesk.Revit.DB.Mechanical.Duct.Create(m.Doc, m.Supply.Id, oval.Id, m.Level.Id, P(0, 0), P(10, 0));
            // An oval first duct gives an empty message and adds no transition rule. An empty list
            // throws ArgumentOutOfRangeException, which shows the first duct is read without a
            // count check.
            Assert.Equal("", manage.SetDuctReduceFitting(new[] { ovalDuct }));
            Assert.Equal(0, oval.RoutingPreferenceManager.GetNumberOfRules(RoutingPreferenceRuleGroupType.Transitions));
            Assert.Throws<ArgumentOutOfRangeException>(() => manage.SetDuctReduceFitting(new List<Duct>()));
            string old = Environment.GetEnvironmentVariable("HYDUCTCONNECT_FAMILY_LOCATION");
            // Pointing the family folder at the temp directory makes the reducer file missing, so
            // the call returns the missing-file message instead of throwing. The finally block
            // restores the process-wide variable so later tests see the old folder.
            Environment.SetEnvironmentVariable("HYDUCTCONNECT_FAMILY_LOCATION", Path.GetTempPath());
            try
            {
                Assert.Equal("文件不存在", manage.SetDuctReduceFitting(new[] { m.Duct(P(0, 5), P(10, 5)) }));
            }
            finally
            {
                Environment.SetEnvironmentVariable("HYDUCTCONNECT_FAMILY_LOCATION", old);
            }
        }

        [Theory]
        [InlineData(ConnectorProfileType.Round, 0)]
        [InlineData(ConnectorProfileType.Rectangular, 1)]
        [InlineData(ConnectorProfileType.Oval, 2)]
        public void GetDuctShapeCodesTheProfile(ConnectorProfileType shape, int code)
        {
            Model m = new Model();
            DuctType type = DuctType.Create(m.Doc, "风管", shape);
            // Each row traces one profile through the shape code: Round gives 0, Rectangular gives
            // 1 and Oval gives 2.
            Assert.Equal(code, manage.GetDuctShape(Autodesk.Revit.DB.Mechanical.Duct.Create(m.Doc, m.Supply.Id, type.Id, m.Level.Id, P(0, 0), P(10, 0))));
        }

        [Fact]
        public void BeSameShapeDuctsComparesWithTheFirstDuct()
        {
            Model m = new Model();
            Duct rect = m.Duct(P(0, 0), P(10, 0));
            // Null and an empty list both count as not the same shape, while a single duct does.
            // Each further duct is compared with the first: a second rectangular duct matches, but
            // a round one does not.
            Assert.False(manage.BeSameShapeDucts(null));
            Assert.False(manage.BeSameShapeDucts(new List<Duct>()));
            Assert.True(manage.BeSameShapeDucts(new List<Duct> { rect }));
            Assert.True(manage.BeSameShapeDucts(new List<Duct> { rect, m.Duct(P(0, 5), P(10, 5)) }));
            Assert.False(manage.BeSameShapeDucts(new List<Duct> { rect, m.Duct(P(0, 5), P(10, 5), true) }));
        }
    }
}
