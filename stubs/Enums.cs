// Stand-in for the host program's API (Autodesk.Revit.*): enumerations; not the host.
namespace Autodesk.Revit.DB
{
    public enum ConnectorProfileType { Invalid = -1, Round = 0, Rectangular = 1, Oval = 2 }
    public enum ConnectorType { Invalid = 0, End = 1, Curve = 2, Physical = 3, Reference = 4, Logical = 128, AnyEnd = 129, NonEnd = 130, BlankEnd = 131 }
    public enum Domain { DomainUndefined = 0, DomainHvac = 1, DomainElectrical = 2, DomainPiping = 3, DomainCableTrayConduit = 4 }
    public enum BuiltInParameter
    {
        INVALID = -1,
        /// <summary>
        /// Members after INVALID are numbered 0, 1, 2 and so on in this stub. The host's built-in
        /// parameter ids are distinct negative numbers, so an integer taken from one of these
        /// members will not match the host's value.
        /// </summary>
        ELEM_TYPE_PARAM, FAMILY_LEVEL_PARAM, INSTANCE_FREE_HOST_OFFSET_PARAM, INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM,
        RBS_CURVE_DIAMETER_PARAM, RBS_CURVE_HEIGHT_PARAM, RBS_CURVE_WIDTH_PARAM, RBS_DUCT_SYSTEM_TYPE_PARAM,
        RBS_PIPE_DIAMETER_PARAM, RBS_START_LEVEL_PARAM,
        RBS_OFFSET_PARAM, RBS_START_OFFSET_PARAM, RBS_END_OFFSET_PARAM, RBS_SYSTEM_CLASSIFICATION_PARAM, RBS_SYSTEM_NAME_PARAM,
        CURVE_ELEM_LENGTH, ALL_MODEL_TYPE_NAME, ALL_MODEL_FAMILY_NAME, SYMBOL_NAME_PARAM, LEVEL_ELEV,
    }
    // Values as in the host (category ids are negative numbers there).
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_DuctCurves = -2008000, OST_DuctFitting = -2008010, OST_DuctTerminal = -2008013, OST_DuctSystem = -2008015,
        OST_DuctAccessory = -2008016, OST_FlexDuctCurves = -2008020, OST_MechanicalEquipment = -2001140,
        OST_GenericModel = -2000151, OST_Levels = -2000240, OST_Views = -2000279,
    }
    public enum DisplayUnitType { DUT_UNDEFINED = -2, DUT_CUSTOM = -1, DUT_METERS = 0, DUT_CENTIMETERS = 1, DUT_MILLIMETERS = 2, DUT_DECIMAL_FEET = 3, DUT_GENERAL = 7, DUT_DECIMAL_DEGREES = 13 }
    public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2, Committed = 3, Pending = 4, Error = 5, Proceed = 6 }
    public enum StorageType { None = 0, Integer = 1, Double = 2, String = 3, ElementId = 4 }
    public enum SetComparisonResult { LeftEmpty = 1, RightEmpty = 2, BothEmpty = 3, Disjoint = 4, Overlap = 8, Subset = 16, Superset = 32, Equal = 64 }
    public enum RoutingPreferenceRuleGroupType
    {
        Undefined = -1, Segments = 0, Elbows = 1, Junctions = 2, Crosses = 3, Transitions = 4, Unions = 5, MechanicalJoints = 6,
        TransitionsRectangularToRound = 7, TransitionsRectangularToOval = 8, TransitionsOvalToRound = 9, Caps = 10,
    }
    public enum PartType
    {
        Undefined = 0, Normal = 1, DuctMounted = 2, Elbow = 5, Tee = 6, Transition = 7, Cross = 8, Cap = 9,
        TapPerpendicular = 10, TapAdjustable = 11, Offset = 12, Union = 13, SpudPerpendicular = 22, SpudAdjustable = 23,
        Damper = 24, Wye = 25, LateralTee = 26, LateralCross = 27, Pants = 28, MultiPort = 29,
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public enum DuctSystemType { UndefinedSystemType = 0, SupplyAir = 1, ReturnAir = 2, ExhaustAir = 3, OtherAir = 4, Fitting = 5, Global = 6 }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural = 0, Beam = 1, Brace = 2, Column = 3, Footing = 4, UnknownFraming = 5 }
}
