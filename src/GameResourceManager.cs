/*
 * Tracks the player's food and fuel as named integer resources and answers whether a cost can be
 * paid. GameResourceManager keeps a fixed array of GameResource entries and finds each by a linear
 * key search. Both classes write and read their fields in the same order for saves.
 */
using System;
using System.IO;
using UnityEngine;

namespace NorviVan
{
    [Serializable]
    public class GameResource : IIxnenexSerializable
    {
        public string idx;
        public int value;

        public void Read(BinaryReader reader, int saveVer)
        {
            idx = reader.ReadString();
            value = reader.ReadInt32();
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(idx);
            writer.Write(value);
        }
    }

    public class GameResourceManager : IIxnenexSerializable
    {
        public const string RESOURCE_FOOD = "food";
        public const string RESOURCE_FUEL = "fuel";

        GameResource[] resources = new GameResource[] {
            new GameResource { idx = RESOURCE_FOOD, value = 0 },
            new GameResource { idx = RESOURCE_FUEL, value = 0 }
        };

        /// <summary>
        /// Adds the amount to the matching entry and clamps at zero. For example, food 3 changed by
        /// -5 gives -2, which is stored as 0. Unknown keys change nothing.
        /// </summary>
        public void ChangeResoruceBy(string key, int amount)
        {
            foreach (var r in resources)
            {
                if (r.idx == key)
                {
                    r.value += amount;
                    r.value = Mathf.Max(0, r.value);
                }
            }
        }

        /// <summary>
        /// An unknown key returns false, so a cost in an unlisted resource is never affordable.
        /// </summary>
        public bool CanAffordChangeBy(string key, int amount)
        {
            foreach(var r in resources)
            {
                if(r.idx == key)
                {
                    return r.value + amount >= 0;
                }
            }
            return false;
        }

        /// <summary>
        /// The parameter shadows the field. GetResourceValue and CanAffordChangeBy still read the
        /// manager's own array.
        /// </summary>
        public bool CanAffordCost(ResourceRecord[] resources)
        {
            if (resources == null) return true;
            foreach (var resource in resources)
            {
                // A non-negative minAmount means only a holding check. A record with a negative
                // minAmount and all set passes without any check here.
                if (resource.minAmount >= 0)
                {
                    // Minimum 'holding' check: player must have at least minAmount of this resource,
                    // but holding it is free (no consumption).
                    if (GetResourceValue(resource.resource) < resource.minAmount)
                    {
                        return false;
                    }
                }
                else if (!resource.all && !CanAffordChangeBy(resource.resource, resource.amount))
                {
                    return false;
                }
            }
            return true;
        }

        public int GetResourceValue(string key)
        {
            foreach (var r in resources)
            {
                if (r.idx == key)
                {
                    return r.value;
                }
            }
            // An unknown key reads as zero.
            return 0;
        }

        public void Read(BinaryReader reader, int saveVer)
        {
            resources = reader.ReadSerializableArray<GameResource>(saveVer, resources.Length, true);
        }

        public void Write(BinaryWriter writer)
        {
            writer.WriteSerializableArray(resources);
        }
    }
}
