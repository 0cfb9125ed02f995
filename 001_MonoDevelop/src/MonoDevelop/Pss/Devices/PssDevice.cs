/*
 * Base type for PSS deployment targets. A device must supply an ID, a name, a run operation and a
 * package kind, while upload, log reading, killing apps and removing apps are optional. Each
 * optional feature pairs a flag that defaults to false with a method that throws
 * NotSupportedException. Callers therefore check the flag first, and subclasses override both
 * members together.
 */
using System;
using MonoDevelop.Core;
using MonoDevelop.Core.Execution;

namespace MonoDevelop.Pss.Devices
{
    public abstract class PssDevice
    {
        public abstract string Id { get; }
        public abstract string Name { get; }
        public virtual bool IsOnline {
            get { return true; }
        }

        public abstract IAsyncOperation RunApp (string appName, string package, bool track, IConsole console);

        public abstract PssDevicePackageKind RequiredPackageKind { get; }

        public virtual bool RequiresUpload
        {
            get { return false; }
        }

        public virtual IAsyncOperation Upload(IProgressMonitor monitor, string appName, string package)
        {
            throw new NotSupportedException();
        }

        public virtual bool HasLog
        {
            get { return false; }
        }

        public virtual IAsyncOperation ReadLog (Action<string> writer)
        {
            throw new NotSupportedException ();
        }

        public virtual bool CanKillAllPssApps {
            get { return false; }
        }

        public virtual IAsyncOperation KillAllPssApps ()
        {
            throw new NotSupportedException ();
        }

        public virtual bool CanRemoveNamedApp {
            get { return false; }
        }

        public virtual IAsyncOperation RemoveNamedApp (string appName)
        {
            throw new NotSupportedException ();
        }

        public event EventHandler Removed;

        protected internal virtual void OnRemoved ()
        {
            // Copying the delegate first means a handler removed on another thread between the
            // null check and the call cannot cause a NullReferenceException.
            EventHandler h = Removed;
            if (h != null)
                h (this, EventArgs.Empty);
        }
    }
}
