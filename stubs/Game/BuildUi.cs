// Stand-in for the game's BuildUi: the build menu's cached rows, whether its search field has the focus; the menu of a build tool, shown while its object is active, with its tabs and the folder buttons of the open tab.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BuildUi : MonoBehaviour
{
    private List<Piece> m_tempPieces = new List<Piece>();
    public bool SearchFieldFocused { get; set; }
    private PieceTable m_currentBuildTool;
    /// <summary>One entry a tab of the open tool: its folder names.</summary>
    private List<string[]> m_pieceLists = new List<string[]>();
    private int m_currentPieceList;
    private int m_currentTagId = -1;
    private List<BuildUiTagButton> m_tagButtons = new List<BuildUiTagButton>();

    /// <summary>Shows the tool's menu: another tool starts on its first tab; the tab's folders are shown closed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenBuildMenu(PieceTable buildTool)
    {
        if (buildTool != m_currentBuildTool) m_currentPieceList = 0;
        m_currentBuildTool = buildTool;
        m_pieceLists = buildTool.m_folders;
        gameObject.SetActive(true);
        SelectPieceList(m_currentPieceList, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectPieceList(int tabIndex, bool refreshOnly)
    {
        m_currentPieceList = tabIndex;
        foreach (BuildUiTagButton old in m_tagButtons) Destroy(old.gameObject);
        m_tagButtons.Clear();
        string[] folders = m_pieceLists[tabIndex];
        for (int i = 0; i < folders.Length; i++)
        {
            var button = new GameObject(folders[i]).AddComponent<BuildUiTagButton>();
            button.transform.SetParent(transform);
            button.m_tagId = i;
            button.m_displayName = folders[i];
            m_tagButtons.Add(button);
        }
        if (!refreshOnly) SetCurrentTag(-1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetCurrentTag(int tagId) { m_currentTagId = tagId; }

    /// <summary>A folder button clicked.</summary>
    private void OnSelectTag(int tagId) => SetCurrentTag(tagId);
}
