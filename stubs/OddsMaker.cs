// Part of the stand-in server (see StandInServer.cs): OddsMaker runs, counted from the alerts
// and the stocks' prices in its data folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace StandIn
{
    public partial class Session
    {
        public int OddsMakerStream;
        public readonly HashSet<string> CancelledOddsMakers = new HashSet<string>();

        private bool Cancelled(string window)
        {
            lock (CancelledOddsMakers)
                return Closed || CancelledOddsMakers.Contains(window);
        }

        private void SendOddsMaker(string window, string type, string text)
        {
            Send(OddsMakerStream, StandInServer.Xml(new XElement("OM", new XAttribute("WINDOW", window), new XAttribute("TYPE", type), text)));
        }

        /// <summary>
        /// Each alert that the entry condition turns on is a trade; it wins when its stock's
        /// price now has moved from the alert's price by success_min_move ($ or %) in
        /// success_direction.  A cancelled run sends nothing more.
        /// </summary>
        public void RunOddsMaker(Dictionary<string, string> request)
        {
            string window = StandInServer.Get(request, "window_id");
            List<Dictionary<string, string>> trades = _server.Data.AlertsFor(StandInServer.Get(request, "entry_condition")).ToList();
            SendOddsMaker(window, "progress", "Checking " + trades.Count + " trades.");
            Thread.Sleep(500);
            if (Cancelled(window))
                return;
            double minMove = double.Parse(StandInServer.Get(request, "success_min_move"), CultureInfo.InvariantCulture);
            List<string> winners = new List<string>();
            foreach (Dictionary<string, string> trade in trades)
            {
                Dictionary<string, string> stock = _server.Data.Stocks.FirstOrDefault(s => s["Symbol"] == trade["Symbol"]);
                double entry = MarketData.Number(trade, "Price").Value;
                double move = null == stock ? 0 : MarketData.Number(stock, "Price").Value - entry;
                if ("-" == StandInServer.Get(request, "success_direction"))
                    move = -move;
                if ("%" == StandInServer.Get(request, "success_type"))
                    move = move / entry * 100;
                if (move >= minMove)
                    winners.Add(trade["ID"]);
            }
            SendOddsMaker(window, "progress", "Trades: " + trades.Count + ", winners: " + winners.Count + ", losers: " + (trades.Count - winners.Count) + ".");
            if ("1" == StandInServer.Get(request, "show_debug_info"))
                SendOddsMaker(window, "debug", "Winning alert ids: " + string.Join(" ", winners));
            SendOddsMaker(window, "finished", "");
        }
    }
}
