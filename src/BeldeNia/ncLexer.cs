/*
 * Splits a code line into coloured pieces. Each entry pairs a colour with a case-insensitive
 * pattern. GetLineStyleTable joins all the patterns into one alternation with named groups, so at
 * each position the first listed entry that matches wins and pieces never overlap. Entry order
 * therefore matters: comments come first so their contents are not coloured as words.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BeldeNia
{
    //syntax colouring of NC code lines
    public class ncLexer
    {
        public class Entry
        {
            public System.Drawing.Color Color;
            public Regex Pattern;

            public Entry(System.Drawing.Color color, string pattern)
            {
                Color = color;
                Pattern = new Regex(pattern, RegexOptions.IgnoreCase);
            }
        }

        /// <summary>
        /// Allows optional spaces after the letter, an optional sign, and the forms 5, 5. and .5.
        /// </summary>
        private const string Number = @"\s*[-+]?(\d+\.?\d*|\.\d+)";

        public List<Entry> LexerEntries = new List<Entry>
        {
            new Entry(System.Drawing.Color.ForestGreen, @"\([^)]*\)?|;.*"),
            new Entry(System.Drawing.Color.Gray, @"N\d+"),
            new Entry(System.Drawing.Color.Blue, @"G\d+(\.\d+)?"),
            new Entry(System.Drawing.Color.DarkViolet, @"M\d+"),
            new Entry(System.Drawing.Color.DarkRed, "[XYZABCUVWIJKR]" + Number),
            new Entry(System.Drawing.Color.DarkOrange, "[FST]" + Number),
            new Entry(System.Drawing.Color.Teal, @"#\d+|[\[\]]|IF|GOTO|WHILE|DO|END|EQ|NE|GE|LE|GT|LT|AND|OR|ABS|FIX|FUP|ROUND|SQRT|SQR|LOG|EXP|COS|SIN|TAN|ACOS|ASIN|ATAN")
        };

        //rows {start, length, entry index} of the pieces that an entry matches, left to right
        public int[,] GetLineStyleTable(string line)
        {
            // The pattern is rebuilt on every call, so changes to LexerEntries apply to the next
            // line. Example: "G01 X10 (Z5)" gives the rows {0,3,2}, {4,3,4} and {8,4,0}.
            Regex all = new Regex(string.Join("|", LexerEntries.Select((e, i) => "(?<e" + i + ">" + e.Pattern + ")")), RegexOptions.IgnoreCase);
            List<Match> matches = all.Matches(line).Cast<Match>().ToList();
            int[,] table = new int[matches.Count, 3];
            for (int m = 0; m < matches.Count; m++)
            {
                table[m, 0] = matches[m].Index;
                table[m, 1] = matches[m].Length;
                // Only one alternative can match, so the single group that succeeded names the
                // entry.
                table[m, 2] = Enumerable.Range(0, LexerEntries.Count).First(i => matches[m].Groups["e" + i].Success);
            }
            return table;
        }
    }
}
