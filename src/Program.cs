using System;
using System.Threading;

namespace Nordetra.Video.Kernel
{
    class Program : IVideoKernelConfig
    {
        private string[] _args;

        private Program(string[] args)
        {
            _args = args;
        }

        public string QueueConnectionString { get { return _args[0]; } }
        public string VideoEncodingWorkingDirectory { get { return _args[1]; } }

        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: dotnet run --project src -- <queue url> <working directory>");
                return 2;
            }

            VideoKernel kernel;
            try
            {
                kernel = new VideoKernel(new Program(args));
            }
            catch (Exception)
            {
                return 1; // traced as event 701
            }

            bool crashed = false;
            ManualResetEvent finished = new ManualResetEvent(false);
            kernel.Crashed += delegate { crashed = true; finished.Set(); };
            Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e) { e.Cancel = true; finished.Set(); };

            kernel.Start();
            finished.WaitOne();
            kernel.Stop();

            return crashed ? 1 : 0;
        }
    }
}
