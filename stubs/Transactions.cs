// Stand-in for the host program's API (Autodesk.Revit.*): transactions and command attributes; rolling back
// brings the model back to how it stood at Start, in place (the element objects stay the same); not the host.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Mechanical;

namespace Autodesk.Revit.DB
{
    // Status bookkeeping shared by the three transaction kinds.
    internal class TransactionState
    {
        internal TransactionStatus Status = TransactionStatus.Uninitialized;
        internal bool HasStarted => Status != TransactionStatus.Uninitialized;
        internal bool HasEnded => Status == TransactionStatus.Committed || Status == TransactionStatus.RolledBack;

        internal TransactionStatus Start(bool allowed, string message)
        {
            if (HasStarted || !allowed)
            {
                throw new Exceptions.InvalidOperationException(message);
            }
            return Status = TransactionStatus.Started;
        }

        internal TransactionStatus End(TransactionStatus result, bool allowed = true)
        {
            if (Status != TransactionStatus.Started || !allowed)
            {
                throw new Exceptions.InvalidOperationException("Not started, already ended, or an inner transaction is still open.");
            }
            return Status = result;
        }
    }

    public partial class Transaction : IDisposable
    {
        private readonly Document doc;
        private readonly TransactionState state = new TransactionState();
        private string name;
        private Action undo;

        public Transaction(Document document) => doc = document;
        public Transaction(Document document, string name) : this(document) => this.name = name;

        public string GetName() => name;
        public TransactionStatus GetStatus() => state.Status;
        public bool HasStarted() => state.HasStarted;
        public bool HasEnded() => state.HasEnded;

        public TransactionStatus Start(string transactionName)
        {
            name = transactionName;
            return Start();
        }

        public TransactionStatus Start()
        {
            state.Start(doc.transaction == null, "Starting a new transaction is not permitted. It could be because another transaction already started and has not been completed yet.");
            doc.transaction = this;
            undo = doc.Capture();
            return state.Status;
        }

        public TransactionStatus Commit()
        {
            doc.Regenerate();
            return End(TransactionStatus.Committed);
        }

        public TransactionStatus RollBack()
        {
            TransactionStatus result = End(TransactionStatus.RolledBack);
            undo();
            return result;
        }

        private TransactionStatus End(TransactionStatus result)
        {
            state.End(result);
            doc.transaction = null;
            return result;
        }

        public void Dispose()
        {
            if (state.Status == TransactionStatus.Started)
            {
                RollBack();
            }
        }
    }

    // Needs an open Transaction on its document, like the host.
    public partial class SubTransaction : IDisposable
    {
        private readonly Document doc;
        private readonly TransactionState state = new TransactionState();
        private Action undo;

        public SubTransaction(Document document) => doc = document;

        public TransactionStatus GetStatus() => state.Status;
        public bool HasStarted() => state.HasStarted;
        public bool HasEnded() => state.HasEnded;
        public TransactionStatus Commit() => state.End(TransactionStatus.Committed, doc.transaction != null);

        public TransactionStatus Start()
        {
            state.Start(doc.transaction != null, "The document has no open transaction, or the sub-transaction was already started.");
            undo = doc.Capture();
            return state.Status;
        }

        public TransactionStatus RollBack()
        {
            state.End(TransactionStatus.RolledBack, doc.transaction != null);
            undo();
            return state.Status;
        }

        public void Dispose()
        {
            if (state.Status == TransactionStatus.Started && doc.transaction != null)
            {
                RollBack();
            }
        }
    }

    // Cannot start while a transaction is open; ends only when no transaction is open.
    public partial class TransactionGroup : IDisposable
    {
        private readonly Document doc;
        private readonly TransactionState state = new TransactionState();
        private string name;

        public TransactionGroup(Document document) => doc = document;
        public TransactionGroup(Document document, string name) : this(document) => this.name = name;

        public string GetName() => name;
        public TransactionStatus GetStatus() => state.Status;
        public bool HasStarted() => state.HasStarted;
        public bool HasEnded() => state.HasEnded;
        public TransactionStatus Start() => state.Start(doc.transaction == null, "A transaction group cannot start while a transaction is open.");
        public TransactionStatus Start(string groupName)
        {
            name = groupName;
            return Start();
        }
        public TransactionStatus Commit() => state.End(TransactionStatus.Committed, doc.transaction == null);
        /// <summary>
        /// Ends the group exactly as Commit does here; the host instead merges the group's
        /// committed transactions into a single undo entry.
        /// </summary>
        public TransactionStatus Assimilate() => state.End(TransactionStatus.Committed, doc.transaction == null);
        /// <summary>
        /// Only sets the status in this stub; nothing is undone. The host rolls back every
        /// transaction committed inside the group.
        /// </summary>
        public TransactionStatus RollBack() => state.End(TransactionStatus.RolledBack, doc.transaction == null);

