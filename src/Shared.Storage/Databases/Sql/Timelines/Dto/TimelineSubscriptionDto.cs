/*
 * Stores one subscriber's subscription to a timeline. The position and timestamp are kept as
 * formatted RandomSequence text and parsed back when the TimelineSubscription is built.
 */
using System;
using Shared.Storage.Timelines;

namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
    public class TimelineSubscriptionDto
    {
        public string SubscriptionKey { get; set; }
        public string SubscriptionName { get; set; }
        public string TimelineKey { get; set; }
        public string TimelinePublishKey { get; set; }
        public string SubscriptionPosition { get; set; }
        public string Timestamp { get; set; }
        public DateTime UpdatedUtcTime { get; set; }

        /// <summary>The document key: one subscription per subscription name and timeline publish key.</summary>
        public static string GetKey(string subscriptionName, string timelinePublishKey)
        {
            // Subscription name "sync" and publish key "p1" give "sync/p1". The key comes from the
            // name and publish key, not from SubscriptionKey.
            return subscriptionName + "/" + timelinePublishKey;
        }

        public string GetKey()
        {
            return GetKey(SubscriptionName, TimelinePublishKey);
        }

        /// <summary>
        /// Arguments follow the constructor's order, in which the update time comes before the
        /// timestamp.
        /// </summary>
        public TimelineSubscription CreateTimelineSubscription()
        {
            return new TimelineSubscription(
                SubscriptionKey,
                SubscriptionName,
                TimelineKey,
                TimelinePublishKey,
                RandomSequence.Parse(SubscriptionPosition),
                UpdatedUtcTime,
                RandomSequence.Parse(Timestamp));
        }
    }
}
