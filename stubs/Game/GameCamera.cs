// Stand-in for the game's GameCamera: the one camera, where the build ray starts from; each frame it goes to the local player's eyes and the ears (audio listener) to the player.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private AudioListener m_listner;

    private void Awake()
    {
        instance = this;
        m_listner = new GameObject("Listener").AddComponent<AudioListener>();
        m_listner.transform.SetParent(transform, false);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void LateUpdate()
    {
        UpdateCamera(Time.deltaTime);
        UpdateListner();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCamera(float dt)
    {
        Player player = Player.m_localPlayer;
        if (player != null) transform.SetPositionAndRotation(player.transform.position + Vector3.up * 1.8f, player.transform.rotation);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateListner()
    {
        if (Player.m_localPlayer != null) m_listner.transform.position = Player.m_localPlayer.transform.position;
    }
}
