/*
 * Derives a 16-character machine identifier by hashing the processor IDs and the baseboard serial
 * number read through WMI. If any WMI step fails, it hashes the machine name and user name
 * instead.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace VeltaVo.Licensing
{
    public class HwidProvider
    {
        public static string GetHWID()
        {
            string combinedID = "";
            
            try
            {
                // 1. Get CPU ID
                ManagementObjectSearcher mosCPU = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
                foreach (ManagementObject mo in mosCPU.Get())
                {
                    // Every processor reported is appended in enumeration order. A missing
                    // property makes ToString throw, which discards the partial ID and switches to
                    // the fallback.
                    combinedID += mo["ProcessorId"].ToString();
                }

                // 2. Get Motherboard Serial
                ManagementObjectSearcher mosMB = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");
                foreach (ManagementObject mo in mosMB.Get())
                {
                    combinedID += mo["SerialNumber"].ToString();
                }
            }
            catch
            {
                // Fallback if WMI fails
                combinedID = Environment.MachineName + Environment.UserName;
            }

            // 3. Hash the combined ID to create a unique HWID
            using (SHA256 sha256 = SHA256.Create())
            {
                // The hex string is uppercase with hyphens removed. Its first 16 characters keep
                // 64 of the hash's 256 bits.
                byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(combinedID));
                // Return first 16 characters of hex string for readability
                string hex = BitConverter.ToString(hashBytes).Replace("-", "");
                return hex.Substring(0, 16); 
            }
        }
    }
}
