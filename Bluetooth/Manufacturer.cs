namespace Bluetooth
{
    /// <summary>
    /// The company identifier a radio reports as its manufacturer.
    /// </summary>
    public enum Manufacturer : ushort
    {
    }
}
