// Stand-in for a Nordic Rugs catalogue entry: prefab name, woven size, English name, fur or not, recipe.
using System.Collections.Generic;

namespace NordicRugs
{
    public class Rug
    {
        public string PrefabName { get; set; }
        public float Width { get; set; }
        public float Length { get; set; }
        public string NameEn { get; set; }
        public bool Fur { get; set; }
        public IReadOnlyDictionary<string, int> Recipe { get; set; }
    }
}
