/*
 * Runs the voice-commanded K9 plugin. It loads settings, then builds the controller, the recorder
 * and the voice panel, and polls input on a game fiber. Each pass compares every key with its
 * state on the previous pass, so actions fire only on a press. While the panel layout editor is
 * open, a pass handles only the editor. Otherwise it handles config reload, the door popper and
 * push-to-talk, and drains finished transcriptions from the recorder's result queue, turning
 * matched phrases into controller commands with the ped or vehicle aimed at while speaking.
 */
using System;
using System.Windows.Forms;
using Rage;
using Rage.Native;
[assembly: Rage.Attributes.Plugin("K9 Sentinel", Description = "Police K9 commanded by voice.", Author = "BriraRen")]
namespace BriraRen.K9Sentinel
{
  internal static class EntryPoint
  {
    /// <summary>
    /// Earliest time a held + or - key may resize the panel again; MinValue means no repeat is
    /// pending, so the next check passes at once.
    /// </summary>
    private static DateTime nextScaleKeyRepeat = DateTime.MinValue;
    /// <summary>
    /// Cleared the first time the native cursor calls throw; the editor then stays keyboard-only
    /// for the rest of the session.
    /// </summary>
    private static bool nativeCursorSupported = true;

    private static K9Controller controller;
    private static Settings settings;
    private static VoiceRecorder recorder;
    private static VoiceWaveformUI voiceUI;
    /// <summary>
    /// Key states from the previous pass; an action fires only when a key is down now and was up
    /// before, not on every pass while it is held.
    /// </summary>
    private static bool priorPTT, priorReload, priorDoorPop, priorMoveKey, priorSaveKey, priorCancelKey, priorScalePlus, priorScaleMinus, nativeCursorWarningLogged;
    /// <summary>
    /// Last ped and vehicle aimed at during the current recording; both are cleared when a
    /// recording starts, so a command only carries targets picked during that utterance.
    /// </summary>
    private static Ped selectedPed;
    private static Vehicle selectedVehicle;

    public static void Main()
    {
      try
      {
        Settings.EnsureDefault();
        settings = Settings.Load();
        controller = new K9Controller(settings);
        recorder = new VoiceRecorder();
        // The panel takes the recorder, so the recorder must be built first.
        voiceUI = new VoiceWaveformUI(settings, recorder);
        Game.DisplayNotification("~b~BriraRen K9 Sentinel v0.9.3 (Voice UI Scaling)~s~ | HOLD " + settings.PushToTalkKey + " to speak | Press " + settings.VoiceUIMoveKey + " to move the voice panel | Say Deploy K9 to spawn");
        if (settings.LegacyVoiceSettingsDetected) Game.DisplayNotification("~o~K9 Groq update:~s~ Add [Voice] GroqAPIKey= to K9Sentinel.ini (old OpenAI key is ignored).");
        ShowConfigWarnings();
        // Loop has no exit of its own; Main only reaches the catch and finally when an exception
        // escapes Loop's inner try, for example from the wait.
        Loop();
      }
      catch (Exception ex)
      {
        Game.LogTrivial("[K9Sentinel] FATAL: " + ex);
        Game.DisplayNotification("~r~K9Sentinel error.~s~ Check RPH log.");
      }
      finally
      {
        if (voiceUI != null) voiceUI.Dispose();
        if (recorder != null) recorder.Dispose();
      }
    }

