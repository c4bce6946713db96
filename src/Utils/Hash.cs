using System;
using System.Security.Cryptography;
using System.Text;

namespace RensaTo.Utils
{
    /// <summary>
    /// Ties a licence's device ID to the computer it was issued for.
    /// </summary>
    public static class Hash
    {
        /// <summary>
        /// True only when the ID is the one issued for this computer.
        /// </summary>
        public static bool VerifyDeviceID(string deviceID)
        {
            if (string.IsNullOrWhiteSpace(deviceID))
                return false;
            string identity = string.Join("|", Environment.MachineName, Environment.UserDomainName, Environment.ProcessorCount, Environment.OSVersion.Platform);
            using (var sha = SHA256.Create())
            {
                string expected = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(identity))).Replace("-", string.Empty);
                return string.Equals(deviceID.Trim(), expected, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
