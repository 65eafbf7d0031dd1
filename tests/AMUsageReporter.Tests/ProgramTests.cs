/*
 * Runs Program.Main end to end against a machine built under a temp folder, pointing Mono's
 * registry, the event log folder and the computer name there through environment variables. The
 * static constructor starts the ReportingServer program on a free localhost port once and writes
 * the environment cache with three computers. The instance constructor resets the registry values
 * before each test. The helpers write System.xml from Event elements, run Main with the console
 * captured, and build the line the server prints for each record it receives. Parallel runs are
 * disabled because all tests share the registry, the console and System.xml.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AMUsageReporter.Tests
{
    /// <summary>
    /// Runs Program.Main as a user would, on a machine made in a temp folder: registry, environment
    /// cache, System log and the reporting server stand-in on a free localhost port.
    /// </summary>
    public class ProgramTests
    {
        private const string UserA = "S-1-5-21-1-2-3-1001";
        private const string UserB = "S-1-5-21-1-2-3-1002";
        /// <summary>
        /// Ids of PC-01 and PC-02 in the environment cache written by the static constructor.
        /// </summary>
        private const string Pc1 = "8d0e6a51-2c4b-4f7e-b1a9-0e5d3c7f9b21";
        private const string Pc2 = "1a2b3c4d-5e6f-4a8b-9c0d-1e2f3a4b5c6d";
        private const string Collection = "c4a7e2d9-1b3f-4c6a-8e5d-7f9b0a2c4e61";
        /// <summary>
        /// Registry value holding the last processed time; the tests read and write it in the
        /// format yyyyMMdd_HHmmss.
        /// </summary>
        private const string LastProcessedTime = "UsageReportingLastProcessedTime";
        private const string KeyPath = @"SOFTWARE\Automation Machine";
        /// <summary>
        /// Unique per run, so runs never share files. It is both AMLocalPath and EVENTLOG_FOLDER,
        /// so the cache and System.xml live side by side.
        /// </summary>
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "usage-reporter-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Written as AMEnvironment and used as the cache file name, so Program finds the computers
        /// in that file.
        /// </summary>
        private static readonly string EnvironmentId = Guid.NewGuid().ToString();
        private static readonly string Server;

        /// <summary>
        /// Runs once before the first test. The environment variables must be set before Program or
        /// the registry is touched.
        /// </summary>
        static ProgramTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("EVENTLOG_FOLDER", Root);
            // OwnSystemLogIsReportedUnderTheLocalName gives no -c and expects PC-01, the name set
            // here.
            Environment.SetEnvironmentVariable("computername", "PC-01");
            // Port 0 lets the OS pick a free port. The listener is stopped again so that
            // HttpListener can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Server = "http://localhost:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            // The server runs on a background thread for the whole run, so it does not keep the
            // test process alive.
            ReportingServer.Program.Start(Server);
            var cache = Directory.CreateDirectory(Path.Combine(Root, "Cache", "CurrentCache")).FullName;
            // Json.NET accepts the single quotes. NO-ID has an empty Guid, so a token request for
            // it is refused with 400.
            File.WriteAllText(Path.Combine(cache, EnvironmentId + ".json"), "{'Computers': [{'Name': 'PC-01', 'Id': '" + Pc1 + "', 'CollectionId': '" + Collection + "'}, {'Name': 'PC-02', 'Id': '" + Pc2 + "', 'CollectionId': '" + Collection + "'}, {'Name': 'NO-ID', 'Id': '" + Guid.Empty + "', 'CollectionId': '" + Collection + "'}]}");
        }

        /// <summary>
        /// xUnit makes a new instance per test, so this restores the values that tests change
        /// (ServiceBaseAddress, AMLocalPath). It also removes any stored time, so each test starts
        /// without one.
        /// </summary>
        public ProgramTests()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(KeyPath))
            {
                key.SetValue("AMEnvironment", EnvironmentId);
                key.SetValue("AMLocalPath", Root);
                key.SetValue("ServiceBaseAddress", Server);
                // false keeps DeleteValue from throwing when the value is absent.
                key.DeleteValue(LastProcessedTime, false);
            }
        }

        /// <summary>
        /// Sets a registry value, or with no value returns it, through a key opened for that call alone.
        /// </summary>
        private static object Value(string name, string value = null)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(KeyPath))
            {
                if (value != null)
                {
                    key.SetValue(name, value);
                }

                return key.GetValue(name);
            }
        }

        /// <summary>
        /// The server thread writes to Console.Out while Main waits on its requests, so its
        /// sendsession lines land in the captured Out. The finally block restores the console even
        /// when Main throws.
        /// </summary>
        private static (string Out, string Error) Run(params string[] args)
        {
            var output = new StringWriter();
            var error = new StringWriter();
            var (oldOut, oldError) = (Console.Out, Console.Error);
            Console.SetOut(output);
            Console.SetError(error);
            try
            {
                Program.Main(args);
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetError(oldError);
            }

            return (output.ToString(), error.ToString());
        }

        private static string Log(params string[] events)
        {
            // The file sits in EVENTLOG_FOLDER, so it serves both as the log named System and as a
            // path given with -p.
            var path = Path.Combine(Root, "System.xml");
            File.WriteAllText(path, "<Events>" + string.Concat(events) + "</Events>");
            return path;
        }

        private static string Event(int id, string time, string tsId = "1", string sid = UserA)
        {
            // A time such as 05T08:00 becomes SystemTime 2026-01-05T08:00:00.000000000Z. Event
            // 6005 gets the EventLog provider, every other id gets Winlogon.
            return "<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><System><Provider Name='" + (id == 6005 ? "EventLog" : "Microsoft-Windows-Winlogon") + "'/><EventID>" + id + "</EventID><TimeCreated SystemTime='2026-01-" + time + ":00.000000000Z'/></System><EventData><Data Name='TSId'>" + tsId + "</Data><Data Name='UserSid'>" + sid + "</Data></EventData></Event>";
        }

        private static string Session(string logon, string logoff, string tsId = "1", string sid = UserA)
        {
            // A logon (7001) and its logoff (7002) on the same TSId and SID.
            return Event(7001, logon, tsId, sid) + Event(7002, logoff, tsId, sid);
        }

        /// <summary>
        /// The line that the server stand-in prints for a record it received.
        /// </summary>
        private static string Received(string sid, string logon, string logoff, string computer = "PC-01", string computerId = Pc1)
        {
            // UserName is expected to equal the SID. Both timestamps are expected as ticks.
            return string.Format("  UserSid={0}, UserName={0}, LogonTimeStamp={1}, LogoffTimeStamp={2}, ComputerID={3}, ComputerName={4}, EnvironmentId={5}, CollectionId={6}", sid, Ticks(logon), Ticks(logoff), computerId, computer, EnvironmentId, Collection);
        }

        private static long Ticks(string time)
        {
            // DateTime.Parse turns the trailing Z into local time, as the event reader's
            // TimeCreated does. At UTC+1, 05T08:00 therefore gives the ticks of 09:00 local.
            return DateTime.Parse("2026-01-" + time + ":00Z").Ticks;
        }

        [Fact]
        public void SavedLogIsReportedUnderTheGivenComputer()
        {
            // pc-02 is written in lower case, but the record carries PC-02 and Pc2, the name and
            // id from the cache.
            var (output, error) = Run("--ignoretimestamp", "--path", Log(Session("05T08:00", "05T12:00")), "--computername", "pc-02");

            Assert.Equal("", error);
            Assert.Contains("1 records", output);
            Assert.Contains("sendsession: 1 records", output);
            Assert.Contains(Received(UserA, "05T08:00", "05T12:00", "PC-02", Pc2), output);
            // Without -l no record is listed in Name:Value form.
            Assert.DoesNotContain("UserSid:", output);
        }

        [Fact]
        public void OwnSystemLogIsReportedUnderTheLocalName()
        {
            Log(Session("05T08:00", "05T12:00"));

            // With no -p, the System log is read from EVENTLOG_FOLDER, which is Root/System.xml.
            var (output, error) = Run("-i");

            Assert.Equal("", error);
            Assert.Contains(Received(UserA, "05T08:00", "05T12:00"), output);
        }

        [Fact]
        public void StoredTimeLessADayBoundsTheLogAndIsRenewedAfterSending()
        {
            // The stored time 10 Jan 12:00 less a day gives a bound of 9 Jan 12:00. The session at
            // 11:00 falls before it and is skipped; the one at 12:30 is sent.
            Value(LastProcessedTime, "20260110_120000");
            var log = Log(Session("09T11:00", "09T11:30"), Session("09T12:30", "09T13:00", "2"));
            // The stored format drops fractions of a second, so the lower bound is set one second
            // early.
            var before = DateTime.Now.AddSeconds(-1);

            var (output, _) = Run("-p", log, "-c", "PC-01");

            Assert.Contains("1 records", output);
            Assert.Contains(Received(UserA, "09T12:30", "09T13:00"), output);
            var stored = DateTime.ParseExact((string)Value(LastProcessedTime), "yyyyMMdd_HHmmss", null);
            Assert.InRange(stored, before, DateTime.Now);
            // With -i the stored time is ignored, so both sessions are reported.
            Assert.Contains("2 records", Run("-i", "-p", log, "-c", "PC-01").Out);
        }

        [Fact]
        public void ListingPrintsEveryRecordsFields()
        {
            var (output, _) = Run("-i", "-l", "-p", Log(Session("05T08:00", "05T12:00")), "-c", "PC-01");

            // Each field is printed as Name:Value; with a trailing semicolon, one record per line.
            Assert.Contains(string.Format("UserSid:{0};UserName:{0};LogonTimeStamp:{1};LogoffTimeStamp:{2};ComputerID:{3};ComputerName:PC-01;EnvironmentId:{4};CollectionId:{5};" + Environment.NewLine, UserA, Ticks("05T08:00"), Ticks("05T12:00"), Pc1, EnvironmentId, Collection), output);
            Assert.DoesNotContain("sendsession", output);
        }

        [Fact]
        public void UploadGoesToTheServerArgumentInChunksOf500WithAFreshTokenEach()
        {
            // The registry points at port 1, so records reach the server only if -s overrides the
            // registry value.
            Value("ServiceBaseAddress", "http://localhost:1/");
            // 501 sessions on distinct TSIds give one chunk of 500 and one of 1.
            var log = Log(Enumerable.Range(0, 501).Select(i => Session("05T08:00", "05T12:00", i.ToString())).ToArray());

            var (output, error) = Run("-i", "-s", Server, "-p", log, "-c", "PC-01");

            Assert.Equal("", error);
            var chunks = Regex.Matches(output, @"sendsession: (\d+) records, token (\w+)").Cast<Match>().ToList();
            Assert.Equal(new[] { "500", "1" }, chunks.Select(m => m.Groups[1].Value));
            // The server issues a new Guid for every token request, so two different tokens prove
            // that each chunk asked for its own token.
            Assert.NotEqual(chunks[0].Groups[2].Value, chunks[1].Groups[2].Value);
        }

        [Fact]
        public void RefusedUploadPrintsTheServersMessageAndKeepsTheStoredTime()
        {
            Value(LastProcessedTime, "20260110_120000");

            // No -i, so the stored bound applies. The session on the 10th lies after it, which
            // leaves a record to send before the token request fails.
            var (output, error) = Run("-p", Log(Session("10T08:00", "10T12:00")), "-c", "NO-ID");

            Assert.Contains("EnvironmentId and ComputerId are required.", error);
            Assert.DoesNotContain("sendsession", output);
            Assert.Equal("20260110_120000", Value(LastProcessedTime));
        }

        [Fact]
        public void UnparsableCommandLinePrintsTheUsageAndTheError()
        {
            // The parser prints the usage header and the arguments to Out, then throws. The error
            // line holds the exception's message.
            var (output, error) = Run("--nosuch");

            Assert.StartsWith("Login AM Usage Reporting Tool v" + typeof(Program).Assembly.GetName().Version, output);
            Assert.Contains("-p, --path\tThe path to evtx file", output);
            Assert.StartsWith("Unknown argument: --nosuch", error);
            // -p as the last word has no value to take.
            Assert.StartsWith("Value argument -p has no value.", Run("-i", "-p").Error);
        }

        [Fact]
        public void UserMistakesArePrintedAndNothingIsSent()
        {
            var log = Log(Session("05T08:00", "05T12:00"));
            var missing = Path.Combine(Root, "missing.xml");

            Assert.StartsWith("Could not find file " + missing, Run("-i", "-p", missing, "-c", "PC-01").Error);
            Assert.StartsWith("Computer \"PC-09\" does not exist in the environment \"" + EnvironmentId + "\"", Run("-i", "-p", log, "-c", "PC-09").Error);
            // Changed last, since the folder without a cache makes every later run fail early. The
            // next test's constructor restores it.
            Value("AMLocalPath", Path.Combine(Root, "none"));
            var (output, error) = Run("-i", "-p", log, "-c", "PC-01");
            Assert.StartsWith("Login AM is not initialized on this machine.", error);
            Assert.DoesNotContain("sendsession", output);
        }

        [Fact]
        public void PairingDropsAnotherSidsLogoffAndClosesOpenSessionsAtStartup()
        {
            // The logoff on TSId 1 carries UserB's SID while UserA holds that session, so it is
            // dropped. Event 6005 at 10:00 closes both open sessions. The logon at 11:00 stays
            // open and is not sent.
            var log = Log(Event(7001, "05T08:00"), Event(7001, "05T08:30", "2", UserB), Event(7002, "05T09:00", "1", UserB), Event(6005, "05T10:00"), Event(7001, "05T11:00"));

            var (output, _) = Run("-i", "-p", log, "-c", "PC-01");

            Assert.Contains("sendsession: 2 records", output);
            Assert.Contains(Received(UserA, "05T08:00", "05T10:00"), output);
            Assert.Contains(Received(UserB, "05T08:30", "05T10:00"), output);
        }

        [Fact]
        public void SecondLogonOnAnOpenSessionReplacesIt()
        {
            // UserB's logon on TSId 1 replaces UserA's open session there. Only UserB's session
            // 09:00 to 10:00 is sent.
            var (output, error) = Run("-i", "-p", Log(Event(7001, "05T08:00"), Event(7001, "05T09:00", "1", UserB), Event(7002, "05T10:00", "1", UserB)), "-c", "PC-01");

            Assert.Equal("", error);
            Assert.Contains("sendsession: 1 records", output);
            Assert.Contains(Received(UserB, "05T09:00", "05T10:00"), output);
        }
    }
}
