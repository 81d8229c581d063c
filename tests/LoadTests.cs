/*
 * Loads the plug-in through a Session and checks its startup log, the settings it reads, its
 * Harmony patches on three hooks, and that ending the session removes only its own patches.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace OdinsNudge.Tests
{
    public class LoadTests
    {
        private static readonly MethodBase[] Hooks =
        {
            AccessTools.Method(typeof(Player), "OnDamaged"),
            AccessTools.Method(typeof(Player), "OnDeath"),
            AccessTools.Method(typeof(Chat), "OnNewChatMessage"),
        };

        private static void Other() { }

        [Fact]
        public void LoadsSettingsPatchesHooksAndUnpatchesOnlyItsOwn()
        {
            Harmony other = new Harmony("someone.else");
            // A patch under another id on OnDeath, which has to survive the plug-in's unpatching.
            other.Patch(Hooks[1], postfix: new HarmonyMethod(typeof(LoadTests), nameof(Other)));
            try
            {
                using (Session s = new Session("[General];Cooldown = 1000;[Nudges];MinDamage = 7;ExtraNames = Rags"))
                {
                    Assert.Contains("[Info   :Odin's Nudge] Odin's Nudge 0.1.1 loaded. Odin will tap your shoulder.", s.Output);
                    // Cooldown 1000 in the file is expected back as 300, the top of its range,
                    // clamped when ConfigEntry is set.
                    Assert.Equal(300f, Plugin.Cooldown.Value);
                    Assert.Equal(7f, Plugin.MinDamage.Value);
                    Assert.Equal("Rags", Plugin.ExtraNames.Value);
                    Assert.True(Plugin.Enabled.Value);
                    Assert.All(Hooks, h => Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(h).Owners));
                    Assert.NotNull(Nudge.Instance);
                }
                Assert.Null(Nudge.Instance);
                // A hook left with no patches can give no patch info, hence the empty fallback.
                Assert.All(Hooks, h => Assert.DoesNotContain(Plugin.Guid, Harmony.GetPatchInfo(h)?.Owners ?? Enumerable.Empty<string>()));
                Assert.Contains("someone.else", Harmony.GetPatchInfo(Hooks[1]).Owners);
            }
            finally
            {
                // Removes the other id's patch so later tests start without it.
                other.UnpatchAll(other.Id);
            }
        }
    }
}
