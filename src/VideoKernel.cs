/*
 * Hosts a single VideoProcess built from the given config, and crashes the whole kernel host when
 * that process raises Crashed.
 */
using System;

using Nordetra.Kernel;

namespace Nordetra.Video.Kernel
{
    public class VideoKernel : KernelHost
    {
        public VideoKernel(IVideoKernelConfig config)
            : base()
        {
            VideoProcess worker = new VideoProcess(config);
            worker.Crashed += this.process_Crashed;
            Processes.Add(worker);
        }

        private void process_Crashed(object sender, EventArgs e)
        {
            Crash();
        }
    }
}
