// Stand-in for the game's network objects (ZNetView, ZDO, ZDOID: one peer that owns everything), spawners,
// small helpers and the host's frame loop.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID
{
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public readonly ZDOID m_uid;
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    public ZDO(ZDOID uid) { m_uid = uid; }
    public int GetInt(string name, int defaultValue = 0) => m_values.TryGetValue(name, out object v) && v is int i ? i : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => m_values.TryGetValue(name, out object v) && v is long l ? l : defaultValue;
    public void Set(string name, int value) => m_values[name] = value;
    public void Set(string name, long value) => m_values[name] = value;
}

public class ZNetView : MonoBehaviour
{
    private const long LocalPeer = 1L;
    private static uint s_nextID;
    private ZDO m_zdo;
    private Dictionary<string, Action<long, object[]>> m_functions;
    private void Awake() { m_zdo = new ZDO(new ZDOID(LocalPeer, ++s_nextID)); m_functions = new Dictionary<string, Action<long, object[]>>(); }
    private void OnDestroy() => m_zdo = null;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => IsValid();
    public ZDO GetZDO() => m_zdo;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, a) => f(sender, (T)a[0]);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = (sender, a) => f(sender, (T)a[0], (U)a[1]);
    /// <summary>
    /// Runs the handler at once, on this peer, inside the caller's frame, whereas the game sends
    /// the call through the network to the object's owner.
    /// </summary>
    public void InvokeRPC(string method, params object[] parameters) { if (IsValid() && m_functions.TryGetValue(method, out var f)) f(LocalPeer, parameters); }
}

public class SpawnSystem : MonoBehaviour
{
    public class SpawnData { public GameObject m_prefab; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner) => Instantiate(critter.m_prefab, spawnPoint, Quaternion.identity);
}

public class SpawnArea : MonoBehaviour
{
    public List<GameObject> m_prefabs = new List<GameObject>();
    public float m_spawnRadius = 4f;
    // One random prefab at a random point within the spawn radius.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject SpawnOne()
    {
        Vector3 at = transform.position + Quaternion.Euler(0f, 360f * UnityEngine.Random.value, 0f) * Vector3.forward * (m_spawnRadius * UnityEngine.Random.value);
        return Instantiate(m_prefabs[(int)(UnityEngine.Random.value * m_prefabs.Count) % m_prefabs.Count], at, Quaternion.identity);
    }
}

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject Spawn() => Instantiate(m_creaturePrefab, transform.position, transform.rotation);
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) { string n = gameObject.name; int i = n.IndexOf("(Clone)", StringComparison.Ordinal); return i >= 0 ? n.Substring(0, i) : n; }
}

public class Skills { public enum SkillType { Blocking } }

public class GameCamera : MonoBehaviour { public static GameCamera instance; public float m_fov = 65f; }

public enum GlobalKeys { PassiveMobs }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
    public void SetGlobalKey(GlobalKeys key) => m_globalKeys.Add(key);
}

// The host's frame: time moves on, then each live character moves and each creature's AI thinks.
public static class HostLoop
{
    public static void Frame(float dt)
    {
        Time.deltaTime = dt; Time.time += dt; Time.frameCount++;
        foreach (Character c in Character.GetAllCharacters().ToArray()) if (c != null && !c.IsDead()) c.CustomFixedUpdate(dt);
        foreach (BaseAI ai in BaseAI.BaseAIInstances.ToArray()) if (ai != null) ai.UpdateAI(dt);
    }
}
