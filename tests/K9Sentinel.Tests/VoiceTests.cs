/*
 * Runs VoiceRecorder end to end against a local HttpListener that answers at the transcription
 * URL, with microphone input taken from the WAV file named by MICROPHONE_WAV. The constructor
 * finds a free port, starts the listener on a background task and writes a one-second tone. Each
 * test then sets the status and answer the listener returns and checks the VoiceResult that the
 * recorder queues after Stop. The listener keeps the last request's Authorization header and body
 * so tests can inspect what was sent.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BriraRen.K9Sentinel;
using NAudio.Wave;
using Xunit;

namespace K9Sentinel.Tests
{
    /// <summary>
    /// The recorder on the stand-in microphone, posting to a listener that plays the
    /// transcription endpoint.
    /// </summary>
    public class VoiceTests : TestGame
    {
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Serve reads these on every request, so a test sets them before recording to choose the
        /// reply.
        /// </summary>
        private int status = 200;
        private string answer = "{\"text\":\"\"}";
        /// <summary>
        /// Holds the last request as the Authorization header, a newline, then the body.
        /// </summary>
        private string request = "";

        public VoiceTests()
        {
            // Binding to port 0 lets the system pick a free port, and the probe is stopped so the
            // HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(() => Serve());
            // The transcription URL is placed under the listener's prefix so the recorder's
            // uploads arrive in Serve.
            Environment.SetEnvironmentVariable("GROQ_API_URL", "http://127.0.0.1:" + port + "/openai/v1/audio/transcriptions");
            string wav = Path.Combine(Root, "speech.wav");
            // 16000 samples at 16 kHz, 16-bit mono make one second of a sine tone at amplitude
            // 0.4.
            using (var writer = new WaveFileWriter(wav, new WaveFormat(16000, 16, 1)))
                for (int i = 0; i < 16000; i++) writer.WriteSample((float)Math.Sin(i * 0.2) * 0.4f);
            Environment.SetEnvironmentVariable("MICROPHONE_WAV", wav);
        }

        /// <summary>
        /// Handles one request at a time until the listener stops; Close in Dispose makes
        /// GetContext throw HttpListenerException, which ends the loop.
        /// </summary>
        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (HttpListenerException) { return; }
                // ISO-8859-1 maps every byte to one character, so a body carrying raw WAV bytes
                // can be read as text and searched for "RIFF".
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.GetEncoding("iso-8859-1")))
                    request = context.Request.Headers["Authorization"] + "\n" + reader.ReadToEnd();
                byte[] body = Encoding.UTF8.GetBytes(answer);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public override void Dispose()
        {
            // The listener is closed first so Serve leaves its blocking GetContext before the base
            // cleanup runs.
            listener.Close();
            base.Dispose();
        }

        /// <summary>
        /// Holds the key for the given time, stops with the key, model, language and prompt, then
        /// polls Results every 20 ms; results arrive asynchronously, and the test fails if nothing
        /// is queued within 10 seconds.
        /// </summary>
        private static VoiceResult Record(Settings settings, int milliseconds, string key = "test-key")
        {
            using (var recorder = new VoiceRecorder())
            {
                Assert.True(recorder.Start());
                Thread.Sleep(milliseconds);
                recorder.Stop(key, settings.Model, settings.Language, settings.RecognitionPrompt);
                VoiceResult result;
                DateTime deadline = DateTime.UtcNow.AddSeconds(10);
                while (!recorder.Results.TryDequeue(out result)) { Assert.True(DateTime.UtcNow < deadline); Thread.Sleep(20); }
                return result;
            }
        }

        [Fact]
        public void ASpokenDeployIsSentWithThePromptAndSpawnsTheDog()
        {
            Settings settings = LoadSettings();
            answer = "{\"text\":\"Deploy K9.\"}";
            VoiceResult result = Record(settings, 600);
            Assert.Null(result.Error);
            Assert.StartsWith("Bearer test-key\n", request);
            // The body must carry both the WAV data (its RIFF header) and the recognition prompt.
            Assert.Contains("RIFF", request);
            Assert.Contains("Police K9 voice commands for Rex: deploy k9, heel", request);

            // A new controller built from the same settings shows that the transcript "Deploy K9."
            // maps to Spawn and deploys the dog.
            var controller = new K9Controller(settings);
            controller.Command(settings.MatchAction(result.Text));
            Assert.True(controller.Exists);
        }

        [Fact]
        public void ShortHoldsHttpErrorsAndEmptyAnswersComeBackAsResults()
        {
            Settings settings = LoadSettings();
            // A 50 ms hold is reported as an error result asking to hold the key.
            Assert.Equal("Hold the key while speaking.", Record(settings, 50).Error);

            status = 401;
            // A 401 status comes back as an error message that carries the HTTP code.
            Assert.StartsWith("Transcription failed: Groq HTTP 401", Record(settings, 400, "wrong").Error);

            status = 200;
            // A JSON answer with no text field yields empty text and no error.
            answer = "{}";
            VoiceResult empty = Record(settings, 400);
            Assert.Null(empty.Error);
            Assert.Equal("", empty.Text);
        }
    }
}
