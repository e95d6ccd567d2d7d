/*
 * Per-axis placement values for a part, kept as public fields so they serialize with it. The
 * defaults are scale 1 on each axis, zero rotation and translation, and no centering.
 */
namespace BeldeNia
{
    //placement of an STL part: scale, rotation (degrees), centering, then translation
    public class ncPartPos
    {
        public enum CenteringType
        {
            None = 0,
            Min,
            Max,
            Center
        }

        public ncCoord Scale = new ncCoord(1, 1, 1);
        public ncCoord Rotation = new ncCoord();
        public ncCoord Translation = new ncCoord();
        public CenteringType CenteringTypeX = CenteringType.None;
        public CenteringType CenteringTypeY = CenteringType.None;
        public CenteringType CenteringTypeZ = CenteringType.None;
    }
}
