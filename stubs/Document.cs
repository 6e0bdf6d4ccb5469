// Stand-in for the host program's API (Autodesk.Revit.*): the in-memory document, element collectors and
// element transform utilities; not the host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Document : IDisposable
    {
        internal readonly List<Element> elements = new List<Element>();
        private readonly Dictionary<int, Element> byId = new Dictionary<int, Element>();
        private readonly Dictionary<string, Element> byUniqueId = new Dictionary<string, Element>();
        private int nextId = 1;
        private View activeView;
        internal Transaction transaction;   // the open transaction, if any

        public Document()
        {
            Create = new Autodesk.Revit.Creation.Document(this);
        }

        public Autodesk.Revit.Creation.Document Create { get; }
        public string Title { get; set; } = "Project1";
        public bool IsModifiable => transaction != null;
        public void Dispose() { }

        public View ActiveView
        {
            get
            {
                if (activeView == null)
                {
                    // In this stub a missing active view is created on first access, as a plan
                    // view added to the document's elements. In Revit, ActiveView can be null, for
                    // example for a document with no open view.
                    activeView = AddElement(new View { name = "Plan", category = new Category(BuiltInCategory.OST_Views) });
                }
                return activeView;
            }
        }

        internal T AddElement<T>(T element) where T : Element
        {
            element.doc = this;
            element.id = new ElementId(nextId++);
            element.uid = Guid.NewGuid().ToString();
            elements.Add(element);
            byId[element.id.IntegerValue] = element;
            byUniqueId[element.uid] = element;
            return element;
        }

        public Element GetElement(ElementId id)
        {
            return id != null && byId.TryGetValue(id.IntegerValue, out Element e) ? e : null;
        }

        public Element GetElement(string uniqueId)
        {
            return uniqueId != null && byUniqueId.TryGetValue(uniqueId, out Element e) ? e : null;
        }

        // Removes the element and those that depend on it (a family's symbols, a symbol's instances); connectors are disconnected.
        public ICollection<ElementId> Delete(ElementId elementId)
        {
            // Nothing in Delete or Remove checks IsModifiable, so elements are removed whether or
            // not a transaction is open. Revit throws when a document is deleted from outside a
            // transaction.
            Element element = GetElement(elementId);
            if (element == null)
            {
                throw new Exceptions.ArgumentException("The element does not exist in the document.");
            }
            List<ElementId> deleted = new List<ElementId>();
            Remove(element, deleted);
            return deleted;
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            List<ElementId> deleted = new List<ElementId>();
            foreach (ElementId id in elementIds.ToList())
            {
                Element element = GetElement(id);
                if (element != null)
                {
                    Remove(element, deleted);
                }
            }
            return deleted;
        }

        private void Remove(Element element, List<ElementId> deleted)
        {
            foreach (Element dependent in element.Dependents)
            {
                Remove(dependent, deleted);
            }
            foreach (Connector c in element.OwnConnectors)
            {
                foreach (Connector other in c.refs.ToList())
                {
                    c.DisconnectFrom(other);
                }
            }
            element.deleted = true;
            elements.Remove(element);
            byId.Remove(element.id.IntegerValue);
            byUniqueId.Remove(element.uid);
            deleted.Add(element.id);
        }

        public void Regenerate()
        {
            foreach (Element e in elements.ToList())
            {
                e.Regen();
            }
        }

        public bool LoadFamily(string filename) => LoadFamily(filename, out Family unused);

        // False when the file does not exist or a family of that name is already loaded (family is then null).
        public bool LoadFamily(string filename, out Family family)
        {
            family = null;
            filename = LocalPath(filename);
            if (!File.Exists(filename) || FindFamily(filename) != null)
            {
                return false;
            }
            family = Family.Load(this, filename);
            return true;
        }

        // Loads one symbol of a family file; false when the file or symbol does not exist or the symbol is already loaded.
        public bool LoadFamilySymbol(string filename, string name, out FamilySymbol symbol)
        {
            symbol = null;
            filename = LocalPath(filename);
            if (!File.Exists(filename))
            {
                return false;
            }
            Family family = FindFamily(filename);
            if (family == null)
            {
                FamilyDefinition def = FamilyDefinition.Read(filename);
                if (!def.Symbols.Contains(name))
                {
                    return false;
                }
                def.Symbols = new List<string> { name };
                family = AddElement(new Family { definition = def, name = def.Name, path = filename });
            }
            else if (!family.definition.Symbols.Contains(name) || elements.OfType<FamilySymbol>().Any(s => s.family == family && s.Name == name))
            {
                return false;
            }
            symbol = FamilySymbol.Make(family, name);
            return true;
        }

        // The host runs on Windows: accept a backslash as a directory separator here too.
        private static string LocalPath(string filename) => filename?.Replace('\\', Path.DirectorySeparatorChar);

        private Family FindFamily(string filename)
        {
            string name = Path.GetFileNameWithoutExtension(filename);
            return elements.OfType<Family>().FirstOrDefault(f => f.Name == name);
        }
    }

    public abstract partial class ElementFilter
    {
        internal abstract bool Passes(Element e);
        public bool PassesFilter(Element element) => Passes(element);
    }

    // Passes elements of the class or of a class derived from it.
    public partial class ElementClassFilter : ElementFilter
    {
        private readonly Type type;
        public ElementClassFilter(Type type) => this.type = type;
        internal override bool Passes(Element e) => type.IsInstanceOfType(e);
    }

    public partial class ElementCategoryFilter : ElementFilter
    {
        private readonly BuiltInCategory category;
        public ElementCategoryFilter(BuiltInCategory category) => this.category = category;
        internal override bool Passes(Element e) => e.Category != null && e.Category.Id.IntegerValue == (int)category;
    }

    public partial class ElementIsElementTypeFilter : ElementFilter
    {
        private readonly bool inverted;
        public ElementIsElementTypeFilter() { }
        public ElementIsElementTypeFilter(bool inverted) => this.inverted = inverted;
        internal override bool Passes(Element e) => (e is ElementType) != inverted;
    }

    public partial class LogicalOrFilter : ElementFilter
    {
        private readonly ElementFilter a, b;
        public LogicalOrFilter(ElementFilter filter1, ElementFilter filter2)
        {
            a = filter1;
            b = filter2;
        }
        internal override bool Passes(Element e) => a.Passes(e) || b.Passes(e);
    }

    // Like the host, iterating without any filter applied throws.
    public partial class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document doc;
        private readonly List<ElementFilter> filters = new List<ElementFilter>();

        public FilteredElementCollector(Document document) => doc = document;

        public FilteredElementCollector OfClass(Type type) => WherePasses(new ElementClassFilter(type));
        public FilteredElementCollector OfCategory(BuiltInCategory category) => WherePasses(new ElementCategoryFilter(category));
        public FilteredElementCollector WhereElementIsElementType() => WherePasses(new ElementIsElementTypeFilter(false));
        public FilteredElementCollector WhereElementIsNotElementType() => WherePasses(new ElementIsElementTypeFilter(true));

        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            filters.Add(filter);
            return this;
        }

        private List<Element> Results()
        {
            if (filters.Count == 0)
            {
                throw new Exceptions.InvalidOperationException("The collector does not have a filter applied. Extraction or iteration of elements is not permitted without a filter.");
            }
            return doc.elements.Where(e => filters.All(f => f.Passes(e))).ToList();
        }

        public IList<Element> ToElements() => Results();
        public ICollection<ElementId> ToElementIds() => Results().Select(e => e.Id).ToList();
        public Element FirstElement() => Results().FirstOrDefault();
        public int GetElementCount() => Results().Count;
        public IEnumerator<Element> GetEnumerator() => Results().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // Like the host, joints hold when an element moves: the duct ends joined to it follow onto its connectors. A moved
    // duct carries the fittings joined to it along, and the duct ends on their other ports follow (those ducts stretch);
    // its ends joined to a terminal or equipment stay on its connectors (the duct stretches).
    public static partial class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation)
        {
            Element e = Get(document, elementToMove);
            e.TransformBy(Transform.CreateTranslation(translation));
            foreach (Connector c in e.OwnConnectors.ToList())
            {
                foreach (Connector r in c.refs.ToList())
                {
                    if (r.Owner is MEPCurve)
                    {
                        r.Origin = c.Origin;
                    }
                    else if (e is MEPCurve && (r.Owner as FamilyInstance)?.MEPModel is MechanicalFitting)
                    {
                        r.Owner.TransformBy(Transform.CreateTranslation(translation));
                        foreach (Connector f in r.Owner.OwnConnectors.Where(f => f != r))
                        {
                            f.refs.Where(o => o.Owner is MEPCurve).ToList().ForEach(o => o.Origin = f.Origin);
                        }
                    }
                    else if (e is MEPCurve)
                    {
                        c.Origin = r.Origin;
                    }
                }
            }
        }

        public static void MoveElements(Document document, ICollection<ElementId> elementsToMove, XYZ translation)
        {
            foreach (ElementId id in elementsToMove)
            {
                MoveElement(document, id, translation);
            }
        }

        public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle)
        {
            Get(document, elementToRotate).TransformBy(Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));
        }

        public static void RotateElements(Document document, ICollection<ElementId> elementsToRotate, Line axis, double angle)
        {
            foreach (ElementId id in elementsToRotate)
            {
                RotateElement(document, id, axis, angle);
            }
        }

        // The copy is not connected to anything.
        public static ICollection<ElementId> CopyElement(Document document, ElementId elementToCopy, XYZ translation)
        {
            return new List<ElementId> { Get(document, elementToCopy).CopyTo(translation).Id };
        }

        public static ICollection<ElementId> CopyElements(Document document, ICollection<ElementId> elementsToCopy, XYZ translation)
        {
            return elementsToCopy.SelectMany(id => CopyElement(document, id, translation)).ToList();
        }

        // Like the host: makes a mirrored copy about the plane; the original stays.
        public static void MirrorElement(Document document, ElementId elementToMirror, Plane plane)
        {
            Get(document, elementToMirror).CopyTo(XYZ.Zero).TransformBy(Transform.CreateReflection(plane));
        }

        private static Element Get(Document document, ElementId id)
        {
            Element e = document.GetElement(id);
            if (e == null)
            {
                throw new Exceptions.ArgumentException("The element does not exist in the document.");
            }
            return e;
        }
    }

    public static partial class UnitUtils
    {
        public static double ConvertToInternalUnits(double value, DisplayUnitType displayUnit) => value / Factor(displayUnit);
        public static double ConvertFromInternalUnits(double value, DisplayUnitType displayUnit) => value * Factor(displayUnit);

        // Display units per internal unit (feet, radians).
        private static double Factor(DisplayUnitType unit)
        {
            switch (unit)
            {
                case DisplayUnitType.DUT_METERS: return 0.3048;
                case DisplayUnitType.DUT_CENTIMETERS: return 30.48;
                case DisplayUnitType.DUT_MILLIMETERS: return 304.8;
                case DisplayUnitType.DUT_DECIMAL_DEGREES: return 180 / Math.PI;
                // Any unit not listed falls back to a factor of 1 and is treated as feet or
                // radians. Revit converts each display unit by its own factor. For example, 24
                // decimal inches gives 24 here but 2 feet in Revit, while 1000 millimetres gives
                // 1000 / 304.8 ≈ 3.28 feet in both.
                default: return 1;
            }
        }
    }
}
