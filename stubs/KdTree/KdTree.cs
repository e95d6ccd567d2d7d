// Stand-in for the KdTree package, which NuGet does not serve here: a k-d tree with the members
// MESH.ComputeEdges calls. Subtrees that grow too deep are rebuilt balanced (scapegoat rule), so
// points added in sorted order still search in logarithmic time.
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
    }

    public class KdTree<TKey, TValue>
    {
        //a subtree is rebuilt when one side holds more than this share of it
        private const double Alpha = 0.7;

        private readonly int Dimensions;
        private readonly ITypeMath<TKey> TypeMath;
        private KdTreeNode<TKey, TValue> Root;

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
                int dim = (path.Count - 1) % Dimensions;
                if (TypeMath.Compare(point[dim], parent.Point[dim]) < 0)
                {
                    if (parent.Left == null)
                    {
                        parent.Left = node;
                        break;
                    }
                    parent = parent.Left;
                }
                else
                {
                    if (parent.Right == null)
                    {
                        parent.Right = node;
                        break;
                    }
                    parent = parent.Right;
                }
            }

            //too deep: rebuild the highest unbalanced subtree on the path
            if (path.Count > Math.Log(Root.Size) / Math.Log(1 / Alpha) + 1)
            {
                for (int i = 0; i < path.Count; i++)
                {
                    KdTreeNode<TKey, TValue> n = path[i];
                    int left = n.Left == null ? 0 : n.Left.Size;
                    int right = n.Right == null ? 0 : n.Right.Size;
                    if (Math.Max(left, right) > Alpha * n.Size)
                    {
                        List<KdTreeNode<TKey, TValue>> nodes = new List<KdTreeNode<TKey, TValue>>();
                        Collect(n, nodes);
                        KdTreeNode<TKey, TValue> rebuilt = Build(nodes, 0, nodes.Count, i);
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
            Search(Root, 0, center, TypeMath.Multiply(radius, radius), found);
            return found.OrderBy(f => f.Key, Comparer<TKey>.Create(TypeMath.Compare)).Select(f => f.Value).ToArray();
        }

        private void Search(KdTreeNode<TKey, TValue> node, int depth, TKey[] center, TKey radiusSquared, List<KeyValuePair<TKey, KdTreeNode<TKey, TValue>>> found)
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
            int dim = depth % Dimensions;
            TKey planeDiff = TypeMath.Subtract(center[dim], node.Point[dim]);
            bool leftNear = TypeMath.Compare(center[dim], node.Point[dim]) < 0;
            Search(leftNear ? node.Left : node.Right, depth + 1, center, radiusSquared, found);
            if (TypeMath.Compare(TypeMath.Multiply(planeDiff, planeDiff), radiusSquared) <= 0)
                Search(leftNear ? node.Right : node.Left, depth + 1, center, radiusSquared, found);
        }

        private static void Collect(KdTreeNode<TKey, TValue> node, List<KdTreeNode<TKey, TValue>> nodes)
        {
            if (node == null)
                return;
            Collect(node.Left, nodes);
            nodes.Add(node);
            Collect(node.Right, nodes);
        }

        private KdTreeNode<TKey, TValue> Build(List<KdTreeNode<TKey, TValue>> nodes, int start, int end, int depth)
        {
            if (start >= end)
                return null;
            int dim = depth % Dimensions;
            nodes.Sort(start, end - start, Comparer<KdTreeNode<TKey, TValue>>.Create((a, b) => TypeMath.Compare(a.Point[dim], b.Point[dim])));
            int median = (start + end) / 2;
            KdTreeNode<TKey, TValue> node = nodes[median];
            node.Left = Build(nodes, start, median, depth + 1);
            node.Right = Build(nodes, median + 1, end, depth + 1);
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
