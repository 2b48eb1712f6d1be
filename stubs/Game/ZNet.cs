// Stand-in for the game's network objects: a ZNetView holds one ZDO, a plain store of named values, and hands RPCs to the owner's copy.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    /// <summary>Stand-in: 1 is this client, any other id another peer.</summary>
    public long m_owner = 1;
    public bool GetBool(string name, bool defaultValue = false) => m_values.TryGetValue(name, out var v) ? (bool)v : defaultValue;
    public void Set(string name, bool value) => m_values[name] = value;
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out var v) ? v : defaultValue;
    public void Set(int hash, float value) => m_floats[hash] = value;
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    private ZDO m_zdo;

    private void Awake()
    {
        if (!m_forceDisableInit) m_zdo = new ZDO();
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.m_owner == 1;
    public void ClaimOwnership() { if (IsValid()) m_zdo.m_owner = 1; }

    /// <summary>Stand-in only: the owner's copy of this object, on the peer its ZDO's owner stands for; RPCs go there.</summary>
    public ZNetView m_ownerCopy;
    private readonly Dictionary<string, Action<long, object[]>> m_rpcs = new Dictionary<string, Action<long, object[]>>();
    public void Register<T>(string name, Action<long, T> handler) => m_rpcs[name] = (sender, args) => handler(sender, (T)args[0]);

    /// <summary>Runs the handler the owner's copy registered under that name, with packages copied as sent.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if ((m_ownerCopy ?? this).m_rpcs.TryGetValue(method, out var handler))
            handler(0L, Array.ConvertAll(parameters, p => p is ZPackage pkg ? new ZPackage(pkg.GetArray()) : p));
    }
}
