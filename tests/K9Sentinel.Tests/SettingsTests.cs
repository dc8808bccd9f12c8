/*
 * Checks Settings against the ini file at Settings.FilePath: creating it from the built-in default
 * or from a legacy file, parsing with clamps, fallbacks and warnings, phrase matching, and
 * rewriting the VoiceUI section. EnsureDefault and Load read whatever is already on disk, so tests
 * delete or overwrite the file first. LoadSettings from the base class is handed raw ini lines for
 * the cases that need specific values.
 */
using System.IO;
using BriraRen.K9Sentinel;
using Xunit;

namespace K9Sentinel.Tests
{
    public class SettingsTests : TestGame
    {
        [Fact]
        public void StartWritesTheDefaultIniFromTheDllAndItsSpawnPhraseMatches()
        {
            // The file is removed first so that EnsureDefault has to create it rather than find an
            // existing one.
            if (File.Exists(Settings.FilePath)) File.Delete(Settings.FilePath);
            Settings.EnsureDefault();
            Assert.Contains("[Commands]", File.ReadAllText(Settings.FilePath));
            Settings settings = Settings.Load();
            // The default file must load without warnings, so none of its phrases may be shared
            // between actions.
            Assert.Empty(settings.ConfigurationWarnings);
            // Case and the trailing "!" are ignored when matching, so "Deploy K9!" maps to the
            // Spawn action.
            Assert.Equal("Spawn", settings.MatchAction("Deploy K9!"));
            Assert.StartsWith("Police K9 voice commands for Rex: deploy k9, heel, stay", settings.RecognitionPrompt);
        }

        [Fact]
        public void LegacyIniIsCopiedForwardInsteadOfTheDefault()
        {
            // The legacy file sets only DogName; with the current file absent, EnsureDefault must
            // copy it forward, so the name reads Bruno instead of Rex.
            string legacy = Path.Combine(Root, "Plugins", "LSPDFR", "CousinK9", "K9Command.ini");
            Directory.CreateDirectory(Path.GetDirectoryName(legacy));
            File.WriteAllText(legacy, "[General]\nDogName=Bruno\n");
            if (File.Exists(Settings.FilePath)) File.Delete(Settings.FilePath);
            try
            {
                Settings.EnsureDefault();
                Assert.Equal("Bruno", Settings.Load().DogName);
            }
            finally { File.Delete(legacy); }
        }

        [Fact]
        public void ValuesAreClampedOrFallBackAndBadEntriesWarn()
        {
            // PatrolFollowDistance=1 is raised to 2.0, SearchRadius=abc falls back to 9.0, and
            // Scale=5 is capped at 2.0, all without warnings; PushToTalkKey=None ends up as F10,
            // the same key set for DoorPopper.
            Settings settings = LoadSettings("[General]", "PatrolFollowDistance=1", "SearchRadius=abc", "PushToTalkKey=None",
                "[DoorPopper]", "Key=F10", "[VoiceUI]", "PrimaryColor=300,0,0", "Scale=5",
                "[Voice]", "Model=WHISPER-LARGE-V3", "Language=EN", "[Commands]", "Jump=jump");
            Assert.Equal(2.0f, settings.PatrolFollowDistance);
            Assert.Equal(9.0f, settings.SearchRadius);
            Assert.Equal(System.Windows.Forms.Keys.F10, settings.PushToTalkKey);
            Assert.Equal(2.0f, settings.VoiceUIScale);
            // The out-of-range PrimaryColor is rejected as a whole, so green keeps its default of
            // 220.
            Assert.Equal(220, settings.VoiceUIColorG);
            Assert.Equal("whisper-large-v3", settings.Model);
            Assert.Equal("en", settings.Language);
            // Only three warnings are expected: the F10 key conflict, the bad color and the
            // unknown Jump action.
            Assert.Equal(3, settings.ConfigurationWarnings.Count);
            Assert.Contains(settings.ConfigurationWarnings, w => w.Contains("DoorPopper Key conflicts"));
            Assert.Contains(settings.ConfigurationWarnings, w => w.Contains("PrimaryColor"));
            Assert.Contains(settings.ConfigurationWarnings, w => w.Contains("'Jump'"));
        }

        [Fact]
        public void MatchingStripsPolitePrefixesExpandsTheDogNameAndRefusesSharedPhrases()
        {
            // Sit and Stay both list "hold", and Sit's "Rex sit" uses the default name while
            // DogName is Max.
            Settings settings = LoadSettings("[General]", "DogName=Max", "[Commands]", "Sit=sit|Rex sit|hold", "Stay=stay|hold");
            // The leading "Hey," and "please" and the trailing period are dropped, leaving "sit".
            Assert.Equal("Sit", settings.MatchAction("Hey, please sit."));
            Assert.Equal("Sit", settings.MatchAction("max sit"));
            // A polite prefix on its own leaves nothing to match; "sit down now" shows that extra
            // words are not tolerated.
            Assert.Null(settings.MatchAction("please"));
            Assert.Null(settings.MatchAction("sit down now"));
            // "hold" belongs to two actions, so it matches neither, and the warning names both of
            // them.
            Assert.Null(settings.MatchAction("hold"));
            Assert.Contains(settings.ConfigurationWarnings, w => w == "Phrase 'hold' is assigned to both Stay and Sit.");
        }

        [Fact]
        public void LayoutSaveRewritesTheVoiceUISectionAndKeepsTheRest()
        {
            LoadSettings();
            // PosX 0.25 is in range, PosY 1.5 is clamped to 1.0 and scale 0.1 is raised to 0.5;
            // the deploy phrase still matching shows the Commands section survived the rewrite.
            Settings.SaveVoiceUILayout(0.25f, 1.5f, 0.1f);
            Settings settings = Settings.Load();
            Assert.Equal(0.25f, settings.VoiceUIPosX);
            Assert.Equal(1.0f, settings.VoiceUIPosY);
            Assert.Equal(0.5f, settings.VoiceUIScale);
            Assert.Equal("Spawn", settings.MatchAction("deploy k9"));

            // In this hand-written file the commented PosX line and the other keys stay where they
            // are, and the new keys are added at the end of VoiceUI, before [Voice], with
            // positions in six decimals.
            File.WriteAllLines(Settings.FilePath, new[] { "[VoiceUI]", "; PosX=0.9", "Enabled=true", "[Voice]", "Language=de" });
            Settings.SaveVoiceUILayout(0.3f, 0.4f, 1.25f);
            Assert.Equal(new[] { "[VoiceUI]", "; PosX=0.9", "Enabled=true", "PosX=0.300000", "PosY=0.400000", "Scale=1.25", "[Voice]", "Language=de" },
                File.ReadAllLines(Settings.FilePath));
        }
    }
}
