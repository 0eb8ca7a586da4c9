/*
 * Declares two alike tree node shapes, each node holding a key, a value and a leaves array of
 * child nodes.
 */
namespace draneZa
{
    public class ZNode
    {
        public class Node
        {
            public string key;
            public string value;
            public Node[] leaves;
        }
    }

    public class zNode
    {
        public class node
        {
            public string key;
            public string value;
            public node[] leaves;
        }

        public zNode() { }
    }
}
