using NorviVan.MapGraph;
using System;
using System.Collections.Generic;
using System.Linq;
using NorviVan;
using NorviVan.UI;
using UnityEngine;
using UnityEngine.Serialization;
using Random = UnityEngine.Random;

namespace NorviVan
{
	//this class represents aggregated data loaded from loadable resources used to determine what mapstate looks like and what events are in it

	public class LoadedMapData
	{
		public MapData baseMapData;
		public MapContent content;

		public LoadedMapData(MapData data, MapContent content)
		{
			this.baseMapData = data;
			this.content = content;
		}
	}

	//this class represents variable state of the map, visited/explored (randomly) generated nodes etc. This is what we save in game's save data
	//contains a dictionary, compared to MapData.OrderedMap which is an ordered list of nodes
	public class MapState : IIxnenexSerializable
	{
		const int MAX_NODES = 1000000;
		public class Node : IIxnenexSerializable
		{
			public bool visited;
			public bool completed;
			public string pointId; //matches XmlMapPointDesc in mapdata
			public Vector2 position;
			public string contentNode;
			public string eventId = "";

			public int iconVariantOverride = -1;
			public WaypointType waypointType; //type read from XmlMapPointDesc

			/// <summary>
			/// Shallow copy. All fields are value types or strings, so the copy shares no mutable
			/// state.
			/// </summary>
			public Node Copy() => (Node)MemberwiseClone();

			public static Node GenerateNodeFromPoint(XmlMapPointDesc pointDesc)
			{
				return new Node()
				{
					visited = false,
					completed = false,
					pointId = pointDesc.id,
					position = new Vector2(pointDesc.x, pointDesc.y),
				};
			}

			/// <summary>
			/// Field order must match Write exactly. Fields added in later save versions are read
			/// only when saveVer reaches their version.
			/// </summary>
			public void Read(System.IO.BinaryReader reader, int saveVer)
			{
				visited = reader.ReadBoolean();
				completed = reader.ReadBoolean();
				eventId = reader.ReadString();
				pointId = reader.ReadString();
				position = reader.ReadVector2();
				waypointType = (WaypointType)reader.ReadInt16();

				if (saveVer >= 20)
				{
					contentNode = reader.ReadString();
				}
				
				if (saveVer >= 45)
				{
					iconVariantOverride = reader.ReadInt32();
				}
				else
				{
					// Saves older than version 45 have no override stored, so -1 is used.
					iconVariantOverride = -1;
				}
			}

			/// <summary>
			/// Always writes the newest layout. Null eventId or contentNode come back as empty
			/// strings.
			/// </summary>
			public void Write(System.IO.BinaryWriter writer)
			{
				writer.Write(visited);
				writer.Write(completed);
				writer.WriteStringNullAsEmpty(eventId);
				// pointId must not be null; BinaryWriter.Write(string) throws on null.
				writer.Write(pointId);
				writer.Write(position); 
				writer.Write((short)waypointType);
				writer.WriteStringNullAsEmpty(contentNode);
				writer.Write(iconVariantOverride);
			}
		}

		public Dictionary<String, Node> nodes = new Dictionary<string, Node>();
		public HashSet<string> visitedEvents = new HashSet<string>();

		/// <summary>
		/// Throws instead of returning null when the id is unknown.
		/// </summary>
		public Node GetNode(string nodeId)
		{
			var retVal = nodes.GetValueOrDefault(nodeId);
			
			if (retVal == null)
			{
				throw new Exception("Node "+nodeId+" not found");
			}
			
			return retVal;
		}

		public Node GetNode(XmlMapPointDesc nodeDesc)
		{
			return GetNode(nodeDesc.id);
		}

		public void Read(System.IO.BinaryReader reader, int saveVer)
		{
			// MAX_NODES caps how many entries a save may claim.
			nodes = reader.ReadSerializableDict<string, Node>(saveVer, MAX_NODES);
			
			if (saveVer >= 13)
			{
				// Saves before version 13 did not store visited events.
				visitedEvents = new HashSet<string>(reader.ReadSimpleArray<string>(saveVer, MAX_NODES, true));
			}
			else
			{
				visitedEvents.Clear();
			}
			
		}

		public void Write(System.IO.BinaryWriter writer)
		{
			writer.WriteDict(nodes);
			writer.WriteSimpleArray(new List<string>(visitedEvents), true);
		}
	}
}
