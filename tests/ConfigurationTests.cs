/*
 * xUnit tests of ConfigurationWindowManager against the data served through a Harness. Each test
 * builds its own Harness, disposed at the end, and logs in before loading. The Load helper starts
 * a load and blocks until its callback runs. The assertions then check the parsed lists, the
 * strategy tree, the current settings and their config string, flipping, search, and reloading.
 * The last test checks that a load which never completes keeps re-requesting until Abandon stops
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using Xunit;

namespace Tests
{
    public class ConfigurationTests
    {
        /// <summary>
        /// Fails the test when the callback does not run in time, so no test goes on with a
        /// half-loaded manager.
        /// </summary>
        private static ConfigurationWindowManager Load(Harness harness, ConfigurationType type, string settings)
        {
            ConfigurationWindowManager manager = new ConfigurationWindowManager();
            bool loaded = false;
            manager.LoadFromServer(harness.Master, type, loadedManager => loaded = true, settings);
            Assert.True(Harness.WaitFor(() => loaded));
            return manager;
        }

        /// <summary>
        /// Splits a config on "&amp;" and sorts the parts ordinally, so two configs compare equal
        /// whatever order their pairs come in.
        /// </summary>
        private static string[] Parts(string config)
        {
            return config.Split('&').OrderBy(part => part, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void AlertConfigurationGivesTheListsTheTreeAndTheCurrentSettings()
        {
            using (Harness harness = new Harness())
            {
                harness.LogIn();
                // SL_1=on selects a symbol list, which should give OnlyThese below; the whole
                // string should round-trip through MakeConfigString.
                string settings = "form=1&NHP=on&QNHP=500&CAO=on&MinPrice=5&MaxChange=2&NYSE=on&SL_1=on&WN=My%20Highs";
                ConfigurationWindowManager manager = Load(harness, ConfigurationType.Alerts, settings);
                Assert.Equal(new[] { "NHP", "NLP", "CAO", "CBO" }, manager.AlertsInOrder.Select(alert => alert.InternalCode));
                Assert.Equal(7, manager.FiltersInOrder.Count);
                // Only the third exchange is expected to be disabled.
                Assert.Equal(new[] { false, false, true }, manager.ExchangesInOrder.Select(exchange => exchange.Disabled));
                Assert.Equal("Holdings", manager.FindSymbolList("SL_2").Description);
                Assert.Equal(new[] { "«CROSSES»", "«HIGHS»", "«PRICE»", "«VOLUME»" }, manager.Categories);
                // The tree root's first child is the "Built in" folder; its last child, "Volume",
                // holds a single strategy, "Busy".
                StrategyNode builtIn = manager.StrategyTree.Children.First();
                Assert.Equal(new[] { "Built in", "Current" }, manager.StrategyTree.Children.Select(node => node.Name));
                Assert.Equal(new[] { "Highs", "Volume" }, builtIn.Children.Select(node => node.Name));
                Assert.Equal("Busy", builtIn.Children.Last().Children.Single().Name);
                // AlertQuality is keyed by the Alert object that FindAlert returns, not by its
                // code; the value is kept as text.
                Assert.Equal("1000", builtIn.Children.First().AlertStrategy.AlertQuality[manager.FindAlert("NHP")]);
                AlertStrategy current = (AlertStrategy)manager.CurrentSettings;
                Assert.Equal(SymbolListDisposition.OnlyThese, current.SymbolListDisposition);
                Assert.Equal(Parts(settings), Parts(current.MakeConfigString()));
            }
        }

        [Fact]
        public void TopListConfigurationGivesTopListStrategies()
        {
            using (Harness harness = new Harness())
            {
                harness.LogIn();
                // sort=MinPrice should give Price as SortBy with BiggestOnTop false; hist=1 should
                // give History true; exact_time should become the UTC Time asserted below.
                string settings = "form=1&sort=MinPrice&show0=Price&show1=Volume&hist=1&exact_time=1793631000&MaxPrice=100&SL_2=on&EntireUniverse=2&WN=Cheap";
                ConfigurationWindowManager manager = Load(harness, ConfigurationType.TopList, settings);
                TopListStrategy current = (TopListStrategy)manager.CurrentSettings;
                Assert.Equal("Price", current.SortBy.InternalCode);
                Assert.False(current.BiggestOnTop);
                Assert.Equal(new[] { "Price", "Volume" }, current.Columns.Select(column => column.InternalCode));
                Assert.True(current.History);
                Assert.Equal(new DateTime(2026, 11, 2, 14, 50, 0, DateTimeKind.Utc), current.Time);
                Assert.Equal(Parts(settings), Parts(current.MakeConfigString()));
                // The path is the same as in the alerts test: Built in, then its last folder, then
                // its single strategy.
                TopListStrategy busy = manager.StrategyTree.Children.First().Children.Last().Children.Single().TopListStrategy;
                Assert.True(busy.BiggestOnTop);
                Assert.False(busy.History);
            }
        }

        [Fact]
        public void FlipGivesThePartnersWithFlippedLimits()
        {
            using (Harness harness = new Harness())
            {
                harness.LogIn();
                // Flipping is expected to swap each Min and Max and transform its value. Change
                // 1..3 becomes -3..-1. MinDown=30 becomes MaxUp=70, and MaxUp=80 becomes
                // MinDown=20. MinRange=0.25 becomes MaxRange=0.75, and MaxRange=0 becomes
                // MinRange=1. MinRelVol=4 becomes MaxRelVol=0.25. Price and Volume stay as they
                // are.
                ConfigurationWindowManager alerts = Load(harness, ConfigurationType.Alerts,
                    "form=1&NHP=on&QNHP=500&MinChange=1&MaxChange=3&MinDown=30&MaxUp=80&MinRange=0.25&MaxRange=0&MinRelVol=4&MinVolume=1000&MinPrice=5&WN=Mine");
                AlertStrategy flipped = alerts.Flip((AlertStrategy)alerts.CurrentSettings);
                Assert.Equal("Flipped: Mine", flipped.WindowName);
                Assert.Equal("NLP", flipped.Alerts.Single().InternalCode);
                // The quality given to NHP carries over to its partner NLP.
                Assert.Equal("500", flipped.AlertQuality[alerts.FindAlert("NLP")]);
                Func<Dictionary<Filter, string>, string> show = limits => string.Join(" ", limits.Select(limit => limit.Key.InternalCode + "=" + limit.Value).OrderBy(text => text, StringComparer.Ordinal));
                Assert.Equal("Change=-3 Down=20 Price=5 Range=1 Volume=1000", show(flipped.MinFilters));
                Assert.Equal("Change=-1 Range=0.75000 RelVol=0.25000 Up=70", show(flipped.MaxFilters));
                // Flipping twice removes the "Flipped: " prefix and restores the name.
                Assert.Equal("Mine", alerts.Flip(flipped).WindowName);

                ConfigurationWindowManager topLists = Load(harness, ConfigurationType.TopList, "form=1&sort=MaxChange&show0=Up&show1=Price");
                // For a top list, MaxChange becomes Change sorted smallest first, and the Up
                // column becomes Down; Price has no partner and stays.
                TopListStrategy flippedList = topLists.Flip((TopListStrategy)topLists.CurrentSettings);
                Assert.Equal("Change", flippedList.SortBy.InternalCode);
                Assert.False(flippedList.BiggestOnTop);
                Assert.Equal(new[] { "Down", "Price" }, flippedList.Columns.Select(column => column.InternalCode));
            }
        }

        [Fact]
        public void SearchFindsByWordAndByCategory()
        {
            using (Harness harness = new Harness())
            {
                harness.LogIn();
                ConfigurationWindowManager manager = Load(harness, ConfigurationType.Alerts, "form=1");
                Assert.Equal(new object[] { manager.FindAlert("NHP") }, manager.Search("high").ToArray());
                Assert.Equal(new object[] { manager.FindAlert("NHP"), manager.FindAlert("NLP") }, manager.Search("new").ToArray());
                // Categories[3] is the fourth category; the results are sorted because their order
                // is not part of the check.
                Assert.Equal(new[] { "RelVol", "Volume" }, manager.Search(manager.Categories[3]).Select(found => ((Filter)found).InternalCode).OrderBy(code => code));
                // Given together, these two words find nothing.
                Assert.Empty(manager.Search("new", "open"));
            }
        }

        [Fact]
        public void ASecondLoadReplacesTheFirst()
        {
            using (Harness harness = new Harness())
            {
                harness.LogIn();
                ConfigurationWindowManager manager = Load(harness, ConfigurationType.Alerts, "form=1&NHP=on");
                bool loaded = false;
                manager.LoadFromServer(harness.Master, ConfigurationType.Alerts, loadedManager => loaded = true, "form=1&CAO=on");
                Assert.True(Harness.WaitFor(() => loaded));
                // Flipping the current settings gives only CBO, the partner of CAO, so NHP from
                // the first load is gone.
                Assert.Equal("CBO", manager.Flip((AlertStrategy)manager.CurrentSettings).Alerts.Single().InternalCode);
            }
        }

        [Fact]
        public void AnAnswerThatCannotBeParsedIsAskedForAgainUntilAbandoned()
        {
            // With this data folder the load never completes. Record collects the config value of
            // every edit_config_new request the server receives.
            using (Harness harness = new Harness("tests/data/duplicate-alert"))
            {
                List<string> requests = harness.Record("edit_config_new", "config");
                harness.LogIn();
                ConfigurationWindowManager manager = new ConfigurationWindowManager();
                bool loaded = false;
                manager.LoadFromServer(harness.Master, ConfigurationType.Alerts, loadedManager => loaded = true, "form=1");
                // Three requests show that the manager keeps asking again.
                Assert.True(Harness.WaitFor(() => requests.Count >= 3));
                manager.Abandon();
                // A plain 0.3-second pause, since the condition is never true, letting any request
                // already under way arrive before the count is taken.
                Harness.WaitFor(() => false, 0.3);
                int abandonedAt = requests.Count;
                // No new request should arrive in the half second after Abandon; the callback
                // never ran and Loaded stays false.
                Assert.False(Harness.WaitFor(() => requests.Count > abandonedAt, 0.5));
                Assert.False(loaded);
                Assert.False(manager.Loaded);
            }
        }
    }
}
