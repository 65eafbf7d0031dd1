/*
 * Collects logon/logoff sessions for one computer and posts them to a server. Main parses the
 * command line and calls ReadAndSendUsageData. That method reads the environment ID and cache path
 * from the registry, finds the target computer in the cached environment, and queries the event
 * log from the last processed time. Each session becomes a string dictionary. Unless listing only,
 * SendUsageDataAsync posts the dictionaries in chunks, and the run's start time is stored as the
 * new last processed time only after every chunk succeeds. _environmentId and _computerId must be
 * set before sending, because the token request reads them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using AMUsageReporter.Utilities;
using AutomationMachine.Data;
using AutomationMachine.Data.Api.Models.User;
using CommandLineParser;
using Newtonsoft.Json;

namespace AMUsageReporter
{
    public class Program
    {
        #region Queries
        /// <summary>
        /// Matches startup (6005), logon (7001) and logoff (7002) events from these providers, with
        /// no time limit.
        /// </summary>
        private const string QueryAll = @"*[System[Provider[@Name = 'eventlog' or @Name = 'Microsoft-Windows-Eventlog' or @Name = 'Microsoft-Windows-Winlogon'] and(EventID = 6005 or EventID = 7001 or EventID = 7002)]]";
        /// <summary>
        /// Same filter plus a lower bound on creation time; {0} is filled with the output of
        /// formatDate.
        /// </summary>
        private const string QueryByDate = @"*[System[Provider[(@Name = 'eventlog' or @Name = 'Microsoft-Windows-Eventlog' or @Name = 'Microsoft-Windows-Winlogon')] and(EventID = 6005 or EventID = 7001 or EventID = 7002)and TimeCreated[@SystemTime >= '{0}']]]";
        #endregion

        /// <summary>
        /// Format of the last processed time stored in the registry; parsing and writing must use
        /// the same pattern.
        /// </summary>
        private const string DateTimeToStringFormat = @"yyyyMMdd_HHmmss";
        /// <summary>
        /// Maximum number of session records per POST. Each chunk also gets its own token.
        /// </summary>
        private const int RecordChunkSize = 500;

        private static Guid _environmentId;
        private static Guid _computerId;

        /// <summary>
        /// Exceptions are written to stderr and not rethrown; the exit code 1 shows the failure.
        /// </summary>
        public static void Main(string[] args)
        {
            try
            {
                // With usage on an empty command line turned off, running without arguments uses
                // the defaults: read the System log and send to the registry address.
                var cla = new CommandLineParser.CommandLineParser
                {
                    ShowUsageOnEmptyCommandline = false
                };

                var arguments = new UsageReporterArguments();

                // Get assembly version and set as title
                Version version = Assembly.GetExecutingAssembly().GetName().Version;
                cla.ShowUsageHeader = "Login AM Usage Reporting Tool v" + version;

                // The switches are registered from the attributes on UsageReporterArguments, which
                // must happen before ParseCommandLine can fill them.
                cla.ExtractArgumentAttributes(arguments);
                cla.ParseCommandLine(args);

                ReadAndSendUsageData(arguments);
            }
            catch (Exception e)
            {
                AmConsole.WriteError(e.Message);
                AmConsole.WriteError(e.StackTrace);
                System.Environment.ExitCode = 1;
            }
        }

        /// <summary>
        /// Any failure throws to Main. The stored timestamp is updated only on the sending path, so
        /// list-only runs leave it unchanged.
        /// </summary>
        private static void ReadAndSendUsageData(UsageReporterArguments arguments)
        {
            var watch = new Stopwatch();
            watch.Start();

            string localComputerName = System.Environment.ExpandEnvironmentVariables("%computername%");
            // The Computername option replaces the local name; the lookup below compares it
            // case-insensitively.
            string computerName = string.IsNullOrEmpty(arguments.Computername) ? localComputerName : arguments.Computername;
            string environmentId = AmRegistry.GetEnvironmentId();
            
            // A missing registry value comes back as an empty string, so Guid.Parse throws here
            // and Main reports the error.
            _environmentId = Guid.Parse(environmentId);

            string localPath = AmRegistry.GetLocalPath();

            string cachePath = Path.Combine(localPath, "Cache", "CurrentCache");

            if (!Directory.Exists(cachePath))
            {
                throw new Exception("Login AM is not initialized on this machine.");
            }

            var reader = new DataReader(cachePath, Guid.Parse(environmentId));
            reader.ReadEnvironment();

            var targetComputer = reader.Environment.Computers.FirstOrDefault(c => string.Equals(c.Name, computerName, StringComparison.OrdinalIgnoreCase));

            if (targetComputer == null)
            {
                throw new Exception("Computer \"" + computerName + "\" does not exist in the environment \"" + environmentId + "\"");
            }

            _computerId = targetComputer.Id;

            // Taken before the log is read, so the next run's window starts no later than the
            // events this run could see.
            DateTime processedTimestamp = DateTime.Now;

            List<SessionRecord> sessions;
            // Uses the full-log query if timestamps are ignored or no valid stored time exists.
            string query = arguments.IgnoreTimestamp ? QueryAll : GetEventQueryByLastProcessedDate();

            // Evtx file supplied
            if (arguments.FilePath != null)
            {
                if (File.Exists(arguments.FilePath))
                {
                    // OrderBy buffers every record and sorts by creation time, because
                    // ParseEventLog pairs logons and logoffs assuming chronological order.
                    sessions = EventLogParser.ParseEventLog(EventLogParser.GetEventLogRecordCollection(arguments.FilePath, PathType.FilePath, query).OrderBy(r => r.TimeCreated));
                }
                else
                {
                    throw new Exception("Could not find file " + arguments.FilePath);
                }
            }
            // Get from system environment
            else
            {
                sessions = EventLogParser.ParseEventLog(EventLogParser.GetEventLogRecordCollection("System", PathType.LogName, query).OrderBy(r => r.TimeCreated));
            }

            var reportData = new List<Dictionary<string, string>>();

            foreach (var session in sessions)
            {
                string username;
                try
                {
                    username = new SecurityIdentifier(session.UserSid).Translate(typeof(NTAccount)).ToString();
                }
                catch
                {
                    // User not known on system
                    username = session.UserSid;
                }

                // Logon and logoff times are sent as DateTime tick counts in string form.
                var reportItem = new Dictionary<string, string>()
                {
                    {"UserSid", session.UserSid},
                    {"UserName", username},
                    {"LogonTimeStamp", session.LogonTimeStamp.ToString()},
                    {"LogoffTimeStamp", session.LogoffTimestamp.ToString()},
                    {"ComputerID", targetComputer.Id.ToString()},
                    {"ComputerName", targetComputer.Name},
                    {"EnvironmentId", environmentId},
                    {"CollectionId", targetComputer.CollectionId.ToString()}
                };

                reportData.Add(reportItem);
            }

            Console.WriteLine("{0} records", reportData.Count);

            if (arguments.ListOnly)
            {
                foreach (var reportItem in reportData)
                {
                    reportItem.ToList().ForEach(d => Console.Write(d.Key + ":" + d.Value + ";"));
                    Console.WriteLine();
                }

                reportData.ForEach(l => l.ToList().ForEach(r => Console.Write(r.Key + ":" + r.Value + ";")));
                return;
            }

            string server = !string.IsNullOrEmpty(arguments.Server) ? arguments.Server : AmRegistry.GetServiceBaseAddress();
            try
            {
                // Blocking on the task wraps failures in an AggregateException. Only the inner
                // exception is rethrown, so Main prints the real message.
                SendUsageDataAsync(reportData, server).Wait();
                // Runs only after every chunk was accepted. If any chunk fails, the old timestamp
                // stays and the next run re-sends the earlier chunks too.
                SetLastProcessedTime(processedTimestamp);
            }
            catch (AggregateException e)
            {
                throw e.InnerException;
            }

          watch.Stop();
          Console.Write("Elapsed time: ");
          AmConsole.WriteLine(string.Format("{0} sec", watch.Elapsed.TotalSeconds), ConsoleColor.Cyan);
        }

        /// <summary>
        /// Chunks are taken by offset. With 1,234 records, i is 0, 500 and 1000, giving chunks of
        /// 500, 500 and 234 records; zero records send nothing.
        /// </summary>
        private static async Task SendUsageDataAsync(List<Dictionary<string, string>> reportData, string serverBaseAddress)
        {
            Console.WriteLine("Sending usage data to: " + serverBaseAddress);

            for (int i = 0; i < reportData.Count; i += RecordChunkSize)
            {
                // A new token is requested for every chunk, using the IDs set by
                // ReadAndSendUsageData.
                AmTokenModel tokenModel = await AmWebToken.GetToken(serverBaseAddress, _environmentId, _computerId);

                IEnumerable<Dictionary<string,string>> chunkData = reportData.Skip(i).Take(RecordChunkSize);

                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri(serverBaseAddress);
                    // A long timeout, since a single chunk post may take a while for the server to
                    // accept.
                    client.Timeout = TimeSpan.FromMinutes(60);

                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokenModel.Token);

                    var content = JsonConvert.SerializeObject(chunkData);
                    // The JSON body is encoded as UTF-16 (Encoding.Unicode).
                    HttpResponseMessage response = await client.PostAsync("api/usagereportingapi/sendsession", new StringContent(content, Encoding.Unicode, "application/json"));
                    string responseString = await response.Content.ReadAsStringAsync();

                    // A rejected chunk throws, with the response body as the message when there is
                    // one; the remaining chunks are not sent.
                    if (!response.IsSuccessStatusCode)
                    {
                        if (!string.IsNullOrEmpty(responseString))
                        {
                            throw new Exception(responseString);
                        }
                        else
                        {
                            throw new Exception("Error occurred");
                        }
                    }
                }
            }

            AmConsole.WriteLine("Successfully sent usage data to " + serverBaseAddress, ConsoleColor.Green);
        }

        /// <summary>
        /// Falls back to the full-log query when no time is stored, when it cannot be parsed, or on
        /// any other error.
        /// </summary>
        private static string GetEventQueryByLastProcessedDate()
        {
            try
            {
                DateTime lastProcessDateTime = GetLastProcessedTime();

                return lastProcessDateTime == DateTime.MinValue ? QueryAll : string.Format(QueryByDate, formatDate(lastProcessDateTime));
            }
            catch
            {
                return QueryAll;
            }
        }

        private static DateTime GetLastProcessedTime()
        {
            try
            {
                // A missing value reads as an empty string, which ParseExact rejects, so this
                // yields DateTime.MinValue.
                return DateTime.ParseExact(AmRegistry.GetUsageReportingLastProcessedTime(), DateTimeToStringFormat, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        private static void SetLastProcessedTime(DateTime dateTime)
        {
            AmRegistry.SetUsageReportingLastProcessedTime(dateTime.ToString(DateTimeToStringFormat));
        }

        /// <summary>
        /// The date comes from one day earlier and the time of day from the original, so the filter
        /// starts exactly 24 hours before the stored time. For example, 08:30:00 on day D becomes
        /// day D-1 at 08:30:00. The overlap means sessions near the boundary are read again.
        /// </summary>
        private static string formatDate(DateTime dateTime)
        {
            DateTime previousDay = dateTime.AddDays(-1);
            return string.Format("{0}-{1}-{2}T{3}:{4}:{5}.000000000Z", previousDay.Year, previousDay.Month.ToString("D2"), previousDay.Day.ToString("D2"), dateTime.Hour.ToString("D2"), dateTime.Minute.ToString("D2"), dateTime.Second.ToString("D2"));
        }
    }
}
