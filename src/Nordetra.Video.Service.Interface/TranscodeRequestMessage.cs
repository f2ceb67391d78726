using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Nordetra.Video.Service.Interface
{
    public class TranscodeRequestMessage
    {
        public Guid JobId { get; set; }
        public string InputUrl { get; set; }
        public string ResponseUrl { get; set; }
        public List<OutputFormat> Formats { get; set; }
        public bool CreateThumbnail { get; set; }
        public TranscodingEngine TranscodingEngine { get; set; }
        public bool EnableGPUEncoding { get; set; }

        public static TranscodeRequestMessage FromByteArray(byte[] data)
        {
            return JsonSerializer.Deserialize<TranscodeRequestMessage>(data);
        }

        public override string ToString()
        {
            return JsonSerializer.Serialize(this);
        }
    }
}
