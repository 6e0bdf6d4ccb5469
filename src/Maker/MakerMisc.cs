// More of the maker's constants, messages, resources and settings, written from their callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Autodesk.Revit.DB;

namespace WelviVio.Revit
{
    /// <summary>
    /// User-facing message and label texts; each property is expression-bodied, so every read
    /// returns the same literal and none can be reassigned.
    /// </summary>
    public static class StringConstDefine
    {
        /// <summary>
        /// Error texts for joining terminals and ducts: invalid parameter, terminal not along the
        /// vertical duct, joint point not on the duct, and two terminals at one position.
        /// </summary>
        public static string MSG_PARA_INVALID => "参数无效！";
        public static string MSG_NOT_ALONG_VERTICALV_DUCT => "末端不在立风管方向上！";
        public static string MSG_POINT_NOT_ON_DUCT => "连接点不在风管上！";
        public static string MSG_CONNTWO_SAMEPOSITION => "两个末端位置相同！";
        // Tee names offered for a round (first three) or rectangular (last three) duct.
        public static string LBL_NEW_TEE => "三通";
        public static string LBL_NEW_LateralTEE => "斜三通";
        public static string LBL_NEW_VERTICALTEE => "垂直三通";
        public static string LBL_NEW_YTEE => "Y型三通";
        public static string LBL_NEW_YTEETOP => "Y型三通(上)";
        public static string LBL_NEW_YTEEBOTTOM => "Y型三通(下)";
    }
    /// <summary>
    /// Duct accessory family names, the first for rectangular ducts and the second for round ones.
    /// </summary>
    public static class FamilyConstDefine
    {
        public static string GENERIC_ORT_DUCTACC => "矩形风管附件";
        public static string ROUND_FACE_DUCTACC => "圆形风管附件";
    }
    /// <summary>Messages of the resource keys the project uses; an unknown key gives the key.</summary>
    public static class XDictionaryHelper
    {
        /// <summary>
        /// Keyed by the full resource path and read only through GetMessageByResContext, which
        /// never changes the table.
        /// </summary>
        private static readonly Dictionary<string, string> Messages = new Dictionary<string, string>
        {
            { "Helper.IDefines.HvacDuctConnect.NewCrossFitting_01", "风管与四通的连接件形状不一致！" },
            { "Helper.IDefines.HvacDuctConnect.NewCrossFitting_02", "四通连接件不存在或已被占用！" },
            { "Helper.IDefines.HvacDuctConnect.NewCrossFitting_05", "四通族设置失败！" },
            { "Helper.IDefines.HvacDuctConnect.NewCrossFitting_06", "风管没有交点！" },
            { "Helper.IDefines.HvacDuctConnect.NewCrossFitting_07", "第一组风管的另一侧风管不存在！" },
            { "Helper.IDefines.HvacDuctConnect.NewCrossFitting_08", "第二组风管的另一侧风管不存在！" },
            { "Helper.IDefines.Pipe.NothingGetFormLine", "无法从风管中心线得到交点！" },
            { "Helper.IDefines.Pipe.IsConnected", "风管连接件已被占用！" },
            { "Helper.IDefines.String.Combine", "组合" },
            { "Helper.IDefines.String.ConnNumLack", "风管数量不足！" },
        };

