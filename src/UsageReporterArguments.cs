/*
 * Declares the command-line options. CommandLineParser fills these properties from their
 * attributes, matched by short letter or long name.
 */
using CommandLineParser.Arguments;

namespace AMUsageReporter
{
    class UsageReporterArguments
    {
        /// <summary>
        /// When unset, the event query starts from the stored last processed time.
        /// </summary>
        [SwitchArgument('i', "ignoretimestamp", false, Description = "Set whether to ignore last processed timestamp and process the whole log file")]
        public bool IgnoreTimestamp { get; set; }

        /// <summary>
        /// When set, every record is printed and nothing is sent.
        /// </summary>
        [SwitchArgument('l', "listonly", false, Description = "Set whether or not to only list the logon and logoff information without sending the data to the server")]
        public bool ListOnly { get; set; }

        /// <summary>
        /// When empty, the address is read from the ServiceBaseAddress registry value.
        /// </summary>
        [ValueArgument(typeof(string), 's', "server", Description = "Server address to report to, if not specified the value will be retrieved from registry")]
        public string Server { get; set; }

        /// <summary>
        /// When unset, the local System log is read instead of a file.
        /// </summary>
        [ValueArgument(typeof(string), 'p', "path", Description = "The path to evtx file for system log to parse")]
        public string FilePath { get; set; }

        /// <summary>
        /// Replaces the local computer name for the environment lookup; the code applies it whether
        /// or not a file path is given.
        /// </summary>
        [ValueArgument(typeof(string), 'c', "computername", Description = "Computername to use during parsing of logfile, only valid when parsing an evtx file")]
        public string Computername { get; set; }
    }
}
