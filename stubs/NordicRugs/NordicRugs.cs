// Stand-in for the Nordic Rugs plugin (sosal.nordicrugs): registers the rugs of RugCatalog.All with Jotunn as flat pieces.
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace NordicRugs
{
    [BepInPlugin("sosal.nordicrugs", "Nordic Rugs", "1.0.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>Each rug: a piece with a flat box collider and its mesh as child NordicRugMesh, in the hammer's Furniture tab.</summary>
        private void Awake()
        {
            var prefabs = new GameObject("NordicRugs_Prefabs");
            prefabs.SetActive(false);
            foreach (Rug rug in RugCatalog.All)
            {
                var go = new GameObject(rug.PrefabName) { layer = LayerMask.NameToLayer("piece") };
                go.transform.SetParent(prefabs.transform, false);
                go.AddComponent<Piece>();
                go.AddComponent<BoxCollider>().size = new Vector3(rug.Width, 0.02f, rug.Length);
                new GameObject("NordicRugMesh").transform.SetParent(go.transform, false);
                var config = new PieceConfig
                {
                    Name = "$" + rug.PrefabName, Description = rug.Fur ? "$nr_fur_description" : "$nr_description",
                    PieceTable = "Hammer", Category = "Furniture", CraftingStation = "piece_workbench",
                };
                foreach (var req in rug.Recipe) config.AddRequirement(req.Key, req.Value, true);
                PieceManager.Instance.AddPiece(new CustomPiece(go, true, config));
            }
        }
    }
}
