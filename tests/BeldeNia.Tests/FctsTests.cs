/*
 * Unit tests for three ncFcts helpers: the point reached at a fraction of a move, the move reached
 * after a time step, and the move found at a given position. Moves come from a small factory that
 * sets only the type, the endpoints, the rotary angles and the end time.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace BeldeNia.Tests
{
    public class FctsTests
    {
        /// <summary>
        /// A.Y is always half of A.X, so one number checks both rotary angles. The initializer
        /// replaces the home P0 and P that the constructor sets.
        /// </summary>
        static ncMove Move(ncMove.MoveType type, ncCoord p0, ncCoord p, double a, double progressTime = 0)
        {
            return new ncMove(new ncDefinition()) { Type = type, P0 = p0, P = p, A = new ncCoord(a, a / 2, 0), ProgressTime = progressTime };
        }

        [Fact]
        public void PositionAlongLinesAndArcsIsClamped()
        {
            ncMove line = Move(ncMove.MoveType.LINE, new ncCoord(), new ncCoord(10, 20, 30), 90);
            double pos = 0.5;
            ncCoord p = new ncCoord(), a = new ncCoord();
            // Halfway along a line from the origin to (10,20,30), the expected point is (5,10,15).
            // The expected angles are 45 and 22.5, which are half of 90 and 45.
            ncFcts.GetPosFromProgress(line, ref pos, ref p, ref a);
            Assert.Equal(new[] { 5, 10, 15.0 }, new[] { p.X, p.Y, p.Z });
            Assert.Equal(new[] { 45, 22.5 }, new[] { a.X, a.Y });

            // A fraction past either end is expected to be clamped, both in pos itself and in the
            // returned point.
            pos = 1.5;
            ncFcts.GetPosFromProgress(line, ref pos, ref p, ref a);
            Assert.Equal(1, pos);
            Assert.Equal(new[] { 10, 20, 30.0 }, new[] { p.X, p.Y, p.Z });
            pos = -1;
            ncFcts.GetPosFromProgress(line, ref pos, ref p, ref a);
            Assert.Equal(new[] { 0, 0, 0.0 }, new[] { p.X, p.Y, p.Z });

            //CCW quarter helix about the origin
            ncMove arc = Move(ncMove.MoveType.ARC_CCW, new ncCoord(10, 0, 0), new ncCoord(0, 10, -4), 0);
            // C is left at its default, taken as the origin. Halfway through a CCW quarter turn
            // from (10,0) lands at 45 degrees, 10·cos45 = 7.071068, with Z halfway to -4.
            pos = 0.5;
            ncFcts.GetPosFromProgress(arc, ref pos, ref p, ref a);
            Assert.Equal(new[] { 7.071068, 7.071068, -2 }, new[] { p.X, p.Y, p.Z }.Select(v => System.Math.Round(v, 6)));
            // CW from the same start to the same end runs three quarters of a turn the other way.
            // Its midpoint is therefore at 225 degrees, (-7.071068, -7.071068).
            arc.Type = ncMove.MoveType.ARC_CW;
            ncFcts.GetPosFromProgress(arc, ref pos, ref p, ref a);
            Assert.Equal(new[] { -7.071068, -7.071068, -2 }, new[] { p.X, p.Y, p.Z }.Select(v => System.Math.Round(v, 6)));
        }

        [Fact]
        public void TimeIncrementWithinAcrossAndPastTheEnd()
        {
            // The move end times are 1, 3 and 6 minutes. A step of 0.5 from time 0 stays halfway
            // through move 0. A further 1.5 reaches time 2, halfway through move 1, which runs
            // from 1 to 3. A further 2.5 reaches 4.5, halfway through move 2, which runs from 3 to
            // 6.
            List<ncMove> moves = new[] { 1.0, 3, 6 }.Select(t => Move(ncMove.MoveType.LINE, new ncCoord(), new ncCoord(), 0, t)).ToList();
            int id = 0;
            double pos = 0;
            ncFcts.TimeIntervalIncrement(moves, 0.5, ref id, ref pos);
            Assert.Equal((0, 0.5), (id, pos));
            ncFcts.TimeIntervalIncrement(moves, 1.5, ref id, ref pos);
            Assert.Equal((1, 0.5), (id, pos));
            ncFcts.TimeIntervalIncrement(moves, 2.5, ref id, ref pos);
            Assert.Equal((2, 0.5), (id, pos));
            // A step past the last end time is expected to give id -1.
            ncFcts.TimeIntervalIncrement(moves, 10, ref id, ref pos);
            Assert.Equal(-1, id);
        }

        [Fact]
        public void MoveFromPositionWithThreeAndFiveCoordinates()
        {
            List<ncMove> moves = new List<ncMove>
            {
                Move(ncMove.MoveType.LINE, new ncCoord(), new ncCoord(1, 2, 3), 0),
                Move(ncMove.MoveType.LINE, new ncCoord(), new ncCoord(1, 2, 3), 40)
            };
            // A match must lie within 0.001: 3.0005 is close enough and 3.01 is not. Of two moves
            // ending at the same point, the first is expected when no angles are given.
            Assert.Same(moves[0], ncFcts.GetMoveFromPos(moves, null, 0.001, new ncCoord(1, 2, 3.0005)));
            Assert.Null(ncFcts.GetMoveFromPos(moves, null, 0.001, new ncCoord(1, 2, 3.01)));
            // When angles are passed as well, only the move whose A is (40,20) matches; (40,0)
            // matches neither.
            Assert.Same(moves[1], ncFcts.GetMoveFromPos(moves, null, 0.001, new ncCoord(1, 2, 3), new ncCoord(40, 20, 0)));
            Assert.Null(ncFcts.GetMoveFromPos(moves, null, 0.001, new ncCoord(1, 2, 3), new ncCoord(40, 0, 0)));
        }
    }
}
