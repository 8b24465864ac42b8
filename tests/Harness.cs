using System;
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
