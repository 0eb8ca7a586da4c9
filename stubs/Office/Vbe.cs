// Stand-in for the VBA editor's object model (Microsoft.Vbe.Interop): modules keep the code inserted.
using System.Collections.Generic;

namespace Microsoft.Vbe.Interop
{
    public enum vbext_ComponentType { vbext_ct_StdModule = 1, vbext_ct_ClassModule = 2 }

    public class VBProject
    {
        public VBComponents VBComponents = new VBComponents();
    }

    public class VBComponents : List<VBComponent>
    {
        public VBComponent Add(vbext_ComponentType ComponentType)
        {
            var component = new VBComponent();
            Add(component);
            return component;
        }
    }

    public class VBComponent
    {
        public CodeModule CodeModule = new CodeModule();
    }

    public class CodeModule
    {
        private readonly List<string> lines = new List<string>();

        public int CountOfLines
        {
            get { return lines.Count; }
        }

        /// <summary>Inserts the code's lines before line Line (from 1), after the last when past it.</summary>
        public void InsertLines(int Line, string Code)
        {
            int index = System.Math.Min(Line - 1, lines.Count);
            lines.InsertRange(index, Code.Replace("\r\n", "\n").Split('\n'));
        }

        public string get_Lines(int StartLine, int Count)
        {
            return string.Join("\r\n", lines.GetRange(StartLine - 1, System.Math.Min(Count, lines.Count - StartLine + 1)));
        }
    }
}
