/*
 * Drives a history request through HistoryManager and checks the batches and dispositions it
 * reports. Request builds the request from a config and two time_t bounds and records each batch
 * as a space-joined list of row IDs. It also records every disposition and starts the next batch
 * whenever the server reports more, so one Start call pages through the whole range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio;
using Xunit;

namespace Tests
{
    public class HistoryTests
    {
        /// <summary>
        /// The restart sits inside the status handler and is guarded by CanStart, so the test never
        /// calls Start again while paging.
        /// </summary>
        private static History Request(Harness harness, long start, long end, List<string> batches, List<HistoryDisposition> statuses)
        {
            HistoryRequest request = new HistoryRequest();
            request.Config = "form=1&NHP=on&NLP=on&CAO=on";
            request.StartTime = ConvertTime.FromTimeT(start);
            request.EndTime = ConvertTime.FromTimeT(end);
            History history = harness.Master.HistoryManager.GetHistory(request);
            history.HistoryData += (rows, sender) => batches.Add(string.Join(" ", rows.Select(row => row.GetAsString("ID"))));
            history.HistoryStatus += sender =>
            {
                statuses.Add(sender.HistoryDisposition);
                if (sender.HistoryDisposition == HistoryDisposition.MoreAvailable && sender.CanStart())
                    sender.Start();
            };
            return history;
        }

        /// <summary>
        /// The range yields IDs 2 to 8 in batches of three, with Working then MoreAvailable around
        /// each full batch and Working then Done after the short last one. Once Done, CanStart is
        /// false. An empty range still ends Done, with one empty batch that joins to an empty
        /// string.
        /// </summary>
        [Fact]
        public void RangeComesInBatchesUntilDoneAndAnEmptyRangeEndsDoneWithNoRows()
        {
            using (Harness harness = new Harness())
            {
                harness.LogIn();
                List<string> batches = new List<string>();
                List<HistoryDisposition> statuses = new List<HistoryDisposition>();
                History history = Request(harness, 1793631060, 1793631420, batches, statuses);
                Assert.True(history.CanStart());
                history.Start();
                Assert.True(Harness.WaitFor(() => statuses.Contains(HistoryDisposition.Done)));
                Assert.Equal(new[] { "2 3 4", "5 6 7", "8" }, batches);
                Assert.Equal(string.Join(",", new[] { HistoryDisposition.Working, HistoryDisposition.MoreAvailable, HistoryDisposition.Working,
                    HistoryDisposition.MoreAvailable, HistoryDisposition.Working, HistoryDisposition.Done }), string.Join(",", statuses));
                Assert.False(history.CanStart());

                batches.Clear();
                statuses.Clear();
                Request(harness, 1700000000, 1700000100, batches, statuses).Start();
                Assert.True(Harness.WaitFor(() => statuses.Contains(HistoryDisposition.Done)));
                Assert.Equal(new[] { "" }, batches);
            }
        }
    }
}
