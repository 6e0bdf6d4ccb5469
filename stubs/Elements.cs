// Stand-in for the host program's API (Autodesk.Revit.*): elements, ids, categories, locations, levels, views; not the host.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public ElementId(int id) => IntegerValue = id;
        public ElementId(BuiltInCategory category) => IntegerValue = (int)category;
        public int IntegerValue { get; }
        public static ElementId InvalidElementId => new ElementId(-1);

        public bool Equals(ElementId other) => !(other is null) && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => IntegerValue;
        public int CompareTo(ElementId other) => IntegerValue.CompareTo(other.IntegerValue);
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public override string ToString() => IntegerValue.ToString();
    }

    public partial class Category : APIObject
    {
        internal Category(BuiltInCategory category)
        {
            Id = new ElementId(category);
            Name = NameOf(category);
        }

        public string Name { get; }
        public ElementId Id { get; }

        private static string NameOf(BuiltInCategory c)
        {
            switch (c)
            {
                case BuiltInCategory.OST_DuctCurves: return "Ducts";
                case BuiltInCategory.OST_FlexDuctCurves: return "Flex Ducts";
                case BuiltInCategory.OST_DuctFitting: return "Duct Fittings";
                case BuiltInCategory.OST_DuctAccessory: return "Duct Accessories";
                case BuiltInCategory.OST_DuctTerminal: return "Air Terminals";
                case BuiltInCategory.OST_DuctSystem: return "Duct Systems";
                case BuiltInCategory.OST_MechanicalEquipment: return "Mechanical Equipment";
                case BuiltInCategory.OST_GenericModel: return "Generic Models";
                case BuiltInCategory.OST_Levels: return "Levels";
                case BuiltInCategory.OST_Views: return "Views";
                // Categories not listed get the enum member's name, such as "OST_Walls", instead
                // of the display name Revit gives every category.
                default: return c.ToString();
            }
        }
    }

    public partial class Element : IDisposable
    {
        internal Document doc;
        internal ElementId id;
        internal string uid;
        internal bool deleted;
        internal string name;
        internal Category category;
        internal readonly List<Parameter> parameters = new List<Parameter>();

        internal Element() { }

        public ElementId Id => id;
        public string UniqueId => uid;
        public virtual string Name { get => name; set => name = value; }
        public Document Document => doc;
        public virtual Location Location => null;
        public bool IsValidObject => !deleted;
        public Category Category => category;
        public virtual ElementId LevelId => ElementId.InvalidElementId;
        public virtual ElementId GetTypeId() => ElementId.InvalidElementId;
        public void Dispose() { }

        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            return parameters.FirstOrDefault(p => p.BuiltIn == parameterId && parameterId != BuiltInParameter.INVALID && p.IsAvailable);
        }

        public Parameter LookupParameter(string name)
        {
            return parameters.FirstOrDefault(p => p.Definition.Name == name && p.IsAvailable);
        }

        public ParameterSet Parameters
        {
            get
            {
                ParameterSet set = new ParameterSet();
                set.items.AddRange(GetOrderedParameters());
                return set;
            }
        }

        public IList<Parameter> GetOrderedParameters() => parameters.Where(p => p.IsAvailable).ToList();

        /// <summary>
        /// The base gives an empty GeometryElement whatever the options. Revit returns null for an
        /// element that has no geometry.
        /// </summary>
        public virtual GeometryElement get_Geometry(Options options) => new GeometryElement();

        internal Parameter AddParameter(string name, BuiltInParameter bip, StorageType storage, DisplayUnitType unit, object value)
        {
            Parameter p = new Parameter(this, name, bip, storage, unit);
            p.Store(value);
            parameters.Add(p);
            return p;
        }

        internal Parameter AddParameter(Parameter source)
        {
            Parameter p = AddParameter(source.Definition.Name, source.BuiltIn, source.StorageType, source.DisplayUnitType, source.Value);
            p.readOnly = source.readOnly;
            return p;
        }

        // Geometry edits used by ElementTransformUtils; elements without geometry ignore them.
        internal virtual void TransformBy(Transform t) { }
        internal virtual Element CopyTo(XYZ translation)
        {
            throw new Exceptions.InvalidOperationException("This element cannot be copied.");
        }
        internal virtual IEnumerable<Connector> OwnConnectors => Enumerable.Empty<Connector>();
        internal virtual void Regen() { }
        internal virtual IEnumerable<Element> Dependents => Enumerable.Empty<Element>();
    }

    public partial class HostObject : Element { }

    public partial class Instance : Element
    {
        public virtual Transform GetTransform() => Transform.Identity;
    }

    public partial class ElementType : Element
    {
        public virtual string FamilyName => null;
        public virtual ElementType Duplicate(string name)
        {
            // The base type always throws here, whereas Revit's ElementType.Duplicate copies most
            // element types under the new name.
            throw new Exceptions.InvalidOperationException("This type cannot be duplicated.");
        }

        internal void CheckNewName(string newName)
        {
            if (string.IsNullOrEmpty(newName) || doc.elements.Any(e => e.GetType() == GetType() && e.Name == newName))
            {
                throw new Exceptions.ArgumentException("The name is already in use or empty.");
            }
        }
    }

    public partial class Level : Element
    {
        private Parameter elevation;

        internal Level() { }

        public double Elevation { get => elevation.AsDouble(); set => elevation.Set(value); }

        public static Level Create(Document document, double elevation)
        {
            Level level = new Level { category = new Category(BuiltInCategory.OST_Levels) };
            level.name = "Level " + (document.elements.OfType<Level>().Count() + 1);
            level.elevation = level.AddParameter("Elevation", BuiltInParameter.LEVEL_ELEV, StorageType.Double, DisplayUnitType.DUT_MILLIMETERS, elevation);
            return document.AddElement(level);
        }
    }

    public partial class View : Element
    {
        internal View() { }

        // The first level of the document.
        public Level GenLevel => doc.elements.OfType<Level>().FirstOrDefault();
        /// <summary>
        /// These three directions are fixed to a plan seen from above. In Revit they follow each
        /// view's own orientation, for example in sections and 3D views.
        /// </summary>
        public XYZ RightDirection => XYZ.BasisX;
        public XYZ UpDirection => XYZ.BasisY;
        public XYZ ViewDirection => XYZ.BasisZ;
    }

    public partial class Location : APIObject
    {
        internal Element owner;

        public virtual bool Move(XYZ translation)
        {
            owner.TransformBy(Transform.CreateTranslation(translation));
            return true;
        }

        public virtual bool Rotate(Line axis, double angle)
        {
            owner.TransformBy(Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));
            return true;
        }
    }

    public partial class LocationCurve : Location
    {
        // Returns a copy, like the host; setting moves the element's ends.
        public Curve Curve
        {
            get => ((MEPCurve)owner).line.Clone();
            set => ((MEPCurve)owner).SetCurve(value);
        }
    }

    public partial class LocationPoint : Location
    {
        public XYZ Point
        {
            get => ((FamilyInstance)owner).transform.Origin;
            set => owner.TransformBy(Transform.CreateTranslation(value - Point));
        }

        // Angle of the instance's X axis in the XY plane, 0..2pi.
        public double Rotation
        {
            get
            {
                XYZ x = ((FamilyInstance)owner).transform.BasisX;
                double a = Math.Atan2(x.Y, x.X);
                return a < 0 ? a + 2 * Math.PI : a;
            }
        }
    }
}
