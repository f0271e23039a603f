using System;

namespace ParagonPlayer;

/// <summary>
/// The backend answered 410: an admin deleted this device, so its pairing is void.
/// </summary>
public class DeviceDeletedException : Exception
{
    public DeviceDeletedException(string message) : base(message)
    {
    }
}
