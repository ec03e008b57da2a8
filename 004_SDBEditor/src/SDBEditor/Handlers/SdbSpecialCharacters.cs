/*
 * Translates between raw strings holding Private Use Area characters (U+E000 to U+F8FF) and
 * editable text in which each such character appears as a bracketed label, such as "[A]" or
 * "[U+E123]". A static constructor fills two dictionaries once: code to label, and label back to
 * code. It draws them from single mappings, numbered ranges and per-platform button sets.
 * ToDisplay and ToRaw are the two directions, and both consult GlyphMappingConfig.Instance first,
 * so its custom labels take precedence over the built-in table. The remaining methods count, test,
 * look up and describe glyphs using the same range check.
 */
using System.Collections.Generic;
using System.Text;
using SDBEditor.Services;

namespace SDBEditor.Handlers
{
    public static class SdbSpecialCharacters
    {
        /// <summary>
        /// Holds the bracketed label for each mapped code; a later Map call for the same code
        /// replaces the earlier label.
        /// </summary>
        private static readonly Dictionary<char, string> _glyphToLabel;
        /// <summary>
        /// Reverse table keyed by the bracketed label and compared case-insensitively, so "[ls
        /// click]" finds the same code as "[LS Click]".
        /// </summary>
        private static readonly Dictionary<string, char> _labelToGlyph;

        /// <summary>
        /// Order matters: the named entries run before the ranges and platform sets, because those
        /// skip any code already mapped and so never replace a name given here.
        /// </summary>
        static SdbSpecialCharacters()
        {
            _glyphToLabel = new Dictionary<char, string>();
            _labelToGlyph = new Dictionary<string, char>(System.StringComparer.OrdinalIgnoreCase);

            // Base set - f9 first half (0xE000-E00F)
            Map('\uE000', "·A");
            // The middle-dot prefix keeps these labels distinct from the plain ones below, so
            // "[·A]" and "[A]" convert back to different codes.
            Map('\uE001', "·B");
            Map('\uE002', "·X");
            Map('\uE003', "·Y");
            Map('\uE004', "·Up");
            Map('\uE005', "·Down");
            Map('\uE006', "·Left");
            Map('\uE007', "·Right");
            Map('\uE008', "·LB");
            Map('\uE009', "·RB");
            Map('\uE00A', "·LS");
            Map('\uE00B', "·RS");
            Map('\uE00C', "·Back");
            Map('\uE00D', "·Start");
            Map('\uE00E', "·IN14");
            Map('\uE00F', "·IN15");

            // f9 - 0xE010-E042 base device buttons
            Map('\uE010', "A");
            Map('\uE011', "B");
            Map('\uE012', "X");
            Map('\uE013', "Y");
            Map('\uE014', "LB");
            Map('\uE015', "RB");
            Map('\uE016', "LT");
            // Codes skipped in this block, such as U+E017, have no built-in label, so ToDisplay
            // renders them as "[U+E017]" unless the custom config names them.
            Map('\uE018', "RT");
            Map('\uE01B', "LS");
            Map('\uE01C', "RS");
            Map('\uE01D', "LS Click");
            Map('\uE01E', "RS Click");
            Map('\uE020', "D-Pad");
            Map('\uE021', "D-Up");
            Map('\uE022', "D-Down");
            Map('\uE023', "D-Left");
            Map('\uE024', "D-Right");
            Map('\uE025', "Start");
            Map('\uE026', "Select");
            Map('\uE027', "Guide");
            Map('\uE028', "LS Up");
            Map('\uE029', "LS Down");
            Map('\uE02A', "LS Left");
            Map('\uE02D', "LS Right");
            Map('\uE02E', "RS Up");
            Map('\uE02F', "RS Down");
            Map('\uE030', "RS Left");
            Map('\uE031', "RS Right");
            Map('\uE032', "LT Half");
            Map('\uE034', "RT Half");
            Map('\uE035', "LB+RB");
            Map('\uE036', "Share");
            Map('\uE037', "Touchpad");
            Map('\uE03B', "Misc1");
            Map('\uE041', "Misc2");
            Map('\uE042', "Misc3");

            // f9 - 0xE0B0 generic icon
            Map('\uE0B0', "Icon");

            // f9 - 0xE162-E177 PlayStation glyphs
            Map('\uE162', "PS Cross");
            Map('\uE166', "PS Circle");
            Map('\uE167', "PS Square");
            Map('\uE168', "PS Triangle");
            Map('\uE169', "PS L1");
            Map('\uE16A', "PS R1");
            Map('\uE16B', "PS L2");
            Map('\uE16C', "PS R2");
            Map('\uE16F', "PS L3");
            Map('\uE172', "PS R3");
            Map('\uE173', "PS D-Pad");
            Map('\uE174', "PS Options");
            Map('\uE175', "PS Share");
            Map('\uE176', "PS Touch");
            Map('\uE177', "PS Home");

            // f9 - 0xE201-E258 Extended glyphs (88 glyphs)
            RegisterRange('\uE201', '\uE258', "Ext");

            // f9 - 0xE292-E2DC Combo/Embed glyphs (75 glyphs)
            RegisterRange('\uE292', '\uE2DC', "Cmb");

            // f9 - 0xE380-E3AF UI icons (48 glyphs)
            RegisterRange('\uE380', '\uE3AF', "UI");

            // f9 - 0xE400-E449 HUD icons (74 glyphs)
            RegisterRange('\uE400', '\uE449', "HUD");

            // f9 - 0xE500-E6D4 Platform Button Sets (23 glyphs × 5 platforms)
            // P0 Generic
            Map('\uE500', "P0");
            // P1 = Xbox (23 glyphs: 0xE540-E556)
            RegisterPlatformSet('\uE540', "XB");
            // P2 = PlayStation (23 glyphs: 0xE580-E596)
            RegisterPlatformSet('\uE580', "PS");
            // P3 = Switch (23 glyphs: 0xE5C0-E5D6)
            RegisterPlatformSet('\uE5C0', "SW");
            // P4 = Keyboard/Mouse (23 glyphs: 0xE600-E616)
            RegisterPlatformSet('\uE600', "KB");
            // P5 = Unknown/Generic (23 glyphs: 0xE640-E656)
            RegisterPlatformSet('\uE640', "P5");
            // P6 = Additional platform (85 glyphs: 0xE680-E6D4)
            RegisterRange('\uE680', '\uE6D4', "P6");

            // f9 - Other important
            Map('\uE730', "Badge");
            // Gives U+E7E2 to U+E7EB labels like "[Fin:E7E2]"; like every range here, it leaves
            // codes that are already named alone.
            RegisterRange('\uE7E2', '\uE7EB', "Fin");
        }

