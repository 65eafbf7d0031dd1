/*
 * Holds one session's user SID plus its logon and logoff times as DateTime ticks.
 */
namespace AMUsageReporter
{
    class SessionRecord
    {
        public string UserSid { get; set; }
        public long LogonTimeStamp { get; set; }
        public long LogoffTimestamp { get; set; }
    }
}
