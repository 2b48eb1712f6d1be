// Stand-in for the game's ObjectDB: the item prefabs, found by name, and the terrain pieces of their build tables, found by hash.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name) => m_items.Find(g => g != null && g.name == name);

    public bool TryGetTerrainOp(int hash, out TerrainOp op)
    {
        op = m_items.Select(i => i.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces).Where(t => t != null)
            .SelectMany(t => t.m_pieces).Select(p => p.GetComponent<TerrainOp>()).FirstOrDefault(o => o != null && TerrainOp.Hash(o.gameObject) == hash);
        return op != null;
    }
}
