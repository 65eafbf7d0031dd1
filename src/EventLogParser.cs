/*
 * Turns Windows event log records into logon/logoff session pairs. GetEventLogRecordCollection
 * yields records matching an XPath query, read from a log name or an evtx file. ParseEventLog
 * walks them once and expects them in time order. Event 7001 opens a session, a matching 7002
 * closes it, and 6005 closes every still-open session at that event's time. Open sessions wait in
 * a dictionary keyed by TSId, and only closed ones reach the returned list, so sessions still open
 * when the records run out are not returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Xml;

namespace AMUsageReporter
{
    static class EventLogParser
    {
        /// <summary>
        /// Returns sessions in the order they were closed. With unordered input, a logoff could be
        /// seen before its logon and be ignored.
        /// </summary>
        public static List<SessionRecord> ParseEventLog(IEnumerable<EventLogRecord> collection)
        {
            // Open sessions keyed by TSId. A second 7001 for a TSId that is still open replaces it.
            var sessions = new Dictionary<string, SessionRecord>();
            var sessionCollection = new List<SessionRecord>();

            foreach (var record in collection)
            {
                // Each record's XML is loaded separately and the event schema namespace is bound
                // to the "ev" prefix, so the XPath lookups below can reach the named Data
                // elements.
                var xml = new XmlDocument();
                xml.LoadXml(record.ToXml());
                var xmlNamespaceManager = new XmlNamespaceManager(xml.NameTable);
                xmlNamespaceManager.AddNamespace("ev", "http://schemas.microsoft.com/win/2004/08/events/event");
                if (record.Id == 7001)
                {
                    var sessionRecord = new SessionRecord();
                    // A missing TimeCreated becomes DateTime.MinValue, which is 0 ticks.
                    DateTime logonDateTime = record.TimeCreated ?? DateTime.MinValue;
                    // Expects the event to carry both UserSid and TSId Data elements.
                    string userSid = xml.SelectSingleNode("/ev:Event/ev:EventData/ev:Data[@Name='UserSid']", xmlNamespaceManager).InnerText;
                    string tsId = xml.SelectSingleNode("/ev:Event/ev:EventData/ev:Data[@Name='TSId']", xmlNamespaceManager).InnerText;

                    sessionRecord.LogonTimeStamp = logonDateTime.Ticks;
                    sessionRecord.UserSid = userSid;
                    // An earlier open session on this TSId missed its logoff and is dropped.
                    sessions[tsId] = sessionRecord;
                }
                if (record.Id == 7002)
                {
                    DateTime logoffDateTime = record.TimeCreated ?? DateTime.MinValue;
                    string userSid = xml.SelectSingleNode("/ev:Event/ev:EventData/ev:Data[@Name='UserSid']", xmlNamespaceManager).InnerText;
                    string tsId = xml.SelectSingleNode("/ev:Event/ev:EventData/ev:Data[@Name='TSId']", xmlNamespaceManager).InnerText;
                    // A logoff closes a session only when both the TSId and the UserSid match the
                    // open entry; any other 7002 is ignored.
                    if (sessions.ContainsKey(tsId) && sessions[tsId].UserSid == userSid)
                    {
                        SessionRecord sessionRecord = sessions[tsId];
                        sessionRecord.LogoffTimestamp = logoffDateTime.Ticks;
                        // Removed from the open set before being returned, so a later 6005 cannot
                        // close it a second time.
                        sessions.Remove(tsId);
                        sessionCollection.Add(sessionRecord);
                    }
                }
                if (record.Id == 6005)
                {
                    DateTime closingDate = record.TimeCreated ?? DateTime.MinValue;
                    // If the closing date is set, then we have closing events in our window, and we should add a closing date
                    // to the remaining still open session.
                    foreach (var sessionItem in sessions.Where(l => l.Value.LogoffTimestamp == DateTime.MinValue.Ticks))
                    {
                        SessionRecord sessionRecord = sessionItem.Value;
                        sessionRecord.LogoffTimestamp = closingDate.Ticks;
                        sessionCollection.Add(sessionRecord);
                    }
                    // Cleared after the loop, not inside it, because removing entries while
                    // enumerating the dictionary would break the enumeration.
                    sessions.Clear();
                }
            }

            return sessionCollection;
        }

        /// <summary>
        /// Records are read lazily, one ReadEvent per item. The reader is disposed when enumeration
        /// finishes or the caller disposes the enumerator.
        /// </summary>
        public static IEnumerable<EventLogRecord> GetEventLogRecordCollection(string path, PathType pathType, string xpathquery = "*")
        {
            EventLogQuery eventsQuery = new EventLogQuery(path, pathType, xpathquery);

            using (var logReader = new EventLogReader(eventsQuery))
            {
                // ReadEvent returns null at the end of the log, which fails the pattern test and
                // ends the loop.
                while (logReader.ReadEvent() is EventLogRecord record)
                {
                    yield return record;
                }
            }
        }
    }
}