        /// <summary>
        /// Wraps the label in brackets before storing it. If two codes share a label, the reverse
        /// table keeps the first code, so ToRaw turns that label into the earlier code while
        /// ToDisplay still shows the label for both.
        /// </summary>
        private static void Map(char code, string label)
        {
            string bracketed = "[" + label + "]";
            _glyphToLabel[code] = bracketed;
            if (!_labelToGlyph.ContainsKey(bracketed))
                _labelToGlyph[bracketed] = code;
        }

        /// <summary>
        /// Walks every char from start to end inclusive and gives each unmapped one a label of the
        /// prefix plus its four-digit uppercase hex code. For example, prefix "HUD" at U+E400
        /// yields "[HUD:E400]".
        /// </summary>
        private static void RegisterRange(char start, char end, string prefix)
        {
            for (char c = start; c <= end; c++)
            {
                if (!_glyphToLabel.ContainsKey(c))
                    Map(c, $"{prefix}:{((int)c):X4}");
            }
        }

        /// <summary>
        /// Assigns the 23 short names in order to consecutive codes from baseCode. For example,
        /// base U+E580 with "PS" gives U+E580 "[PS:A]" up to U+E596 "[PS:LSL]"; a code that already
        /// has a label is skipped, not shifted.
        /// </summary>
        private static void RegisterPlatformSet(char baseCode, string platform)
        {
            string[] shortNames = new[]
            {
                "A", "B", "X", "Y", "LB", "RB", "LT", "RT", "LS", "RS",
                "LSP", "RSP", "DPad", "DUp", "DDn", "DLt", "DRt",
                "Start", "Sel", "Guide", "LSU", "LSD", "LSL"
            };

            // The bound stops the walk at U+E7FF, so a base near the top of the block would
            // receive fewer than 23 names.
            for (int i = 0; i < shortNames.Length && (baseCode + i) <= 0xE7FF; i++)
            {
                char c = (char)(baseCode + i);
                if (!_glyphToLabel.ContainsKey(c))
                    Map(c, $"{platform}:{shortNames[i]}");
            }
        }

        // =====================================================================
        // Public API
        // =====================================================================

