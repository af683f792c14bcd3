/*
 * Looks up a user through a remote admin API and checks email address syntax. The constructor
 * reads the host, customer key and API key from the plugin's settings. fetchUsername sends a
 * signed JSON POST with those values and maps the reply to a BooleanResult. On success the result
 * carries the returned username in Message. isValidEmail is a standalone syntax check.
 */
using System;
using System.Security.Cryptography;
using System.Net;
using System.Text;
using System.IO;
using Newtonsoft.Json;
using log4net;
using pGina.Shared.Types;
using pGina.Plugin.TFAAuth;

namespace pGina.Plugin.SingleUser
{
    /// <summary>
    /// Json.NET fills these by property name from the reply body, and status is compared against
    /// "SUCCESS".
    /// </summary>
    class GetUserApiResponse
    {
        public string status { get; set; }
        public string username { get; set; }
    }

    class Utilites
    {

        private ILog m_logger;
        /// <summary>
        /// Static, so every instance shares one settings object keyed by the plugin's UUID.
        /// </summary>
        private static dynamic m_settings = new pGina.Shared.Settings.pGinaDynamicSettings(PluginImpl.PluginUuid);
        string host;
        string customerKey;
        string apiKey;

        /// <summary>
        /// host is joined directly to the URL path, so it must carry the scheme and have no
        /// trailing slash.
        /// </summary>
        public Utilites()
        {
            m_logger = LogManager.GetLogger("2FAAuthnPromptUI");
            host = m_settings.GetSetting("Host");
            customerKey = m_settings.GetSetting("CustomerKey");
            apiKey = m_settings.GetSetting("APIKey");
        }

        /* Method to fetch email of the user from melroNix */
        internal BooleanResult fetchUsername(string username)
        {
            m_logger.Debug("In callMelroNixAPI function");

            var urlPath = "/api/admin/users/get";
            m_logger.Debug("Calling melroNix API for Fetching user email");
            // JsonConvert.ToString quotes and escapes each value, so a username such as a"b
            // becomes "a\"b" and the body stays valid JSON.
            string reqData = "{" +
                            "\"customerKey\":" + JsonConvert.ToString(customerKey) + "," +
                            "\"username\":" + JsonConvert.ToString(username) +
                            "}";

            try
            {
                string url = host + urlPath;
                m_logger.DebugFormat("Fetching details from : {0}", url);
                // This sets the protocol for the whole process, not only this request.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                /* Creating HTTPS request with appropiate headers. */
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
                webRequest.Method = "POST";
                webRequest.ContentType = "application/json";
                // The timestamp is whole milliseconds since the Unix epoch, sent both in a header
                // and inside the hash.
                TimeSpan timeSpan = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                var timestamp = ((long)timeSpan.TotalMilliseconds).ToString();
                // The signature is SHA-512 over customerKey, timestamp and apiKey joined with no
                // separators. BitConverter gives pairs like "AB-CD", and removing the dashes
                // leaves 128 uppercase hex characters.
                string stringToHash = customerKey + timestamp + apiKey;
                string hashValue;
                using (var sha512Hash = SHA512.Create())
                {
                    var data = Encoding.UTF8.GetBytes(stringToHash);
                    hashValue = BitConverter.ToString(sha512Hash.ComputeHash(data)).Replace("-", string.Empty);
                }
                webRequest.Headers.Add("Customer-Key", customerKey);
                webRequest.Headers.Add("Timestamp", timestamp);
                webRequest.Headers.Add("Authorization", hashValue);
                m_logger.DebugFormat("API request data - {0}", reqData);
                // Disposing the writer flushes the body and closes the request stream before
                // GetResponse is called.
                using(var stream = webRequest.GetRequestStream())
                {
                    using(var sw = new StreamWriter(stream, Encoding.UTF8))
                    {
                        sw.Write(reqData);
                    }
                }

                // If GetResponse throws, response stays null, and the using below then throws, so
                // control reaches the outer catch.
                HttpWebResponse response = null;
                try{
                    response = (HttpWebResponse)webRequest.GetResponse();
                }catch(Exception e){
                    m_logger.DebugFormat("This program is expected to throw WebException on successful run." +
                                                "Exception Message :{0}", e.Message);
                }

                using (Stream responseStream = response.GetResponseStream())
                {
                    if (responseStream != null)
                        using (StreamReader reader = new StreamReader(responseStream))
                        {
                            var result = reader.ReadToEnd();
                            var jsonObject = JsonConvert.DeserializeObject<GetUserApiResponse>(result);
                            m_logger.DebugFormat("Response status from melroNix API - {0}", jsonObject.status);
                            // Any other status falls through to the final return, with Success
                            // false and no message.
                            if(jsonObject.status == "SUCCESS")
                            {
                                var fetchedUsername = jsonObject.username;
                                return new BooleanResult { Success = true, Message =  fetchedUsername};
                            }
                        }
                }

            }
            catch (Exception ex)
            {
                // Every exception in the request path, whatever its cause, is reported with the
                // same UNRESOLVED_HOST message.
                m_logger.DebugFormat("Error occured trying to call melroNix API - {0}",ex.Message);
                    return new BooleanResult { Success = false, Message = "UNRESOLVED_HOST"}; 
            }

            return new BooleanResult { Success = false }; 
        }

        internal bool isValidEmail(string email)
        {
            string trimmedEmail = email.Trim();

		    if (trimmedEmail.EndsWith("."))
			    return false;
		    try
		    {
                var addr = new System.Net.Mail.MailAddress(email);
                return addr.Address == trimmedEmail;
            }
		    catch
		    {
			    return false;
		    }
        }
    }
}