    private static void Loop()
    {
      while (true)
      {
        // Waits 16 ms per pass while editing, so dragging and the cursor stay responsive, and 50
        // ms otherwise.
        GameFiber.Wait(voiceUI != null && voiceUI.IsEditing ? 16 : 50);
        try
        {
          bool moveKey = Game.IsKeyDownRightNow(settings.VoiceUIMoveKey);
          bool editing = voiceUI != null && voiceUI.IsEditing;
          // The move key is ignored while recording; pressed again while editing, it saves like
          // Enter.
          if (moveKey && !priorMoveKey && !recorder.Recording)
          {
            if (editing)
            {
              SaveEditor();
            }
            else if (!voiceUI.BeginEdit())
            {
              Game.DisplayNotification("~o~K9 Sentinel:~s~ Enable [VoiceUI] Enabled=true before moving the panel.");
            }
            else
            {
              Game.DisplayNotification("~b~K9 Sentinel - Voice UI Editor:~s~ Drag / arrows to move. + / - to scale. ENTER saves, ESC cancels.");
            }
          }
          priorMoveKey = moveKey;

          // Read again because the block above may have just opened or closed the editor.
          editing = voiceUI != null && voiceUI.IsEditing;
          if (editing)
          {
            bool saveKey = Game.IsKeyDownRightNow(Keys.Enter) || Game.IsKeyDownRightNow(Keys.Return);
            bool cancelKey = Game.IsKeyDownRightNow(Keys.Escape);
            // Enter wins if Enter and Esc are pressed together; TickEditor runs only on passes
            // where neither fires.
            if (saveKey && !priorSaveKey) SaveEditor();
            else if (cancelKey && !priorCancelKey)
            {
              voiceUI.CancelEdit();
              Game.DisplayNotification("~o~K9 Sentinel Voice UI:~s~ Edit cancelled (original position and size restored).");
            }
            else if (voiceUI.IsEditing) TickEditor();
            priorSaveKey = saveKey;
            priorCancelKey = cancelKey;
            // The dog keeps acting while the panel is edited, but continue skips reload, door
            // popper, push-to-talk and the result queue; queued results wait until the editor
            // closes.
            controller.Tick();
            voiceUI.UpdateScreenResolution();
            continue;
          }
          else
          {
            // Cleared so that a key already held when the next editing session starts counts as a
            // fresh press.
            priorSaveKey = false;
            priorCancelKey = false;
            priorScalePlus = false;
            priorScaleMinus = false;
            nextScaleKeyRepeat = DateTime.MinValue;
          }

          bool reload = Game.IsKeyDownRightNow(settings.ReloadConfigKey);
          if (reload && !priorReload)
          {
            // The new settings object replaces the old one for the controller and the panel. Names
            // are compared ignoring case, so renaming "rex" to "Rex" shows no name notice.
            Settings newSettings = Settings.Load();
            string oldName = settings.DogName;
            settings = newSettings;
            controller.UpdateSettings(settings);
            if (voiceUI != null) voiceUI.UpdateSettings(settings);
            if (!string.Equals(oldName, settings.DogName, StringComparison.OrdinalIgnoreCase))
              Game.DisplayNotification("~b~K9 name updated:~s~ " + settings.DogName);
            Game.DisplayNotification("~b~K9 Sentinel settings reloaded.~s~ Live voice UI, move key, commands, protection and door popper updated.");
            ShowConfigWarnings();
          }
          priorReload = reload;

          // Counts as down only while the feature is enabled, so disabling it during a reload also
          // resets its edge.
          bool doorPopper = settings.DoorPopperEnabled && Game.IsKeyDownRightNow(settings.DoorPopperKey);
          if (doorPopper && !priorDoorPop && !recorder.Recording) controller.ActivateDoorPopper();
          priorDoorPop = doorPopper;

          bool ptt = Game.IsKeyDownRightNow(settings.PushToTalkKey);
          if (ptt && !priorPTT)
          {
            // A blank or whitespace ini key falls back to the environment variable; StopVoice
            // repeats this lookup so it uses the current settings.
            string key = settings.ApiKey;
            if (string.IsNullOrWhiteSpace(key)) key = Environment.GetEnvironmentVariable("GROQ_API_KEY");
            if (string.IsNullOrWhiteSpace(key))
              Game.DisplayNotification("~r~No Groq API key.~s~ Set [Voice] GroqAPIKey or Windows GROQ_API_KEY.");
            else if (recorder.Start())
            {
              // Cleared only when the recorder actually starts.
              selectedPed = null; selectedVehicle = null;
              if (settings.VoiceUIEnabled) voiceUI.BeginListening();
              else Game.DisplaySubtitle("~b~K9 LISTENING~s~ - speak, then release " + settings.PushToTalkKey, 1500);
            }
          }
          // Each pass while the key is held records the current aim target; aiming at nothing
          // keeps the earlier pick. Past MaxRecordingSeconds the recording stops even with the key
          // held, and the release check below then does nothing because Recording is false.
          if (ptt && recorder.Recording)
          {
            Entity aim = Game.LocalPlayer.GetFreeAimingTarget();
            if (aim is Ped aimedPed) selectedPed = aimedPed;
            if (aim is Vehicle aimedVehicle) selectedVehicle = aimedVehicle;
            if (recorder.Duration > settings.MaxRecordingSeconds) StopVoice();
          }
          if (!ptt && priorPTT && recorder.Recording) StopVoice();
          priorPTT = ptt;

          // Drains every queued result on each pass, so several results can be handled in one
          // pass.
          while (recorder.Results.TryDequeue(out VoiceResult result))
          {
            if (result.Error != null)
            {
              if (settings.VoiceUIEnabled) voiceUI.ShowResult("ERROR: " + result.Error, false);
              else Game.DisplayNotification("~r~K9 Voice:~s~ " + result.Error);
            }
            else
            {
              // A null text counts as empty, so null or whitespace-only text is shown as no
              // speech.
              string text = (result.Text ?? "").Trim();
              if (text.Length == 0)
              {
                if (settings.VoiceUIEnabled) voiceUI.ShowResult("NO SPEECH DETECTED", false);
                else Game.DisplaySubtitle("No speech detected.", 1800);
              }
              else
              {
                // MatchAction gives null when no alias matches; only a non-null action reaches the
                // controller, and the panel flag marks the match as a success.
                string action = settings.MatchAction(text);
                if (settings.VoiceUIEnabled) voiceUI.ShowResult(action == null ? "NOT RECOGNIZED: " + text : "HEARD: " + text, action != null);
                else Game.DisplaySubtitle("You said: " + text, 2500);
                if (action == null)
                {
                  if (!settings.VoiceUIEnabled) Game.DisplayNotification("~o~K9 did not recognize a command.~s~ Edit K9Sentinel.ini aliases.");
                }
                else controller.Command(action, selectedPed, selectedVehicle);
              }
            }
          }

          controller.Tick();
          if (voiceUI != null)
          {
            voiceUI.UpdateScreenResolution();
            // A drawing failure turns the panel off only in memory; messages fall back to
            // subtitles and notifications, and a reload reads the ini again and can turn it back
            // on.
            string renderError = voiceUI.PollRenderError();
            if (renderError != null)
            {
              Game.LogTrivial("[K9Sentinel VoiceUI] Disabled due to rendering exception: " + renderError);
              settings.VoiceUIEnabled = false;
              Game.DisplayNotification("~r~K9 Sentinel Voice UI drawing failed.~s~ Old voice subtitles restored. See RagePluginHook.log.");
            }
          }
        }
        catch (Exception ex)
        {
          // After a failing pass the loop waits an extra 250 ms, so a repeating error is logged at
          // most about every 300 ms instead of every 50 ms.
          Game.LogTrivial("[K9Sentinel] Loop error: " + ex);
          GameFiber.Wait(250);
        }
      }
    }

