/*
 * Draws a voice-command panel with an animated bar meter on each raw frame render, and offers an
 * editor for moving and resizing that panel. Methods that change the stage, result or editor
 * layout take stateLock, and Draw copies that state under the same lock before rendering outside
 * it. A result panel hides itself once its display time has passed. A render exception turns
 * drawing off for good and stores the error text, which PollRenderError hands back once. Dispose
 * unhooks the frame handler.
 */
using System;
using System.Drawing;
using System.Threading;
using Rage;

namespace BriraRen.K9Sentinel
{
    /// <summary>
    /// The constructor subscribes Draw to Game.RawFrameRender, so the event keeps this instance
    /// referenced until Dispose removes the handler.
    /// </summary>
    internal sealed class VoiceWaveformUI : IDisposable
    {
        /// <summary>
        /// Hidden draws nothing. Edit is entered through BeginEdit and left through CancelEdit,
        /// FinishEdit, or by turning the UI off in UpdateSettings.
        /// </summary>
        private enum VoiceStage { Hidden, Listening, Processing, Result, Edit }

        /// <summary>
        /// Guards config, stage, result, timing, resolution and editor fields shared between the
        /// public methods and Draw.
        /// </summary>
        private readonly object stateLock = new object();
        private readonly VoiceRecorder recorder;

        private Settings config;
        private VoiceStage stage = VoiceStage.Hidden;
        private string result = "";
        private bool success;
        private DateTime hideAt;
        /// <summary>
        /// Smoothed bar heights as fractions of the maximum, read and written only inside Draw.
        /// Draw indexes up to VoiceUIBarCount, so that setting must stay at or below 64.
        /// </summary>
        private float[] bars = new float[64];
        /// <summary>
        /// Animation clock advanced by frame time in Draw, ten times per second while listening and
        /// four otherwise.
        /// </summary>
        private double phase;
        private DateTime previousFrame = DateTime.UtcNow;
        /// <summary>
        /// Defaults stay in use until UpdateScreenResolution reads a positive size.
        /// </summary>
        private int screenWidth = 1920;
        private int screenHeight = 1080;
        /// <summary>
        /// Set after a render exception and never cleared, so drawing stays off for the rest of
        /// this instance's life.
        /// </summary>
        private bool renderDisabled;
        private bool disposed;
        /// <summary>
        /// Reset request for the bars array, consumed by the next Draw so that only the render path
        /// touches the array.
        /// </summary>
        private bool clearBars;
        private string renderFailure = "";
        /// <summary>
        /// 1 while renderFailure holds text that PollRenderError has not yet collected.
        /// </summary>
        private int pendingRenderFailure;

        // Editor state. Dragging keeps the panel anchored under the cursor
        // until the left mouse button is released.
        private bool editing;
        /// <summary>
        /// Layout captured by BeginEdit so that CancelEdit can restore it.
        /// </summary>
        private float originalX;
        private float originalY;
        private float originalScale;
        private bool dragging;
        /// <summary>
        /// Left-button state from the previous ProcessEditorMouse call, used to detect the moment
        /// of a press.
        /// </summary>
        private bool previousLeftDown;
        /// <summary>
        /// Panel centre minus cursor at the press, so the grabbed point stays under the cursor
        /// while dragging.
        /// </summary>
        private float mouseOffsetX;
        private float mouseOffsetY;
        private float editorMouseX = 0.5f;
        private float editorMouseY = 0.5f;

        internal VoiceWaveformUI(Settings settings, VoiceRecorder voiceRecorder)
        {
            config = settings;
            recorder = voiceRecorder;
            // Reads the resolution before subscribing, so the first frame already uses real
            // dimensions when Game.Resolution reports them.
            UpdateScreenResolution();
            Game.RawFrameRender += Draw;
        }

        internal void UpdateScreenResolution()
        {
            Size size = Game.Resolution;
            // A zero or negative size is ignored and the previous dimensions are kept.
            if (size.Width <= 0 || size.Height <= 0) { return; }
            lock (stateLock)
            {
                screenWidth = size.Width;
                screenHeight = size.Height;
            }
        }

