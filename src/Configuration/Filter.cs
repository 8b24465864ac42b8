using System;
using System.Collections.Generic;
using System.Text;
using CyleNia.XML;
using System.Xml;

namespace CyleNia.ZenbeLio.Configuration {
	/// <summary>
	/// This holds the information that describes a possible filter on a window.
	/// </summary>
	/// Users cannot directly create member objects.  This is on purpose.
	/// That way every Filter with the same activity becomes
	/// the same object.  This makes it easier to compare.
	/// If you need to keep track of multiple filters in 
	/// a Dictionary, this will make it the efficient to compare
	/// them.
	public class Filter {
		/// <summary>
		/// The internal base name, such as "Price"
		/// </summary>
		public readonly string InternalCode;
		/// <summary>
		/// A more user friendly code.
		/// </summary>
		public readonly string Description;
		/// <summary>
		/// Just a symbolic label.  I mostly treat filters as unitless.
		/// </summary>
		public readonly string Units;
		/// <summary>
		/// These are the parameter names written to the config string; they always equal "Min" or
		/// "Max" plus InternalCode, e.g. MinPrice.
		/// </summary>
		public readonly string MinCode;
		public readonly string MaxCode;
		internal Filter ( string internalCode , string description , string units ) {
			InternalCode = internalCode;
			Description = description;
			Units = units;
			MinCode = "Min" + InternalCode;
			MaxCode = "Max" + InternalCode;
		}
		/// <summary>
		/// Unlike Alert and Exchange, a Filter takes its code from the BASE attribute and not from
		/// the element name.
		/// </summary>
		internal Filter ( XmlNode node ) {
			InternalCode = node.Property("BASE");
			Description = node.Property("DESCRIPTION");
			Units = node.Property("UNITS");
			MinCode = "Min" + InternalCode;
			MaxCode = "Max" + InternalCode;
		}

		/// <summary>
		/// Normal operator==() style description.
		/// Uses just the InternalCode field.
		/// </summary>
		/// <param name="other"></param>
		/// <returns></returns>
		public bool Equals ( Filter other ) {
			// Filters with the same base code are equal, so the min and max sides of one filter
			// share a single dictionary key.
			return other == null ? false : InternalCode == other.InternalCode;
		}

		/// <see cref="Equals(Filter)"/>
		public override bool Equals ( object obj ) {
			return Equals ( obj as Filter );
		}

		/// <see cref="Equals(Filter)"/>
		public static bool operator == ( Filter a , Filter b ) {
			if ( object.ReferenceEquals ( a , b ) ) return true;//catches (null,null)
			// The cast to object avoids calling this operator recursively on itself.
			if ( (object)a == null ) return false;
			return a.Equals ( b );
		}
		/// <see cref="Equals(Filter)"/>
		public static bool operator != ( Filter a , Filter b ) {
			return false == ( a == b );
		}

		/// <summary>
		/// Get a decent hash code.
		/// Should use the same fields as Equals().
		/// </summary>
		/// <returns>The hash code</returns>
		public override int GetHashCode ( ) {
			// InternalCode is never null when built from XML, because Property returns "" when the
			// attribute is missing.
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
			result.Append ( "' ('" );
			result.Append ( Units );
			result.Append ( "')" );
			return result.ToString ( );
		}
	}
}
