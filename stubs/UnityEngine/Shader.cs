// Stand-in for Unity's Shader: property names to ids.
using System.Collections.Generic;

// Stand-in for Unity's Shader: every name is found.
namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
                return id;
            }
        }
        public static Shader Find(string name) => new Shader { name = name };
    }
}
