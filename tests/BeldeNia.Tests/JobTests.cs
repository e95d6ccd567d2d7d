/*
 * Unit tests that run ncJob over short programs and check the moves it builds. They cover G-code
 * modal words, arcs in three planes, B-style macros, CL data records, time and progress sums, the
 * sample setups, and asynchronous runs that end, are killed or reprocess a range of lines. Helpers
 * build a machine from wizard parameters and process text synchronously. They also round
 * coordinates to six places so float noise does not break exact comparisons.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace BeldeNia.Tests
{
    public class JobTests
    {
        /// <summary>
        /// The defaults give a plain XYZ machine reading light G-code; each test overrides the type
        /// or dialect it needs.
        /// </summary>
        static ncMachine Machine(ncMachine.WizardMachType type = ncMachine.WizardMachType.XYZ, ncMachine.WizardIsoType iso = ncMachine.WizardIsoType.GCODE_LIGHT)
        {
            return new ncMachine(new ncMachine.WizardParams { MachType = type, IsoType = iso });
        }

        /// <summary>
        /// A null machine falls back to the default one, and Process is always called with true
        /// here.
        /// </summary>
        static List<ncMove> Read(string text, ncMachine mach = null)
        {
            ncJob job = new ncJob { Text = text };
            job.Process(mach ?? Machine(), true);
            return job.MoveList;
        }

        static double[] Xyz(ncCoord c)
        {
            return new[] { c.X, c.Y, c.Z }.Select(v => System.Math.Round(v, 6)).ToArray();
        }

        [Fact]
        public void SampleSetupsLoadAsTheComboBoxLoadsThem()
        {
            foreach (string[] setup in MachineTests.Setups)
            {
                List<ncTool> db = MachineTests.ReadXml<List<ncTool>>(MachineTests.Sample("TOOL_DB.xml"));
                ncMachine mach = MachineTests.ReadXml<ncMachine>(MachineTests.Sample(setup[0] + ".xml"));
                ncJob job = new ncJob();
                job.PartList = new List<ncPart> { new ncPart(MachineTests.Sample(setup[2] + ".stl"), System.Drawing.Color.Gray, ncPart.RenderStyle.SOLID) };
                job.Text = string.Join("\r\n", File.ReadLines(MachineTests.Sample(setup[3] + ".nc")));
                bool ended = false;
                job.EndProcessing += (s, e) => ended = true;
                job.Process(mach, true);
                // UpdateToolList runs after Process with the tool database. The tool list is then
                // expected to be tools 1 and 2, with a height compensation of 30 on the first
                // tool's holder.
                job.UpdateToolList(db);

                Assert.True(ended);
                Assert.Equal(12, job.PartList[0].Mesh.Triangles.Count);
                Assert.Equal(12, job.MoveList.Count);
                Assert.Equal(1, job.MoveList.Last().Progress, 9);
                ncMove tilted = job.MoveList.Single(m => m.Line == 7);
                Assert.Equal(setup[4].Length > 0 ? 30 : 0, tilted.A.X);
                Assert.Equal(setup[4].Length > 1 ? 45 : 0, tilted.A.Y);
                Assert.Equal(new[] { 1, 2 }, job.ToolList.Select(t => t.Nb));
                Assert.Equal(30, job.ToolList[0].Holder.HeightComp);
            }
        }

        [Fact]
        public void GCodeModalWordsAndAxes()
        {
            //G0 at the start, then G91, then a block with no axis word
            List<ncMove> moves = Read("X7\nG0 X10 Y10 T4 S900\nG91 G1 X5 Z-1 F100\nX5\nM3 S100\nF200");
            Assert.Equal(new[] { 0, 1, 2, 3 }, moves.Select(m => m.Line));
            Assert.Equal(new[] { 20, 10, -1.0 }, Xyz(moves[3].P));
            Assert.Equal(new[] { 15, 10, -1.0 }, Xyz(moves[3].P0));
            Assert.Equal(new[] { ncMove.MoveType.RAPID, ncMove.MoveType.RAPID, ncMove.MoveType.LINE, ncMove.MoveType.LINE }, moves.Select(m => m.Type));
            Assert.Equal(100, moves[3].F);
            Assert.Equal(4, moves[3].ToolNb);
            Assert.Equal(900, moves[3].S);

            // In diameter mode X50 is expected to become radius 25. The reference shift of 100 in
            // Z adds to Z5, giving 105.
            ncMachine lathe = Machine(ncMachine.WizardMachType.LATHE_XZ_DIAMETER);
            lathe.Definition.ReferenceShift.XYZ.Z = 100;
            Assert.Equal(new[] { 25, 0, 105.0 }, Xyz(Read("G0 X50 Z5 A30", lathe)[0].P));

            ncMachine remapped = Machine();
            // ReMap renames the five axis slots. With B and C in the rotary slots, B10 and C20
            // become the two rotary angles, and A5 is expected to change neither.
            remapped.Definition.ReMap = new[] { "X", "Y", "Z", "B", "C" };
            ncMove rotary = Read("G0 B10 C20 A5", remapped)[0];
            Assert.Equal(new[] { 10, 20, 0.0 }, Xyz(rotary.A));
        }

        [Fact]
        public void GCodeArcsByCentreAndByRadius()
        {
            // G18 selects the ZX plane. G2 from (10,0,0) with I-10 K0 gives centre (0,0,0) and
            // radius 10, and halfway along that quarter arc is (7.071068, 0, 7.071068).
            ncMove zx = Read("G18 G0 X10 Y0 Z0\nG2 X0 Z10 I-10 K0")[1];
            Assert.Equal(ncMove.MoveMode.ZX, zx.Mode);
            Assert.Equal(new[] { 0, 0, 0.0 }, Xyz(zx.C));
            Assert.Equal(10, zx.R, 9);
            double pos = 0.5;
            ncCoord p = null, a = null;
            ncFcts.GetPosFromProgress(zx, ref pos, ref p, ref a);
            Assert.Equal(new[] { 7.071068, 0, 7.071068 }, Xyz(p));

            // In G19, R10 from (0,10,0) to (0,0,10) is expected to take the short arc. Its centre
            // is the origin and its length is a quarter of 2π·10, which is 5π.
            ncMove yz = Read("G19 G0 X0 Y10 Z0\nG3 Y0 Z10 R10")[1];
            Assert.Equal(new[] { 0, 0, 0.0 }, Xyz(yz.C));
            Assert.Equal(System.Math.PI * 5, ncFcts.Length(yz), 6);
            // A negative R is expected to take the long way between the same endpoints: centre
            // (0,10,10), R stored as 10, and three quarters of the circle, 15π.
            ncMove over = Read("G19 G0 X0 Y10 Z0\nG3 Y0 Z10 R-10")[1];
            Assert.Equal(new[] { 0, 10, 10.0 }, Xyz(over.C));
            Assert.Equal(10, over.R);
            Assert.Equal(System.Math.PI * 15, ncFcts.Length(over), 6);
            // In XY, G2 R10 from (10,0) to (0,10) is expected to centre at (10,10), which is the
            // short clockwise arc.
            ncMove cw = Read("G0 X10 Y0\nG2 X0 Y10 R10")[1];
            Assert.Equal(new[] { 10, 10, 0.0 }, Xyz(cw.C));
        }

        [Fact]
        public void MacroBVariablesJumpsAndLoops()
        {
            ncMachine mach = Machine(iso: ncMachine.WizardIsoType.GCODE_BMACROS);
            string text = string.Join("\n",
                "#10 = 1",
                "#1 = 2",
                "#2 = #1 * [3 + 1]",
                "N10 G1 X#2 Y-#1 F[#1*100]",
                "IF [#2 GT 5] GOTO 30",
                "G1 X999",
                "N30 #3 = 0",
                "WHILE [#3 LT 3] DO 1",
                "#3 = #3 + 1",
                "G1 Z-#3",
                "END 1",
                "G1 X0");
            List<ncMove> moves = Read(text, mach);
            Assert.Equal(new[] { 3, 9, 9, 9, 11 }, moves.Select(m => m.Line));
            Assert.Equal(new[] { 8, -2, 0.0 }, Xyz(moves[0].P));
            Assert.Equal(200, moves[0].F);
            Assert.Equal(new[] { -1, -2, -3.0 }, moves.Skip(1).Take(3).Select(m => m.P.Z));
            // Each move carries the variables set so far. They are in numeric order of name (10
            // after 2), not string order.
            Assert.Equal(new[] { "1", "2", "10" }, moves[0].Vars.Select(v => v.Name));
            Assert.Equal(new[] { "1", "2", "3", "10" }, moves[4].Vars.Select(v => v.Name));
            Assert.Equal(new object[] { 2.0, 8.0, 3.0, 1.0 }, moves[4].Vars.Select(v => v.Value));
            //plain G-code reads no macros
            Assert.Empty(Read(text).SelectMany(m => m.Vars));
        }

        [Fact]
        public void ClDataRecords()
        {
            // LOADTL sets tool 3 and SPINDL sets 1200. RAPID makes only the next GOTO a rapid, and
            // FEDRAT sets 250 from the second move on. A CIRCLE record (centre 10,10,0, axis ±Z,
            // radius 10) turns the following GOTO into an arc: CCW for +Z and CW for -Z, each a
            // quarter circle of 5π.
            string text = string.Join("\n", "LOADTL/3", "SPINDL/RPM,1200,CLW", "RAPID", "GOTO/0,0,10", "FEDRAT/MMPM,250", "GOTO/10,0,0,0,0,1",
                "CIRCLE/10,10,0,0,0,1,10", "GOTO/20,10,0", "CIRCLE/10,10,0,0,0,-1,10", "GOTO/10,0,0", "GOTO/10,0,5");
            List<ncMove> moves = Read(text, Machine(iso: ncMachine.WizardIsoType.CL_DATA_FILE));
            Assert.Equal(new[] { ncMove.MoveType.RAPID, ncMove.MoveType.LINE, ncMove.MoveType.ARC_CCW, ncMove.MoveType.ARC_CW, ncMove.MoveType.LINE }, moves.Select(m => m.Type));
            Assert.Equal(new[] { 3, 5, 7, 9, 10 }, moves.Select(m => m.Line));
            Assert.Equal(new[] { 10, 10, 0.0 }, Xyz(moves[2].C));
            Assert.Equal(10, moves[2].R);
            Assert.Equal(System.Math.PI * 5, moves[2].Length, 6);
            Assert.Equal(System.Math.PI * 5, moves[3].Length, 6);
            Assert.All(moves, m => Assert.Equal(3, m.ToolNb));
            Assert.All(moves, m => Assert.Equal(1200, m.S));
            Assert.Equal(new[] { 0, 250, 250, 250, 250.0 }, moves.Select(m => m.F));
        }

        [Fact]
        public void TimesOverRapidsFeedsAndRotaries()
        {
            ncMachine mach = Machine(ncMachine.WizardMachType.XYZA_TABLE);
            // The expected times are 0.01 min for the first 100 and 0.01 for the rapid. The F50
            // move then takes 100/50 = 2 min, and the 90-degree rotary move still runs at F50,
            // taking 90/50 = 1.8 min, which gives a total of 3.82.
            List<ncMove> moves = Read("G1 X100\nG0 X200\nG1 X300 F50\nG1 A90", mach);
            Assert.Equal(new[] { 100, 100, 100, 90.0 }, moves.Select(m => m.Length));
            Assert.Equal(new[] { 0.01, 0.02, 2.02, 3.82 }, moves.Select(m => System.Math.Round(m.ProgressTime, 9)));
            Assert.Equal(0.02 / 3.82, moves[1].Progress, 9);

            // ProcessMoves works on a list that is already built. With only two moves kept, the
            // second one now ends the job at progress 1.
            ncJob job = new ncJob { MoveList = moves.Take(2).ToList() };
            bool ended = false;
            job.EndProcessing += (s, e) => ended = true;
            job.ProcessMoves(mach, true);
            Assert.True(ended);
            Assert.Equal(1, job.MoveList[1].Progress);
        }

        [Fact]
        public void ProcessAsyncEndsKillsAndRefreshesRanges()
        {
            ncMachine mach = Machine(iso: ncMachine.WizardIsoType.GCODE_BMACROS);
            ncJob job = new ncJob();
            // AutoResetEvent clears itself after each successful WaitOne, so every wait below
            // needs a new signal from a later run.
            AutoResetEvent ended = new AutoResetEvent(false), killed = new AutoResetEvent(false);
            job.EndProcessing += (s, e) => ended.Set();
            job.ProcessKilled += (s, e) => killed.Set();

            job.Text = "G0 X1\nX2\nX3\nX4";
            // Passing -1 as both range ends is used here for a full run.
            job.ProcessAsync(mach, true, -1, -1);
            Assert.True(ended.WaitOne(5000));
            List<ncMove> before = job.MoveList;
            Assert.Equal(4, before.Count);

            //only line 2 is replaced, with the lines around it blanked; the others stay and the times are computed again
            job.Text = "\n\nX30\n";
            job.ProcessAsync(mach, true, 2, 2);
            Assert.True(ended.WaitOne(5000));
            Assert.Equal(new[] { 1, 2, 30, 4.0 }, job.MoveList.Select(m => m.P.X));
            Assert.Same(before[3], job.MoveList[3]);
            Assert.Equal(33 / 10000.0, job.MoveList[3].ProgressTime, 9);
            Assert.Equal(1, job.MoveList[3].Progress);

            //an endless loop: KillFileProcessing ends it, keeping the moves made so far
            string endless = "G0 X5\nWHILE [1 EQ 1] DO 1\n#1 = #1 + 1\nEND 1";
            job.Text = endless;
            job.ProcessAsync(mach, true, -1, -1);
            // After a second the endless WHILE is still parsing. Setting State to Killed stops it,
            // and ProcessKilled fires with only the move made before the loop.
            Thread.Sleep(1000);
            Assert.Equal(ncJob.LoadState.Parsing, job.State);
            job.State = ncJob.LoadState.Killed;
            Assert.True(killed.WaitOne(5000));
            Assert.Single(job.MoveList);

            //a second run kills the first and ends with its own moves
            job.ProcessAsync(mach, true, -1, -1);
            job.Text = "G0 X1\nG0 X2";
            job.ProcessAsync(mach, true, -1, -1);
            Assert.True(killed.WaitOne(5000));
            Assert.True(ended.WaitOne(5000));
            Assert.Equal(new[] { 1, 2.0 }, job.MoveList.Select(m => m.P.X));
        }
    }
}
