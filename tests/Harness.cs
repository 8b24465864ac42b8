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
        public static readonly string DataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/data");
        public readonly StandInServer Server = new StandInServer(DataFolder);
        public readonly ConnectionMaster Master = new ConnectionMaster();

        public Harness()
        {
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
