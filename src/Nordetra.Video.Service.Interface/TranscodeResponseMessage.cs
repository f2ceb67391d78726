using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Nordetra.Video.Service.Interface
{
    public class TranscodeResponseMessage
    {
        private static HttpClient _client = new HttpClient();

        public TranscodeResponseMessage(Guid jobId, TranscodeStatus status, string error, OutputFormat? format, string outputFile, string outputUrl = null)
        {
            JobId = jobId;
            Status = status;
            Error = error;
            Format = format;
            OutputFile = outputFile;
            OutputUrl = outputUrl;
        }

        public Guid JobId { get; set; }
        public TranscodeStatus Status { get; set; }
        public string Error { get; set; }
        public OutputFormat? Format { get; set; }
        public string OutputFile { get; set; }
        public string OutputUrl { get; set; }

        public void SendResponse(string url)
        {
            StringContent content = new StringContent(JsonSerializer.Serialize(this), Encoding.UTF8, "application/json");
            _client.PostAsync(url, content).GetAwaiter().GetResult().EnsureSuccessStatusCode();
        }
    }
}
