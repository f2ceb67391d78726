using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using RabbitMQ.Client;
using Xunit;

namespace Nordetra.Video.Kernel.Tests
{
    // Needs the local RabbitMQ broker (guest/guest) and ffmpeg on PATH; .ci/run starts and installs them.
    [Collection("broker")]
    public class KernelTests : IDisposable
    {
        private const string QueueName = "Nordetra.Video.Service:TranscodeRequest";

        private string _directory = Directory.CreateTempSubdirectory().FullName;
        private string _clip = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mov");
        private BlockingCollection<JsonElement> _responses = new BlockingCollection<JsonElement>();
        private HttpListener _listener;
        private string _url;
        private VideoKernel _kernel;

        private class Config : IVideoKernelConfig
        {
            public string QueueConnectionString { get; set; }
            public string VideoEncodingWorkingDirectory { get; set; }
        }

        [Fact]
        public void HostThatDoesNotResolveCrashesTheKernel()
        {
            ManualResetEvent crashed = new ManualResetEvent(false);
            startKernel("amqp://guest:guest@nohost.invalid/", delegate { crashed.Set(); });

            Assert.True(crashed.WaitOne(TimeSpan.FromSeconds(30)));
        }

        [Fact]
        public void MissingWorkingDirectoryFailsTheConstructor()
        {
            Config config = new Config();
            config.QueueConnectionString = "amqp://guest:guest@localhost/";
            config.VideoEncodingWorkingDirectory = Path.Combine(_directory, "missing");

            Assert.Throws<DirectoryNotFoundException>(() => new VideoKernel(config));
        }

        [Fact]
        public void StartedKernelConsumesTheQueueUntilStopped()
        {
            using (IConnection connection = new ConnectionFactory().CreateConnection())
            using (IModel channel = connection.CreateModel())
            {
                Func<uint, bool> consumersAre = delegate(uint count)
                {
                    Thread.Sleep(50);
                    return channel.QueueDeclare(QueueName, true, false, false, null).ConsumerCount == count;
                };

                startKernel("amqp://guest:guest@localhost/", null);
                Assert.True(SpinWait.SpinUntil(() => consumersAre(1), 20000));

                _kernel.Stop();
                Assert.True(SpinWait.SpinUntil(() => consumersAre(0), 20000));
            }
        }

        [Fact]
        public void TranscodeRequestPostsThumbnailAndEachFormat()
        {
            run("ffmpeg", "-loglevel error -f lavfi -i testsrc=duration=2:size=320x240:rate=25 -f lavfi -i sine=duration=2 -shortest " + _clip);
            serve();
            Guid jobId = Guid.NewGuid();
            publish(new { JobId = jobId, InputUrl = _url + "clip.mov", ResponseUrl = _url + "responses", Formats = new string[] { "SD", "HD" }, CreateThumbnail = true });

            string[] expected = { "Thumb,Success,mjpeg,240", "SD,Success,h264,480", "HD,LastFormat,h264,720" };
            foreach (string format in expected)
            {
                JsonElement response = nextResponse();
                string outputFile = response.GetProperty("OutputFile").GetString();
                Assert.Equal(jobId, response.GetProperty("JobId").GetGuid());
                Assert.Equal(_directory, Path.GetDirectoryName(outputFile));
                Assert.Equal(format, string.Format("{0},{1},{2}", response.GetProperty("Format").GetString(), response.GetProperty("Status").GetString(),
                    run("ffprobe", "-v error -select_streams v:0 -show_entries stream=codec_name,height -of csv=p=0 " + outputFile)));
            }

            // an input served without a Content-Disposition header is transcoded too
            publish(new { JobId = jobId, InputUrl = _url + "clip", ResponseUrl = _url + "responses", Formats = new string[] { "SD" } });
            Assert.Equal("LastFormat", nextResponse().GetProperty("Status").GetString());

            // the four outputs stay, the downloaded inputs are deleted
            Assert.True(SpinWait.SpinUntil(() => Directory.GetFiles(_directory).Length == 4, 10000));
        }

        [Fact]
        public void FailedDownloadPostsAnErrorResponse()
        {
            serve();
            publish("not json");
            publish(new { JobId = Guid.NewGuid(), InputUrl = _url + "missing.mov", ResponseUrl = _url + "responses", Formats = new string[] { "SD" } });

            JsonElement response = nextResponse();
            Assert.Equal("Error", response.GetProperty("Status").GetString());
            Assert.Contains("(404) Not Found", response.GetProperty("Error").GetString());
        }

        public void Dispose()
        {
            if (_kernel != null)
                _kernel.Stop();
            if (_listener != null)
                _listener.Close();
            Directory.Delete(_directory, true);
            File.Delete(_clip);
        }

        private void startKernel(string queueUrl, EventHandler crashed)
        {
            Config config = new Config();
            config.QueueConnectionString = queueUrl;
            config.VideoEncodingWorkingDirectory = _directory;
            _kernel = new VideoKernel(config);
            _kernel.Crashed += crashed;
            _kernel.Start();
        }

        private void serve()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            _url = string.Format("http://127.0.0.1:{0}/", ((IPEndPoint)free.LocalEndpoint).Port);
            free.Stop();

            _listener = new HttpListener();
            _listener.Prefixes.Add(_url);
            _listener.Start();
            Task.Run(delegate
            {
                while (_listener.IsListening)
                    answer(_listener.GetContext());
            });

            startKernel("amqp://guest:guest@localhost/", null);
        }

        private void answer(HttpListenerContext context)
        {
            if (context.Request.HttpMethod == "POST")
            {
                using (StreamReader reader = new StreamReader(context.Request.InputStream))
                    _responses.Add(JsonDocument.Parse(reader.ReadToEnd()).RootElement);
            }
            else if (context.Request.Url.AbsolutePath.StartsWith("/clip"))
            {
                if (context.Request.Url.AbsolutePath == "/clip.mov")
                    context.Response.AddHeader("Content-Disposition", "attachment; filename=\"clip.mov\"");
                byte[] clip = File.ReadAllBytes(_clip);
                context.Response.OutputStream.Write(clip, 0, clip.Length);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }

        private void publish(object request)
        {
            string body = request as string ?? JsonSerializer.Serialize(request);
            using (IConnection connection = new ConnectionFactory().CreateConnection())
            using (IModel channel = connection.CreateModel())
                channel.BasicPublish("", QueueName, null, Encoding.UTF8.GetBytes(body));
        }

        private JsonElement nextResponse()
        {
            JsonElement response;
            Assert.True(_responses.TryTake(out response, TimeSpan.FromSeconds(60)));
            return response;
        }

        private static string run(string file, string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(file, arguments);
            startInfo.RedirectStandardOutput = true;
            using (Process process = Process.Start(startInfo))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output.Trim();
            }
        }
    }
}
