/*
 * Runs a worker that takes transcode requests one at a time from a durable RabbitMQ queue. For
 * each request it downloads the input video into the working directory, transcodes it to each
 * requested format and posts one response per output to the request's response URL. OnStart
 * launches the consumer loop as a task and starts an hourly timer that makes the shared
 * DataFileExpirationManager delete expired working files. A lost queue connection makes the
 * consumer reconnect, and a faulted consumer task crashes the process. OnStop and OnCrashing
 * dispose the timer and cancel the consumer through the shared CancellationTokenSource.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

using System.Threading;
using System.Threading.Tasks;

using Nordetra.Data;
using Nordetra.Kernel;

using RabbitMQ.Client;
using RabbitMQ.Client.Events;

using Nordetra.Video.Service.Interface;
using Nordetra.Video;

namespace Nordetra.Video.Kernel
{
    public class VideoProcess : KernelProcess
    {
        private Task _consumerTask;
        /// <summary>
        /// innerConsumer's loop checks this token between dequeues, and OnStop and OnCrashing
        /// cancel it.
        /// </summary>
        private CancellationTokenSource _consumerCancel;

        private RabbitMQUrlBuilder _rabbitMQUrl;
        private String _dataDirectory;

        /// <summary>
        /// The constructor creates this, which registers the files already present. transcode adds
        /// each downloaded and transcoded file, and the timer's clean callback purges expired ones.
        /// </summary>
        private DataFileExpirationManager _dataManager;
        private Timer _cleanupTimer;

        private readonly string _inputQueueName = "Nordetra.Video.Service:TranscodeRequest";

        

        public VideoProcess(IVideoKernelConfig config)
        {
            // Any failure here is traced and rethrown, so construction fails as a whole. Such
            // failures include reading the config, parsing the queue URL and listing the working
            // directory.
            try
            {
                _rabbitMQUrl = new RabbitMQUrlBuilder(config.QueueConnectionString);
                _dataDirectory = config.VideoEncodingWorkingDirectory;
                _dataManager = new DataFileExpirationManager(_dataDirectory);
            }
            catch (Exception ex)
            {
                Diag.Utility.Trace(TraceEventType.Error, (int)Diag.TraceIds.VideoProcessConstructorException,
                    ex, message: "Exception in VideoProcess constructor");

                throw;
            }
        }

        protected override void OnStart()
        {
            // Exceptions are traced and swallowed, so the caller sees OnStart return normally.
            try
            {
                base.OnStart();

                // The timer is created with no schedule. It is only started after the consumer
                // task has been launched.
                _cleanupTimer = new Timer(clean);

                _consumerCancel = new CancellationTokenSource();
                // With the token passed here, the task ends as Canceled only if cancellation comes
                // before it starts. Once consumer is running, it stops by returning, which gives
                // RanToCompletion.
                _consumerTask = Task.Factory.StartNew(consumer, _consumerCancel.Token);
                _consumerTask.ContinueWith(consumerFinished);

                // Fires clean at once, then every 3,600,000 ms (one hour).
                _cleanupTimer.Change(0, (int)TimeSpan.FromHours(1).TotalMilliseconds);
            }
            catch (Exception ex)
            {
                Diag.Utility.Trace(TraceEventType.Error, (int)Diag.TraceIds.VideoProcessStartException, ex, message: "Exception in VideoProcess.OnStart()");
            }
        }

        /// <summary>
        /// Opens a new connection and channel on every call. Any failure, including a missing URL,
        /// is wrapped in a single Exception, which propagates out of consumer and faults the task.
        /// </summary>
        private IModel getRabbitMQChannel(string queueName)
        {
            try
            {
                if (_rabbitMQUrl == null)
                    throw new ArgumentException("No queue connection string specified");

                ConnectionFactory cf = new ConnectionFactory();
                cf.Protocol = Protocols.DefaultProtocol;
                cf.HostName = _rabbitMQUrl.Host;
                // Requests a 10-second heartbeat so the client notices a silent broker connection.
                cf.RequestedHeartbeat = 10;

                if (_rabbitMQUrl.Username != null)
                    cf.UserName = _rabbitMQUrl.Username;
                if (_rabbitMQUrl.Password != null)
                    cf.Password = _rabbitMQUrl.Password;

                IConnection conn = cf.CreateConnection();

                IModel channel = conn.CreateModel();
                // With AutoClose set, the connection closes once its last channel closes, so
                // disposing the channel in innerConsumer also releases the connection.
                conn.AutoClose = true;

                Dictionary<string, object> queueArgs = new Dictionary<string, object>();

                if (_rabbitMQUrl.XHaPolicy == XHaPolicy.All)
                    queueArgs["x-ha-policy"] = "all";

                // Declares the queue as durable, non-exclusive and not auto-deleted. The arguments
                // add x-ha-policy=all only when the URL asks for it.
                channel.QueueDeclare(queueName, true, false, false, queueArgs);

                return channel;
            }
            catch (Exception e)
            {
                throw new Exception("Exception thrown attempting to connect to queue", e);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, so it relies on the manager's lock against concurrent Add
        /// calls from transcode.
        /// </summary>
        private void clean(object state)
        {
            if (_dataManager != null) _dataManager.Clean();
        }

        private void consumer()
        {
            // Calls innerConsumer again after each lost connection, which reopens the channel.
            // innerConsumer returns true only once cancellation is seen, and that ends the task.
            while (!innerConsumer())
            {
            }
        }

        private bool innerConsumer()
        {
            using (IModel channel = getRabbitMQChannel(_inputQueueName))
            {
                QueueingBasicConsumer consumer = new QueueingBasicConsumer(channel);
                channel.BasicQos(0, 1, false); // accept only one message at a time


                // autoAck is false, so each message stays unacknowledged until transcode returns.
                // With a prefetch of 1, the broker sends the next message only after BasicAck.
                channel.BasicConsume(_inputQueueName, false, consumer);

                while (!_consumerCancel.Token.IsCancellationRequested)
                {
                    BasicDeliverEventArgs args;
                    bool dequeueResult = false;

                    try
                    {
                        // A 0 ms timeout makes Dequeue return at once: true with a message, or
                        // false when none is waiting. In the false case the else branch sleeps 1
                        // ms, so the loop polls and checks cancellation often.
                        dequeueResult = consumer.Queue.Dequeue(0, out args);
                    }
                    catch (EndOfStreamException)
                    {
                        Diag.Utility.Trace(TraceEventType.Warning, (int)Diag.TraceIds.VideoProcessLostQueueConnection,
                            message: "Lost connection to queue server. Retrying.");
                        return false;
                    }

                    if (dequeueResult)
                    {
                        // transcode catches its own exceptions and reports them to the requester,
                        // so a failed job is still acknowledged and not redelivered.
                        transcode(channel, args);

                        channel.BasicAck(args.DeliveryTag, false);
                    }
                    else
                    {
                        Thread.Sleep(1);
                    }
                }
            }

            // Reached only after cancellation, and only once the using block has disposed the
            // channel.
            return true;
        }

        private void consumerFinished(Task task)
        {
            // Faulted status, for example after a failed reconnect, crashes the process. Canceled
            // and RanToCompletion are only logged. Any other status is logged and thrown from this
            // continuation.
            if (task.Status == TaskStatus.Faulted)
            {
                string message = "VideoProcess encountered unhandled exception and has terminated";
                Diag.Utility.Trace(TraceEventType.Critical, (int)Diag.TraceIds.VideoProcessUnhandledException,
                    task.Exception, message: message);
                Crash();
            }
            else if (task.Status == TaskStatus.Canceled)
            {
                Diag.Utility.Trace(TraceEventType.Information, (int)Diag.TraceIds.VideoProcessFinished,
                    task.Exception, message: "VideoProcess was cancelled.");
            }
            else if (task.Status == TaskStatus.RanToCompletion)
            {
                Diag.Utility.Trace(TraceEventType.Information, (int)Diag.TraceIds.VideoProcessFinished,
                    task.Exception, message: "VideoProcess terminated without error.");
            }
            else
            {
                string message = string.Format("WorkerProcess encountered unexpected termination state '{0}'", task.Status);
                Diag.Utility.Trace(TraceEventType.Critical, (int)Diag.TraceIds.VideoProcessUnexpectedTerminationState,
                    task.Exception, message: message);
                throw new Exception(message, task.Exception);
            }
        }

        private String getFilename(string extension)
        {
            // The extension must include its dot. For example, ".mp4" gives <working dir>/<new
            // guid>.mp4.
            return Path.Combine(_dataDirectory, string.Format("{0}{1}", Guid.NewGuid().ToString(), extension));
        }

        private string getResponseFilenameExtension(HttpWebResponse response)
        {
            // Matches only the quoted form attachment; filename="clip.mov", which yields ".mov".
            // If the header is missing or unmatched, or the name is blank or has no extension, the
            // method returns an empty string and the file gets no extension.
            Regex reFilename = new Regex(@"attachment; filename=\""(?<filename>[^\""]*)\""");
            Match m = reFilename.Match(response.Headers["content-disposition"] ?? string.Empty);

            if (m.Success)
            {
                string filename = m.Groups["filename"].Value;
                if (!string.IsNullOrWhiteSpace(filename))
                    return Path.GetExtension(filename);
            }

            return string.Empty;
        }

        /// <summary>
        /// Streams the response body in 4 KB chunks to a new GUID-named file and returns its path.
        /// FileMode.CreateNew throws if that path already exists instead of overwriting it. An HTTP
        /// error status makes GetResponse throw WebException, which transcode catches.
        /// </summary>
        private string download(string url)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            {
                string result = getFilename(getResponseFilenameExtension(resp));

                using (Stream respStream = resp.GetResponseStream())
                {
                    using (FileStream fs = new FileStream(result, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        const int BUF_SIZE = 4096;
                        byte[] buf = new byte[BUF_SIZE];
                        int len = 0;
                        while ((len = respStream.Read(buf, 0, buf.Length)) > 0)
                            fs.Write(buf, 0, len);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Decodes the request, creates the transcoder, downloads the input and runs one transcode
        /// per non-thumbnail format. All responses are sent in order only after every format has
        /// succeeded, so a failure during transcoding discards the responses collected so far. Any
        /// exception sends a single Error response when a response URL is known, and is otherwise
        /// only traced.
        /// </summary>
        private void transcode(IModel channel, BasicDeliverEventArgs args)
        {
            List<TranscodeResponseMessage> responses = new List<TranscodeResponseMessage>();
            TranscodeRequestMessage inputMessage = null;

            try
            {
                inputMessage = TranscodeRequestMessage.FromByteArray(args.Body);
				var transcoder = VideoTranscoderFactory.CreateVideoTranscoder(inputMessage.TranscodingEngine.ToVideoTranscoderType(), inputMessage.EnableGPUEncoding);

                string inputFile = download(inputMessage.InputUrl);
                // Registered so that the hourly cleanup removes it if the delete on the success
                // path is never reached.
                _dataManager.Add(inputFile);

                bool createThumb = true;
                foreach (OutputFormat format in inputMessage.Formats)
                {
                    if (format != OutputFormat.Thumb)
                    {

                        string outputFile = getFilename(".mp4");

                        bool doThumb = false;
                        // Only the first non-thumbnail format is asked for a thumbnail, and only
                        // when the request wants one. For example, formats [Thumb, A, B] with
                        // CreateThumbnail set get the thumbnail while A is transcoded; Thumb
                        // entries themselves are skipped.
                        if (createThumb && inputMessage.CreateThumbnail)
                        {
                            createThumb = false;
                            doThumb = true;
                        }

                        Diag.Utility.Trace(TraceEventType.Information, (int)Diag.TraceIds.VideoProcessTranscode,
                                    message: string.Format("Transcoding using transcoder '{0}', input='{1}', output='{2}', format='{3}', thumb='{4}'",
									transcoder.GetType().Name, inputFile, outputFile, format, doThumb));

                        TranscodeResult transcodeResults = transcoder.Transcode(inputFile, outputFile, format, doThumb);

                        // The thumbnail response is queued just before the response of the video
                        // it came with, using the path the transcoder reported.
                        if (transcodeResults.HasThumbnail)
                        {
                            responses.Add(new TranscodeResponseMessage(
                                inputMessage.JobId,
                                TranscodeStatus.Success,
                                null,
                                OutputFormat.Thumb,
                                transcodeResults.ThumbnailOutputPath));
                        }

                        // Output files are not deleted here. They are left for the expiry cleanup.
                        _dataManager.Add(outputFile);

                        responses.Add(new TranscodeResponseMessage(
                            inputMessage.JobId,
                            format == inputMessage.Formats.Last() ? TranscodeStatus.LastFormat : TranscodeStatus.Success,
                            null,
                            format,
                            outputFile));
                    }
                }

                // Forces the last queued response to LastFormat even when the final entry of
                // Formats was Thumb. If no non-thumbnail format was requested, responses is empty
                // and Last() throws InvalidOperationException, which the catch reports as an
                // error.
                responses.Last().Status = TranscodeStatus.LastFormat;

                foreach (TranscodeResponseMessage message in responses)
                    message.SendResponse(inputMessage.ResponseUrl);

                File.Delete(inputFile);
            }
            catch (Exception ex)
            {
                // The error response needs a decoded request with a non-blank response URL. A body
                // that fails to decode leaves inputMessage null, so the error is only traced.
                if (inputMessage != null && !string.IsNullOrWhiteSpace(inputMessage.ResponseUrl))
                {
                    Diag.Utility.Trace(TraceEventType.Error, (int)Diag.TraceIds.VideoProcessTranscodeException,
                        ex, message: string.Format("Exception encountered, sending it along to the requestor.  Request: {0}", inputMessage.ToString()));

                    // Sending is guarded so that a failing response endpoint cannot escape
                    // transcode and end the consumer before the message is acknowledged.
                    try
                    {
                        TranscodeResponseMessage errorMessage = new TranscodeResponseMessage(
                            inputMessage.JobId,
                            TranscodeStatus.Error,
                            ex.ToString(),
                            null,
                            null,
                            null);
                        errorMessage.SendResponse(inputMessage.ResponseUrl);
                    }
                    catch (Exception e)
                    {
                        Diag.Utility.Trace(TraceEventType.Error, (int)Diag.TraceIds.VideoProcessTranscodeException,
                            e, message: string.Format("Exception encountered sending error message to requestor.  Request: {0}", inputMessage.ToString()));
                    }
                }
                else
                {
                    Diag.Utility.Trace(TraceEventType.Error, (int)Diag.TraceIds.VideoProcessTranscodeException,
                        ex, message: string.Format("Exception encountered and no responseUrl to send it to.  Request: {0}", inputMessage != null ? inputMessage.ToString() : "(null)"));
                }
            }
        }

        /// <summary>
        /// Disposes the timer and signals the consumer without waiting. The consumer finishes any
        /// message in progress, sees the token at the top of its loop and returns, and then
        /// consumerFinished logs the result.
        /// </summary>
        protected override void OnStop()
        {
            
            if (_cleanupTimer != null)
                _cleanupTimer.Dispose();

            if (_consumerTask != null && _consumerCancel != null && !_consumerCancel.IsCancellationRequested)
            {
                _consumerCancel.Cancel();
            }
        }

        /// <summary>
        /// Unlike OnStop, this waits for the consumer to exit, but only while the task is Running.
        /// When the crash comes from consumerFinished, the task has already finished, so no wait
        /// happens.
        /// </summary>
        protected override void OnCrashing()
        {
            if (_cleanupTimer != null)
                _cleanupTimer.Dispose();

            if (_consumerTask != null && _consumerCancel != null && _consumerTask.Status == TaskStatus.Running && !_consumerCancel.IsCancellationRequested)
            {
                _consumerCancel.Cancel();
                _consumerTask.Wait();
            }

            Diag.Utility.Trace(TraceEventType.Critical, (int)Diag.TraceIds.VideoProcessCrashed,
                message: "VideoProcess crashed.");
        }

        protected override void OnCrashed()
        {
            base.OnCrashed();
        }
    }
}
