/*
 * Turns the program text into the move list, then fills in lengths and timings. Process runs on
 * the calling thread, ProcessAsync runs on a task, and ProcessMoves skips parsing for a list set
 * directly. Run picks the CL or G-code reader by IsoType, and Finish computes cumulative times.
 * Each path ends by raising EndProcessing, or ProcessKilled when State was set to Killed. State is
 * volatile because the readers and Finish check it while another thread may set it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BeldeNia
{
    //code interpreter: program text to moves
    public class ncJob
    {
        public enum LoadState
        {
            Done,
            Parsing,
            Computing,
            Killed
        }

        public string Text = "";
        public string FileName = "";
        public List<ncMove> MoveList = new List<ncMove>();
        public List<ncPart> PartList = new List<ncPart>();
        public List<ncTool> ToolList = new List<ncTool>();

        private volatile LoadState state = LoadState.Done;
        public LoadState State
        {
            get { return state; }
            set { state = value; }
        }

        public event EventHandler EndProcessing;
        public event EventHandler ProcessKilled;

        private Task Worker = Task.FromResult(0);

        public void Process(ncMachine mach, bool computeTimes)
        {
            State = LoadState.Parsing;
            Run(mach, computeTimes, Text, MoveList, -1, -1);
        }

        //on a worker thread; with a line range, only the moves of those lines are replaced
        public void ProcessAsync(ncMachine mach, bool computeTimes, int startLine, int endLine)
        {
            // A running parse is stopped by setting Killed, which the readers check, and is waited
            // for, so two runs never overlap.
            if (!Worker.IsCompleted)
            {
                State = LoadState.Killed;
                Worker.Wait();
            }
            // Text and the MoveList reference are read now, so assigning new ones afterwards does
            // not change this run.
            string text = Text;
            List<ncMove> previous = MoveList;
            State = LoadState.Parsing;
            Worker = Task.Run(() => Run(mach, computeTimes, text, previous, startLine, endLine));
        }

        //MoveList handed in
        public void ProcessMoves(ncMachine mach, bool computeTimes)
        {
            State = LoadState.Computing;
            Finish(mach, computeTimes);
        }

        //one tool a tool number the moves use, in order of first use
        public void UpdateToolList(List<ncTool> db)
        {
            // Tool -1, the readers' value before any tool is set, is skipped. A number missing
            // from db gets a new tool with only Nb set.
            ToolList = MoveList.Select(m => m.ToolNb).Where(nb => nb >= 0).Distinct()
                .Select(nb => db.Find(t => t.Nb == nb) ?? new ncTool { Nb = nb }).ToList();
        }

        private void Run(ncMachine mach, bool computeTimes, string text, List<ncMove> previous, int startLine, int endLine)
        {
            List<ncMove> moves = mach.Definition.IsoType == ncMachine.WizardIsoType.CL_DATA_FILE
                ? new ncClReader(mach.Definition, this).Read(text)
                : new ncGCodeReader(mach.Definition, this).Read(text);
            if (startLine >= 0 && endLine >= 0)
            {
                moves = previous.Where(m => m.Line < startLine)
                    .Concat(moves.Where(m => m.Line >= startLine && m.Line <= endLine))
                    .Concat(previous.Where(m => m.Line > endLine)).ToList();
            }
            // MoveList is replaced before the kill check, so a killed run still leaves its partial
            // list in place.
            MoveList = moves;
            if (State == LoadState.Killed)
            {
                ProcessKilled?.Invoke(this, EventArgs.Empty);
                return;
            }
            State = LoadState.Computing;
            Finish(mach, computeTimes);
        }

        private void Finish(ncMachine mach, bool computeTimes)
        {
            if (computeTimes)
            {
                double time = 0;
                foreach (ncMove move in MoveList)
                {
                    if (State == LoadState.Killed)
                        break;
                    move.Length = ncFcts.Length(move);
                    // Moves with no feed are timed at RapidFeed, which also keeps a zero feed out
                    // of the division.
                    bool rapid = move.Type == ncMove.MoveType.RAPID || move.F <= 0;
                    // Example: 100 units at F500 adds 0.2, and a 100-unit rapid at the default
                    // 10000 adds 0.01. ProgressTime is cumulative, which TimeIntervalIncrement
                    // relies on.
                    time += move.Length / (rapid ? mach.Definition.RapidFeed : move.F);
                    move.ProgressTime = time;
                }
                foreach (ncMove move in MoveList)
                    move.Progress = time > 0 ? move.ProgressTime / time : 0;
            }
            if (State == LoadState.Killed)
            {
                ProcessKilled?.Invoke(this, EventArgs.Empty);
                return;
            }
            State = LoadState.Done;
            EndProcessing?.Invoke(this, EventArgs.Empty);
        }
    }
}
