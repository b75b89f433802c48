/*
 * One user as stored in the user report; its Timestamp is compared with the cached user's to tell
 * whether the row must be rewritten.
 */
using System;
using System.Collections.Generic;

namespace Shared.Storage.Reporting.UserReporting
{
    public class ReportUser
    {
        public int UserId { get; set; }
        public string Username { get; set; }
        public string DisplayName { get; set; }
        public DateTime UpdatedUtcTime { get; set; }
        public RandomSequence Timestamp { get; set; }
        public Dictionary<string, string> Other { get; set; }
    }
}
