using System;
using System.Security.Cryptography;
using System.Text;
using System.Net.NetworkInformation;
using System.Linq;

namespace DelineaCredentialCache
{
    public static class MachineKeyGenerator
    {
        /// <summary>
        /// Generates a unique machine key based on MAC address only using SHA256.
        /// </summary>
        /// <returns>SHA256 hash of the machine MAC address or null if generation fails.</returns>
        public static string GenerateMachineKey()
        {
            // Stays empty, not null, when no usable interface is found; null is returned only when
            // an exception is thrown.
            string uniqueKey = string.Empty;
            try
            {
                // Get the MAC address of the machine
                string machineIdentifier = GenerateCommonKey();
                if (!string.IsNullOrEmpty(machineIdentifier))
                {
                    // Hashes the already hashed MAC text a second time, so the result is 64
                    // uppercase hex characters.
                    uniqueKey = ComputeHash(machineIdentifier);
                }
            }
            catch (Exception)
            {
                // Any failure, including one from enumerating network interfaces, is reported as
                // null rather than thrown.
                return null;
            }
            return uniqueKey;
        }

        /// <summary>
        /// Computes SHA256 hash of the input string.
        /// </summary>
        /// <param name="input">The input string to hash.</param>
        /// <returns>Hexadecimal representation of the hash.</returns>
        private static string ComputeHash(string input)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] inputBytes = Encoding.UTF8.GetBytes(input);
                byte[] hashBytes = sha256.ComputeHash(inputBytes);

                // Convert byte array to a hexadecimal string
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    // "X2" gives two uppercase hex digits per byte, so 32 hash bytes become 64
                    // characters; changing the case changes every derived value.
                    sb.Append(hashBytes[i].ToString("X2"));
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Generate the Unique key for the machine
        /// </summary>
        /// <returns>A machine unique identifier</returns>
        private static string GenerateCommonKey()
        {
            string macAddress = GetMacAddress(); // Mac address of the client
            if (!string.IsNullOrEmpty(macAddress))
            {
                string commonKey = ComputeHash(macAddress);
                return commonKey;
            }
            return null;
        }

        /// <summary>
        /// Get the Mac address of the client
        /// </summary>
        /// <returns>MAC address of a client</returns>
        private static String GetMacAddress()
        {
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
            // The first interface in enumeration order that passes the filter wins, so the key
            // depends on that order.
            foreach (var networkInterface in interfaces)
            {
                if (networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                   networkInterface.OperationalStatus == OperationalStatus.Up)
                {
                    byte[] macAddress = networkInterface.GetPhysicalAddress().GetAddressBytes();
                    if (macAddress.Length == 0)
                    {
                        continue; // a tunnel adapter has no physical address
                    }
                    // Produces text like "0A:1B:2C:3D:4E:5F"; the separator and case are part of
                    // the hashed input.
                    string formattedMac = string.Join(":", macAddress.Select(b => b.ToString("X2")));
                    return formattedMac;
                }
            }
            return null;
        }

        /// <summary>
        /// Generates a key to be used in the Encryption/Decryption process.
        /// </summary>
        /// <returns>A byte array used as an AES key</returns>
        public static byte[] GenerateACE()
        {
            string commonKey = GenerateCommonKey();
            if (!string.IsNullOrEmpty(commonKey))
            {
                byte[] commonKeyBytes = Encoding.UTF8.GetBytes(commonKey);
                using (SHA256 sha256 = SHA256.Create())
                {
                    // SHA-256 yields 32 bytes, which is the AES-256 key length.
                    byte[] hashedKey = sha256.ComputeHash(commonKeyBytes);
                    return hashedKey;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Generates an IV for the AES encryption/decryption process based on the common key.
        /// </summary>
        /// <returns>A byte array (IV) computed using MD5 from the common key.</returns>
        public static byte[] GenerateIV()
        {
            string commonKey = GenerateCommonKey();
            if (!string.IsNullOrEmpty(commonKey))
            {
                byte[] commonKeyBytes = Encoding.UTF8.GetBytes(commonKey);
                using (MD5 md5 = MD5.Create())
                {
                    // MD5 yields 16 bytes, which matches the AES block size needed for an IV.
                    byte[] ivBytes = md5.ComputeHash(commonKeyBytes);
                    return ivBytes;
                }
            }
            else
            {
                return null;
            }
        }
    }
}
