using System.Collections.Generic;

namespace BeldeNia
{
    //a mesh handed in by a caller: three vertices a triangle
    public class ncMesh
    {
        public List<ncCoord> Vertices = new List<ncCoord>();
    }
}