        internal void UpdateSettings(Settings settings)
        {
            lock (stateLock)
            {
                config = settings;
                // Turning the UI off ends any edit without restoring the saved layout and hides
                // the panel at once.
                if (!settings.VoiceUIEnabled)
                {
                    editing = false;
                    stage = VoiceStage.Hidden;
                }
            }
        }

        internal bool IsEditing { get { lock (stateLock) { return editing; } } }

        internal bool BeginEdit()
        {
            lock (stateLock)
            {
                // Returns false when the UI is off or an edit is already open, so a second call
                // cannot overwrite the saved original layout.
                if (!config.VoiceUIEnabled || editing) { return false; }
                originalX = config.VoiceUIPosX;
                originalY = config.VoiceUIPosY;
                originalScale = config.VoiceUIScale;
                editing = true;
                dragging = false;
                previousLeftDown = false;
                editorMouseX = config.VoiceUIPosX;
                editorMouseY = config.VoiceUIPosY;
                stage = VoiceStage.Edit;
                // Draw zeroes the bars on its next frame, so the edit animation starts from rest.
                clearBars = true;
                return true;
            }
        }

        internal void CancelEdit()
        {
            lock (stateLock)
            {
                if (!editing) { return; }
                // Writes the saved values back into the shared Settings object, undoing both moves
                // and resizes.
                config.VoiceUIPosX = originalX;
                config.VoiceUIPosY = originalY;
                config.VoiceUIScale = originalScale;
                editing = false;
                dragging = false;
                stage = VoiceStage.Hidden;
            }
        }

        /// <summary>
        /// Fills in the current layout even when no edit is open; the return value only tells
        /// whether one is.
        /// </summary>
        internal bool TryGetEditorLayout(out float x, out float y, out float scale)
        {
            lock (stateLock)
            {
                x = config.VoiceUIPosX;
                y = config.VoiceUIPosY;
                scale = config.VoiceUIScale;
                return editing;
            }
        }

        // Size changes in small increments, and the panel still stays inside the HUD.
        internal void ResizeEdit(float delta)
        {
            lock (stateLock)
            {
                if (!editing || delta == 0f) { return; }
                float next = config.VoiceUIScale + delta;
                // Clamped to 0.5 to 2 and rounded to two decimals, so repeated steps do not drift.
                // For example, 1.95 + 0.1 = 2.05 becomes 2.
                next = (float)Math.Round(Math.Max(0.5f, Math.Min(2f, next)), 2);
                config.VoiceUIScale = next;
                // Re-clamps the position, because a larger panel needs wider margins to stay on
                // screen.
                SetEditorPositionLocked(config.VoiceUIPosX, config.VoiceUIPosY);
            }
        }

        internal void FinishEdit()
        {
            lock (stateLock)
            {
                // Keeps the edited values already written to config, and unlike CancelEdit it runs
                // even when no edit is open.
                editing = false;
                dragging = false;
                stage = VoiceStage.Hidden;
            }
        }

        private void GetPanelSizeLocked(out float width, out float height)
        {
            // One uniform scale against a 1920x1080 reference, so wide screens do not stretch the
            // panel. At 2560x1080, min(1.333, 1) gives 1.
            float scale = Math.Min(screenWidth / 1920f, screenHeight / 1080f);
            if (scale <= 0f) { scale = 1f; }
            width = config.VoiceUIWidth * scale * config.VoiceUIScale;
            height = config.VoiceUIHeight * scale * config.VoiceUIScale;
        }

