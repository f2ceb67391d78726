using System;

namespace Nordetra.Video
{
    public static class VideoTranscoderFactory
    {
        public static FFmpegVideoTranscoder CreateVideoTranscoder(VideoTranscoderType type, bool enableGPUEncoding)
        {
            if (type == VideoTranscoderType.FFmpeg)
                return new FFmpegVideoTranscoder(enableGPUEncoding);

            throw new NotSupportedException(string.Format("Unknown video transcoder type '{0}'", type));
        }
    }
}
