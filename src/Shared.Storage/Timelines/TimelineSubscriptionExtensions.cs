namespace Shared.Storage.Timelines
{
    public static class TimelineSubscriptionExtensions
    {
        /// <summary>
        /// Determines whether this subscription is valid for the specified timeline.
        /// </summary>
        /// <param name="timelineSubscription">The timeline subscription.</param>
        /// <param name="timeline">The timeline.</param>
        /// <returns>True if subscription is valid for this timeline.</returns>
        public static bool IsValidForTimeline(this TimelineSubscription timelineSubscription, Timeline timeline)
        {
            // Without a timeline, no subscription is valid.
            if (timeline == null)
            {
                return false;
            }

            if (timelineSubscription == null)
            {
                // No subscription means nothing to conflict with, so any existing timeline is
                // valid.
                return true;
            }

            // Both the timeline key and the publish key must match. The same key with a different
            // publish key is invalid.
            if (timelineSubscription.TimelineKey != timeline.TimelineKey || timelineSubscription.TimelinePublishKey != timeline.PublishKey)
            {
                return false;
            }

            // A subscription with no position accepts any matching timeline.
            if (timelineSubscription.SubscriptionPosition == null)
            {
                return true;
            }

            var lastChangeId = timeline.GetLastChangeId();
            // Valid when the last change equals the position or has a higher Sequence. For
            // example, position 5 with last change 7 is valid, but last change 3 is not. A
            // timeline with no changes is invalid once a position is set.
            return lastChangeId != null && (lastChangeId.Equals(timelineSubscription.SubscriptionPosition) || lastChangeId.Sequence > timelineSubscription.SubscriptionPosition.Sequence);
        }
    }
}
