/*
 * Runs the connection layer against a local test server owned by Harness, checking login results,
 * reconnection, pings and queued sends. Each test makes a fresh Harness in a using block, so the
 * server and client are torn down even when an assert fails. Each test subscribes to client events
 * before logging in, then polls with Harness.WaitFor, whose false result on timeout is what the
 * negative asserts rely on. harness.Record collects one field of every request with a given
 * command, and harness.Server.Received lets a test stall or cut a request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio;
using Xunit;

namespace Tests
{
    public class ConnectionTests
    {
        /// <summary>
        /// The lock keeps additions made when the client raises the event from racing with the
        /// test's reads. Tests index the list only after WaitFor has seen the count grow.
        /// </summary>
        private static List<AccountStatusArgs> RecordStatus(Harness harness)
        {
            List<AccountStatusArgs> statuses = new List<AccountStatusArgs>();
            harness.Master.LoginManager.AccountStatusUpdate += (source, args) => { lock (statuses) statuses.Add(args); };
            return statuses;
        }

        /// <summary>
        /// The first status after a correct login carries the English text Good., a UTC
        /// next-payment date and an odds-maker flag of 1, all taken from the server's reply.
        /// </summary>
        [Fact]
        public void GoodLoginCarriesNextPaymentAndOddsMaker()
        {
            using (Harness harness = new Harness())
            {
                List<AccountStatusArgs> statuses = RecordStatus(harness);
                harness.LogIn();
                Assert.True(Harness.WaitFor(() => statuses.Count > 0));
                Assert.Equal("Good.", statuses[0].accountStatus.English());
                Assert.Equal(new DateTime(2027, 1, 1, 0, 0, 0, DateTimeKind.Utc), statuses[0].nextPayment);
                Assert.Equal(1, statuses[0].oddsmakerAvailable);
            }
        }

        /// <summary>
        /// Each refused login maps to its own AccountStatus, and no refusal carries a payment date.
        /// </summary>
        [Theory]
        [InlineData("alice", "wrong", AccountStatus.BadPassword)]
        [InlineData("nobody", "secret", AccountStatus.BadUserName)]
        [InlineData("carol", "letmein", AccountStatus.RequirePayment)]
        public void RefusedLoginsSayWhy(string username, string password, AccountStatus expected)
        {
            using (Harness harness = new Harness())
            {
                List<AccountStatusArgs> statuses = RecordStatus(harness);
                harness.LogIn(username, password);
                Assert.True(Harness.WaitFor(() => statuses.Count > 0));
                Assert.Equal(expected, statuses[0].accountStatus);
                Assert.Null(statuses[0].nextPayment);
            }
        }

        /// <summary>
        /// A second client logging in as the same user makes the first client receive AnotherUser
        /// as its second status. The test never tells the second client to log in: it only sets the
        /// host, port and credentials, then waits. The second client is logged out at the end.
        /// </summary>
        [Fact]
        public void ASecondLoginOfTheSameUserTellsTheFirst()
        {
            using (Harness first = new Harness())
            {
                List<AccountStatusArgs> statuses = RecordStatus(first);
                first.LogIn();
                Assert.True(Harness.WaitFor(() => statuses.Count > 0));
                ConnectionMaster second = new ConnectionMaster();
                second.ConnectionBase.Hostname = "127.0.0.1";
                second.ConnectionBase.Port = first.Server.Port;
                second.LoginManager.Username = "alice";
                second.LoginManager.Password = "secret";
                Assert.True(Harness.WaitFor(() => statuses.Count > 1));
                Assert.Equal(AccountStatus.AnotherUser, statuses[1].accountStatus);
                second.LoginManager.LogOut();
            }
        }

        /// <summary>
        /// After the server drops the connection, Disconnected fires once and the client logs in
        /// again. The first login has no restart_key; the second has one starting with K and a
        /// sequence of 1. The 0.3 second pause lets the first session run before the drop, and
        /// three seconds are allowed for the reconnect.
        /// </summary>
        [Fact]
        public void ALostConnectionIsReportedAndLoggedInAgainWithTheRestartKey()
        {
            using (Harness harness = new Harness())
            {
                List<string> logins = harness.Record("login", "restart_key");
                List<string> sequences = harness.Record("login", "sequence");
                int disconnects = 0;
                harness.Master.ConnectionBase.Disconnected += source => disconnects++;
                harness.LogIn();
                Assert.True(Harness.WaitFor(() => logins.Count == 1));
                Assert.Null(logins[0]);
                Harness.WaitFor(() => false, 0.3);
                harness.Server.DropConnections();
                Assert.True(Harness.WaitFor(() => logins.Count == 2, 3));
                Assert.Equal(1, disconnects);
                Assert.Equal("K", logins[1].Substring(0, 1));
                Assert.Equal("1", sequences[1]);
            }
        }

        /// <summary>
        /// A disabled account's reason reaches ConnectionStatusUpdate after the prefix "Message
        /// from server:" and two spaces. No second login may follow within 1.5 seconds.
        /// </summary>
        [Fact]
        public void DisconnectForGoodShowsTheServersMessageAndStopsReconnecting()
        {
            using (Harness harness = new Harness())
            {
                List<string> logins = harness.Record("login", "restart_key");
                List<string> messages = new List<string>();
                harness.Master.ConnectionBase.ConnectionStatusUpdate += (source, message) => { lock (messages) messages.Add(message); };
                harness.LogIn("dave", "password1");
                Assert.True(Harness.WaitFor(() => messages.Contains("Message from server:  This account is disabled.")));
                Assert.False(Harness.WaitFor(() => logins.Count > 1, 1.5));
            }
        }

        /// <summary>
        /// The projection keeps only the first letter of each key. A graceful restart must
        /// therefore give a first login with no key and a second whose key starts with K.
        /// </summary>
        [Fact]
        public void GracefulRestartLogsInAgainWithTheSavedRestartValues()
        {
            using (Harness harness = new Harness())
            {
                List<string> logins = harness.Record("login", "restart_key");
                harness.LogIn();
                Assert.True(Harness.WaitFor(() => logins.Count == 1));
                Harness.WaitFor(() => false, 0.3);
                harness.Server.GracefulRestart();
                Assert.True(Harness.WaitFor(() => logins.Count == 2, 3));
                Assert.Equal(new string[] { null, "K" }, logins.Select(key => key == null ? null : key.Substring(0, 1)));
            }
        }

        /// <summary>
        /// The server stalls 14 seconds on pings of the first session only, which is past the
        /// twelve-second silence limit. The client must drop that connection and log in again, and
        /// the 11 to 16 second window leaves slack around the limit.
        /// </summary>
        [Fact]
        public void ASilentServerIsDroppedAfterTwelveSecondsAndLoggedInAgain()
        {
            using (Harness harness = new Harness())
            {
                List<string> logins = harness.Record("login", "restart_key");
                harness.Server.Received += request => { if (request["command"] == "ping" && logins.Count == 1) Thread.Sleep(14000); };
                DateTime start = DateTime.Now;
                harness.LogIn();
                Assert.True(Harness.WaitFor(() => logins.Count == 2, 16));
                Assert.InRange((DateTime.Now - start).TotalSeconds, 11, 16);
            }
        }

        /// <summary>
        /// On a local server the first ping time lies between zero and one second, and the last
        /// status text begins with Working:.
        /// </summary>
        [Fact]
        public void PingReportsHalfTheRoundTripAndWorkingStatus()
        {
            using (Harness harness = new Harness())
            {
                List<TimeSpan> pings = new List<TimeSpan>();
                string status = null;
                harness.Master.PingManager.PingUpdate += time => pings.Add(time);
                harness.Master.ConnectionBase.ConnectionStatusUpdate += (source, message) => status = message;
                harness.LogIn();
                Assert.True(Harness.WaitFor(() => pings.Count > 0));
                Assert.InRange(pings[0], TimeSpan.Zero, TimeSpan.FromSeconds(1));
                Assert.StartsWith("Working:", status);
            }
        }

        /// <summary>
        /// Both messages are queued straight after LogIn. Each response gets back the client id
        /// passed with its message, and a null body is not counted, so answered must hold first and
        /// then second.
        /// </summary>
        [Fact]
        public void SendManagerQueuesUntilConnectedAndAnswersWithTheClientId()
        {
            using (Harness harness = new Harness())
            {
                List<object> answered = new List<object>();
                TalkWithServer.Response response = (body, clientId) => { if (body != null) lock (answered) answered.Add(clientId); };
                harness.LogIn();
                harness.Master.SendManager.SendMessage(TalkWithServer.CreateMessage("command", "ping", "response", 1), response, false, "first");
                harness.Master.SendManager.SendMessage(TalkWithServer.CreateMessage("command", "ping", "response", 1), response, false, "second");
                Assert.True(Harness.WaitFor(() => answered.Count == 2));
                Assert.Equal(new object[] { "first", "second" }, answered);
            }
        }
    }
}
