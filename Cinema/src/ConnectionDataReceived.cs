/*
 * Signature of callbacks that are handed one UDPnet.UDPconnection and return nothing.
 */
namespace Cinema
{
    public delegate void ConnectionDataReceived(UDPnet.UDPconnection connection);
}
