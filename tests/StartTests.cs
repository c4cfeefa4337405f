using Xunit;

namespace Impostor.Tests
{
    [Collection("program")]
    public class StartTests
    {
        private readonly ProgramFixture program;

        public StartTests(ProgramFixture program)
        {
            this.program = program;
        }

        [Fact]
        public void StartOpensTheWindowSearchingForDevices()
        {
            // Compares the first title and status recorded, not the current ones, which later
            // tests change.
            Assert.Equal("CRMX Update Utility", program.FirstTitle);
            Assert.Equal("Searching for devices...", program.FirstStatus);
        }
    }
}
