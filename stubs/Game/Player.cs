// Stand-in for the game's Player: the local player, known pieces, the hovered piece, stamina, the selected piece, the placement ghost following the build ray, turned by rotation steps and snapping to the nearest snap points, its placement status, placing (patches hook TryPlacePiece and PlacePiece) and removing, the Hide button, its custom data and its messages (kept, stand-in only, in m_messages); reach, hover, pickup, damage, and the states that keep it busy.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensionMissingStation, WrongBiome, NeedCultivated, NeedDirt, NotInDungeon }
    public static Player m_localPlayer;
    private static bool m_enableAutoPickup = true;
    /// <summary>Stand-in only: every message shown to this player.</summary>
    public List<string> m_messages = new List<string>();
    private HashSet<string> m_knownRecipes = new HashSet<string>();
    private long m_playerID = 1;
    /// <summary>The piece under the crosshair; a test aims by setting it.</summary>
    public Piece m_hoveringPiece;
    public float m_maxPlaceDistance = 5f;
    public float m_maxInteractDistance = 5f;
    /// <summary>The build tool's pieces while it is out (the game sets it when the hammer is equipped).</summary>
    public PieceTable m_buildPieces;
    public GameObject m_hovering;
    public Character m_hoveringCreature;
    private int m_interactMask = LayerMask.GetMask("item", "piece");
    private bool m_noPlacementCost;
    /// <summary>Stand-in only: the states a test puts the player in.</summary>
    public bool m_dead, m_teleporting, m_sleeping;
    private float m_stamina = 100f;

    public enum RequirementMode { CanBuild, IsKnown }
    private PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    /// <summary>Stand-in only: what the game's checks of the aimed spot say (player in the way, biome, ground, ...).</summary>
    public PlacementStatus m_spotStatus;

    private void Awake() { if (m_localPlayer == null) m_localPlayer = this; }
    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => m_messages.Add(msg);
    public long GetPlayerID() => m_playerID;
    public Piece GetHoveringPiece() => m_hoveringPiece;
    private void UpdateKnownRecipesList() { }
    private void UpdateAvailablePiecesList() { }

    /// <summary>Known for IsKnown; to build, the piece's station must be in range.</summary>
    public bool HaveRequirements(Piece piece, RequirementMode mode) => mode != RequirementMode.CanBuild ? m_knownRecipes.Contains(piece.m_name)
        : piece.m_craftingStation == null || CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) != null;
    public float GetStamina() => m_stamina;
    public void UseStamina(float v) => m_stamina -= v;
    private float GetBuildStamina() => 10f;

    /// <summary>Places the piece where its ghost stands, only when the ghost is valid and the station is near.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(false);
        if (m_placementGhost == null || m_placementStatus != PlacementStatus.Valid || !HaveRequirements(piece, RequirementMode.CanBuild)) return false;
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true, false);
        return true;
    }

    public GameObject m_placementGhost;
    public int m_placeRotation;
    public float m_placeRotationDegrees = 22.5f;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private int m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
    private int m_manualSnapPoint = -1;
    private List<Transform> m_tempSnapPoints1 = new List<Transform>();
    private List<Transform> m_tempSnapPoints2 = new List<Transform>();
    private List<Piece> m_tempPieces = new List<Piece>();

    private void Update()
    {
        if (this == m_localPlayer && ZInput.GetButtonDown("Hide")) HideHandItems();
        if (m_placementGhost != null) UpdatePlacementGhost(false);
    }

    /// <summary>The ghost (made from the selected piece when there is none) follows the ray and snaps; then the status is judged and the ghost shown valid or not.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        Piece selected = GetSelectedPiece();
        if (m_placementGhost == null && selected != null)
        {
            ZNetView.m_forceDisableInit = true;
            m_placementGhost = Instantiate(selected.gameObject);
            ZNetView.m_forceDisableInit = false;
            foreach (Transform t in m_placementGhost.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = Piece.s_ghostLayer;
        }
        if (m_placementGhost == null) return;
        bool hit = PieceRayTest(out var point, out _, out _, out _, out _, false);
        if (hit)
        {
            var ghost = m_placementGhost.transform;
            ghost.position = point;
            ghost.rotation = Quaternion.Euler(0, m_placeRotationDegrees * m_placeRotation, 0);
            if (FindClosestSnapPoints(ghost, 0.5f, out var a, out var b, m_tempPieces)) ghost.position += b.position - a.position;
        }
        m_placementStatus = !hit ? PlacementStatus.Invalid
            : Location.IsInsideNoBuildLocation(point) ? PlacementStatus.NoBuildZone : m_spotStatus;
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    private void SetPlacementGhostValid(bool valid) => m_placementGhost.GetComponent<Piece>()?.SetInvalidPlacementHeightlight(!valid);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        var eye = GameCamera.instance.transform;
        bool hit = Physics.Raycast(eye.position, eye.forward, out var info, 50f, m_placeRayMask);
        point = info.point;
        normal = info.normal;
        piece = hit ? info.collider.GetComponentInParent<Piece>() : null;
        heightmap = hit ? info.collider.GetComponent<Heightmap>() : null;
        waterSurface = null;
        return hit;
    }

    /// <summary>The ghost's point (only the chosen one, if any) and the near point closest to each other within maxSnapDistance.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool FindClosestSnapPoints(Transform ghost, float maxSnapDistance, out Transform a, out Transform b, List<Piece> pieces)
    {
        m_tempSnapPoints1.Clear();
        ghost.GetComponent<Piece>().GetSnapPoints(m_tempSnapPoints1);
        m_tempSnapPoints2.Clear();
        pieces.Clear();
        Piece.GetSnapPoints(ghost.position, 10f, m_tempSnapPoints2, pieces);
        a = b = null;
        float best = float.MaxValue;
        for (int i = 0; i < m_tempSnapPoints1.Count; i++)
        {
            if (m_manualSnapPoint >= 0 && i != m_manualSnapPoint) continue;
            foreach (var near in m_tempSnapPoints2)
            {
                float distance = Vector3.Distance(m_tempSnapPoints1[i].position, near.position);
                if (distance > maxSnapDistance || distance >= best) continue;
                best = distance;
                a = m_tempSnapPoints1[i];
                b = near;
            }
        }
        return a != null;
    }

    public float m_scrollAmountThreshold = 0.1f;

    public bool InPlaceMode() => m_buildPieces != null;
    public bool NoCostCheat() => m_noPlacementCost;
    public bool IsDead() => m_dead;
    public bool IsTeleporting() => m_teleporting;
    public bool IsSleeping() => m_sleeping;
    public bool InCutscene() => false;
    public bool IsAttached() => false;
    public float GetMaxCarryWeight() => 300f;

    /// <summary>The thing under the camera's crosshair, when it is within reach of the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHover()
    {
        m_hovering = null;
        m_hoveringCreature = null;
        if (GameCamera.instance == null) return;
        Transform eye = GameCamera.instance.transform;
        if (Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, 50f, m_interactMask) && Vector3.Distance(hit.point, transform.position) < m_maxInteractDistance)
            m_hovering = hit.collider.gameObject;
    }

    /// <summary>An item goes into the inventory and leaves the world.</summary>
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop item = go.GetComponent<ItemDrop>();
        if (item == null) return false;
        m_inventory.GetAllItems().Add(item.m_itemData);
        Destroy(go);
        return true;
    }

    /// <summary>Takes the hovered piece apart when it may be removed; its WearNTear (or the piece) drops the materials.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePiece()
    {
        Piece piece = GetHoveringPiece();
        if (piece == null || !piece.m_canBeRemoved || Location.IsInsideNoBuildLocation(piece.transform.position) || !piece.CanBeRemoved()) return false;
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear != null) wear.Remove();
        else { piece.DropResources(); Destroy(piece.gameObject); }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDamaged(HitData hit) { }

    /// <summary>Builds the piece there, as this player's.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool effects) =>
        Instantiate(piece.gameObject, pos, rot).GetComponent<Piece>().SetCreator(GetPlayerID());
    public Piece GetSelectedPiece() => m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null;
}
