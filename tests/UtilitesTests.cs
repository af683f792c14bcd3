/*
 * Tests the Utilites username lookup and email check. Each lookup that expects a server reply runs
 * inside a using block around a configured CloudStub. The failure test changes plugin settings
 * through TestEnvironment both inside and after that block.
 */
using pGina.Plugin.SingleUser;
using Xunit;

namespace pGina.Tests
{
    public class UtilitesTests
    {
        public UtilitesTests()
        {
            // xUnit builds a new instance for every test, so this setup runs before each one.
            TestEnvironment.Ensure();
        }

        [Fact]
        public void FetchUsernameReturnsTheUserNameOfAKnownUser()
        {
            using (new CloudStub().Configure())
            {
                var known = new Utilites().fetchUsername("Jane@Example.com");
                Assert.True(known.Success);
                Assert.Equal("jdoe", known.Message);
                // A mixed-case address still resolves to jdoe, and a domain-qualified name returns
                // the part after the backslash.
                Assert.Equal("jane", new Utilites().fetchUsername(@"EXAMPLE\jane").Message);

                var unknown = new Utilites().fetchUsername("nobody@example.com");
                Assert.False(unknown.Success);
                // An unknown address fails with a null message rather than an error code.
                Assert.Null(unknown.Message);
            }
        }

        [Fact]
        public void FetchUsernameReportsUnresolvedHostWhenTheCallFails()
        {
            using (new CloudStub().Configure())
            {
                TestEnvironment.SetPluginValue("APIKey", "wrong-key");
                // A rejected key and, below, an unreachable host both report the same
                // UNRESOLVED_HOST message.
                Assert.Equal("UNRESOLVED_HOST", new Utilites().fetchUsername("jane@example.com").Message);
            }

            // Set after the stub block closes, this points Host at a port from FreePort where the
            // test expects nothing to answer.
            TestEnvironment.SetPluginValue("Host", "http://127.0.0.1:" + TestEnvironment.FreePort() + "/moas");
            var unreachable = new Utilites().fetchUsername("jane@example.com");
            Assert.False(unreachable.Success);
            Assert.Equal("UNRESOLVED_HOST", unreachable.Message);
        }

        [Fact]
        public void IsValidEmailAcceptsOnlyAWholeAddress()
        {
            var utilites = new Utilites();
            Assert.True(utilites.isValidEmail("jane@example.com"));
            // A trailing dot must be rejected, so the check has to cover the whole string, not
            // just a prefix.
            Assert.False(utilites.isValidEmail("jane@example.com."));
            Assert.False(utilites.isValidEmail(""));
        }
    }
}