        // The texts are Chinese only, so the language name does not change them.
        public static string GetMessageByResContext(string key, string languageName)
        {
            string text;
            // The null check keeps TryGetValue from throwing on a null key, so null comes back as
            // null. A known key such as "Helper.IDefines.String.Combine" gives "组合". An unknown
            // key such as "Helper.X" comes back unchanged, so a missing entry shows its key
            // instead of failing.
            return key != null && Messages.TryGetValue(key, out text) ? text : key;
        }
    }
    public static class OnBankData
    {
        /// <summary>
        /// Name of the current UI culture, for example "zh-CN", or an empty string under the
        /// invariant culture.
        /// </summary>
        public static string LanguageName => CultureInfo.CurrentUICulture.Name;
    }
    public static class HYMessageBox
    {
        public static string 汇总消息_程序错误 => "程序错误！";
        /// <summary>
        /// Shows the framework message box with no caption and an OK button.
        /// </summary>
        public static DialogResult Show(string text) => System.Windows.Forms.MessageBox.Show(text);
        /// <summary>
        /// Shows the chosen buttons with an empty caption; the returned DialogResult tells which
        /// button was pressed.
        /// </summary>
        public static DialogResult Show(string text, MessageBoxButtons buttons) => System.Windows.Forms.MessageBox.Show(text, "", buttons);
    }
    public static class AssistFunc
    {
        /// <summary>
        /// Converts millimetres to feet, the host's internal length unit, at 304.8 mm per foot: 500
        /// mm gives about 1.6404 ft.
        /// </summary>
        public static double mmToFeet(double mm) => mm / 304.8;
    }
}
namespace WelviVio.Manuscript
{
    /// <summary>Fitting parameter names: per-port diameter, height, angle, junction height, length.</summary>
    public static class ParamId
    {
        /// <summary>
        /// Port numbers follow the fitting's parameter names: 1 to 4 for diameters and heights, 1
        /// to 6 for angles, and 1 to 5 for junction heights.
        /// </summary>
        public static string D_N_P1 => "直径1"; public static string D_N_P2 => "直径2"; public static string D_N_P3 => "直径3"; public static string D_N_P4 => "直径4";
        public static string H_W_P1 => "高度1"; public static string H_W_P2 => "高度2"; public static string H_W_P3 => "高度3"; public static string H_W_P4 => "高度4";
        public static string ANGLE_N_P1 => "角度1"; public static string ANGLE_N_P2 => "角度2"; public static string ANGLE_N_P3 => "角度3";
        public static string ANGLE_N_P4 => "角度4"; public static string ANGLE_N_P5 => "角度5"; public static string ANGLE_N_P6 => "角度6";
        public static string H_INTE_JUNCTION_P1 => "接口高度1"; public static string H_INTE_JUNCTION_P2 => "接口高度2"; public static string H_INTE_JUNCTION_P3 => "接口高度3";
        public static string H_INTE_JUNCTION_P4 => "接口高度4"; public static string H_INTE_JUNCTION_P5 => "接口高度5";
        public static string DUCT_SLOPE_P1 => "长度";
    }
    /// <summary>
    /// Texts shown when a fitting port's angle cannot be adjusted, so only a right-angle joint is
    /// possible, or when a cross cannot be created.
    /// </summary>
    public static class StringConst
    {
        public static string HYTranAngle2 => "管件端口2角度不可调，只能直角连接！";
        public static string HYTranAngle3 => "管件端口3角度不可调，只能直角连接！";
        public static string HYTranCrossFailed => "创建四通失败！";
    }
}
namespace WelviVio.ConnectionJudgmentPro
{
    // The connection texts are hidden behind these names and their data is not in the project:
    // each gives an opaque text made from its name alone.
    public static class ConnLang
    {
        /// <summary>
        /// nameof gives the member's own identifier, so this returns "ConnLang.ChadiansiSimpInd";
        /// the other four follow the same pattern.
        /// </summary>
        public static string ChadiansiSimpInd => "ConnLang." + nameof(ChadiansiSimpInd);
        public static string weiT94QcRBrc => "ConnLang." + nameof(weiT94QcRBrc);
        public static string TD85CHBRwGinb => "ConnLang." + nameof(TD85CHBRwGinb);
        public static string ParhoyTongD => "ConnLang." + nameof(ParhoyTongD);
        public static string BCmuWwnSi5K => "ConnLang." + nameof(BCmuWwnSi5K);
    }
    public static class HYLangShare
    {
        /// <summary>
        /// Returns "HYLangShare.QuanGuahuCvenInd", built the same way as the ConnLang texts.
        /// </summary>
        public static string QuanGuahuCvenInd => "HYLangShare." + nameof(QuanGuahuCvenInd);
    }
    public static class ConnFilePath
    {
        /// <summary>
        /// Returns the family file extension, whatever the member name suggests.
        /// </summary>
        public static string RVT => ".rfa";
    }
}
namespace WelviVio.DataManage.DB
{
    /// <summary>
    /// The result joins FamilyLocation, the version "2021" and "连接件", then appends a trailing
    /// separator. Path.Combine adds a separator only where a part does not already end with one.
    /// </summary>
    public static class HYConnectDataManage
    {
        // Folder of the connection families, ending with a separator (callers append the file name).
        public static string GetServerPath() =>
            Path.Combine(WelviVio.LIB.Product.FamilyLocation, WelviVio.Revit.RevitVersion.Version, "连接件") + Path.DirectorySeparatorChar;
    }
}
namespace WelviVio.Revit.HYPublicClass
{
    public static class GeneralFunction
    {
        /// <summary>
        /// The maker's script table; like the string table its data is not in the project, so an
        /// id gives a fixed opaque text made from the id alone.
        /// </summary>
        public static class ScriptsHelper
        {
            /// <summary>
            /// For id 7 the result is "S7"; a negative id keeps its sign, as in "S-3".
            /// </summary>
            public static string GetScript(int id) => "S" + id;
        }
    }
}
namespace WelviVio.Revit.HVAC
{
    public static class AngleFittingOption
    {
        public static string Teename_HT => "HT型三通：半圆弧";
        public static string Teename_90DegElbow => "90度弯头";
    }
}
namespace WelviVio.Revit.HVAC.ResourceReader
{
    public static class ResourcesReader
    {
        /// <summary>
        /// Both current enum values have a case. Any other value, such as one cast from an integer,
        /// falls through to the empty string.
        /// </summary>
        public static string ReadNameOfFamilyFile(ResourceType type)
        {
            switch (type)
            {
                case ResourceType.EF_RECT_ELBOW:
                    return "矩形弯头";
                case ResourceType.EF_RECT_TRANSITION:
                    return "HY_体育场馆_665_变径管_方圆";
            }
            return "";
        }

