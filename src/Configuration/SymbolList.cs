/*
 * Holds one symbol list read from a server XML element, keyed by the element's local name, with
 * equality and hashing on that code alone, so HashSet<SymbolList> and the == and != operators
 * treat lists with the same code as one entry.
 */
using System;
using CyleNia.XML;
using System.Xml;

namespace CyleNia.ZenbeLio.Configuration {
	public class SymbolList {
		public readonly string InternalCode;
		public readonly string Description;

		internal SymbolList ( string name , int listId , int owner = 0 ) {
		}
		internal SymbolList ( XmlNode node ) {
			InternalCode = node.LocalName;
			Description = node.Property("NAME");
		}

		public bool Equals ( SymbolList other ) {
			return other == null ? false : InternalCode == other.InternalCode;
		}

		public override bool Equals ( object obj ) {
			return Equals(obj as SymbolList);
		}

		public static bool operator == ( SymbolList a, SymbolList b ) {
			if ( object.ReferenceEquals(a, b) ) return true;
			// The cast to object keeps this check from calling this overloaded operator again,
			// which would recurse.
			if ( ( a as object ) == null ) return false;
			return a.Equals(b);
		}
		public static bool operator != ( SymbolList a, SymbolList b ) {
			return false == ( a == b );
		}

		public override int GetHashCode ( ) {
			return InternalCode.GetHashCode();
		}

		public override string ToString ( ) {
			return InternalCode + ":  '" + Description + "'";
		}
	}
}
