/*
 * Turns CL data text into moves, one per GOTO record that has at least three numbers. Each line is
 * split at its first '/' into a major word and comma fields, and only the numeric fields are kept.
 * RAPID and CIRCLE are held until the next GOTO and then cleared. FEDRAT, SPINDL and LOADTL values
 * stay for all later moves. The position starts at the home position, and each move starts where
 * the previous GOTO ended.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BeldeNia
{
    //CL data reader (CL_DATA_FILE): GOTO, RAPID, FEDRAT, LOADTL, SPINDL, CIRCLE
    internal class ncClReader
    {
        private readonly ncDefinition Def;
        private readonly ncJob Job;

        internal ncClReader(ncDefinition def, ncJob job)
        {
            Def = def;
            Job = job;
        }

        internal List<ncMove> Read(string text)
        {
            string[] lines = ncGCodeReader.Lines(text);
            List<ncMove> moves = new List<ncMove>();
            // Clone keeps the home position of the definition from being changed through this
            // reader. After the first move, each P0 is the very object stored as the previous
            // move's P.
            ncCoord p = Def.HomePosXYZ.Clone();
            ncCoord shift = Def.ReferenceShift.XYZ;
            bool rapid = false;
            double[] circle = null;
            double f = 0, s = 0;
            int tool = -1;
            // The job state is checked once per line, so setting it to Killed from another thread
            // ends reading with the moves built so far.
            for (int line = 0; line < lines.Length && Job.State != ncJob.LoadState.Killed; line++)
            {
                // Example: "goto/10, 20, 5" becomes major word "GOTO" and fields "10, 20, 5". A
                // line with no '/' gives no numbers, which is all RAPID needs.
                string[] record = lines[line].Trim().ToUpperInvariant().Split(new[] { '/' }, 2);
                //numeric fields only; words such as MMPM or CLW are skipped
                double[] nums = record.Length < 2 ? new double[0] : record[1].Split(',')
                    .Select(v => double.TryParse(v.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double n) ? n : double.NaN)
                    .Where(n => !double.IsNaN(n)).ToArray();
                string major = record[0].Trim();
                if (major == "RAPID")
                    rapid = true;
                else if (major == "FEDRAT" && nums.Length > 0)
                    f = nums[0];
                else if (major == "LOADTL" && nums.Length > 0)
                    tool = (int)nums[0];
                else if (major == "SPINDL" && nums.Length > 0)
                    s = nums[0];
                else if (major == "CIRCLE" && nums.Length >= 7)
                    circle = nums;
                else if (major == "GOTO" && nums.Length >= 3)
                {
                    //a tool axis (i, j, k) is not turned into angles
                    ncCoord np = new ncCoord(nums[0] + shift.X, nums[1] + shift.Y, nums[2] + shift.Z);
                    // Example: GOTO/10,20,5 with a reference shift of (0,0,100) gives P
                    // (10,20,105). A pending CIRCLE centre gets the same shift below.
                    ncMove move = new ncMove(Def) { Line = line, Type = rapid ? ncMove.MoveType.RAPID : ncMove.MoveType.LINE, ToolNb = tool, P0 = p, P = np, F = f, S = s };
                    if (circle != null)
                    {
                        // Indices count kept numbers only. The first three give the centre, the
                        // seventh gives the radius, and the sign of the sixth picks the direction
                        // (positive is CCW, anything else is CW).
                        move.Type = circle[5] > 0 ? ncMove.MoveType.ARC_CCW : ncMove.MoveType.ARC_CW;
                        move.C = new ncCoord(circle[0] + shift.X, circle[1] + shift.Y, circle[2] + shift.Z);
                        move.R = circle[6];
                    }
                    moves.Add(move);
                    p = np;
                    // Clearing these here means RAPID and CIRCLE each apply only to the next GOTO.
                    rapid = false;
                    circle = null;
                }
            }
            return moves;
        }
    }
}
