namespace WelviVio.HVAC
{
    /// <summary>
    /// 风管弯头分类
    /// </summary>
    public enum ConnSelectStyle
    {
        /// <summary>
        /// 弯头
        /// </summary>
        Elbow = 0,
        /// <summary>
        /// 侧三通
        /// </summary>
        Lateral,
        /// <summary>
        /// 三通
        /// </summary>
        Tee,
        /// <summary>
        /// 四通
        /// </summary>
        Cross,
        /// <summary>
        /// 变径
        /// </summary>
        Reduce,
        
        /// <summary>
        /// Values are implicit and follow on from Elbow = 0, so Round is 5, Back is 6 and Empty is
        /// 7. Inserting or reordering members changes any value that was stored or compared as a
        /// number.
        /// </summary>
        Round,
        Back,
        Empty

    }
    /// <summary>
    /// 风管弯头类型
    /// </summary>
    public enum ConnectDuctStyle
    {
        /// <summary>
        /// T形三通
        /// </summary>
        TShapeTee,
        /// <summary>
        /// 直管接弯管
        /// </summary>
        RoundAngleTee,
        /// <summary>
        /// 直管接变径弯管
        /// </summary>
        RReduceAngleTee,
        /// <summary>
        /// 直角三通
        /// </summary>
        RightAngleTee,
        /// <summary>
        /// 裤管三通
        /// </summary>
        IntubationTee,
        /// <summary>
        /// Y形三通
        /// </summary>
        YShapeTee,
        /// <summary>
        /// 异径三通
        /// </summary>
        CommonTee,
        /// <summary>
        /// 分流弯头
        /// </summary>
        DiversionElbow,
        /// <summary>
        /// 消音弯头
        /// </summary>
        SilencingElbow,
        /// <summary>
        /// 圆弧形弯头
        /// </summary>
        ArcElbow,
        /// <summary>
        /// 直管接弯管四通
        /// </summary>
        RoundAngleCross,
        /// <summary>
        /// 直管接变径弯管四通
        /// </summary>
        RReduceAngleCross,
        /// <summary>
        /// 直角四通
        /// </summary>
        RightAngleCross,
        /// <summary>
        /// 裤管四通
        /// </summary>
        IntubationCross,
        /// <summary>
        /// Every value in this enum is implicit and starts at 0, so Side is 14. Add new members
        /// only at the end to keep the existing numbers.
        /// </summary>
        Side,
        Variable,
        BackForth,
        CircleSquare,
        RightAngleTeeRound,
        SlantingTeeRound,
        CommonTeeRound,
        ArcElbowRound,
        ShrimpElbowRound,
        RoundAngleCorssRound,
        IntubationCrossRound,
        SlantingCrossRound,
        SideRound,
        VariableRound, 
        BackForthRound,
        /// <summary>
        /// Empty is 29 here and is not the last member. PlugIn (30) and PlugInRound (31) come after
        /// it, so code must not treat Empty as an upper bound or a count.
        /// </summary>
        Empty,
        PlugIn,
        PlugInRound
    }
}
