using System;
using System.Collections.Generic;
using System.Text;
using CyleNia.XML;
using System.Xml;

namespace CyleNia.ZenbeLio.Configuration {
	/// <summary>
	/// This holds the information that describes a possible exchange on a window.
	/// </summary>
	/// Users cannot directly create member objects.  This is on purpose.
	/// That way every Exchange with the same activity becomes
	/// the same object.  This makes it easier to compare.
	/// If you need to keep track of multiple exchanges in 
	/// a Dictionary, this will make it the efficient to compare
	/// them.
	public class Exchange {
		/// <summary>
		/// The internal code, such as "ShowOTC"
		/// </summary>
		public readonly string InternalCode;
		/// <summary>
		/// A more user friendly code.
		/// </summary>
		public readonly string Description;
		/// <summary>
		/// True if the server marked this exchange as disabled.
		/// </summary>
		public readonly bool Disabled;
		/// <summary>
		/// A disabled exchange is still a normal, usable object, and no code here stops it from
		/// being selected.
		/// </summary>
		internal Exchange ( string internalCode , string description , bool disabled ) {
			InternalCode = internalCode;
			Description = description;
			Disabled = disabled;
		}
		internal Exchange ( XmlNode node ) {
			// The element name is the code written back to the server as "&code=on".
			InternalCode = node.LocalName;
			Description = node.Property("DESCRIPTION");
			Disabled = node.Property("DISABLED") == "1";
		}

		/// <summary>
		/// Normal operator==() style description.
		/// Uses just the InternalCode field.
		/// </summary>
		/// <param name="other"></param>
		/// <returns></returns>
		public bool Equals ( Exchange other ) {
			// Equality ignores Disabled and Description, so a set holds only one exchange per
			// code.
			return other == null ? false : InternalCode == other.InternalCode;
		}

		/// <see cref="Equals(Exchange)"/>
		public override bool Equals ( object obj ) {
			return Equals ( obj as Exchange );
		}

		/// <see cref="Equals(Exchange)"/>
		public static bool operator == ( Exchange a , Exchange b ) {
			if ( object.ReferenceEquals ( a , b ) ) return true;//catches (null,null)
			// The cast to object avoids calling this operator recursively on itself.
			if ( (object)a == null ) return false;
			return a.Equals ( b );
		}
		/// <see cref="Equals(Exchange)"/>
		public static bool operator != ( Exchange a , Exchange b ) {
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
			result.Append ( '\'' );
			if ( Disabled ) {
				result.Append ( " DISABLED" );
			}
			return result.ToString ( );
		}
	}
}
