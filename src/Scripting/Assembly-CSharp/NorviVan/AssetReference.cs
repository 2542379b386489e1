/*
 * Holds an asset path that XmlSerializer reads from and writes to the element's text.
 */
using System.Xml.Serialization;
using UnityEngine;

namespace NorviVan
{
	public class AssetReference<T>
	{
		[XmlText]
		public string path;

		private T asset;

		public AssetReference()
		{
		}

		public AssetReference(string path)
		{
			this.path = path;
		}
	}
}
