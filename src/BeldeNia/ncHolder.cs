/*
 * Plain data: a shape kind that defaults to CYLINDER, an STL file name that starts empty, and a
 * height value.
 */
namespace BeldeNia
{
    public class ncHolder
    {
        public enum HolderType
        {
            CYLINDER,
            STL
        }

        public HolderType Type = HolderType.CYLINDER;
        public string StlFileName = "";
        public double HeightComp;
    }
}
