using System;

namespace Bluetooth
{
    /// <summary>
    /// The service class bits of a class of device, shifted down from bit 13.
    /// </summary>
    [Flags]
    public enum ServiceClass
    {
    }
}
