// Part of the stand-in server (see StandInServer.cs): the configuration answer, from config.xml
// in its data folder plus a strategy flagged CURRENT built from the settings it was sent.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace StandIn
{
    public partial class StandInServer
    {
        internal string Configuration(string settings)
        {
            List<KeyValuePair<string, string>> pairs = MarketData.ParseConfig(settings);
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> pair in pairs)
                values[pair.Key] = pair.Value;
            XElement known = Data.Configuration.Element("CONFIG");
            // The keys set to "on" that name an item of the given list, as empty elements.
            System.Func<string, List<XElement>> chosen = list => pairs
                .Where(pair => pair.Value == "on" && null != known.Element(list).Element(pair.Key))
                .Select(pair => new XElement(pair.Key)).ToList();
            List<XElement> symbolLists = chosen("SYMBOL_LISTS");
            string mode = Get(values, "EntireUniverse") == "2" ? "exclude" : Get(values, "EntireUniverse") == "3" ? "single" : symbolLists.Count > 0 ? "only" : "all";
            XElement config = new XElement("CONFIG", new XAttribute("WINDOW_NAME", Get(values, "WN") ?? ""), new XAttribute("MODE", mode),
                new XElement("WINDOW_SPECIFIC_FILTERS", pairs
                    .Where(pair => (pair.Key.StartsWith("Min") || pair.Key.StartsWith("Max")) && null != Data.Filter(pair.Key.Substring(3)))
                    .Select(pair => new XElement(pair.Key, new XAttribute("VALUE", pair.Value)))),
                new XElement("EXCHANGES", chosen("EXCHANGES")),
                new XElement("SYMBOL_LISTS", symbolLists),
                new XElement("ALERT_TYPES", chosen("ALERT_TYPES").Select(alert =>
                {
                    if (values.ContainsKey("Q" + alert.Name))
                        alert.Add(new XAttribute("QUALITY", values["Q" + alert.Name]));
                    return alert;
                })),
                new XElement("COLUMNS", pairs.Where(pair => pair.Key.StartsWith("show")).Select(pair => new XElement("C", new XAttribute("BASE", pair.Value)))));
            if (values.ContainsKey("sort"))
                config.Add(new XAttribute("SORT", values["sort"]));
            if (Get(values, "hist") == "1" && values.ContainsKey("exact_time"))
                config.Add(new XAttribute("HISTORY", values["exact_time"]));
            if (Get(values, "omh") == "1")
                config.Add(new XAttribute("OUTSIDE_MARKET_HOURS", "1"));
            XElement answer = new XElement(Data.Configuration);
            answer.Element("STRATEGIES").Add(new XElement("STRATEGY", new XAttribute("NAME", "Current"), new XAttribute("SETTINGS", settings ?? ""),
                new XAttribute("ICON", ""), new XAttribute("DESCRIPTION", "The settings sent"), new XAttribute("CURRENT", "1"), config));
            return answer.ToString(SaveOptions.DisableFormatting);
        }
    }
}
