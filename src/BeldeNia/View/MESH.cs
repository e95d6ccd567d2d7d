/*
 * Builds, loads and reshapes triangle meshes for display. It makes surfaces of revolution from
 * ncProfile point lists, reads meshes from binary or ASCII STL files or from embedded resources,
 * and derives outline edges from the triangles. A TriMesh holds two lists, Triangles and Edges,
 * and the transform helpers change the objects in those lists in place rather than returning a new
 * mesh. TriMeshFromSTL runs the steps in a fixed order: read triangles, run ComputeEdges, then
 * Scale, Rotate, centering through the Get min/max helpers, and Translate. Each bound is therefore
 * read after the earlier steps have moved the vertices. Revolve and RevolveFrame sweep a 2D
 * profile around one axis, and ArcSegmentation2D turns arc steps into runs of points.
 */
using KD;
using KdTreeMath;
using OpenTK;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BeldeNia.View
{
    /// <summary>
    /// Groups the nested mesh types with static helpers; MESH has no fields of its own, so all data
    /// travels through the TriMesh passed to each helper.
    /// </summary>
    class MESH
    {
        /// <summary>
        /// Holds a mesh's surface triangles together with its outline segments; every transform
        /// helper updates both lists with the same formulas so the outline stays on the surface.
        /// </summary>
        internal class TriMesh
        {
            /// <summary>
            /// Filled by Revolve or TriMeshFromSTL; Triangle is a class, so changing a corner of
            /// one element changes it for every holder of that object.
            /// </summary>
            internal List<Triangle> Triangles = new List<Triangle>();
            /// <summary>
            /// Outline segments; ComputeEdges and RevolveFrame append here without clearing, so
            /// running either again on the same mesh adds the segments a second time.
            /// </summary>
            internal List<Edge> Edges = new List<Edge>();

            /// <summary>
            /// Chooses which triangle edges to draw: an edge with no other triangle on it (a
            /// boundary), or an edge where the two triangles sharing it meet at a sharp angle.
            /// Edges are matched by their midpoints in a 3D KD-tree, so two edges count as shared
            /// when their midpoints lie within 1e-6 of each other, whichever direction each
            /// triangle lists the ends. Each edge gets the ID 6*t+k, where k=0 is V0-V1, k=1 is
            /// V1-V2 and k=2 is V2-V0.
            /// </summary>
            internal void ComputeEdges()
            {
                // mark triangle edge for drawing
                bool[] edgedraw = new bool[3*Triangles.Count()];
                // Every edge starts as drawable; a match clears both matched entries, so only
                // unmatched edges are still true for the boundary pass at the end. Entry 3*t+k is
                // edge k of triangle t.
                for (int counter = 0; counter < Triangles.Count(); counter++)
                {
                    // edgedraw uses 3*t+k while tree IDs use 6*t+k. The match code turns an ID v
                    // back with (v - v%3)/2 + v%3, because v%3 = k. For v = 26 (triangle 4, edge
                    // 2) that gives (26-2)/2 + 2 = 14 = 3*4+2.
                    edgedraw[3 * counter] = true;
                    edgedraw[3 * counter+1] = true;
                    edgedraw[3 * counter+2] = true;
                }

                // cos of the threshold angle
                float costh = 0.8f;

                // normals of the potential neighbour triangles
                float[,,] N = new float[3, 6 * Triangles.Count(), 2];

                // build a 3D tree (KD-tree library)
                KdTree<float, int> tree = new KdTree<float, int>(3, new FloatMath(), AddDuplicateBehavior.Skip);

                // One pass: each edge is looked up among the edges of earlier triangles and the
                // earlier edges of the same triangle, then added itself, so a shared edge is found
                // when its second owner is visited.
                for (int counter = 0; counter < Triangles.Count(); counter++)
                {
                    // check first edge
                    // midpoint of current edge
                    float V0x = (Triangles[counter].V0[0] + Triangles[counter].V1[0]) / 2;
                    // The midpoint is the lookup key; (a+b)/2 and (b+a)/2 are the same float, so
                    // both owners of an edge produce the same key.
                    float V0y = (Triangles[counter].V0[1] + Triangles[counter].V1[1]) / 2;
                    float V0z = (Triangles[counter].V0[2] + Triangles[counter].V1[2]) / 2;

                    // search if current edge already exists
                    KdTreeNode<float, int>[] nodesV0 = tree.RadialSearch(new float[] { V0x, V0y, V0z }, 0.000001f);

                    // in case it already exists
                    if (nodesV0.Any())
                    {
                        // current edge is not boundary, do not draw
                        edgedraw[3 * counter] = false;

                        // closest stored edge is not boundary either, do not draw
                        edgedraw[(nodesV0[0].Value - nodesV0[0].Value % 3) / 2 + nodesV0[0].Value % 3] = false;

                        // adding neighbour normal
                        N[0, nodesV0[0].Value, 1] = Triangles[counter].N[0];
                        // N keeps, for each stored ID, the first owner's normal in slot 0 and the
                        // matching triangle's normal in slot 1. Its middle size of 6*count covers
                        // the largest ID, 6*(count-1)+2.
                        N[1, nodesV0[0].Value, 1] = Triangles[counter].N[1];
                        N[2, nodesV0[0].Value, 1] = Triangles[counter].N[2];

                        // normals of this and the neighbour triangle
                        Vector3 p0 = new Vector3(0.0f, 0.0f, 0.0f);
                        // p0 is the first owner's normal and p1 the normal of the triangle being
                        // visited now.
                        p0[0] = N[0, nodesV0[0].Value, 0];
                        p0[1] = N[1, nodesV0[0].Value, 0];
                        p0[2] = N[2, nodesV0[0].Value, 0];

                        Vector3 p1 = new Vector3(0.0f, 0.0f, 0.0f);
                        p1[0] = N[0, nodesV0[0].Value, 1];
                        p1[1] = N[1, nodesV0[0].Value, 1];
                        p1[2] = N[2, nodesV0[0].Value, 1];

                        // value of cos between this and the neighbour triangle
                        float costest = Vector3.Dot(p0, p1);
                        // ComputeProperties gives near-unit normals, so dividing by both squared
                        // lengths leaves the dot product about equal to the cosine of the angle
                        // between the two faces.
                        costest /= Vector3.Dot(p0, p0);
                        costest /= Vector3.Dot(p1, p1);

                        // if the angle to the neighbour triangle is sharp, add this edge
                        if (Math.Abs(costest) < costh)
                        {
                            // Reached when |cos| < 0.8, that is, when the normals are between
                            // about 37 and 143 degrees apart. Math.Abs lets faces folded nearly
                            // flat back onto each other, or with opposite winding, count as
                            // smooth. The edge is added here from the current triangle's corners
                            // and not again in the boundary pass, since both of its edgedraw
                            // entries were cleared.
                            Edge edg = new Edge();
                            edg.V0 = Triangles[counter].V0;
                            edg.V1 = Triangles[counter].V1;
                            Edges.Add(edg);
                        }
                    }
                    // in case it does not
                    else
                    {
                        // save normal of the current triangle
                        N[0, 6 * counter + 0, 0] = Triangles[counter].N[0];
                        // No earlier edge matched, so this triangle becomes the first owner and
                        // its normal goes into slot 0 under its own ID, ready for a later match.
                        N[1, 6 * counter + 0, 0] = Triangles[counter].N[1];
                        N[2, 6 * counter + 0, 0] = Triangles[counter].N[2];
                    }

                    // save this edge ID
                    tree.Add(new[] { V0x, V0y, V0z}, 6 * counter + 0);

                    // check second edge
                    // midpoint of current edge
                    float V1x = (Triangles[counter].V1[0] + Triangles[counter].V2[0]) / 2;
                    // The same steps follow for edge V1-V2 with ID 6t+1. The Add just above stores
                    // every edge key, matched or not. With AddDuplicateBehavior.Skip an identical
                    // key already in the tree is not stored twice, so later searches still find
                    // the first owner's ID.
                    float V1y = (Triangles[counter].V1[1] + Triangles[counter].V2[1]) / 2;
                    float V1z = (Triangles[counter].V1[2] + Triangles[counter].V2[2]) / 2;

                    // search if current edge already exists
                    KdTreeNode<float, int>[] nodesV1 = tree.RadialSearch(new float[] { V1x, V1y, V1z }, 0.000001f);

                    // in case it already exists
                    if (nodesV1.Any())
                    {
                        // current edge is not boundary, do not draw
                        edgedraw[3 * counter + 1] = false;

                        // closest stored edge is not boundary either, do not draw
                        edgedraw[(nodesV1[0].Value - nodesV1[0].Value % 3) / 2 + nodesV1[0].Value % 3] = false;

                        // adding neighbour normal
                        N[0, nodesV1[0].Value, 1] = Triangles[counter].N[0];
                        // Only the first node returned is used; a third triangle landing on the
                        // same midpoint overwrites slot 1 and is compared with the first owner
                        // again.
                        N[1, nodesV1[0].Value, 1] = Triangles[counter].N[1];
                        N[2, nodesV1[0].Value, 1] = Triangles[counter].N[2];

                        // normals of this and the neighbour triangle
                        Vector3 p0 = new Vector3(0.0f, 0.0f, 0.0f);
                        p0[0] = N[0, nodesV1[0].Value, 0];
                        p0[1] = N[1, nodesV1[0].Value, 0];
                        p0[2] = N[2, nodesV1[0].Value, 0];

                        Vector3 p1 = new Vector3(0.0f, 0.0f, 0.0f);
                        p1[0] = N[0, nodesV1[0].Value, 1];
                        p1[1] = N[1, nodesV1[0].Value, 1];
                        p1[2] = N[2, nodesV1[0].Value, 1];

                        // value of cos between this and the neighbour triangle
                        float costest = Vector3.Dot(p0, p1);
                        costest /= Vector3.Dot(p0, p0);
                        costest /= Vector3.Dot(p1, p1);

                        // if the angle to the neighbour triangle is sharp, add this edge
                        if (Math.Abs(costest) < costh)
                        {
                            Edge edg = new Edge();
                            edg.V0 = Triangles[counter].V1;
                            edg.V1 = Triangles[counter].V2;
                            Edges.Add(edg);
                        }
                    }
                    // in case it does not
                    else
                    {
                        // save normal of the current triangle
                        N[0, 6 * counter + 1, 0] = Triangles[counter].N[0];
                        N[1, 6 * counter + 1, 0] = Triangles[counter].N[1];
                        N[2, 6 * counter + 1, 0] = Triangles[counter].N[2];
                    }

                    // save this edge ID
                    tree.Add(new[] { V1x, V1y, V1z }, 6 * counter + 1);


                    // check third edge
                    // midpoint of current edge
                    float V2x = (Triangles[counter].V2[0] + Triangles[counter].V0[0]) / 2;
                    // The third edge closes the triangle from V2 back to V0 and uses ID 6t+2.
                    float V2y = (Triangles[counter].V2[1] + Triangles[counter].V0[1]) / 2;
                    float V2z = (Triangles[counter].V2[2] + Triangles[counter].V0[2]) / 2;

                    // search if current edge already exists
                    KdTreeNode<float, int>[] nodesV2 = tree.RadialSearch(new float[] { V2x, V2y, V2z }, 0.000001f);

                    // in case it already exists
                    if (nodesV2.Any())
                    {
                        // current edge is not boundary, do not draw
                        edgedraw[3 * counter + 2] = false;

                        // closest stored edge is not boundary either, do not draw
                        edgedraw[(nodesV2[0].Value - nodesV2[0].Value % 3) / 2 + nodesV2[0].Value % 3] = false;

                        // adding neighbour normal
                        N[0, nodesV2[0].Value, 1] = Triangles[counter].N[0];
                        N[1, nodesV2[0].Value, 1] = Triangles[counter].N[1];
                        N[2, nodesV2[0].Value, 1] = Triangles[counter].N[2];

                        // normals of this and the neighbour triangle
                        Vector3 p0 = new Vector3(0.0f, 0.0f, 0.0f);
                        p0[0] = N[0, nodesV2[0].Value, 0];
                        p0[1] = N[1, nodesV2[0].Value, 0];
                        p0[2] = N[2, nodesV2[0].Value, 0];

                        Vector3 p1 = new Vector3(0.0f, 0.0f, 0.0f);
                        p1[0] = N[0, nodesV2[0].Value, 1];
                        p1[1] = N[1, nodesV2[0].Value, 1];
                        p1[2] = N[2, nodesV2[0].Value, 1];

                        // value of cos between this and the neighbour triangle
                        float costest = Vector3.Dot(p0, p1);
                        costest /= Vector3.Dot(p0, p0);
                        costest /= Vector3.Dot(p1, p1);

                        // if the angle to the neighbour triangle is sharp, add this edge
                        if (Math.Abs(costest) < costh)
                        {
                            Edge edg = new Edge();
                            // Stored with V0 first, the same order the boundary pass uses for this
                            // edge.
                            edg.V0 = Triangles[counter].V0;
                            edg.V1 = Triangles[counter].V2;
                            Edges.Add(edg);
                        }
                    }
                    // in case it does not
                    else
                    {
                        // save normal of the current triangle
                        N[0, 6 * counter + 2, 0] = Triangles[counter].N[0];
                        N[1, 6 * counter + 2, 0] = Triangles[counter].N[1];
                        N[2, 6 * counter + 2, 0] = Triangles[counter].N[2];
                    }

                    // save this edge ID
                    tree.Add(new[] { V2x, V2y, V2z }, 6 * counter + 2);
                }

                // add boundary edges
                for (int counter = 0; counter < Triangles.Count(); counter++)
                {
                    // add edge without neighbour triangle
                    if (edgedraw[3 * counter + 0])
                    {
                        // Second pass: only edges never matched still hold true; each of them
                        // belongs to a single triangle and is added whatever the normals are.
                        Edge edg = new Edge();
                        edg.V0 = Triangles[counter].V0;
                        edg.V1 = Triangles[counter].V1;
                        Edges.Add(edg);
                    }

                    // add edge without neighbour triangle
                    if (edgedraw[3 * counter + 1])
                    {
                        Edge edg = new Edge();
                        edg.V0 = Triangles[counter].V1;
                        edg.V1 = Triangles[counter].V2;
                        Edges.Add(edg);
                    }

                    // add edge without neighbour triangle
                    if (edgedraw[3 * counter + 2])
                    {
                        Edge edg = new Edge();
                        edg.V0 = Triangles[counter].V0;
                        edg.V1 = Triangles[counter].V2;
                        Edges.Add(edg);
                    }
                }
            }
        }

        /// <summary>
        /// One facet with three corners, a normal and an axis-aligned box. OpenTK's Vector3 is a
        /// struct, so Clone gives a separate object with its own copies of every vector.
        /// </summary>
        internal class Triangle
        {
            /// <summary>
            /// Corner order sets the direction of the normal through the cross product in
            /// ComputeProperties.
            /// </summary>
            internal Vector3 V0 = new Vector3(0.0f, 0.0f, 0.0f);
            internal Vector3 V1 = new Vector3(0.0f, 0.0f, 0.0f);
            internal Vector3 V2 = new Vector3(0.0f, 0.0f, 0.0f);
            /// <summary>
            /// Set by ComputeProperties or by the mirror helpers; the STL loaders call
            /// ComputeProperties after reading, so a normal stored in the file is replaced.
            /// </summary>
            internal Vector3 N = new Vector3(0.0f, 0.0f, 0.0f);
            /// <summary>
            /// Min and Max change only in ComputeMinMax; ComputeProperties and the transform
            /// helpers leave them as they were.
            /// </summary>
            internal Vector3 Min = new Vector3(0.0f, 0.0f, 0.0f);
            internal Vector3 Max = new Vector3(0.0f, 0.0f, 0.0f);

            internal Triangle Clone()
            {
                return (Triangle)MemberwiseClone();
            }

            /// <summary>
            /// N is the normalized (V1-V0) x (V2-V0), so corners listed counter-clockwise as seen
            /// from one side give a normal toward that side. For example, V0=(0,0,0), V1=(1,0,0)
            /// and V2=(0,1,0) give N=(0,0,1). NormalizeFast uses an approximate inverse square
            /// root, so |N| is close to 1 but not exactly 1.
            /// </summary>
            internal void ComputeProperties()
            {
                Vector3 u = V1 - V0;
                Vector3 v = V2 - V0;
                N = Vector3.Cross(u, v);
                N.NormalizeFast();
            }

            internal void ComputeMinMax()
            {
                // Per-axis minimum and maximum over the three corners; x values of 3, -1 and 2
                // give Min.X = -1 and Max.X = 3.
                Min[0] = Math.Min(Math.Min(V0[0], V1[0]), V2[0]);
                Min[1] = Math.Min(Math.Min(V0[1], V1[1]), V2[1]);
                Min[2] = Math.Min(Math.Min(V0[2], V1[2]), V2[2]);
                Max[0] = Math.Max(Math.Max(V0[0], V1[0]), V2[0]);
                Max[1] = Math.Max(Math.Max(V0[1], V1[1]), V2[1]);
                Max[2] = Math.Max(Math.Max(V0[2], V1[2]), V2[2]);
            }
        }

        /// <summary>
        /// Builds a surface of revolution. Each profile point's P.X is the radius and P.Y the
        /// position along the axis. Each step from p[i] to p[i+1] is swept through a full turn and
        /// split into quads of two triangles. p[i+1].Type decides the step: LineTo gives one band,
        /// ArcCCWTo and ArcCWTo are cut into points by ArcSegmentation2D with step da2, and other
        /// types add nothing. The Type of p[0] is never read. Triangles are appended to tmesh, and
        /// its Edges are left alone.
        /// </summary>
        internal static void Revolve(List<ncProfile> p, ref TriMesh tmesh, int axis, float da1, float da2)
        {
            // vertexes
            Vector3 p00 = new Vector3(0.0f, 0.0f, 0.0f);
            Vector3 p01 = new Vector3(0.0f, 0.0f, 0.0f);
            Vector3 p10 = new Vector3(0.0f, 0.0f, 0.0f);
            Vector3 p11 = new Vector3(0.0f, 0.0f, 0.0f);

            // number of segments on half a revolution
            int segments = (int)Math.Ceiling(Math.Abs(2 * Math.PI / da1));

            // loop all segments
            for (int current = 0; current < p.Count - 1; current++)
            {
                // if it is a straight linear segment
                if (p[current + 1].Type == ncProfile.ProfileType.LineTo)
                {
                    // segments = ceil(|2*pi/da1|), but the loop runs 2*segments slices of
                    // pi/segments each, so one full turn is covered with a step of about da1/2.
                    // For da1 = 0.1 that is 63 segments and 126 slices of about 0.0499 rad.
                    for (int a = 0; a < 2 * segments; a++)
                    {
                        // p00 and p01 lie on the ring of p[current] at angles a and a+1, and p10
                        // and p11 on the ring of p[current+1] at a+1 and a. All four are built
                        // around the Z axis as (r cos, r sin, height).
                        p00 = new Vector3((float)(p[current + 0].P.X * Math.Cos(a * 2 * Math.PI / segments / 2)), (float)(p[current + 0].P.X * Math.Sin(a * 2 * Math.PI / segments / 2)), (float)(p[current + 0].P.Y));
                        p01 = new Vector3((float)(p[current + 0].P.X * Math.Cos((a + 1) * 2 * Math.PI / segments / 2)), (float)(p[current + 0].P.X * Math.Sin((a + 1) * 2 * Math.PI / segments / 2)), (float)(p[current + 0].P.Y));
                        p10 = new Vector3((float)(p[current + 1].P.X * Math.Cos((a + 1) * 2 * Math.PI / segments / 2)), (float)(p[current + 1].P.X * Math.Sin((a + 1) * 2 * Math.PI / segments / 2)), (float)(p[current + 1].P.Y));
                        p11 = new Vector3((float)(p[current + 1].P.X * Math.Cos((a + 0) * 2 * Math.PI / segments / 2)), (float)(p[current + 1].P.X * Math.Sin((a + 0) * 2 * Math.PI / segments / 2)), (float)(p[current + 1].P.Y));
                        // axis 0 maps (x,y,z) to (z,x,y), which puts the revolution axis on X.
                        // axis 1 maps it to (x,z,y), which puts the axis on Y. Any other value
                        // keeps the axis on Z.
                        if (axis == 0)
                        {
                            p00 = new Vector3(p00[2], p00[0], p00[1]);
                            p01 = new Vector3(p01[2], p01[0], p01[1]);
                            p10 = new Vector3(p10[2], p10[0], p10[1]);
                            p11 = new Vector3(p11[2], p11[0], p11[1]);
                        }
                        if (axis == 1)
                        {
                            p00 = new Vector3(p00[0], p00[2], p00[1]);
                            p01 = new Vector3(p01[0], p01[2], p01[1]);
                            p10 = new Vector3(p10[0], p10[2], p10[1]);
                            p11 = new Vector3(p11[0], p11[2], p11[1]);
                        }
                        // A profile point with radius at most 1e-6 sits on the axis. There p00 and
                        // p01 coincide, so triangle p00-p01-p10 has no area and is skipped. The
                        // next check does the same for p10-p11.
                        if (p[current+0].P.X > 0.000001)
                        {
                            Triangle tri = new Triangle();
                            tri.V0 = p00;
                            tri.V1 = p01;
                            tri.V2 = p10;
                            // ComputeProperties below sets N again from the same corner order, so
                            // N ends up as this normalized cross product.
                            tri.N = Vector3.Cross(p01 - p00, p10 - p00);
                            tri.N.NormalizeFast();
                            tri.ComputeProperties();
                            tmesh.Triangles.Add(tri);
                        }
                        if (p[current+1].P.X > 0.000001)
                        {
                            Triangle tri = new Triangle();
                            tri.V0 = p00;
                            tri.V1 = p10;
                            tri.V2 = p11;
                            tri.N = Vector3.Cross(p10 - p00, p11 - p00);
                            tri.N.NormalizeFast();
                            tri.ComputeProperties();
                            tmesh.Triangles.Add(tri);
                        }
                    }
                }

                // if it is a curved segment
                else if (p[current + 1].Type == ncProfile.ProfileType.ArcCCWTo || p[current + 1].Type == ncProfile.ProfileType.ArcCWTo)
                {
                    // dir is true for ArcCCWTo and false for ArcCWTo; it picks the sweep direction
                    // passed to ArcSegmentation2D.
                    bool dir = true;
                    if (p[current + 1].Type != ncProfile.ProfileType.ArcCCWTo)
                        dir = false;

                    // The arc runs from p[current].P to p[current+1].P around p[current+1].C, with
                    // X still meaning the radius. Each returned row holds the radius in column 0
                    // and the height in column 1.
                    float[,] points = ArcSegmentation2D(new Vector3((float)(p[current + 1].C.X), (float)(p[current + 1].C.Y), 0.0f), new Vector3((float)(p[current + 0].P.X), (float)(p[current + 0].P.Y), 0.0f), new Vector3((float)(p[current + 1].P.X), (float)(p[current + 1].P.Y), 0.0f), dir, da2);

                    // Consecutive arc points form the rings, so a result with k rows gives k-1
                    // bands, each revolved like a line step.
                    for (int a = 0; a < points.GetLength(0) - 1; a++)
                    {
                        for (int b = 0; b < 2 * segments; b++)
                        {
                            p00 = new Vector3((float)(points[a, 0] * Math.Cos(b * 2 * Math.PI / segments / 2)), (float)(points[a, 0] * Math.Sin(b * 2 * Math.PI / segments / 2)), points[a, 1]);
                            p01 = new Vector3((float)(points[a, 0] * Math.Cos((b + 1) * 2 * Math.PI / segments / 2)), (float)(points[a, 0] * Math.Sin((b + 1) * 2 * Math.PI / segments / 2)), points[a, 1]);
                            p10 = new Vector3((float)(points[a + 1, 0] * Math.Cos((b + 1) * 2 * Math.PI / segments / 2)), (float)(points[a + 1, 0] * Math.Sin((b + 1) * 2 * Math.PI / segments / 2)), points[a + 1, 1]);
                            p11 = new Vector3((float)(points[a + 1, 0] * Math.Cos((b + 0) * 2 * Math.PI / segments / 2)), (float)(points[a + 1, 0] * Math.Sin((b + 0) * 2 * Math.PI / segments / 2)), points[a + 1, 1]);
                            if (axis == 0)
                            {
                                p00 = new Vector3(p00[2], p00[0], p00[1]);
                                p01 = new Vector3(p01[2], p01[0], p01[1]);
                                p10 = new Vector3(p10[2], p10[0], p10[1]);
                                p11 = new Vector3(p11[2], p11[0], p11[1]);
                            }

                            if (axis == 1)
                            {
                                p00 = new Vector3(p00[0], p00[2], p00[1]);
                                p01 = new Vector3(p01[0], p01[2], p01[1]);
                                p10 = new Vector3(p10[0], p10[2], p10[1]);
                                p11 = new Vector3(p11[0], p11[2], p11[1]);
                            }

                            // Only the end rows of the arc are tested against the axis. The first
                            // band drops its p00-p01-p10 triangle when the start radius is at most
                            // 1e-6, and the last band drops p00-p10-p11 when the end radius is.
                            // Inner arc points are always meshed.
                            if (p[current + 0].P.X > 0.000001 || a != 0)
                            {
                                Triangle tri = new Triangle();
                                tri.V0 = p00;
                                tri.V1 = p01;
                                tri.V2 = p10;
                                tri.N = Vector3.Cross(p01 - p00, p10 - p00);
                                tri.N.NormalizeFast();
                                tri.ComputeProperties();
                                tmesh.Triangles.Add(tri);
                            }

                            if (p[current + 1].P.X > 0.000001 || a != points.GetLength(0) - 2)
                            {
                                Triangle tri = new Triangle();
                                tri.V0 = p00;
                                tri.V1 = p10;
                                tri.V2 = p11;
                                tri.N = Vector3.Cross(p10 - p00, p11 - p00);
                                tri.N.NormalizeFast();
                                tri.ComputeProperties();
                                tmesh.Triangles.Add(tri);
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Adds circles, not triangles. For each profile point from p[1] on, it splits a full-turn
        /// ring at radius P.X and height P.Y into 2*segments edges, with the same angle step and
        /// axis remap as Revolve. p[0] gets no ring, and the point Type is not read, so arcs are
        /// ringed only at their end points. A point on the axis gives zero-length edges.
        /// </summary>
        internal static void RevolveFrame(List<ncProfile> p, ref TriMesh tmesh, int axis, float da)
        {
            // vertexes
            Vector3 p00 = new Vector3(0.0f, 0.0f, 0.0f);
            Vector3 p01 = new Vector3(0.0f, 0.0f, 0.0f);

            // number of segments on half a revolution
            int segments = (int)Math.Ceiling(Math.Abs(2 * Math.PI / da));

            // create revolved edges
            for (int current = 0; current < p.Count - 1; current++)
            {
                // With 2*segments steps of pi/segments each, the last edge ends at angle 2*pi,
                // back at the ring's first vertex.
                for (int a = 0; a < 2 * segments; a++)
                {
                    // get vertices
                    p00 = new Vector3((float)(p[current + 1].P.X * Math.Cos(a * 2 * Math.PI / segments / 2)), (float)(p[current + 1].P.X * Math.Sin(a * 2 * Math.PI / segments / 2)), (float)(p[current + 1].P.Y));
                    p01 = new Vector3((float)(p[current + 1].P.X * Math.Cos((a + 1) * 2 * Math.PI / segments / 2)), (float)(p[current + 1].P.X * Math.Sin((a + 1) * 2 * Math.PI / segments / 2)), (float)(p[current + 1].P.Y));

                    // transform depending on axis
                    if (axis == 0)
                    {
                        p00 = new Vector3(p00[2], p00[0], p00[1]);
                        p01 = new Vector3(p01[2], p01[0], p01[1]);
                    }
                    if (axis == 1)
                    {
                        p00 = new Vector3(p00[0], p00[2], p00[1]);
                        p01 = new Vector3(p01[0], p01[2], p01[1]);
                    }

                    // add edge
                    Edge edg = new Edge();
                    edg.V0 = p00;
                    edg.V1 = p01;
                    tmesh.Edges.Add(edg);
                }
            }
        }

        /// <summary>
        /// Moves every triangle corner and edge end by (dx,dy,dz). A shift does not change normals;
        /// Min and Max are not updated.
        /// </summary>
        internal static void Translate(ref TriMesh mesh, float dx, float dy, float dz)
        {
            // for all triangles
            foreach (Triangle tri in mesh.Triangles)
            {
                tri.V0 = new Vector3(tri.V0[0] + dx, tri.V0[1] + dy, tri.V0[2] + dz);
                tri.V1 = new Vector3(tri.V1[0] + dx, tri.V1[1] + dy, tri.V1[2] + dz);
                tri.V2 = new Vector3(tri.V2[0] + dx, tri.V2[1] + dy, tri.V2[2] + dz);
            }

            // for all edges
            foreach (Edge edg in mesh.Edges)
            {
                edg.V0 = new Vector3(edg.V0[0] + dx, edg.V0[1] + dy, edg.V0[2] + dz);
                edg.V1 = new Vector3(edg.V1[0] + dx, edg.V1[1] + dy, edg.V1[2] + dz);
            }
        }

        /// <summary>
        /// Angles are in degrees. Each point goes through three passes in a fixed order: about X,
        /// then Y, then Z. Reordering the passes changes the result when more than one angle is
        /// nonzero. With the signs used, rx = 90 takes (0,1,0) to (0,0,-1), ry = 90 takes (1,0,0)
        /// to (0,0,-1), and rz = 90 takes (1,0,0) to (0,-1,0).
        /// </summary>
        internal static void Rotate(ref TriMesh mesh, float rx, float ry, float rz)
        {
            // convert deg to rad
            rx = (float)(rx * Math.PI / 180);
            ry = (float)(ry * Math.PI / 180);
            rz = (float)(rz * Math.PI / 180);

            // for all triangles
            foreach (Triangle tri in mesh.Triangles)
            {
                // The X pass keeps x and mixes y and z; the cosines and sines are computed in
                // double and cast to float for each component.
                tri.V0 = new Vector3(tri.V0[0], (float)(tri.V0[1] * Math.Cos(rx) + tri.V0[2] * Math.Sin(rx)), (float)(-tri.V0[1] * Math.Sin(rx) + tri.V0[2] * Math.Cos(rx)));
                tri.V1 = new Vector3(tri.V1[0], (float)(tri.V1[1] * Math.Cos(rx) + tri.V1[2] * Math.Sin(rx)), (float)(-tri.V1[1] * Math.Sin(rx) + tri.V1[2] * Math.Cos(rx)));
                tri.V2 = new Vector3(tri.V2[0], (float)(tri.V2[1] * Math.Cos(rx) + tri.V2[2] * Math.Sin(rx)), (float)(-tri.V2[1] * Math.Sin(rx) + tri.V2[2] * Math.Cos(rx)));
            }
            foreach (Triangle tri in mesh.Triangles)
            {
                // The Y pass keeps y and mixes x and z.
                tri.V0 = new Vector3(tri.V0[0] * (float)Math.Cos(ry) + tri.V0[2] * (float)Math.Sin(ry), tri.V0[1], -tri.V0[0] * (float)Math.Sin(ry) + tri.V0[2] * (float)Math.Cos(ry));
                tri.V1 = new Vector3(tri.V1[0] * (float)Math.Cos(ry) + tri.V1[2] * (float)Math.Sin(ry), tri.V1[1], -tri.V1[0] * (float)Math.Sin(ry) + tri.V1[2] * (float)Math.Cos(ry));
                tri.V2 = new Vector3(tri.V2[0] * (float)Math.Cos(ry) + tri.V2[2] * (float)Math.Sin(ry), tri.V2[1], -tri.V2[0] * (float)Math.Sin(ry) + tri.V2[2] * (float)Math.Cos(ry));
            }
            foreach (Triangle tri in mesh.Triangles)
            {
                // The Z pass keeps z and mixes x and y.
                tri.V0 = new Vector3(tri.V0[0] * (float)Math.Cos(rz) + tri.V0[1] * (float)Math.Sin(rz), -tri.V0[0] * (float)Math.Sin(rz) + tri.V0[1] * (float)Math.Cos(rz), tri.V0[2]);
                tri.V1 = new Vector3(tri.V1[0] * (float)Math.Cos(rz) + tri.V1[1] * (float)Math.Sin(rz), -tri.V1[0] * (float)Math.Sin(rz) + tri.V1[1] * (float)Math.Cos(rz), tri.V1[2]);
                tri.V2 = new Vector3(tri.V2[0] * (float)Math.Cos(rz) + tri.V2[1] * (float)Math.Sin(rz), -tri.V2[0] * (float)Math.Sin(rz) + tri.V2[1] * (float)Math.Cos(rz), tri.V2[2]);
            }

            // for all edges
            foreach (Edge edg in mesh.Edges)
            {
                // Edges get the same formulas in the same X, Y, Z order, so segments stay on the
                // rotated triangles.
                edg.V0 = new Vector3(edg.V0[0], (float)(edg.V0[1] * Math.Cos(rx) + edg.V0[2] * Math.Sin(rx)), (float)(-edg.V0[1] * Math.Sin(rx) + edg.V0[2] * Math.Cos(rx)));
                edg.V1 = new Vector3(edg.V1[0], (float)(edg.V1[1] * Math.Cos(rx) + edg.V1[2] * Math.Sin(rx)), (float)(-edg.V1[1] * Math.Sin(rx) + edg.V1[2] * Math.Cos(rx)));
            }
            foreach (Edge edg in mesh.Edges)
            {
                edg.V0 = new Vector3(edg.V0[0] * (float)Math.Cos(ry) + edg.V0[2] * (float)Math.Sin(ry), edg.V0[1], -edg.V0[0] * (float)Math.Sin(ry) + edg.V0[2] * (float)Math.Cos(ry));
                edg.V1 = new Vector3(edg.V1[0] * (float)Math.Cos(ry) + edg.V1[2] * (float)Math.Sin(ry), edg.V1[1], -edg.V1[0] * (float)Math.Sin(ry) + edg.V1[2] * (float)Math.Cos(ry));
            }
            foreach (Edge edg in mesh.Edges)
            {
                edg.V0 = new Vector3(edg.V0[0] * (float)Math.Cos(rz) + edg.V0[1] * (float)Math.Sin(rz), -edg.V0[0] * (float)Math.Sin(rz) + edg.V0[1] * (float)Math.Cos(rz), edg.V0[2]);
                edg.V1 = new Vector3(edg.V1[0] * (float)Math.Cos(rz) + edg.V1[1] * (float)Math.Sin(rz), -edg.V1[0] * (float)Math.Sin(rz) + edg.V1[1] * (float)Math.Cos(rz), edg.V1[2]);
            }

            // compute new triangle properties
            foreach (Triangle tri in mesh.Triangles)
            {
                // Normals are rebuilt from the rotated corners, which replaces normals read from a
                // file or set by a mirror helper. Min and Max are not updated.
                tri.ComputeProperties();
            }
        }

        /// <summary>
        /// Multiplies each coordinate by its axis factor for triangles and edges. N is left as it
        /// was; only a later ComputeProperties, such as the one at the end of Rotate, rebuilds it
        /// from the scaled corners.
        /// </summary>
        internal static void Scale(ref TriMesh mesh, float sx, float sy, float sz)
        {
            // for all triangles
            foreach (Triangle tri in mesh.Triangles)
            {
                tri.V0 = new Vector3(tri.V0[0] * sx, tri.V0[1] * sy, tri.V0[2] * sz);
                tri.V1 = new Vector3(tri.V1[0] * sx, tri.V1[1] * sy, tri.V1[2] * sz);
                tri.V2 = new Vector3(tri.V2[0] * sx, tri.V2[1] * sy, tri.V2[2] * sz);
            }

            // for all edges
            foreach (Edge edg in mesh.Edges)
            {
                edg.V0 = new Vector3(edg.V0[0] * sx, edg.V0[1] * sy, edg.V0[2] * sz);
                edg.V1 = new Vector3(edg.V1[0] * sx, edg.V1[1] * sy, edg.V1[2] * sz);
            }
        }

        /// <summary>
        /// Swaps x and z of every corner, normal and edge end, which mirrors the mesh across the
        /// plane x = z. New vectors are built from the clone's old coordinates. A mirror reverses
        /// the corner winding, so the swapped N is the mirror of the old normal, while
        /// ComputeProperties on the new corners would give the opposite direction.
        /// </summary>
        internal static void RefAxisX(ref TriMesh mesh)
        {
            // for all triangles
            foreach (Triangle tri in mesh.Triangles)
            {
                Triangle c = tri.Clone();
                tri.V0 = new Vector3(c.V0[2], c.V0[1], c.V0[0]);
                tri.V1 = new Vector3(c.V1[2], c.V1[1], c.V1[0]);
                tri.V2 = new Vector3(c.V2[2], c.V2[1], c.V2[0]);
                tri.N = new Vector3(c.N[2], c.N[1], c.N[0]);
            }

            // for all edges
            foreach (Edge edg in mesh.Edges)
            {
                Edge c = edg.Clone();
                edg.V0 = new Vector3(c.V0[2], c.V0[1], c.V0[0]);
                edg.V1 = new Vector3(c.V1[2], c.V1[1], c.V1[0]);
            }
        }

        /// <summary>
        /// Swaps y and z, which mirrors across the plane y = z; N is swapped the same way and not
        /// recomputed from the corners.
        /// </summary>
        internal static void RefAxisY(ref TriMesh mesh)
        {
            // for all triangles
            foreach (Triangle tri in mesh.Triangles)
            {
                Triangle c = tri.Clone();
                tri.V0 = new Vector3(c.V0[0], c.V0[2], c.V0[1]);
                tri.V1 = new Vector3(c.V1[0], c.V1[2], c.V1[1]);
                tri.V2 = new Vector3(c.V2[0], c.V2[2], c.V2[1]);
                tri.N = new Vector3(c.N[0], c.N[2], c.N[1]);
            }

            // for all edges
            foreach (Edge edg in mesh.Edges)
            {
                Edge c = edg.Clone();
                edg.V0 = new Vector3(c.V0[0], c.V0[2], c.V0[1]);
                edg.V1 = new Vector3(c.V1[0], c.V1[2], c.V1[1]);
            }
        }

        /// <summary>
        /// Negates z of corners, normals and edge ends, which mirrors the mesh in the XY plane; N
        /// is mirrored directly instead of being recomputed.
        /// </summary>
        internal static void FlipXY(ref TriMesh mesh)
        {
            // for all triangles
            foreach (Triangle tri in mesh.Triangles)
            {
                Triangle c = tri.Clone();
                tri.V0 = new Vector3(c.V0[0], c.V0[1], -c.V0[2]);
                tri.V1 = new Vector3(c.V1[0], c.V1[1], -c.V1[2]);
                tri.V2 = new Vector3(c.V2[0], c.V2[1], -c.V2[2]);
                tri.N = new Vector3(c.N[0], c.N[1], -c.N[2]);
            }

            // for all edges
            foreach (Edge edg in mesh.Edges)
            {
                Edge c = edg.Clone();
                edg.V0 = new Vector3(c.V0[0], c.V0[1], -c.V0[2]);
                edg.V1 = new Vector3(c.V1[0], c.V1[1], -c.V1[2]);
            }
        }

        /// <summary>
        /// Negates y, which mirrors the mesh in the XZ plane; N is mirrored the same way.
        /// </summary>
        internal static void FlipXZ(ref TriMesh mesh)
        {
            // for all triangles
            foreach (Triangle tri in mesh.Triangles)
            {
                Triangle c = tri.Clone();
                tri.V0 = new Vector3(c.V0[0], -c.V0[1], c.V0[2]);
                tri.V1 = new Vector3(c.V1[0], -c.V1[1], c.V1[2]);
                tri.V2 = new Vector3(c.V2[0], -c.V2[1], c.V2[2]);
                tri.N = new Vector3(c.N[0], -c.N[1], c.N[2]);
            }

            // for all edges
            foreach (Edge edg in mesh.Edges)
            {
                Edge c = edg.Clone();
                edg.V0 = new Vector3(c.V0[0], -c.V0[1], c.V0[2]);
                edg.V1 = new Vector3(c.V1[0], -c.V1[1], c.V1[2]);
            }
        }

        /// <summary>
        /// Negates x, which mirrors the mesh in the YZ plane; N is mirrored the same way.
        /// </summary>
        internal static void FlipYZ(ref TriMesh mesh)
        {
            // for all triangles
            foreach (Triangle tri in mesh.Triangles)
            {
                Triangle c = tri.Clone();
                tri.V0 = new Vector3(-c.V0[0], c.V0[1], c.V0[2]);
                tri.V1 = new Vector3(-c.V1[0], c.V1[1], c.V1[2]);
                tri.V2 = new Vector3(-c.V2[0], c.V2[1], c.V2[2]);
                tri.N = new Vector3(-c.N[0], c.N[1], c.N[2]);
            }

            // for all edges
            foreach (Edge edg in mesh.Edges)
            {
                Edge c = edg.Clone();
                edg.V0 = new Vector3(-c.V0[0], c.V0[1], c.V0[2]);
                edg.V1 = new Vector3(-c.V1[0], c.V1[1], c.V1[2]);
            }
        }

        /// <summary>
        /// Smallest x over all triangle corners. The start value is the first triangle's V0.X, so a
        /// mesh lying entirely at positive x is not pulled down to 0. An empty triangle list
        /// returns 0, and Edges are never read.
        /// </summary>
        internal static float GetminX(TriMesh mesh)
        {
            float min = 0;
            if (mesh.Triangles.Any())
                min = mesh.Triangles.First().V0[0];
            foreach (var tri in mesh.Triangles)
            {
                min = Math.Min(min, tri.V0[0]);
                min = Math.Min(min, tri.V1[0]);
                min = Math.Min(min, tri.V2[0]);
            }
            return min;
        }

        /// <summary>
        /// Largest x over all triangle corners, seeded from the first triangle. An empty list
        /// returns 0, and Edges are not read.
        /// </summary>
        internal static float GetmaxX(TriMesh mesh)
        {
            float max = 0;
            if (mesh.Triangles.Any())
                max = mesh.Triangles.First().V0[0];
            foreach (var tri in mesh.Triangles)
            {
                max = Math.Max(max, tri.V0[0]);
                max = Math.Max(max, tri.V1[0]);
                max = Math.Max(max, tri.V2[0]);
            }
            return max;
        }

        /// <summary>
        /// Smallest y over the triangle corners, with the same seeding and empty-list result of 0
        /// as GetminX.
        /// </summary>
        internal static float GetminY(TriMesh mesh)
        {
            float min = 0;
            if (mesh.Triangles.Any())
                min = mesh.Triangles.First().V0[1];
            foreach (var tri in mesh.Triangles)
            {
                min = Math.Min(min, tri.V0[1]);
                min = Math.Min(min, tri.V1[1]);
                min = Math.Min(min, tri.V2[1]);
            }
            return min;
        }

        /// <summary>
        /// Largest y over the triangle corners, with the same seeding and empty-list result of 0 as
        /// GetmaxX.
        /// </summary>
        internal static float GetmaxY(TriMesh mesh)
        {
            float max = 0;
            if (mesh.Triangles.Any())
                max = mesh.Triangles.First().V0[1];
            foreach (var tri in mesh.Triangles)
            {
                max = Math.Max(max, tri.V0[1]);
                max = Math.Max(max, tri.V1[1]);
                max = Math.Max(max, tri.V2[1]);
            }
            return max;
        }

        /// <summary>
        /// Smallest z over the triangle corners, with the same seeding and empty-list result of 0.
        /// </summary>
        internal static float GetminZ(TriMesh mesh)
        {
            float min = 0;
            if (mesh.Triangles.Any())
                min = mesh.Triangles.First().V0[2];
            foreach (var tri in mesh.Triangles)
            {
                min = Math.Min(min, tri.V0[2]);
                min = Math.Min(min, tri.V1[2]);
                min = Math.Min(min, tri.V2[2]);
            }
            return min;
        }

        /// <summary>
        /// Largest z over the triangle corners, with the same seeding and empty-list result of 0.
        /// </summary>
        internal static float GetmaxZ(TriMesh mesh)
        {
            float max = 0;
            if (mesh.Triangles.Any())
                max = mesh.Triangles.First().V0[2];
            foreach (var tri in mesh.Triangles)
            {
                max = Math.Max(max, tri.V0[2]);
                max = Math.Max(max, tri.V1[2]);
                max = Math.Max(max, tri.V2[2]);
            }
            return max;
        }

        /// <summary>
        /// Loads a mesh and places it with pos. It first reads a binary STL from disk if the file
        /// holds control characters, then an embedded binary resource for the listed names, then an
        /// ASCII STL from disk if there are still no triangles. After that it computes edges, but
        /// only for meshes under 100000 triangles. Then it applies scale, rotation, centering and
        /// translation. Scale and rotation run only when their deviations from 1 and 0 sum to more
        /// than 1e-4. Any exception discards what was read and returns an empty TriMesh.
        /// </summary>
        internal static TriMesh TriMeshFromSTL(string stlpath, ncPartPos pos)
        {
            TriMesh part = new TriMesh();

            try
            {
                // Counts the corners read for the current ASCII facet, from 0 to 2.
                int cnt = 0;

                // try load reference part from file
                if (File.Exists(stlpath))
                {
                    // check if file has binary chars
                    if (File.ReadAllText(stlpath).Any(ch => char.IsControl(ch) && ch != '\r' && ch != '\n' && ch != '\t'))
                    {
                        // The file counts as binary because its text holds a control character
                        // other than CR, LF or tab. The whole file was read once as text for this
                        // test.
                        using (BinaryReader br = new BinaryReader(File.OpenRead(stlpath), System.Text.Encoding.ASCII))
                        {
                            // Binary STL begins with an 80-byte header and a 4-byte triangle
                            // count. Both are skipped; the count is not used, and the loop reads
                            // records until the stream ends.
                            br.ReadBytes(80);
                            br.ReadInt32();

                            while (br.BaseStream.Position < br.BaseStream.Length)
                            {
                                // A record cut short makes a read throw; the catch skips that
                                // record, and the loop condition stops once the position reaches
                                // the length.
                                try
                                {
                                    // Each 50-byte record holds a normal, three corners (12
                                    // floats, 48 bytes) and a 2-byte attribute. ComputeProperties
                                    // replaces the stored normal with one from the corner order.
                                    Triangle pt = new Triangle();
                                    pt.N = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                                    pt.V0 = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                                    pt.V1 = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                                    pt.V2 = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                                    pt.ComputeProperties();
                                    br.ReadUInt16();
                                    part.Triangles.Add(pt);
                                }
                                catch
                                {
                                    // could not read full part triangle
                                }
                            }
                        }
                    }
                }

                // load default part from resources
                switch (stlpath)
                {
                    // This switch runs whether or not the disk read above found triangles. For
                    // these names the resource's triangles are appended to the same list, and the
                    // resource is read as binary STL without the control-character test.
                    case "Holder.stl":
                    case "Probe.stl":
                    case "HeadRotArm.stl":
                    case "Head.stl":
                    case "SquareBed.stl":
                    case "RoundBedRotArm.stl":
                    case "RoundBed.stl":
                    case "PlasmaTowerZ2.stl":
                    case "PlasmaTowerZ.stl":
                    case "PlasmaRotArm.stl":
                    case "PlasmaHeadHolder.stl":
                    case "PlasmaHead.stl":
                    case "LaserHeadHolder.stl":
                    case "LaserHead.stl":
                    case "LaserHeadHolder2.stl":
                    case "LaserHead2.stl":
                    case "WaterJetHeadHolder.stl":
                    case "WaterJetHead.stl":
                        {
                            // Manifest resource names are this prefix plus the file name; a
                            // missing resource gives a null stream, so nothing is added.
                            const string filePath = "BeldeNia.View.Resources.";
                            using (Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(filePath + stlpath))
                            {
                                if (s != null)
                                {
                                    using (BinaryReader br = new BinaryReader(s))
                                    {
                                        // Same record layout and end-of-stream handling as the
                                        // file branch above.
                                        br.ReadBytes(80);
                                        br.ReadInt32();

                                        while (br.BaseStream.Position < br.BaseStream.Length)
                                        {
                                            try
                                            {
                                                Triangle pt = new Triangle();
                                                pt.N = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                                                pt.V0 = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                                                pt.V1 = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                                                pt.V2 = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                                                pt.ComputeProperties();
                                                br.ReadUInt16();
                                                part.Triangles.Add(pt);
                                            }
                                            catch
                                            {
                                                // could not read full part triangle
                                            }
                                        }
                                    }
                                }
                            }
                            break;
                        }
                }

                // if no binary triangle load ASCII
                if (!part.Triangles.Any())
                {
                    // Reached when both binary sources added nothing, for example for a text file,
                    // or a listed name with no resource. A missing file makes the StreamReader
                    // throw, which ends in an empty mesh.
                    using (StreamReader file = new StreamReader(stlpath))
                    {
                        // One Triangle is filled across several lines. 'facet normal nx ny nz'
                        // starts a new one and resets cnt. Each 'vertex x y z' line fills V0, V1
                        // and V2 in turn, and the third adds the triangle. Numbers parse with the
                        // invariant culture, so '.' is the decimal point whatever the system
                        // locale.
                        Triangle nt = new Triangle();
                        while (file.Peek() >= 0)
                        {
                            // Tokens are split on spaces and tabs with empty entries removed, so
                            // indentation and repeated blanks do not shift the word positions.
                            string[] words = file.ReadLine().Split(new string[] { " ", "\t" }, StringSplitOptions.RemoveEmptyEntries);
                            if (words.Length == 0)
                                continue;
                            if (words[0] == "facet" && words[1] == "normal")
                            {
                                nt = new Triangle();
                                nt.N[0] = float.Parse(words[2], System.Globalization.CultureInfo.InvariantCulture);
                                nt.N[1] = float.Parse(words[3], System.Globalization.CultureInfo.InvariantCulture);
                                nt.N[2] = float.Parse(words[4], System.Globalization.CultureInfo.InvariantCulture);
                                cnt = 0;
                            }
                            if (words[0] == "vertex")
                            {
                                if (cnt == 0)
                                {
                                    nt.V0[0] = float.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture);
                                    nt.V0[1] = float.Parse(words[2], System.Globalization.CultureInfo.InvariantCulture);
                                    nt.V0[2] = float.Parse(words[3], System.Globalization.CultureInfo.InvariantCulture);
                                    cnt++;
                                }
                                else if (cnt == 1)
                                {
                                    nt.V1[0] = float.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture);
                                    nt.V1[1] = float.Parse(words[2], System.Globalization.CultureInfo.InvariantCulture);
                                    nt.V1[2] = float.Parse(words[3], System.Globalization.CultureInfo.InvariantCulture);
                                    cnt++;
                                }
                                else if (cnt == 2)
                                {
                                    nt.V2[0] = float.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture);
                                    nt.V2[1] = float.Parse(words[2], System.Globalization.CultureInfo.InvariantCulture);
                                    nt.V2[2] = float.Parse(words[3], System.Globalization.CultureInfo.InvariantCulture);
                                    cnt++;
                                    // The normal parsed from the facet line is replaced here by
                                    // one computed from the corners.
                                    nt.ComputeProperties();
                                    part.Triangles.Add(nt);
                                    cnt = 0;
                                }
                            }
                        }
                    }
                }

                // compute edges to save performance on parts with less polygons
                if (part.Triangles.Count() < 100000)
                    part.ComputeEdges();

                // scale
                if (Math.Abs(pos.Scale.X - 1) + Math.Abs(pos.Scale.Y - 1) + Math.Abs(pos.Scale.Z - 1) > 0.0001)
                    MESH.Scale(ref part, (float)pos.Scale.X, (float)pos.Scale.Y, (float)pos.Scale.Z);

                // rotate
                if (Math.Abs(pos.Rotation.X) + Math.Abs(pos.Rotation.Y) + Math.Abs(pos.Rotation.Z) > 0.0001)
                    MESH.Rotate(ref part, (float)pos.Rotation.X, (float)pos.Rotation.Y, (float)pos.Rotation.Z);

                // apply centering translations
                if (pos.CenteringTypeX != 0 || pos.CenteringTypeY != 0 || pos.CenteringTypeZ != 0)
                {
                    // Centering uses the triangle bounds after scale and rotation. For x values
                    // from 10 to 30, Min gives tx = -10, Max gives tx = -30 and Center gives tx =
                    // -20, moving that bound or the middle to 0. If all three axes hold the enum
                    // value zero, this block is skipped.
                    float tx = 0, ty = 0, tz = 0;
                    if (pos.CenteringTypeX == ncPartPos.CenteringType.Min)
                        tx = -GetminX(part);
                    else if (pos.CenteringTypeX == ncPartPos.CenteringType.Max)
                        tx = -GetmaxX(part);
                    else if (pos.CenteringTypeX == ncPartPos.CenteringType.Center)
                        tx = -(GetminX(part) + GetmaxX(part)) / 2;

                    if (pos.CenteringTypeY == ncPartPos.CenteringType.Min)
                        ty = -GetminY(part);
                    else if (pos.CenteringTypeY == ncPartPos.CenteringType.Max)
                        ty = -GetmaxY(part);
                    else if (pos.CenteringTypeY == ncPartPos.CenteringType.Center)
                        ty = -(GetminY(part) + GetmaxY(part)) / 2;

                    if (pos.CenteringTypeZ == ncPartPos.CenteringType.Min)
                        tz = -GetminZ(part);
                    else if (pos.CenteringTypeZ == ncPartPos.CenteringType.Max)
                        tz = -GetmaxZ(part);
                    else if (pos.CenteringTypeZ == ncPartPos.CenteringType.Center)
                        tz = -(GetminZ(part) + GetmaxZ(part)) / 2;

                    // One Translate call applies all three centering offsets. pos.Translation is
                    // added afterwards, so it is measured from the centred position.
                    MESH.Translate(ref part, tx, ty, tz);
                }

                // apply extra translations
                if (Math.Abs(pos.Translation.X) + Math.Abs(pos.Translation.Y) + Math.Abs(pos.Translation.Z) > 0.000001)
                    MESH.Translate(ref part, (float)pos.Translation.X, (float)pos.Translation.Y, (float)pos.Translation.Z);
            }
            catch
            {
                // Any failure, such as a missing file, a bad number or a short ASCII line,
                // replaces the partly filled mesh with an empty one. Callers get no triangles
                // instead of an exception.
                part = new TriMesh();
            }
            return part;
        }

        /// <summary>
        /// Samples a circular arc in the XY plane from v to w around c and returns rows of (x, y,
        /// 0). The sweep is split into dd = ceil(|ea-sa|/da) equal steps, so no step is larger than
        /// da. A 90 degree arc (pi/2) with da = 0.1 gives 16 steps and 17 rows of about 0.098 rad
        /// each. The radius comes from v alone, so the last row equals w only when w is as far from
        /// c as v.
        /// </summary>
        private static float[,] ArcSegmentation2D(Vector3 c, Vector3 v, Vector3 w, bool counter, float da)
        {
            Vector3 u = new Vector3(v[0], v[1], 0.0f) - new Vector3(c[0], c[1], 0.0f);
            float radius = u.Length;

            // Atan2 returns angles in (-pi, pi], measured from c.
            float sa = (float)Math.Atan2(v[1] - c[1], v[0] - c[0]);
            float ea = (float)Math.Atan2(w[1] - c[1], w[0] - c[0]);
            // The two angles are brought into one 2*pi range, (-2*pi, 0] for CCW, [0, 2*pi) for
            // CW, then the end is moved by a turn where needed so that ea-sa has the sign and
            // size of the sweep: positive for CCW, negative for CW.
            if (counter)
            {
                // Counter-clockwise from the top (sa = pi/2) to the right (ea = 0): sa becomes
                // -3pi/2 and ea stays 0, giving a +3pi/2 sweep. The same points taken clockwise
                // keep sa = pi/2 and ea = 0, giving a -pi/2 sweep.
                if (sa > 0)
                    sa -= 2 * (float)Math.PI;
                if (ea > 0)
                    ea -= 2 * (float)Math.PI;
                if (ea < sa)
                    ea += 2 * (float)Math.PI;
            }
            else
            {
                if (sa < 0)
                    sa += 2 * (float)Math.PI;
                if (ea < 0)
                    ea += 2 * (float)Math.PI;
                if (ea > sa)
                    ea -= 2 * (float)Math.PI;
            }
            // Equal angles mean a whole circle: sa moves up by 2*pi, so ea-sa = -2*pi and the rows
            // run one full turn back to the start point.
            if (sa == ea) // only if points are the same
                sa = (float)(sa + 2 * Math.PI);
            int dd = (int)Math.Ceiling(Math.Abs((ea - sa) / da));
            // The dd+1 rows include both ends; column 2 is always 0.
            float[,] points = new float[dd + 1, 3];
            // Row 0 is placed from sa instead of being copied from v, and the loop places row i at
            // sa + i*(ea-sa)/dd.
            points[0, 0] = (float)(radius * Math.Cos(sa) + c[0]);
            points[0, 1] = (float)(radius * Math.Sin(sa) + c[1]);
            points[0, 2] = 0;
            for (int i = 1; i < dd + 1; i++)
            {
                points[i, 0] = (float)(radius * Math.Cos(sa + i * (ea - sa) / dd) + c[0]);
                points[i, 1] = (float)(radius * Math.Sin(sa + i * (ea - sa) / dd) + c[1]);
                points[i, 2] = 0;
            }
            return points;
        }

        /// <summary>
        /// One outline segment stored as two endpoints; Clone gives separate copies of both because
        /// Vector3 is a struct.
        /// </summary>
        internal class Edge
        {
            internal Vector3 V0 = new Vector3(0.0f, 0.0f, 0.0f);
            internal Vector3 V1 = new Vector3(0.0f, 0.0f, 0.0f);

            internal Edge Clone()
            {
                return (Edge)MemberwiseClone();
            }
        }
    }
}
