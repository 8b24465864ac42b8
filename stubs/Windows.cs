// Part of the stand-in server (see StandInServer.cs): the commands after login and ping, and the
// top lists and streaming alerts, computed from the stocks and alerts in its data folder.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace StandIn
{
    public partial class StandInServer
    {
        partial void HandleData(Session session, int id, Dictionary<string, string> request)
        {
            string window = Get(request, "window_id");
            switch (Get(request, "command"))
            {
                case "top_list_listen":
                    session.TopListStream = id;
                    break;
                case "top_list_start":
                    session.StartTopList(window, Get(request, "long_form"));
                    break;
                case "top_list_stop":
                    lock (session.TopLists)
                        session.TopLists.Remove(window);
                    break;
                case "set_config_info":
                    // The window's config goes out before any of its alerts.
                    session.Send(id, Xml(new XElement("STATUS", new XAttribute("SHORT_FORM", ShortForm(Get(request, "long_form"))),
                        new XAttribute("WINDOW_NAME", WindowName(Get(request, "long_form"))))));
                    lock (session.AlertWindows)
                        session.AlertWindows[window] = new KeyValuePair<string, HashSet<string>>(Get(request, "long_form"), new HashSet<string>());
                    break;
                case "get_alerts":
                    new Thread(() => session.AnswerGetAlerts(id)) { IsBackground = true }.Start();
                    break;
                case "remove_config_info":
                    lock (session.AlertWindows)
                        session.AlertWindows.Remove(window);
                    break;
                case "oddsmaker_listen":
                    session.OddsMakerStream = id;
                    break;
                case "oddsmaker_new_request":
                    if (!session.OddsMaker)
                        break;
                    session.Send(id, Xml(new XElement("STATUS", new XAttribute("WINDOW", window), new XAttribute("STATE", "working"))));
                    new Thread(() => session.RunOddsMaker(request)) { IsBackground = true }.Start();
                    break;
                case "oddsmaker_cancel_request":
                    lock (session.CancelledOddsMakers)
                        session.CancelledOddsMakers.Add(window);
                    break;
                case "edit_config_new":
                    session.Send(id, Configuration(Get(request, "config")));
                    break;
                case "edit_top_list_config":
                    session.Send(id, Configuration(Get(request, "settings")));
                    break;
                case "history":
                    session.Send(id, History(request));
                    break;
                case "download":
                    session.Send(id, Data.Download(Get(request, "location"), Get(request, "file")));
                    break;
            }
        }

        internal static string WindowName(string config)
        {
            return MarketData.Value(MarketData.ParseConfig(config), "WN") ?? "";
        }

        /// <summary>
        /// The config as this server understands it: the pairs whose keys it knows, in order.
        /// </summary>
        internal string ShortForm(string config)
        {
            XElement known = Data.Configuration.Element("CONFIG");
            Func<string, bool> isFilter = code => null != Data.Filter(code);
            Func<string, bool> isCode = code => known.Elements().Any(list => list.Name != "WINDOW_SPECIFIC_FILTERS" && null != list.Element(code));
            IEnumerable<string> pairs = MarketData.ParseConfig(config)
                .Where(pair => new[] { "form", "WN", "hist", "exact_time", "omh", "EntireUniverse", "SingleSymbol" }.Contains(pair.Key)
                    || (pair.Key == "sort" && pair.Value.Length > 3 && isFilter(pair.Value.Substring(3)))
                    || (pair.Key.StartsWith("show") && isFilter(pair.Value))
                    || ((pair.Key.StartsWith("Min") || pair.Key.StartsWith("Max")) && isFilter(pair.Key.Substring(3)))
                    || isCode(pair.Key) || (pair.Key.StartsWith("Q") && isCode(pair.Key.Substring(1))))
                .Select(pair => pair.Key + "=" + Uri.EscapeDataString(pair.Value));
            return string.Join("&", pairs);
        }
    }

    public partial class Session
    {
        public int TopListStream;
        /// <summary>
        /// The running top lists' configs by window id.
        /// </summary>
        public readonly Dictionary<string, string> TopLists = new Dictionary<string, string>();
        /// <summary>
        /// Each alert window's config and the ids of the alerts already sent to it.
        /// </summary>
        public readonly Dictionary<string, KeyValuePair<string, HashSet<string>>> AlertWindows = new Dictionary<string, KeyValuePair<string, HashSet<string>>>();
        private Timer _topListTimer;

        /// <summary>
        /// Sends the info and the first rows; a running list gets its rows again every second,
        /// a history list (hist=1) only once, marked DONE.
        /// </summary>
        public void StartTopList(string window, string config)
        {
            List<KeyValuePair<string, string>> pairs = MarketData.ParseConfig(config);
            XElement info = new XElement("TL", new XAttribute("WINDOW", window), new XAttribute("TYPE", "info"),
                new XAttribute("SHORT_FORM", _server.ShortForm(config)), new XAttribute("WINDOW_NAME", StandInServer.WindowName(config)),
                new XElement("COLUMNS", Columns(pairs).Select(_server.Data.Filter).Select((filter, i) => new XElement("c" + i,
                    new XAttribute("CODE", (string)filter.Attribute("BASE")),
                    new XAttribute("DESCRIPTION", (string)filter.Attribute("DESCRIPTION")),
                    new XAttribute("FORMAT", (string)filter.Attribute("FORMAT") ?? ""),
                    new XAttribute("UNITS", (string)filter.Attribute("UNITS") ?? "")))));
            Send(TopListStream, StandInServer.Xml(info));
            bool history = pairs.Any(pair => pair.Key == "hist" && pair.Value == "1");
            if (!history)
            {
                lock (TopLists)
                {
                    TopLists[window] = config;
                    if (null == _topListTimer && !Closed)
                        _topListTimer = new Timer(unused => SendRunningTopLists(), null, 1000, 1000);
                }
            }
            SendTopListData(window, config, history);
        }

        private void SendRunningTopLists()
        {
            List<KeyValuePair<string, string>> running;
            lock (TopLists)
                running = TopLists.ToList();
            foreach (KeyValuePair<string, string> list in running)
                SendTopListData(list.Key, list.Value, false);
        }

        private List<string> Columns(List<KeyValuePair<string, string>> pairs)
        {
            return pairs.Where(pair => pair.Key.StartsWith("show") && null != _server.Data.Filter(pair.Value)).Select(pair => pair.Value).ToList();
        }

        /// <summary>
        /// The stocks that pass the list's filters, sorted by its sort (MaxX biggest first, MinX
        /// smallest first), with the shown columns.
        /// </summary>
        private void SendTopListData(string window, string config, bool done)
        {
            List<KeyValuePair<string, string>> pairs = MarketData.ParseConfig(config);
            List<string> columns = Columns(pairs);
            IEnumerable<Dictionary<string, string>> rows = _server.Data.Stocks.Where(stock => MarketData.Passes(stock, pairs));
            string sort = MarketData.Value(pairs, "sort") ?? "";
            if (sort.StartsWith("Max"))
                rows = rows.OrderByDescending(stock => MarketData.Number(stock, sort.Substring(3)));
            else if (sort.StartsWith("Min"))
                rows = rows.OrderBy(stock => MarketData.Number(stock, sort.Substring(3)));
            XElement data = new XElement("TL", new XAttribute("WINDOW", window), new XAttribute("TYPE", "data"),
                rows.Select(stock => new XElement("ROW", columns.Select((code, i) => new XAttribute("c" + i, stock.ContainsKey(code) ? stock[code] : "")))));
            if (done)
                data.Add(new XAttribute("DONE", "1"));
            Send(TopListStream, StandInServer.Xml(data));
        }

        /// <summary>
        /// Answers with each window's alerts not yet sent to it (newest first), and none with an id
        /// up to the login's restart_after; with nothing new, after about a second.
        /// </summary>
        public void AnswerGetAlerts(int id)
        {
            for (int tries = 0; tries < 10 && !Closed; tries++)
            {
                XElement data = new XElement("DATA");
                long lastId = 0;
                lock (AlertWindows)
                {
                    foreach (KeyValuePair<string, KeyValuePair<string, HashSet<string>>> window in AlertWindows)
                    {
                        List<Dictionary<string, string>> fresh = _server.Data.AlertsFor(window.Value.Key)
                            .Where(alert => long.Parse(alert["ID"]) > RestartAfter && window.Value.Value.Add(alert["ID"])).ToList();
                        fresh.Reverse();
                        if (fresh.Count > 0)
                        {
                            data.Add(new XElement("X", new XAttribute("ID", window.Key),
                                fresh.Select(alert => new XElement("ALERT", alert.Select(field => new XAttribute(field.Key, field.Value))))));
                            lastId = Math.Max(lastId, long.Parse(fresh[0]["ID"]));
                        }
                    }
                }
                if (data.HasElements || tries == 9)
                {
                    Send(id, StandInServer.Xml(data, lastId > 0 ? new XElement("RESTART", new XAttribute("LAST_ID", lastId)) : null));
                    return;
                }
                Thread.Sleep(100);
            }
        }
    }
}
