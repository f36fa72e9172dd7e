using System;
using System.IO;
using Xunit;

namespace talnoNor.Tests
{
    [Collection("program")]
    public class ServiceTests
    {
        private readonly ProgramFixture _program;

        public ServiceTests(ProgramFixture program)
        {
            _program = program;
        }

        [Fact]
        public void AppVersionIsEight()
        {
            using (Client client = new Client())
            {
                var reply = client.Send(new { id = "1", action = "APP_VERSION" });
                Assert.Equal("1", (string)reply["id"]);
                Assert.True((bool)reply["success"]);
                Assert.Equal("8", (string)reply["data"]);
            }
        }
    }
}
