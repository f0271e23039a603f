using System;

namespace ParagonPlayer;

/// <summary>
/// The backend answered 401: it does not know this device's stored token.
/// </summary>
public class DeviceAuthFailedException : Exception
{
    public DeviceAuthFailedException(string message) : base(message)
    {
    }
}
