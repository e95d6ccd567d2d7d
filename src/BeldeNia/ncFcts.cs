/*
 * Geometry and timing helpers over moves. For arcs, ToPlane maps points into the plane of the
 * move, the work is done there, and FromPlane maps the result back. Radius and Sweep feed both
 * Length and GetPosFromProgress. TimeIntervalIncrement reads the cumulative ProgressTime values
 * that ncJob.Finish writes, so it only gives meaningful results after times have been computed. No
 * state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BeldeNia
{
    public static class ncFcts
    {
        //point at the fraction pos (clamped to 0..1) of the move
        public static void GetPosFromProgress(ncMove move, ref double pos, ref ncCoord P, ref ncCoord A)
        {
            // The clamped value is written back to the caller through the ref.
            pos = Math.Max(0, Math.Min(1, pos));
            // At pos 1 an arc takes the linear branch, so the end lands exactly on P. Example: XY
            // arc, centre (0,0), start (1,0), end (0,1), CCW: the sweep is π/2, so pos 0.5 gives
            // angle π/4 and P of about (0.707, 0.707). The coordinate along the arc axis is
            // interpolated linearly, which gives helices.
            if (IsArc(move) && pos < 1)
            {
                double[] s = ToPlane(move.P0, move.Mode);
                double[] e = ToPlane(move.P, move.Mode);
                double[] c = ToPlane(move.C, move.Mode);
                double r = Radius(move);
                double a = Math.Atan2(s[1] - c[1], s[0] - c[0]) + pos * Sweep(move);
                P = FromPlane(c[0] + r * Math.Cos(a), c[1] + r * Math.Sin(a), s[2] * (1 - pos) + e[2] * pos, move.Mode);
            }
            else
                P = Lerp(move.P0, move.P, pos);
            // Rotary values are interpolated linearly for every move type, arcs included.
            A = Lerp(move.A0, move.A, pos);
        }

        //moves (id, pos) on by dt minutes of program time; past the end id is -1
        public static void TimeIntervalIncrement(List<ncMove> moves, double dt, ref int id, ref double pos)
        {
            if (id < 0 || id >= moves.Count)
            {
                id = -1;
                return;
            }
            // t is absolute program time, and the loop needs ProgressTime to rise with the index.
            // Example: with ProgressTime 1 and 3, id 0, pos 0.5 and dt 1, t = 0.5 + 1 = 1.5. id
            // then moves to 1, and pos becomes (1.5 - 1) / 2 = 0.25.
            double t = Start(moves, id) + pos * (moves[id].ProgressTime - Start(moves, id)) + dt;
            while (id < moves.Count && moves[id].ProgressTime < t)
                id++;
            if (id >= moves.Count)
            {
                id = -1;
                pos = 1;
                return;
            }
            double duration = moves[id].ProgressTime - Start(moves, id);
            // A move with no duration is reported as finished.
            pos = duration > 0 ? (t - Start(moves, id)) / duration : 1;
        }

        //first move ending within tol of P on every axis
        public static ncMove GetMoveFromPos(List<ncMove> moves, ncKin kin, double tol, ncCoord P)
        {
            return moves.FirstOrDefault(m => Near(m.P, P, tol));
        }

        public static ncMove GetMoveFromPos(List<ncMove> moves, ncKin kin, double tol, ncCoord P, ncCoord A)
        {
            // Only the X and Y fields of A, the first two rotaries, are compared.
            return moves.FirstOrDefault(m => Near(m.P, P, tol) && Math.Abs(m.A.X - A.X) <= tol && Math.Abs(m.A.Y - A.Y) <= tol);
        }

        //path length; rotary travel in degrees for a move with no linear travel
        internal static double Length(ncMove move)
        {
            double length;
            if (IsArc(move))
            {
                double[] s = ToPlane(move.P0, move.Mode);
                double[] e = ToPlane(move.P, move.Mode);
                double arc = Radius(move) * Sweep(move);
                length = Math.Sqrt(arc * arc + (e[2] - s[2]) * (e[2] - s[2]));
            }
            else
                length = Distance(move.P0, move.P);
            // Example: a quarter arc of radius 10 that drops 5 along its axis has an arc of 15.71
            // and a length of sqrt(246.7 + 25), about 16.48. When linear travel is below 1e-9, the
            // rotary distance is used instead, so pure rotary moves still get a length.
            return length > 1e-9 ? length : Distance(move.A0, move.A);
        }

        //distance in the arc plane from the centre to the start
        internal static double Radius(ncMove move)
        {
            double[] s = ToPlane(move.P0, move.Mode);
            double[] c = ToPlane(move.C, move.Mode);
            // The radius is measured from the start point rather than read from move.R.
            return Math.Sqrt((s[0] - c[0]) * (s[0] - c[0]) + (s[1] - c[1]) * (s[1] - c[1]));
        }

        //signed sweep in radians, CCW positive; an arc back to its start is a full turn
        internal static double Sweep(ncMove move)
        {
            double[] s = ToPlane(move.P0, move.Mode);
            double[] e = ToPlane(move.P, move.Mode);
            double[] c = ToPlane(move.C, move.Mode);
            // The raw difference lies between -2π and 2π, and the steps below force its sign to
            // match the direction. Example: CW from angle 0 to π/2 gives π/2, which becomes -3π/2.
            // A start equal to the end gives 0, which becomes ±2π.
            double sweep = Math.Atan2(e[1] - c[1], e[0] - c[0]) - Math.Atan2(s[1] - c[1], s[0] - c[0]);
            if (move.Type == ncMove.MoveType.ARC_CCW && sweep <= 1e-9)
                sweep += 2 * Math.PI;
            else if (move.Type == ncMove.MoveType.ARC_CW && sweep >= -1e-9)
                sweep -= 2 * Math.PI;
            return sweep;
        }

        //(u, v) in the arc plane, w along its axis; each triple is right-handed
        internal static double[] ToPlane(ncCoord p, ncMove.MoveMode mode)
        {
            // The ZX and YZ planes are rotated so that arc code can treat every plane as XY.
            // FromPlane is the exact inverse.
            if (mode == ncMove.MoveMode.ZX)
                return new[] { p.Z, p.X, p.Y };
            if (mode == ncMove.MoveMode.YZ)
                return new[] { p.Y, p.Z, p.X };
            return new[] { p.X, p.Y, p.Z };
        }

        internal static ncCoord FromPlane(double u, double v, double w, ncMove.MoveMode mode)
        {
            if (mode == ncMove.MoveMode.ZX)
                return new ncCoord(v, w, u);
            if (mode == ncMove.MoveMode.YZ)
                return new ncCoord(w, u, v);
            return new ncCoord(u, v, w);
        }

        private static bool IsArc(ncMove move)
        {
            return move.Type == ncMove.MoveType.ARC_CW || move.Type == ncMove.MoveType.ARC_CCW;
        }

        private static double Start(List<ncMove> moves, int id)
        {
            // A move starts when the one before it ends, and the first move starts at 0.
            return id == 0 ? 0 : moves[id - 1].ProgressTime;
        }

        private static ncCoord Lerp(ncCoord a, ncCoord b, double pos)
        {
            return new ncCoord(a.X * (1 - pos) + b.X * pos, a.Y * (1 - pos) + b.Y * pos, a.Z * (1 - pos) + b.Z * pos);
        }

        private static double Distance(ncCoord a, ncCoord b)
        {
            return Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y) + (b.Z - a.Z) * (b.Z - a.Z));
        }

        private static bool Near(ncCoord a, ncCoord b, double tol)
        {
            return Math.Abs(a.X - b.X) <= tol && Math.Abs(a.Y - b.Y) <= tol && Math.Abs(a.Z - b.Z) <= tol;
        }
    }
}
