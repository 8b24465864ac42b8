// Part of the stand-in server (see StandInServer.cs): the data files it answers from.
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace StandIn
{
    public class MarketData
    {
        private readonly string _folder;
        private readonly List<string[]> _users;

        public MarketData(string folder)
        {
            _folder = folder;
            _users = Lines("users.txt").Select(line => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).ToList();
            Stocks = Table("stocks.csv");
            Alerts = Table("alerts.csv");
            Configuration = XElement.Load(Path.Combine(folder, "config.xml"));
        }

        /// <summary>
        /// One row a stock, each field under its column's name.
        /// </summary>
        public readonly List<Dictionary<string, string>> Stocks;
        /// <summary>
        /// One row an alert, in ID order: ID, Time (time_t), Symbol, Type, Price, Description.
        /// </summary>
        public readonly List<Dictionary<string, string>> Alerts;
        /// <summary>
        /// The configuration answer without its current strategy: CONFIG and STRATEGIES.
        /// </summary>
        public readonly XElement Configuration;

        private List<Dictionary<string, string>> Table(string file)
        {
            string[][] lines = Lines(file).Select(line => line.Split(',')).ToArray();
            return lines.Skip(1).Select(cells => Enumerable.Range(0, cells.Length).ToDictionary(i => lines[0][i], i => cells[i])).ToList();
        }

        /// <summary>
        /// The pairs of a config string, in order, with their values decoded.
        /// </summary>
        public static List<KeyValuePair<string, string>> ParseConfig(string config)
        {
            List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();
            foreach (string pair in (config ?? "").Split('&'))
            {
                int equals = pair.IndexOf('=');
                if (equals > 0)
                    result.Add(new KeyValuePair<string, string>(pair.Substring(0, equals), Uri.UnescapeDataString(pair.Substring(equals + 1))));
            }
            return result;
        }

        /// <summary>
        /// The first value of the key in a parsed config, or null.
        /// </summary>
        public static string Value(List<KeyValuePair<string, string>> pairs, string key)
        {
            return pairs.Where(pair => pair.Key == key).Select(pair => pair.Value).FirstOrDefault();
        }

        public static double? Number(Dictionary<string, string> row, string field)
        {
            string text;
            double value;
            if (row.TryGetValue(field, out text) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return value;
            return null;
        }

        /// <summary>
        /// Whether the row passes every MinX and MaxX of the config whose field X it holds.
        /// </summary>
        public static bool Passes(Dictionary<string, string> row, List<KeyValuePair<string, string>> config)
        {
            foreach (KeyValuePair<string, string> pair in config)
            {
                double limit;
                double? value = pair.Key.Length > 3 ? Number(row, pair.Key.Substring(3)) : null;
                if (null == value || !double.TryParse(pair.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out limit))
                    continue;
                if ((pair.Key.StartsWith("Min") && value < limit) || (pair.Key.StartsWith("Max") && value > limit))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The alerts whose type the config turns on (TYPE=on) and that pass its filters.
        /// </summary>
        public IEnumerable<Dictionary<string, string>> AlertsFor(string config)
        {
            List<KeyValuePair<string, string>> pairs = ParseConfig(config);
            return Alerts.Where(alert => pairs.Any(pair => pair.Key == alert["Type"] && pair.Value == "on") && Passes(alert, pairs));
        }

        /// <summary>
        /// The filter of the configuration whose BASE is the given code, or null.
        /// </summary>
        public XElement Filter(string code)
        {
            return Configuration.Element("CONFIG").Element("WINDOW_SPECIFIC_FILTERS").Elements().FirstOrDefault(f => (string)f.Attribute("BASE") == code);
        }

        /// <summary>
        /// A user's name, password and flags, or null.
        /// </summary>
        public string[] FindUser(string name)
        {
            return _users.FirstOrDefault(user => user[0] == name);
        }

        /// <summary>
        /// The bytes of the file at location + file under the data folder; none if it is missing.
        /// </summary>
        public byte[] Download(string location, string file)
        {
            string path = Path.Combine(_folder, (location ?? "").Trim('/'), file ?? "");
            return File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
        }

        /// <summary>
        /// The lines of a data file that are neither empty nor comments.
        /// </summary>
        private IEnumerable<string> Lines(string file)
        {
            return File.ReadAllLines(Path.Combine(_folder, file)).Where(line => line.Trim() != "" && !line.StartsWith("#"));
        }
    }
}
