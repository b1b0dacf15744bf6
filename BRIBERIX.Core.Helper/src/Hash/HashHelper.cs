using System;
using System.Text;
using System.Management;
using System.Security.Cryptography;

namespace BRIBERIX.Core.Helper.Hash;
/// <summary>
/// Builds a machine fingerprint from environment variables and disk serial numbers.
/// </summary>
public class HashHelper
{
    /// <summary>
    /// The inputs are joined with no separator, so different splits of the same characters give the
    /// same hash. A missing environment variable is read as null and simply adds nothing.
    /// </summary>
    public static string GenerateUniqueAgentHash()
    {
        // Retrieve the needed information
        string computerName = Environment.GetEnvironmentVariable("COMPUTERNAME");
        string processorId = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
        string userName = Environment.GetEnvironmentVariable("USERNAME");
        // Returns "Unknown" when no serial is found, so the hash stays deterministic on machines
        // where WMI fails.
        string diskInfo = GetDiskVolumeSerialNumber();

        // Combine the strings
        string combinedString = computerName + processorId + userName + diskInfo;

        // Create a hash
        return ComputeSHA256Hash(combinedString);
    }
    /// <summary>
    /// Joins the serials of every disk in enumeration order. Adding, removing or reordering disks
    /// changes the hash.
    /// </summary>
    private static string GetDiskVolumeSerialNumber()
    {
        string info = string.Empty;

        try
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
            foreach (ManagementObject queryObj in searcher.Get())
            {
                var serialNumber = queryObj["SerialNumber"];
                if (serialNumber != null)
                {
                    info += serialNumber.ToString();
                }
            }
        }
        catch (Exception ex)
        {
            // WMI errors are logged and swallowed, so the hash can still be built without disk
            // data.
            Console.WriteLine("Error getting disk serial number: " + ex.Message);
        }

        // If no disk serial number is found, return "Unknown"
        return string.IsNullOrWhiteSpace(info) ? "Unknown" : info;
    }

    private static string ComputeSHA256Hash(string input)
    {
        using (SHA256 sha256Hash = SHA256.Create())
        {
            // Convert the String to the Byte Array
            byte[] sourceBytes = Encoding.UTF8.GetBytes(input);

            // Compute the Hash - returns an array of Bytes
            byte[] hashBytes = sha256Hash.ComputeHash(sourceBytes);

            // Convert Bytes to String (Hex format)
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hashBytes.Length; i++)
            {
                // "x2" gives two lowercase hex digits per byte. The 32-byte digest becomes a
                // 64-character string.
                sb.Append(hashBytes[i].ToString("x2"));
            }

            return sb.ToString();
        }

    }
}
