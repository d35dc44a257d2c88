/*
 * Delegate type through which a sender hands a DiscoveryInfo to subscribers.
 */
namespace DiscoveryLib
{
    public delegate void DiscoveryHandler(object sender, DiscoveryInfo info);
}
