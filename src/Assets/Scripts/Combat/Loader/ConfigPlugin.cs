/*
 * Plugin config records filled from XML attributes and elements: animation timing descriptors,
 * named groups of ability effects, and backgrounds with an image, an offset and tags.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace NorviVan
{
	public class XmlAnimationDescr : PluginObjectDefault
	{
		/// <summary>
		/// FPS is stored as its reciprocal in frameTime. Setting it to 0 or a negative value is
		/// ignored. For example, FPS 20 stores 0.05.
		/// </summary>
		[XmlAttribute] public float FPS { get { return 1F / frameTime; } set { if (value > 0) { frameTime = 1F / value; } } }
		[XmlAttribute] public float length = -1.0F;
		[XmlAttribute] public float frameTime = 0.1F;
		[XmlAttribute] public bool loop;
		[XmlAttribute] public int frameCount;
		[XmlAttribute] public bool flipX;
		[XmlAttribute] public string framePrefix;
		[XmlElement("frame")] public string[] frames;

		[XmlIgnore] public int TotalFrameCount { get { if (frames != null) { return frames.Length; } else { return frameCount; } } }
		/// <summary>
		/// A positive length is spread evenly over the frames: length 1.0 over 4 frames gives 0.25
		/// per frame. Zero frames divides by 1 instead.
		/// </summary>
		public float FrameTime { get { if (length > 0) { return length / System.Math.Max(1, TotalFrameCount); } else { return frameTime; } } }
	}
	public class NamedEffect : PluginObjectDefault
	{
		public List<AbilityEffect> effects = null;
	}


	public class BackgroundConfig : PluginObjectDefault
	{
		/// <summary>
		/// Falls back to the config id when no image attribute is given.
		/// </summary>
		public string Image { get { if (image != null) {  return image; } else { return id; } } }
		[XmlAttribute] public string image;
		[XmlAttribute] public string prefab;
		[XmlAttribute] public float offsetX = 0;
		[XmlAttribute] public float offsetY = 0;

		public UnityEngine.Vector2 offset { get { return new UnityEngine.Vector2(offsetX, offsetY); } }

		public TagSet tags = new TagSet();
	}
}
