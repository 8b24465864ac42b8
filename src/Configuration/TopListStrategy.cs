using System;
using System.Collections.Generic;
using System.Text;
using CyleNia.XML;
using System.Xml;
using CyleNia.ServerConnection;

namespace CyleNia.ZenbeLio.Configuration {
	/// <summary>
	/// Used for top list details.
	/// </summary>
	public class TopListStrategy : PrepairedStrategy {
		/// <summary>
		/// The filter to sort by.
		/// </summary>
		public Filter SortBy;
		/// <summary>
		/// Start with the biggest and work down?  Or the smallest and work up?
		/// </summary>
		public bool BiggestOnTop = true;
		/// <summary>
		/// Put the filters that we want to columns in this ordered list.
		/// </summary>
		public List<Filter> Columns = new List<Filter> ( );
		/// <summary>
		/// True if we want historical data.
		/// Time must be set.
		/// </summary>
		public bool History;
		/// <summary>
		/// True if we want regular data outside of market hours.
		/// No effect if History is set.
		/// </summary>
		public bool OutsideMarketHours;
		/// <summary>
		/// The moment in time to look at.
		/// Only vaild when History is true.  Ignored otherwise.
		/// </summary>
		public DateTime Time;

		/// <summary>
		/// The default constructor.
		/// </summary>
		public TopListStrategy ( ) {
		}

		/// <summary>
		/// A copy constructor 
		/// </summary>
		/// <param name="from">Typically a PrepairedStrategy that starts with a valid window name.  Can be a TopListStrategy or can be converted to a TopListStrategy</param>
		public TopListStrategy ( PrepairedStrategy from ) : base(from) {
			// Converting from another strategy type keeps the defaults, which include BiggestOnTop
			// being true.
			TopListStrategy topListStrategy = from as TopListStrategy;
			if ( topListStrategy != null ) {
				SortBy = topListStrategy.SortBy;
				BiggestOnTop = topListStrategy.BiggestOnTop;
				Columns = new List<Filter> ( topListStrategy.Columns );
				History = topListStrategy.History;
				Time = topListStrategy.Time;
				OutsideMarketHours = topListStrategy.OutsideMarketHours;
			}
		}

		/// <summary>
		/// Take one message from the server and turn into a strategy.
		/// </summary>
		/// <param name="xmlNode">Typically one second level node from the window_registry message from the server.</param>
		/// <param name="configurationWindowManager">(Dependancy injection)  Try to share permanent objects whenever they have the same value.</param>
		internal TopListStrategy ( XmlNode xmlNode , ConfigurationWindowManager configurationWindowManager ) : base( xmlNode , configurationWindowManager ) {
			var config = xmlNode.Node ( "CONFIG" );
			// The SORT value names one end of a filter, so a Max name means biggest on top; if it
			// is not recognized, SortBy is null and no sort is sent.
			configurationWindowManager.FindFilter ( config.Property ( "SORT" ) , out SortBy , out BiggestOnTop );
			var columns = config.Node ( "COLUMNS" );
			foreach ( XmlNode xmlColumn in columns.Enum ( ) ) {
				var column = configurationWindowManager.FindFilter ( xmlColumn.Property ( "BASE" ) );
				if ( column != null ) {
					Columns.Add ( column );
				}
			}
			// A missing or non-numeric HISTORY gives 0, which FromTimeT must map to null for the
			// window to count as live.
			var xmlHistory = config.Property ( "HISTORY" , 0 );
			DateTime? dateTime = ConvertTime.FromTimeT ( xmlHistory );
			History = dateTime != null;
			if ( History ) {
				Time = dateTime.Value;
			} else {
				// OUTSIDE_MARKET_HOURS is read only when History is off, matching the rule that
				// history overrides it.
				OutsideMarketHours = config.Property ( "OUTSIDE_MARKET_HOURS" ) == "1";
			}
		}

		/// <summary>
		/// Used  by MakeConfigString to put a string for this window type.
		/// </summary>
		/// <param name="result">A string will be appended here.</param>
		protected override void MakeConfigString ( StringBuilder result ) {
			if ( SortBy != null ) {
				result.Append ( "&sort=" );
				// The sort direction is encoded in the code itself, e.g. MaxPrice for biggest
				// first and MinPrice for smallest first.
				result.Append ( BiggestOnTop ? SortBy.MaxCode : SortBy.MinCode );
			}
			// Columns are numbered from zero in list order, e.g. "&show0=Price&show1=Volume", so
			// their order matters.
			int numColumns = 0;
			foreach ( var column in Columns ) {
				result.Append ( "&show" );
				result.Append ( numColumns );
				numColumns++;
				result.Append ( '=' );
				result.Append ( column.InternalCode );
			}
			if ( History ) {
				result.Append ( "&hist=1&exact_time=" );
				result.Append ( ConvertTime.ToTimeT ( Time ) );
			} else if ( OutsideMarketHours ) {
				result.Append ( "&omh=1" );
			}
			base.MakeConfigString ( result );
		}
	}
}
