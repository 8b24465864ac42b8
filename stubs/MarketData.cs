// Part of the stand-in server (see StandInServer.cs): the data files it answers from.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace StandIn
{
    public partial class MarketData
    {
        private readonly string _folder;
        private readonly List<string[]> _users;

        public MarketData(string folder)
        {
            _folder = folder;
            _users = Lines("users.txt").Select(line => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).ToList();
            LoadMarket();
        }

        partial void LoadMarket();

        /// <summary>
        /// A user's name, password and flags, or null.
        /// </summary>
        public string[] FindUser(string name)
        {
            return _users.FirstOrDefault(user => user[0] == name);
        }

        /// <summary>
        /// The lines of a data file that are neither empty nor comments.
        /// </summary>
        private IEnumerable<string> Lines(string file)
        {
            return File.ReadAllLines(Path.Combine(_folder, file)).Where(line => line.Trim() != "" && !line.StartsWith("#"));
        }
    }
}
