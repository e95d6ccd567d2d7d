using System;
using System.Collections.Generic;

namespace BeldeNia
{
    public class ncMove
    {
        public enum MoveType
        {
            HOME,
            RAPID,
            LINE,
            ARC_CW,
            ARC_CCW
        }

        //arc plane: G17, G18, G19
        public enum MoveMode
        {
            XY,
            ZX,
            YZ
        }

        //0-based index of the text line the move comes from
        public int Line = -1;
        public MoveType Type = MoveType.HOME;
        public MoveMode Mode = MoveMode.XY;
        public int ToolNb = -1;
        public ncCoord P0;
        public ncCoord P;
        //A.X = ROT1, A.Y = ROT2, degrees
        public ncCoord A0;
        public ncCoord A;
        //arc centre and radius
        public ncCoord C = new ncCoord();
        public double R;
        public double Length;
        public double F;
        public double S;
        //minutes from the start of the program to the end of this move, and its share of the total
        public double ProgressTime;
        public double Progress;
        public List<ncVar> Vars = new List<ncVar>();
        public ncCoord KinCompensation = new ncCoord();
        public Guid MoveGuid = Guid.NewGuid();

        //home move
        public ncMove(ncDefinition definition)
        {
            P0 = definition.HomePosXYZ.Clone();
            P = definition.HomePosXYZ.Clone();
            A0 = definition.HomePosABC.Clone();
            A = definition.HomePosABC.Clone();
        }
    }
}
