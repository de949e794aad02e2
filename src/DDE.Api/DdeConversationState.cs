/*
 * Connection and per-hotlink states reported by the shared conversation.
 */
namespace DDE.Api;

internal enum DdeConversationState
{
    Stopped,
    WaitingToConnect,
    Connected,
}

internal enum DdeConversationHotlinkState
{
    Pending,
    Active,
}
