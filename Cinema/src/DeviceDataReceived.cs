/*
 * Signature of callbacks that are handed one UDPnet.Device and return nothing.
 */
namespace Cinema
{
    public delegate void DeviceDataReceived(UDPnet.Device device);
}
