/*
 * Loads the K9 Sentinel INI file into a Settings object and maps spoken transcripts to a fixed set
 * of action IDs. EnsureDefault has to run before Load, because Load reads FilePath directly and
 * File.ReadAllLines throws if that file is missing. Load flattens the INI into "Section:Key" pairs
 * and clamps each numeric value into a range. It records key conflicts, bad colours, unknown
 * action IDs and duplicate phrases as warnings instead of throwing, and builds a recognition
 * prompt from the command phrases. MatchAction normalizes a transcript the same way command
 * phrases were normalized, so a phrase matches only when both forms are identical.
 * SaveVoiceUILayout rewrites just the VoiceUI position and scale lines in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

using BriraRen.K9Sentinel.Shared;
using System.Windows.Forms;
using NAudio.Wave;
using Rage;

// ============================================================
// K9 Sentinel
// ============================================================
// Installed as K9Sentinel.dll in Plugins/LSPDFR.
//
// Controls:
//   F10        Push-to-talk while K9 Sentinel is active.
//   F8         Reload Plugins\LSPDFR\K9Sentinel\K9Sentinel.ini.
// ============================================================

namespace BriraRen.K9Sentinel
{
    // ============================================================
    // Configuration
    // ============================================================
    internal sealed class Settings
    {
        /// <summary>
        /// The order of this array matters. It decides which action keeps a phrase claimed by two
        /// actions, and the order of terms in the generated recognition prompt. Only these IDs are
        /// read from [Commands].
        /// </summary>
        internal static readonly string[] FixedActions =
        {
            "Spawn", "Follow", "Stay", "Sit", "Down", "Come", "EnterVehicle",
            "ExitVehicle", "Bark", "SearchArea", "SearchVehicle",
            "Apprehend", "Release", "Dismiss"
        };

        // User configuration: Plugins\LSPDFR\K9Sentinel\K9Sentinel.ini under the game root.
        internal static readonly string FilePath = Path.Combine(BridgeFilePaths.GameRoot, "Plugins", "LSPDFR", "K9Sentinel", "K9Sentinel.ini");
        // Legacy location — one-time migration: if the new file is absent and
        // this legacy file exists, it is copied forward.
        private static readonly string LegacyFilePath = Path.Combine(BridgeFilePaths.GameRoot, "Plugins", "LSPDFR", "CousinK9", "K9Command.ini");

        /// <summary>
        /// Keyed case-insensitively by action ID. Each list holds distinct, normalized phrases. An
        /// action with no usable phrase has no entry, so MatchAction can never return it.
        /// </summary>
        internal readonly Dictionary<string, List<string>> Aliases =
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Load collects every configuration problem here and keeps going with defaults or the
        /// conflicting values. Nothing is thrown for bad content.
        /// </summary>
        internal readonly List<string> ConfigurationWarnings = new List<string>();

        internal string DogName = "Rex";
        internal string DogModel = "a_c_shepherd";
        internal Keys PushToTalkKey = Keys.F10;
        internal Keys ReloadConfigKey = Keys.F8;
        internal bool AutoLoadWithHandler = true;
        internal bool VehicleEntryWarpFallback = true;
        internal int VehicleEntryTimeoutSeconds = 4;
        internal float PatrolFollowDistance = 3.5f;
        internal float SearchRadius = 9.0f;
        internal bool VoiceUIEnabled = true;
        internal bool VoiceUIShowRecognizedText = true;
        internal float VoiceUIPosX = 0.50f;
        internal float VoiceUIPosY = 0.87f;
        internal float VoiceUIScale = 1.0f;
        internal int VoiceUIWidth = 460;
        internal int VoiceUIHeight = 128;
        internal int VoiceUIBarCount = 36;
        internal int VoiceUIBarSpacing = 4;
        internal float VoiceUISmoothing = 0.22f;
        internal float VoiceUISensitivity = 10.0f;
        internal int VoiceUIBackgroundAlpha = 193;
        internal int VoiceUIColorR = 0;
        internal int VoiceUIColorG = 220;
        internal int VoiceUIColorB = 255;
        internal float VoiceUIResultSeconds = 2.8f;
        internal Keys VoiceUIMoveKey = Keys.F6;
        internal int MaxRecordingSeconds = 12;
        internal string ApiKey = "";
        internal string Model = "whisper-large-v3-turbo";
        internal string Language = "en";
        internal string RecognitionPrompt = "auto";
        internal bool SharedEvidenceEnabled = true;
        internal int SharedNarcoticsChancePercent = 20;
        internal string SharedNarcoticsItems = "bag of cocaine|bag of heroin|bag of methamphetamine|bag of marijuana";
        internal string SharedOrdinaryItems = "wallet|phone charger|water bottle|receipts|pair of shoes";
        internal string SharedOtherItems = "flashlight|car tools|roadside emergency kit";
        internal bool DoorPopperEnabled = true;
        internal Keys DoorPopperKey = Keys.F9;
        internal int DoorPopperDoorIndex = -1;          // -1 = default; 0-1 = front, 2-5 = rear
        internal int DoorPopperReleaseDelayMs = 600;
        internal int DoorPopperCloseDelaySeconds = 4;
        internal bool DoorPopperAutoClose = true;
        internal float DoorPopperMaxHandlerDistance = 25.0f;
        internal bool HandlerProtectionEnabled = true;
        internal bool ProtectionOnlyWhenFollowing = true;
        internal float ProtectionRange = 20.0f;
        internal int ProtectionEngageSeconds = 8;
        internal int ProtectionCooldownSeconds = 15;
        internal bool ProtectionArmedThreatsOnly = false;
        internal bool ProtectionRequireLineOfSight = false;

        /// <summary>
        /// True when [Voice] still has APIKey but no GroqAPIKey. In that case ApiKey is left empty,
        /// because only GroqAPIKey is read.
        /// </summary>
        internal bool LegacyVoiceSettingsDetected = false;

        internal bool AllowEmergencyWarp = false;
        internal bool K9Invincible = false;
        internal bool AutoUnloadWithHandler = false;
        internal bool StopThePedEnabled = true;
        internal string EvidenceMetadataKeys = "";
        internal bool PrepareSTPInventoryOnSniff = false;
        // Optional metadata-key debug logging. Disabled by default.
        internal bool EvidenceDebugLog = false;
        internal string NarcoticsKeywords = "cocaine|crack cocaine|heroin|methamphetamine|fentanyl|marijuana|cannabis|ecstasy|mdma|lsd|pcp|ketamine";

        /// <summary>
        /// An existing file is left untouched. Otherwise the legacy file is copied if present, or
        /// else the default embedded in the assembly is written out.
        /// </summary>
        internal static void EnsureDefault()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            if (!File.Exists(FilePath))
            {
                if (File.Exists(LegacyFilePath))
                {
                    // Legacy layout migration (one-time): carry the settings forward.
                    File.Copy(LegacyFilePath, FilePath, false);
                    // Returning here keeps the embedded default from being written over the
                    // migrated copy.
                    return;
                }
                using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("K9Sentinel.DefaultIni"))
                {
                    // A missing embedded resource is treated as a packaging error and surfaces to
                    // the caller as an exception.
                    if (resource == null) throw new FileNotFoundException("Embedded default K9Sentinel.ini was not included in DLL.");
                    using (FileStream output = File.Create(FilePath)) resource.CopyTo(output);
                }
            }
        }

        internal static Settings Load()
        {
            // Keys are stored as "Section:Key" and compared case-insensitively. A repeated key
            // keeps its last value. Lines before any section header get an empty section name, so
            // none of the lookups below can find them.
            var ini = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string section = "";
            foreach (string raw in File.ReadAllLines(FilePath))
            {
                string line = raw.Trim();
                // Only whole-line comments are skipped. "DogName=Max ; note" yields the value "Max
                // ; note".
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else
                {
                    int equals = line.IndexOf('=');
                    // Splitting on the first '=' lets values contain '='. A line that starts with
                    // '=' has no key and is ignored.
                    if (equals > 0) ini[section + ":" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
            // A missing key reads as "". Every Read* helper fails to parse "" and returns its
            // fallback, and the string settings below keep their defaults when the value is blank.
            Func<string, string, string> read = (s, k) => ini.ContainsKey(s + ":" + k) ? ini[s + ":" + k] : "";

            var settings = new Settings();
            string value = read("General", "DogName");
            if (!string.IsNullOrWhiteSpace(value)) settings.DogName = value;
            value = read("General", "DogModel");
            if (!string.IsNullOrWhiteSpace(value)) settings.DogModel = value;
            settings.PushToTalkKey = ReadKey(read("General", "PushToTalkKey"), settings.PushToTalkKey);
            settings.ReloadConfigKey = ReadKey(read("General", "ReloadConfigKey"), settings.ReloadConfigKey);
            settings.AutoLoadWithHandler = ReadBool(read("General", "AutoLoadWithHandler"), true);
            settings.VehicleEntryWarpFallback = ReadBool(read("General", "VehicleEntryWarpFallback"), true);
            // Worked example: "30" clamps to 12, "1" clamps to 2, and "abc" or a missing key gives
            // 4.
            settings.VehicleEntryTimeoutSeconds = ReadInt(read("General", "VehicleEntryTimeoutSeconds"), 4, 2, 12);
            settings.AllowEmergencyWarp = ReadBool(read("General", "AllowEmergencyWarp"), false);
            settings.K9Invincible = ReadBool(read("General", "K9Invincible"), false);
            settings.PatrolFollowDistance = ReadFloat(read("General", "PatrolFollowDistance"), 3.5f, 2.0f, 12.0f);
            settings.SearchRadius = ReadFloat(read("General", "SearchRadius"), 9.0f, 3.0f, 20.0f);
            settings.DoorPopperEnabled = ReadBool(read("DoorPopper", "Enabled"), true);
            settings.AutoUnloadWithHandler = ReadBool(read("DoorPopper", "AutoUnloadWithHandler"), false);
            settings.DoorPopperKey = ReadKey(read("DoorPopper", "Key"), Keys.F9);
            // -1 stands for the default door. Values outside -1..5 are clamped, so 9 becomes 5.
            settings.DoorPopperDoorIndex = ReadInt(read("DoorPopper", "DoorIndex"), -1, -1, 5);
            settings.DoorPopperReleaseDelayMs = ReadInt(read("DoorPopper", "ReleaseDelayMilliseconds"), 600, 0, 3000);
            settings.DoorPopperCloseDelaySeconds = ReadInt(read("DoorPopper", "CloseDelaySeconds"), 4, 1, 20);
            settings.DoorPopperAutoClose = ReadBool(read("DoorPopper", "AutoCloseDoor"), true);
            settings.DoorPopperMaxHandlerDistance = ReadFloat(read("DoorPopper", "MaxHandlerDistance"), 25.0f, 5.0f, 60.0f);

            settings.HandlerProtectionEnabled = ReadBool(read("HandlerProtection", "Enabled"), true);
            settings.ProtectionOnlyWhenFollowing = ReadBool(read("HandlerProtection", "OnlyWhenFollowing"), true);
            settings.ProtectionRange = ReadFloat(read("HandlerProtection", "MaxThreatDistance"), 20.0f, 5.0f, 45.0f);
            settings.ProtectionEngageSeconds = ReadInt(read("HandlerProtection", "EngagementSeconds"), 8, 2, 20);
            settings.ProtectionCooldownSeconds = ReadInt(read("HandlerProtection", "CooldownSeconds"), 15, 3, 90);
            settings.ProtectionArmedThreatsOnly = ReadBool(read("HandlerProtection", "ArmedThreatsOnly"), false);
            settings.ProtectionRequireLineOfSight = ReadBool(read("HandlerProtection", "RequireLineOfSight"), false);

            // Only a warning is raised. The conflicting keys stay assigned as configured.
            if (settings.DoorPopperEnabled &&
                (settings.DoorPopperKey == settings.PushToTalkKey || settings.DoorPopperKey == settings.ReloadConfigKey))
            {
                settings.ConfigurationWarnings.Add("DoorPopper Key conflicts with voice PTT or reload key; choose another key in [DoorPopper].");
            }

            settings.VoiceUIEnabled = ReadBool(read("VoiceUI", "Enabled"), true);
            settings.VoiceUIMoveKey = ReadKey(read("VoiceUI", "MoveKey"), Keys.F6);
            // The move key is checked against the door popper key only while the door popper is
            // enabled.
            if (settings.VoiceUIMoveKey == settings.PushToTalkKey || settings.VoiceUIMoveKey == settings.ReloadConfigKey ||
                (settings.DoorPopperEnabled && settings.VoiceUIMoveKey == settings.DoorPopperKey))
            {
                settings.ConfigurationWarnings.Add("[VoiceUI] MoveKey conflicts with another K9 Sentinel key.");
            }
            settings.VoiceUIShowRecognizedText = ReadBool(read("VoiceUI", "ShowRecognizedText"), true);
            settings.VoiceUIPosX = ReadFloat(read("VoiceUI", "PosX"), 0.50f, 0.0f, 1.0f);
            settings.VoiceUIPosY = ReadFloat(read("VoiceUI", "PosY"), 0.87f, 0.0f, 1.0f);
            settings.VoiceUIScale = ReadFloat(read("VoiceUI", "Scale"), 1.0f, 0.50f, 2.0f);
            settings.VoiceUIWidth = ReadInt(read("VoiceUI", "Width"), 460, 250, 840);
            settings.VoiceUIHeight = ReadInt(read("VoiceUI", "Height"), 128, 92, 255);
            settings.VoiceUIBarCount = ReadInt(read("VoiceUI", "BarCount"), 36, 12, 64);
            settings.VoiceUIBarSpacing = ReadInt(read("VoiceUI", "BarSpacing"), 4, 1, 16);
            settings.VoiceUISmoothing = ReadFloat(read("VoiceUI", "Smoothing"), 0.22f, 0.03f, 0.90f);
            settings.VoiceUISensitivity = ReadFloat(read("VoiceUI", "Sensitivity"), 10.0f, 1.0f, 30.0f);
            settings.VoiceUIBackgroundAlpha = ReadInt(read("VoiceUI", "BackgroundAlpha"), 193, 0, 255);
            settings.VoiceUIResultSeconds = ReadFloat(read("VoiceUI", "ResultDisplaySeconds"), 2.8f, 0.50f, 12.0f);
            // "0, 220, 255" is accepted because each part is trimmed. "256,0,0" or "0,220" adds a
            // warning and keeps the default colour.
            string color = read("VoiceUI", "PrimaryColor");
            if (!string.IsNullOrWhiteSpace(color))
            {
                string[] parts = color.Split(',');
                int red, green, blue;
                if (parts.Length == 3 &&
                    int.TryParse(parts[0].Trim(), out red) && int.TryParse(parts[1].Trim(), out green) && int.TryParse(parts[2].Trim(), out blue) &&
                    red >= 0 && red <= 255 && green >= 0 && green <= 255 && blue >= 0 && blue <= 255)
                {
                    settings.VoiceUIColorR = red; settings.VoiceUIColorG = green; settings.VoiceUIColorB = blue;
                }
                else settings.ConfigurationWarnings.Add("Invalid [VoiceUI] PrimaryColor. Use R,G,B (0-255), e.g. 0,220,255.");
            }
            settings.MaxRecordingSeconds = ReadInt(read("Voice", "MaxRecordingSeconds"), 12, 2, 20);
            settings.SharedEvidenceEnabled = ReadBool(read("SharedEvidence", "Enabled"), true);
            settings.SharedNarcoticsChancePercent = ReadInt(read("SharedEvidence", "NarcoticsChancePercent"), 20, 0, 100);
            value = read("SharedEvidence", "NarcoticsItems");
            if (!string.IsNullOrWhiteSpace(value)) settings.SharedNarcoticsItems = value;
            value = read("SharedEvidence", "OrdinaryItems");
            if (!string.IsNullOrWhiteSpace(value)) settings.SharedOrdinaryItems = value;
            value = read("SharedEvidence", "OtherItems");
            if (!string.IsNullOrWhiteSpace(value)) settings.SharedOtherItems = value;
            settings.StopThePedEnabled = ReadBool(read("StopThePed", "Enabled"), true);
            settings.EvidenceDebugLog = ReadBool(read("StopThePed", "DebugLog"), false);
            settings.PrepareSTPInventoryOnSniff = ReadBool(read("StopThePed", "PrepareInventoryOnSniff"), false);
            value = read("StopThePed", "EvidenceMetadataKeys");
            if (!string.IsNullOrWhiteSpace(value)) settings.EvidenceMetadataKeys = value;
            value = read("StopThePed", "NarcoticsKeywords");
            if (!string.IsNullOrWhiteSpace(value)) settings.NarcoticsKeywords = value;
            // Read as-is with no default, so a missing key leaves ApiKey empty.
            settings.ApiKey = read("Voice", "GroqAPIKey");
            settings.LegacyVoiceSettingsDetected = ini.ContainsKey("Voice:APIKey") && !ini.ContainsKey("Voice:GroqAPIKey");
            value = read("Voice", "Model");
            // Only an exact, case-insensitive "whisper-large-v3" selects that model. Anything
            // else, including a blank value or a typo, falls back to the turbo model.
            settings.Model = string.Equals(value, "whisper-large-v3", StringComparison.OrdinalIgnoreCase)
                ? "whisper-large-v3" : "whisper-large-v3-turbo";
            value = read("Voice", "Language");
            if (!string.IsNullOrWhiteSpace(value)) settings.Language = value.Trim().ToLowerInvariant();
            value = read("Voice", "RecognitionPrompt");
            if (!string.IsNullOrWhiteSpace(value)) settings.RecognitionPrompt = value;
            // Worked example: with DogName "Max", "Rex, heel|{DogName} follow" becomes "max heel"
            // and "max follow". A missing key splits into one empty string, which the filter
            // drops.
            foreach (string action in FixedActions)
            {
                List<string> aliases = read("Commands", action).Split('|')
                    .Select(phrase => ExpandDogName(phrase, settings.DogName))
                    .Select(Normalize)
                    .Where(alias => alias.Length > 0)
                    .Distinct()
                    .ToList();
                // An action whose phrases all normalize to empty gets no entry at all, rather than
                // an empty list.
                if (aliases.Count > 0) settings.Aliases[action] = aliases;
            }
            // Unknown action keys under [Commands] are reported but otherwise ignored.
            foreach (var entry in ini.Where(k => k.Key.StartsWith("Commands:", StringComparison.OrdinalIgnoreCase)))
            {
                string key = entry.Key.Substring("Commands:".Length);
                if (!FixedActions.Any(action => action.Equals(key, StringComparison.OrdinalIgnoreCase)))
                    settings.ConfigurationWarnings.Add("Unknown action ID '" + key + "'. Only edit the phrase after '='.");
            }
            // The first action in FixedActions order to claim a phrase keeps it, and later claims
            // only warn. The phrase still stays in both alias lists, so FindUniqueAction returns
            // null for it at match time.
            var assignments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string action in FixedActions)
            {
                List<string> actionAliases;
                if (!settings.Aliases.TryGetValue(action, out actionAliases)) continue;
                foreach (string phrase in actionAliases)
                {
                    string existing;
                    if (assignments.TryGetValue(phrase, out existing) && existing != action)
                        settings.ConfigurationWarnings.Add("Phrase '" + phrase + "' is assigned to both " + existing + " and " + action + ".");
                    else assignments[phrase] = action;
                }
            }
            // Only the first phrase of each action goes into the prompt, listed in FixedActions
            // order.
            var recognitionTerms = new List<string>();
            foreach (string action in FixedActions)
            {
                List<string> actionAliases;
                if (settings.Aliases.TryGetValue(action, out actionAliases) && actionAliases.Count > 0)
                    recognitionTerms.Add(actionAliases[0]);
            }
            string generatedPrompt = "Police K9 voice commands for " + settings.DogName + ": " + string.Join(", ", recognitionTerms) + ".";
            string customPrompt = settings.RecognitionPrompt;
            // "auto" means no custom text, so the prompt is the generated list alone. {DogName} in
            // custom text is replaced with a case-sensitive match.
            if (string.Equals(customPrompt, "auto", StringComparison.OrdinalIgnoreCase)) customPrompt = "";
            customPrompt = customPrompt.Replace("{DogName}", settings.DogName);
            settings.RecognitionPrompt = generatedPrompt + (customPrompt.Length == 0 ? "" : " " + customPrompt);
            // The 350-character cap is applied after joining. A long alias list or custom prompt
            // is cut mid-word, and the custom part is lost first.
            if (settings.RecognitionPrompt.Length > 350) settings.RecognitionPrompt = settings.RecognitionPrompt.Substring(0, 350);
            return settings;
        }

        /// <summary>
        /// Values are clamped to the same ranges Load uses and written in invariant culture, so
        /// Load's invariant float parse reads them back unchanged.
        /// </summary>
        internal static void SaveVoiceUILayout(float x, float y, float scale)
        {
            var lines = new List<string>(File.Exists(FilePath) ? File.ReadAllLines(FilePath) : new string[0]);
            string px = Math.Max(0f, Math.Min(1f, x)).ToString("0.000000", CultureInfo.InvariantCulture);
            string py = Math.Max(0f, Math.Min(1f, y)).ToString("0.000000", CultureInfo.InvariantCulture);
            string ps = Math.Max(0.50f, Math.Min(2.0f, scale)).ToString("0.00", CultureInfo.InvariantCulture);

            // Finds the first [VoiceUI] header. sectionEnd becomes the next header after it, or
            // the end of the file, so later [VoiceUI] sections are ignored.
            int sectionStart = -1;
            int sectionEnd = lines.Count;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    if (sectionStart >= 0)
                    {
                        sectionEnd = i;
                        break;
                    }
                    if (string.Equals(line, "[VoiceUI]", StringComparison.OrdinalIgnoreCase)) sectionStart = i;
                }
            }

            // With no section, a new one is appended with a blank separator line unless the file
            // was empty.
            if (sectionStart < 0)
            {
                if (lines.Count > 0) lines.Add("");
                lines.Add("[VoiceUI]");
                lines.Add("PosX=" + px);
                lines.Add("PosY=" + py);
                lines.Add("Scale=" + ps);
            }
            else
            {
                bool hasX = false, hasY = false, hasScale = false;
                // Matching keys are rewritten in place, and duplicates are all rewritten too.
                // Commented lines and every other line keep their exact text.
                for (int i = sectionStart + 1; i < sectionEnd; i++)
                {
                    string trimmed = lines[i].Trim();
                    if (trimmed.StartsWith(";") || trimmed.StartsWith("#")) continue;
                    int equals = trimmed.IndexOf('=');
                    if (equals < 0) continue;
                    string key = trimmed.Substring(0, equals).Trim();
                    if (key.Equals("PosX", StringComparison.OrdinalIgnoreCase)) { lines[i] = "PosX=" + px; hasX = true; }
                    else if (key.Equals("PosY", StringComparison.OrdinalIgnoreCase)) { lines[i] = "PosY=" + py; hasY = true; }
                    else if (key.Equals("Scale", StringComparison.OrdinalIgnoreCase)) { lines[i] = "Scale=" + ps; hasScale = true; }
                }
                // Each insert goes at the same index and pushes earlier inserts down, so reversed
                // order leaves PosX, PosY, Scale. They land just before the next header, after any
                // trailing blank lines in the section.
                if (!hasScale) lines.Insert(sectionEnd, "Scale=" + ps);
                if (!hasY) lines.Insert(sectionEnd, "PosY=" + py);
                if (!hasX) lines.Insert(sectionEnd, "PosX=" + px);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // The file is written to a temporary path and then swapped in, without a byte-order
            // mark, so a failed write leaves the original INI intact.
            string temp = FilePath + ".layout.tmp";
            try
            {
                File.WriteAllLines(temp, lines.ToArray(), new UTF8Encoding(false));
                if (File.Exists(FilePath)) File.Replace(temp, FilePath, null);
                else File.Move(temp, FilePath);
            }
            finally
            {
                // After a successful Replace or Move the temporary file is already gone. This only
                // removes a leftover from a failed attempt.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        internal static string ExpandDogName(string phrase, string currentName)
        {
            if (string.IsNullOrWhiteSpace(phrase)) return "";
            // The match evaluator returns the name literally, so characters such as '$' in the dog
            // name are not read as substitution syntax.
            string expanded = Regex.Replace(phrase, @"\{DogName\}", match => currentName, RegexOptions.IgnoreCase);

            // Older command scripts hardcoded "Rex" at the beginning of a phrase. For a
            // renamed dog those beginning-anchored templates would be unreachable, so the
            // leading default-name form is replaced with the current name.
            if (!string.Equals(currentName, "Rex", StringComparison.OrdinalIgnoreCase))
                expanded = Regex.Replace(expanded, @"^\s*Rex\b", match => currentName, RegexOptions.IgnoreCase);

            return expanded.Trim();
        }

        /// <summary>
        /// Worked example: "Hey, Rex! Sit." becomes "hey rex sit". Any character outside a-z, 0-9
        /// and space, accented letters included, turns into a space, which can split a word in two.
        /// </summary>
        internal static string Normalize(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            string lower = text.ToLowerInvariant();
            string clean = Regex.Replace(lower, @"[^a-z0-9 ]", " ");
            return Regex.Replace(clean, @"\s+", " ").Trim();
        }

        /// <summary>
        /// Parsing ignores case and also accepts numeric enum values. An empty string fails, and
        /// Keys.None is rejected so an action is never bound to no key.
        /// </summary>
        private static Keys ReadKey(string value, Keys fallback)
        {
            Keys key;
            return Enum.TryParse(value, true, out key) && key != Keys.None ? key : fallback;
        }

        /// <summary>
        /// Only true or false is accepted, in any case. Values such as "1", "yes" or "on" fall back
        /// to the default.
        /// </summary>
        private static bool ReadBool(string value, bool fallback)
        {
            bool result;
            return bool.TryParse(value, out result) ? result : fallback;
        }

        /// <summary>
        /// Invariant culture means "3,5" fails to parse and returns the fallback instead of being
        /// read as 3.5.
        /// </summary>
        private static float ReadFloat(string value, float fallback, float minimum, float maximum)
        {
            float result;
            if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result)) return fallback;
            return Math.Max(minimum, Math.Min(maximum, result));
        }

        /// <summary>
        /// Text that is not an integer, or that overflows int, returns the fallback. Parsed values
        /// are clamped into range.
        /// </summary>
        private static int ReadInt(string value, int fallback, int minimum, int maximum)
        {
            int result;
            if (!int.TryParse(value, out result)) return fallback;
            return Math.Max(minimum, Math.Min(maximum, result));
        }

        /// <summary>
        /// Returns an action ID only when the normalized transcript equals one alias of exactly one
        /// action. Partial or fuzzy matches never succeed.
        /// </summary>
        internal string MatchAction(string transcript)
        {
            string text = Normalize(transcript);
            if (text.Length == 0) return null;

            // Exact normalized match against the alias tables.
            string exact = FindUniqueAction(text);
            if (exact != null) return exact;

            // Polite prefix stripped, then exact match retried.
            string stripped = Regex.Replace(text, @"^(hey |okay |ok |please )+", "").Trim();
            if (stripped != text) return FindUniqueAction(stripped);

            return null;
        }

        /// <summary>
        /// Scans every action. A phrase that appears in two different actions returns null, so a
        /// phrase with duplicate assignments is ignored instead of picking one.
        /// </summary>
        private string FindUniqueAction(string spoken)
        {
            string result = null;
            foreach (var action in Aliases)
            {
                if (action.Value.Contains(spoken))
                {
                    if (result != null && !string.Equals(result, action.Key, StringComparison.OrdinalIgnoreCase)) return null;
                    result = action.Key;
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Holds the evidence text assigned to one vehicle, along with its identifiers and the time it
    /// was assigned. It has no behavior of its own.
    /// </summary>
    internal sealed class SharedVehicleEvidence
    {
        internal string VehicleId;
        internal string RequestId;
        internal string Plate;
        internal string Driver;
        internal string Passenger;
        internal string Trunk;
        /// <summary>
        /// Set per vehicle, separately from the item text fields above it.
        /// </summary>
        internal bool ContainsNarcotics;
        internal DateTime AssignedAt;
    }
}
