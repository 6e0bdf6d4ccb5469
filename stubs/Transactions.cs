// Stand-in for the host program's API (Autodesk.Revit.*): transactions and command attributes
// (rolling back does not undo the model); not the host.
using System;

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
            return state.Status;
        }

        public TransactionStatus Commit()
        {
            doc.Regenerate();
            return End(TransactionStatus.Committed);
        }

        public TransactionStatus RollBack() => End(TransactionStatus.RolledBack);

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

        public SubTransaction(Document document) => doc = document;

        public TransactionStatus GetStatus() => state.Status;
        public bool HasStarted() => state.HasStarted;
        public bool HasEnded() => state.HasEnded;
        public TransactionStatus Start() => state.Start(doc.transaction != null, "The document has no open transaction, or the sub-transaction was already started.");
        public TransactionStatus Commit() => state.End(TransactionStatus.Committed, doc.transaction != null);
        public TransactionStatus RollBack() => state.End(TransactionStatus.RolledBack, doc.transaction != null);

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
        public TransactionStatus Assimilate() => state.End(TransactionStatus.Committed, doc.transaction == null);
        public TransactionStatus RollBack() => state.End(TransactionStatus.RolledBack, doc.transaction == null);

        public void Dispose()
        {
            if (state.Status == TransactionStatus.Started && doc.transaction == null)
            {
                RollBack();
            }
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
