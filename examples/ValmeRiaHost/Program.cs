/*
 * Runs one logon through the ValmeRia plugin from the command line. It builds session properties
 * from the two arguments and runs authentication, authorization and the gateway stage on those
 * same properties, in that order. It prints each result and the user's groups.
 */
using System;
using System.Linq;
using pGina.Plugin.ValmeRia;
using pGina.Shared.Interfaces;
using pGina.Shared.Types;

namespace ValmeRiaHost
{
    /// <summary>
    /// Does the plugin host's part for one logon: runs the ValmeRia plugin's authentication,
    /// authorization and gateway stages for a user name and password, and prints each result.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Any count other than two prints usage and exits with 2, which keeps it apart from 1
            // for a failed authentication.
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: ValmeRiaHost.exe USERNAME PASSWORD");
                return 2;
            }

            var plugin = new ValmeRiaPlugin();
            plugin.Starting();

            var user = new UserInformation { Username = args[0], Password = args[1] };
            var activity = new PluginActivityInformation();
            var properties = new SessionProperties();
            properties.AddTrackedSingle(user);
            properties.AddTrackedSingle(activity);

            BooleanResult authentication = ((IPluginAuthentication)plugin).AuthenticateUser(properties);
            // The authentication result is recorded under the plugin's Uuid in the tracked
            // activity before the later stages run with the same properties.
            activity.AddAuthenticateResult(plugin.Uuid, authentication);
            Print("AuthenticateUser", authentication);
            Print("AuthorizeUser", ((IPluginAuthorization)plugin).AuthorizeUser(properties));
            Print("AuthenticatedUserGateway", ((IPluginAuthenticationGateway)plugin).AuthenticatedUserGateway(properties));
            Console.WriteLine("Groups: {0}", string.Join(", ", user.Groups.Select(group => group.Name)));

            plugin.Stopping();
            // Only the authentication stage sets the exit code; authorization and gateway results
            // are printed but not returned.
            return authentication.Success ? 0 : 1;
        }

        private static void Print(string stage, BooleanResult result)
        {
            Console.WriteLine("{0}: Success={1} Message={2}", stage, result.Success, result.Message);
        }
    }
}
