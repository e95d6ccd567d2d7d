// Stand-in for the KdTree package, which NuGet does not serve here: a k-d tree with the members
// MESH.ComputeEdges calls. Subtrees that grow too deep are rebuilt balanced (scapegoat rule) and
// split along their widest dimension, so points added in sorted order, or lying in one plane, still
// search in logarithmic time.
using System;
using System.Collections.Generic;
using System.Linq;
using KdTreeMath;

namespace KD
{
    public enum AddDuplicateBehavior
    {
        Skip
    }

    public class KdTreeNode<TKey, TValue>
    {
        public TKey[] Point;
        public TValue Value;
        internal KdTreeNode<TKey, TValue> Left;
        internal KdTreeNode<TKey, TValue> Right;
        internal int Size = 1;
        //splitting dimension
        internal int Dim;
    }

    public class KdTree<TKey, TValue>
    {
        //a subtree of n nodes is rebuilt when deeper than log(n) / log(1 / Alpha)
        private const double Alpha = 0.7;

        private readonly int Dimensions;
        private readonly ITypeMath<TKey> TypeMath;
        private KdTreeNode<TKey, TValue> Root;

        /// <summary>
        /// addDuplicateBehavior is ignored in this stub: Add always skips a point that is already
        /// stored. That is the package's Skip behaviour, and the package also offers Error and
        /// Update, which this stub leaves out.
        /// </summary>
        public KdTree(int dimensions, ITypeMath<TKey> typeMath, AddDuplicateBehavior addDuplicateBehavior)
        {
            Dimensions = dimensions;
            TypeMath = typeMath;
        }

        //a point already stored is skipped; keys equal to a splitting value may lie on either side,
        //which the search allows for
        public bool Add(TKey[] point, TValue value)
        {
            if (RadialSearch(point, TypeMath.Zero).Any())
                return false;

            KdTreeNode<TKey, TValue> node = new KdTreeNode<TKey, TValue> { Point = point, Value = value };
            if (Root == null)
            {
                Root = node;
                return true;
            }

            List<KdTreeNode<TKey, TValue>> path = new List<KdTreeNode<TKey, TValue>>();
            KdTreeNode<TKey, TValue> parent = Root;
            while (true)
            {
                path.Add(parent);
                parent.Size++;
                if (TypeMath.Compare(point[parent.Dim], parent.Point[parent.Dim]) < 0)
                {
                    if (parent.Left == null)
                    {
                        node.Dim = Widest(point, parent.Point);
                        parent.Left = node;
                        break;
                    }
                    parent = parent.Left;
                }
                else
                {
                    if (parent.Right == null)
                    {
                        node.Dim = Widest(point, parent.Point);
                        parent.Right = node;
                        break;
                    }
                    parent = parent.Right;
                }
            }

            //too deep: rebuild the lowest subtree on the path that is too deep for its size
            if (path.Count > Math.Log(Root.Size) / Math.Log(1 / Alpha) + 1)
            {
                for (int i = path.Count - 1; i >= 0; i--)
                {
                    KdTreeNode<TKey, TValue> n = path[i];
                    if (path.Count - i > Math.Log(n.Size) / Math.Log(1 / Alpha))
                    {
                        List<KdTreeNode<TKey, TValue>> nodes = new List<KdTreeNode<TKey, TValue>>();
                        Collect(n, nodes);
                        KdTreeNode<TKey, TValue> rebuilt = Build(nodes, 0, nodes.Count);
                        if (i == 0)
                            Root = rebuilt;
                        else if (path[i - 1].Left == n)
                            path[i - 1].Left = rebuilt;
                        else
                            path[i - 1].Right = rebuilt;
                        break;
                    }
                }
            }
            return true;
        }

        //nodes within radius of center, closest first
        public KdTreeNode<TKey, TValue>[] RadialSearch(TKey[] center, TKey radius)
        {
            List<KeyValuePair<TKey, KdTreeNode<TKey, TValue>>> found = new List<KeyValuePair<TKey, KdTreeNode<TKey, TValue>>>();
            Search(Root, center, TypeMath.Multiply(radius, radius), found);
            found.Sort((a, b) => TypeMath.Compare(a.Key, b.Key));
            return found.Select(f => f.Value).ToArray();
        }

