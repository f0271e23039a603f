using System;
using System.Net.NetworkInformation;

namespace ParagonPlayer;

/// <summary>
/// What the heartbeat reports about this device's connection.
/// </summary>
public static class Connectivity
{
    /// <summary>
    /// UTC time of the last 2xx answer from the backend, set by PairingClient; null before any.
    /// </summary>
    public static DateTime? LastSuccessfulContact { get; set; }

    /// <summary>
    /// True when any network interface is up; says nothing about reaching the backend itself.
    /// </summary>
    public static bool IsOnline()
    {
        try
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }
        catch
        {
            return false;
        }
    }
}
