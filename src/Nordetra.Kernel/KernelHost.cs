using System;
using System.Collections.Generic;

namespace Nordetra.Kernel
{
    public class KernelHost
    {
        private List<KernelProcess> _processes = new List<KernelProcess>();

        public event EventHandler Crashed;

        public List<KernelProcess> Processes { get { return _processes; } }

        public void Start()
        {
            foreach (KernelProcess process in _processes)
                process.Start();
        }

        public void Stop()
        {
            foreach (KernelProcess process in _processes)
                process.Stop();
        }

        public void Crash()
        {
            Stop();

            EventHandler handler = Crashed;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
