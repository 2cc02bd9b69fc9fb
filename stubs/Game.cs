// Stand-in for the game that loads the mod, written for this mod: only the members that the mod,
// the example and the tests call. Game boots a world the way the game's main scene does: the item
// database (with the hammer) first, then the network and the prefab scene with the game's own
// pieces and sounds that the mod names. One peer plays here, this machine's player, who owns what
// it places; remote procedure calls run on this peer when they are sent to it or to everybody.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public class Character : MonoBehaviour { }

public class Humanoid : Character { }

public class Player : Humanoid
{
    private static readonly List<Player> players = new List<Player>();
    private static long lastId;
    public static Player m_localPlayer;
    private long m_playerID;

    public static List<Player> GetAllPlayers() => players;

    public long GetPlayerID() => m_playerID;

    private void Awake()
    {
        m_playerID = ++lastId;
        players.Add(this);
    }

    private void OnDestroy() => players.Remove(this);

    /// <summary>Presses the use key on an object: its Interactable decides.</summary>
    public bool Interact(GameObject target, bool hold, bool alt)
    {
        var interactable = target.GetComponent<Interactable>();
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    /// <summary>Places a piece by its prefab name, as building with the hammer does.</summary>
    public GameObject PlacePiece(string prefabName, Vector3 position, Quaternion rotation)
    {
        var prefab = ZNetScene.instance.GetPrefab(prefabName);
        return prefab ? Instantiate(prefab, position, rotation) : null;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;

    private static GameObject Prefab(string name, params Type[] components)
    {
        var prefab = new GameObject(name, false);
        foreach (var type in components) prefab.AddComponent(type);
        return prefab;
    }

    private void Awake()
    {
        instance = this;
        var items = gameObject.AddComponent<ObjectDB>();
        foreach (var name in new[] { "Wood", "RoundLog", "Copper", "Tin", "Bronze", "Iron", "Silver" })
            items.m_items.Add(Prefab(name, typeof(ItemDrop)));
        items.m_items.Add(Prefab("Hammer", typeof(ItemDrop), typeof(PieceTable)));
        // The prefabs are in: Jötunn hooks in here.
        Jotunn.Managers.PrefabManager.PrefabsRegistered();
    }

    private void Start()
    {
        gameObject.AddComponent<ZNet>();
        var scene = gameObject.AddComponent<ZNetScene>();
        var hammerSound = Prefab("sfx_build_hammer_metal", typeof(AudioSource));
        var blockedSound = Prefab("sfx_metal_blocked", typeof(AudioSource));
        var grate = Prefab("iron_grate", typeof(ZNetView), typeof(Piece), typeof(WearNTear));
        grate.GetComponent<Piece>().m_placeEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = hammerSound, m_enabled = true } };
        grate.GetComponent<WearNTear>().m_destroyedEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = blockedSound, m_enabled = true } };
        scene.m_prefabs.AddRange(new[] { hammerSound, blockedSound, grate });
    }

    /// <summary>Spawns a player, the first one as this machine's own.</summary>
    public Player SpawnPlayer(Vector3 position)
    {
        var body = new GameObject("Player");
        body.transform.position = position;
        body.AddComponent<ZNetView>();
        var collider = body.AddComponent<BoxCollider>();
        collider.center = new Vector3(0f, 0.9f, 0f);
        collider.size = new Vector3(0.5f, 1.8f, 0.5f);
        var player = body.AddComponent<Player>();
        if (!Player.m_localPlayer) Player.m_localPlayer = player;
        return player;
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    internal readonly long m_sessionID = 1L;

    private void Awake() => instance = this;

    public double GetTimeSeconds() => Time.timeAsDouble;
}

public readonly struct ZDOID : IEquatable<ZDOID>
{
    public readonly long UserID;
    public readonly uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object other) => other is ZDOID id && Equals(id);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    private static uint lastId;
    public readonly ZDOID m_uid;
    private readonly long owner;
    private readonly Dictionary<string, long> longs = new Dictionary<string, long>();
    // Bools are kept as ints, as the game does.
    private readonly Dictionary<string, int> ints = new Dictionary<string, int>();

    internal ZDO(long owner)
    {
        this.owner = owner;
        m_uid = new ZDOID(owner, ++lastId);
    }

    public long GetOwner() => owner;
    public void Set(string name, long value) => longs[name] = value;
    public void Set(string name, int value) => ints[name] = value;
    public void Set(string name, bool value) => ints[name] = value ? 1 : 0;
    public long GetLong(string name, long defaultValue = 0L) => longs.TryGetValue(name, out var value) ? value : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => ints.TryGetValue(name, out var value) ? value : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => ints.TryGetValue(name, out var value) ? value != 0 : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    public bool m_persistent;
    public bool m_syncInitialScale;
    private ZDO m_zdo;
    private readonly Dictionary<string, Action<long, object[]>> handlers = new Dictionary<string, Action<long, object[]>>();

    // An object made in a running world gets its ZDO, owned by this peer.
    private void Awake()
    {
        if (ZNet.instance) m_zdo = new ZDO(ZNet.instance.m_sessionID);
    }

    private void OnDestroy() => m_zdo = null;

    public bool IsValid() => m_zdo != null;

    public ZDO GetZDO() => m_zdo;

    public bool IsOwner() => m_zdo != null && ZNet.instance && m_zdo.GetOwner() == ZNet.instance.m_sessionID;

    public void Register<T>(string name, Action<long, T> method) => handlers[name] = (sender, arguments) => method(sender, (T)arguments[0]);

    /// <summary>Sends to the owner of this object's ZDO.</summary>
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo.GetOwner(), method, parameters);

    /// <summary>Sends to one peer, or to every peer with target 0.</summary>
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        var self = ZNet.instance.m_sessionID;
        if ((target == 0L || target == self) && handlers.TryGetValue(method, out var handler)) handler(self, parameters);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab.name == name);

    /// <summary>Removes a placed object from the world, with its ZDO.</summary>
    public void Destroy(GameObject target) => UnityEngine.Object.Destroy(target);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item.name == name);
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData { }
}

/// <summary>The pieces that a building tool offers.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled;
    }
}

public class Piece : MonoBehaviour
{
    public string m_name;
    public string m_description;
    public string m_category;
    public string m_craftingStation;
    public bool m_groundOnly;
    public Sprite m_icon;
    public EffectList m_placeEffect = new EffectList();
    public Requirement[] m_resources = new Requirement[0];

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount;
        public bool m_recover;
    }
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public bool m_noRoofWear;
    public EffectList m_destroyedEffect = new EffectList();
}

public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_syncScale;
    public bool m_syncBodyVelocity;
    public bool m_characterParentSync;
}

/// <summary>A ward: inside its radius only its creator may build and use things.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> areas = new List<PrivateArea>();
    public float m_radius = 32f;
    public bool m_enabled = true;
    public long m_creator;

    private void OnEnable() => areas.Add(this);

    private void OnDisable() => areas.Remove(this);

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        var self = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
        return !areas.Any(area => area.m_enabled && area.m_creator != self && Vector3.Distance(area.transform.position, point) <= area.m_radius + radius);
    }
}
