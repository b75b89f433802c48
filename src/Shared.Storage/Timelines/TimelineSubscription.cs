using System;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// Immutable subscription to one timeline. The update methods return copies, and
    /// SubscriptionPosition and Timestamp may be null.
    /// </summary>
    public class TimelineSubscription
    {
        /// <summary>
        /// Gets the subscription key.
        /// </summary>
        /// <value>
        /// The subscription key.
        /// </value>
        public string SubscriptionKey { get; }

        /// <summary>
        /// Gets the name of the subscription.
        /// </summary>
        /// <value>
        /// The name of the subscription.
        /// </value>
        public string SubscriptionName { get; }

        /// <summary>
        /// Gets the timeline key.
        /// </summary>
        /// <value>
        /// The timeline key.
        /// </value>
        public string TimelineKey { get; }

        /// <summary>
        /// Gets the timeline publish key.
        /// </summary>
        /// <value>
        /// The timeline publish key.
        /// </value>
        public string TimelinePublishKey { get; }

        /// <summary>
        /// Gets the position of the subscription.
        /// </summary>
        /// <value>
        /// The subscription position.
        /// </value>
        public RandomSequence SubscriptionPosition { get; }

        /// <summary>
        /// Gets the time when the subscription was last updated.
        /// </summary>
        /// <value>
        /// The updated UTC time.
        /// </value>
        public DateTime UpdatedUtcTime { get; }

        /// <summary>
        /// Gets the timestamp.
        /// </summary>
        /// <value>
        /// The timestamp.
        /// </value>
        public RandomSequence Timestamp { get; }

        public TimelineSubscription(string subscriptionKey, string subscriptionName, string timelineKey, string timelinePublishKey, RandomSequence subscriptionPosition, DateTime updatedUtcTime, RandomSequence timestamp)
        {
            SubscriptionKey = subscriptionKey;
            SubscriptionName = subscriptionName;
            TimelineKey = timelineKey;
            TimelinePublishKey = timelinePublishKey;
            SubscriptionPosition = subscriptionPosition;
            UpdatedUtcTime = updatedUtcTime;
            Timestamp = timestamp;
        }

        /// <summary>
        /// Creates the new subscription.
        /// </summary>
        /// <param name="subscriptionName">Name of the subscription.</param>
        /// <param name="timelineKey">The timeline key.</param>
        /// <param name="timelinePublishKey">The timeline publish key.</param>
        /// <returns>The subscription.</returns>
        public static TimelineSubscription CreateNew(string subscriptionName, string timelineKey, string timelinePublishKey)
        {
            // A new subscription gets a random GUID key, no position, no timestamp, and the
            // creation time as UpdatedUtcTime.
            return new TimelineSubscription(Guid.NewGuid().ToString(), subscriptionName, timelineKey, timelinePublishKey, null, DateTime.UtcNow, null);
        }

        /// <summary>
        /// Updates the subscription position.
        /// </summary>
        /// <param name="newSubscriptionPosition">The new subscription position.</param>
        /// <returns>Updated timeline subscription.</returns>
        public TimelineSubscription UpdateSubscriptionPosition(RandomSequence newSubscriptionPosition)
        {
            // This method can set the position but cannot clear it back to null.
            if (newSubscriptionPosition == null)
            {
                throw new ArgumentNullException();
            }

            // UpdatedUtcTime and Timestamp are copied unchanged. Moving the position does not
            // refresh them.
            return new TimelineSubscription(
                SubscriptionKey,
                SubscriptionName,
                TimelineKey,
                TimelinePublishKey,
                newSubscriptionPosition,
                UpdatedUtcTime,
                Timestamp);
        }

        /// <summary>
        /// Sets the timestamp.
        /// </summary>
        /// <param name="timestamp">The timestamp.</param>
        /// <returns>Updated timeline subscription.</returns>
        public TimelineSubscription SetTimestamp(RandomSequence timestamp)
        {
            // Unlike UpdateSubscriptionPosition, this accepts null, which clears the timestamp.
            // UpdatedUtcTime is kept unchanged here too.
            return new TimelineSubscription(
                SubscriptionKey,
                SubscriptionName,
                TimelineKey,
                TimelinePublishKey,
                SubscriptionPosition,
                UpdatedUtcTime,
                timestamp);
        }
    }
}