        private void SetEditorPositionLocked(float x, float y)
        {
            float width, height;
            GetPanelSizeLocked(out width, out height);
            // Each margin is half the panel plus 8 pixels, as a fraction of the screen. A width of
            // 400 on a 1920-wide screen gives (200 + 8) / 1920 ≈ 0.108, so PosX stays between
            // 0.108 and 0.892. If the panel is too wide for that range, the lower bound wins.
            float marginX = (width * 0.5f + 8f) / Math.Max(1, screenWidth);
            float maxX = 1f - marginX;
            float marginY = (height * 0.5f + 8f) / Math.Max(1, screenHeight);
            float maxY = 1f - marginY;
            config.VoiceUIPosX = Math.Max(marginX, Math.Min(maxX, x));
            config.VoiceUIPosY = Math.Max(marginY, Math.Min(maxY, y));
        }

        // Arrow keys provide pixel-level adjustment and the same clamp as mouse dragging.
        internal void NudgeEdit(float dxPixels, float dyPixels)
        {
            lock (stateLock)
            {
                if (!editing) { return; }
                // Pixels are turned into screen fractions: 10 pixels right on a 1920-wide screen
                // adds about 0.0052 to PosX.
                SetEditorPositionLocked(
                    config.VoiceUIPosX + dxPixels / Math.Max(1, screenWidth),
                    config.VoiceUIPosY + dyPixels / Math.Max(1, screenHeight));
            }
        }

        /// <summary>
        /// Expects cursor coordinates normalized to 0 to 1 and the current left-button state. A
        /// drag can start only on the call where the button changes from up to down.
        /// </summary>
        internal void ProcessEditorMouse(float mouseX, float mouseY, bool leftDown)
        {
            lock (stateLock)
            {
                if (!editing) { return; }
                editorMouseX = Math.Max(0f, Math.Min(1f, mouseX));
                editorMouseY = Math.Max(0f, Math.Min(1f, mouseY));
                float width, height;
                GetPanelSizeLocked(out width, out height);
                float panelX = config.VoiceUIPosX;
                float panelY = config.VoiceUIPosY;
                if (leftDown && !previousLeftDown)
                {
                    // A drag starts only when the press lands inside the panel rectangle centred
                    // on PosX and PosY. A press outside does nothing until the next press.
                    dragging = Math.Abs(editorMouseX - panelX) <= width * 0.5f / screenWidth
                        && Math.Abs(editorMouseY - panelY) <= height * 0.5f / screenHeight;
                    if (dragging)
                    {
                        mouseOffsetX = panelX - editorMouseX;
                        mouseOffsetY = panelY - editorMouseY;
                    }
                }
                // Releasing the button ends the drag, and the next drag needs a new press.
                if (!leftDown) { dragging = false; }
                // The stored offset keeps the grabbed point under the cursor, and
                // SetEditorPositionLocked clamps the result to the screen.
                if (dragging && leftDown) { SetEditorPositionLocked(editorMouseX + mouseOffsetX, editorMouseY + mouseOffsetY); }
                previousLeftDown = leftDown;
            }
        }

        internal void BeginListening()
        {
            // Clears the old result text and sets an unlimited hide time, so the panel stays
            // visible until another stage is set.
            lock (stateLock) { stage = VoiceStage.Listening; result = ""; hideAt = DateTime.MaxValue; clearBars = true; }
        }

        internal void BeginProcessing()
        {
            // Keeps the previous result text, and the unlimited hide time keeps the panel up until
            // a result arrives.
            lock (stateLock) { stage = VoiceStage.Processing; hideAt = DateTime.MaxValue; }
        }

        internal void ShowResult(string message, bool wasRecognized)
        {
            lock (stateLock)
            {
                stage = VoiceStage.Result;
                success = wasRecognized;
                result = message ?? "";
                // The hide time is fixed from the config in effect now; a later settings change
                // does not move it.
                hideAt = DateTime.UtcNow.AddSeconds(config.VoiceUIResultSeconds);
            }
        }

        internal string PollRenderError()
        {
            // Returns the stored exception text on the first call after a failure and null
            // afterwards.
            return Interlocked.Exchange(ref pendingRenderFailure, 0) != 0 ? renderFailure : null;
        }

