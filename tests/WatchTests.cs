/*
 * Tests what counts as a nudge while the game is in the background, and the summary shown on
 * return. Each test opens a Session, sometimes with settings, plays events and checks the console
 * text or the lines on screen. New events knock and are counted. A repeat after the cooldown is
 * logged as "still" but not counted. Anything already going on when the player left starts on
 * cooldown and is never counted.
 */
using Xunit;

namespace OdinsNudge.Tests
{
    // What Odin notices while the game is in the background: hits, awake enemies, raids, death, your name.
    public class WatchTests
    {
        [Fact]
        public void HitWhileAwayKnocksAndIsCounted()
        {
            using (Session s = new Session())
            {
                Assert.Contains("Nudge! Damage: hit for 12 by Greydwarf.", s.Do("away; hit 12 Greydwarf"));
                // The second hit falls inside the cooldown but is still counted: 2 hits, 12 + 3 =
                // 15 damage.
                s.Do("hit 3; back; wait 1");
                Assert.StartsWith("[screen] You were hit 2 times (15 damage) while you were away.", s.Screen());
            }
        }

        /// <summary>
        /// 4.9 is just under MinDamage 5; with NudgeOnDamage off hits are ignored; a hit taken
        /// before leaving belongs to no absence.
        /// </summary>
        [Theory]
        [InlineData("[Nudges];MinDamage = 5", "away; hit 4.9")]
        [InlineData("[Nudges];NudgeOnDamage = false", "away; hit 12")]
        [InlineData("", "hit 12; away")]
        public void HitsThatDoNotCount(string settings, string events)
        {
            using (Session s = new Session(settings))
            {
                Assert.DoesNotContain("Nudge!", s.Do(events));
                Assert.Contains("Back in Valheim. Nothing happened.", s.Do("back; wait 1"));
            }
        }

        [Fact]
        public void AwakeEnemyKnocksOnceCountedThenQuietlyEachCooldown()
        {
            using (Session s = new Session())
            {
                Assert.Contains("Nudge! Enemy: Greydwarf 10 m away.", s.Do("away; enemy Greydwarf 10 hunting; wait 1"));
                // The first knock came at 1 s; at 4 s the 5 s cooldown hasn't run out, and at 6 s
                // it has, so the repeat is marked "still".
                Assert.DoesNotContain("Knocked for that", s.Do("wait 3"));
                Assert.Contains("Nudge! Enemy: Greydwarf 10 m away, still.", s.Do("wait 2"));
                // Gone and back: counted again, though inside the cooldown.
                Assert.Contains("Enemy: Greydwarf 10 m away. Knocked for that", s.Do("gone Greydwarf; wait 1; enemy Greydwarf 10; wait 1"));
                s.Do("back; wait 1");
                // The first sighting and the return after "gone" make 2.
                Assert.StartsWith("[screen] 2 things came looking for you while you were away.", s.Screen());
            }
        }

        [Fact]
        public void EnemyAlreadyAwakeStartsOnCooldownAndIsNotCounted()
        {
            using (Session s = new Session())
            {
                // Attacking before the player left: its cooldown runs from leaving, so there is no
                // knock by 4 s and an uncounted repeat by 6 s.
                Assert.DoesNotContain("Nudge!", s.Do("enemy Troll 10 attacking; away; wait 4"));
                Assert.Contains("Nudge! Enemy: Troll 10 m away, still.", s.Do("wait 2"));
                Assert.Contains("0 enemies", s.Do("back; wait 1"));
                // Nothing was counted, so no summary comes up.
                Assert.Empty(s.Screen());
            }
        }

        /// <summary>
        /// The distance is the spawn metres, so the default reach lies between 20.4 and 21 m; calm
        /// creatures aren't awake, animals count only while attacking, and tamed, dead or
        /// training-dummy creatures never count.
        /// </summary>
        [Theory]
        [InlineData("Troll 20.4", true)]
        [InlineData("Troll 21", false)]
        [InlineData("Neck 10 calm", false)]
        [InlineData("Boar 10 animal alerted", false)]
        [InlineData("Boar 10 animal attacking", true)]
        [InlineData("Wolf 10 attacking tamed", false)]
        [InlineData("Draugr 10 attacking dead", false)]
        [InlineData("Dummy 10 attacking dummy", false)]
        public void WhichCreaturesCount(string enemy, bool counted)
        {
            using (Session s = new Session())
            {
                Assert.Equal(counted, s.Do("away; enemy " + enemy + "; wait 1").Contains("Nudge! Enemy"));
            }
        }

        [Fact]
        public void NewRaidKnocksIsCountedAndRepeatsUncounted()
        {
            using (Session s = new Session())
            {
                Assert.Contains("Nudge! Raid: raid army_eikthyr started around you.", s.Do("away; raid army_eikthyr $event_army_start"));
                // 5.5 s on, the cooldown has passed, so the raid knocks again as still on,
                // uncounted.
                Assert.Contains("Nudge! Raid: raid army_eikthyr still on around you.", s.Do("wait 5.5"));
                Assert.Contains("1 raids", s.Do("back"));
                s.Do("wait 1");
                Assert.StartsWith("[screen] A raid started (\"The ground is shaking\") while you were away.", s.Screen());
            }
        }

        [Fact]
        public void RaidAlreadyOnIsNotCounted()
        {
            using (Session s = new Session())
            {
                // A raid already on at leaving gives no knock and stays out of the count.
                Assert.DoesNotContain("Nudge!", s.Do("raid army_eikthyr; away; wait 1"));
                Assert.Contains("0 raids", s.Do("wait 5; back"));
            }
        }

        [Fact]
        public void DeathWhileAwayKnocksAndIsCounted()
        {
            using (Session s = new Session())
            {
                // 150 damage kills, and the death is counted together with the hit.
                Assert.Contains("Nudge! Death: you died.", s.Do("away; hit 150 Troll"));
                s.Do("back; wait 1");
                Assert.StartsWith("[screen] You died and you were hit once (150 damage) while you were away.", s.Screen());
            }
        }

        [Fact]
        public void NameInChatKnocksAndKeepsTheSender()
        {
            using (Session s = new Session())
            {
                // Matching ignores case: RAGNAR in the message, Ragnar in the log.
                Assert.Contains("Nudge! Name: Bjorn said \"Ragnar\"", s.Do("away; chat Bjorn where is RAGNAR?"));
                s.Do("back; wait 1");
                Assert.StartsWith("[screen] Bjorn said your name in chat while you were away.", s.Screen());
            }
        }

        /// <summary>
        /// Extra names are trimmed and matched as whole words, so "rags," counts and "Ragnarok"
        /// doesn't; "x" is listed but is expected not to count, and the player's own lines never
        /// do.
        /// </summary>
        [Theory]
        [InlineData("chat Bjorn hey rags, come here", true)]
        [InlineData("chat Bjorn Ragnarok is coming", false)]
        [InlineData("chat Bjorn x marks the spot", false)]
        [InlineData("chat me Ragnar is here", false)]
        public void NameMustBeAWholeWordFromSomeoneElse(string line, bool counted)
        {
            using (Session s = new Session("[Nudges];ExtraNames = Sigrid, Rags ,x"))
            {
                Assert.Equal(counted, s.Do("away; " + line).Contains("Nudge! Name"));
            }
        }
    }
}