        public void Dispose()
        {
            // Like RollBack, disposing a started group here changes only its status, while the
            // host discards the group's changes.
            if (state.Status == TransactionStatus.Started && doc.transaction == null)
            {
                RollBack();
            }
        }
    }
}

namespace Autodesk.Revit.DB
{
    // Undo of the stand-in: Capture takes the state of the model; the action it returns puts it back in place.
    public partial class Document
    {
        internal Action Capture()
        {
            List<Element> kept = elements.ToList();
            List<Action> states = kept.Select(e => e.Capture()).ToList();
            return () =>
            {
                foreach (Element added in elements.Except(kept))
                {
                    added.deleted = true;
                }
                elements.Clear();
                elements.AddRange(kept);
                byId.Clear();
                byUniqueId.Clear();
                foreach (Element e in kept)
                {
                    byId[e.id.IntegerValue] = e;
                    byUniqueId[e.uid] = e;
                }
                states.ForEach(restore => restore());
            };
        }
    }

    public partial class Element
    {
        internal virtual Action Capture()
        {
            string n = name;
            Category c = category;
            bool d = deleted;
            List<Parameter> ps = parameters.ToList();
            List<Action> values = ps.Select(p => p.Capture()).ToList();
            return () =>
            {
                name = n;
                category = c;
                deleted = d;
                parameters.Clear();
                parameters.AddRange(ps);
                values.ForEach(restore => restore());
            };
        }
    }

    public partial class Parameter
    {
        internal Action Capture()
        {
            double d = dValue;
            int i = iValue;
            string s = sValue;
            ElementId e = eValue;
            bool r = readOnly;
            return () =>
            {
                dValue = d;
                iValue = i;
                sValue = s;
                eValue = e;
                readOnly = r;
            };
        }
    }

    public partial class Connector
    {
        internal Action Capture()
        {
            Transform t = new Transform(cs);
            ConnectorProfileType s = shape;
            double w = width, h = height, r = radius;
            DuctSystemType sys = system;
            List<Connector> partners = refs.ToList();
            return () =>
            {
                cs = new Transform(t);
                shape = s;
                width = w;
                height = h;
                radius = r;
                system = sys;
                refs.Clear();
                refs.AddRange(partners);
            };
        }
    }

    public partial class MEPCurve
    {
        internal override Action Capture()
        {
            Action element = base.Capture();
            Line l = line;
            XYZ u = up, st = startTangent, et = endTangent;
            List<Action> connectors = connectorManager.items.Select(c => c.Capture()).ToList();
            return () =>
            {
                element();
                line = l;
                up = u;
                startTangent = st;
                endTangent = et;
                connectors.ForEach(restore => restore());
            };
        }
    }

    public partial class FamilyInstance
    {
        internal override Action Capture()
        {
            Action element = base.Capture();
            FamilySymbol s = symbol;
            Transform t = new Transform(transform);
            ElementId level = levelId;
            Element host = Host;
            PartType? part = (mepModel as MechanicalFitting)?.PartType;
            List<Connector> items = connectorManager.items.ToList();
            List<Action> connectors = items.Select(c => c.Capture()).ToList();
            return () =>
            {
                element();
                symbol = s;
                transform = new Transform(t);
                levelId = level;
                Host = host;
                if (mepModel is MechanicalFitting mf)
                {
                    mf.PartType = part.Value;
                }
                connectorManager.items.Clear();
                connectorManager.items.AddRange(items);
                connectors.ForEach(restore => restore());
            };
        }
    }

    public partial class FamilySymbol
    {
        internal override Action Capture()
        {
            Action element = base.Capture();
            bool a = active;
            return () =>
            {
                element();
                active = a;
            };
        }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    using Autodesk.Revit.DB;

    public partial class MEPCurveType
    {
        internal override Action Capture()
        {
            Action element = base.Capture();
            ConnectorProfileType s = Shape;
            List<KeyValuePair<RoutingPreferenceRuleGroupType, List<RoutingPreferenceRule>>> groups = routing.groups.Select(g => new KeyValuePair<RoutingPreferenceRuleGroupType, List<RoutingPreferenceRule>>(g.Key, g.Value.ToList())).ToList();
            List<Tuple<RoutingPreferenceRule, ElementId, string>> rules = groups.SelectMany(g => g.Value).Select(r => Tuple.Create(r, r.MEPPartId, r.Description)).ToList();
            return () =>
            {
                element();
                Shape = s;
                routing.groups.Clear();
                groups.ForEach(g => routing.groups[g.Key] = g.Value.ToList());
                rules.ForEach(r =>
                {
                    r.Item1.MEPPartId = r.Item2;
                    r.Item1.Description = r.Item3;
                });
            };
        }
    }
}

namespace Autodesk.Revit.Attributes
{
    using System;

    public enum TransactionMode { Manual = 1, ReadOnly = 2 }
    public enum RegenerationOption { Manual = 1 }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public partial class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) => Mode = mode;
        public TransactionMode Mode { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public partial class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) => Option = option;
        public RegenerationOption Option { get; }
    }
}