    /// <summary>
    /// The layout is written to the ini before FinishEdit, so if the write throws the editor stays
    /// open and the user can retry with Enter or cancel with Esc.
    /// </summary>
    private static void SaveEditor()
    {
      if (voiceUI == null) return;
      float x, y, scale;
      if (!voiceUI.TryGetEditorLayout(out x, out y, out scale)) return;
      try
      {
        Settings.SaveVoiceUILayout(x, y, scale);
        voiceUI.FinishEdit();
        Game.DisplayNotification("~g~K9 Sentinel voice UI position and size saved.~s~ It will be restored on your next patrol.");
        Game.LogTrivial("[K9Sentinel VoiceUI] Saved panel position and scale to K9Sentinel.ini");
      }
      catch (Exception ex)
      {
        Game.LogTrivial("[K9Sentinel VoiceUI] Could not save layout: " + ex);
        Game.DisplayNotification("~r~K9 Sentinel:~s~ Could not save panel layout. Check K9Sentinel.ini permissions and RPH log.");
      }
    }

    private static void TickEditor()
    {
      if (nativeCursorSupported)
      {
        try
        {
          // Natives are bound at run time through dynamic, so a call this game build does not
          // support throws here and is caught below.
          dynamic dynamicNatives = NativeFunction.Natives;

          // These natives affect only the current frame, so they are issued again on every editor
          // pass.
          dynamicNatives.SET_MOUSE_CURSOR_ACTIVE_THIS_FRAME();
          dynamicNatives.SET_MOUSE_CURSOR_SPRITE(1);

          dynamicNatives.SET_INPUT_EXCLUSIVE(2, 239);
          dynamicNatives.SET_INPUT_EXCLUSIVE(2, 240);
          dynamicNatives.DISABLE_CONTROL_ACTION(0, 1, true);  // look left/right
          dynamicNatives.DISABLE_CONTROL_ACTION(0, 2, true);  // look up/down
          dynamicNatives.DISABLE_CONTROL_ACTION(0, 24, true); // attack
          dynamicNatives.DISABLE_CONTROL_ACTION(0, 25, true); // aim
          dynamicNatives.DISABLE_CONTROL_ACTION(0, 199, true); // pause menu
          dynamicNatives.DISABLE_CONTROL_ACTION(0, 200, true); // pause menu alternate

          // The two normalized axis values are passed with the left button state, letting the
          // panel drag the layout.
          float mouseX = dynamicNatives.GET_CONTROL_NORMAL<float>(2, 239);
          float mouseY = dynamicNatives.GET_CONTROL_NORMAL<float>(2, 240);
          voiceUI.ProcessEditorMouse(mouseX, mouseY, Game.GetMouseState().IsLeftButtonDown);
        }
        catch (Exception ex)
        {
          // After the first failure the warning is logged and shown once, and later passes skip
          // the cursor block.
          nativeCursorSupported = false;
          if (!nativeCursorWarningLogged)
          {
            nativeCursorWarningLogged = true;
            Game.LogTrivial("[K9Sentinel VoiceUI] GTA cursor API unavailable; keyboard arrows still work: " + ex);
            Game.DisplayNotification("~o~K9 Sentinel:~s~ Mouse dragging unavailable on this RPH version. Use ARROW KEYS, ENTER to save.");
          }
        }
      }

      // Keyboard editing works whether or not the cursor API is available.
      float nudgeStep = (Game.IsKeyDownRightNow(Keys.ShiftKey) || Game.IsKeyDownRightNow(Keys.LShiftKey) || Game.IsKeyDownRightNow(Keys.RShiftKey)) ? 20f : 5f;
      // Ctrl overrides Shift: the step is 1 with Ctrl, 20 with Shift and 5 otherwise. Opposite
      // arrows cancel out, and a held arrow nudges on every pass without an edge check.
      if (Game.IsKeyDownRightNow(Keys.ControlKey) || Game.IsKeyDownRightNow(Keys.LControlKey) || Game.IsKeyDownRightNow(Keys.RControlKey)) nudgeStep = 1f;
      float dx = (Game.IsKeyDownRightNow(Keys.Right) ? nudgeStep : 0f) - (Game.IsKeyDownRightNow(Keys.Left) ? nudgeStep : 0f);
      float dy = (Game.IsKeyDownRightNow(Keys.Down) ? nudgeStep : 0f) - (Game.IsKeyDownRightNow(Keys.Up) ? nudgeStep : 0f);
      if (dx != 0f || dy != 0f) voiceUI.NudgeEdit(dx, dy);

      bool plus = Game.IsKeyDownRightNow(Keys.Oemplus) || Game.IsKeyDownRightNow(Keys.Add);
      bool minus = Game.IsKeyDownRightNow(Keys.OemMinus) || Game.IsKeyDownRightNow(Keys.Subtract);
      DateTime nowTime = DateTime.UtcNow;
      // Resizes only when exactly one of + and - is held. The first press resizes at once, then
      // waits 250 ms, then repeats every 90 ms. With Shift held, + grows the scale by 0.10 at
      // once, again about 250 ms later, then about every 90 ms. Holding both keys or neither
      // clears the timer.
      if (plus != minus)
      {
        // Tracked per direction, so switching from + to - counts as a new press and resizes at
        // once.
        bool firstPress = plus ? !priorScalePlus : !priorScaleMinus;
        if (firstPress || nowTime >= nextScaleKeyRepeat)
        {
          bool precision = Game.IsKeyDownRightNow(Keys.ControlKey) || Game.IsKeyDownRightNow(Keys.LControlKey) || Game.IsKeyDownRightNow(Keys.RControlKey);
          bool large = Game.IsKeyDownRightNow(Keys.ShiftKey) || Game.IsKeyDownRightNow(Keys.LShiftKey) || Game.IsKeyDownRightNow(Keys.RShiftKey);
          // Ctrl gives 0.01 even when Shift is also held; Shift gives 0.10, and otherwise the step
          // is 0.05.
          float step = precision ? 0.01f : (large ? 0.10f : 0.05f);
          voiceUI.ResizeEdit(plus ? step : -step);
          nextScaleKeyRepeat = nowTime.AddMilliseconds(firstPress ? 250 : 90);
        }
      }
      else nextScaleKeyRepeat = DateTime.MinValue;
      priorScalePlus = plus;
      priorScaleMinus = minus;
    }

