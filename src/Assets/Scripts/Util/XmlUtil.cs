/*
 * Helpers that fill an XmlAttributeOverrides so that XmlSerializer can map list items or fields of
 * several runtime types, and Vector2Int members, without attributes on those types. Each method
 * builds one XmlAttributes and registers that same instance under fieldName for every container
 * type given. The overrides must be passed to the serializer's constructor to take effect.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace NorviVan
{
	public static class XmlUtil
	{
		public class XmlArrayItemOverride
		{
			public string elementName;
			public Type type;

			public XmlArrayItemOverride(string _name, Type _type)
			{
				elementName = _name;
				type = _type;
			}
		}

		public static void AddArrayOverrides( XmlAttributeOverrides overrides, List<XmlArrayItemOverride> arrayTypeOverrides, Type[] containerTypes, string fieldName )
		{
			XmlAttributes arrayAttrs = new XmlAttributes();
			foreach( var itemOverride in arrayTypeOverrides )
			{
				// An empty element name lets the serializer derive the item element name from the
				// type.
				if(itemOverride.elementName == "")
				{
					arrayAttrs.XmlArrayItems.Add( new XmlArrayItemAttribute( itemOverride.type ) );
				}
				else
				{
					arrayAttrs.XmlArrayItems.Add( new XmlArrayItemAttribute( itemOverride.elementName, itemOverride.type ) );

				}

			}

			foreach( Type t in containerTypes )
				overrides.Add( t, fieldName, arrayAttrs );
		}

		public static void AddArrayOverrides( XmlAttributeOverrides overrides, Type[] arrayTypes, Type[] containerTypes, string fieldName )
		{
			XmlAttributes arrayAttrs = new XmlAttributes();
			foreach( Type arrayType in arrayTypes )
				arrayAttrs.XmlArrayItems.Add( new XmlArrayItemAttribute( arrayType ) );

			foreach( Type t in containerTypes )
				overrides.Add( t, fieldName, arrayAttrs );
		}

		public static void AddFlatArrayOverrides( XmlAttributeOverrides overrides, Type[] arrayTypes, Type[] containerTypes, string fieldName )
		{
			XmlAttributes arrayAttrs = new XmlAttributes();
			// XmlElements instead of XmlArrayItems writes the items directly inside the container,
			// with no wrapping element for the list.
			foreach( Type arrayType in arrayTypes )
				arrayAttrs.XmlElements.Add( new XmlElementAttribute( arrayType ) );

			foreach( Type t in containerTypes )
				overrides.Add( t, fieldName, arrayAttrs );
		}

		public static void AddFieldElementOverides( XmlAttributeOverrides overrides, Type[] elementTypes, Type[] containerTypes, string fieldName )
		{
			XmlAttributes attrs = new XmlAttributes();
			foreach( Type elementType in elementTypes )
				attrs.XmlElements.Add( new XmlElementAttribute( elementType ) );

			foreach( Type t in containerTypes )
				overrides.Add( t, fieldName, attrs );
		}

		public static void MakeVectorOverrides( XmlAttributeOverrides overrides )
		{
			XmlAttributes vecAttrs = new XmlAttributes();
			// x and y become attributes, as in <pos x="1" y="2"/>, instead of child elements.
			vecAttrs.XmlAttribute = new XmlAttributeAttribute();

			// and add it to all the vec2 fields required
			// the override XML attribute declaration is the same...
			overrides.Add( typeof( UnityEngine.Vector2Int ), "x", vecAttrs );
			overrides.Add( typeof( UnityEngine.Vector2Int ), "y", vecAttrs );
		}

		public static XmlReaderSettings SafeXmlSetings()
		{
			// Readers built with these settings throw an XmlException on any DTD, and the null
			// resolver means no external resources are fetched.
			return new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };

		}

	}
}
