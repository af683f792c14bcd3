/*
 * Drives ValmeRiaPlugin through its authentication, authorization and gateway stages against a
 * local server process. The nested stub starts that process and writes its address into the
 * settings key the plugin reads. Logon builds the session properties that every stage reads.
 * Between stages it records the authentication result so the authorization stage sees it. The last
 * test clears the address to check the message reported when no server can be reached.
 */
using System.Linq;
using pGina.Plugin.ValmeRia;
using pGina.Shared.Interfaces;
using pGina.Shared.Types;
using Xunit;

namespace pGina.Tests
{
    public class ValmeRiaPluginTests
    {
        /// <summary>
        /// Both the stub and the no-address test write the Address value under this key.
        /// </summary>
        private const string ServerKeyPath = @"Software\Ixlevik Communications\ValmeRia";

        /// <summary>
        /// The ValmeRia server stand-in (stubs/valmeria_stub.py), which knows alice:secret.
        /// </summary>
        private sealed class ValmeRiaStub : StubServer
        {
            /// <summary>
            /// The base gets the script path and an argument builder that ignores the port and
            /// always adds the known user. Once the base sets Port, the plugin is pointed at
            /// localhost on that port.
            /// </summary>
            public ValmeRiaStub()
                : base("stubs/valmeria_stub.py", port => "--user alice:secret", 0)
            {
                TestEnvironment.SetValue(ServerKeyPath, "Address", "localhost:" + Port);
            }
        }

        public ValmeRiaPluginTests()
        {
            TestEnvironment.Ensure();
        }

        /// <summary>
        /// Runs the plugin's three stages as the host does, recording the authentication result
        /// for the plugin in between.
        /// </summary>
        private static (BooleanResult Authentication, BooleanResult Authorization, UserInformation User) Logon(string name, string password)
        {
            var plugin = new ValmeRiaPlugin();
            // The plugin reads the credentials from this tracked object and adds groups to it, so
            // the caller inspects the same instance.
            var user = new UserInformation { Username = name, Password = password };
            var activity = new PluginActivityInformation();
            var properties = new SessionProperties();
            properties.AddTrackedSingle(user);
            properties.AddTrackedSingle(activity);

            BooleanResult authentication = ((IPluginAuthentication)plugin).AuthenticateUser(properties);
            // Recorded under the plugin's Uuid, mirroring what the host stores before it calls
            // authorization.
            activity.AddAuthenticateResult(plugin.Uuid, authentication);
            BooleanResult authorization = ((IPluginAuthorization)plugin).AuthorizeUser(properties);
            // The gateway stage must succeed even for a rejected logon, because the wrong-password
            // case passes through here as well.
            Assert.True(((IPluginAuthenticationGateway)plugin).AuthenticatedUserGateway(properties).Success);
            return (authentication, authorization, user);
        }

        [Fact]
        public void TheServerDecidesAuthenticationAuthorizationAndGroups()
        {
            using (new ValmeRiaStub())
            {
                var good = Logon("alice", "secret");
                Assert.True(good.Authentication.Success, good.Authentication.Message);
                Assert.True(good.Authorization.Success);
                // The server supplies exactly one group for the known user.
                Assert.Equal(new[] { "Remote Desktop Users" }, good.User.Groups.Select(group => group.Name));

                var wrong = Logon("alice", "wrong");
                Assert.False(wrong.Authentication.Success);
                Assert.Contains("invalid user name or password", wrong.Authentication.Message);
                Assert.False(wrong.Authorization.Success);
                // A failed authentication also fails authorization and leaves the user with no
                // groups.
                Assert.Empty(wrong.User.Groups);
            }
        }

        [Fact]
        public void WithoutAnAddressNoConnectionIsReported()
        {
            // Setting Address to null outside any stub leaves the plugin with no server to
            // contact.
            TestEnvironment.SetValue(ServerKeyPath, "Address", null);

            Assert.Equal("Cannot connect to Ixlevik User Management server.", Logon("alice", "secret").Authentication.Message);
        }
    }
}