    /// <summary>
    /// Logs each warning and shows one notification with the count; it shows nothing when the list
    /// is empty. It runs at startup and after each reload.
    /// </summary>
    private static void ShowConfigWarnings()
    {
      if (settings.ConfigurationWarnings.Count == 0) return;
      Game.LogTrivial("[K9Sentinel] K9Sentinel.ini warnings:");
      foreach (string warning in settings.ConfigurationWarnings)
        Game.LogTrivial("[K9Sentinel] " + warning);
      Game.DisplayNotification("~o~K9Sentinel.ini:~s~ " + settings.ConfigurationWarnings.Count + " configuration warning(s). Check RPH log.");
    }

    /// <summary>
    /// Shows the processing state before handing the audio to the recorder with key, model,
    /// language and prompt; the transcript arrives later through recorder.Results, which Loop
    /// drains.
    /// </summary>
    private static void StopVoice()
    {
      string key = settings.ApiKey;
      if (string.IsNullOrWhiteSpace(key)) key = Environment.GetEnvironmentVariable("GROQ_API_KEY");
      if (settings.VoiceUIEnabled) voiceUI.BeginProcessing();
      else Game.DisplaySubtitle("~b~K9:~s~ Processing your command...", 1400);
      recorder.Stop(key, settings.Model, settings.Language, settings.RecognitionPrompt);
    }
  }
}
