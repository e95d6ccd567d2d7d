/*
 * Holds a part drawn beside the toolpath. The STL file name and placement go to XML, while colour,
 * style and mesh are skipped there and are filled only by the second constructor.
 */
using System.Xml.Serialization;
using BeldeNia.View;

namespace BeldeNia
{
    public class ncPart
    {
        public enum RenderStyle
        {
            SOLID
        }

        public string StlFileName = "";
        public ncPartPos Pos = new ncPartPos();

        [XmlIgnore]
        internal System.Drawing.Color Color;
        [XmlIgnore]
        internal RenderStyle Style;
        [XmlIgnore]
        internal MESH.TriMesh Mesh = new MESH.TriMesh();

        //for XML
        public ncPart()
        {
        }

        public ncPart(string stlFileName, System.Drawing.Color color, RenderStyle style)
        {
            StlFileName = stlFileName;
            Color = color;
            Style = style;
            // Pos still holds its defaults here: scale 1, with no rotation, translation or
            // centering.
            Mesh = MESH.TriMeshFromSTL(stlFileName, Pos);
        }
    }
}
