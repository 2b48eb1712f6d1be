// ---------------------------------------------------------------------------
// Chest locks. A flag saved on a chest's own ZDO, so it stays there and syncs
// to everybody.
// ---------------------------------------------------------------------------

using UnityEngine;

namespace SolveRa
{
    public static class ChestFlags
    {
        public const string NoStore = "fentetor_nostore";

        /// <summary>
        /// False for a missing chest, a missing or invalid net view, or a chest that never had the
        /// flag set.
        /// </summary>
        public static bool StoreBlocked(Container chest)
        {
            if (chest == null)
            {
                return false;
            }
            ZNetView netView = chest.GetComponent<ZNetView>();
            // IsValid is checked before GetZDO, since an invalid view has no ZDO to read.
            return netView != null && netView.IsValid() && netView.GetZDO().GetBool(NoStore, false);
        }
    }
}
