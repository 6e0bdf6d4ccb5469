// Stand-in for the host program's API (Autodesk.Revit.*): parameters; not the host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public partial class Definition : APIObject
    {
        public string Name { get; internal set; }
    }

    public partial class InternalDefinition : Definition
    {
        public BuiltInParameter BuiltInParameter { get; internal set; }
    }

    // A named value on an element. Lengths are stored in feet, angles in radians.
    public partial class Parameter : APIObject
    {
        private double dValue;
        private int iValue;
        private string sValue;
        private ElementId eValue;
        internal bool readOnly;
        internal Func<bool> available;      // null = always present
        internal Func<object> compute;      // computed (read-only) value
        internal Action<Parameter> changed; // owner reacts to Set

        internal Parameter(Element element, string name, BuiltInParameter bip, StorageType storage, DisplayUnitType unit)
        {
            Element = element;
            Definition = new InternalDefinition { Name = name, BuiltInParameter = bip };
            StorageType = storage;
            DisplayUnitType = unit;
        }

        public Element Element { get; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public DisplayUnitType DisplayUnitType { get; }   // removed in Revit 2022
        public override bool IsReadOnly => readOnly || (compute != null && changed == null);
        public bool HasValue => StorageType != StorageType.None && (StorageType != StorageType.String || AsString() != null);
        /// <summary>
        /// Always false in this stub, whatever the parameter; the host returns true for parameters
        /// bound through a shared parameter file.
        /// </summary>
        public bool IsShared => false;
        internal BuiltInParameter BuiltIn => ((InternalDefinition)Definition).BuiltInParameter;
        internal bool IsAvailable => available == null || available();

        public double AsDouble() => StorageType == StorageType.Double ? (compute != null ? (double)compute() : dValue) : 0;
        public int AsInteger() => StorageType == StorageType.Integer ? (compute != null ? (int)compute() : iValue) : 0;
        public string AsString() => StorageType == StorageType.String ? (compute != null ? (string)compute() : sValue) : null;
        public ElementId AsElementId() => StorageType == StorageType.ElementId ? (compute != null ? (ElementId)compute() : eValue ?? ElementId.InvalidElementId) : null;

        /// <summary>
        /// Uses fixed rules here: millimetres rounded to whole numbers, degrees to two decimals,
        /// anything else as the raw number in invariant culture. The host formats by the document's
        /// unit settings.
        /// </summary>
        public string AsValueString()
        {
            switch (StorageType)
            {
                case StorageType.Double:
                    if (DisplayUnitType == DisplayUnitType.DUT_MILLIMETERS)
                    {
                        return Math.Round(AsDouble() * 304.8).ToString(CultureInfo.InvariantCulture);
                    }
                    if (DisplayUnitType == DisplayUnitType.DUT_DECIMAL_DEGREES)
                    {
                        return (AsDouble() * 180 / Math.PI).ToString("0.00", CultureInfo.InvariantCulture) + "°";
                    }
                    return AsDouble().ToString(CultureInfo.InvariantCulture);
                case StorageType.Integer:
                    return AsInteger().ToString(CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    Element e = Element?.Document?.GetElement(AsElementId());
                    return e?.Name;
                default:
                    return AsString();
            }
        }

        public bool Set(double value) => SetValue(StorageType.Double, value);
        public bool Set(int value) => SetValue(StorageType.Integer, value);
        public bool Set(string value) => SetValue(StorageType.String, value);
        public bool Set(ElementId value) => SetValue(StorageType.ElementId, value);

        // False when the storage type differs; the host throws for read-only parameters.
        private bool SetValue(StorageType storage, object value)
        {
            if (IsReadOnly)
            {
                throw new Exceptions.InvalidOperationException("The parameter is read-only.");
            }
            if (StorageType != storage)
            {
                return false;
            }
            Store(value);
            changed?.Invoke(this);
            return true;
        }

        // Stand-in only: writes the value without read-only checks or change callbacks.
        internal void Store(object value)
        {
            switch (StorageType)
            {
                case StorageType.Double: dValue = Convert.ToDouble(value, CultureInfo.InvariantCulture); break;
                case StorageType.Integer: iValue = Convert.ToInt32(value, CultureInfo.InvariantCulture); break;
                case StorageType.String: sValue = value as string; break;
                case StorageType.ElementId: eValue = value as ElementId; break;
            }
        }

        internal object Value
        {
            get
            {
                switch (StorageType)
                {
                    case StorageType.Double: return AsDouble();
                    case StorageType.Integer: return AsInteger();
                    case StorageType.String: return AsString();
                    case StorageType.ElementId: return AsElementId();
                    default: return null;
                }
            }
        }
    }

    public partial class ParameterSet : APIObject, IEnumerable
    {
        internal List<Parameter> items = new List<Parameter>();
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }
}
