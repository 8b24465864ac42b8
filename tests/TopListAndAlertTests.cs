/*
 * Checks top lists and streaming alert windows against the harness server: the info and rows a
 * list reports, that Stop ends the rows, and what the client resends after a reconnect. A
 * reconnect is forced by assigning ConnectionBase.Hostname. harness.Record shows which start and
 * config requests reach the server in each session.
 */
using System.Collections.Generic;
using System.Linq;
using CyleNia.ZenbeLio;
using Xunit;

namespace Tests
{
    public class TopListAndAlertTests
    {
        /// <summary>
        /// The config returned in TopListInfo keeps the known parameters but drops Bogus=1, and WN
        /// becomes the window name. Each show column gets a wire name, c0 and c1, along with its
        /// internal code and units. Row fields are read by wire name, and rows come largest volume
        /// first. By the time the first rows arrive, one status event has been raised.
        /// </summary>
        [Fact]
        public void TopListGetsItsInfoAndTheFilteredSortedRows()
        {
            using (Harness harness = new Harness())
            {
                harness.LogIn();
                TopList topList = harness.Master.TopListManager.GetTopList("form=1&MinPrice=10&sort=MaxVolume&show0=Price&show1=Volume&Bogus=1&WN=Liquid");
                List<List<RowData>> data = new List<List<RowData>>();
                int statusCount = 0;
                topList.TopListStatus += sender => statusCount++;
                topList.TopListData += (rows, sender) => { lock (data) data.Add(rows); };
                topList.Start();
                Assert.True(Harness.WaitFor(() => data.Count > 0));
                Assert.Equal(1, statusCount);
                Assert.Equal("form=1&MinPrice=10&sort=MaxVolume&show0=Price&show1=Volume&WN=Liquid", topList.TopListInfo.Config);
                Assert.Equal("Liquid", topList.TopListInfo.WindowName);
                Assert.Equal(new[] { "c0:Price:$", "c1:Volume:Shares" }, topList.TopListInfo.Columns.Select(c => c.WireName + ":" + c.InternalCode + ":" + c.Units));
                string volume = topList.TopListInfo.Columns[1].WireName;
                // The volume column's wire name comes from the info rather than being written into
                // the test.
                Assert.Equal(new[] { "52000000", "48000000", "30000000", "21000000", "5000000" }, data[0].Select(row => row.GetAsString(volume)));
                Assert.Equal("190.50", data[0][0].GetAsString("c0"));
                topList.Stop();
            }
        }

        /// <summary>
        /// At least two batches show the list was updating before Stop. The 0.3 second pause lets
        /// any batch already on its way land, and after it no batch may arrive for 1.5 seconds.
        /// </summary>
        [Fact]
        public void StoppedListGetsNoMoreRows()
        {
            using (Harness harness = new Harness())
            {
                harness.LogIn();
                TopList topList = harness.Master.TopListManager.GetTopList("form=1&show0=Price");
                int count = 0;
                topList.TopListData += (rows, sender) => count++;
                topList.Start();
                Assert.True(Harness.WaitFor(() => count >= 2));
                topList.Stop();
                Harness.WaitFor(() => false, 0.3);
                int stoppedAt = count;
                Assert.False(Harness.WaitFor(() => count > stoppedAt, 1.5));
            }
        }

        /// <summary>
        /// The history list, with hist=1 and exact_time, delivers a batch of six rows, while the
        /// plain list keeps running. When a Hostname change forces a reconnect, only the running
        /// list's top_list_start is sent again, and no fourth start follows.
        /// </summary>
        [Fact]
        public void DoneEndsAListAndAReconnectSendsOnlyTheRunningOnesAgain()
        {
            using (Harness harness = new Harness())
            {
                List<string> starts = harness.Record("top_list_start", "window_id");
                harness.LogIn();
                TopList history = harness.Master.TopListManager.GetTopList("form=1&hist=1&exact_time=1793631000&show0=Price");
                TopList running = harness.Master.TopListManager.GetTopList("form=1&show0=Volume");
                bool done = false;
                history.TopListData += (rows, sender) => done = rows.Count == 6;
                history.Start();
                running.Start();
                Assert.True(Harness.WaitFor(() => done && starts.Count == 2));
                harness.Master.ConnectionBase.Hostname = "localhost";
                Assert.True(Harness.WaitFor(() => starts.Count == 3));
                Assert.False(Harness.WaitFor(() => starts.Count > 3, 1));
                // History is started first, so starts[1] is the running list's window id, and it
                // is reused unchanged after the reconnect.
                Assert.Equal(starts[1], starts[2]);
            }
        }

        /// <summary>
        /// The window's rows are NHP alerts 1, 3 and 6, with one config event and the WN value as
        /// its name before the reconnect. After the reconnect, set_config_info is sent again and
        /// the login carries restart_after 6, the last alert id seen, so no alert is delivered a
        /// second time.
        /// </summary>
        [Fact]
        public void AlertWindowGetsItsTypesOnceEvenAcrossAReconnect()
        {
            using (Harness harness = new Harness())
            {
                List<string> configs = harness.Record("set_config_info", "long_form");
                List<string> restarts = harness.Record("login", "restart_after");
                harness.LogIn();
                StreamingAlerts alerts = harness.Master.StreamingAlertsManager.GetAlerts("form=1&NHP=on&MinPrice=10&WN=Highs");
                List<string> ids = new List<string>();
                int configCount = 0;
                alerts.StreamingAlertsConfig += source => configCount++;
                alerts.StreamingAlertsData += (rows, source) => { lock (ids) ids.AddRange(rows.Select(row => row.GetAsString("ID") + row.GetAsString("Type"))); };
                alerts.Start();
                Assert.True(Harness.WaitFor(() => ids.Count == 3));
                Assert.Equal(new[] { "1NHP", "3NHP", "6NHP" }, ids);
                Assert.Equal(1, configCount);
                Assert.Equal("Highs", alerts.WindowName);
                Assert.Equal("form=1&NHP=on&MinPrice=10&WN=Highs", alerts.Config);
                harness.Master.ConnectionBase.Hostname = "localhost";
                Assert.True(Harness.WaitFor(() => configs.Count == 2 && restarts.Count == 2));
                Assert.Equal("6", restarts[1]);
                Assert.False(Harness.WaitFor(() => ids.Count > 3, 1.5));
                alerts.Stop();
            }
        }
    }
}
