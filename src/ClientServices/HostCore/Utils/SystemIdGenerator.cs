using System;
using System.Security.Cryptography;
using System.Text;

namespace BelvoVik.Tac.ClientServices.HostCore.Utils
{
    /// <summary>
    /// Gives this machine's id.
    /// </summary>
    internal static class SystemIdGenerator
    {
        /// <summary>
        /// Gets this machine's id: 16 hexadecimal digits, the same at every start.
        /// </summary>
        public static string GetSystemId()
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant()));
                return BitConverter.ToString(hash, 0, 8).Replace("-", string.Empty);
            }
        }
    }
}
