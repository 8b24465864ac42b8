using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using CyleNia.ZenbeLio;
using StandIn;

namespace Tests
{
    /// <summary>
    /// Starts the stand-in server on a free port with stubs/data, and a ConnectionMaster
    /// pointed at it.
    /// </summary>
    public class Harness : IDisposable
    {
        public static readonly string Root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../");
        public readonly StandInServer Server;
        public readonly ConnectionMaster Master = new ConnectionMaster();

        /// <param name="dataFolder">From the checkout's root; stubs/data by default.</param>
        public Harness(string dataFolder = "stubs/data")
        {
            Server = new StandInServer(Path.Combine(Root, dataFolder));
            Server.Start();
            Master.ConnectionBase.Hostname = "127.0.0.1";
            Master.ConnectionBase.Port = Server.Port;
        }

        public void LogIn(string username = "alice", string password = "secret")
        {
            Master.LoginManager.Username = username;
            Master.LoginManager.Password = password;
        }

        /// <summary>
        /// The value of the key (null where it is missing) in each request of the command that the
        /// server receives.
        /// </summary>
        public List<string> Record(string command, string key)
        {
            List<string> values = new List<string>();
            Server.Received += request => { if (request["command"] == command) lock (values) values.Add(request.ContainsKey(key) ? request[key] : null); };
            return values;
        }

        /// <summary>
        /// Polls until the condition holds, for at most the given seconds.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, double seconds = 10)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }

        public void Dispose()
        {
            Master.LoginManager.LogOut();
            Server.Stop();
        }
    }
}
