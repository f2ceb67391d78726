namespace Nordetra.Video
{
    public class TranscodeResult
    {
        private string _thumbnailOutputPath;

        public TranscodeResult(string thumbnailOutputPath)
        {
            _thumbnailOutputPath = thumbnailOutputPath;
        }

        public bool HasThumbnail { get { return _thumbnailOutputPath != null; } }
        public string ThumbnailOutputPath { get { return _thumbnailOutputPath; } }
    }
}
