/*
 * Extension methods that write and read the binary save format on BinaryWriter and BinaryReader.
 * Arrays and dictionaries share one layout: WriteCount emits the Int32 count, and ReadCount checks
 * it against a limit before any element is read, so a bad count fails before anything is
 * allocated. Element values go through WriteSimple and ReadSimple, which switch on the element
 * type (string, int, enum, long), or through the element's own IIxnenexSerializable Write and
 * Read. Each Read call must come in the same order, with the same types and flags, as the Write
 * that produced the data, because the stream carries no field tags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace NorviVan {
    // Binary save format: arrays and dictionaries are an Int32 count (-1 for a null array) followed by the elements.
    public static class SerializableExtensions {
        /// <summary>
        /// Default cap on the element count, 65536; a larger count throws on write and on read.
        /// </summary>
        public const int DEFAULT_MAX_ELEMENTS = 1 << 16;

        /// <summary>
        /// Lets a serializable value be written with the same writer.Write call form as built-in
        /// types; the value writes itself.
        /// </summary>
        public static void Write(this BinaryWriter writer, IIxnenexSerializable value) {
            value.Write(writer);
        }

        /// <summary>
        /// Two Singles, x then y, 8 bytes; ReadVector2 relies on C# evaluating constructor
        /// arguments left to right to read them back in that order.
        /// </summary>
        public static void Write(this BinaryWriter writer, Vector2 value) {
            writer.Write(value.x);
            writer.Write(value.y);
        }

        public static Vector2 ReadVector2(this BinaryReader reader) {
            return new Vector2(reader.ReadSingle(), reader.ReadSingle());
        }

        /// <summary>
        /// A null string is saved as empty, so it reads back as an empty string rather than null.
        /// </summary>
        public static void WriteStringNullAsEmpty(this BinaryWriter writer, string value) {
            writer.Write(value ?? "");
        }

        /// <summary>
        /// A Boolean flag, then the Int32 only when present: 5 writes true and 5 (5 bytes), null
        /// writes only false (1 byte).
        /// </summary>
        public static void WriteOptionalInt(this BinaryWriter writer, int? value) {
            writer.Write(value.HasValue);
            if (value.HasValue)
                writer.Write(value.Value);
        }

        public static int? ReadOptionalInt(this BinaryReader reader) {
            return reader.ReadBoolean() ? reader.ReadInt32() : null;
        }

        // Fields added in a later save version: read only if the save has them.
        public static bool ReadBooleanCond(this BinaryReader reader, bool defaultValue, bool present) {
            // When present is false, no bytes are consumed, so the reader stays aligned with data
            // that lacks the field.
            return present ? reader.ReadBoolean() : defaultValue;
        }

        public static float ReadSingleCond(this BinaryReader reader, float defaultValue, bool present) {
            return present ? reader.ReadSingle() : defaultValue;
        }

        // Enums are written as Int32; a value outside [min, max] reads as defaultValue.
        public static T ReadEnum<T>(this BinaryReader reader, T defaultValue, T min, T max) where T : struct, Enum {
            // Example with bounds 0..3: a stored 7 returns defaultValue, yet its 4 bytes are still
            // consumed, so reading goes on at the next field.
            int value = reader.ReadInt32();
            return value >= Convert.ToInt32(min) && value <= Convert.ToInt32(max) ? (T)Enum.ToObject(typeof(T), value) : defaultValue;
        }

        public static void WriteSimpleArray<T>(this BinaryWriter writer, IList<T> array, bool nullAsEmpty = false, int maxElements = DEFAULT_MAX_ELEMENTS) {
            // WriteCount returns false for null or empty, so the loop runs only when there are
            // elements; a null array with nullAsEmpty is written as 0.
            if (WriteCount(writer, array?.Count, nullAsEmpty, maxElements))
                foreach (var item in array)
                    WriteSimple(writer, item);
        }

        public static T[] ReadSimpleArray<T>(this BinaryReader reader, int saveVer, int maxElements = DEFAULT_MAX_ELEMENTS, bool nullAsEmpty = false) {
            int count = ReadCount(reader, maxElements);
            // -1 marks a null array; nullAsEmpty turns it into an empty array. A count of 0 gives
            // an empty array either way.
            if (count < 0)
                return nullAsEmpty ? new T[0] : null;
            var result = new T[count];
            for (int i = 0; i < count; i++)
                result[i] = ReadSimple<T>(reader);
            return result;
        }

        public static void WriteSerializableArray<T>(this BinaryWriter writer, T[] array, bool nullAsEmpty = false, int maxElements = DEFAULT_MAX_ELEMENTS) where T : IIxnenexSerializable {
            // Every element must be non-null, since each element writes itself.
            if (WriteCount(writer, array?.Length, nullAsEmpty, maxElements))
                foreach (var item in array)
                    item.Write(writer);
        }

        public static T[] ReadSerializableArray<T>(this BinaryReader reader, int saveVer, int maxElements = DEFAULT_MAX_ELEMENTS, bool nullAsEmpty = false) where T : IIxnenexSerializable, new() {
            int count = ReadCount(reader, maxElements);
            if (count < 0)
                return nullAsEmpty ? new T[0] : null;
            var result = new T[count];
            // Each element is made with new T() and then fills itself from the stream, with
            // saveVer passed on to it.
            for (int i = 0; i < count; i++)
                result[i] = ReadSerializable<T>(reader, saveVer);
            return result;
        }

        // Keys are simple values; values are simple or IIxnenexSerializable.
        public static void WriteDict<TKey, TValue>(this BinaryWriter writer, IDictionary<TKey, TValue> dict) {
            // dict must not be null: its Count is read directly and no -1 marker is written.
            // int.MaxValue means no cap on write.
            WriteCount(writer, dict.Count, false, int.MaxValue);
            foreach (var pair in dict) {
                WriteSimple(writer, pair.Key);
                // Chosen per value at run time: an IIxnenexSerializable value writes itself, and
                // any other value goes through WriteSimple.
                if (pair.Value is IIxnenexSerializable value)
                    value.Write(writer);
                else
                    WriteSimple(writer, pair.Value);
            }
        }

        public static Dictionary<TKey, TValue> ReadDict<TKey, TValue>(this BinaryReader reader, int maxElements = DEFAULT_MAX_ELEMENTS) {
            // A stored -1 makes the loop run zero times, giving an empty dictionary; values are
            // read as simple types only.
            int count = ReadCount(reader, maxElements);
            var result = new Dictionary<TKey, TValue>();
            for (int i = 0; i < count; i++)
                result.Add(ReadSimple<TKey>(reader), ReadSimple<TValue>(reader));
            return result;
        }

        public static Dictionary<TKey, TValue> ReadSerializableDict<TKey, TValue>(this BinaryReader reader, int saveVer, int maxElements = DEFAULT_MAX_ELEMENTS) where TValue : IIxnenexSerializable, new() {
            int count = ReadCount(reader, maxElements);
            var result = new Dictionary<TKey, TValue>();
            for (int i = 0; i < count; i++)
                result.Add(ReadSimple<TKey>(reader), ReadSerializable<TValue>(reader, saveVer));
            return result;
        }

        static bool WriteCount(BinaryWriter writer, int? count, bool nullAsEmpty, int maxElements) {
            // Comparing a null count is false, so a null array never throws here.
            if (count > maxElements)
                throw new InvalidDataException($"{count} elements, at most {maxElements} can be saved.");
            writer.Write(count ?? (nullAsEmpty ? 0 : -1));
            // True only when there are elements to write; a null count compares false.
            return count > 0;
        }

        static int ReadCount(BinaryReader reader, int maxElements) {
            int count = reader.ReadInt32();
            // -1 is the null marker; anything below it or above maxElements means corrupt or
            // misaligned data. Example: 70000 with the default cap throws before any array is
            // allocated.
            if (count < -1 || count > maxElements)
                throw new InvalidDataException($"Bad element count {count} in save data (at most {maxElements}).");
            return count;
        }

        static T ReadSerializable<T>(BinaryReader reader, int saveVer) where T : IIxnenexSerializable, new() {
            var item = new T();
            item.Read(reader, saveVer);
            return item;
        }

        static void WriteSimple<T>(BinaryWriter writer, T value) {
            // Casting through object lets a generic T become string; BinaryWriter writes strings
            // length-prefixed in UTF-8.
            if (typeof(T) == typeof(string))
                writer.Write((string)(object)value);
            else if (typeof(T) == typeof(int) || typeof(T).IsEnum)
                writer.Write(Convert.ToInt32(value));
            else if (typeof(T) == typeof(long))
                writer.Write((long)(object)value);
            else
                throw new NotSupportedException($"Can't save {typeof(T).Name} as a simple value.");
        }

        static T ReadSimple<T>(BinaryReader reader) {
            if (typeof(T) == typeof(string))
                return (T)(object)reader.ReadString();
            if (typeof(T) == typeof(int))
                return (T)(object)reader.ReadInt32();
            // Checked after int; an enum value outside its defined names is returned as it is,
            // unlike ReadEnum.
            if (typeof(T).IsEnum)
                return (T)Enum.ToObject(typeof(T), reader.ReadInt32());
            if (typeof(T) == typeof(long))
                return (T)(object)reader.ReadInt64();
            // Floats, bools and other types are not simple values and throw here, just as
            // WriteSimple does.
            throw new NotSupportedException($"Can't load {typeof(T).Name} as a simple value.");
        }
    }
}
