/*
 * Records push-to-talk microphone audio to a temporary 16 kHz mono WAV file and sends it to a
 * speech-to-text HTTP API, reporting outcomes through a queue. Start opens the device and the
 * writer, and Stop stores the request settings and asks the device to stop. The device's stopped
 * event then closes the file and starts the upload on a background task. The gate lock guards
 * device, writer and file state shared between caller and audio threads, while busy blocks a new
 * recording until the upload finishes.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;

namespace BriraRen.K9Sentinel
{
    /// <summary>
    /// Successes pass a null error and failures pass a null text; a successful transcript may be
    /// empty but is never null.
    /// </summary>
    internal sealed class VoiceResult
    {
        internal readonly string Text;
        internal readonly string Error;

        internal VoiceResult(string text, string error)
        {
            Text = text;
            Error = error;
        }
    }

    internal sealed class VoiceRecorder : IDisposable
    {
        /// <summary>
        /// Filled from audio and task threads and drained by the caller; it carries both
        /// transcripts and error messages.
        /// </summary>
        internal readonly ConcurrentQueue<VoiceResult> Results = new ConcurrentQueue<VoiceResult>();
        private readonly object gate = new object();
        /// <summary>
        /// One client is reused for every upload, and a request that takes over 25 seconds fails
        /// and is reported as a transcription failure.
        /// </summary>
        private readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
        private WaveInEvent input; private WaveFileWriter writer; private string pendingFile;
        private DateTime started; private volatile bool busy; private bool stopping;
        /// <summary>
        /// Holds the latest RMS level scaled by 10000 as an int, so it can be read and written
        /// atomically through Volatile.
        /// </summary>
        private int rmsTenThousand;
        /// <summary>
        /// Captured by Stop and read by OnStopped, which runs only after the device has actually
        /// stopped.
        /// </summary>
        private string sendKey, sendModel, sendLanguage, sendPrompt;
        internal float InputLevel { get { return Volatile.Read(ref rmsTenThousand) / 10000f; } }

        private void UpdateMeter(byte[] pcm, int byteCount)
        {
            // Computes RMS over a subsample: the loop advances eight bytes, so it reads one sample
            // in four. E.g. samples all equal to 16384 give an rms of 0.5, stored as 5000 and read
            // back by InputLevel as 0.5.
            long square = 0; int frames = 0;
            // 16-bit mono PCM: every two bytes form one signed sample.
            for (int i = 0; i + 1 < byteCount; i += 8)
            {
                // Little-endian: the low byte comes first and the high byte is shifted up; the
                // cast to short restores the sign.
                short sample = (short)(pcm[i] | (pcm[i + 1] << 8));
                square += (long)sample * sample; frames++;
            }
            if (frames == 0) return;
            double rms = Math.Sqrt((double)square / frames) / 32768d;
            Volatile.Write(ref rmsTenThousand, (int)Math.Max(0, Math.Min(10000, Math.Round(rms * 10000d))));
        }
        /// <summary>
        /// False once Stop has begun, even though the device stays open until OnStopped runs.
        /// </summary>
        internal bool Recording { get { lock (gate) { return input != null && !stopping; } } }
        internal bool Busy { get { return busy; } }
        internal double Duration { get { lock (gate) { return (DateTime.UtcNow - started).TotalSeconds; } } }

        internal bool Start()
        {
            lock (gate)
            {
                // Refuses while a device is open or a previous clip is still uploading.
                if (input != null || busy) return false;
                stopping = false; Volatile.Write(ref rmsTenThousand, 0);
                try
                {
                    // A unique temp file per recording; it is deleted after the upload or on any
                    // failure.
                    pendingFile = Path.Combine(Path.GetTempPath(), "k9sentinel_" + Guid.NewGuid().ToString("N") + ".wav");
                    writer = new WaveFileWriter(pendingFile, new WaveFormat(16000, 16, 1));
                    // Writer and device share one format, so raw buffers go into the file
                    // unchanged.
                    input = new WaveInEvent { WaveFormat = new WaveFormat(16000, 16, 1), BufferMilliseconds = 100, NumberOfBuffers = 3 };
                    // Runs on the audio thread; the writer null check drops buffers that arrive
                    // after OnStopped or Dispose has closed the file.
                    input.DataAvailable += delegate(object sender, WaveInEventArgs e)
                    { lock (gate) { if (writer != null) { writer.Write(e.Buffer, 0, e.BytesRecorded); UpdateMeter(e.Buffer, e.BytesRecorded); } } };
                    input.RecordingStopped += OnStopped;
                    // started is set just before capture begins and feeds both Duration and the
                    // short-clip check.
                    started = DateTime.UtcNow; input.StartRecording(); return true;
                }
                catch (Exception ex)
                {
                    // Releases whatever was created and removes the temp file, leaving the
                    // recorder ready for another Start.
                    if (input != null) { input.Dispose(); input = null; }
                    if (writer != null) { writer.Dispose(); writer = null; }
                    SafeDelete(pendingFile); Results.Enqueue(new VoiceResult(null, "Microphone error: " + ex.Message)); return false;
                }
            }
        }

        internal void Stop(string apiKey, string model, string language, string prompt)
        {
            lock (gate)
            {
                // Ignored when no device is open or a stop is already under way, so repeated key
                // releases send only one request.
                if (input == null || stopping) return;
                stopping = true; Volatile.Write(ref rmsTenThousand, 0);
                sendKey = apiKey; sendModel = model; sendLanguage = language; sendPrompt = prompt;
                // StopRecording only requests the stop; the file is finalised later in OnStopped.
                try { input.StopRecording(); }
                catch (Exception ex) { Results.Enqueue(new VoiceResult(null, "Recording stop failed: " + ex.Message)); }
            }
        }

        private void OnStopped(object sender, StoppedEventArgs e)
        {
            string path, key, model, language, prompt; double duration;
            lock (gate)
            {
                // Copies everything the upload needs while holding the lock, then releases the
                // device and writer, so the upload works only from these local values.
                path = pendingFile; key = sendKey; model = sendModel; language = sendLanguage; prompt = sendPrompt;
                duration = (DateTime.UtcNow - started).TotalSeconds;
                if (writer != null) { writer.Dispose(); writer = null; }
                if (input != null) { input.Dispose(); input = null; }
                // busy is set in the same lock that clears input, so Start never sees an idle
                // recorder between the stop and the upload.
                pendingFile = null; busy = true; stopping = false; Volatile.Write(ref rmsTenThousand, 0);
            }
            if (e.Exception != null) { Results.Enqueue(new VoiceResult(null, "Audio error: " + e.Exception.Message)); SafeDelete(path); busy = false; return; }
            // Clips shorter than a quarter second are discarded without contacting the API.
            if (duration < 0.25) { Results.Enqueue(new VoiceResult(null, "Hold the key while speaking.")); SafeDelete(path); busy = false; return; }
            // The upload runs off the audio thread, and the finally block deletes the file and
            // clears busy whatever the outcome.
            Task.Run(async delegate
            {
                try { Results.Enqueue(new VoiceResult(await Transcribe(path, key, model, language, prompt).ConfigureAwait(false), null)); }
                catch (Exception ex) { Results.Enqueue(new VoiceResult(null, "Transcription failed: " + ex.Message)); }
                finally { SafeDelete(path); busy = false; }
            });
        }

        private async Task<string> Transcribe(string path, string apiKey, string model, string language, string prompt)
        {
            // A missing key throws inside the task and reaches Results as a transcription failure.
            if (string.IsNullOrWhiteSpace(apiKey)) throw new InvalidOperationException("Add GroqAPIKey to K9Sentinel.ini or set GROQ_API_KEY.");
            // Adds TLS 1.2 to the process-wide protocol set while keeping the protocols already
            // enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // GROQ_API_URL, when set, points the request at another endpoint of the same API.
            string url = Environment.GetEnvironmentVariable("GROQ_API_URL");
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, string.IsNullOrWhiteSpace(url) ? "https://api.groq.com/openai/v1/audio/transcriptions" : url))
            using (MultipartFormDataContent form = new MultipartFormDataContent())
            using (FileStream file = File.OpenRead(path))
            using (StreamContent fileBody = new StreamContent(file))
            {
                // The form sends the WAV as "file", the model name and response_format json;
                // language and prompt are added only when they are not blank.
                fileBody.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
                form.Add(fileBody, "file", "command.wav");
                form.Add(new StringContent(model), "model");
                form.Add(new StringContent("json"), "response_format");
                if (!string.IsNullOrWhiteSpace(language)) form.Add(new StringContent(language), "language");
                if (!string.IsNullOrWhiteSpace(prompt)) form.Add(new StringContent(prompt), "prompt");
                // The key is trimmed so stray whitespace from the config does not end up in the
                // bearer header.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey.Trim());
                request.Content = form;
                using (HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false))
                {
                    // A non-success status throws with its numeric code, which the task turns into
                    // an error result.
                    if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Groq HTTP " + (int)response.StatusCode + " (check Groq key, rate limits, billing, or connectivity)");
                    using (Stream body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    {
                        DataContractJsonSerializer serializer =
                            new DataContractJsonSerializer(typeof(TranscriptionResponse));
                        // Only the text member is read from the JSON; a missing or null text
                        // yields an empty transcript rather than an error.
                        TranscriptionResponse result = serializer.ReadObject(body) as TranscriptionResponse;
                        return result == null ? "" : (result.Text ?? "");
                    }
                }
            }
        }

        [DataContract]
        private sealed class TranscriptionResponse
        {
            [DataMember(Name = "text")]
            public string Text { get; set; }
        }

        /// <summary>
        /// Swallows every error so that cleanup paths never throw.
        /// </summary>
        private static void SafeDelete(string path) { try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path); } catch { } }
        /// <summary>
        /// Stops and releases the device and writer under the lock and removes any pending file;
        /// the meter is then zeroed and the HTTP client disposed.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                try { if (input != null) { input.StopRecording(); input.Dispose(); input = null; } } catch { }
                try { if (writer != null) { writer.Dispose(); writer = null; } } catch { }
                SafeDelete(pendingFile);
            }
            Volatile.Write(ref rmsTenThousand, 0);
            client.Dispose();
        }
    }
}
