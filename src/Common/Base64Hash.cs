using System;
using System.Security.Cryptography;
using System.Text;

namespace Torritix.Genoa.Agent.Plugin.EventLog.Common
{
    /// <summary>
    ///  Base 64 hash algorithm
    /// </summary>
    public class Base64Hash
    {
        /// <summary>
        /// Hashing plain text using SHA256 and convert it to Base64 string
        /// </summary>
        public static string Hash(string data)
        {
            // using SHA256 Algorithm
            using (var sha256 = SHA256.Create())
            {
                // Hash the UTF-16 bytes of the data.  
                var hashedBytes = sha256.ComputeHash(Encoding.Unicode.GetBytes(data));
                // Get the hashed string.  
                return Convert.ToBase64String(hashedBytes);
            }
        }
    }
}
