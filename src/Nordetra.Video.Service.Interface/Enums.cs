using System.Text.Json.Serialization;

namespace Nordetra.Video.Service.Interface
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum TranscodeStatus
    {
        Success,
        LastFormat,
        Error,
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum OutputFormat
    {
        Thumb,
        SD,
        HD,
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum TranscodingEngine
    {
        FFmpeg,
    }
}
