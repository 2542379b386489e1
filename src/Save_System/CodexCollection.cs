/*
 * Persists per-item codex progress, an encountered flag and a read flag for each id, in a
 * dictionary that grows as ids are looked up.
 */
using System.Collections.Generic;
using System.IO;

namespace NorviVan
{
    public class CodexItemState : IIxnenexSerializable
    {
        public bool encountered, read;

        public void Read(BinaryReader reader, int saveVer)
        {
            encountered = reader.ReadBoolean();
            read = reader.ReadBoolean();
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(encountered);
            writer.Write(read);
        }
    }

    public class CodexItemCollection : IIxnenexSerializable
    {
        public Dictionary<string, CodexItemState> state = new Dictionary<string, CodexItemState>();

        /// <summary>
        /// An unknown id gets a new all-false state added to the dictionary, so a lookup alone
        /// makes that id part of the next save.
        /// </summary>
        public CodexItemState GetState(string id)
        {
            CodexItemState state = null;
            if(!this.state.TryGetValue(id, out state))
            {
                state = new CodexItemState();
                this.state.Add(id, state);
            }

            return state;
        }

        public void Read(BinaryReader reader, int saveVer)
        {
            // Replaces the whole dictionary, so entries created before loading are dropped.
            state = reader.ReadSerializableDict<string, CodexItemState>(saveVer);
        }

        public void Write(BinaryWriter writer)
        {
            writer.WriteDict(state);
        }
    }
}
