using System;
using System.Text;
using CyleNia.ServerConnection;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.ZenbeLio.Configuration {
	/// <summary>
	/// Describes one alert that a user can select from the alert configuration.
	/// </summary>
	public class Alert {
		/// <summary>
		/// The internal code, such as "A_BO_y"
		/// </summary>
		public readonly string InternalCode;
		/// <summary>
		/// A more user friendly code.
		/// </summary>
		public readonly string Description;
		/// <summary>
		/// This is null when an alert appears with no quality filter.
		/// </summary>
		public readonly string FilterDescription;

		/// <summary>
		/// Call this before trying to use FilterDescription.
		/// </summary>
		/// <returns></returns>
		public bool HasFilter ( ) {
			// Both constructors turn an empty quality name into null, so this is false for an
			// empty as well as a missing name.
			return null != FilterDescription;
		}

		internal Alert ( string internalCode , string description , string filterDescription ) {
			InternalCode = internalCode;
			Description = description;
			// A null filterDescription passes this check and stays null, which also means no
			// filter.
			if ( filterDescription != "" ) {
				FilterDescription = filterDescription;
			}
		}
		internal Alert ( XmlNode node ) {
			InternalCode = node.LocalName;
			Description = node.Property("DESCRIPTION");
			FilterDescription = node.Property("QUALITY_NAME");
			if ( FilterDescription == "" ) {
				FilterDescription = null;
			}
		}

		/// <summary>
		/// Normal operator==() style description.
		/// Uses just the InternalCode field.
		/// </summary>
		/// <param name="other"></param>
		/// <returns></returns>
		public bool Equals ( Alert other ) {
			// Two alerts with the same code count as equal even if their descriptions differ, so
			// sets and dictionaries keep only one of them.
			return other == null ? false : InternalCode == other.InternalCode;
		}

		/// <see cref="Equals(Alert)"/>
		public override bool Equals ( object obj ) {
			return Equals ( obj as Alert );
		}

		/// <see cref="Equals(Alert)"/>
		public static bool operator == ( Alert a , Alert b ) {
			if ( object.ReferenceEquals ( a , b ) ) return true;//catches (null,null)
			// The cast to object avoids calling this operator recursively on itself.
			if ( (object)a == null ) return false;
			return a.Equals ( b );
		}
		/// <see cref="Equals(Alert)"/>
		public static bool operator != ( Alert a , Alert b ) {
			return false == ( a == b );
		}

		/// <summary>
		/// Get a decent hash code.
		/// Should use the same fields as Equals().
		/// </summary>
		/// <returns>The hash code</returns>
		public override int GetHashCode ( ) {
			// This must hash the same field that Equals compares, or HashSet and Dictionary
			// lookups will fail.
			return InternalCode.GetHashCode ( );
		}

		/// <summary>
		/// Just use whatever looks good for debugging.
		/// </summary>
		/// <returns>a more or less user friendly description of the object</returns>
		public override string ToString ( ) {
			StringBuilder result = new StringBuilder ( InternalCode );
			result.Append ( ":  '" );
			result.Append ( Description );
			if ( HasFilter ( ) ) {
				result.Append ( "' ('" );
				result.Append ( FilterDescription );
				result.Append ( "')" );
			} else {
				result.Append ( '\'' );
			}
			return result.ToString ( );
		}
	}
}
