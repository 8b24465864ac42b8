/*
 * Checks odds-maker runs and the icon cache against the harness server. Request builds a run whose
 * entry condition is a config string and whose success is an upward move of at least minMove. Each
 * odds-maker test starts a run, counts its status, progress and debug events, and waits for Done.
 * The icon tests show that a not-yet-downloaded image reads as null, that its arrival raises
 * CachedImageAvailable, and that a download cut off by a dropped connection is requested again.
 */
using System.Collections.Generic;
using System.Drawing;
using CyleNia.ZenbeLio;
using Xunit;

namespace Tests
{
    public class OddsMakerAndIconTests
    {
        private static OddsMakerRequest Request(string entryCondition, double minMove)
        {
            OddsMakerRequest request = new OddsMakerRequest();
            request.EntryCondition = entryCondition;
            request.SuccessDirectionUp = true;
            request.SuccessMinMove = minMove;
            return request;
        }

        [Fact]
        public void OddsMakerRunReportsProgressCountedFromTheDataAndEndsDone()
        {
            using (Harness harness = new Harness())
            {
                harness.LogIn();
                OddsMakerRequest request = Request("form=1&NHP=on", 2);
#pragma warning disable 612
                request.ShowDebugInfo = true;
#pragma warning restore 612
                OddsMaker oddsMaker = harness.Master.OddsMakerManager.GetOddsMaker(request);
                List<string> progress = new List<string>();
                string debug = null;
                int statusCount = 0;
                oddsMaker.OddsMakerProgress += (text, sender) => progress.Add(text);
                oddsMaker.OddsMakerDebug += (text, sender) => debug = text;
                oddsMaker.OddsMakerStatus += sender => statusCount++;
                Assert.True(oddsMaker.CanStart());
                oddsMaker.Start();
                Assert.Equal(OddsMakerDisposition.Working, oddsMaker.OddsMakerDisposition);
                Assert.True(Harness.WaitFor(() => statusCount == 3));
                Assert.Equal(OddsMakerDisposition.Done, oddsMaker.OddsMakerDisposition);
                Assert.Equal(new[] { "{\\rtf\\ansiChecking 4 trades.}", "{\\rtf\\ansiTrades: 4, winners: 3, losers: 1.}" }, progress);
                Assert.Equal("Winning alert ids: 1 3 6", debug);
                Assert.False(oddsMaker.CanStart());
            }
        }

        /// <summary>
        /// XML mode leaves progress text unwrapped. With SuccessTypePercent the 1.4 threshold is a
        /// percent move, and it counts 2 of the 4 trades as winners, against 3 for the run above
        /// with a move of 2.
        /// </summary>
        [Fact]
        public void XmlModeProgressIsNotWrappedAndPercentMovesCount()
        {
            using (Harness harness = new Harness())
            {
                harness.LogIn();
                OddsMakerRequest request = Request("form=1&NHP=on", 1.4);
                request.XmlMode = true;
                request.SuccessTypePercent = true;
                OddsMaker oddsMaker = harness.Master.OddsMakerManager.GetOddsMaker(request);
                List<string> progress = new List<string>();
                oddsMaker.OddsMakerProgress += (text, sender) => progress.Add(text);
                oddsMaker.Start();
                Assert.True(Harness.WaitFor(() => oddsMaker.OddsMakerDisposition == OddsMakerDisposition.Done));
                Assert.Equal("Trades: 4, winners: 2, losers: 2.", progress[1]);
            }
        }

        /// <summary>
        /// Stop called from the first progress handler must send oddsmaker_cancel_request with a
        /// window id starting with OM and set the disposition to Done. No further progress may
        /// arrive within a second.
        /// </summary>
        [Fact]
        public void StopBeforeTheEndSendsTheCancel()
        {
            using (Harness harness = new Harness())
            {
                List<string> cancels = harness.Record("oddsmaker_cancel_request", "window_id");
                harness.LogIn();
                OddsMaker oddsMaker = harness.Master.OddsMakerManager.GetOddsMaker(Request("form=1&NHP=on", 2));
                List<string> progress = new List<string>();
                oddsMaker.OddsMakerProgress += (text, sender) => { progress.Add(text); sender.Stop(); };
                oddsMaker.Start();
                Assert.True(Harness.WaitFor(() => cancels.Count == 1));
                Assert.StartsWith("OM", cancels[0]);
                Assert.Equal(OddsMakerDisposition.Done, oddsMaker.OddsMakerDisposition);
                Assert.False(Harness.WaitFor(() => progress.Count > 1, 1));
            }
        }

        /// <summary>
        /// GetAlert returns null on the first miss, and nothing else in the test asks for the
        /// image. After CachedImageAvailable, the same call returns a bitmap of ICON_WIDTH by
        /// ICON_HEIGHT.
        /// </summary>
        [Fact]
        public void IconIsNullUntilDownloadedThenABitmapOfItsSize()
        {
            using (Harness harness = new Harness())
            {
                harness.LogIn();
                ImageCacheManager images = harness.Master.ImageCacheManager;
                bool available = false;
                images.CachedImageAvailable += () => available = true;
                Assert.Null(images.GetAlert("NHP"));
                Assert.True(Harness.WaitFor(() => available));
                Bitmap icon = images.GetAlert("NHP");
                Assert.Equal(new Size(ImageCacheManager.ICON_WIDTH, ImageCacheManager.ICON_HEIGHT), icon.Size);
            }
        }

        /// <summary>
        /// The server drops every connection on the first download request, so the cache must send
        /// the request again after reconnecting. The filter image then arrives 20 pixels wide, with
        /// downloads at 2.
        /// </summary>
        [Fact]
        public void DownloadCutOffByALostConnectionIsAskedForAgain()
        {
            using (Harness harness = new Harness())
            {
                int downloads = 0;
                harness.Server.Received += request =>
                {
                    // ++downloads counts every download request, and only the first one causes the
                    // drop.
                    if (request["command"] == "download" && ++downloads == 1)
                        harness.Server.DropConnections();
                };
                harness.LogIn();
                bool available = false;
                harness.Master.ImageCacheManager.CachedImageAvailable += () => available = true;
                Assert.Null(harness.Master.ImageCacheManager.GetFilter("Price"));
                Assert.True(Harness.WaitFor(() => available));
                Assert.Equal(2, downloads);
                Assert.Equal(20, harness.Master.ImageCacheManager.GetFilter("Price").Width);
            }
        }
    }
}