        public static string ToDisplay(string raw)
        {
            // Replaces each Private Use Area char with a label and copies all other chars as they
            // are; null or empty input is returned as given.
            if (string.IsNullOrEmpty(raw)) return raw;

            // This first pass returns the same string instance when no glyph is present, so plain
            // text costs no allocation.
            bool hasGlyphs = false;
            for (int i = 0; i < raw.Length; i++)
            {
                if (raw[i] >= 0xE000 && raw[i] <= 0xF8FF)
                {
                    hasGlyphs = true;
                    break;
                }
            }
            if (!hasGlyphs) return raw;

            // The extra capacity allows for labels being longer than the single chars they
            // replace.
            var sb = new StringBuilder(raw.Length + 32);
            var config = GlyphMappingConfig.Instance;

            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                // Lookup order is the custom config label (appended as given), then the built-in
                // bracketed label, then a "[U+XXXX]" fallback. So U+E010 with no custom entry
                // becomes "[A]", and unmapped U+F000 becomes "[U+F000]".
                if (c >= 0xE000 && c <= 0xF8FF)
                {
                    string custom = config.GetLabel(c);
                    if (custom != null)
                    {
                        sb.Append(custom);
                    }
                    else if (_glyphToLabel.TryGetValue(c, out string label))
                    {
                        sb.Append(label);
                    }
                    else
                    {
                        sb.Append($"[U+{((int)c):X4}]");
                    }
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        public static string ToRaw(string display)
        {
            // Reverses ToDisplay by scanning for bracketed tokens; text without any '[' is
            // returned unchanged.
            if (string.IsNullOrEmpty(display) || !display.Contains('['))
                return display;

            var sb = new StringBuilder(display.Length);
            int i = 0;
            while (i < display.Length)
            {
                if (display[i] == '[')
                {
                    int closeIdx = display.IndexOf(']', i + 1);
                    // A token is only tried when a closing bracket exists and the whole token,
                    // brackets included, is at most 24 chars. Otherwise the '[' is copied
                    // literally and scanning resumes at the next char.
                    if (closeIdx > i && closeIdx - i < 24)
                    {
                        string token = display.Substring(i, closeIdx - i + 1);

                        // The custom config is asked with the brackets stripped, while the
                        // built-in table below is keyed with them. So "[LS Click]" first asks the
                        // config for "LS Click" and then the table for "[LS Click]", which gives
                        // U+E01D.
                        char? customCode = GlyphMappingConfig.Instance.GetCodeForLabel(token.TrimStart('[').TrimEnd(']'));
                        if (customCode.HasValue)
                        {
                            sb.Append(customCode.Value);
                            i = closeIdx + 1;
                            continue;
                        }

                        if (_labelToGlyph.TryGetValue(token, out char code))
                        {
                            sb.Append(code);
                            i = closeIdx + 1;
                            continue;
                        }

                        // The last resort parses the "[U+XXXX]" form that ToDisplay emits for
                        // unmapped codes; values outside U+E000 to U+F8FF stay as literal text.
                        string inner = token.Substring(1, token.Length - 2);
                        if (inner.StartsWith("U+", System.StringComparison.OrdinalIgnoreCase) &&
                            int.TryParse(inner.Substring(2), System.Globalization.NumberStyles.HexNumber,
                                null, out int codeVal) &&
                            codeVal >= 0xE000 && codeVal <= 0xF8FF)
                        {
                            sb.Append((char)codeVal);
                            i = closeIdx + 1;
                            continue;
                        }
                    }
                }
                // Reached for ordinary chars and for any bracket that matched nothing; such a
                // token is then copied char by char.
                sb.Append(display[i]);
                i++;
            }
            return sb.ToString();
        }

        public static bool HasGlyphs(string text)
        {
            // Returns true at the first Private Use Area char; null or empty text gives false.
            if (string.IsNullOrEmpty(text)) return false;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] >= 0xE000 && text[i] <= 0xF8FF) return true;
            }
            return false;
        }

        public static string GetLabel(char c)
        {
            // Uses the same precedence as ToDisplay for one char, but returns null for a char
            // outside the Private Use Area that has no label; DiagnoseString relies on that null.
            string custom = GlyphMappingConfig.Instance.GetLabel(c);
            if (custom != null) return custom;

            if (_glyphToLabel.TryGetValue(c, out string label))
                return label;
            if (c >= 0xE000 && c <= 0xF8FF)
                return $"[U+{((int)c):X4}]";
            return null;
        }

        /// <summary>
        /// Exposes the built-in table itself as a read-only view; custom config labels are not
        /// included.
        /// </summary>
        public static IReadOnlyDictionary<char, string> GetAllMappings() => _glyphToLabel;

        public static int CountGlyphs(string text)
        {
            // Counts with the same U+E000 to U+F8FF range test used everywhere else in this class.
            if (string.IsNullOrEmpty(text)) return 0;
            int count = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] >= 0xE000 && text[i] <= 0xF8FF)
                    count++;
            }
            return count;
        }

        public static string DiagnoseString(string text)
        {
            if (string.IsNullOrEmpty(text)) return "Empty text";

            var sb = new StringBuilder();
            // Each following line gives a zero-padded index and the code, such as "  [004] U+E010
            // -> [A]" for a mapped glyph or "  [000] U+0048 = 'H'" for plain text.
            sb.AppendLine($"Length: {text.Length} chars, Glyphs: {CountGlyphs(text)}");

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                string label = GetLabel(c);
                // A custom config label can cover any char, so it takes precedence over the
                // control and literal cases below.
                if (label != null)
                    sb.AppendLine($"  [{i:D3}] U+{((int)c):X4} -> {label}");
                else if (c < 0x20)
                    sb.AppendLine($"  [{i:D3}] U+{((int)c):X4} (control)");
                else
                    sb.AppendLine($"  [{i:D3}] U+{((int)c):X4} = '{c}'");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Same result as ToDisplay.
        /// </summary>
        public static string ProcessSpecialCharacters(string text) => ToDisplay(text);
    }
}
