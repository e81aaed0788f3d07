/*
 * Builds JSON text through chained calls that append to one StringBuilder. The afterValue flag
 * decides whether a comma goes in front of the next name, value or opening bracket. No order is
 * checked, so callers must nest and pair the calls themselves. For example,
 * StartObject().Property("a", 1).Property("b", "x").EndObject() gives {"a":1,"b":"x"}.
 */
using System.Globalization;
using System.Text;

namespace Multipla.Recordings.Web
{
    /// <summary>
    /// A small hand-rolled JSON writer.
    /// </summary>
    internal sealed class JsonWriter
    {
        private readonly StringBuilder text = new StringBuilder();
        /// <summary>
        /// True right after a value or a closing bracket, the points where a following sibling
        /// needs a comma.
        /// </summary>
        private bool afterValue;

        public JsonWriter StartObject()
        {
            return Open('{');
        }

        public JsonWriter EndObject()
        {
            return Close('}');
        }

        public JsonWriter StartArray()
        {
            return Open('[');
        }

        public JsonWriter EndArray()
        {
            return Close(']');
        }

        public JsonWriter Name(string name)
        {
            Separate();
            WriteString(name);
            text.Append(':');
            // Cleared so the value that follows the colon gets no comma.
            afterValue = false;
            return this;
        }

        public JsonWriter Value(string value)
        {
            Separate();
            WriteString(value);
            afterValue = true;
            return this;
        }

        public JsonWriter Value(long value)
        {
            Separate();
            // The invariant culture keeps the number free of locale-specific signs or separators.
            text.Append(value.ToString(CultureInfo.InvariantCulture));
            afterValue = true;
            return this;
        }

        public JsonWriter Property(string name, string value)
        {
            return Name(name).Value(value);
        }

        public JsonWriter Property(string name, long value)
        {
            return Name(name).Value(value);
        }

        /// <summary>
        /// The whole JSON written so far.
        /// </summary>
        public override string ToString()
        {
            return text.ToString();
        }

        private JsonWriter Open(char bracket)
        {
            Separate();
            text.Append(bracket);
            afterValue = false;
            return this;
        }

        /// <summary>
        /// No Separate here, since a closing bracket never follows a comma; setting afterValue
        /// gives the next sibling its comma.
        /// </summary>
        private JsonWriter Close(char bracket)
        {
            text.Append(bracket);
            afterValue = true;
            return this;
        }

        private void Separate()
        {
            if (afterValue)
            {
                text.Append(',');
            }
        }

        private void WriteString(string value)
        {
            text.Append('"');
            foreach (char character in value)
            {
                switch (character)
                {
                    case '"':
                        text.Append("\\\"");
                        break;
                    case '\\':
                        text.Append("\\\\");
                        break;
                    case '\n':
                        text.Append("\\n");
                        break;
                    case '\r':
                        text.Append("\\r");
                        break;
                    case '\t':
                        text.Append("\\t");
                        break;
                    default:
                        if (character < ' ')
                        {
                            text.Append("\\u")
                                .Append(((int)character).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            text.Append(character);
                        }
                        break;
                }
            }

            text.Append('"');
        }
    }
}
