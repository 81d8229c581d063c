/*
 * Drives a game session with semicolon-separated command scripts and checks the one line shown on
 * coming back: when it appears and fades, when it is left out, the order of its parts, and how its
 * sign-off varies. The tests also cover its hiding with the HUD, its scale, and which notes reach
 * the debug log. Screen() gives what is currently on screen, and Do() returns the output of the
 * commands it runs.
 */
using System.Linq;
using TMPro;
using UnityEngine.UI;
using Xunit;

namespace OdinsNudge.Tests
{
    // Coming back: Odin's one line, its size, and the debug log.
    public class WelcomeTests
    {
        [Fact]
        public void WelcomeBackShowsOneLineAfterADelayThatFadesOut()
        {
            using (Session s = new Session())
            {
                // At 0.4 s after coming back nothing is shown yet, and by 0.7 s (after the next
                // wait) the line is there, so the delay falls between those two times.
                s.Do("away; hit 12; back; wait 0.4");
                Assert.Empty(s.Screen());
                s.Do("wait 0.3");
                Assert.Matches(@"^\[screen\] You were hit once \(12 damage\) while you were away\. \S.*$", s.Screen());
                // After 5.5 s more, no text object starting with the message remains.
                s.Do("wait 5.5");
                Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<TMP_Text>(), t => t.text != null && t.text.StartsWith("You were hit"));
            }
        }

        [Theory]
        [InlineData("", "away; back; wait 1")]
        [InlineData("[Messages];WelcomeBack = false", "away; hit 12; back; wait 1")]
        public void NoLineWhenNothingHappenedOrSwitchedOff(string settings, string events)
        {
            using (Session s = new Session(settings))
            {
                s.Do(events);
                Assert.Empty(s.Screen());
            }
        }

        [Fact]
        public void SummaryOrdersBySeverityAndJoinsWithAnd()
        {
            using (Session s = new Session())
            {
                // Events are given out of order, and the chat mention and enemy come first. The
                // expected sentence follows severity instead, with death first and the mention
                // last, and joins only its final item with "and".
                s.Do("away; chat Bjorn Ragnar?; enemy Troll 5; wait 1; raid army_eikthyr $event_army_start; hit 100 Troll; back; wait 1");
                Assert.Matches("^\\[screen\\] You died, a raid started \\(\"The ground is shaking\"\\), you were hit once \\(100 damage\\), " +
                    "something came looking for you and Bjorn said your name in chat while you were away\\. " +
                    "(Odin did knock\\.|Odin knocked\\. You were busy\\. Being dead, mostly\\.|Odin would rather you heard it from him\\.)$", s.Screen());
            }
        }

        [Fact]
        public void SignOffIsNeverTheSameTwiceInARow()
        {
            using (Session s = new Session())
            {
                for (int i = 0; i < 6; i++)
                {
                    s.Do("away; hit 5; back; wait 6");
                }
                // The +6 skips "away." and the following space, so each entry is just the
                // sign-off.
                string[] signOffs = s.Screen().Split('\n').Select(l => l.Substring(l.IndexOf("away.") + 6)).ToArray();
                Assert.Equal(6, signOffs.Length);
                // Pairing the list shifted by one against itself compares each sign-off with the
                // one before it.
                Assert.All(signOffs.Skip(1).Zip(signOffs), pair => Assert.NotEqual(pair.First, pair.Second));
            }
        }

        [Fact]
        public void LineIsHiddenWhileTheHudIs()
        {
            using (Session s = new Session())
            {
                s.Do("hud off; away; hit 12; back; wait 1");
                Assert.Empty(s.Screen());
                // The line held back while the HUD was off shows up once it is turned back on.
                Assert.Contains("[screen] You were hit once", s.Do("hud on"));
            }
        }

        [Fact]
        public void TextScaleFollowsScreenGuiScaleAndTextScale()
        {
            using (Session s = new Session("[Messages];TextScale = 1.5"))
            {
                try
                {
                    s.Do("screen 2560 1440; guiscale 1.1; away; hit 5; back; wait 1");
                    // 1.1 × 1.5 = 1.65 for GUI scale times TextScale. At 2560x1440 that is 4/3
                    // larger, giving 2.2; at 1920x1440 it stays at 1.65.
                    Assert.Equal(2.2f, UnityEngine.Object.FindObjectsOfType<CanvasScaler>().Single().scaleFactor, 0.001f);
                    Assert.Contains("Text scale 2.2: screen 2560x1440, game GUI scale 1.1, TextScale 1.5.", s.Output);
                    Assert.Contains("Text scale 1.65: screen 1920x1440", s.Do("screen 1920 1440"));
                    Assert.Equal(1.65f, UnityEngine.Object.FindObjectsOfType<CanvasScaler>().Single().scaleFactor, 0.001f);
                }
                finally
                {
                    // This puts the screen and GUI scale back to the values the debug-log test
                    // expects in its "Text scale 1" note.
                    s.Do("screen 1920 1080; guiscale 1");
                }
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DebugLogWritesWhatHappens(bool on)
        {
            using (Session s = new Session("[Debug];DebugLog = " + on))
            {
                string log = s.Do("away; enemy Troll 5; wait 1; hit 5; hit 5; back; wait 1");
                string[] notes =
                {
                    "Valheim is in the background. Odin is watching (0 awake enemies about already).",
                    "Nudge! Enemy: Troll 5 m away. Flash off, sound knock.",
                    "Damage: hit for 5 by the world. Knocked for that 0 s ago",
                    "Back in Valheim: 2 hits (10 damage), 0 deaths, 1 enemies, 0 raids, 0 mentions.",
                    "Text scale 1: screen 1920x1080, game GUI scale 1, TextScale 1.",
                };
                // Each note must appear exactly when DebugLog is on.
                Assert.All(notes, n => Assert.Equal(on, log.Contains(n)));
                // The sound count is the same either way, so the switch affects only the log.
                Assert.Equal(2, Session.Count(log, "[sound]"));
            }
        }
    }
}
