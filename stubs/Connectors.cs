// Stand-in for the host program's API (Autodesk.Revit.*): connectors, connector sets and managers; not the host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Mechanical;

namespace Autodesk.Revit.DB
{
    public partial class Connector : APIObject
    {
        internal Element owner;
        internal Transform cs;
        internal ConnectorProfileType shape;
        internal double width, height, radius;
        internal DuctSystemType system;
        internal readonly List<Connector> refs = new List<Connector>();

        internal Connector(Element owner, int id, ConnectorType type)
        {
            this.owner = owner;
            Id = id;
            ConnectorType = type;
        }

        public int Id { get; }
        public ConnectorType ConnectorType { get; }
        /// <summary>
        /// Every connector reports the HVAC domain in this stub, whatever its owner. In the host,
        /// the domain follows the connector, so piping, electrical or cable tray connectors report
        /// their own domain.
        /// </summary>
        public Domain Domain => Domain.DomainHvac;
        public Element Owner => owner;
        public bool IsValidObject => owner.IsValidObject;
        public Transform CoordinateSystem => new Transform(cs);
        public ConnectorProfileType Shape => shape;
        public bool IsConnected => refs.Count > 0;
        public ConnectorManager ConnectorManager => (owner as MEPCurve)?.connectorManager ?? (owner as FamilyInstance)?.connectorManager;

        public DuctSystemType DuctSystemType
        {
            get
            {
                MechanicalSystemType st = (owner as MEPCurve)?.SystemType;
                return st != null ? st.SystemClassification : system;
            }
        }

        public XYZ Origin
        {
            get => cs.Origin;
            set
            {
                if (owner is MEPCurve curve)
                {
                    curve.MoveEnd(this, value);
                }
                else
                {
                    cs.Origin = value;
                }
            }
        }

        /// <summary>
        /// Only the partners joined through ConnectTo appear here. In the host, AllRefs of a
        /// connector in a system also lists logical references, such as a connector of the system
        /// element itself.
        /// </summary>
        public ConnectorSet AllRefs
        {
            get
            {
                ConnectorSet set = new ConnectorSet();
                set.items.AddRange(refs);
                return set;
            }
        }

        // Width/Height are for rectangular and oval connectors, Radius for round ones (the host throws otherwise).
        public double Width
        {
            get { CheckShape(false); return width; }
            set { CheckShape(false); SetSize(BuiltInParameter.RBS_CURVE_WIDTH_PARAM, value, ref width); }
        }

        public double Height
        {
            get { CheckShape(false); return height; }
            set { CheckShape(false); SetSize(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, value, ref height); }
        }

        public double Radius
        {
            get { CheckShape(true); return radius; }
            set { CheckShape(true); SetSize(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, value * 2, ref radius); }
        }

        private void CheckShape(bool round)
        {
            if ((shape == ConnectorProfileType.Round) != round)
            {
                throw new Exceptions.InvalidOperationException(round ? "The connector is not round." : "The connector is not rectangular or oval.");
            }
        }

        // On a duct end the size parameter of the duct is set (both ends follow); elsewhere only this connector changes.
        private void SetSize(BuiltInParameter bip, double paramValue, ref double field)
        {
            if (owner is MEPCurve curve)
            {
                curve.get_Parameter(bip).Set(paramValue);
            }
            else
            {
                field = bip == BuiltInParameter.RBS_CURVE_DIAMETER_PARAM ? paramValue / 2 : paramValue;
            }
        }

        public void ConnectTo(Connector connector)
        {
            if (connector == null)
            {
                throw new Exceptions.ArgumentNullException("connector");
            }
            if (connector == this || connector.owner == owner)
            {
                throw new Exceptions.InvalidOperationException("Cannot connect a connector to itself or to its own element.");
            }
            // Like the host, an end connector takes one partner.
            if (!refs.Contains(connector) && ((ConnectorType == ConnectorType.End && IsConnected) || (connector.ConnectorType == ConnectorType.End && connector.IsConnected)))
            {
                throw new Exceptions.InvalidOperationException("The connector is already connected.");
            }
            // Like the host, a fitting joined to another fitting away from it moves onto it (its duct ends follow).
            if (owner is FamilyInstance fi && fi.MEPModel is MechanicalFitting && connector.owner is FamilyInstance && !Origin.IsAlmostEqualTo(connector.Origin))
            {
                ElementTransformUtils.MoveElement(owner.Document, owner.Id, connector.Origin - Origin);
            }
            if (!refs.Contains(connector))
            {
                refs.Add(connector);
                connector.refs.Add(this);
            }
        }

        public void DisconnectFrom(Connector connector)
        {
            if (connector == null || !refs.Contains(connector))
            {
                throw new Exceptions.InvalidOperationException("The connectors are not connected.");
            }
            refs.Remove(connector);
            connector.refs.Remove(this);
        }

        // Frame at 'origin' with BasisZ = 'bz'; BasisY is 'up' made perpendicular to BasisZ
        // (world Z, then world Y when 'up' is parallel to BasisZ); BasisX = BasisY x BasisZ.
        internal static Transform Frame(XYZ origin, XYZ bz, XYZ up)
        {
            XYZ z = bz.Normalize();
            XYZ y = null;
            foreach (XYZ candidate in new[] { up, XYZ.BasisZ, XYZ.BasisY })
            {
                XYZ v = candidate - z * candidate.DotProduct(z);
                if (v.GetLength() > 1e-6)
                {
                    y = v.Normalize();
                    break;
                }
            }
            return new Transform(origin, y.CrossProduct(z), y, z);
        }
    }

    public partial class ConnectorManager : APIObject
    {
        internal Element owner;
        internal readonly List<Connector> items = new List<Connector>();

        public Element Owner => owner;

        public ConnectorSet Connectors
        {
            get
            {
                ConnectorSet set = new ConnectorSet();
                set.items.AddRange(items);
                return set;
            }
        }

        public ConnectorSet UnusedConnectors
        {
            get
            {
                ConnectorSet set = new ConnectorSet();
                set.items.AddRange(items.Where(c => !c.IsConnected));
                return set;
            }
        }

        public Connector Lookup(int index) => items.FirstOrDefault(c => c.Id == index);
    }

    public partial class ConnectorSet : APIObject, IEnumerable
    {
        internal readonly List<Connector> items = new List<Connector>();

        public ConnectorSet() { }
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public bool Contains(Connector item) => items.Contains(item);
        public bool Insert(Connector item)
        {
            if (items.Contains(item))
            {
                return false;
            }
            items.Add(item);
            return true;
        }
        public void Erase(Connector item) => items.Remove(item);
        public IEnumerator GetEnumerator() => items.GetEnumerator();
        public ConnectorSetIterator ForwardIterator() => new ConnectorSetIterator(items);
    }

    public partial class ConnectorSetIterator : APIObject, IEnumerator
    {
        private readonly List<Connector> items;
        private int index = -1;

        internal ConnectorSetIterator(List<Connector> items) => this.items = items.ToList();

        public object Current => index >= 0 && index < items.Count ? items[index] : null;
        public bool MoveNext() => ++index < items.Count;
        public void Reset() => index = -1;
    }
}
