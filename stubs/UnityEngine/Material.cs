// Stand-in for Unity's Material: a name, shader keywords and float properties, data only.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        string[] _keywords = new string[0];
        Dictionary<int, float> _floats = new Dictionary<int, float>();

        public Material(Shader shader) { }

        public Material(Material source)
        {
            name = source.name;
            _keywords = source.shaderKeywords;
            _floats = new Dictionary<int, float>(source._floats);
        }

        /// <summary>A copy on each get, as in Unity.</summary>
        public string[] shaderKeywords { get => (string[])_keywords.Clone(); set => _keywords = (string[])value.Clone(); }
        public bool HasProperty(int nameID) => _floats.ContainsKey(nameID);
        public float GetFloat(int nameID) => _floats.TryGetValue(nameID, out float v) ? v : 0f;
        public void SetFloat(int nameID, float value) => _floats[nameID] = value;
    }
}
