// Replacement of DevExpress XPO written for this project (see README.md): only what the project's files call.
using System;

namespace DevExpress.Xpo
{
    public class Session : IDisposable
    {
        public Session() { }
        public Session(IDataLayer dataLayer) { }
        public void Dispose() { }
    }

    public class UnitOfWork : Session
    {
        public UnitOfWork() { }
        public UnitOfWork(IDataLayer dataLayer) : base(dataLayer) { }
    }

    public interface IDataLayer : IDisposable { }

    public abstract class XPBaseObject
    {
        protected XPBaseObject(Session session) { Session = session; }
        public Session Session { get; }
        protected XPCollection<T> GetCollection<T>(string propertyName) where T : XPBaseObject => throw new NotImplementedException();
    }

    public abstract class XPLiteObject : XPBaseObject
    {
        protected XPLiteObject(Session session) : base(session) { }
    }

    public class XPCollection<T> : System.Collections.Generic.List<T> where T : XPBaseObject
    {
        public XPCollection(Session session) { }
    }
}
