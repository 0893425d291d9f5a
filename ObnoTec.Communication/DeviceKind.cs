/*
 * Lists the kinds of unit a BaseDevice can be; Bluetooth is the only kind.
 */
namespace ObnoTec.Communication
{
    public enum DeviceKind
    {
        Bluetooth
    }
}
