// Stand-in for MOSS Publishing's scheduling event receiver, which publishes and retires items on their start and
// expiry dates. Lists register it by type name; the stand-in raises no list events, so it has no members.
namespace Microsoft.SharePoint.Publishing.Internal
{
    public class ScheduledItemEventReceiver
    {
    }
}
