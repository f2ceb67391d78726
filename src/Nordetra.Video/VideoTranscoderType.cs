using System;

using Nordetra.Video.Service.Interface;

namespace Nordetra.Video
{
    public enum VideoTranscoderType
    {
        FFmpeg,
    }

    public static class TranscodingEngineExtensions
    {
        public static VideoTranscoderType ToVideoTranscoderType(this TranscodingEngine engine)
        {
            switch (engine)
            {
                case TranscodingEngine.FFmpeg:
                    return VideoTranscoderType.FFmpeg;
                default:
                    throw new NotSupportedException(string.Format("Unknown transcoding engine '{0}'", engine));
            }
        }
    }
}
