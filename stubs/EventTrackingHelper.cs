// Stand-in for the event-tracking service client: it only logs that an exception event was sent.
using UnityEngine;

public class EventTrackingHelper
{
    public static EventTrackingHelper Instance { get; } = new EventTrackingHelper();

    public void sendExceptionLog()
    {
        Debug.Log("EventTracking: exception event sent");
    }
}