        private void Draw(object sender, GraphicsEventArgs e)
        {
            // Checked without the lock; once either flag is set, every later frame returns here.
            if (renderDisabled || disposed) { return; }
            Settings style;
            VoiceStage current;
            string message;
            bool recognized;
            DateTime hideTime;
            // These locals shadow the fields, so the rest of Draw works from one consistent
            // snapshot taken under the lock.
            int screenWidth;
            int screenHeight;
            bool resetBars;
            lock (stateLock)
            {
                style = config;
                current = stage;
                message = result;
                recognized = success;
                hideTime = hideAt;
                screenWidth = this.screenWidth;
                screenHeight = this.screenHeight;
                // Reading and clearing the flag together means each reset request is consumed by
                // exactly one frame.
                resetBars = clearBars;
                clearBars = false;
            }
            if (!style.VoiceUIEnabled || current == VoiceStage.Hidden) { return; }
            if (current == VoiceStage.Result && DateTime.UtcNow > hideTime)
            {
                lock (stateLock)
                {
                    // Hides only if the stage and hide time are unchanged since the snapshot, so a
                    // ShowResult or BeginListening that arrived in between is not wiped out.
                    if (stage == VoiceStage.Result && hideAt == hideTime) { stage = VoiceStage.Hidden; }
                }
                return;
            }

            try
            {
                if (resetBars) { Array.Clear(bars, 0, bars.Length); }
                DateTime now = DateTime.UtcNow;
                // Frame time is clamped to 1–80 ms, so a long pause does not make the animation or
                // smoothing jump.
                double delta = Math.Max(0.001, Math.Min(0.08, (now - previousFrame).TotalSeconds));
                previousFrame = now;
                phase += delta * (current == VoiceStage.Listening ? 10.0 : 4.0);
                // Subtracts a small noise floor: an input level of 0.004 or less shows as silence.
                // Outside listening the meter ignores the microphone entirely.
                double inputLevel = current == VoiceStage.Listening
                    ? Math.Max(0.0, recorder.InputLevel - 0.004)
                    : 0.0;
                double level = Math.Min(1.0, inputLevel * style.VoiceUISensitivity);
                // The square root lifts quiet input, so a level of 0.25 shows as 0.5.
                level = Math.Sqrt(level);

                float fitScale = Math.Min(screenWidth / 1920f, screenHeight / 1080f);
                if (fitScale <= 0f) { fitScale = 1f; }
                fitScale *= style.VoiceUIScale;
                float width = style.VoiceUIWidth * fitScale;
                float height = style.VoiceUIHeight * fitScale;
                // Converts the normalized centre into a top-left pixel corner, kept 8 pixels from
                // each edge. For example, PosX 0.5, width 400 and screen width 1920 give 960 - 200
                // = 760.
                float panelX = Math.Max(8f, Math.Min(screenWidth - width - 8f, screenWidth * style.VoiceUIPosX - width * 0.5f));
                float panelY = Math.Max(8f, Math.Min(screenHeight - height - 8f, screenHeight * style.VoiceUIPosY - height * 0.5f));
                Rage.Graphics graphics = e.Graphics;
                Rectangle(graphics, panelX, panelY, width, height,
                    Color.FromArgb(style.VoiceUIBackgroundAlpha, 6, 14, 24));
                // Edit mode adds bright bars above and below the panel to mark it as selected.
                if (current == VoiceStage.Edit)
                {
                    Rectangle(graphics, panelX - 2f * fitScale, panelY - 2f * fitScale, width + 4f * fitScale, 2.2f * fitScale,
                        Color.FromArgb(225, style.VoiceUIColorR, style.VoiceUIColorG, style.VoiceUIColorB));
                    Rectangle(graphics, panelX - 2f * fitScale, panelY + height, width + 4f * fitScale, 2.2f * fitScale,
                        Color.FromArgb(225, style.VoiceUIColorR, style.VoiceUIColorG, style.VoiceUIColorB));
                }
                Rectangle(graphics, panelX, panelY, width, 1.3f * fitScale,
                    Color.FromArgb(100, style.VoiceUIColorR, style.VoiceUIColorG, style.VoiceUIColorB));
                Rectangle(graphics, panelX, panelY + height - fitScale, width, fitScale,
                    Color.FromArgb(50, style.VoiceUIColorR, style.VoiceUIColorG, style.VoiceUIColorB));
                Rectangle(graphics, panelX, panelY, fitScale, height,
                    Color.FromArgb(36, style.VoiceUIColorR, style.VoiceUIColorG, style.VoiceUIColorB));
                Rectangle(graphics, panelX + width - fitScale, panelY, fitScale, height,
                    Color.FromArgb(36, style.VoiceUIColorR, style.VoiceUIColorG, style.VoiceUIColorB));

                float headerSize = 14f * fitScale;
                string status = current == VoiceStage.Listening ? "LIVE MICROPHONE"
                    : current == VoiceStage.Processing ? "PROCESSING COMMAND"
                    : current == VoiceStage.Edit ? "SIZE " + Math.Round(style.VoiceUIScale * 100).ToString("0") + "%"
                    : recognized ? "COMMAND RECEIVED" : "VOICE COMMAND";
                graphics.DrawText("K9 SENTINEL", "Arial", headerSize, new PointF(panelX + 18f * fitScale, panelY + 9f * fitScale),
                    Color.FromArgb(236, 229, 246, 251));
                // Right-aligns the status by estimating 6.7 pixels per character at base scale.
                graphics.DrawText(status, "Arial", 11f * fitScale,
                    new PointF(panelX + width - (status.Length * 6.7f + 15f) * fitScale, panelY + 11f * fitScale),
                    Color.FromArgb(176, style.VoiceUIColorR, style.VoiceUIColorG, style.VoiceUIColorB));

                float centerY = panelY + height * 0.55f;
                float startX = panelX + width * 0.08f;
                float meterWidth = width * 0.84f;
                float maxBarHeight = Math.Max(10f * fitScale, height * 0.36f);
                int barCount = style.VoiceUIBarCount;
                float slot = meterWidth / barCount;
                // Each bar is centred in an equal slot of the meter, and its width stays between
                // 1.25 and 7 scaled pixels.
                float barWidth = Math.Max(1.25f * fitScale, Math.Min(7f * fitScale, slot - style.VoiceUIBarSpacing * fitScale));
                for (int index = 0; index < barCount; index++)
                {
                    // Runs from 0 at the middle bar to about 1 at the ends. With 32 bars, index 0
                    // gives |(0 - 15.5) / 16| ≈ 0.97.
                    double distanceFromCenter = Math.Abs((index - (barCount - 1) * 0.5) / (barCount * 0.5));
                    // Tapers the outer bars, but never below 0.06^0.7 ≈ 0.14, so the end bars
                    // still move.
                    double envelope = Math.Pow(Math.Max(0.06, 1.0 - distanceFromCenter), 0.7);
                    double shimmer = 0.7 + 0.3 * Math.Sin(index * 0.92 + phase * 2.0) * Math.Sin(index * 0.37 - phase);
                    double target;
                    if (current == VoiceStage.Listening)
                    {
                        // While listening, height follows the microphone level, with a 0.08 floor
                        // so the bars never vanish.
                        target = 0.08 + level * envelope * (0.63 + 0.37 * Math.Abs(shimmer));
                    }
                    else if (current == VoiceStage.Processing || current == VoiceStage.Edit)
                    {
                        // Processing and Edit show a gentle travelling wave that does not depend
                        // on input.
                        target = 0.13 + 0.14 * envelope * (0.5 + 0.5 * Math.Sin(phase * 1.8 + index * 0.5));
                    }
                    else
                    {
                        // The result wave is taller for a recognized command than for a failed
                        // one.
                        target = 0.11 + (recognized ? 0.17 : 0.05) * envelope * (0.5 + 0.5 * Math.Sin(phase + index * 0.6));
                    }
                    target = Math.Max(0.04, Math.Min(1.0, target));
                    // Exponential smoothing tied to 60 frames per second: at a delta of 1/60 a bar
                    // moves VoiceUISmoothing of the way to its target, and longer frames move it
                    // further.
                    float smoothing = 1f - (float)Math.Pow(1f - style.VoiceUISmoothing, delta * 60.0);
                    bars[index] += ((float)target - bars[index]) * smoothing;
                    // The 3-pixel minimum keeps every bar visible.
                    float barHeight = Math.Max(3f * fitScale, maxBarHeight * bars[index]);
                    float x = startX + slot * index + (slot - barWidth) * 0.5f;
                    float yTop = centerY - barHeight * 0.5f;
                    Rectangle(graphics, x - 2f * fitScale, yTop - 2f * fitScale, barWidth + 4f * fitScale, barHeight + 4f * fitScale,
                        Color.FromArgb(36, style.VoiceUIColorR, style.VoiceUIColorG, style.VoiceUIColorB));
                    Rectangle(graphics, x, yTop, barWidth, barHeight,
                        Color.FromArgb(225, style.VoiceUIColorR, style.VoiceUIColorG, style.VoiceUIColorB));
                    // Faint reflection below the bar, about a third of its height.
                    Rectangle(graphics, x, centerY + barHeight * 0.56f + 3f * fitScale, barWidth, barHeight * 0.32f,
                        Color.FromArgb(38, style.VoiceUIColorR, style.VoiceUIColorG, style.VoiceUIColorB));
                }

                Rectangle(graphics, panelX + 18f * fitScale, panelY + height - 26f * fitScale, width - 36f * fitScale, fitScale,
                    Color.FromArgb(33, 160, 207, 235));
                // In the Result stage, shows the recognized text when VoiceUIShowRecognizedText is
                // set, and otherwise a fixed success or failure line.
                string footer = current == VoiceStage.Listening ? "LISTENING - RELEASE YOUR KEY TO SEND"
                    : current == VoiceStage.Processing ? "TRANSCRIBING WITH GROQ..."
                    : current == VoiceStage.Edit ? "+ / - : SIZE   ARROWS: MOVE   ENTER: SAVE   ESC: CANCEL"
                    : style.VoiceUIShowRecognizedText ? message
                    : recognized ? "COMMAND RECOGNIZED" : "COMMAND FAILED";
                // Truncates at an estimated 7 pixels per character, never fewer than 15
                // characters, and ends with an ellipsis. A width of 400 at scale 1 fits (400 - 38)
                // / 7 = 51 characters.
                int maxCharacters = Math.Max(15, (int)((width - 38f * fitScale) / (7f * fitScale)));
                if (footer.Length > maxCharacters) { footer = footer.Substring(0, maxCharacters - 3) + "..."; }
                graphics.DrawText(footer, "Arial", 12f * fitScale,
                    new PointF(panelX + 18f * fitScale, panelY + height - 23f * fitScale),
                    (current == VoiceStage.Result && !recognized) ? Color.FromArgb(246, 255, 160, 135)
                        : Color.FromArgb(215, 207, 228, 240));

            }
            catch (Exception exception)
            {
                // Stores the error text, flags it for PollRenderError and turns drawing off, so a
                // failing frame is not retried every frame.
                renderFailure = exception.ToString();
                Interlocked.Exchange(ref pendingRenderFailure, 1);
                renderDisabled = true;
            }
        }

        private static void Rectangle(Rage.Graphics graphics, float x, float y, float w, float h, Color color)
        {
            graphics.DrawRectangle(new RectangleF(x, y, w, h), color);
        }

        public void Dispose()
        {
            // Draw checks this flag, so any call that still arrives after this point returns
            // early.
            disposed = true;
            Game.RawFrameRender -= Draw;
        }
    }
}
