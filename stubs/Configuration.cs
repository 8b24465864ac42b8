// Part of the stand-in server (see StandInServer.cs): alert history from the alerts in its data
// folder, and the configuration answer, from config.xml there plus a strategy flagged CURRENT
// built from the settings it was sent.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace StandIn
{
    public partial class StandInServer
    {
        /// <summary>
        /// The alerts the config asks for with times from start_time to end_time, oldest first,
        /// three at a time; MORE and NEXT_START say where the next batch begins.
        /// </summary>
        internal string History(Dictionary<string, string> request)
        {
            long start, end;
            if (!long.TryParse(Get(request, "start_time"), out start))
                start = long.MinValue;
            if (!long.TryParse(Get(request, "end_time"), out end))
                end = long.MaxValue;
            List<Dictionary<string, string>> alerts = Data.AlertsFor(Get(request, "config"))
                .Where(alert => long.Parse(alert["Time"]) >= start && long.Parse(alert["Time"]) <= end)
                .OrderBy(alert => long.Parse(alert["Time"])).ToList();
            XElement history = new XElement("HISTORY", new XAttribute("WINDOW", Get(request, "window_id") ?? ""),
                alerts.Take(3).Select(alert => new XElement("ALERT", alert.Select(field => new XAttribute(field.Key, field.Value)))));
            if (alerts.Count > 3)
                history.Add(new XAttribute("MORE", "1"), new XAttribute("NEXT_START", alerts[3]["Time"]));
            return Xml(history);
        }

        internal string Configuration(string settings)
        {
            List<KeyValuePair<string, string>> pairs = MarketData.ParseConfig(settings);
            System.Func<string, string> value = key => MarketData.Value(pairs, key);
            XElement known = Data.Configuration.Element("CONFIG");
            // The keys set to "on" that name an item of the given list, as empty elements.
            System.Func<string, List<XElement>> chosen = list => pairs
                .Where(pair => pair.Value == "on" && null != known.Element(list).Element(pair.Key))
                .Select(pair => new XElement(pair.Key)).ToList();
            List<XElement> symbolLists = chosen("SYMBOL_LISTS");
            string mode = value("EntireUniverse") == "2" ? "exclude" : value("EntireUniverse") == "3" ? "single" : symbolLists.Count > 0 ? "only" : "all";
            XElement config = new XElement("CONFIG", new XAttribute("WINDOW_NAME", value("WN") ?? ""), new XAttribute("MODE", mode),
                new XElement("WINDOW_SPECIFIC_FILTERS", pairs
                    .Where(pair => (pair.Key.StartsWith("Min") || pair.Key.StartsWith("Max")) && null != Data.Filter(pair.Key.Substring(3)))
                    .Select(pair => new XElement(pair.Key, new XAttribute("VALUE", pair.Value)))),
                new XElement("EXCHANGES", chosen("EXCHANGES")),
                new XElement("SYMBOL_LISTS", symbolLists),
                new XElement("ALERT_TYPES", chosen("ALERT_TYPES").Select(alert =>
                {
                    if (null != value("Q" + alert.Name))
                        alert.Add(new XAttribute("QUALITY", value("Q" + alert.Name)));
                    return alert;
                })),
                new XElement("COLUMNS", pairs.Where(pair => pair.Key.StartsWith("show")).Select(pair => new XElement("C", new XAttribute("BASE", pair.Value)))));
            if (null != value("sort"))
                config.Add(new XAttribute("SORT", value("sort")));
            if (value("hist") == "1" && null != value("exact_time"))
                config.Add(new XAttribute("HISTORY", value("exact_time")));
            if (value("omh") == "1")
                config.Add(new XAttribute("OUTSIDE_MARKET_HOURS", "1"));
            XElement answer = new XElement(Data.Configuration);
            answer.Element("STRATEGIES").Add(new XElement("STRATEGY", new XAttribute("NAME", "Current"), new XAttribute("SETTINGS", settings ?? ""),
                new XAttribute("ICON", ""), new XAttribute("DESCRIPTION", "The settings sent"), new XAttribute("CURRENT", "1"), config));
            return answer.ToString(SaveOptions.DisableFormatting);
        }
    }
}
