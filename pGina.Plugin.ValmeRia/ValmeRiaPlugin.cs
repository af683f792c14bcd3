namespace pGina.Plugin.ValmeRia
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Security;
    using System.Reflection;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Web.Script.Serialization;

    using Microsoft.Win32;

    using pGina.Shared.Interfaces;
    using pGina.Shared.Types;

    /// <summary>
    /// Provides authentication and authorization against an Ixlevik User Management server.
    /// </summary>
    public class ValmeRiaPlugin : IPluginAuthentication, IPluginAuthorization, IPluginAuthenticationGateway, IPluginBase
    {
        private const string kAuthenticateURI = "/api/v1/auth";
        private const string kPasswordURI = "/api/v1/password";

        /// <summary>
        /// Gets the description of the plugin.
        /// </summary>
        public string Description
        {
            get { return "A plugin that authenticates against an ValmeRia server."; }
        }

        /// <summary>
        /// Gets the name of the plugin.
        /// </summary>
        public string Name
        {
            get { return "Ixlevik User Management"; }
        }

        /// <summary>
        /// Gets the globally unique identifier of the plugin.
        /// </summary>
        public Guid Uuid
        {
            get { return ms_uuid; }
        }

        /// <summary>
        /// Gets the version string of the plugin.
        /// </summary>
        public string Version
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        /// <summary>
        /// Invoked during pGina startup to give chance for initialization tasks.
        /// </summary>
        public void Starting()
        {
        }

        /// <summary>
        /// Invoked during pGina shutdown to give a chance for cleanup tasks.
        /// </summary>
        public void Stopping()
        {
        }

        /// <summary>
        /// Serializes dictionary into a JSON string.
        /// </summary>
        /// <param name="dictionary">
        /// A dictionary to be serialized (string->string).
        /// </param>
        /// <returns>
        /// JSON-encoded string.
        /// </returns>
        private static string EncodeRequestData(Dictionary<string, string> dictionary)
        {
            var serializer = new JavaScriptSerializer();
            return serializer.Serialize(dictionary);
        }

        /// <summary>
        /// Gets the IP address of the remote authentication server.
        /// </summary>
        /// <returns>
        /// IP address of the authentication server.
        /// </returns>
        private static string GetServerAddress()
        {
            var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            using (var key = root.OpenSubKey(@"Software\Ixlevik Communications\ValmeRia", writable: false))
            {
                return key != null ? key.GetValue("Address") as string : null;
            }
        }

        /// <summary>
        /// Authenticates a user against the remote authentication server.
        /// </summary>
        /// <param name="properties">
        /// Logon properties holding user's name and password.
        /// </param>
        /// <returns>
        /// Authentication status as a result.
        /// </returns>
        BooleanResult IPluginAuthentication.AuthenticateUser(SessionProperties properties)
        {
            var result = new AuthenticationResult
            {
                Status = AuthenticationStatus.Success,
                Message = null
            };

            var userInfo = properties.GetTrackedSingle<UserInformation>();

            var dictionary = new Dictionary<string, string>
            {
                { "name", userInfo.Username ?? string.Empty },
                { "password", userInfo.Password ?? string.Empty },
                { "type", "host" },
                { "resource", Environment.MachineName }
            };

            var payload = EncodeRequestData(dictionary);

            var response = HttpPut(kAuthenticateURI, payload);
            if (response == null)
            {
                result.Status = AuthenticationStatus.NoConnection;
                result.Message = "Cannot connect to Ixlevik User Management server.";
            }
            else if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.NoContent)
            {
                using (var stream = response.GetResponseStream())
                {
                    using (var reader = new StreamReader(stream))
                    {
                        result.Status = AuthenticationStatus.Failure;
                        result.Message = string.Format("The server returned the following error:\n{0}.", reader.ReadToEnd().TrimEnd('\n'));
                    }
                }
            }

            // Hands the connection back to the pool whatever the status.
            response?.Close();

            // Save the status for later, when we know if we authenticated the user or not.
            properties.AddTrackedSingle(result);
            return new BooleanResult { Success = result.Status == AuthenticationStatus.Success, Message = result.Message };
        }

        /// <summary>
        /// Checks and removes temporary variable holding the result of authentication with ValmeRia server.
        /// </summary>
        /// <param name="properties">
        /// Logon properties for the current session.
        /// </param>
        /// <returns>
        /// Authentication status.
        /// </returns>
        BooleanResult IPluginAuthorization.AuthorizeUser(SessionProperties properties)
        {
            var outcome = new BooleanResult { Success = false, Message = "User is not authenticated." };

            try
            {
                var local = properties.GetTrackedSingle<AuthenticationResult>();
                if (local != null)
                {
                    outcome = new BooleanResult { Success = local.Status != AuthenticationStatus.Failure, Message = local.Message };
                    properties.AddTrackedSingle<AuthenticationResult>(null);
                }
            }
            catch (KeyNotFoundException)
            {
            }

            return outcome;
        }

        /// <summary>
        /// Adds users to Remote Desktop Users group.
        /// </summary>
        /// <param name="properties">
        /// Session properties for the current session.
        /// </param>
        /// <returns>
        /// Authentication status (always succeeds).
        /// </returns>
        BooleanResult IPluginAuthenticationGateway.AuthenticatedUserGateway(SessionProperties properties)
        {
            if (IsUserAuthenticated(properties))
            {
                var userInfo = properties.GetTrackedSingle<UserInformation>();
                userInfo.AddGroup(new GroupInformation { Name = "Remote Desktop Users" });
            }

            return new BooleanResult { Success = true };
        }

        /// <summary>
        /// Gets a boolean value indicating whether user is authenticated.
        /// </summary>
        /// <param name="properties">
        /// Session properties for the current session.
        /// </param>
        /// <returns>
        /// true if the user is authenticated, false otherwise.
        /// </returns>
        private bool IsUserAuthenticated(SessionProperties properties)
        {
            bool state;
            try
            {
                state = properties.GetTrackedSingle<PluginActivityInformation>().GetAuthenticationResult(Uuid).Success;
            }
            catch (KeyNotFoundException)
            {
                state = false;
            }

            return state;
        }

        /// <summary>
        /// Makes an HTTP PUT request to the remote server.
        /// </summary>
        /// <param name="uri">
        /// URI of a resource.
        /// </param>
        /// <param name="payload">
        /// Data send in a request.
        /// </param>
        /// <returns>
        /// Reponse object or null on error.
        /// </returns>
        private static HttpWebResponse HttpPut(string uri, string payload)
        {
            var server = GetServerAddress();
            if (server == null)
            {
                return null;
            }

            var request = (HttpWebRequest)WebRequest.Create(string.Format("https://{0}{1}", server, uri));
            var payloadBytes = Encoding.UTF8.GetBytes(payload);

            request.Method = "PUT";
            request.ContentType = "application/json";
            request.Accept = "application/json";
            request.ContentLength = payloadBytes.Length;

            try
            {
                using (new ServerCertificateValidator())
                {
                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(payloadBytes, 0, payloadBytes.Length);
                    }

                    return request.GetResponse() as HttpWebResponse;
                }
            }
            catch (WebException ex)
            {
                return ex.Status == WebExceptionStatus.ProtocolError ? ex.Response as HttpWebResponse : null;
            }
        }

        /// <summary>
        /// Summarizes the outcome of authentication with ValmeRia server.
        /// </summary>
        private class AuthenticationResult
        {
            /// <summary>
            /// Authentication status.
            /// </summary>
            public AuthenticationStatus Status;

            /// <summary>
            /// Authentication result message.
            /// </summary>
            public string Message;
        }

        /// <summary>
        /// Authentication status.
        /// </summary>
        private enum AuthenticationStatus
        {
            Success,
            Failure,
            NoConnection
        }

        /// <summary>
        /// Global temporarily changes the server validation callback and restores the original callback when disposed.
        /// </summary>
        private class ServerCertificateValidator : IDisposable
        {
            public ServerCertificateValidator()
            {
                ServicePointManager.ServerCertificateValidationCallback += Callback;
            }

            private bool Callback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
            {
                return sslPolicyErrors == SslPolicyErrors.None;
            }

            public void Dispose()
            {
                ServicePointManager.ServerCertificateValidationCallback -= Callback;
            }
        }

        /// <summary>
        /// A globally unique identifier of the plugin.
        /// </summary>
        public static Guid ms_uuid = new Guid("{FC10D0F1-6339-4685-9D8D-83971A39C66E}");
    }
}
