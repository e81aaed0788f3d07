// Stand-in for Netcode's NetworkDelivery; the stand-in transport (TCP) delivers everything reliably in order.
namespace Unity.Netcode;

public enum NetworkDelivery
{
    ReliableSequenced,
    ReliableFragmentedSequenced,
}
