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
}
