/*
 * Keeps a directed graph as adjacency lists keyed by vertex and answers reachability questions on
 * it. LCA first picks the first vertex, in the dictionary's key order, from which a depth-first
 * search reaches every used vertex. It then builds a spanning tree from that vertex with entry and
 * exit times and a Parent map. Finally it climbs that tree to the lowest vertex above both inputs
 * and stores that vertex in Root. BreadthFirstSearch returns a predecessor map from a start
 * vertex. Traversals index graph[vertex] directly, so every vertex reached through an edge must
 * itself be a key, added by AddVertex or as the source of AddEdge.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Korzh.EasyQuery
{
    public class ObjectGraph<T> where T : class
    {
        private Dictionary <T, List<T>> graph = new Dictionary<T, List<T>>();
        private Dictionary <T, T> parent = new Dictionary<T, T>();
        /// <summary>
        /// Shared by FindCommonAncestor, DFS and LCA_DFS; each search assigns a new list before it
        /// starts.
        /// </summary>
        private List<T> visited;

        public T Root { get; set; }

        public Dictionary<T, T> Parent
        {
            get { return parent; }
        }

        /// <summary>
        /// Entry and exit counters set by LCA_DFS and compared by IsUpper.
        /// </summary>
        private Dictionary<T, int> tin;
        private Dictionary<T, int> tout;
        private int time;


        private T FindCommonAncestor(IEnumerable<T> usedVertices)
        {

            foreach (var vertex in graph.Keys)
            {
                visited = new List<T>();
                DFS(vertex);
                // Returns the first start vertex whose reachable set covers all used vertices, or
                // null when none does.
                if (usedVertices.All(v => visited.Contains(v)))
                {
                    return vertex;
                }
            }

            return default(T);
        }

        private void DFS(T vertex)
        {
            visited.Add(vertex);
            foreach (var childVertex in graph[vertex])
            {
                if (!visited.Contains(childVertex))
                    DFS(childVertex);
            }
        }

        private void LCA_DFS(T vertex)
        {
            // Each vertex gets its entry time before its children and its exit time after them, so
            // its interval encloses the intervals of all its tree descendants.
            tin[vertex] = ++time;
            visited.Add(vertex);

            foreach (var childVertex in graph[vertex])
            {
                if (!visited.Contains(childVertex))
                {
                    parent[childVertex] = vertex;
                    LCA_DFS(childVertex);
                }
            }

            tout[vertex] = ++time;
        }

        public T LCA(T vertex1, T vertex2, IEnumerable<T> usedVertices)
        {
            var commonAncestor = FindCommonAncestor(usedVertices);

            if (commonAncestor == null)
                throw new DataModel.Error("Can't find connection between [" + vertex1 + "] and [" + vertex2 + "]");

            tin = new Dictionary<T, int>();
            tout = new Dictionary<T, int>();
            time = 0;
            visited = new List<T>();
            // The tree root is its own parent.
            parent[commonAncestor] = commonAncestor;
            LCA_DFS(commonAncestor);

            // Handles the case where one vertex is the direct tree parent of the other.
            if (parent[vertex1] == vertex2)
            {
                Root = vertex2;
                return vertex2;
            }
            if (parent[vertex2] == vertex1)
            {
                Root = vertex1;
                return vertex1;
            }


            // Example: with edges A→B, A→C, B→D, times are A(1,8), B(2,5), D(3,4), C(6,7); for (D,
            // C) the climb passes B (tout 5 < 7) and stops at A (1 ≤ 6, 8 ≥ 7).
            while (!IsUpper(vertex1, vertex2))
                vertex1 = parent[vertex1];

            Root = vertex1;
            return vertex1;
        }

        private bool IsUpper(T v1, T v2)
        {
            // True when v1 is v2 or a tree ancestor of it, meaning it was entered no later and
            // left no earlier.
            return tin[v1] <= tin[v2] && !(tout[v1] < tout[v2]);
        }

        public void AddVertex(T vertex)
        {
            // Dictionary.Add throws ArgumentException if the vertex is already present.
            graph.Add(vertex, new List<T>());
        }

        public void RemoveVertex(T vertex)
        {
            // Only this vertex's own list is removed; edges pointing to it from other vertices
            // remain.
            graph.Remove(vertex);
        }

        public void AddEdge(T vertexFrom, T vertexTo)
        {
            List<T> fromVertexEdges;
            if (!graph.TryGetValue(vertexFrom, out fromVertexEdges))
            {
                fromVertexEdges = new List<T>();
                graph.Add(vertexFrom, fromVertexEdges);
            }

            // Duplicate edges are ignored.
            if (!fromVertexEdges.Contains(vertexTo))
                fromVertexEdges.Add(vertexTo);
        }

        public bool ContainsVertex(T vertex)
        {
            return graph.ContainsKey(vertex);
        }

        public IEnumerable<T> Vertices
        {
            get { return graph.Keys; }
        }

        /// <summary>
        ///     Perform a breadth first search starting from the specified vertex.
        /// </summary>
        public IDictionary<T, T> BreadthFirstSearch(T vertex)
        {
            if (vertex == null)
            {
                throw new ArgumentNullException("vertex");
            }

            var visited = new List<T>();
            var pathDictionary = new Dictionary<T, T>();

            // With an empty graph the result is empty, without even an entry for the start vertex.
            if (graph.Count > 0)
            {
                visited.Add(vertex);

                // The start vertex has no predecessor, marked by null.
                pathDictionary[vertex] = default(T);

                var queue = new Queue<T>();
                queue.Enqueue(vertex);

                while (queue.Count > 0)
                {
                    T currentVertex = queue.Dequeue();

                    // Vertices are marked when enqueued, so each is queued once and keeps the
                    // first predecessor found, which lies on a path with the fewest edges.
                    foreach (var adjacentVertex in (graph[currentVertex]).Where(v => !visited.Contains(v)))
                    {
                        queue.Enqueue(adjacentVertex);
                        visited.Add(adjacentVertex);
                        pathDictionary[adjacentVertex] = currentVertex;
                    }
                }
            }

            return pathDictionary;
        }

        public void Clear()
        {
            // Only the adjacency lists are emptied; Parent and Root keep their values.
            graph.Clear();
        }
    }
}
