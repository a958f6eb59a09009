using System.Management;
using norveRio;

namespace BelvoVex.Utils;

/// <summary>
/// Provides values from the network adapters.
/// </summary>
public static class Mac
{
    /// <summary>
    /// Returns the MAC address of the PCI network adapter.
    /// </summary>
    /// <returns>MAC address (no delimiter, uppercase). Smallest PCI address. Null if not found.</returns>
    public static string? getFirstPciMacAddress()
    {
        try
        {
            // The set removes duplicates. Min picks the smallest MAC string, so the result does
            // not depend on enumeration order.
            var addresses = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

            using var searcher = new ManagementObjectSearcher(
                "SELECT MACAddress, PNPDeviceID, PhysicalAdapter " +
                "FROM Win32_NetworkAdapter WHERE MACAddress IS NOT NULL");

            foreach (ManagementObject item in searcher.Get())
            {
                var physical = item["PhysicalAdapter"];
                // A null or false value is skipped.
                if (physical is not true)
                    continue;

                var pnp = item["PNPDeviceID"]?.ToString() ?? "";
                // Only PCI device ids count, so USB adapters and software adapters are left out.
                if (!pnp.StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase))
                    continue;

                var mac = item["MACAddress"]?.ToString();
                if (string.IsNullOrEmpty(mac))
                    continue;

                // Example: "00:1A:2B:3C:4D:5E" becomes "001A2B3C4D5E".
                var clean = mac.Replace(":", "").ToUpperInvariant();
                if (clean.Length > 0)
                    addresses.Add(clean);
            }

            return addresses.Count > 0 ? addresses.Min : null;
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[Mac] Failed to query PCI MAC address.");
            return null;
        }
    }
}
