/*
 * Checks STL loading, part placement, revolved profiles and edge extraction. The helpers write
 * ASCII or binary STL files to temporary paths from triangles given as nine floats. Box supplies a
 * unit cube as twelve such triangles, and Flat turns loaded triangles back into that form so whole
 * lists compare directly. Each test writes its own files and loads them through ncPart or
 * MESH.TriMeshFromSTL.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BeldeNia;
using BeldeNia.View;
using Xunit;

namespace BeldeNia.Tests
{
    public class MeshTests
    {
        //triangles as 9 floats: V0, V1, V2
        internal static string WriteAsciiStl(IEnumerable<float[]> triangles)
        {
            StringBuilder sb = new StringBuilder("solid t\n");
            foreach (float[] t in triangles)
            {
                sb.Append("facet normal 0 0 0\nouter loop\n");
                // Invariant culture keeps the decimal point a dot whatever the locale, so the
                // loader reads back the same numbers.
                for (int v = 0; v < 3; v++)
                    sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, "vertex {0} {1} {2}\n", t[3 * v], t[3 * v + 1], t[3 * v + 2]));
                sb.Append("endloop\nendfacet\n");
            }
            sb.Append("endsolid t");
            string path = Path.GetTempFileName();
            File.WriteAllText(path, sb.ToString());
            return path;
        }

        static string WriteBinaryStl(IList<float[]> triangles)
        {
            string path = Path.GetTempFileName();
            using (BinaryWriter bw = new BinaryWriter(File.Create(path)))
            {
                // The binary layout is an 80-byte zero header and a 32-bit triangle count. Each
                // triangle then takes 50 bytes: three normal floats, nine vertex floats and a
                // two-byte attribute.
                bw.Write(new byte[80]);
                bw.Write(triangles.Count);
                foreach (float[] t in triangles)
                {
                    // Normals are written as zero, so the normal check in the load test passes
                    // only if the loader works normals out from the vertices.
                    for (int i = 0; i < 3; i++)
                        bw.Write(0f);
                    foreach (float f in t)
                        bw.Write(f);
                    bw.Write((ushort)0);
                }
            }
            return path;
        }

        static List<float[]> Box()
        {
            float[][] c = { new float[] { 0, 0, 0 }, new float[] { 1, 0, 0 }, new float[] { 1, 1, 0 }, new float[] { 0, 1, 0 },
                            new float[] { 0, 0, 1 }, new float[] { 1, 0, 1 }, new float[] { 1, 1, 1 }, new float[] { 0, 1, 1 } };
            // Each quad lists its corners counterclockwise as seen from outside, so both triangles
            // it yields face outward. The bottom quad 0,3,2,1 runs that way as seen from below.
            int[][] quads = { new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 }, new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 } };
            List<float[]> tris = new List<float[]>();
            foreach (int[] q in quads)
            {
                // Each quad splits along its q[0] to q[2] diagonal into two triangles, giving
                // twelve for the cube.
                tris.Add(c[q[0]].Concat(c[q[1]]).Concat(c[q[2]]).ToArray());
                tris.Add(c[q[0]].Concat(c[q[2]]).Concat(c[q[3]]).ToArray());
            }
            return tris;
        }

        static float[] Flat(MESH.Triangle t)
        {
            return new[] { t.V0.X, t.V0.Y, t.V0.Z, t.V1.X, t.V1.Y, t.V1.Z, t.V2.X, t.V2.Y, t.V2.Z };
        }

        [Fact]
        public void AsciiAndBinaryStlLoadThroughNcPart()
        {
            List<float[]> box = Box();
            string blankLine = WriteAsciiStl(box);
            // The third file is the ASCII box with two blank lines after endsolid, so the loader
            // has to cope with trailing empty lines.
            File.AppendAllText(blankLine, "\n\n");
            foreach (string path in new[] { WriteAsciiStl(box), WriteBinaryStl(box), blankLine })
            {
                ncPart part = new ncPart(path, System.Drawing.Color.Gray, ncPart.RenderStyle.SOLID);
                // All three files must give the same triangles in the same order.
                Assert.Equal(box, part.Mesh.Triangles.Select(Flat));
                // The first triangle, (0,0,0),(0,1,0),(1,1,0), has edges (0,1,0) and (1,1,0),
                // whose cross product is (0,0,-1), so its normal points down.
                Assert.Equal(-1f, part.Mesh.Triangles[0].N.Z, 2);
            }
        }

        [Fact]
        public void MissingFileGivesEmptyMesh()
        {
            // A relative name that is not found from the test run's directory yields an empty mesh
            // rather than an exception.
            Assert.Empty(new ncPart("Head.stl", System.Drawing.Color.Gray, ncPart.RenderStyle.SOLID).Mesh.Triangles);
        }

        [Fact]
        public void PlacementScalesRotatesCentresThenTranslates()
        {
            string path = WriteAsciiStl(new[] { new float[] { 0, 0, 0, 2, 0, 0, 0, 1, 0 } });
            ncPartPos pos = new ncPartPos();
            pos.Scale = new ncCoord(2, 1, 1);
            pos.Rotation = new ncCoord(0, 0, 90);
            pos.CenteringTypeX = ncPartPos.CenteringType.Center;
            pos.CenteringTypeY = ncPartPos.CenteringType.Min;
            pos.Translation = new ncCoord(10, 0, 5);
            float[] placed = Flat(MESH.TriMeshFromSTL(path, pos).Triangles.Single());
            // Scaling X by 2 gives (0,0),(4,0),(0,1). The 90-degree Z rotation these values expect
            // maps (x,y) to (y,-x), giving (0,0),(0,-4),(1,0). Centering X on its range 0..1
            // shifts by -0.5, and moving the Y minimum of -4 to 0 shifts by 4. Translating by
            // (10,0,5) gives these points.
            float[] expected = { 9.5f, 4, 5, 9.5f, 0, 5, 10.5f, 4, 5 };
            for (int i = 0; i < 9; i++)
                Assert.Equal(expected[i], placed[i], 4);
        }

        [Fact]
        public void RevolvedArcsSweepTheirOwnWay()
        {
            //a quarter arc from radius 1 on the axis origin, CCW up the axis or CW down it, gives a half sphere
            foreach (ncProfile.ProfileType type in new[] { ncProfile.ProfileType.ArcCCWTo, ncProfile.ProfileType.ArcCWTo })
            {
                // side is the sign of the arc's end on the profile's second coordinate, and also
                // the sign every vertex Z is checked against below.
                float side = type == ncProfile.ProfileType.ArcCCWTo ? 1 : -1;
                List<ncProfile> profile = new List<ncProfile> { new ncProfile { P = new ncCoord(1, 0, 0) }, new ncProfile { Type = type, P = new ncCoord(0, side, 0) } };
                MESH.TriMesh mesh = new MESH.TriMesh();
                MESH.Revolve(profile, ref mesh, 2, 0.5f, 0.1f);
                // The small tolerance lets vertices on the cut plane round to slightly below zero.
                Assert.All(mesh.Triangles.SelectMany(t => new[] { t.V0, t.V1, t.V2 }), v => Assert.True(v.Z * side >= -0.0001f));
            }
        }

        [Fact]
        public void EdgesKeepSharpAndBoundaryEdgesOnly()
        {
            MESH.TriMesh box = MESH.TriMeshFromSTL(WriteAsciiStl(Box()), new ncPartPos());
            // A cube has twelve edges. The six face diagonals lie between coplanar triangles and
            // are not kept.
            Assert.Equal(12, box.Edges.Count);
            //no face diagonal: every kept edge runs along one axis
            Assert.All(box.Edges, e => Assert.Equal(1, new[] { e.V0.X != e.V1.X, e.V0.Y != e.V1.Y, e.V0.Z != e.V1.Z }.Count(d => d)));

            // The first two Box triangles form the bottom square alone. Its four sides are
            // boundary edges and are kept, while its diagonal is shared by both triangles and is
            // dropped.
            MESH.TriMesh sheet = MESH.TriMeshFromSTL(WriteAsciiStl(Box().Take(2)), new ncPartPos());
            Assert.Equal(4, sheet.Edges.Count);
            // The dropped diagonal from (0,0) to (1,1) is the only edge here that changes both X
            // and Y.
            Assert.All(sheet.Edges, e => Assert.True(e.V0.X == e.V1.X || e.V0.Y == e.V1.Y));
        }
    }
}
