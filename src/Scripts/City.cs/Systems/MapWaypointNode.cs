/*
 * Declares small message types for finished map events and combats, plus EventContext, which
 * serializes the last character and a stack of event ids with progress counters. Reading depends
 * on the save version, so fields absent from older saves keep their defaults, while Write always
 * emits both fields.
 */
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Rewired;

namespace NorviVan {
	public class MapEventDone {
		public string rootEvent;
	}

	public class MapCombatFinished {
		public MapSetup.Config config;
	}

	public class EventContext : IIxnenexSerializable {
		public struct EventStackItem : IIxnenexSerializable {
			public string id;
			public int progress;

			public void Read(System.IO.BinaryReader reader, int saveVer) {
				this.id = reader.ReadString();
				this.progress = reader.ReadInt32();
			}

			public void Write(System.IO.BinaryWriter writer) {
				writer.Write(id);
				writer.Write(progress);
			}
		}

		public string lastCharacter;
		public List<EventStackItem> eventStack = new List<EventStackItem>();

		public void Read(System.IO.BinaryReader reader, int saveVer) {
			// lastCharacter exists from save version 8 and eventStack from version 14; older saves
			// leave null and an empty list.
			if (saveVer >= 8) {
				this.lastCharacter = reader.ReadString();
			}
			if (saveVer >= 14) {
				this.eventStack = reader.ReadSerializableArray<EventStackItem>(saveVer, 1 << 14).ToList();
			}
		}

		public void Write(System.IO.BinaryWriter writer) {
			writer.WriteStringNullAsEmpty(this.lastCharacter);
			writer.WriteSerializableArray<EventStackItem>(this.eventStack.ToArray());
		}

		public void PushEvent(string id) {
			// New entries start at progress 0 and are appended even if the id is already on the
			// stack.
			eventStack.Add(new EventStackItem { id = id, progress = 0 });
		}
	}
}
