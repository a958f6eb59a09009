using norveRio;

using System;

namespace BelvoVex.Utils;

/// <summary>
/// Whether the central server is currently reachable, derived from DeviceAuth's CheckMac outcome.
/// </summary>
public static class CentralStatus
{
    /// <summary>When contact was lost, or null while central is reachable. UTC.</summary>
    public static DateTime? offlineSinceUtc { get; private set; }

    /// <summary>True while central cannot be reached.</summary>
    public static bool isOffline => offlineSinceUtc != null;

    /// <summary>Raised when offline becomes true or false.</summary>
    public static event Action? changed;

    /// <summary>Called once per CheckMac round trip.</summary>
    public static void report(DeviceAuth.Result r)
    {
        switch (r)
        {
            case DeviceAuth.Result.Success:
            case DeviceAuth.Result.Unchanged:
                if (offlineSinceUtc != null)
                {
                    wLogger.log($"[Central] Reconnected to the central server. (offline since {offlineSinceUtc:O})");
                    offlineSinceUtc = null;
                    notify();
                }
                break;

            case DeviceAuth.Result.CentralUnreachable:
                if (offlineSinceUtc == null)
                {
                    offlineSinceUtc = DateTime.UtcNow;
                    wLogger.log($"[Central] Lost contact with the central server. (lease until {DeviceAuth.leaseExpiresUtc?.ToString("O") ?? "unknown"})");
                    notify();
                }
                break;

            // Any other result leaves the state unchanged.
            default:
                break;
        }
    }

    private static void notify()
    {
        try
        {
            changed?.Invoke();
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[Central] A watcher failed to handle the change.");
        }
    }
}
