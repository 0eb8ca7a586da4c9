/*
 * Declares empty nested types; only ZMap holds data, a public key and value string pair.
 */
namespace draneZa
{
    public class ZDOM
    {
        public class ZDocumennt
        {
            public ZDocumennt() {}
        }

        public class ZCollection
        {
            public ZCollection() { }
        }

        public class ZMap
        {
            public string key;
            public string value;
            public ZMap() { }
        }
    }
}
