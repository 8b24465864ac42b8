using System;
using System.Collections.Generic;
using System.Text;
using CyleNia.XML;
using System.Xml;
using CyleNia.ServerConnection;

namespace CyleNia.ZenbeLio.Configuration {
	/// <summary>
	/// Used for for alert window details.  I don't expect this to get subclassed.
	/// </summary>
	public class AlertStrategy : PrepairedStrategy {

		/// <summary>
		/// Contains an element for each alert from the static data provider that is selected.
		/// There may be optional filters for each alert that is an element of this HashSet.
		/// </summary>
		public HashSet<Alert> Alerts = new HashSet<Alert> ( );
		/// <summary>
		/// Contains a low level filter.  Very similar to ( Min | Max )Filters, except this
		/// is specific to one particular alert.
		/// </summary>
		public Dictionary<Alert , string> AlertQuality = new Dictionary<Alert , string> ( );

		/// <summary>
		/// The default constructor.
		/// </summary>
		public AlertStrategy ( ) {
		}

		/// <summary>
		/// A copy constructor 
		/// </summary>
		/// <param name="from">Typically a PrepairedStrategy that starts with a valid window name.  Can be an AlertStrategy or can it be converted to an AlertStrategy</param>
		public AlertStrategy ( PrepairedStrategy from ) : base(from) {
			// When the source is a plain PrepairedStrategy, the alert collections stay empty and
			// only the shared base fields are copied.
			AlertStrategy alertStrategy = from as AlertStrategy;
			if ( alertStrategy != null ) {
				Alerts = new HashSet<Alert> ( alertStrategy.Alerts );
				AlertQuality = new Dictionary<Alert , string> ( alertStrategy.AlertQuality );
			}
		}

		/// <summary>
		/// Take one message from the server and turn into a strategy.
		/// </summary>
		/// <param name="xmlNode">Typically one second level node from the window_registry message from the server.</param>
		/// <param name="configurationWindowManager">(Dependancy injection)  Try to share permanent objects whenever they have the same value.</param>
		internal AlertStrategy ( XmlNode xmlNode , ConfigurationWindowManager configurationWindowManager ) : base(xmlNode,configurationWindowManager) {
			// The base constructor has already read the shared CONFIG fields; only ALERT_TYPES is
			// read here.
			var config = xmlNode.Node("CONFIG");
			var alert_types = config.Node ( "ALERT_TYPES" );
			foreach ( XmlNode xmlAlert in alert_types.Enum ( ) ) {
				var alert = configurationWindowManager.FindAlert ( xmlAlert.LocalName );
				if ( alert != null ) {
					Alerts.Add ( alert );
					// Passing null as the default tells a missing QUALITY apart from an empty one;
					// an empty quality is stored but never written out.
					var quality = xmlAlert.Property ( "QUALITY" , null );
					if ( quality != null ) {
						// Add throws if the same alert appears twice with a quality attribute.
						AlertQuality.Add ( alert , quality );
					}
				}
			}
		}

		/// <summary>
		/// Used  by MakeConfigString to put a string for this window type.
		/// </summary>
		/// <param name="result">A string will be appended here.</param>
		protected override void MakeConfigString ( StringBuilder result ) {
			// Alert parameters come before the shared filter parameters, in the set's unspecified
			// order.
			foreach ( var alert in Alerts ) {
				result.Append ( '&' );
				result.Append ( alert.InternalCode );
				result.Append ( "=on" );
				string quality;
				// For an alert with code "X" and quality "3", this writes "&X=on&QX=3".
				if ( AlertQuality.TryGetValue ( alert , out quality ) && quality != "" ) {
					result.Append ( "&Q" );
					result.Append ( alert.InternalCode );
					result.Append ( '=' );
					result.Append ( quality );
				}
			}
			base.MakeConfigString ( result );
		}
	}
}