        private void Search(KdTreeNode<TKey, TValue> node, TKey[] center, TKey radiusSquared, List<KeyValuePair<TKey, KdTreeNode<TKey, TValue>>> found)
        {
            if (node == null)
                return;
            TKey distance = TypeMath.Zero;
            for (int d = 0; d < Dimensions; d++)
            {
                TKey diff = TypeMath.Subtract(center[d], node.Point[d]);
                distance = TypeMath.Add(distance, TypeMath.Multiply(diff, diff));
            }
            if (TypeMath.Compare(distance, radiusSquared) <= 0)
                found.Add(new KeyValuePair<TKey, KdTreeNode<TKey, TValue>>(distance, node));

            //the far side only when the splitting plane lies within the radius
            TKey planeDiff = TypeMath.Subtract(center[node.Dim], node.Point[node.Dim]);
            bool leftNear = TypeMath.Compare(center[node.Dim], node.Point[node.Dim]) < 0;
            Search(leftNear ? node.Left : node.Right, center, radiusSquared, found);
            if (TypeMath.Compare(TypeMath.Multiply(planeDiff, planeDiff), radiusSquared) <= 0)
                Search(leftNear ? node.Right : node.Left, center, radiusSquared, found);
        }

        //a new leaf splits where it lies farthest from its parent
        private int Widest(TKey[] a, TKey[] b)
        {
            int dim = 0;
            TKey widest = TypeMath.Zero;
            for (int d = 0; d < Dimensions; d++)
            {
                TKey diff = TypeMath.Subtract(a[d], b[d]);
                diff = TypeMath.Compare(diff, TypeMath.Zero) < 0 ? TypeMath.Subtract(TypeMath.Zero, diff) : diff;
                if (TypeMath.Compare(diff, widest) > 0)
                {
                    widest = diff;
                    dim = d;
                }
            }
            return dim;
        }

        //puts the node of rank k along dim at k, smaller keys before it and larger after (Hoare)
        private void Select(List<KdTreeNode<TKey, TValue>> nodes, int start, int end, int k, int dim)
        {
            while (end - start > 1)
            {
                TKey pivot = nodes[(start + end) / 2].Point[dim];
                int i = start, j = end - 1;
                while (i <= j)
                {
                    while (TypeMath.Compare(nodes[i].Point[dim], pivot) < 0)
                        i++;
                    while (TypeMath.Compare(nodes[j].Point[dim], pivot) > 0)
                        j--;
                    if (i <= j)
                    {
                        KdTreeNode<TKey, TValue> swap = nodes[i];
                        nodes[i++] = nodes[j];
                        nodes[j--] = swap;
                    }
                }
                if (k <= j)
                    end = j + 1;
                else if (k >= i)
                    start = i;
                else
                    return;
            }
        }

        private static void Collect(KdTreeNode<TKey, TValue> node, List<KdTreeNode<TKey, TValue>> nodes)
        {
            if (node == null)
                return;
            Collect(node.Left, nodes);
            nodes.Add(node);
            Collect(node.Right, nodes);
        }

        private KdTreeNode<TKey, TValue> Build(List<KdTreeNode<TKey, TValue>> nodes, int start, int end)
        {
            if (start >= end)
                return null;
            int dim = 0;
            TKey widest = TypeMath.Zero;
            for (int d = 0; d < Dimensions; d++)
            {
                TKey min = nodes[start].Point[d], max = min;
                for (int n = start + 1; n < end; n++)
                {
                    if (TypeMath.Compare(nodes[n].Point[d], min) < 0)
                        min = nodes[n].Point[d];
                    if (TypeMath.Compare(nodes[n].Point[d], max) > 0)
                        max = nodes[n].Point[d];
                }
                if (TypeMath.Compare(TypeMath.Subtract(max, min), widest) > 0)
                {
                    widest = TypeMath.Subtract(max, min);
                    dim = d;
                }
            }
            int median = (start + end) / 2;
            Select(nodes, start, end, median, dim);
            KdTreeNode<TKey, TValue> node = nodes[median];
            node.Dim = dim;
            node.Left = Build(nodes, start, median);
            node.Right = Build(nodes, median + 1, end);
            node.Size = end - start;
            return node;
        }
    }
}

namespace KdTreeMath
{
    public interface ITypeMath<T>
    {
        T Zero { get; }
        int Compare(T a, T b);
        T Add(T a, T b);
        T Subtract(T a, T b);
        T Multiply(T a, T b);
    }

    public class FloatMath : ITypeMath<float>
    {
        public float Zero => 0f;
        public int Compare(float a, float b) => a.CompareTo(b);
        public float Add(float a, float b) => a + b;
        public float Subtract(float a, float b) => a - b;
        public float Multiply(float a, float b) => a * b;
    }
}
