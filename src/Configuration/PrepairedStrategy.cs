using System;
using System.Collections.Generic;
using System.Text;
using CyleNia.XML;
using System.Xml;
using CyleNia.ServerConnection;

namespace CyleNia.ZenbeLio.Configuration {
	/// <summary>
	/// Contains the configuration for one window.  Ready to be turned into a config string. 
	/// </summary>
	public class PrepairedStrategy {
		/// <summary>
		/// The name of this strategy.
		/// </summary>
		public string Name = "";
		/// <summary>
		/// This is provided by the window.  Do not change this.
		/// </summary>
		public string WindowName = "";
		/// <summary>
		/// Fill in this.  
		/// To remove a filter clear the string. 
		/// </summary>
		public Dictionary<Filter,string> MinFilters = new Dictionary<Filter,string>();
		/// <summary>
		/// Fill in this.  
		/// To remove a filter clear the string. 
		/// </summary>
		public Dictionary<Filter,string> MaxFilters = new Dictionary<Filter,string>();
		/// <summary>
		/// All of the exchanges that will match.
		/// </summary>
		public HashSet<Exchange> Exchanges = new HashSet<Exchange>();
		/// <summary>
		/// Which stocks to use: all of them, the ones on the symbol lists, all but those, or a single symbol.
		/// </summary>
		public SymbolListDisposition SymbolListDisposition;
		/// <summary>
		/// One element for each symbol list.
		/// Mutually exclusive with SingleSymbol
		/// </summary>
		public HashSet<SymbolList> SymbolLists = new HashSet<SymbolList> ( );
		/// <summary>
		/// Contains a symbol.
		/// Mutually exclusive with SymbolLists
		/// </summary>
		public string SingleSymbol = "";
		/// <summary>
		/// The settings string as it came from the server.
		/// </summary>
		public string OriginalConfigString = "";
		/// <summary>
		/// This comes from the server.
		/// Call it "nick name" if you want.
		/// Do not assume the format of this string.  It really could be anything.
		/// </summary>
		public string Description = "";
		/// <summary>
		/// A string suitable for creating a URL for an HTML img tag on the server.
		/// </summary>
		public string Icon = "";

		/// <summary>
		/// Build a complete configuration string from the data gathered so far.
		/// </summary>
		/// <returns>A complete configuration string.  Nothing is blank or null.</returns>
		public string MakeConfigString ( ) {
			// Every config string starts with form=1 and each later part adds its own leading '&',
			// e.g. "form=1&MinPrice=5".
			StringBuilder result = new StringBuilder ( "form=1" );
			MakeConfigString ( result );
			return result.ToString ( );
		}

		/// <summary>
		/// Used by MakeConfigString to perform all of the tasks that are common to all window types.
		/// </summary>
		/// <param name="result"></param>
		protected virtual void MakeConfigString ( StringBuilder result ) {
			// An empty value means the filter is removed, so it is skipped rather than sent as
			// "MinX=".
			foreach ( var minFilter in MinFilters ) {//each min filter that is in use
				if ( minFilter.Value != "" ) {
					result.Append ( '&' );
					result.Append ( minFilter.Key.MinCode );//We started with the internal name and added "Min" to the front.
					result.Append ( '=' );
					result.Append ( minFilter.Value );
				}
			}
			// Max filters are written after all min filters, in dictionary order, not grouped by
			// filter.
			foreach ( var maxFilter in MaxFilters ) {//each max filter that is in use
				if ( maxFilter.Value != "" ) {
					result.Append ( '&' );
					result.Append ( maxFilter.Key.MaxCode );//We started with the internal name and added "Max" to the front.
					result.Append ( '=' );
					result.Append ( maxFilter.Value );
				}
			}
			foreach ( var exchange in Exchanges ) {//Show all selected exchanges.
				result.Append ( '&' );
				result.Append ( exchange.InternalCode );
				result.Append ( "=on" );
			}
			{
				bool someStocks = false;
				// The All and OnlyThese cases write no EntireUniverse value; for ExcludeThese the
				// value is 2 and for SingleSymbol it is 3.
				switch ( SymbolListDisposition ) {//Use every stock or just the ones on a symbol list
					case SymbolListDisposition.All://use every stock
						someStocks = false;
						break;
					case SymbolListDisposition.OnlyThese://only use the stocks on one or more symbol lists
						someStocks = true;
						break;
					case SymbolListDisposition.ExcludeThese:
						result.Append ( "&EntireUniverse=2" );
						someStocks = true;
						break;
					case SymbolListDisposition.SingleSymbol:
						result.Append ( "&EntireUniverse=3" );
						someStocks = false;
						// SingleSymbol is appended without any encoding.
						result.Append ( "&SingleSymbol=" );
						result.Append ( SingleSymbol );
						break;
				}
				// The symbol lists are sent only for OnlyThese and ExcludeThese, so any lists kept
				// while in All or SingleSymbol mode are silently dropped.
				if ( someStocks ) {//requre one or more symbol lists
					foreach ( var symbolList in SymbolLists ) {
						result.Append ( '&' );
						result.Append ( symbolList.InternalCode );
						result.Append ( "=on" );
					}
				}
				if ( WindowName != "" ) {
					result.Append ( "&WN=" );
					// Escaped as a query value, so '&' and '=' in the name can't split the string.
					result.Append ( Uri.EscapeDataString ( WindowName ) );
				}
			}
		}

