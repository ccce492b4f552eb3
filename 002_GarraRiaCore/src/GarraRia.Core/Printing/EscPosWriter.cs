using System;
using System.IO;
using System.Text;

namespace GarraRia.Core.Printing
{
    /// <summary>
    /// A character set as an ESC/POS printer sees it: the system code page to encode into,
    /// and the printer's own code-page number (for ESC t). Kept separate from
    /// <see cref="EscPosWriter"/> so the settings screen can list them without touching the
    /// printing stack.
    /// </summary>
    public static class PrinterCharsets
    {
        public class Charset
        {
            public string Name { get; set; }
            public int CodePage;   // Windows ANSI page; -1 = UTF-8
            public int Table;      // ESC t n
            public string Title { get; set; }
        }

        // Table numbers follow the de-facto layout used by Epson TM and most knock-offs.
        public static readonly Charset[] All = new[]
        {
            new Charset { Name = "windows-1252", CodePage = 1252, Table = 16, Title = "Western Europe (Windows-1252)" },
            new Charset { Name = "cp437",        CodePage =  437, Table =  0, Title = "USA (CP437)" },
            new Charset { Name = "cp850",        CodePage =  850, Table =  2, Title = "Multilingual (CP850)" },
            new Charset { Name = "cp858",        CodePage =  858, Table = 19, Title = "Multilingual + € (CP858)" },
            new Charset { Name = "cp866",        CodePage =  866, Table = 17, Title = "Cyrillic (CP866)" },
            new Charset { Name = "gb18030",      CodePage = 54936, Table = -1, Title = "简体中文 (GB18030)" },
        };

        public static Charset Find(string name)
        {
            foreach (var c in All) if (string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)) return c;
            return All[0];
        }

        public static Encoding EncodingOf(Charset charset)
        {
            try { return Encoding.GetEncoding(charset.CodePage); }
            catch (Exception) { return Encoding.GetEncoding(437); }   // net4x always ships 437
        }
    }

    /// <summary>
    /// Builds ESC/POS byte streams (the command language accepted by the vast majority of
    /// thermal receipt printers). Text is returned as raw bytes which are then sent either
    /// over the network or through the Windows print spooler.
    /// </summary>
    public class EscPosWriter
    {
        private readonly Encoding _encoding;
        private readonly PrinterCharsets.Charset _charset;
        private readonly MemoryStream _ms = new MemoryStream();

        static EscPosWriter() { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); }   // code pages 437, 850, 1252... on .NET

        public EscPosWriter(string charset, int width)
        {
            _charset = PrinterCharsets.Find(charset);
            _encoding = PrinterCharsets.EncodingOf(_charset);
            Width = width < 16 ? 42 : width;
            Raw(0x1B, 0x40);                       // initialise printer
            if (_charset.Table >= 0) Raw(0x1B, 0x74, (byte)_charset.Table);
            else Raw(0x1C, 0x26);                  // FS &   — Kanji mode (Chinese)
        }

        public int Width { get; }

        public EscPosWriter Raw(params byte[] bytes) { _ms.Write(bytes, 0, bytes.Length); return this; }

        public EscPosWriter AlignTo(Align a) { return Raw(0x1B, 0x61, (byte)a); }
        public EscPosWriter Bold(bool on) { return Raw(0x1B, 0x45, (byte)(on ? 1 : 0)); }
        public EscPosWriter Size(int multiplier) // 1..4
        {
            byte v = (byte)(Math.Max(1, Math.Min(4, multiplier)) - 1);
            return Raw(0x1D, 0x21, (byte)((v << 4) | v));
        }

        public EscPosWriter Text(string text)
        {
            var bytes = _encoding.GetBytes(text ?? "");
            _ms.Write(bytes, 0, bytes.Length); return this;
        }
        public EscPosWriter Line(string text = "") { return Text(text).Raw(0x0A); }
        public EscPosWriter Feed(int lines) { return Raw(0x1B, 0x64, (byte)Math.Max(0, Math.Min(10, lines))); }
        public EscPosWriter Rule(char c = '-') { return Line(new string(c, Width)); }

        public EscPosWriter Cut() { return Feed(4).Raw(0x1D, 0x56, 0x42, 0x00); }

        /// <summary>Asks the printer to pull the cash-drawer kick plug (pins 2 and 5).</summary>
        public EscPosWriter Drawer() { return Raw(0x1B, 0x70, 0x00, 0x19, 0xFA).Raw(0x1B, 0x70, 0x01, 0x19, 0xFA); }

        // ------------------------------ layout helpers (display-width aware)

        /// <summary>A row with text at the left margin and text at the right margin.</summary>
        public EscPosWriter Columns(string left, string right, int width = 0)
        {
            width = width <= 0 ? Width : width;
            left = left ?? ""; right = right ?? "";
            int gap = width - DisplayWidth(left) - DisplayWidth(right);
            if (gap < 1)
            {
                // Squeeze the left text rather than overflowing the line.
                left = CutToWidth(left, Math.Max(1, width - DisplayWidth(right) - 1));
                gap = width - DisplayWidth(left) - DisplayWidth(right);
            }
            return Line(left + new string(' ', Math.Max(1, gap)) + right);
        }

        /// <summary>Wraps free text (e.g. a fired-order note) to the printer width.</summary>
        public EscPosWriter Wrapped(string text, string indent = "")
        {
            foreach (var paragraph in (text ?? "").Replace("\r", "").Split('\n'))
            {
                string current = indent;
                foreach (char ch in paragraph)
                {
                    if (DisplayWidth(current) + DisplayWidth(ch.ToString()) > Width)
                    {
                        Line(current);
                        current = indent;
                    }
                    current += ch;
                }
                Line(current);
            }
            return this;
        }

        public byte[] ToBytes() { return _ms.ToArray(); }

        // ------------------------------------------------------ internals

        /// <summary>CJK and other full-width characters occupy two columns.</summary>
        public static int DisplayWidth(string s)
        {
            int w = 0;
            foreach (char c in s ?? "") w += IsWide(c) ? 2 : 1;
            return w;
        }

        private static bool IsWide(char c)
        {
            // CJK ideographs, kana, Hangul syllables, fullwidth forms.
            return (c >= 0x2E80 && c <= 0xA4CF) ||
                   (c >= 0xAC00 && c <= 0xD7A3) ||
                   (c >= 0xFF00 && c <= 0xFF60) ||
                   (c >= 0xFFE0 && c <= 0xFFE6);
        }

        private static string CutToWidth(string s, int width)
        {
            var sb = new StringBuilder();
            int w = 0;
            foreach (char c in s)
            {
                int cw = IsWide(c) ? 2 : 1;
                if (w + cw > width) break;
                sb.Append(c); w += cw;
            }
            return sb.ToString();
        }
    }
}
