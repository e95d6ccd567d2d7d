namespace BeldeNia
{
    //revolution profile point: P.X is the radius, P.Y the place along the axis; C is an arc centre
    public class ncProfile
    {
        public enum ProfileType
        {
            LineTo,
            ArcCWTo,
            ArcCCWTo
        }

        public ProfileType Type = ProfileType.LineTo;
        public ncCoord P = new ncCoord();
        public ncCoord C = new ncCoord();
    }
}