		/// <summary>
		/// A deep enough copy to maintain everything I need.
		/// </summary>
		/// <param name="from">Copy from this object.</param>
		protected PrepairedStrategy ( PrepairedStrategy from ) {
			Name = from.Name;
			WindowName = from.WindowName;
			// New dictionaries and sets are made, but the Filter, Exchange and SymbolList objects
			// inside them are shared with the source.
			MinFilters = new Dictionary<Filter,string> ( from.MinFilters );
			MaxFilters = new Dictionary<Filter,string> ( from.MaxFilters );
			Exchanges = new HashSet<Exchange> ( from.Exchanges );
			SymbolListDisposition = from.SymbolListDisposition;
			SymbolLists = new HashSet<SymbolList> ( from.SymbolLists );
			SingleSymbol = from.SingleSymbol;
			OriginalConfigString = from.OriginalConfigString;
			Description = from.Description;
			Icon = from.Icon;
		}

		/// <summary>
		/// The default constructor.
		/// </summary>
		public PrepairedStrategy ( ) {

		}

		/// <summary>
		/// Take one message from the server and turn into a strategy.
		/// </summary>
		/// <param name="xmlNode">Typically one second level node from the window_registry message from the server.</param>
		/// <param name="configurationWindowManager">(Dependancy injection)  Try to share permanent objects whenever they have the same value.</param>
		protected PrepairedStrategy ( XmlNode xmlNode , ConfigurationWindowManager configurationWindowManager ) {
			Name = xmlNode.Property ( "NAME" );
			OriginalConfigString = xmlNode.Property ( "SETTINGS" );
			Icon = xmlNode.Property ( "ICON" );
			Description = xmlNode.Property ( "DESCRIPTION" );
			var config = xmlNode.Node ( "CONFIG" );
			// If CONFIG is missing, config is null and the helpers return empty values, so the
			// strategy still builds with defaults.
			WindowName = config.Property ( "WINDOW_NAME" );
			var windowSpecificFilters = config.Node ( "WINDOW_SPECIFIC_FILTERS" );
			foreach ( XmlNode xmlFilter in windowSpecificFilters.Enum ( ) ) {
				Filter filter;
				bool isMax;
				// The element name may name either end of a filter; isMax tells which dictionary
				// it belongs in.
				configurationWindowManager.FindFilter ( xmlFilter.LocalName , out filter , out isMax );
				if ( filter != null ) {
					var value = xmlFilter.Property ( "VALUE" );
					if ( isMax ) {
						// Add throws if the same filter end appears twice in the XML.
						MaxFilters.Add ( filter , value );
					} else {
						MinFilters.Add ( filter , value );
					}
				}
			}
			{
				var exchanges = config.Node ( "EXCHANGES" );
				foreach ( XmlNode xmlExchange in exchanges.Enum ( ) ) {
					// Exchanges the manager does not know are dropped without notice.
					var exchange = configurationWindowManager.FindExchange ( xmlExchange.LocalName );
					if ( exchange != null ) {
						Exchanges.Add ( exchange );
					}
				}
				{
					var symbol_lists = config.Node ( "SYMBOL_LISTS" );
					var mode = config.Property ( "MODE" );
					bool getList = false;
					// A missing or unknown MODE falls back to All.
					switch ( mode ?? "ERROR" ) {
						case "single":
							SymbolListDisposition = SymbolListDisposition.SingleSymbol;
							break;
						case "only":
							SymbolListDisposition = SymbolListDisposition.OnlyThese;
							getList = true;
							break;
						case "exclude":
							SymbolListDisposition = SymbolListDisposition.ExcludeThese;
							getList = true;
							break;
						default:
							SymbolListDisposition = SymbolListDisposition.All;
							break;
					}
					// For single mode the list is never read, and SingleSymbol is never filled
					// from the XML here.
					if ( getList ) {
						foreach ( XmlNode xmlSymbolList in symbol_lists.Enum ( ) ) {
							var symbolList = configurationWindowManager.FindSymbolList ( xmlSymbolList.LocalName );
							if ( symbolList != null ) {
								SymbolLists.Add ( symbolList );
							}
						}
					}
				}
			}
		}
	}
}
