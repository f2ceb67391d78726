/*
 * Supplies the queue connection string and video encoding working directory.
 */
namespace Nordetra.Video.Kernel
{
    public interface IVideoKernelConfig
    {
        string QueueConnectionString{get;}
        string VideoEncodingWorkingDirectory{get;}
    }
}
