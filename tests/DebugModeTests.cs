/*
 * Runs the service with a copy of its Web.config in which setting values of False become True. It
 * checks that the token can then come from the query string and comes back unchanged.
 */
using System;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The service with a web.config that turns DebugMode and DisableTokenCycling on.
    /// </summary>
    public class DebugSiteFixture : ServiceFixture
    {
        public DebugSiteFixture() : base(WriteWebConfig())
        {
        }

        private static string WriteWebConfig()
        {
            var config = Path.GetTempFileName();
            // The swap is plain text, so every <value>False</value> in the file turns True. The
            // copy goes to a temporary file that the base fixture starts the service with.
            File.WriteAllText(config, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Web.config")).Replace("<value>False</value>", "<value>True</value>"));
            return config;
        }
    }

    public class DebugModeTests : IClassFixture<DebugSiteFixture>
    {
        private readonly DebugSiteFixture service;

        public DebugModeTests(DebugSiteFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void DebugModeReadsTheQueryStringTokenAndDisableTokenCyclingKeepsIt()
        {
            var token = service.SignIn("fay");

            var reply = service.Get("GetUserInfo?AuthenticationToken=" + token, null);
            Assert.True((bool)reply["Succeeded"]);
            Assert.Equal(token, (Guid)reply["Token"]);
        }
    }
}
