// Stand-in for Nordic Rugs' rug catalogue: each rug's prefab name, woven size, name, fur flag and recipe; a texture, where a rug has one, is embedded as NordicRugs.Textures.<id>.png.
using System.Collections.Generic;

namespace NordicRugs
{
    public static class RugCatalog
    {
        public static readonly List<Rug> All = new List<Rug>
        {
            new Rug { PrefabName = "nr_rug_wolf", Width = 2f, Length = 3f, NameEn = "Grey wolf rug", Fur = true, Recipe = new Dictionary<string, int> { { "WolfPelt", 2 } } },
            new Rug { PrefabName = "nr_rug_parnu_100", Width = 2f, Length = 3f, NameEn = "Parnu rug", Recipe = new Dictionary<string, int> { { "LinenThread", 5 }, { "Coal", 1 } } },
            new Rug { PrefabName = "nr_rug_aurora", Width = 3f, Length = 4f, NameEn = "Aurora rug", Recipe = new Dictionary<string, int> { { "LinenThread", 8 } } },
        };
    }
}
