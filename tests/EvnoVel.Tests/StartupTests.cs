using System.Linq;
using Xunit;

namespace EvnoVel.Tests
{
    /// <summary>
    /// Start-up through ThisAddIn as the Outlook host joins it (the start itself is the
    /// fixture's: a first run, where Options is filled with a locked account, then a good one).
    /// </summary>
    [Collection("AddIn")]
    public class StartupTests
    {
        private readonly AddInFixture fixture;

        public StartupTests(AddInFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void FirstRunOptionsLoginEndsInNoLicensedWithTheMenusDisabled()
        {
            Assert.Equal(3, fixture.StartupDialogs.Count);
            Assert.Equal("Options", fixture.StartupDialogs[0]);
            Assert.Contains("account is locked", fixture.StartupDialogs[1]);
            Assert.Contains("not licensed", fixture.StartupDialogs[2]);
            Assert.Contains(fixture.ServerLog, l => l.StartsWith("login user=" + AddInFixture.LockedUser + " refused account locked"));
            Assert.Contains(fixture.ServerLog, l => l.StartsWith("login ok user=" + AddInFixture.User + " moduleenabled=N"));
            Assert.Equal(new[] { "OptionsButton", "AboutButton" }, fixture.StartupRibbon);
        }
    }
}
