/*
 * Connects to the server whose host and port are the first two arguments and logs in with the next
 * two. It then runs each feature of the library in turn and prints what comes back. Every step
 * follows the same pattern: get an object from a manager on the shared ConnectionMaster, attach
 * handlers, start it, then block on a wait handle that a handler sets. Each wait has a cap, so a
 * silent server delays the run but never stops it. Steps run one after another, and the session
 * ends with a logout.
 */
using System;
using System.Linq;
using System.Threading;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;

namespace Example
{
    /// <summary>
    /// Logs in to the server named on the command line and shows what each job of the library gives.
    /// Usage: Example.exe host port username password
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // One ConnectionMaster serves every step below, so all requests share its connection
            // and login.
            ConnectionMaster master = new ConnectionMaster();
            master.ConnectionBase.Hostname = args[0];
            master.ConnectionBase.Port = int.Parse(args[1]);
            // Host and port are set before anything else is requested; a missing argument or a
            // non-numeric port throws here, before any connection work.
            master.ConnectionBase.ConnectionStatusUpdate += (source, message) => Console.WriteLine("Status: " + message);
            ManualResetEvent loggedIn = new ManualResetEvent(false);
            // Any account status sets the event, not only a good one, so the wait below ends on a
            // refused login too and the rest of the run still goes ahead.
            master.LoginManager.AccountStatusUpdate += (source, status) =>
            {
                Console.WriteLine("Account: " + status.accountStatus.English());
                loggedIn.Set();
            };
            // Waits for two ping results. IsSet is checked before Signal because
            // CountdownEvent.Signal throws once the count is already zero, and pings keep arriving
            // after the second.
            CountdownEvent pings = new CountdownEvent(2);
            master.PingManager.PingUpdate += time =>
            {
                Console.WriteLine("Ping: " + time.TotalMilliseconds + " ms");
                if (!pings.IsSet)
                    pings.Signal();
            };
            // Both handlers are attached before the credentials are given, so nothing the login
            // sends back goes unseen.
            master.LoginManager.Username = args[2];
            master.LoginManager.Password = args[3];
            // A timeout only prints a note; the steps below still run.
            if (!loggedIn.WaitOne(10000))
                Console.WriteLine("No answer from the server.");
            // The result of this wait is ignored; after 15 seconds the run continues with or
            // without two pings.
            pings.Wait(15000);
            ShowTopList(master, "form=1&MinPrice=10&sort=MaxVolume&show0=Price&show1=Volume&WN=Liquid");
            // One alert config is used three times: for streaming alerts, for the configuration
            // window, and for history.
            string alertWindow = "form=1&NHP=on&QNHP=500&NLP=on&CAO=on&MinPrice=5&NYSE=on&WN=Highs and lows";
            ShowAlerts(master, alertWindow);
            ShowConfiguration(master, alertWindow);
            ShowHistory(master, alertWindow, new DateTime(2026, 11, 2, 14, 0, 0, DateTimeKind.Utc), new DateTime(2026, 11, 2, 16, 0, 0, DateTimeKind.Utc));
            ShowOddsMaker(master, "form=1&NHP=on");
            ShowIcon(master, "NHP");
            // Ends the session for the whole connection, after every step has finished or timed
            // out.
            master.LoginManager.LogOut();
        }

        /// <summary>
        /// Prints only the first batch of rows of one top list, then stops it.
        /// </summary>
        private static void ShowTopList(ConnectionMaster master, string config)
        {
            TopList topList = master.TopListManager.GetTopList(config);
            ManualResetEvent gotRows = new ManualResetEvent(false);
            topList.TopListStatus += sender => Console.WriteLine("Top list: " + sender.TopListInfo);
            topList.TopListData += (rows, sender) =>
            {
                // Later batches arrive after the event is set and are skipped by this zero-timeout
                // check, so only one batch is ever printed.
                if (gotRows.WaitOne(0))
                    return;
                foreach (RowData row in rows)
                    Console.WriteLine("  " + string.Join(", ", sender.TopListInfo.Columns.Select(column => column.InternalCode + "=" + row.GetAsString(column.WireName))));
                gotRows.Set();
            };
            topList.Start();
            gotRows.WaitOne(10000);
            // Stop runs after the first batch or after 10 seconds, whichever comes first.
            topList.Stop();
        }

        private static void ShowOddsMaker(ConnectionMaster master, string entryCondition)
        {
            OddsMakerRequest request = new OddsMakerRequest();
            request.EntryCondition = entryCondition;
            // Asks for an upward move of at least 2 after the entry condition.
            request.SuccessDirectionUp = true;
            request.SuccessMinMove = 2;
            OddsMaker oddsMaker = master.OddsMakerManager.GetOddsMaker(request);
            ManualResetEvent done = new ManualResetEvent(false);
            oddsMaker.OddsMakerProgress += (progress, sender) => Console.WriteLine("OddsMaker progress: " + progress);
            oddsMaker.OddsMakerStatus += sender =>
            {
                Console.WriteLine("OddsMaker status: " + sender.OddsMakerDisposition);
                // Only the Done disposition ends the wait; other dispositions are printed and the
                // wait goes on until its 10-second cap.
                if (OddsMakerDisposition.Done == sender.OddsMakerDisposition)
                    done.Set();
            };
            oddsMaker.Start();
            done.WaitOne(10000);
        }

        private static void ShowConfiguration(ConnectionMaster master, string settings)
        {
            ConfigurationWindowManager configuration = new ConfigurationWindowManager();
            ManualResetEvent loaded = new ManualResetEvent(false);
            // The callback is the only signal that loading finished; the settings string becomes
            // the current settings that are read below.
            configuration.LoadFromServer(master, ConfigurationType.Alerts, manager => loaded.Set(), settings);
            // If loading takes longer than 10 seconds, nothing is printed, because the lists below
            // would not be ready.
            if (!loaded.WaitOne(10000))
                return;
            Console.WriteLine("Configuration: " + configuration.AlertsInOrder.Count + " alerts, " + configuration.FiltersInOrder.Count + " filters, "
                + configuration.ExchangesInOrder.Count + " exchanges, " + configuration.Categories.Length + " categories");
            ShowStrategies(configuration.StrategyTree, "  ");
            // The cast holds because the load asked for ConfigurationType.Alerts.
            AlertStrategy current = (AlertStrategy)configuration.CurrentSettings;
            Console.WriteLine("Current: " + current.MakeConfigString());
            Console.WriteLine("Flipped: " + configuration.Flip(current).MakeConfigString());
        }

        /// <summary>
        /// Prints the strategy tree depth-first. Folders are shown in brackets, and each level adds
        /// two spaces of indent.
        /// </summary>
        private static void ShowStrategies(StrategyNode node, string indent)
        {
            Console.WriteLine(indent + (node.IsFolder() ? "[" + node.Name + "]" : node.Name));
            if (node.IsFolder())
                foreach (StrategyNode child in node.Children)
                    ShowStrategies(child, indent + "  ");
        }

        private static void ShowHistory(ConnectionMaster master, string config, DateTime start, DateTime end)
        {
            HistoryRequest request = new HistoryRequest();
            request.Config = config;
            request.StartTime = start;
            request.EndTime = end;
            History history = master.HistoryManager.GetHistory(request);
            ManualResetEvent done = new ManualResetEvent(false);
            history.HistoryData += (rows, sender) =>
            {
                Console.WriteLine("History batch:");
                foreach (RowData row in rows)
                    Console.WriteLine("  " + row);
            };
            history.HistoryStatus += sender =>
            {
                // MoreAvailable means the request is not finished, so Start is called again from
                // inside the handler to fetch the next batch. Each batch arrives through
                // HistoryData.
                if (HistoryDisposition.MoreAvailable == sender.HistoryDisposition)
                    sender.Start();
                else if (HistoryDisposition.Done == sender.HistoryDisposition)
                {
                    Console.WriteLine("History: " + sender.HistoryDisposition);
                    // Only Done releases the wait; any other disposition leaves it to time out
                    // after 10 seconds.
                    done.Set();
                }
            };
            history.Start();
            done.WaitOne(10000);
        }

        private static void ShowIcon(ConnectionMaster master, string alertCode)
        {
            ManualResetEvent available = new ManualResetEvent(false);
            // The handler is attached before the first lookup, so an image that arrives between
            // the lookup and the wait still signals. It is never detached, and any image arriving
            // sets it, not just this code's.
            master.ImageCacheManager.CachedImageAvailable += () => available.Set();
            // A null here is taken as "not cached yet", so the code waits once and then asks
            // again.
            if (null == master.ImageCacheManager.GetAlert(alertCode))
                available.WaitOne(10000);
            System.Drawing.Bitmap icon = master.ImageCacheManager.GetAlert(alertCode);
            // The second lookup can still be null, for example after a timeout or when a different
            // image arrived; that prints "none".
            Console.WriteLine("Icon " + alertCode + ": " + (null == icon ? "none" : icon.Width + " x " + icon.Height));
        }

        private static void ShowAlerts(ConnectionMaster master, string config)
        {
            StreamingAlerts alerts = master.StreamingAlertsManager.GetAlerts(config);
            ManualResetEvent gotAlerts = new ManualResetEvent(false);
            alerts.StreamingAlertsConfig += source => Console.WriteLine("Alert window: " + source.WindowName + " (" + source.Config + ")");
            alerts.StreamingAlertsData += (rows, source) =>
            {
                foreach (RowData row in rows)
                    Console.WriteLine("  " + row);
                // An empty batch does not end the wait, so the step waits for a batch that
                // actually holds alerts.
                if (rows.Count > 0)
                    gotAlerts.Set();
            };
            alerts.Start();
            gotAlerts.WaitOne(10000);
            alerts.Stop();
        }
    }
}
