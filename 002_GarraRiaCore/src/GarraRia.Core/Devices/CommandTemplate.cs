/*
 * Converts a device command template into the exact bytes to send, and turns bytes back into
 * readable form. Build pulls tokens lazily from Tokenize and encodes each one by its kind: quoted
 * text through Latin1, {variables} from the caller's dictionary through Variable, and everything
 * else as hex pairs through Hex. Validate runs the same tokenizer and hex parser without resolving
 * variables, and it returns the FormatException message instead of throwing. Describe and ToHex go
 * the other way. Describe quotes and escapes text the way Tokenize reads it, so Describe's output
 * builds back into the same bytes.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GarraRia.Core.Devices
{
    /// <summary>
    /// Turns a template of hex bytes, quoted text and {variables} — e.g. 1B 40 "Name: " {Item} — into bytes.
    /// </summary>
    public static class CommandTemplate
    {
        /// <summary>
        /// Quoted template text is always encoded with this one-byte-per-character encoding;
        /// textEncoding only affects string variables.
        /// </summary>
        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        public static byte[] Build(string template,
            IDictionary<string, object> variables = null, Encoding textEncoding = null)
        {
            // Tokenize is an iterator, so a syntax error is thrown partway through the loop below
            // and the bytes written so far are dropped with the stream; a null or empty template
            // gives an empty array.
            var output = new System.IO.MemoryStream();
            foreach (var t in Tokenize(template))
            {
                byte[] bytes;
                switch (t.Kind)
                {
                    case TokenKind.Text: bytes = Latin1.GetBytes(t.Value); break;
                    case TokenKind.Variable: bytes = Variable(t.Value, variables, textEncoding); break;
                    default: bytes = Hex(t.Value); break;
                }
                output.Write(bytes, 0, bytes.Length);
            }
            return output.ToArray();
        }

        /// <summary>Null when the template parses; the reason otherwise (for inline validation).</summary>
        public static string Validate(string template)
        {
            try
            {
                // Only hex tokens are parsed here and variables are not looked up, so a template
                // that names a variable the caller will not supply still validates but fails in
                // Build.
                foreach (var t in Tokenize(template)) if (t.Kind == TokenKind.Hex) Hex(t.Value);
                return null;
            }
            catch (FormatException e) { return e.Message; }
        }

        /// <summary>Human-readable form of data: printable runs as quoted text, the rest as hex.</summary>
        public static string Describe(byte[] data)
        {
            var sb = new StringBuilder();
            var text = new StringBuilder();
            void FlushText()
            {
                if (text.Length == 0) return;
                if (sb.Length > 0) sb.Append(' ');
                // Backslashes are doubled before quotes are escaped, because the other order would
                // double the backslash just added before each quote. Example: bytes 1B 41 22 give
                // 1B "A\"", which Tokenize reads back as the same three bytes.
                sb.Append('"').Append(text.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append('"');
                text.Clear();
            }
            foreach (var b in data ?? new byte[0])
            {
                // Only printable ASCII 0x20–0x7E joins a quoted run, and spaces stay inside the
                // run, so 41 20 42 prints as "A B".
                if (b >= 0x20 && b < 0x7F) { text.Append((char)b); continue; }
                FlushText();
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(b.ToString("X2"));
            }
            FlushText();
            return sb.ToString();
        }

        /// <summary>Space-separated uppercase hex.</summary>
        public static string ToHex(byte[] data)
        {
            if (data == null || data.Length == 0) return "";
            // BitConverter emits uppercase pairs joined by dashes, e.g. 1B-40, which become 1B 40.
            return BitConverter.ToString(data).Replace('-', ' ');
        }

        static byte[] Variable(string name, IDictionary<string, object> variables, Encoding textEncoding)
        {
            // A null dictionary, a missing name and a null value all fail the same way, with a
            // FormatException that names the variable.
            if (variables == null || !variables.TryGetValue(name, out var v) || v == null)
                throw new FormatException("Unknown variable {" + name + "}");
            if (v is string s) return (textEncoding ?? Latin1).GetBytes(s);
            if (v is byte[] raw) return raw;
            // Any other value is converted to an int with the invariant culture and must fit in
            // one byte: 27 gives {0x1B}, while 300 or -1 throws. A value Convert cannot handle
            // throws Convert's own exception, not a FormatException.
            var b = Convert.ToInt32(v, System.Globalization.CultureInfo.InvariantCulture);
            if (b < 0 || b > 255) throw new FormatException("{" + name + "} = " + b + " does not fit in one byte");
            return new[] { (byte)b };
        }

        static byte[] Hex(string token)
        {
            // A token is a run of hex digit pairs with no prefix: "1B40" gives 1B 40, while "1B4"
            // or "0x1B" fails, and the whole token appears in the message.
            if (token.Length % 2 != 0) throw new FormatException("Invalid hex: " + token);
            var r = new byte[token.Length / 2];
            for (int i = 0; i < r.Length; i++)
                if (!byte.TryParse(token.Substring(i * 2, 2),
                        System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture, out r[i]))
                    throw new FormatException("Invalid hex: " + token);
            return r;
        }

        enum TokenKind { Hex, Text, Variable }
        struct Token { public TokenKind Kind; public string Value; }

        static IEnumerable<Token> Tokenize(string template)
        {
            var s = template ?? "";
            for (int i = 0; i < s.Length;)
            {
                var c = s[i];
                // Whitespace and commas only separate tokens, so 1B,40 and 1B 40 build the same
                // bytes.
                if (char.IsWhiteSpace(c) || c == ',') { i++; continue; }
                if (c == '"')
                {
                    var t = new StringBuilder();
                    for (i++; ; i++)
                    {
                        if (i >= s.Length) throw new FormatException("Missing closing quote");
                        // A backslash takes the next character literally, so \" and \\ insert a
                        // quote and a backslash, and \n is just n. A backslash as the last
                        // character is kept as itself, and then the missing closing quote is
                        // reported.
                        if (s[i] == '\\' && i + 1 < s.Length) { t.Append(s[++i]); continue; }
                        if (s[i] == '"') break;
                        t.Append(s[i]);
                    }
                    // Steps past the closing quote.
                    i++;
                    yield return new Token { Kind = TokenKind.Text, Value = t.ToString() };
                    continue;
                }
                if (c == '{')
                {
                    var end = s.IndexOf('}', i);
                    if (end < 0) throw new FormatException("Missing }");
                    // The name runs to the first closing brace and is trimmed, so { Item } looks
                    // up Item; braces do not nest.
                    yield return new Token { Kind = TokenKind.Variable, Value = s.Substring(i + 1, end - i - 1).Trim() };
                    i = end + 1;
                    continue;
                }
                // A hex token ends at whitespace, a comma, a quote or an opening brace, so 1B"A"
                // splits into hex 1B and text A. The token always has at least one character,
                // because c matched none of those.
                int j = i;
                while (j < s.Length && !char.IsWhiteSpace(s[j]) && s[j] != ',' && s[j] != '"' && s[j] != '{') j++;
                yield return new Token { Kind = TokenKind.Hex, Value = s.Substring(i, j - i) };
                i = j;
            }
        }
    }
}
