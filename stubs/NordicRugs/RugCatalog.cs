// Stand-in for Nordic Rugs' rug catalogue: each rug's prefab name and woven size; its texture is embedded as NordicRugs.Textures.<id>.png.
using System.Collections.Generic;

namespace NordicRugs
{
    public static class RugCatalog
    {
        public static readonly List<Rug> All = new List<Rug>
        {
            new Rug { PrefabName = "nr_rug_wolf", Width = 2f, Length = 3f },
        };
    }
}