        /// <summary>
        /// Passes null arguments, so ToDescription fills {0} with an empty string:
        /// COMM_NOT_FOUND_OR_LOAD gives "未找到或无法加载族！" and COMM_IS_NULL gives "".
        /// </summary>
        public static string ReadMessage(WelviVio.Revit.ExceptionExtension.MessageType type) => WelviVio.Revit.ExceptionExtension.MessageTypeExtension.ToDescription(type, null);
    }
    public enum ResourceType { EF_RECT_ELBOW, EF_RECT_TRANSITION }
    public enum ElementType { ELBOW, TRANSITION }
}
namespace WelviVio.Revit.ExceptionExtension
{
    public enum MessageType { COMM_IS_NULL, COMM_NOT_FOUND_OR_LOAD, COMM_NOT_LOAD, MISSING_PARAM }
    public static class MessageTypeExtension
    {
        // Message of the type with {0} filled from the first argument (an element type by its name).
        public static string ToDescription(this MessageType type, object[] args)
        {
            string format;
            // Only the first three values have their own case; MISSING_PARAM and any undefined
            // value take the default format.
            switch (type)
            {
                case MessageType.COMM_IS_NULL:
                    format = "{0}";
                    break;
                case MessageType.COMM_NOT_FOUND_OR_LOAD:
                    format = "未找到或无法加载{0}族！";
                    break;
                case MessageType.COMM_NOT_LOAD:
                    format = "族加载失败！";
                    break;
                default:
                    format = "缺少参数：{0}";
                    break;
            }
            // Only the first argument is used. Null or empty args give "", so a format with {0}
            // still has a value to fill it.
            object arg = args != null && args.Length > 0 ? args[0] : "";
            // A boxed ElementType becomes its display name: ELBOW gives "弯头" and any other value
            // gives "变径管". So COMM_NOT_FOUND_OR_LOAD with ElementType.ELBOW yields "未找到或无法加载弯头族！".
            if (arg is WelviVio.Revit.HVAC.ResourceReader.ElementType)
            {
                arg = (WelviVio.Revit.HVAC.ResourceReader.ElementType)arg == WelviVio.Revit.HVAC.ResourceReader.ElementType.ELBOW ? "弯头" : "变径管";
            }
            // COMM_NOT_LOAD has no placeholder, so its argument is ignored. Other arguments go in
            // through their ToString: a missing parameter "直径1" gives "缺少参数：直径1".
            return string.Format(format, arg);
        }
    }
}
namespace WelviVio.LIB
{
    public static class NumbericTools
    {
        /// <summary>
        /// Same conversion as AssistFunc.mmToFeet: 304.8 mm gives exactly 1 ft.
        /// </summary>
        public static double mmToFeet(double mm) => mm / 304.8;
    }
}
namespace WelviVio.Revit.HYBIMLogic.Connection.Unified
{
    public static class ConnectDuct
    {
        // Take-off family names; the family file is the name plus CO_File_Suffix_rfa.
        public static string CO_DD_End_Home => "风管端部接头";
        public static string CO_DD_FingerPlate => "风管插板接头";
        /// <summary>
        /// Appended to a take-off family name to form its file name, for example "风管插板接头.rfa".
        /// </summary>
        public static string CO_File_Suffix_rfa => ".rfa";
    }
    public static class ConnectCommon
    {
        public static string HvacurpFamilys => "暖通族";
    }
}
