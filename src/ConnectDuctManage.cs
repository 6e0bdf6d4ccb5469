/*
 * Maps each ConnectDuctStyle to fitting family type names, preview image paths and family file
 * names, and loads a matching FamilySymbol into a Revit document on demand. WinForms helpers keep
 * a panel of style buttons in step: the button whose Tag text names a style is found, highlighted
 * and clicked, and the text boxes grouped with it are enabled and read from top to bottom. A
 * button Tag is parsed back to a ConnectDuctStyle, and the style picks family names.
 * GetFamilySymbol then either finds a type already in the document or loads the family file inside
 * a SubTransaction. SetDuctReduceFitting follows that path for reducer fittings, choosing the
 * family from the first duct's shape.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using WelviVio.LIB;
using WelviVio.Revit;

namespace WelviVio.HVAC
{
    /// <summary>
    /// Has no fields, so its methods can be called in any order; each one works only on its
    /// arguments plus the static Product and RevitVersion settings.
    /// </summary>
    public class ConnectDuctManage
    {
        /// <summary>
        /// Raises the button's Click handlers first, then moves selection and keyboard focus to it,
        /// so whatever those handlers change on the form is done before focus lands on the button.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SelectButton(Button button)
        {
            button.PerformClick();
            button.Select();
            button.Focus();
        }

        /// <summary>
        /// Highlights one button among the direct children of the group box. Buttons inside nested
        /// group boxes are not touched; ChangeButtnBackColor2 reaches those. If the given button is
        /// not a direct child, every button ends up in the plain color.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChangeButtnBackColor(GroupBox gBox, Button button)
        {
            var backColor = gBox.BackColor;
            foreach (Control item in gBox.Controls)
            {
                // Children that are not buttons, such as labels or text boxes, keep their colors.
                if (!(item is Button button2))
                    continue;

                // Each button is reset before the test, which clears the highlight left by an
                // earlier call on another button.
                button2.BackColor = backColor;
                if (button2 == button)
                    button2.BackColor = System.Drawing.Color.LightSkyBlue;
            }
        }

        /// <summary>
        /// Enum.Parse here is case-sensitive and throws ArgumentException when the Tag text names
        /// no member, so each style button's Tag must hold the exact member name, e.g. "YShapeTee".
        /// A button with a null Tag throws NullReferenceException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ConnectDuctStyle GetConnectStyle(Button button)
        {
            return (ConnectDuctStyle)System.Enum.Parse(typeof(ConnectDuctStyle), button.Tag.ToString());
        }

        /// <summary>
        /// Returns the first direct child Button whose Tag text equals the style's member name, or
        /// null when none matches. Nested group boxes are not searched.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Button GetButtonByConnStyle(ConnectDuctStyle connStyle, GroupBox gBox)
        {
            Button result = null;
            foreach (Control item in gBox.Controls)
            {
                // Every Button child is expected to carry a non-null Tag; one without a Tag throws
                // when ToString is called on it.
                if (item is Button button2 && button2.Tag.ToString() == connStyle.ToString())
                {
                    result = button2;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the family type names offered for a connection style: three variants for each
        /// tee and cross style, one name for elbows, side outlets, reducers and the other
        /// single-fitting styles. PlugIn, PlugInRound, Empty and any other unlisted style get an
        /// empty list. The names carry no file extension; GetFamilySymbol appends .rfa when it has
        /// to load the file. A new list is built on every call, so a caller may change it freely.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<string> GetFittingNames(ConnectDuctStyle connStyle)
        {
            List<string> list = new List<string>();
            switch (connStyle)
            {
                case ConnectDuctStyle.TShapeTee:
                    list.Add("HY_Standard_TeeJunction_圆形_左上法兰");
                    list.Add("HY_Standard_TeeJunction_圆形_左下直接连接");
                    list.Add("HY_Standard_TeeJunction_圆形_左中法兰");
                    break;
                case ConnectDuctStyle.RoundAngleTee:
                    list.Add("HY_Bevel_RoundTeeJunction_圆接圆_上左法兰");
                    list.Add("HY_Bevel_RoundTeeJunction_圆接圆_上下直连");
                    list.Add("HY_Bevel_RoundTeeJunction_圆接圆_上左中法兰");
                    break;
                case ConnectDuctStyle.RightAngleTee:
                    list.Add("HY_Standard_TeeJunction_方形_左上法兰");
                    list.Add("HY_Standard_TeeJunction_方形_左下直连");
                    list.Add("HY_Standard_TeeJunction_方形_左中法兰");
                    break;
                case ConnectDuctStyle.IntubationTee:
                    list.Add("HY_Bevel_RectangleTeeJunction_圆接方_上左直连左上法兰");
                    list.Add("HY_Bevel_RectangleTeeJunction_圆接方_上左直连左下直连");
                    list.Add("HY_Bevel_RectangleTeeJunction_圆接方_上左直连左中法兰");
                    break;
                case ConnectDuctStyle.YShapeTee:
                    list.Add("HY_Bevel_RoundTeeJunction_圆形_上左_左上法兰");
                    list.Add("HY_Bevel_RoundTeeJunction_圆形_上左_左下直接连接");
                    list.Add("HY_Bevel_RoundTeeJunction_圆形_上左_左中法兰");
                    break;
                case ConnectDuctStyle.CommonTee:
                    list.Add("HY_Bevel_RectangleTeeJunction_直接圆_上左_左上法兰");
                    list.Add("HY_Bevel_RectangleTeeJunction_直接圆_上左_左下直连");
                    list.Add("HY_Bevel_RectangleTeeJunction_直接圆_上左_左中法兰");
                    break;
                case ConnectDuctStyle.DiversionElbow:
                    list.Add("HY_Standard_SmoothElbow_圆形_括号接法兰");
                    break;
                case ConnectDuctStyle.SilencingElbow:
                    list.Add("HY_Standard_ShrimpElbow_圆形");
                    break;
                case ConnectDuctStyle.ArcElbow:
                    list.Add("HY_体育场馆_736_柔性弯头_圆形_法兰口");
                    break;
                case ConnectDuctStyle.RoundAngleCross:
                    list.Add("HY_Bevel_RoundCrossJunction_上直连法兰_左上法兰");
                    list.Add("HY_Bevel_RoundCrossJunction_上直连法兰_左下直连");
                    list.Add("HY_Bevel_RoundCrossJunction_上直连法兰_左中法兰");
                    break;
                case ConnectDuctStyle.RightAngleCross:
                    list.Add("HY_Standard_CrossJunction_方形_左上法兰");
                    list.Add("HY_Standard_CrossJunction_方形_左下直连");
                    list.Add("HY_Standard_CrossJunction_方形_左中法兰");
                    break;
                case ConnectDuctStyle.IntubationCross:
                    list.Add("HY_Bevel_RectangleCrossJunction_上左直连左上法兰");
                    list.Add("HY_Bevel_RectangleCrossJunction_上左直连左下直连");
                    list.Add("HY_Bevel_RectangleCrossJunction_上左直连左中法兰");
                    break;
                case ConnectDuctStyle.Side:
                    list.Add("HY_体育场馆_1462_排风口_方形");
                    break;
                // Variable and VariableRound each yield exactly one name, which is what
                // SetDuctReduceFitting checks for before loading.
                case ConnectDuctStyle.Variable:
                    list.Add("HY_体育场馆_665_变径管_方圆");
                    break;
                case ConnectDuctStyle.BackForth:
                    list.Add("HY_体育场馆_736_柔性弯头_圆形_法兰口");
                    break;
                case ConnectDuctStyle.CircleSquare:
                    list.Add("HY_Bevel_RectangleTeeJunction_圆接圆_尾法兰头");
                    break;
                case ConnectDuctStyle.RightAngleTeeRound:
                    list.Add("HY_Standard_TeeJunction_圆形_左上法兰");
                    list.Add("HY_Standard_TeeJunction_圆形_左下直接连接");
                    list.Add("HY_Standard_TeeJunction_圆形_左中法兰");
                    break;
                case ConnectDuctStyle.SlantingTeeRound:
                    list.Add("HY_Bevel_RoundTeeJunction_圆形_上左_左上法兰");
                    list.Add("HY_Bevel_RoundTeeJunction_圆形_上左_左下直接连接");
                    list.Add("HY_Bevel_RoundTeeJunction_圆形_上左_左中法兰");
                    break;
                case ConnectDuctStyle.CommonTeeRound:
                    list.Add("HY_Bevel_RectangleTeeJunction_直接圆_上左_左上法兰");
                    list.Add("HY_Bevel_RectangleTeeJunction_直接圆_上左_左下直连");
                    list.Add("HY_Bevel_RectangleTeeJunction_直接圆_上左_左中法兰");
                    break;
                case ConnectDuctStyle.ArcElbowRound:
                    list.Add("HY_体育场馆_736_柔性弯头_圆形_法兰口");
                    break;
                case ConnectDuctStyle.ShrimpElbowRound:
                    list.Add("HY_Standard_ShrimpElbow_圆形");
                    break;
                case ConnectDuctStyle.RoundAngleCorssRound:
                    list.Add("HY_Bevel_RoundCrossJunction_上直连法兰_左上法兰");
                    list.Add("HY_Bevel_RoundCrossJunction_上直连法兰_左下直连");
                    list.Add("HY_Bevel_RoundCrossJunction_上直连法兰_左中法兰");
                    break;
                case ConnectDuctStyle.IntubationCrossRound:
                    list.Add("HY_Bevel_RoundIntubationCross_上左直连下左直连_左上法兰");
                    list.Add("HY_Bevel_RoundIntubationCross_上左直连下左直连_左下直连");
                    list.Add("HY_Bevel_RoundIntubationCross_上左直连下左直连_左中法兰");
                    break;
                case ConnectDuctStyle.SlantingCrossRound:
                    list.Add("HY_Bevel_RoundCrossJunction_上左直连下左直连_左上法兰");
                    list.Add("HY_Bevel_RoundCrossJunction_上左直连下左直连_左下直连");
                    list.Add("HY_Bevel_RoundCrossJunction_上左直连下左直连_左中法兰");
                    break;
                case ConnectDuctStyle.SideRound:
                    list.Add("HY_按钮风口_1704_排风口_圆形");
                    break;
                case ConnectDuctStyle.VariableRound:
                    list.Add("HY_体育场馆_676_变径管_圆圆");
                    break;
                case ConnectDuctStyle.BackForthRound:
                    list.Add("HY_体育场馆_736_柔性弯头_圆形_法兰口");
                    break;
            }

            return list;
        }

        /// <summary>
        /// Recognition list for RoundAngleTee with nine names. It contains all three names
        /// GetFittingNames offers for this style, plus further variants, so GetConnDuctStyle maps
        /// any of them back to RoundAngleTee.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<string> GetRoundAngleTeeNames()
        {
            List<string> list = new List<string>();
            list.Add("HY_Bevel_RoundTeeJunction_圆接圆_上左法兰");
            list.Add("HY_Bevel_RoundTeeJunction_圆接圆_上左直连");
            list.Add("HY_Bevel_RoundTeeJunction_圆接圆_上左中法兰");
            list.Add("HY_Bevel_RoundTeeJunction_圆接圆_上下法兰");
            list.Add("HY_Bevel_RoundTeeJunction_圆接圆_上下直连");
            list.Add("HY_Bevel_RoundTeeJunction_圆接圆_上下中法兰");
            list.Add("HY_Bevel_RoundTeeJunction_圆接圆_上左被中法兰");
            list.Add("HY_Bevel_RoundTeeJunction_圆接圆_上左被直连");
            list.Add("HY_Bevel_RoundTeeJunction_圆接圆_上下被中法兰");
            return list;
        }

        /// <summary>
        /// Recognition list for RightAngleTee with nine names, including the three that
        /// GetFittingNames offers for the same style.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<string> GetRightAngleTeeNames()
        {
            List<string> list = new List<string>();
            list.Add("HY_Standard_TeeJunction_方形_上左法兰");
            list.Add("HY_Standard_TeeJunction_方形_左上法兰");
            list.Add("HY_Standard_TeeJunction_方形_上左直连");
            list.Add("HY_Standard_TeeJunction_方形_左下直连");
            list.Add("HY_Standard_TeeJunction_方形_上左中法兰");
            list.Add("HY_Standard_TeeJunction_方形_左中法兰");
            list.Add("HY_Standard_TeeJunction_方形_上左被上直连");
            list.Add("HY_Standard_TeeJunction_方形_上下法兰");
            list.Add("HY_Standard_TeeJunction_方形_上下直连");
            return list;
        }

        /// <summary>
        /// Recognition list for IntubationTee with nine names, including the three that
        /// GetFittingNames offers for the same style.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<string> GetIntubationTeeNames()
        {
            List<string> list = new List<string>();
            list.Add("HY_Bevel_RectangleTeeJunction_圆接方_上左直连左上法兰");
            list.Add("HY_Bevel_RectangleTeeJunction_圆接方_上左直连上左法兰");
            list.Add("HY_Bevel_RectangleTeeJunction_圆接方_上左直连左下直连");
            list.Add("HY_Bevel_RectangleTeeJunction_圆接方_上左直连上左直连");
            list.Add("HY_Bevel_RectangleTeeJunction_圆接方_上左直连左中法兰");
            list.Add("HY_Bevel_RectangleTeeJunction_圆接方_上左直连上左中法兰");
            list.Add("HY_Bevel_RectangleTeeJunction_竖接横_上被上左直连上直连");
            list.Add("HY_Bevel_RectangleTeeJunction_竖接横_上被上左直连上下法兰");
            list.Add("HY_Bevel_RectangleTeeJunction_竖接横_上被上左直连上下直连");
            return list;
        }

        /// <summary>
        /// Recognition list for YShapeTee with nine names, including the three that GetFittingNames
        /// offers for the same style.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<string> GetYShapeTeeNames()
        {
            List<string> list = new List<string>();
            list.Add("HY_Bevel_RoundTeeJunction_圆形_上左_左上法兰");
            list.Add("HY_Bevel_RoundTeeJunction_圆形_上左_上左法兰");
            list.Add("HY_Bevel_RoundTeeJunction_圆形_上左_左下直接连接");
            list.Add("HY_Bevel_RoundTeeJunction_圆形_上左_上左直接连接");
            list.Add("HY_Bevel_RoundTeeJunction_圆形_上左_左中法兰");
            list.Add("HY_Bevel_RoundTeeJunction_圆形_上左_上左中法兰");
            list.Add("HY_Bevel_RoundTeeJunction_圆形_上左_左上被上直连");
            list.Add("HY_Bevel_RoundTeeJunction_圆形_上左_左上被上法兰");
            list.Add("HY_Bevel_RoundTeeJunction_圆形_上左_左上被上中法兰");
            return list;
        }

        /// <summary>
        /// Recognition list for TShapeTee, including the three names GetFittingNames offers for the
        /// same style; membership is all that matters, so entry order has no effect.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<string> GetTShapeTeeNames()
        {
            List<string> list = new List<string>();
            list.Add("HY_Standard_TeeJunction_圆形_上左法兰");
            list.Add("HY_Standard_TeeJunction_圆形_左上法兰");
            list.Add("HY_Standard_TeeJunction_圆形_左下直接连接");
            list.Add("HY_Standard_TeeJunction_圆形_上左直接连接");
            list.Add("HY_Standard_TeeJunction_圆形_左中法兰");
            list.Add("HY_Standard_TeeJunction_圆形_上左中法兰");
            list.Add("HY_Standard_TeeJunction_圆形_左上直接连接");
            list.Add("HY_Standard_TeeJunction_圆形_左上法兰");
            list.Add("HY_Standard_TeeJunction_圆形_左上中法兰");
            return list;
        }

        /// <summary>
        /// Recognition list for RoundAngleCross with twelve names; the last three are the names
        /// GetFittingNames offers for this style.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<string> GetRoundAngleCrossNames()
        {
            List<string> list = new List<string>();
            list.Add("HY_Bevel_RoundCrossJunction_上左直连下左法兰_上左法兰");
            list.Add("HY_Bevel_RoundCrossJunction_上左直连下左法兰_上左直连");
            list.Add("HY_Bevel_RoundCrossJunction_上左直连下左法兰_上左中法兰");
            list.Add("HY_Bevel_RoundCrossJunction_上左直连下左法兰_左上法兰");
            list.Add("HY_Bevel_RoundCrossJunction_上左直连下左法兰_左上直连");
            list.Add("HY_Bevel_RoundCrossJunction_上左直连下左法兰_左上中法兰");
            list.Add("HY_Bevel_RoundCrossJunction_上下法兰_左上被上左直连下直连");
            list.Add("HY_Bevel_RoundCrossJunction_上下直连_左上被上左直连下直连");
            list.Add("HY_Bevel_RoundCrossJunction_上下中法兰_左上被上左直连下直连");
            list.Add("HY_Bevel_RoundCrossJunction_上直连法兰_左上法兰");
            list.Add("HY_Bevel_RoundCrossJunction_上直连法兰_左下直连");
            list.Add("HY_Bevel_RoundCrossJunction_上直连法兰_左中法兰");
            return list;
        }

        /// <summary>
        /// Recognition list for RightAngleCross with eleven names, including the three that
        /// GetFittingNames offers for the same style.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<string> GetRightAngleCrossCrossNames()
        {
            List<string> list = new List<string>();
            list.Add("HY_Standard_CrossJunction_方形_上左法兰");
            list.Add("HY_Standard_CrossJunction_方形_上左直连");
            list.Add("HY_Standard_CrossJunction_方形_上左中法兰");
            list.Add("HY_Standard_CrossJunction_方形_左上法兰");
            list.Add("HY_Standard_CrossJunction_方形_左上直连");
            list.Add("HY_Standard_CrossJunction_方形_左上中法兰");
            list.Add("HY_Standard_CrossJunction_方形_上左被上直连");
            list.Add("HY_Standard_CrossJunction_方形_上下法兰");
            list.Add("HY_Standard_CrossJunction_方形_上下直连");
            list.Add("HY_Standard_CrossJunction_方形_左下直连");
            list.Add("HY_Standard_CrossJunction_方形_左中法兰");
            return list;
        }

        /// <summary>
        /// Recognition list for IntubationCross with nine names, including the three that
        /// GetFittingNames offers for the same style.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<string> GetIntubationCrossNames()
        {
            List<string> list = new List<string>();
            list.Add("HY_Bevel_RectangleCrossJunction_上左直连左上法兰");
            list.Add("HY_Bevel_RectangleCrossJunction_上左直连上左法兰");
            list.Add("HY_Bevel_RectangleCrossJunction_上左直连左下直连");
            list.Add("HY_Bevel_RectangleCrossJunction_上左直连上左直连");
            list.Add("HY_Bevel_RectangleCrossJunction_上左直连左中法兰");
            list.Add("HY_Bevel_RectangleCrossJunction_上左直连上左中法兰");
            list.Add("HY_Bevel_RectangleCrossJunction_竖接横_上被上左直连上直连");
            list.Add("HY_Bevel_RectangleCrossJunction_竖接横_上被上左直连上下法兰");
            list.Add("HY_Bevel_RectangleCrossJunction_竖接横_上被上左直连上下直连");
            return list;
        }

        /// <summary>
        /// Dispatches to the recognition lists above. Only the eight tee and cross styles are
        /// handled. Every other style returns null rather than an empty list, so a caller must
        /// check before iterating.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<string> GetConnFittingNames(ConnectDuctStyle connStyle)
        {
            List<string> list = null;
            switch (connStyle)
            {
                case ConnectDuctStyle.TShapeTee:
                    list = GetTShapeTeeNames();
                    break;
                case ConnectDuctStyle.RoundAngleTee:
                    list = GetRoundAngleTeeNames();
                    break;
                case ConnectDuctStyle.RightAngleTee:
                    list = GetRightAngleTeeNames();
                    break;
                case ConnectDuctStyle.IntubationTee:
                    list = GetIntubationTeeNames();
                    break;
                case ConnectDuctStyle.YShapeTee:
                    list = GetYShapeTeeNames();
                    break;
                case ConnectDuctStyle.RoundAngleCross:
                    list = GetRoundAngleCrossNames();
                    break;
                case ConnectDuctStyle.RightAngleCross:
                    list = GetRightAngleCrossCrossNames();
                    break;
                case ConnectDuctStyle.IntubationCross:
                    list = GetIntubationCrossNames();
                    break;
            }

            return list;
        }

        /// <summary>
        /// Works out which of the eight tee or cross styles a family type name belongs to by
        /// testing the recognition lists in a fixed order and taking the first one that contains
        /// the name exactly. Example: "HY_Standard_CrossJunction_方形_左中法兰" is in none of the tee
        /// lists, nor in the RoundAngleCross list, so the tests fall through to RightAngleCross. A
        /// name found in no list, including null, leaves the result as ConnectDuctStyle.Empty.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ConnectDuctStyle GetConnDuctStyle(string specFamilyName)
        {
            ConnectDuctStyle result = ConnectDuctStyle.Empty;
            if (IsConnDuctFamily(ConnectDuctStyle.TShapeTee, specFamilyName))
            {
                result = ConnectDuctStyle.TShapeTee;
            }
            else if (IsConnDuctFamily(ConnectDuctStyle.RoundAngleTee, specFamilyName))
            {
                result = ConnectDuctStyle.RoundAngleTee;
            }
            else if (IsConnDuctFamily(ConnectDuctStyle.RightAngleTee, specFamilyName))
            {
                result = ConnectDuctStyle.RightAngleTee;
            }
            else if (IsConnDuctFamily(ConnectDuctStyle.IntubationTee, specFamilyName))
            {
                result = ConnectDuctStyle.IntubationTee;
            }
            else if (IsConnDuctFamily(ConnectDuctStyle.YShapeTee, specFamilyName))
            {
                result = ConnectDuctStyle.YShapeTee;
            }
            else if (IsConnDuctFamily(ConnectDuctStyle.RoundAngleCross, specFamilyName))
            {
                result = ConnectDuctStyle.RoundAngleCross;
            }
            else if (IsConnDuctFamily(ConnectDuctStyle.RightAngleCross, specFamilyName))
            {
                result = ConnectDuctStyle.RightAngleCross;
            }
            else if (IsConnDuctFamily(ConnectDuctStyle.IntubationCross, specFamilyName))
            {
                result = ConnectDuctStyle.IntubationCross;
            }

            return result;
        }

        /// <summary>
        /// Only called from GetConnDuctStyle with the eight styles that GetConnFittingNames
        /// handles, so the list it passes on is never null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsConnDuctFamily(ConnectDuctStyle ductType, string fName)
        {
            return GetConnFamilyNames(GetConnFittingNames(ductType), fName);
        }

        /// <summary>
        /// Returns true as soon as one entry equals fName by ordinal, case-sensitive comparison,
        /// and false otherwise. A null fName never equals a non-null entry, so it yields false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool GetConnFamilyNames(List<string> ductTypes, string fName)
        {
            bool result = false;
            foreach (string ductType in ductTypes)
            {
                if (ductType.Equals(fName))
                {
                    result = true;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the path of the preview picture for a style. pointSelect picks the highlighted
        /// variant, whose file name is the plain name with a fixed suffix added. Several styles
        /// share a picture; for example SideRound uses the same names as Side. A style with no case
        /// keeps the empty name, giving a path that ends in just ".png".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetImageName(ConnectDuctStyle connStyle, bool pointSelect)
        {
            string text = "";
            switch (connStyle)
            {
                case ConnectDuctStyle.TShapeTee:
                    text = (pointSelect ? "T形三通立点选中" : "T形三通立点");
                    break;
                case ConnectDuctStyle.RoundAngleTee:
                    text = (pointSelect ? "圆角三通立点选中" : "圆角三通立点");
                    break;
                case ConnectDuctStyle.RightAngleTee:
                    text = (pointSelect ? "直角三通立点选中" : "直角三通立点");
                    break;
                case ConnectDuctStyle.IntubationTee:
                    text = (pointSelect ? "插管三通立点选中" : "插管三通立点");
                    break;
                case ConnectDuctStyle.YShapeTee:
                    text = (pointSelect ? "Y形三通立点选中" : "Y形三通立点");
                    break;
                case ConnectDuctStyle.CommonTee:
                    text = (pointSelect ? "共用三通立点选中" : "共用三通立点");
                    break;
                case ConnectDuctStyle.DiversionElbow:
                    text = (pointSelect ? "导流弯头平面选中" : "导流弯头平面");
                    break;
                case ConnectDuctStyle.SilencingElbow:
                    text = (pointSelect ? "虾体弯头平面选中" : "虾体弯头平面");
                    break;
                case ConnectDuctStyle.ArcElbow:
                    text = (pointSelect ? "弧形弯头平面选中" : "弧形弯头平面");
                    break;
                case ConnectDuctStyle.RoundAngleCross:
                    text = (pointSelect ? "圆角四通立点选中" : "圆角四通立点");
                    break;
                case ConnectDuctStyle.RightAngleCross:
                    text = (pointSelect ? "直角四通立点选中" : "直角四通立点");
                    break;
                case ConnectDuctStyle.IntubationCross:
                    text = (pointSelect ? "插管四通立点选中" : "插管四通立点");
                    break;
                case ConnectDuctStyle.Side:
                    text = (pointSelect ? "侧边立点选中" : "侧边立点");
                    break;
                case ConnectDuctStyle.PlugIn:
                    text = (pointSelect ? "插入连接平面侧面选中" : "插入连接平面侧面");
                    break;
                case ConnectDuctStyle.Variable:
                    text = (pointSelect ? "可变直径立面立点选中" : "可变直径立面立点");
                    break;
                case ConnectDuctStyle.BackForth:
                    text = (pointSelect ? "回旋弯头平面选中" : "回旋弯头平面");
                    break;
                case ConnectDuctStyle.CircleSquare:
                    text = (pointSelect ? "圆接方立面立点选中" : "圆接方立面立点");
                    break;
                case ConnectDuctStyle.RightAngleTeeRound:
                    text = (pointSelect ? "直角三通圆形选中" : "直角三通圆形");
                    break;
                case ConnectDuctStyle.SlantingTeeRound:
                    text = (pointSelect ? "斜角三通圆形选中" : "斜角三通圆形");
                    break;
                case ConnectDuctStyle.CommonTeeRound:
                    text = (pointSelect ? "共用三通圆形选中" : "共用三通圆形");
                    break;
                case ConnectDuctStyle.ArcElbowRound:
                    text = (pointSelect ? "弧形弯头平面圆形选中" : "弧形弯头平面圆形");
                    break;
                case ConnectDuctStyle.ShrimpElbowRound:
                    text = (pointSelect ? "虾体弯头平面选中" : "虾体弯头平面");
                    break;
                case ConnectDuctStyle.RoundAngleCorssRound:
                    text = (pointSelect ? "正三通圆形选中" : "正三通圆形");
                    break;
                case ConnectDuctStyle.IntubationCrossRound:
                    text = (pointSelect ? "直角插管四通圆形选中" : "直角插管四通圆形");
                    break;
                case ConnectDuctStyle.SlantingCrossRound:
                    text = (pointSelect ? "斜角四通圆形选中" : "斜角四通圆形");
                    break;
                case ConnectDuctStyle.SideRound:
                    text = (pointSelect ? "侧边立点选中" : "侧边立点");
                    break;
                case ConnectDuctStyle.VariableRound:
                    text = (pointSelect ? "可变直径立面立点选中" : "可变直径立面立点");
                    break;
                case ConnectDuctStyle.BackForthRound:
                    text = (pointSelect ? "回旋弯头平面选中" : "回旋弯头平面");
                    break;
                case ConnectDuctStyle.PlugInRound:
                    text = (pointSelect ? "插入连接平面侧面选中" : "插入连接平面侧面");
                    break;
            }

            // The picture is taken from a fixed subfolder under Product.FamilyImageLocation; this
            // method does not check that the file exists.
            return Path.Combine(Product.FamilyImageLocation, "连接件", text + ".png");
        }

        /// <summary>
        /// Unlike GetConnectStyle, this parse ignores case, so "tshapetee" also yields TShapeTee.
        /// Unknown text still throws ArgumentException, and null throws ArgumentNullException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ConnectDuctStyle GetDuctConnStyle(string connStr)
        {
            return (ConnectDuctStyle)System.Enum.Parse(typeof(ConnectDuctStyle), connStr, ignoreCase: true);
        }

        /// <summary>
        /// Returns the family type named fsName, loading its family file into doc when no such type
        /// is present yet. On failure it returns null. For an empty name or a missing file it also
        /// writes a reason into loadMSG. loadMSG is left as it was when the file exists but loading
        /// yields no family. The load runs in a SubTransaction, which Revit only allows while a
        /// Transaction is already open on doc.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public FamilySymbol GetFamilySymbol(string fsName, Document doc, ref string loadMSG)
        {
            FamilySymbol result = null;
            if (string.IsNullOrEmpty(fsName))
            {
                loadMSG = ("类型名称为空");
                return result;
            }

            // Looking up first means a family already in the document is reused and never loaded a
            // second time.
            result = HYRevitTools.GetFamilySymbol(fsName, doc);
            if (result == null)
            {
                // The family file is expected at FamilyLocation, then the Revit version folder,
                // then a fixed subfolder, then fsName plus ".rfa". So fsName must be the bare type
                // name, as GetFittingNames returns it, and the file must be named after the type.
                string text = Path.Combine(Product.FamilyLocation, RevitVersion.Version, "连接件", fsName + ".rfa");
                if (!File.Exists(text))
                {
                    loadMSG = ("文件不存在");
                    return result;
                }

                SubTransaction subTransaction = new SubTransaction(doc);
                subTransaction.Start();
                // Loading does not hand back the type itself, so the symbol is looked up again by
                // fsName afterwards. If the file has no type with exactly that name, the result
                // stays null even though the load is committed.
                doc.LoadFamily(text, out Family family);
                if (family == null)
                {
                    // Rolling back when no family came back leaves the document as it was before
                    // the call.
                    subTransaction.RollBack();
                    return null;
                }

                result = HYRevitTools.GetFamilySymbol(fsName, doc);
                subTransaction.Commit();
            }

            return result;
        }

        /// <summary>
        /// Replaces the first transition fitting of each given duct with a reducer family chosen by
        /// the shape of ducts[0]: rectangular (1) maps to Variable and round (0) to VariableRound.
        /// Example: three rectangular ducts give shape 1, the single Variable name and one
        /// FamilySymbol, and ChangeFirstTransition is then called three times with that symbol. The
        /// method returns loadMSG, which is empty on success and also empty when the shape has no
        /// reducer. An empty list throws on ducts[0].
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string SetDuctReduceFitting(IList<Duct> ducts)
        {
            string loadMSG = "";
            Document document = ducts[0].Document;
            int ductShape = GetDuctShape(ducts[0]);
            List<string> list = new List<string>();
            if (ductShape == 1)
            {
                list = GetFittingNames(ConnectDuctStyle.Variable);
            }

            if (ductShape == 0)
            {
                list = GetFittingNames(ConnectDuctStyle.VariableRound);
            }

            // Oval (2) and invalid (-1) shapes leave the list empty, so no duct is changed and an
            // empty string comes back.
            if (list.Count != 1)
            {
                return "";
            }

            // The symbol is fetched once before the loop, so the family is looked up or loaded a
            // single time for all ducts.
            FamilySymbol familySymbol = GetFamilySymbol(list[0], document, ref loadMSG);
            if (familySymbol == null)
            {
                return loadMSG;
            }

            foreach (Duct duct in ducts)
            {
                new HYPiping<Duct>(duct).ChangeFirstTransition(familySymbol);
            }

            return loadMSG;
        }

        /// <summary>
        /// Encodes the connector profile reported by HYPiping's Shape as an int: -1 for invalid or
        /// unknown, 0 for round, 1 for rectangular and 2 for oval. SetDuctReduceFitting branches on
        /// these codes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetDuctShape(Duct duct)
        {
            int result = -1;
            var hYPiping = new HYPiping<Duct>(duct);
            switch (hYPiping.Shape)
            {
                case ConnectorProfileType.Invalid:
                    result = -1;
                    break;
                case ConnectorProfileType.Round:
                    result = 0;
                    break;
                case ConnectorProfileType.Rectangular:
                    result = 1;
                    break;
                case ConnectorProfileType.Oval:
                    result = 2;
                    break;
                // Any profile other than the three named ones falls here and shares the -1 code
                // with Invalid.
                default:
                    result = -1;
                    break;
            }

            return result;
        }

        /// <summary>
        /// Returns true when every duct reports the same connector profile as the first one. A null
        /// or empty list gives false, and a single duct gives true. The loop stops at the first
        /// mismatch.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool BeSameShapeDucts(List<Duct> listDuct)
        {
            bool result = true;
            // Starting value only; it is replaced by the first duct's shape before any comparison
            // is made.
            ConnectorProfileType connectorProfileType = ConnectorProfileType.Invalid;
            if (listDuct == null || listDuct.Count < 1)
            {
                return false;
            }

            for (int i = 0; i < listDuct.Count; i++)
            {
                var duct = new HYPiping<Duct>(listDuct[i]);
                if (i == 0)
                {
                    connectorProfileType = duct.Shape;
                }
                else if (duct.Shape != connectorProfileType)
                {
                    result = false;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Looks for the style button both among the direct children of gBox and one level down
        /// inside child group boxes, and returns null when nothing matches. The inner break leaves
        /// only the inner loop, so scanning goes on over the remaining children. If Tags repeat, a
        /// later match replaces an earlier nested one, while a match among direct children ends the
        /// search at once.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Button GetButtonByConnStyle2(ConnectDuctStyle connStyle, GroupBox gBox)
        {
            Button result = null;
            foreach (Control item in gBox.Controls)
            {
                if (item is GroupBox)
                {
                    foreach (Control item2 in (item as GroupBox).Controls)
                    {
                        if (item2 is Button button && button.Tag.ToString() == connStyle.ToString())
                        {
                            result = button;
                            break;
                        }
                    }
                }
                else if (item is Button && (item as Button) != null && (item as Button).Tag.ToString() == connStyle.ToString())
                {
                    result = item as Button;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Enables the text boxes of the child group box that holds the button and disables those
        /// in every other child group box. Text boxes placed directly in gBox, and group boxes
        /// nested deeper, are left as they are.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTextBoxEnabled(GroupBox gBox, Button button)
        {
            foreach (Control item in gBox.Controls)
            {
                if (!(item is GroupBox))
                    continue;

                // Contains only checks direct children, so the button must sit directly in the
                // child group box for that box's text boxes to be enabled.
                if ((item as GroupBox).Controls.Contains(button))
                {
                    {
                        foreach (Control item2 in (item as GroupBox).Controls)
                        {
                            if (item2 is TextBox)
                            {
                                (item2 as TextBox).Enabled = true;
                            }
                        }

                        // Moves on to the next child so the disabling loop below is skipped for
                        // the group box that was just enabled.
                        continue;
                    }
                }

                foreach (Control item3 in (item as GroupBox).Controls)
                {
                    if (item3 is TextBox)
                    {
                        (item3 as TextBox).Enabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Does the same highlighting as ChangeButtnBackColor but also reaches buttons inside child
        /// group boxes one level down. Every reset uses the outer gBox's back color, not the color
        /// of the inner box.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChangeButtnBackColor2(GroupBox gBox, Button button)
        {
            var backColor = gBox.BackColor;
            foreach (Control item in gBox.Controls)
            {
                if (item is GroupBox)
                {
                    foreach (Control item2 in (item as GroupBox).Controls)
                    {
                        if (item2 is Button button2)
                        {
                            button2.BackColor = backColor;
                            if (button2 == button)
                            {
                                button2.BackColor = System.Drawing.Color.LightSkyBlue;
                            }
                        }
                    }
                }
                else if (item is Button)
                {
                    if (item as Button is Button button3)
                    {
                        button3.BackColor = backColor;
                        if (button3 == button)
                        {
                            button3.BackColor = System.Drawing.Color.LightSkyBlue;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collects the text of the text boxes in the child group box that holds the button,
        /// ordered from top to bottom by Y position. Example: boxes at Y 60, 12 and 35 holding "c",
        /// "a" and "b" give ["a", "b", "c"]. Y values must be distinct within the group, because a
        /// repeated Y makes SortedDictionary.Add throw ArgumentException. Returns an empty list
        /// when no child group box holds the button.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<string> GetGroupboxTextBoxList(GroupBox gBox, Button button)
        {
            List<string> list = new List<string>();
            // The SortedDictionary keyed on Location.Y does the ordering, since enumerating it
            // yields entries in ascending key order.
            SortedDictionary<int, string> sortedDictionary = new SortedDictionary<int, string>();
            foreach (Control item in gBox.Controls)
            {
                if (item is GroupBox && (item as GroupBox).Controls.Contains(button))
                {
                    foreach (Control item2 in (item as GroupBox).Controls)
                    {
                        if (item2 is TextBox)
                        {
                            TextBox textBox = item2 as TextBox;
                            sortedDictionary.Add(textBox.Location.Y, textBox.Text);
                        }
                    }
                }
            }

            foreach (KeyValuePair<int, string> item3 in sortedDictionary)
            {
                list.Add(item3.Value);
            }

            return list;
        }

        /// <summary>
        /// Does the same top-to-bottom reading, applied to text boxes placed directly in gBox
        /// rather than inside a child group box. Two such boxes at the same Y make Add throw.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<string> GetGroupboxTextBoxList2(GroupBox gBox, Button button)
        {
            List<string> list = new List<string>();
            SortedDictionary<int, string> sortedDictionary = new SortedDictionary<int, string>();
            foreach (Control item in gBox.Controls)
            {
                if (item is TextBox)
                {
                    TextBox textBox = item as TextBox;
                    sortedDictionary.Add(textBox.Location.Y, textBox.Text);
                }
            }

            foreach (KeyValuePair<int, string> item2 in sortedDictionary)
            {
                list.Add(item2.Value);
            }

            return list;
        }

        /// <summary>
        /// Returns the topmost text box among gBox's direct children whose Text is exactly empty,
        /// or null when every one has text. Whitespace counts as text. Empty boxes must not share a
        /// Y position, or Add throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public TextBox GetTextNullTextBox2(GroupBox gBox)
        {
            SortedDictionary<int, TextBox> sortedDictionary = new SortedDictionary<int, TextBox>();
            foreach (Control item in gBox.Controls)
            {
                if (item is TextBox)
                {
                    TextBox textBox = item as TextBox;
                    if (textBox.Text == "")
                    {
                        sortedDictionary.Add(textBox.Location.Y, textBox);
                    }
                }
            }

            // The first entry holds the smallest Y, which is the highest box on screen, so the
            // loop returns on its first pass.
            foreach (KeyValuePair<int, TextBox> item2 in sortedDictionary)
            {
                return item2.Value;
            }

            return null;
        }

        /// <summary>
        /// Runs the same topmost-empty search as GetTextNullTextBox2, but over the text boxes of
        /// any child group box that directly contains the button. Returns null when none of them is
        /// empty or when no group holds the button.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public TextBox GetTextNullTextBox(GroupBox gBox, Button button)
        {
            SortedDictionary<int, TextBox> sortedDictionary = new SortedDictionary<int, TextBox>();
            foreach (Control item in gBox.Controls)
            {
                if (item is GroupBox && (item as GroupBox).Controls.Contains(button))
                {
                    foreach (Control item2 in (item as GroupBox).Controls)
                    {
                        if (item2 is TextBox)
                        {
                            TextBox textBox = item2 as TextBox;
                            if (textBox.Text == "")
                            {
                                sortedDictionary.Add(textBox.Location.Y, textBox);
                            }
                        }
                    }
                }
            }

            foreach (KeyValuePair<int, TextBox> item3 in sortedDictionary)
            {
                return item3.Value;
            }

            return null;
        }

        /// <summary>
        /// Maps a style to a single family name, or an empty string for styles with no case, such
        /// as Empty. The strings are returned as written: some end in .rfa, some have no extension
        /// and match names from GetFittingNames, and the SlantingTeeRound entry starts with a
        /// folder segment.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetFittingName(ConnectDuctStyle connStyle)
        {
            string result = "";
            switch (connStyle)
            {
                case ConnectDuctStyle.TShapeTee:
                    result = "HY_标准_三通_圆形_T形.rfa";
                    break;
                case ConnectDuctStyle.RoundAngleTee:
                    result = "HY_斜接_三通_圆接圆_圆角.rfa";
                    break;
                case ConnectDuctStyle.RightAngleTee:
                    result = "HY_标准_三通_方形_圆角.rfa";
                    break;
                case ConnectDuctStyle.IntubationTee:
                    result = "HY_斜接_方接方_直角插管.rfa";
                    break;
                case ConnectDuctStyle.YShapeTee:
                    result = "HY_斜接_三通_圆形_Y形.rfa";
                    break;
                case ConnectDuctStyle.CommonTee:
                    result = "HY_斜接_三通_直接圆_共用三通.rfa";
                    break;
                case ConnectDuctStyle.DiversionElbow:
                    result = "HY_Standard_SmoothElbow_圆形_括号接法兰";
                    break;
                case ConnectDuctStyle.SilencingElbow:
                    result = "HY_Standard_ShrimpElbow_圆形";
                    break;
                case ConnectDuctStyle.ArcElbow:
                    result = "HY_体育场馆_736_柔性弯头_圆形_法兰口";
                    break;
                case ConnectDuctStyle.RoundAngleCross:
                    result = "HY_斜接_四通_圆接圆_圆角.rfa";
                    break;
                case ConnectDuctStyle.RightAngleCross:
                    result = "HY_标准_四通_方形_直角.rfa";
                    break;
                case ConnectDuctStyle.IntubationCross:
                    result = "HY_斜接_方接方_直角插管_四通.rfa";
                    break;
                case ConnectDuctStyle.Side:
                    result = "HY_体育场馆_1462_排风口_方形";
                    break;
                case ConnectDuctStyle.Variable:
                    result = "HY_体育场馆_665_变径管_方圆";
                    break;
                case ConnectDuctStyle.BackForth:
                    result = "HY_体育场馆_736_柔性弯头_圆形_法兰口";
                    break;
                case ConnectDuctStyle.CircleSquare:
                    result = "HY_Bevel_RectangleTeeJunction_圆接圆_尾法兰头";
                    break;
                case ConnectDuctStyle.RightAngleTeeRound:
                    result = "HY_斜接_三通_圆叉_直角.rfa";
                    break;
                case ConnectDuctStyle.SlantingTeeRound:
                    result = "连接件/HY_斜接_圆形_三通_斜角.rfa";
                    break;
                case ConnectDuctStyle.CommonTeeRound:
                    result = "HY_斜接_三通_方接圆_共用三通.rfa";
                    break;
                case ConnectDuctStyle.ArcElbowRound:
                    result = "HY_体育场馆_736_柔性弯头_圆形_法兰口";
                    break;
                case ConnectDuctStyle.ShrimpElbowRound:
                    result = "HY_Standard_ShrimpElbow_圆形";
                    break;
                case ConnectDuctStyle.RoundAngleCorssRound:
                    result = "HY_斜接_四通_圆形_圆角.rfa";
                    break;
                case ConnectDuctStyle.IntubationCrossRound:
                    result = "HY_斜接_圆形_四通_插管.rfa";
                    break;
                case ConnectDuctStyle.SlantingCrossRound:
                    result = "HY_斜接_圆形_四通_斜角.rfa";
                    break;
                case ConnectDuctStyle.SideRound:
                    result = "HY_按钮风口_1704_排风口_圆形";
                    break;
                case ConnectDuctStyle.VariableRound:
                    result = "HY_体育场馆_676_变径管_圆圆";
                    break;
                case ConnectDuctStyle.BackForthRound:
                    result = "HY_体育场馆_736_柔性弯头_圆形_法兰口";
                    break;
                case ConnectDuctStyle.PlugIn:
                    result = "HY_标准_侧面_插入连接_底部.rfa";
                    break;
                case ConnectDuctStyle.PlugInRound:
                    result = "HY_标准_侧面_插入连接_顶部.rfa";
                    break;
            }

            return result;
        }
    }
}
