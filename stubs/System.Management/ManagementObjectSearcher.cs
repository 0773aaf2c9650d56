// Stand-in for the System.Management package (WMI) off Windows, with only what Program.cs calls.
// The attached device is device.txt in the working folder ("Caption: ...", "HardwareID: ..."
// lines); no file, no device. Get() answers
// "SELECT * FROM Win32_PnPEntity WHERE <property> LIKE '<pattern>'" from it.
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementObject
    {
        private readonly ILookup<string, string> properties;

        internal ManagementObject(ILookup<string, string> properties) => this.properties = properties;

        // HardwareID is a string[], as in WMI; the other properties are strings.
        public object? GetPropertyValue(string propertyName) =>
            propertyName == "HardwareID" ? properties[propertyName].ToArray() : properties[propertyName].FirstOrDefault();
    }

    public class ManagementObjectSearcher
    {
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString) => this.queryString = queryString;

        public ManagementObject[] Get()
        {
            var query = Regex.Match(queryString, @"^SELECT \* FROM Win32_PnPEntity WHERE (\w+) LIKE '([^']*)'$", RegexOptions.IgnoreCase);
            if (!query.Success)
                throw new ManagementException("Invalid query");
            if (!File.Exists("device.txt"))
                return [];

            var properties = File.ReadLines("device.txt").Select(line => line.Split(':', 2)).Where(pair => pair.Length == 2)
                .ToLookup(pair => pair[0].Trim(), pair => pair[1].Trim());
            // In a LIKE pattern % stands for any text.
            var pattern = "^" + string.Join(".*", query.Groups[2].Value.Split('%').Select(Regex.Escape)) + "$";
            return properties[query.Groups[1].Value].Any(value => Regex.IsMatch(value, pattern, RegexOptions.IgnoreCase))
                ? [new ManagementObject(properties)] : [];
        }
    }
}
