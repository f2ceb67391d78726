using System;
using System.Diagnostics;
using System.IO;

using Nordetra.Video.Service.Interface;

namespace Nordetra.Video
{
    public class FFmpegVideoTranscoder
    {
        private bool _enableGPUEncoding;

        public FFmpegVideoTranscoder(bool enableGPUEncoding)
        {
            _enableGPUEncoding = enableGPUEncoding;
        }

        public TranscodeResult Transcode(string inputFile, string outputFile, OutputFormat format, bool createThumbnail)
        {
            string thumbnailFile = createThumbnail ? Path.ChangeExtension(outputFile, ".jpg") : null;

            string arguments = string.Format("-hide_banner -loglevel error -y -i \"{0}\" -vf scale=-2:{1} -c:v {2} -c:a aac \"{3}\"",
                inputFile, getHeight(format), _enableGPUEncoding ? "h264_nvenc" : "libx264", outputFile);
            if (thumbnailFile != null)
                arguments += string.Format(" -frames:v 1 \"{0}\"", thumbnailFile);

            ProcessStartInfo startInfo = new ProcessStartInfo("ffmpeg", arguments);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardError = true;

            using (Process ffmpeg = Process.Start(startInfo))
            {
                string errors = ffmpeg.StandardError.ReadToEnd();
                ffmpeg.WaitForExit();

                if (ffmpeg.ExitCode != 0)
                    throw new Exception(string.Format("ffmpeg exited with code {0}: {1}", ffmpeg.ExitCode, errors));
            }

            return new TranscodeResult(thumbnailFile);
        }

        private static int getHeight(OutputFormat format)
        {
            switch (format)
            {
                case OutputFormat.SD:
                    return 480;
                case OutputFormat.HD:
                    return 720;
                default:
                    throw new ArgumentException(string.Format("No video height for format '{0}'", format));
            }
        }
    }
}
