// Stand-in for the game's BuildUi: the build menu's cached rows, whether its search field has the focus.
using System.Collections.Generic;
using UnityEngine;

public class BuildUi : MonoBehaviour
{
    private List<Piece> m_tempPieces = new List<Piece>();
    public bool SearchFieldFocused { get; set; }
}
