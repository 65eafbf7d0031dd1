// Stand-in for the Windows event log reader (System.Diagnostics.Eventing.Reader), which Mono lacks:
// only the types that EventLogParser uses. It reads the XML that Event Viewer saves a log as (an
// <Events> root holding <Event> elements). A log name is read from the file <name>.xml in the
// folder that the environment variable EVENTLOG_FOLDER names. The query is applied as Windows
// does: element names without the namespace, text compared case-insensitively and times compared
// as times.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType
    {
        LogName,
        FilePath
    }

    public class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType, string query)
        {
            Path = pathType == PathType.FilePath ? path : IO.Path.Combine(Environment.GetEnvironmentVariable("EVENTLOG_FOLDER") ?? ".", path + ".xml");
            // Times become numbers on both sides, so that >= compares them as times.
            Query = Regex.Replace(query, @"'(\d{4}-\d\d-\d\dT[^']*)'", m => Ticks(m.Groups[1].Value)).ToLowerInvariant();
        }

        internal static string Ticks(string time)
        {
            return EventLogRecord.ParseTime(time.ToUpperInvariant()).Ticks.ToString(CultureInfo.InvariantCulture);
        }

        internal string Path { get; }
        internal string Query { get; }
    }

    public class EventLogReader : IDisposable
    {
        private readonly EventLogQuery _query;
        private readonly IEnumerator<XmlElement> _events;

        public EventLogReader(EventLogQuery query)
        {
            _query = query;
            var document = new XmlDocument();
            document.Load(query.Path);
            _events = document.DocumentElement.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "Event").GetEnumerator();
        }

        /// <summary>
        /// Returns the next event that matches the query, null at the end.
        /// </summary>
        public EventLogRecord ReadEvent()
        {
            while (_events.MoveNext())
            {
                var element = _events.Current;
                // A copy without the namespace, in lower case, with times as ticks, to match on.
                var copy = new XmlDocument();
                copy.LoadXml(Regex.Replace(element.OuterXml, @"\sxmlns=(""[^""]*""|'[^']*')", "").ToLowerInvariant());
                foreach (XmlAttribute time in copy.SelectNodes("//@systemtime"))
                {
                    time.Value = EventLogQuery.Ticks(time.Value);
                }

                if (copy.SelectSingleNode(_query.Query) != null)
                {
                    return new EventLogRecord(element);
                }
            }

            return null;
        }

        public void Dispose()
        {
            _events.Dispose();
        }
    }

    public class EventLogRecord
    {
        private readonly XmlElement _element;

        internal EventLogRecord(XmlElement element)
        {
            _element = element;
        }

        public int Id
        {
            get { return int.Parse(Child("EventID").InnerText, CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// The UTC time of TimeCreated/@SystemTime, given as local time.
        /// </summary>
        public DateTime? TimeCreated
        {
            get
            {
                var value = Child("TimeCreated")?.GetAttribute("SystemTime");
                return string.IsNullOrEmpty(value) ? (DateTime?)null : ParseTime(value).ToLocalTime();
            }
        }

        public string ToXml()
        {
            return _element.OuterXml;
        }

        private XmlElement Child(string name)
        {
            foreach (XmlNode node in _element.GetElementsByTagName(name, _element.NamespaceURI))
            {
                return (XmlElement)node;
            }

            return null;
        }

        internal static DateTime ParseTime(string value)
        {
            return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }
    }
}
