// Stand-in for Jotunn's managers, entities and configs: cloned prefabs, custom pieces registered into the named piece tables once the game's ObjectDB and ZNetScene are up.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; private set; } = new PrefabManager();
        /// <summary>Fired when the game's prefabs are loaded (ObjectDB and ZNetScene up).</summary>
        public static event Action OnVanillaPrefabsAvailable;
        private GameObject _container;

        /// <summary>A copy of the prefab under the given name, kept in an inactive container so it never wakes.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (_container == null)
            {
                _container = new GameObject("Jotunn_Prefabs");
                _container.SetActive(false);
            }
            GameObject clone = Object.Instantiate(baseObject, _container.transform, false);
            clone.name = name;
            return clone;
        }

        internal static void VanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
        internal static void Reset() { Instance = new PrefabManager(); OnVanillaPrefabsAvailable = null; }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; private set; } = new PieceManager();
        /// <summary>Fired after the custom pieces went into their piece tables.</summary>
        public static event Action OnPiecesRegistered;
        private readonly List<CustomPiece> _pieces = new List<CustomPiece>();

        public CustomPiece GetPiece(string pieceName) => _pieces.Find(p => p.PiecePrefab != null && p.PiecePrefab.name == pieceName);

        /// <summary>False for a piece without prefab or one of a name already added.</summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece?.PiecePrefab == null || GetPiece(customPiece.PiecePrefab.name) != null) return false;
            _pieces.Add(customPiece);
            return true;
        }

        /// <summary>A tool's piece table by its name or its short name ("Hammer" for "_HammerPieceTable").</summary>
        public PieceTable GetPieceTable(string name) => ObjectDB.instance == null ? null : ObjectDB.instance.m_items
            .Select(i => i != null ? i.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null)
            .FirstOrDefault(t => t != null && (t.name == name || t.name == "_" + name + "PieceTable"));

        /// <summary>Each piece gets its config (name, category, station, recipe) and joins its table and the scene's prefabs.</summary>
        internal void RegisterPieces()
        {
            foreach (CustomPiece custom in _pieces.Where(p => p.PiecePrefab != null))
            {
                PieceConfig config = custom.Config;
                Piece piece = custom.Piece;
                piece.m_name = config.Name ?? piece.m_name;
                piece.m_description = config.Description ?? piece.m_description;
                if (Enum.TryParse(config.Category, out Piece.PieceCategory category)) piece.m_category = category;
                GameObject station = config.CraftingStation == null ? null : ZNetScene.instance.GetPrefab(config.CraftingStation);
                piece.m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null;
                piece.m_resources = config.Requirements.Select(r => new Piece.Requirement
                {
                    m_resItem = ObjectDB.instance.GetItemPrefab(r.Item)?.GetComponent<ItemDrop>(), m_amount = r.Amount, m_recover = r.Recover,
                }).ToArray();
                PieceTable table = GetPieceTable(config.PieceTable);
                if (table != null && !table.m_pieces.Contains(custom.PiecePrefab)) table.m_pieces.Add(custom.PiecePrefab);
                if (!ZNetScene.instance.m_prefabs.Contains(custom.PiecePrefab)) ZNetScene.instance.m_prefabs.Add(custom.PiecePrefab);
            }
            OnPiecesRegistered?.Invoke();
        }

        internal static void Reset() { Instance = new PieceManager(); OnPiecesRegistered = null; }
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        internal PieceConfig Config { get; }

        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab.GetComponent<Piece>();
            Config = pieceConfig;
        }
    }
}

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        internal readonly List<(string Item, int Amount, bool Recover)> Requirements = new List<(string, int, bool)>();

        public void AddRequirement(string item, int amount, bool recover) => Requirements.Add((item, amount, recover));
    }
}
