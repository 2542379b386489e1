/*
 * Parses Valve's VDF key-value text into nested dictionaries, where each value is either a string
 * or, for a braced block, another Dictionary<string, object>. Every helper takes a position in the
 * text and returns the position after what it consumed, so calls chain left to right. Malformed
 * input ends in InvalidDataException, and a repeated key inside one block makes Dictionary.Add
 * throw.
 */
using System.Collections.Generic;
using System.IO;

// https://developer.valvesoftware.com/wiki/VDF

namespace NorviVan
{
    public class BadVdfParser
    {
        static int SkipWhitespace(string text, int pos)
        {
            while (pos < text.Length && char.IsWhiteSpace(text[pos]))
                pos++;
            return pos;
        }
        /// <summary>
        /// Expects pos on an opening quote. The value ends at the next '"', with no escape
        /// handling.
        /// </summary>
        static int ReadString(string text, int pos, out string result)
        {
            var startI = pos + 1;
            pos++;
            while (text[pos] != '"')
                pos++;
            result = text.Substring(startI, pos - startI);
            pos++;
            return pos;
        }

        /// <summary>
        /// Reads name/value pairs until a '}' or the end of the text, and returns the position of
        /// that '}', which the caller consumes.
        /// </summary>
        static int ReadDictContent(Dictionary<string, object> output, string text, int pos)
        {
            pos = SkipWhitespace(text, pos);
            while (pos < text.Length && text[pos] != '}')
            {
                if (text[pos] != '"')
                    throw new InvalidDataException("Failed to parse vdf expected '\"'");
                string name;
                pos = ReadString(text, pos, out name);
                pos = SkipWhitespace(text, pos);
                if(text[pos] == '"') // value
                {
                    string value;
                    pos = ReadString(text, pos, out value);
                    output.Add(name, value);
                }
                else if (text[pos] == '{') // table
                {
                    var table = new Dictionary<string, object>();
                    pos++;
                    pos = ReadDictContent(table, text, pos);
                    if (pos >= text.Length || text[pos] != '}')
                        throw new InvalidDataException("Failed to parse vdf expected '}'");
                    output.Add(name, table);
                    pos++;
                }

                pos = SkipWhitespace(text, pos);
            }
            return pos;
        }

        public static Dictionary<string, object> ReadVDF(string content)
        {
            var dict = new Dictionary<string, object>();
            // The returned position is ignored, so a '}' at top level ends parsing and any text
            // after it is dropped. For example, "a" { "b" "1" } gives a = { b = "1" }.
            ReadDictContent(dict, content, 0);
            return dict;
        }
    }
}
