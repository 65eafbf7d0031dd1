/*
 * Reads and writes string values under HKEY_LOCAL_MACHINE\SOFTWARE\Automation Machine. Each call
 * opens the key afresh and disposes it afterwards. A missing value reads as an empty string rather
 * than null, so callers must handle "" (for example, Guid.Parse and ParseExact both throw on it).
 */
using Microsoft.Win32;

namespace AMUsageReporter.Utilities
{
    public static class AmRegistry
    {
        private const string SoftwareSubKey = "SOFTWARE";
        private const string AutomationMachineSubKey = "Automation Machine";
        private const string EnvironmentRegistryValue = "AMEnvironment";
        private const string LocalPathRegistryValue = "AMLocalPath";
        private const string ServiceBaseAddressRegistryValue = "ServiceBaseAddress";
        private const string UsageReportingLastProcessedTimeRegistryValue = "UsageReportingLastProcessedTime";

        private static RegistryKey OpenLocalSoftwareRegistryKey()
        {
            return Registry.LocalMachine.OpenSubKey(SoftwareSubKey);
        }

        /// <summary>
        /// The SOFTWARE key is disposed once its subkey is opened; the returned subkey is a
        /// separate handle the caller must dispose. Writable access to HKLM usually needs elevated
        /// rights.
        /// </summary>
        private static RegistryKey OpenLocalAutomationMachineRegistryKey(bool writable)
        {
            using (var softwareKey = OpenLocalSoftwareRegistryKey())
            {
                return softwareKey.OpenSubKey(AutomationMachineSubKey, writable);
            }
        }

        private static object GetValue(string name)
        {
            using (var key = OpenLocalAutomationMachineRegistryKey(false))
            {
                // The string.Empty default is what the public getters see for an absent value.
                return key.GetValue(name, string.Empty);
            }
        }

        private static void SetValue(string name, string value)
        {
            using (var key = OpenLocalAutomationMachineRegistryKey(true))
            {
                // Passing a string stores the value as a registry string (REG_SZ).
                key.SetValue(name, value);
            }
        }

        public static string GetEnvironmentId()
        {
            return GetValue(EnvironmentRegistryValue).ToString();
        }

        public static string GetLocalPath()
        {
            return GetValue(LocalPathRegistryValue).ToString();
        }

        public static string GetServiceBaseAddress()
        {
            return GetValue(ServiceBaseAddressRegistryValue).ToString();
        }

        public static string GetUsageReportingLastProcessedTime()
        {
            return GetValue(UsageReportingLastProcessedTimeRegistryValue).ToString();
        }

        public static void SetUsageReportingLastProcessedTime(string value)
        {
            SetValue(UsageReportingLastProcessedTimeRegistryValue, value);
        }
    }
}
