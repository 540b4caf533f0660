using System.IO;
using Rage;
using Xunit;

namespace CustomInjuredMod.Tests
{
    public class JobTests
    {
        [Fact]
        public void Load_WritesTheDefaultSettingsWhenAbsent()
        {
            using (var game = new Session())
            {
                Assert.Contains("HealthThreshold=115", File.ReadAllText(game.IniPath));
                Assert.True(game.Shown("CustomInjuredState loaded successfully!"));
            }
        }
    }
}
