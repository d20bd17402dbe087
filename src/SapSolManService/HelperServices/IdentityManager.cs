using System;
using System.Security.Cryptography;
using System.Text;

namespace SolManConnector.SapSolManService.HelperServices
{
    public class IdentityManager
    {
        #region Singleton

        /// <summary>
        /// Lazily created without locking, so parallel first calls may each create an instance; the
        /// hashing result does not depend on which instance is used.
        /// </summary>
        static IdentityManager instance;
        private IdentityManager() { }

        #endregion Singleton

        public static string GetSolManIds(string idString, string typeString, int length = 22)
        {
            if (instance == null)
            {
                instance = new IdentityManager();
            }

            return instance.Generate(idString, typeString, length);
        }

        /// <summary>
        /// Generates the globally unique ID (GUID) using MD5 with the unique type.
        /// </summary>
        /// <param name="idString">The unique ID from Solution Manager.</param>
        /// <param name="typeString">The type of the element from Solution Manager.</param>
        /// <returns>A globally unique ID (GUID)</returns>
        public string Generate(string idString, string typeString, int length = 22)
        {
            using (MD5 md5 = new MD5CryptoServiceProvider())
            {

                // The same id and type always give the same short id, so repeated syncs map onto
                // the same element.
                byte[] hashValue =
                   md5.ComputeHash(Encoding.UTF8.GetBytes(idString + typeString));

                string data = Convert.ToBase64String(hashValue, 0, hashValue.Length);

                // The 16-byte hash gives 24 Base64 characters ending in "=="; cutting the last two
                // leaves 22.
                string result = data.Substring(0, (data.Length - 2));
                // '+', '/' and '=' are replaced so the id contains only letters and digits.
                result = result.Replace('+', 'p');
                result = result.Replace('/', 'l');
                result = result.Replace('=', 'q');

                var difference = length - 22;
                // Lengths from 23 to 43 repeat the leading characters, so 30 gives the 22
                // characters plus the first 8 again; any other length stays at 22.
                if (difference > 0 && difference < 22)
                {
                    result += result.Substring(0, difference);
                }

                return result;
            }
        }
    }
}
