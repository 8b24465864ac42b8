using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using CyleNia.ServerConnection;
using CyleNia.XML;

namespace CyleNia.ZenbeLio.Configuration
{
    /// <summary>
    /// Manage all of the needed data from the server.  This is:  Edit Alert, Edit Filter, and Edit Top List. 
    /// 
    /// If a response cannot be parsed, the request is sent to the server again.  
    /// </summary>
    public class ConfigurationWindowManager
    {
        /// <summary>
        /// Categories in the search strings are written with a No Break Space in place of 
        /// the dots that surrounded each word, so they can be told apart from normal words.  
        /// 
        /// 160 = 0xa0 is the standard Latin-1 (i.e. the ISO 8859-1 version) character code
        /// for a No Break Space.  
        /// </summary>
        private const char NO_BREAK_SPACE = (char)160;
        private ConnectionMaster _connectionMaster;
        public ConfigurationType ConfigurationType { get; private set; }
        private OnLoaded _onLoaded;
        private bool _loadRequested = false;
        private volatile bool _abandoned = false;
        /// <summary>
        /// Begins the download.  onLoaded is OPTIONAL.  
        /// </summary>
        public void LoadFromServer(ConnectionMaster connectionMaster, ConfigurationType configurationType, OnLoaded onLoaded = null, string currentSettings = null)
        {
            lock (this)
            {
                _loadRequested = true;
            }
            _connectionMaster = connectionMaster;
            ConfigurationType = configurationType;
            _onLoaded = onLoaded;
            CurrentSettingsString = currentSettings;
            LoadFromServerImpl();
        }
        public bool Loaded { get; private set; }
        /// <summary>
        /// <para>
        /// Calling this indicates that you're done with the configuration information.  
        /// After this, a failed download is not retried and the onLoaded callback is not called.  
        /// </para><para>
        /// It may take a long time for the data to download if you're short on bandwidth.  
        /// </para>
        /// </summary>
        public void Abandon()
        {
            _abandoned = true;
        }
        /// <summary>
        /// Assumes that _loadRequested is true.  This will be called by LoadFromServer, then again 
        /// if some error occurs.
        /// </summary>
        private void LoadFromServerImpl()
        {
            Dictionary<string, byte[]> message;
            if (ConfigurationType == ConfigurationType.Alerts)
            {
                message = TalkWithServer.CreateMessage(
                    "command", "edit_config_new",
                    "config", CurrentSettingsString,
                    "disabled_supported", "1",
                    "paired_filters", "1");
            }
            else
            {
                message = TalkWithServer.CreateMessage(
                    "command", "edit_top_list_config",
                    "settings", CurrentSettingsString);
            }
            // The reply goes to Response, which calls this method again on any parse failure, so a
            // server that keeps sending bad data causes an endless resend loop until Abandon is
            // called.
            _connectionMaster.SendManager.SendMessage(message, Response);
        }
        private void Response(byte[] body, object unused)
        {
            // Any exception while parsing leaves completed false, so the request is resent. A
            // partial parse may already have replaced some lists and dictionaries before the
            // failure.
            bool completed = false;
            try
            {
                XmlDocument xml = XmlHelper.Get(body);
                if (null != xml)
                {
                    HashSet<string> categoriesSet = new HashSet<string>();
                    // The search table is replaced, but _alertFlip and _filterFlip are never
                    // cleared. Alerts and filters are equal by code, so a second load sets each
                    // flip again under the same key.
                    _searchTargets = new Dictionary<object, string[]>();
                    _alertsById.Clear();
                    {   // Hide "list", since I'm high speed reusing variable names.  
                        List<Alert> list = new List<Alert>();
                        XmlNode configNode = XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(xml, 0), "CONFIG"), "ALERT_TYPES");
                        foreach (XmlNode node in XmlHelper.Enum(configNode))
                        {
                            Alert alert = new Alert(node);
                            list.Add(alert);
                            // Dictionary.Add throws on a duplicate internal code, which sends the
                            // whole response into the retry path.
                            _alertsById.Add(alert.InternalCode, alert);
                            string s = XmlHelper.Property(node, "FLIP", null);
                            if (null != s)
                                _alertFlip[alert] = s;
                            string keywordsAttribute = XmlHelper.Property(node, "KEYWORDS", null);
                            // Alerts are searchable by description, filter description and
                            // keywords. Any of these may be null and is then skipped.
                            string[] keywords = BreakSearchStrings(alert.Description, alert.FilterDescription, keywordsAttribute);
                            AddCategories(keywords, categoriesSet);
                            _searchTargets[alert] = keywords;
                        }
                        AlertsInOrder = list.AsReadOnly();
                    }
                    _filtersById.Clear();
                    {   // Hide "list", since I'm high speed reusing variable names.  
                        List<Filter> list = new List<Filter>();
                        XmlNode configNode = XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(xml, 0), "CONFIG"), "WINDOW_SPECIFIC_FILTERS");
                        foreach (XmlNode node in XmlHelper.Enum(configNode))
                        {
                            Filter filter = new Filter(node);
                            list.Add(filter);
                            _filtersById.Add(filter.InternalCode, filter);
                            string s = XmlHelper.Property(node, "FLIP", null);
                            if (null != s)
                                _filterFlip[filter] = s;
                            string keywordsAttribute = XmlHelper.Property(node, "KEYWORDS", null);
                            string[] keywords = BreakSearchStrings(filter.Description, filter.Units, keywordsAttribute);
                            AddCategories(keywords, categoriesSet);
                            _searchTargets[filter] = keywords;
                        }
                        FiltersInOrder = list.AsReadOnly();
                    }
                    // These two markers are dropped from the category list, but they stay in each
                    // item's keywords, so a search for them still matches.
                    categoriesSet.Remove("«ALERT»");
                    categoriesSet.Remove("«FILTER»");
                    Categories = categoriesSet.ToArray();
                    // Ordinal string sort, so the « prefix does not affect the relative order of
                    // categories.
                    Array.Sort(Categories);
                    _exchangesById.Clear();
                    {   // Hide "list", since I'm high speed reusing variable names.  
                        List<Exchange> list = new List<Exchange>();
                        XmlNode configNode = XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(xml, 0), "CONFIG"), "EXCHANGES");
                        foreach (XmlNode node in XmlHelper.Enum(configNode))
                        {
                            Exchange exchange = new Exchange(node);
                            list.Add(exchange);
                            _exchangesById.Add(exchange.InternalCode, exchange);
                        }
                        ExchangesInOrder = list.AsReadOnly();
                    }
                    _symbolListsById.Clear();
                    {   // Hide "list", since I'm high speed reusing variable names.  
                        List<SymbolList> list = new List<SymbolList>();
                        XmlNode configNode = XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(xml, 0), "CONFIG"), "SYMBOL_LISTS");
                        foreach (XmlNode node in XmlHelper.Enum(configNode))
                        {
                            SymbolList symbolList = new SymbolList(node);
                            list.Add(symbolList);
                            _symbolListsById.Add(symbolList.InternalCode, symbolList);
                        }
                        SymbolListsInOrder = list.AsReadOnly();
                    }
                    // Cleared before walking the tree so that a strategy flagged CURRENT in an
                    // earlier response does not survive. If several strategies are flagged, the
                    // last one visited wins.
                    CurrentSettings = null;
                    StrategyTree = GetStrategyNode(XmlHelper.Node(XmlHelper.Node(xml, 0), "STRATEGIES"));
                    completed = true;
                }
            }
            catch
            {
            }
            // Checked after parsing, so an abandoned manager never sets Loaded, never calls back
            // and never retries.
            if (_abandoned)
                return;
            if (completed)
            {
                Loaded = true;
                if (null != _onLoaded)
                    _onLoaded(this);
            }
            else
                LoadFromServerImpl();
        }
        private StrategyNode GetStrategyNode(XmlNode xml)
        {
            if (null == xml)
                return null;
            // The root STRATEGIES element is treated as a folder. Unknown element names, including
            // text and comment nodes, yield null and are skipped by the caller.
            if ("FOLDER" == xml.LocalName || "STRATEGIES" == xml.LocalName)
            {
                return new FolderNode(xml, this);
            }
            if ("STRATEGY" == xml.LocalName)
            {
                PrepairedStrategy prepairedStrategy;
                // The strategy class depends on the type requested in LoadFromServer, not on
                // anything in the XML.
                if (ConfigurationType.TopList == ConfigurationType)
                    prepairedStrategy = new TopListStrategy(xml, this);
                else
                    prepairedStrategy = new AlertStrategy(xml, this);
                PrepairedStrategyNode result = new PrepairedStrategyNode(prepairedStrategy);
                if ("1" == XmlHelper.Property(xml, "CURRENT", ""))
                    CurrentSettings = prepairedStrategy;
                return result;
            }
            return null;
        }
        /// <summary>
        /// The settings string that was given to LoadFromServer() and sent to the server.  
        /// Use this when some method in ConfigurationSaver must be given the same string that was 
        /// sent to the server.  
        /// </summary>
        public string CurrentSettingsString { get; private set; }
        /// <summary>
        /// The alert, filter, and top list manager may organize strategies into folders.  
        /// This is the root of that structure.  
        /// 
        /// Notice that it is possible for a folder to have no data in it.  
        /// </summary>
        public StrategyNode StrategyTree
        {
            get;
            private set;
        }
        /// <summary>
        /// All of the alerts the configuration manager knows about.  
        /// </summary>
        public IList<Alert> AlertsInOrder
        {
            get;
            private set;
        }
        /// <summary>
        /// Given an alert's internal code, return the alert.  
        /// May return null if the alert isn't part of our database.   
        /// </summary>
        public Alert FindAlert(string internalCode)
        {
            Alert result;
            _alertsById.TryGetValue(internalCode, out result);
            return result;
        }
        private Dictionary<string, Alert> _alertsById = new Dictionary<string, Alert>();
        /// <summary>
        /// All of the filters the configuration manager knows about.
        /// </summary>
        public IList<Filter> FiltersInOrder
        {
            get;
            private set;
        }
        /// <summary>
        /// Given a filter's internal code, return the filter.  
        /// May return null if the filter isn't part of our database.   
        /// </summary>
        public Filter FindFilter(string internalCode)
        {
            Filter result;
            _filtersById.TryGetValue(internalCode, out result);
            return result;
        }
        private Dictionary<string, Filter> _filtersById = new Dictionary<string, Filter>();
        /// <summary>
        /// Given an internal code, with the Min or Max prefix, find the filter.  
        /// </summary>
        /// <param name="longInternalCode">Something like "MaxVolume" or "MinMACD1_2_1_Value"</param>
        public void FindFilter(string longInternalCode, out Filter filter, out bool max)
        {
            filter = null;
            max = false;
            // The prefix is case sensitive. "MaxVolume" gives the filter "Volume" with max true,
            // and "Volume" alone gives a null filter.
            if (longInternalCode.StartsWith("Max"))
                max = true;
            else if (longInternalCode.StartsWith("Min"))
                max = false;
            else
                return;
            filter = FindFilter(longInternalCode.Substring(3));
        }
        /// <summary>
        /// A list of exchanges we know about, returned by the configuration manager.  
        /// </summary>
        public IList<Exchange> ExchangesInOrder
        {
            get;
            private set;
        }
        /// <summary>
        /// Given an exchange's internal code, return the exchange.  
        /// May return null if the exchange isn't part of our database.   
        /// </summary>
        public Exchange FindExchange(string internalCode)
        {
            Exchange result;
            _exchangesById.TryGetValue(internalCode, out result);
            return result;
        }
        private Dictionary<string, Exchange> _exchangesById = new Dictionary<string, Exchange>();
        /// <summary>
        /// The symbol lists the user can pick for scans.  
        /// </summary>
        public IList<SymbolList> SymbolListsInOrder
        {
            get;
            private set;
        }
        /// <summary>
        /// Given a symbol list's internal code, return the symbol list.  
        /// May return null if the symbol list isn't part of our database.   
        /// </summary>
        public SymbolList FindSymbolList(string internalCode)
        {
            SymbolList result;
            _symbolListsById.TryGetValue(internalCode, out result);
            return result;
        }
        private Dictionary<string, SymbolList> _symbolListsById = new Dictionary<string, SymbolList>();
        /// <summary>
        /// This corresponds to the server's CURRENT flag.  It is null if no strategy 
        /// was flagged as current.  
        /// </summary>
        public PrepairedStrategy CurrentSettings
        {
            get;
            private set;
        }

        /// <summary>
        /// Create and return a strategy that implements the flipped version of the given strategy.  
        /// The resulting strategy is basically the opposite of the original.
        /// </summary>
        public AlertStrategy Flip(AlertStrategy original)
        {
            AlertStrategy result = new AlertStrategy(original);
            Flip(original, result);
            // The copy's alert list is rebuilt from scratch. An alert whose flip partner is
            // unknown is kept as itself.
            result.Alerts.Clear();
            result.AlertQuality.Clear();
            foreach (Alert originalAlert in original.Alerts)
            {
                Alert flippedAlert = originalAlert;
                if (_alertFlip.ContainsKey(originalAlert))
                {
                    string flippedAlertCode = _alertFlip[originalAlert];
                    if (_alertsById.ContainsKey(flippedAlertCode))
                    {
                        flippedAlert = _alertsById[flippedAlertCode];
                    }
                }
                result.Alerts.Add(flippedAlert);
                if (original.AlertQuality.ContainsKey(originalAlert))
                {
                    // The quality follows the alert to its flipped partner. If two alerts flip to
                    // the same partner, the last one wins.
                    result.AlertQuality[flippedAlert] = original.AlertQuality[originalAlert];
                }
            }
            return result;
        }

        /// <summary>
        /// Create and return a strategy that implements the flipped version of the given strategy.  
        /// The resulting strategy is basically the opposite of the original.
        /// </summary>
        public TopListStrategy Flip(TopListStrategy original)
        {
            TopListStrategy result = new TopListStrategy(original);
            Flip(original, result);
            FlipType tmpType;
            if (null != original.SortBy)
            {
                // SortBy is replaced by its flip partner, or stays the same filter when it has
                // none.
                DecodeFlipFilter(original.SortBy, out tmpType, out result.SortBy);
                // Only negated, percent, decimal and ratio flips reverse the sort direction. For
                // example, sorting by a value biggest-first becomes smallest-first once that value
                // is negated.
                if (FlipType.Plus == tmpType || FlipType.None == tmpType)
                    result.BiggestOnTop = original.BiggestOnTop;
                else
                    result.BiggestOnTop = !original.BiggestOnTop;
            }
            result.Columns = new List<Filter>();
            foreach (Filter column in original.Columns)
            {
                Filter tmpFilter;
                DecodeFlipFilter(column, out tmpType, out tmpFilter);
                result.Columns.Add(tmpFilter);
            }
            return result;
        }

        /// <summary>
        /// Take the given filter and split it into two pieces.  One piece tells us 
        /// how the flip codes were encoded in the original XML and the other tells 
        /// us the corresponding filter we are now using instead.  
        /// </summary>
        private void DecodeFlipFilter(Filter filter, out FlipType flipType, out Filter partner)
        {
            string originalString = "";
            if (_filterFlip.ContainsKey(filter))
                originalString = _filterFlip[filter];
            char typeChar = '\0';
            string partnerName = "";
            // The flip string is one type character followed by the partner's internal code, for
            // example "-Foo". An empty or missing string gives type None with the filter as its
            // own partner.
            if (0 < originalString.Length)
            {
                typeChar = originalString[0];
                partnerName = originalString.Substring(1);
            }
            switch (typeChar)
            {
                case '-':
                    flipType = FlipType.Minus;
                    break;
                case '%':
                    flipType = FlipType.Percent;
                    break;
                case '.':
                    flipType = FlipType.Decimal;
                    break;
                case '/':
                    flipType = FlipType.Ratio;
                    break;
                case '+':
                    flipType = FlipType.Plus;
                    break;
                default:
                    flipType = FlipType.None;
                    break;
            }
            partner = filter;
            // An unknown partner code falls back to the filter itself.
            if (_filtersById.ContainsKey(partnerName))
            {
                partner = _filtersById[partnerName];
            }
        }

        enum FlipType
        {
            Minus,
            Percent,
            Decimal,
            Ratio,
            Plus,
            None,
        };

        private Dictionary<Alert, string> _alertFlip = new Dictionary<Alert, string>();

        private Dictionary<Filter, string> _filterFlip = new Dictionary<Filter, string>();

        private void Flip(PrepairedStrategy original, PrepairedStrategy result)
        {
            // Flipping twice restores the original name instead of stacking prefixes.
            if (original.WindowName.StartsWith("Flipped: "))
            {
                result.WindowName = original.WindowName.Substring("Flipped: ".Length);
            }
            else
            {
                result.WindowName = "Flipped: " + original.WindowName;
            }
            result.MinFilters.Clear();
            result.MaxFilters.Clear();
            foreach (Filter filter in FiltersInOrder)
            {
                FlipType flipType;
                Filter partner;
                DecodeFlipFilter(filter, out flipType, out partner);
                // With no flip rule, the filter's own limits are copied unchanged.
                if (FlipType.None == flipType)
                    partner = filter;
                string originalMinFilter = "";
                // Limits are read from the partner and written to filter, and the original min
                // becomes the new max. For example, with Minus, partner min 5 gives a new max of
                // -5.
                if (original.MinFilters.ContainsKey(partner))
                    originalMinFilter = original.MinFilters[partner];
                string originalMaxFilter = "";
                if (original.MaxFilters.ContainsKey(partner))
                    originalMaxFilter = original.MaxFilters[partner];
                string minResult;
                string maxResult;
                switch (flipType)
                {
                    case FlipType.Minus:
                        maxResult = ComputeMinusFlip(originalMinFilter);
                        minResult = ComputeMinusFlip(originalMaxFilter);
                        break;
                    case FlipType.Percent:
                        maxResult = ComputePercentFlip(originalMinFilter);
                        minResult = ComputePercentFlip(originalMaxFilter);
                        break;
                    case FlipType.Decimal:
                        maxResult = ComputeDecimalFlip(originalMinFilter);
                        minResult = ComputeDecimalFlip(originalMaxFilter);
                        break;
                    case FlipType.Ratio:
                        maxResult = ComputeReciprocalFlip(originalMinFilter);
                        minResult = ComputeReciprocalFlip(originalMaxFilter);
                        break;
                    default:
                        maxResult = originalMaxFilter;
                        minResult = originalMinFilter;
                        break;
                }
                // An empty result means no limit, or a value that cannot be flipped. In either
                // case the key is left out.
                if ("" != minResult)
                    result.MinFilters[filter] = minResult;
                if ("" != maxResult)
                    result.MaxFilters[filter] = maxResult;
            }
        }

        private static string ComputeMinusFlip(string partnerValue)
        {
            int partnerValueInt;
            if (Int32.TryParse(partnerValue, out partnerValueInt))
            {
                // The int path keeps whole numbers without decimals. Int32.MinValue negates to
                // itself because of overflow.
                return (-partnerValueInt).ToString();
            }
            double partnerValueDouble;
            if (Double.TryParse(partnerValue, out partnerValueDouble))
            {
                // "N5" formatting uses the current culture and adds group separators, for example
                // -1234.5 becomes "-1,234.50000" in en-US.
                return (-partnerValueDouble).ToString("N5");
            }
            return "";
        }

        private static string ComputePercentFlip(string partnerValue)
        {
            int partnerValueInt;
            if (Int32.TryParse(partnerValue, out partnerValueInt))
            {
                // Example: a limit of 30 becomes 70.
                return (100 - partnerValueInt).ToString();
            }
            double partnerValueDouble;
            if (Double.TryParse(partnerValue, out partnerValueDouble))
            {
                return (100 - partnerValueDouble).ToString("N5");
            }
            return "";
        }

        private static string ComputeDecimalFlip(string partnerValue)
        {
            int partnerValueInt;
            if (Int32.TryParse(partnerValue, out partnerValueInt))
            {
                if (0 == partnerValueInt)
                    return "1";
                // Other integers are not between 0 and 1, so they have no decimal flip.  
            }
            else
            {
                double partnerValueDouble;
                if (Double.TryParse(partnerValue, out partnerValueDouble))
                {
                    if (0 == partnerValueDouble)
                        return "1";
                    if (0 < partnerValueDouble && 1 > partnerValueDouble)
                    {
                        // Only values strictly between 0 and 1 flip, for example 0.25 becomes
                        // 0.75000. Values of 1 or more give "".
                        return (1 - partnerValueDouble).ToString("N5");
                    }
                }
            }
            return "";
        }

        private static string ComputeReciprocalFlip(string partnerValue)
        {
            double partnerValueDouble;
            // Values at or below 0.00001, including zero and negatives, give "" to avoid dividing
            // by zero or by a tiny number. For example, 4 becomes 0.25000.
            if (Double.TryParse(partnerValue, out partnerValueDouble) && 0.00001 < partnerValueDouble)
            {
                return (1 / partnerValueDouble).ToString("N5");
            }
            return "";
        }

        /// <summary>
        /// AND across patterns. Each pattern must be a prefix of some keyword. An empty pattern
        /// list matches every target.
        /// </summary>
        private static bool Match(string[] possibleMatches, string[] patterns)
        {
            foreach (string pattern in patterns)
            {
                if (!Match(possibleMatches, pattern))
                    return false;
            }
            return true;
        }

        private static bool Match(string[] possibleMatches, string pattern)
        {
            foreach (string possibleMatch in possibleMatches)
            {
                if (possibleMatch.StartsWith(pattern))
                    return true;
            }
            return false;
        }

        private static void AddInProgress
        (
            StringBuilder inProgress,
            HashSet<string> pieces
        )
        {
            // Called at every separator, so an empty buffer is normal and ignored.
            if (0 == inProgress.Length)
                return;
            // A word that starts and ends with a dot is a category.  Its dots become 
            // No Break Spaces and its ends become « and ».  
            bool isCategory = 1 < inProgress.Length &&
                inProgress[0] == '.' &&
                inProgress[inProgress.Length - 1] == '.';
            for (int i = 0; i < inProgress.Length; i++)
            {
                if (isCategory && inProgress[i] == '.')
                    inProgress[i] = NO_BREAK_SPACE;
                else
                    inProgress[i] = Char.ToUpper(inProgress[i]);
            }
            if (isCategory)
            {
                inProgress[0] = '\u00AB';
                inProgress[inProgress.Length - 1] = '\u00BB';
            }
            pieces.Add(inProgress.ToString());
            // The builder is reset so the caller can reuse it for the next word.
            inProgress.Length = 0;
        }

        private static void BreakSearchString(string allTogether, HashSet<string> pieces)
        {
            StringBuilder inProgress = new StringBuilder();
            foreach (char c in allTogether)
            {
                bool alreadyAdded;
                // « and » and No Break Space are kept inside words, so an already converted
                // category in a search string, such as one taken from Categories, is parsed as a
                // single word.
                if (Char.IsLetterOrDigit(c) || '.' == c || '«' == c || '»' == c || NO_BREAK_SPACE == c)
                {
                    alreadyAdded = false;
                    inProgress.Append(c);
                }
                else if ('$' == c || '%' == c || '/' == c || '€' == c)
                {
                    alreadyAdded = true;
                    // These symbols are kept as keywords of their own and also end the current
                    // word.
                    pieces.Add(Char.ToString(c));
                }
                else
                    alreadyAdded = true;
                if (alreadyAdded)
                    AddInProgress(inProgress, pieces);
            }
            AddInProgress(inProgress, pieces);
        }

        private static string[] BreakSearchStrings(params string[] strings)
        {
            HashSet<string> pieces = new HashSet<string>();
            foreach (string s in strings)
                if (null != s)
                    BreakSearchString(s, pieces);
            return pieces.ToArray();
        }

        private static void AddCategories(string[] keywords, HashSet<string> categories)
        {
            foreach (string k in keywords)
            {
                // Keywords are never empty, because AddInProgress skips empty buffers, so k[0] is
                // valid.
                if ('«' == k[0] && '»' == k[k.Length - 1])
                    categories.Add(k);
            }
        }

        /// <summary>
        /// All of the categories in the current alerts and filters.  
        /// These are sorted alphabetically.  
        /// </summary>
        public string[] Categories
        {
            get;
            private set;
        }

        private Dictionary<object, string[]> _searchTargets;

        /// <summary>
        /// Given a list of words (or categories or...), search for everything all at the same time.  
        /// Finds alerts and filters.  
        /// Similar to + in a Google search (i.e. AND, not OR).  
        /// 
        /// searchFor will be treated as a list of search terms.  
        /// Empty strings are ignored.  
        /// </summary>
        public HashSet<object> Search(params string[] searchFor)
        {
            // Search terms go through the same upper-casing and category conversion as the stored
            // keywords, so matching ignores case. This throws if called before the first
            // successful load, because _searchTargets is still null.
            string[] bits = BreakSearchStrings(searchFor);
            HashSet<object> result = new HashSet<object>();
            foreach (KeyValuePair<object, string[]> combo in _searchTargets)
            {
                if (Match(combo.Value, bits))
                    result.Add(combo.Key);
            }
            return result;
        }

        public delegate void OnLoaded(ConfigurationWindowManager configurationWindowManager);

        private class PrepairedStrategyNode : StrategyNode
        {
            public PrepairedStrategy _prepairedStrategy;
            /// <summary>
            /// A leaf in the strategy tree. Children is always null for a leaf.
            /// </summary>
            public bool IsFolder() { return false; }
            public string Name
            {
                get
                {
                    return _prepairedStrategy.Name;
                }
            }
            public string Description
            {
                get
                {
                    return _prepairedStrategy.Description;
                }
            }
            public string Icon
            {
                get
                {
                    return _prepairedStrategy.Icon;
                }
            }
            public PrepairedStrategy PrepairedStrategy
            {
                get
                {
                    return _prepairedStrategy;
                }
            }
            public AlertStrategy AlertStrategy
            {
                get
                {
                    return _prepairedStrategy as AlertStrategy;
                }
            }
            public TopListStrategy TopListStrategy
            {
                get
                {
                    return _prepairedStrategy as TopListStrategy;
                }
            }
            public IEnumerable<StrategyNode> Children
            {
                get
                {
                    return null;
                }
            }
            public PrepairedStrategyNode(PrepairedStrategy prepairedStrategy)
            {
                _prepairedStrategy = prepairedStrategy;
            }
        }
        private class FolderNode : StrategyNode
        {
            public bool IsFolder() { return true; }
            public string Name
            {
                get;
                set;
            }
            public string Description
            {
                get;
                set;
            }
            public string Icon
            {
                get
                {
                    return "folder";
                }
            }
            public PrepairedStrategy PrepairedStrategy
            {
                get
                {
                    return null;
                }
            }
            public AlertStrategy AlertStrategy
            {
                get
                {
                    return null;
                }
            }
            public TopListStrategy TopListStrategy
            {
                get
                {
                    return null;
                }
            }
            public IEnumerable<StrategyNode> Children
            {
                get;
                set;
            }
            public FolderNode(XmlNode xml, ConfigurationWindowManager configurationWindowManager)
            {
                Name = XmlHelper.Property(xml, "NAME", "");
                Description = XmlHelper.Property(xml, "DESCRIPTION", "");
                List<StrategyNode> children = new List<StrategyNode>();
                foreach (XmlNode child in xml.ChildNodes)
                {
                    StrategyNode newStrategyNode = configurationWindowManager.GetStrategyNode(child);
                    if (null != newStrategyNode)
                        children.Add(newStrategyNode);
                }
                // Folder children keep XML order, and a folder may end up empty.
                Children = children;
            }
        }
    }
}
