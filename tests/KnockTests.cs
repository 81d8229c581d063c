/*
 * Tests the knock that a nudge plays. Each test opens a Session, sometimes with settings text,
 * feeds it events and checks the console text that comes back. The tests cover the built-in knock,
 * WAV files from the config folder in 16-bit PCM and 32-bit float form, the settings that keep it
 * silent, the cooldown between knocks and the Enabled switch.
 */
using System;
using System.IO;
using Xunit;

namespace OdinsNudge.Tests
{
    // The knock itself: flash and sound, held back by the cooldown, stopped by the master switch.
    public class KnockTests
    {
        [Fact]
        public void KnockPlaysTheKnockAndFlashIsOffHere()
        {
            using (Session s = new Session())
            {
                string knock = s.Do("away; hit 5");
                Assert.Contains("[sound] knock: 1 ch, 44100 Hz, 0.7 s", knock);
                Assert.Contains("Flash off, sound knock.", knock);
                Assert.Contains("Back in Valheim", s.Do("back"));
            }
        }

        [Theory]
        [InlineData(1, 16, "odin16.wav: 2 ch, 22050 Hz, 0.5 s, peak 0.5, volume 0.3")]
        [InlineData(3, 32, "odinfloat.wav: 2 ch, 22050 Hz, 0.5 s, peak 0.25, volume 0.3")]
        public void WavFileFromTheConfigFolderPlays(short format, short bits, string played)
        {
            string name = played.Substring(0, played.IndexOf(':'));
            using (Session s = new Session("[Sound];Volume = 0.3;Sound = " + name))
            {
                // 11025 stereo frames at 22050 Hz last 0.5 s; a frame is 2 × bits / 8 bytes, so 4
                // bytes for 16-bit and 8 for float.
                byte[] samples = new byte[11025 * 2 * bits / 8];
                if (bits == 16)
                {
                    // Offset 6 is the right channel of the second frame; 16384 is half of 16-bit
                    // full scale, hence peak 0.5.
                    BitConverter.TryWriteBytes(samples.AsSpan(6), (short)16384);
                }
                else
                {
                    // Offset 12 is the right channel of the second float frame, hence peak 0.25.
                    BitConverter.TryWriteBytes(samples.AsSpan(12), 0.25f);
                }
                using (BinaryWriter w = new BinaryWriter(File.Create(Path.Combine(s.Folder, name))))
                {
                    // A standard 44-byte WAVE header: the RIFF size is 36 plus the data size, then
                    // a 16-byte fmt chunk (format 1 PCM or 3 IEEE float, 2 channels, 22050 Hz,
                    // byte rate and block align from the bit depth), then the data chunk.
                    w.Write("RIFF"u8);
                    w.Write(36 + samples.Length);
                    w.Write("WAVEfmt "u8);
                    w.Write(16);
                    w.Write(format);
                    w.Write((short)2);
                    w.Write(22050);
                    w.Write(22050 * 2 * bits / 8);
                    w.Write((short)(2 * bits / 8));
                    w.Write(bits);
                    w.Write("data"u8);
                    w.Write(samples.Length);
                    w.Write(samples);
                }
                Assert.Contains("[sound] " + played, s.Do("away; hit 5"));
            }
        }

        [Theory]
        [InlineData("Sound = none", "sound none.")]
        [InlineData("Sound = nowhere.wav", "[Warning:Odin's Nudge] Can't play sound \"nowhere.wav\"")]
        [InlineData("Volume = 0", "sound knock.")]
        public void NothingPlays(string setting, string logged)
        {
            using (Session s = new Session("[Sound];" + setting))
            {
                string knock = s.Do("away; hit 5");
                Assert.Contains(logged, knock);
                Assert.DoesNotContain("[sound]", knock);
            }
        }

        [Fact]
        public void SecondKnockInsideCooldownOnlyLogsAndEachAbsenceStartsAfresh()
        {
            using (Session s = new Session())
            {
                // Hit 6 comes two seconds after the first knock, inside the cooldown; "2 s ago"
                // plus "next in 3 s" imply a 5 s default.
                string twice = s.Do("away; hit 5; wait 2; hit 6");
                Assert.Equal(1, Session.Count(twice, "[sound]"));
                Assert.Contains("Damage: hit for 6 by the world. Knocked for that 2 s ago; next knock in 3 s if it keeps up.", twice);
                // Coming back ends the absence, so the next absence knocks at once even a second
                // later, and its summary counts only its own hit.
                s.Do("back; wait 1");
                Assert.Equal(1, Session.Count(s.Do("away; hit 7"), "[sound]"));
                s.Do("back; wait 1");
                Assert.Contains("[screen] You were hit once (7 damage)", s.Screen());
            }
        }

        [Fact]
        public void MasterSwitchStopsEveryNudge()
        {
            using (Session s = new Session("[General];Enabled = false"))
            {
                // Every kind of event, a 200 hit among them, yet nothing is logged as a nudge,
                // played or shown.
                string all = s.Do("away; hit 5; enemy Troll 5; raid army_eikthyr; chat Bjorn Ragnar!; hit 200; wait 6; back; wait 1");
                Assert.DoesNotContain("Nudge!", all);
                Assert.DoesNotContain("[sound]", all);
                Assert.Empty(s.Screen());
            }
        }
    }
}
