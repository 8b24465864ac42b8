using System;
using System.Collections;
using System.IO;
using System.Xml;


namespace CyleNia.XML {
	/// <summary>
	/// This provides some additional methods to XmlDocument, XmlNode, and XmlNodeList.
	/// </summary>
	public static class XmlHelper {
		/// <summary>
		/// Returns null both for a null array and for bytes that fail to parse, so callers cannot
		/// tell the two apart and must check for null either way.
		/// </summary>
		public static XmlDocument Get ( byte [ ] raw ) {
			if ( raw == null ) {
				return null;
			}
			MemoryStream ms = new MemoryStream ( raw );
			XmlDocument result = new XmlDocument ( );
			// With no resolver the parser does not fetch external DTDs or entities named in the
			// server's XML.
			result.XmlResolver = null;
			try {
				result.Load ( ms );
			} catch {
				return null;
			}
			return result;
		}

		/// <summary>
		/// Represents an node that has no child nodes.  I think this is more or less the same thing as using an empty XmlNodeList.
		/// I am just trying to avoid allocating an object that I won't use.
		/// </summary>
		private static readonly ArrayList EmptyList = new ArrayList ( );

		/// <summary>
		/// The only purpose of this wrapper is to handle null and to enable use of: foreach ( XmlNode xmlNode in node.Enum() ) {...}
		/// </summary>
		/// <param name="node">Any object.  It's OK if it's null.</param>
		/// <returns>The node's children if it's not null.  An empty list if it is null.</returns>
		public static IEnumerable Enum ( this XmlNode node ) {
			if ( node == null ) {
				// One shared empty list is handed to every caller, so nothing may ever be added to
				// it.
				return EmptyList;
			} else {
				return node.ChildNodes;
			}
		}

		/// <summary>
		/// The only purpose of this wrapper is to handle null and enable use of: XmlNode thing = node.Node(2);
		/// </summary>
		/// <param name="node">Any object.  Who cares if it is null?</param>
		/// <param name="index">We work like the this[] method on the XmlNodeList class, but we'll return null on out of range errors.</param>
		/// <returns>The specified child node.</returns>
		public static XmlNode Node ( this XmlNode node , int index ) {
			if ( node == null ) return null;
			// Negative and too-large indexes both give null instead of the exception the
			// XmlNodeList indexer would throw.
			if ( index < 0 ) return null;
			XmlNodeList xmlNodeList = node.ChildNodes;
			if ( index >= xmlNodeList.Count ) {
				return null;
			} else {
				return xmlNodeList [ index ];
			}
		}

		/// <summary>
		/// The only purpose of this wrapper is to handle null and enable use of: XmlNode thing = node.Node("CONFIG");
		/// </summary>
		/// <param name="node">Any object.  Who cares if it is null?</param>
		/// <param name="index">The name of the child element.</param>
		/// <returns>The specified child node.</returns>
		public static XmlNode Node ( this XmlNode node , string index ) {
			// The indexer returns the first child element with this name, or null if there is
			// none.
			return ( node == null ) ? null : node [ index ];
		}

		/// <summary>
		/// Get one of the attributes.
		/// Just a bit more user friendly than the rest
		/// of the library.
		/// </summary>
		/// <param name="node">The node we're going to tickle.  It's OK if this is null.</param>
		/// <param name="name">The attribute name.  Do not include the @ sign, even though that's how XML normally works.</param>
		/// <param name="def">Default value to return.  It's OK if it is null.</param>
		/// <returns></returns>
		public static string Property ( this XmlNode node , string name , string def = "" ) {
			// A null node, a node that has no attributes (such as text) or a missing attribute
			// gives the default, but an attribute that is present with an empty value returns the
			// empty string.
			if ( node == null || node.Attributes == null ) return def;
			XmlAttribute xmlAttribute = node.Attributes [ name ];
			if ( xmlAttribute == null ) {
				return def;
			} else {
				return xmlAttribute.Value;
			}
		}

		/// <summary>
		/// Get one of the attributes.  Make sure it's a number, and return the default otherwise.
		/// Just a bit more user friendly than the rest
		/// of the  library.
		/// </summary>
		/// <param name="node">The node we're going to tickle.  It's OK if this is null.</param>
		/// <param name="name">The attribute name.  Do not include the @ sign, even though that's how XML normally works.</param>
		/// <param name="def">Default value to return.</param>
		/// <returns></returns>
		public static int Property ( this XmlNode node , string name , int def ) {
			// Missing, empty and non-numeric values all fall back to def, because TryParse fails
			// on each of them.
			string raw = node.Property ( name );
			int result;
			return Int32.TryParse ( raw , out result ) ? result : def;
		}

		/// <summary>
		/// Even more details to wrap methods.
		/// Treat this like the XmlNode.InnerText.
		/// </summary>
		/// <param name="node">The node we're going to tickle.  It's OK if this is null.</param>
		/// <param name="def">Default value, to return if node is null.  It's OK if this is null.</param>
		/// <returns>the node's inner text</returns>
		public static string Text ( this XmlNode node , string def = "" ) {
			return ( node == null ) ? def : node.InnerText;
		}
	}
}
