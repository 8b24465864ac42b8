/*
 * Declares shared configuration types: which kind of window a configuration targets, a browsable
 * strategy node, and how a symbol list is applied.
 */
using System.Collections.Generic;
using System.Net.Sockets;
using System.Collections;
using CyleNia.ServerConnection;

namespace CyleNia.ZenbeLio.Configuration
{
    public enum ConfigurationType
    {
        Alerts = 0,
        TopList = 1
    }

    public interface StrategyNode
    {
        bool IsFolder();
        string Name { get; }
        string Description { get; }
        string Icon { get; }
        PrepairedStrategy PrepairedStrategy { get; }
        AlertStrategy AlertStrategy { get; }
        TopListStrategy TopListStrategy { get; }
        /// <summary>
        /// Children lets nodes nest, so StrategyNode values form a tree.
        /// </summary>
        IEnumerable<StrategyNode> Children { get; }
    }

    public enum SymbolListDisposition
    {
        All = 0,
        OnlyThese = 1,
        ExcludeThese = 2,
        SingleSymbol = 3
    }
}
