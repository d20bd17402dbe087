/*
 * Checks that GET /version returns exactly the version string of the assembly that holds the
 * service's Startup type.
 */
using System.Threading.Tasks;
using Xunit;

namespace SolManConnector.Tests
{
    [Collection("service")]
    public class ValuesTests
    {
        private readonly ServiceFixture _fixture;

        public ValuesTests(ServiceFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public async Task Version_AnswersTheServiceVersion()
        {
            var version = await _fixture.Service.GetStringAsync("/version");

            Assert.Equal(typeof(SapSolManConnector.Startup).Assembly.GetName().Version.ToString(), version);
        }
    }
}
