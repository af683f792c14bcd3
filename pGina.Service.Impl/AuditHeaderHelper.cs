using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using log4net;

namespace pGina.Service.Impl
{
    /// <summary>
    /// Helper class for generating audit headers required by the digital-audit service.
    /// </summary>
    public class AuditHeaderHelper
    {
        /// <summary>
        /// Both keys are read through delegates on every call, so a value changed in the registry
        /// is used on the next header build.
        /// </summary>
        private readonly Func<string> m_getCustomerKey;
        private readonly Func<string> m_getApiKey;
        private readonly ILog m_logger;

        public AuditHeaderHelper(
            ILog logger,
            Func<string> getCustomerKey,
            Func<string> getApiKey)
        {
            this.m_logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.m_getCustomerKey = getCustomerKey ?? throw new ArgumentNullException(nameof(getCustomerKey));
            this.m_getApiKey = getApiKey ?? throw new ArgumentNullException(nameof(getApiKey));
        }

        /// <summary>
        /// Generate headers required by digital-audit service:
        /// - Customer-Key: Customer key from registry (required for identification)
        /// - Timestamp: Current Unix epoch time in milliseconds
        /// - Authorization: SHA-512 hash of (customerKey + timestamp + apiKey) (required for security)
        /// </summary>
        /// <returns>Dictionary containing the three required headers, or empty dictionary if customer key not found</returns>
        public Dictionary<string, string> GenerateAuditHeaders()
        {
            // A missing customer key gives an empty dictionary, with no Timestamp header either;
            // callers must handle that case.
            var headers = new Dictionary<string, string>();

            // Get customer key from registry (required for identification and authorization)
            string customerKey = this.m_getCustomerKey.Invoke();
            
            // Get API key from registry (required for Authorization header)
            string apiKey = this.m_getApiKey.Invoke();

            // Customer key is essential - without it, headers are incomplete
            if (string.IsNullOrWhiteSpace(customerKey))
            {
                this.m_logger.WarnFormat("Customer-Key not found in registry, headers will be incomplete");
                return headers; // Return empty dictionary if customer key is missing
            }

            // API key is required for Authorization header generation
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                this.m_logger.WarnFormat("APIKey not found in registry, Authorization header will be missing");
            }

            // Generate current timestamp in milliseconds (Unix epoch time)
            long timestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The same string goes into the header and the hash, so both carry the same
            // millisecond value.
            string timestampString = timestampMs.ToString();

            // Always add Customer-Key header (required for service identification)
            headers["Customer-Key"] = customerKey;

            // Always add Timestamp header
            headers["Timestamp"] = timestampString;

            // Generate Authorization header: SHA-512(customerKey + timestamp + apiKey)
            // Only generate if apiKey is available (required for authorization)
            if (!string.IsNullOrWhiteSpace(apiKey))
            {
                // Concatenate: customerKey + timestamp + apiKey
                string stringToHash = customerKey + timestampString + apiKey;
                
                // Generate SHA-512 hash
                string authorizationHash = ComputeSha512Hash(stringToHash);
                
                // Only set when an API key exists; without one, Customer-Key and Timestamp are
                // still sent.
                headers["Authorization"] = authorizationHash;
            }
            else
            {
                this.m_logger.WarnFormat("Skipping Authorization header generation - APIKey is missing");
            }

            return headers;
        }

        /// <summary>
        /// Output is lowercase hex, two characters per byte: 128 characters for the 64-byte SHA-512
        /// digest.
        /// </summary>
        private string ComputeSha512Hash(string input)
        {
            using (SHA512 sha512 = SHA512.Create())
            {
                // UTF-8 is used, so the server must hash the same byte encoding to get a match.
                byte[] inputBytes = Encoding.UTF8.GetBytes(input);
                byte[] hashBytes = sha512.ComputeHash(inputBytes);
                StringBuilder hexString = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    hexString.Append(hashBytes[i].ToString("x2"));
                }
                return hexString.ToString();
            }
        }
    }

}
