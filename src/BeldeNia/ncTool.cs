/*
 * Describes one numbered tool: either a plain cylinder or an STL shape, with an optional holder
 * and a height compensation.
 */
namespace BeldeNia
{
    public class ncTool
    {
        public enum ToolType
        {
            CYLINDER,
            STL
        }

        public int Nb;
        public ToolType Type = ToolType.CYLINDER;
        public string StlFileName = "";
        //may be null
        public ncHolder Holder;
        public double HeightComp;
    }
}
