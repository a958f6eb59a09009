using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using norveRio;

namespace BelvoVex.Utils;

/// <summary>
/// Provides IP related functions.
/// </summary>
public static class Ip
{
    /// <summary>
    /// Converts IPv4 address to 32bit integer.
    /// </summary>
    /// <param name="text">IPv4 address text</param>
    /// <returns>32bit integer. 0 if failed or not IPv4</returns>
    public static long toLong(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return 0;

        if (!IPAddress.TryParse(text.Trim(), out var address))
            return 0;

        if (address.AddressFamily != AddressFamily.InterNetwork)
            return 0;

        var b = address.GetAddressBytes();
        return ((long)b[0] << 24) | ((long)b[1] << 16) | ((long)b[2] << 8) | b[3];
    }

    /// <summary>
    /// Returns the local IPv4 address of an interface that has a default gateway.
    /// </summary>
    /// <returns>IPv4 address. Null if not found.</returns>
    public static IPAddress getLocalIpv4()
    {
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                    continue;

                var properties = nic.GetIPProperties();
                // A NIC counts only if it has an IPv4 gateway other than 0.0.0.0. A NIC with only
                // IPv6 gateways is skipped.
                if (!properties.GatewayAddresses
                    .Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork &&
                        !a.Address.Equals(IPAddress.Any)))
                    continue;

                foreach (var info in properties.UnicastAddresses)
                {
                    if (info.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;

                    var b = info.Address.GetAddressBytes();
                    // 169.254.x.x is the IPv4 link-local range, which exists even without a
                    // working network.
                    if (b[0] == 169 && b[1] == 254)
                        continue;

                    // The first address that qualifies is returned, in the order the system
                    // enumerates NICs and addresses.
                    return info.Address;
                }
            }
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[Ip] Failed to query local IPv4 address.");
        }

        return null;
    }

    /// <summary>
    /// Returns the link speed of the wired NIC bound to the given addresses, in bits per second.
    /// Falls back to the first wired NIC with a default gateway.
    /// </summary>
    /// <param name="bindIps">IPv4 addresses of the local interfaces</param>
    /// <returns>Bits per second. 0 if not found.</returns>
    public static long getLinkSpeedBps(IEnumerable<string> bindIps)
    {
        var bind = new HashSet<string>(bindIps ?? Enumerable.Empty<string>(), StringComparer.Ordinal);

        try
        {
            var bound = 0L;
            var fallback = 0L;

            var src = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var nic in src)
            {
                if (nic.OperationalStatus != OperationalStatus.Up)
                    continue;

                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                    continue;

                var speed = nic.Speed; // bits per second
                // NICs that report no speed are skipped for both the bound result and the fallback
                // result.
                if (speed <= 0)
                    continue;

                var inf = nic.GetIPProperties();
                var isBound = false;

                foreach (var info in inf.UnicastAddresses)
                {
                    if (info.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;

                    if (!bind.Contains(info.Address.ToString()))
                        continue;

                    isBound = true;
                    break;
                }

                // If several NICs are bound, the slowest one wins, because all of them share the
                // traffic.
                if (isBound)
                    bound = bound == 0 ? speed : Math.Min(bound, speed);

                // The fallback is the first NIC in enumeration order that has an IPv4 gateway,
                // whether it is bound or not.
                if (fallback == 0 &&
                    inf.GatewayAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork &&
                        !a.Address.Equals(IPAddress.Any)))
                {
                    fallback = speed;
                }
            }

            return bound > 0 ? bound : fallback;
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[Ip] Failed to query the NIC link speed.");
        }

        return 0;
    }
}
