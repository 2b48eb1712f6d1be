// Stand-in for the game's PieceTable: a tool's list of build pieces and the one chosen, and (stand-in only) the folders of each build menu tab.
using System.Collections.Generic;
using UnityEngine;

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    /// <summary>Stand-in only: the chosen piece; a test chooses by setting it.</summary>
    public Piece m_selectedPiece;

    public Piece GetSelectedPiece() => m_selectedPiece;
    /// <summary>Stand-in only: one entry a tab, the names of its folders.</summary>
    public List<string[]> m_folders = new List<string[]>();
}
