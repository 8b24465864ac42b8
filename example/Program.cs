using System;
using System.Threading;
using CyleNia.ZenbeLio;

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
            ConnectionMaster master = new ConnectionMaster();
            master.ConnectionBase.Hostname = args[0];
            master.ConnectionBase.Port = int.Parse(args[1]);
            master.ConnectionBase.ConnectionStatusUpdate += (source, message) => Console.WriteLine("Status: " + message);
            ManualResetEvent loggedIn = new ManualResetEvent(false);
            master.LoginManager.AccountStatusUpdate += (source, status) =>
            {
                Console.WriteLine("Account: " + status.accountStatus.English());
                loggedIn.Set();
            };
            CountdownEvent pings = new CountdownEvent(2);
            master.PingManager.PingUpdate += time =>
            {
                Console.WriteLine("Ping: " + time.TotalMilliseconds + " ms");
                if (!pings.IsSet)
                    pings.Signal();
            };
            master.LoginManager.Username = args[2];
            master.LoginManager.Password = args[3];
            if (!loggedIn.WaitOne(10000))
                Console.WriteLine("No answer from the server.");
            pings.Wait(15000);
            master.LoginManager.LogOut();
        }
    }
}
