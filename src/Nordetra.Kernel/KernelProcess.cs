using System;

namespace Nordetra.Kernel
{
    public abstract class KernelProcess
    {
        public event EventHandler Crashed;

        public void Start()
        {
            OnStart();
        }

        public void Stop()
        {
            OnStop();
        }

        public void Crash()
        {
            OnCrashing();
            OnCrashed();
        }

        protected virtual void OnStart()
        {
        }

        protected abstract void OnStop();

        protected abstract void OnCrashing();

        protected virtual void OnCrashed()
        {
            EventHandler handler = Crashed;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
