// Stand-in for the game's BuildUiTagButton: one folder button of the build menu.
using UnityEngine;

public class BuildUiTagButton : MonoBehaviour
{
    public int m_tagId;
    public string m_displayName;
}
