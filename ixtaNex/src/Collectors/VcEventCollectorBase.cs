/*
 * Base class for event collectors, each bound to one target and a front end. The constructor
 * registers the instance as a shutdown listener, so building any subclass subscribes it.
 * Subclasses supply start and shutdown. Disposing the object just calls the subclass's shutdown.
 * The host name is read from the target on every access.
 */
using System;
using ixtaNex.Utils;
using ixtaNex.Listeners;
using ixtaNex.FrontEnds;
using ixtaNex;

namespace ixtaNex.Collectors
{
    public abstract class VcEventCollectorBase : ShutdownListener, IDisposable
    {
        private const string TID = "VCEVT";

        protected FrontEnds.BaseFE _frontEndList;
        protected Target _target;
        private string _targetType = "unknown";

        public abstract void start();
        public abstract void shutdown();

        public static VcEventCollectorBase factory(Target t, FrontEnds.BaseFE frontEnd)
        {
            // This always throws, so instances come only from subclass constructors.
            throw new ArgumentException("not implemented yet");
        }
        public VcEventCollectorBase(Target t, FrontEnds.BaseFE frontEndList)
        {
            this._target = t;
            this._frontEndList = frontEndList;
            // Registration runs inside the base constructor, before the subclass constructor body
            // has run.
            Notify.addShutdownListener("VcEventCollector", this, 1);
        }

        public string Hostname { get { return this._target.hostname; } }

        public void setTargetType(string targetType)
        {
            this._targetType = targetType;
        }

        public string getTargetType()
        {
            return this._targetType;
        }

        void IDisposable.Dispose()
        {
            this.shutdown();
        }
    }
}
