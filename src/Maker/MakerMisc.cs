// More of the maker's constants, messages, resources and settings, written from their callers.
// Further maker library types (constants, messages, resources, settings) in the namespaces the call sites require.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.Revit.DB;

namespace WelviVio.Revit
{
    public static class StringConstDefine
    {
        public static string MSG_PARA_INVALID => null;
        public static string MSG_NOT_ALONG_VERTICALV_DUCT => null;
        public static string MSG_POINT_NOT_ON_DUCT => null;
        public static string MSG_CONNTWO_SAMEPOSITION => null;
        public static string LBL_NEW_TEE => null;
        public static string LBL_NEW_LateralTEE => null;
        public static string LBL_NEW_VERTICALTEE => null;
        public static string LBL_NEW_YTEE => null;
        public static string LBL_NEW_YTEETOP => null;
        public static string LBL_NEW_YTEEBOTTOM => null;
    }
    public static class FamilyConstDefine
    {
        public static string GENERIC_ORT_DUCTACC => null;
        public static string ROUND_FACE_DUCTACC => null;
    }
    public static class XDictionaryHelper
    {
        public static string GetMessageByResContext(string key, string languageName) => null;
    }
    public static class OnBankData
    {
        public static string LanguageName => null;
    }
    public static class HYMessageBox
    {
        public static string 汇总消息_程序错误 => null;
        public static DialogResult Show(string text) => DialogResult.OK;
        public static DialogResult Show(string text, MessageBoxButtons buttons) => DialogResult.OK;
    }
    public static class AssistFunc
    {
        public static double mmToFeet(double mm) => 0;
    }
}
namespace WelviVio.Manuscript
{
    public static class ParamId
    {
        public static string D_N_P1 => null; public static string D_N_P2 => null; public static string D_N_P3 => null; public static string D_N_P4 => null;
        public static string H_W_P1 => null; public static string H_W_P2 => null; public static string H_W_P3 => null; public static string H_W_P4 => null;
        public static string ANGLE_N_P1 => null; public static string ANGLE_N_P2 => null; public static string ANGLE_N_P3 => null;
        public static string ANGLE_N_P4 => null; public static string ANGLE_N_P5 => null; public static string ANGLE_N_P6 => null;
        public static string H_INTE_JUNCTION_P1 => null; public static string H_INTE_JUNCTION_P2 => null; public static string H_INTE_JUNCTION_P3 => null;
        public static string H_INTE_JUNCTION_P4 => null; public static string H_INTE_JUNCTION_P5 => null;
        public static string DUCT_SLOPE_P1 => null;
    }
    public static class StringConst
    {
        public static string HYTranAngle2 => null;
        public static string HYTranAngle3 => null;
        public static string HYTranCrossFailed => null;
    }
}
namespace WelviVio.ConnectionJudgmentPro
{
    public static class ConnLang
    {
        public static string ChadiansiSimpInd => null;
        public static string weiT94QcRBrc => null;
        public static string TD85CHBRwGinb => null;
        public static string ParhoyTongD => null;
        public static string BCmuWwnSi5K => null;
    }
    public static class HYLangShare
    {
        public static string QuanGuahuCvenInd => null;
    }
    public static class ConnFilePath
    {
        public static string RVT => null;
    }
}
namespace WelviVio.DataManage.DB
{
    public static class HYConnectDataManage
    {
        public static string GetServerPath() => null;
    }
}
namespace WelviVio.Revit.HYPublicClass
{
    public static class GeneralFunction
    {
        public static class ScriptsHelper
        {
            public static string GetScript(int id) => null;
        }
    }
}
namespace WelviVio.Revit.HVAC
{
    public static class AngleFittingOption
    {
        public static string Teename_HT => null;
        public static string Teename_90DegElbow => null;
    }
}
namespace WelviVio.Revit.HVAC.ResourceReader
{
    public static class ResourcesReader
    {
        public static string ReadNameOfFamilyFile(ResourceType type) => null;
        public static string ReadMessage(WelviVio.Revit.ExceptionExtension.MessageType type) => null;
    }
    public enum ResourceType { EF_RECT_ELBOW, EF_RECT_TRANSITION }
    public enum ElementType { ELBOW, TRANSITION }
}
namespace WelviVio.Revit.ExceptionExtension
{
    public enum MessageType { COMM_IS_NULL, COMM_NOT_FOUND_OR_LOAD, COMM_NOT_LOAD, MISSING_PARAM }
    public static class MessageTypeExtension
    {
        public static string ToDescription(this MessageType type, object[] args) => null;
    }
}
namespace WelviVio.LIB
{
    public static class NumbericTools
    {
        public static double mmToFeet(double mm) => 0;
    }
}
namespace WelviVio.Revit.HYBIMLogic.Connection.Unified
{
    public static class ConnectDuct
    {
        public static string CO_DD_End_Home => null;
        public static string CO_DD_FingerPlate => null;
        public static string CO_File_Suffix_rfa => null;
    }
    public static class ConnectCommon
    {
        public static string HvacurpFamilys => null;
    }
}
