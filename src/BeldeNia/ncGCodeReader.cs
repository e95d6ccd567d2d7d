/*
 * Turns G-code text into moves. Read first strips comments, upper-cases every line and records
 * each leading N number as a jump label. It then walks the lines, keeping motion, plane, absolute
 * or incremental mode, feed, spindle and tool from block to block. A block yields a move when it
 * names an axis, or when it carries I, J, K or R under G2 or G3. In macro mode each line is first
 * offered to Statement, which handles assignments and jumps through the shared Vars and Labels.
 * Words and Statement both reach Eval, which substitutes variables and passes the text to the
 * solver.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace BeldeNia
{
    //G-code reader (GCODE_LIGHT, GCODE_EXTENDED, TCP); GCODE_BMACROS adds macro B
    internal class ncGCodeReader
    {
        private readonly ncDefinition Def;
        private readonly ncJob Job;
        private readonly bool Macro;
        private readonly string[] Letters;
        private readonly MATH Solver = new MATH(Math.PI / 180);
        private readonly SortedDictionary<int, double> Vars = new SortedDictionary<int, double>();
        //block number to line
        private readonly Dictionary<int, int> Labels = new Dictionary<int, int>();
        private string[] Blocks;

        internal ncGCodeReader(ncDefinition def, ncJob job)
        {
            Def = def;
            Job = job;
            Macro = def.IsoType == ncMachine.WizardIsoType.GCODE_BMACROS;
            Letters = def.AxisLetters();
        }

        internal static string[] Lines(string text)
        {
            return text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
        }

        internal List<ncMove> Read(string text)
        {
            //comments and block numbers dropped
            Blocks = Lines(text).Select(l => Regex.Replace(l, @"\([^)]*\)?|;.*", "").Trim().ToUpperInvariant()).ToArray();
            for (int l = 0; l < Blocks.Length; l++)
            {
                // Example: "N10 G1 X5" stores label 10 for this line and leaves "G1 X5". If a
                // number repeats, its label points to the last line that uses it.
                Match n = Regex.Match(Blocks[l], @"^N\s*(\d+)\s*");
                if (n.Success)
                {
                    Labels[int.Parse(n.Groups[1].Value)] = l;
                    Blocks[l] = Blocks[l].Substring(n.Length);
                }
            }

            List<ncMove> moves = new List<ncMove>();
            ncCoord p = Def.HomePosXYZ.Clone();
            ncCoord a = Def.HomePosABC.Clone();
            ncCoord shift = Def.ReferenceShift.XYZ;
            //G0 at the start, as on a control at power-on
            int motion = 0;
            ncMove.MoveMode plane = ncMove.MoveMode.XY;
            bool incremental = false;
            double f = 0, s = 0;
            int tool = -1;
            int line = 0;
            while (line < Blocks.Length && Job.State != ncJob.LoadState.Killed)
            {
                if (Macro)
                {
                    // A block handled as a macro statement is never scanned for motion words.
                    int next = Statement(line);
                    if (next >= 0)
                    {
                        line = next;
                        continue;
                    }
                }

                List<KeyValuePair<char, double>> words = Words(Blocks[line]);
                foreach (KeyValuePair<char, double> w in words)
                {
                    // Only whole values from G0 to G3 set motion, and a later word in a block
                    // overrides an earlier one. G17, G18 and G19 become MoveMode values 0, 1 and
                    // 2.
                    if (w.Key == 'G' && w.Value >= 0 && w.Value <= 3 && w.Value == Math.Floor(w.Value))
                        motion = (int)w.Value;
                    else if (w.Key == 'G' && (w.Value == 17 || w.Value == 18 || w.Value == 19))
                        plane = (ncMove.MoveMode)(w.Value - 17);
                    else if (w.Key == 'G' && (w.Value == 90 || w.Value == 91))
                        incremental = w.Value == 91;
                    else if (w.Key == 'F')
                        f = w.Value;
                    else if (w.Key == 'S')
                        s = w.Value;
                    else if (w.Key == 'T')
                        tool = (int)w.Value;
                }

                // The copies start from the current position, so axes not named in the block keep
                // their values.
                ncCoord np = p.Clone();
                ncCoord na = a.Clone();
                ncCoord offset = new ncCoord();
                double? r = null;
                bool axis = false, arc = false;
                foreach (KeyValuePair<char, double> w in words)
                {
                    // Axis letters are checked before I, J, K and R, so a letter remapped onto one
                    // of those is read as an axis.
                    int index = Array.IndexOf(Letters, w.Key.ToString());
                    double v = w.Value;
                    // On diameter lathes only the first axis word is halved, before the shift or
                    // increment is applied: X40 moves to a radius of 20 plus the X shift.
                    if (index == 0 && Def.MachType == ncMachine.WizardMachType.LATHE_XZ_DIAMETER)
                        v /= 2;
                    axis |= index >= 0;
                    // Absolute linear values get the reference shift, but incremental values and
                    // rotaries do not.
                    if (index == 0)
                        np.X = incremental ? np.X + v : v + shift.X;
                    else if (index == 1)
                        np.Y = incremental ? np.Y + v : v + shift.Y;
                    else if (index == 2)
                        np.Z = incremental ? np.Z + v : v + shift.Z;
                    else if (index == 3)
                        na.X = incremental ? na.X + v : v;
                    else if (index == 4)
                        na.Y = incremental ? na.Y + v : v;
                    else if ("IJKR".IndexOf(w.Key) >= 0)
                    {
                        arc = true;
                        if (w.Key == 'I')
                            offset.X = v;
                        else if (w.Key == 'J')
                            offset.Y = v;
                        else if (w.Key == 'K')
                            offset.Z = v;
                        else
                            r = v;
                    }
                }

                // An arc block with no axis word, such as G2 I10, gives an arc back to the current
                // point, which Sweep treats as a full turn. G0 or G1 with no axis word gives no
                // move.
                if (axis || (motion >= 2 && arc))
                {
                    // The cast maps motion 0 to 3 onto MoveType values 1 to 4. P0 is the same
                    // object as the previous move's P. np is a fresh clone, so later blocks never
                    // alter it.
                    ncMove move = new ncMove(Def) { Line = line, Type = (ncMove.MoveType)(motion + 1), Mode = plane, ToolNb = tool, P0 = p, P = np, A0 = a, A = na, F = f, S = s };
                    if (motion >= 2)
                        SetArc(move, offset, r);
                    if (Macro)
                        move.Vars = Vars.Select(kv => new ncVar { Name = kv.Key.ToString(), Value = kv.Value }).ToList();
                    moves.Add(move);
                }
                // The position advances only on axis words; for an arc-only block np equals p
                // anyway.
                if (axis)
                {
                    p = np;
                    a = na;
                }
                line++;
            }
            return moves;
        }

        //centre from the I J K offsets, or from the radius (negative: the arc over 180 degrees)
        private static void SetArc(ncMove move, ncCoord offset, double? r)
        {
            if (r == null)
            {
                // I, J and K are offsets from the start on all three axes, whatever the plane. The
                // radius is then recomputed within the plane.
                move.C = new ncCoord(move.P0.X + offset.X, move.P0.Y + offset.Y, move.P0.Z + offset.Z);
                move.R = ncFcts.Radius(move);
                return;
            }
            double[] s = ncFcts.ToPlane(move.P0, move.Mode);
            double[] e = ncFcts.ToPlane(move.P, move.Mode);
            double du = e[0] - s[0], dv = e[1] - s[1];
            double d = Math.Max(Math.Sqrt(du * du + dv * dv), 1e-12);
            // h is the distance from the chord midpoint to the centre. It is 0 when the radius is
            // shorter than half the chord, which puts the centre at the midpoint. The 1e-12 floor
            // on d avoids dividing by zero when start equals end.
            double h = Math.Sqrt(Math.Max(0, r.Value * r.Value - d * d / 4));
            //centre left of the chord for a CCW arc under 180 degrees
            double side = (move.Type == ncMove.MoveType.ARC_CCW ? 1 : -1) * Math.Sign(r.Value) * h / d;
            // The centre sits at the midpoint plus side times (-dv, du), which is the chord turned
            // 90° to the left. Its coordinate along the arc axis is taken from the start. Example:
            // XY, G3 from (0,0) to (10,0) with R7.071 gives d 10, h 5, side 0.5 and centre (5,5),
            // a 90° CCW arc. R-7.071 gives centre (5,-5).
            move.C = ncFcts.FromPlane((s[0] + e[0]) / 2 - side * dv, (s[1] + e[1]) / 2 + side * du, s[2], move.Mode);
            move.R = Math.Abs(r.Value);
        }

        //letter and value of each word
        private List<KeyValuePair<char, double>> Words(string block)
        {
            List<KeyValuePair<char, double>> words = new List<KeyValuePair<char, double>>();
            int i = 0;
            while (i < block.Length)
            {
                // Non-letters are skipped one at a time. A letter then takes optional spaces, a
                // sign, and digits and dots, or in macro mode a bracket group or #n.
                char letter = block[i++];
                if (!char.IsLetter(letter))
                    continue;
                int start = i;
                while (i < block.Length && block[i] == ' ')
                    i++;
                if (i < block.Length && (block[i] == '-' || block[i] == '+'))
                    i++;
                if (Macro && i < block.Length && block[i] == '[')
                {
                    int depth = 0;
                    do
                    {
                        depth += block[i] == '[' ? 1 : block[i] == ']' ? -1 : 0;
                        i++;
                    }
                    while (i < block.Length && depth > 0);
                }
                else if (Macro && i < block.Length && block[i] == '#')
                {
                    i++;
                    while (i < block.Length && char.IsDigit(block[i]))
                        i++;
                }
                else
                {
                    while (i < block.Length && (char.IsDigit(block[i]) || block[i] == '.'))
                        i++;
                }
                // Example: "X -1.5Y2" gives (X, -1.5) and (Y, 2).
                string value = block.Substring(start, i - start).Replace(" ", "");
                if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                    words.Add(new KeyValuePair<char, double>(letter, number));
                else if (Macro && (value.Contains("#") || value.Contains("[")))
                    words.Add(new KeyValuePair<char, double>(letter, Eval(value)));
                else
                    i = start;
            }
            return words;
        }

        //macro statements: the next line to read, or -1 when the block is none
        private int Statement(int line)
        {
            string block = Blocks[line];
            Match m;
            // The right side is evaluated with the current values before the result is stored.
            if ((m = Regex.Match(block, @"^#(\d+)\s*=(.*)$")).Success)
            {
                Vars[int.Parse(m.Groups[1].Value)] = Eval(m.Groups[2].Value);
                return line + 1;
            }
            // The jump is taken only when the condition evaluates to 1; otherwise control falls
            // through to the next line.
            if ((m = Regex.Match(block, @"^IF\s*(\[.*\])\s*GOTO(.+)$")).Success)
                return Holds(m.Groups[1].Value) ? Label(m.Groups[2].Value) : line + 1;
            if ((m = Regex.Match(block, @"^GOTO(.+)$")).Success)
                return Label(m.Groups[1].Value);
            if ((m = Regex.Match(block, @"^WHILE\s*(\[.*\])\s*DO\s*(\d+)$")).Success)
            {
                if (Holds(m.Groups[1].Value))
                    return line + 1;
                // A false WHILE skips past the first matching END after it, or ends reading if
                // there is none.
                int end = Array.FindIndex(Blocks, line + 1, b => Regex.IsMatch(b, @"^END\s*" + m.Groups[2].Value + "$"));
                return end < 0 ? Blocks.Length : end + 1;
            }
            if ((m = Regex.Match(block, @"^END\s*(\d+)$")).Success)
            {
                // END goes back to the nearest WHILE with the same DO number at or above this
                // line, where the condition is tested again. If there is no such WHILE, reading
                // just continues.
                int loop = Array.FindLastIndex(Blocks, line, b => Regex.IsMatch(b, @"^WHILE.*DO\s*" + m.Groups[1].Value + "$"));
                return loop < 0 ? line + 1 : loop;
            }
            // -1 tells Read to treat the block as ordinary words.
            return -1;
        }

        //line of block N n; past the end when there is none
        private int Label(string expression)
        {
            // The value is rounded to a whole label. An unknown label returns the block count,
            // which ends Read.
            return Labels.TryGetValue((int)Math.Round(Eval(expression)), out int line) ? line : Blocks.Length;
        }

        private bool Holds(string condition)
        {
            // Only a value within 1e-9 of 1 counts as true.
            return Math.Abs(Eval(condition) - 1) < 1e-9;
        }

        //each #n replaced by its value (unset: 0), then solved; a malformed expression gives 0
        private double Eval(string expression)
        {
            // Each value is bracketed and printed with up to 15 decimals in invariant culture:
            // with #1 = 3, "#1+2" becomes "[3]+2".
            string solved = Regex.Replace(expression, @"#(\d+)", v =>
                "[" + (Vars.TryGetValue(int.Parse(v.Groups[1].Value), out double value) ? value : 0).ToString("0.###############", CultureInfo.InvariantCulture) + "]");
            try
            {
                return Solver.Solve(solved);
            }
            catch (InvalidOperationException)
            {
                // Only InvalidOperationException from the solver becomes 0; other exceptions reach
                // the caller.
                return 0;
            }
        }
    }
}
