// Stand-in for the host game's networking in its host mode: ZNet, ZNetPeer, ISocket, ZPackage and
// ZRoutedRpc. Nothing goes over a wire: calls to the host run at once, calls to peers are recorded.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public interface ISocket
{
    string GetHostName();
}

// A joined player's connection; only its host name is ever asked for (the admin list).
public class PeerSocket : ISocket
{
    private readonly string m_hostName;

    public PeerSocket(string hostName)
    {
        m_hostName = hostName;
    }

    public string GetHostName()
    {
        return m_hostName;
    }
}

public class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";
    public ISocket m_socket;
    public bool m_ready = true;

    public bool IsReady()
    {
        return m_ready;
    }
}

// The host: it is the server and also plays, so it has no server peer of its own.
public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public List<string> m_adminList = new List<string>();
    public long m_worldUID = 7301946852L;

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private Vector3 m_referencePosition;
    private static long s_nextPeerUid = 2000000L;
    private static long s_nextPlayerID = 9000L;

    private void Awake()
    {
        instance = this;
    }

    public bool IsServer() => true;
    public bool IsDedicated() => false;
    public long GetWorldUID() => m_worldUID;
    public ZNetPeer GetServerPeer() => null;
    public List<ZNetPeer> GetPeers() => m_peers;

    public List<ZNetPeer> GetConnectedPeers()
    {
        return m_peers.FindAll(p => p.IsReady());
    }

    public ZNetPeer GetPeer(long uid)
    {
        return m_peers.Find(p => p.m_uid == uid);
    }

    public bool IsAdmin(string hostName)
    {
        return m_adminList.Contains(hostName);
    }

    public void SetReferencePosition(Vector3 pos)
    {
        m_referencePosition = pos;
    }

    // The local player decides what is loaded while one exists, as in the game.
    public Vector3 GetReferencePosition()
    {
        Player player = Player.m_localPlayer;
        return player != null ? player.transform.position : m_referencePosition;
    }

    // Stand-in extra: a player joins. Their character ZDO has no prefab, so no body is built for it.
    public ZNetPeer AddPeer(string playerName, bool admin)
    {
        var peer = new ZNetPeer
        {
            m_uid = ++s_nextPeerUid,
            m_playerName = playerName,
            m_socket = new PeerSocket("host-" + playerName),
        };
        if (ZDOMan.instance != null)
        {
            ZDO character = ZDOMan.instance.CreateNewZDO(Vector3.zero, 0);
            character.SetOwner(peer.m_uid);
            character.Set(ZDOVars.s_playerID, ++s_nextPlayerID);
            character.Set(ZDOVars.s_playerName, playerName);
            peer.m_characterID = character.m_uid;
        }
        if (admin)
        {
            m_adminList.Add(peer.m_socket.GetHostName());
        }
        m_peers.Add(peer);
        return peer;
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_stream = new MemoryStream();
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(bool v) => m_writer.Write(v);
    public void Write(int v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");

    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }

    public void Write(Quaternion q)
    {
        m_writer.Write(q.x);
        m_writer.Write(q.y);
        m_writer.Write(q.z);
        m_writer.Write(q.w);
    }

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public bool ReadBool() => m_reader.ReadBoolean();
    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public string ReadString() => m_reader.ReadString();

    public Vector3 ReadVector3()
    {
        float x = ReadSingle();
        float y = ReadSingle();
        return new Vector3(x, y, ReadSingle());
    }

    public Quaternion ReadQuaternion()
    {
        float x = ReadSingle();
        float y = ReadSingle();
        float z = ReadSingle();
        return new Quaternion(x, y, z, ReadSingle());
    }

    public ZDOID ReadZDOID()
    {
        long user = ReadLong();
        return new ZDOID(user, ReadUInt());
    }

    public byte[] GetArray()
    {
        return m_stream.ToArray();
    }

    public int GetPos() => (int)m_stream.Position;
    public int Size() => (int)m_stream.Length;
}

// Calls to the host run at once; peers exist only as names, so their calls are recorded and printed.
public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    // Stand-in extra: every call a peer would have received, as "peerName:method".
    public List<string> Sent = new List<string>();

    private readonly Dictionary<string, System.Delegate> m_functions = new Dictionary<string, System.Delegate>();

    public ZRoutedRpc(bool server = true)
    {
        instance = this;
    }

    public long GetServerPeerID()
    {
        return ZDOMan.GetSessionID();
    }

    public void Register<T>(string name, System.Action<long, T> f) => m_functions[name] = f;

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        long self = ZDOMan.GetSessionID();
        if (targetPeerID == Everybody || targetPeerID == self)
        {
            Deliver(self, targetZDO, methodName, parameters);
        }
        if (targetPeerID == self || ZNet.instance == null)
        {
            return;
        }
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            if (targetPeerID == Everybody || peer.m_uid == targetPeerID)
            {
                Sent.Add(peer.m_playerName + ":" + methodName);
                System.Console.WriteLine("RPC to " + peer.m_playerName + ": " + methodName);
            }
        }
    }

    // Stand-in extra: runs the handler as if this call had arrived from the peer 'sender'.
    public void Deliver(long sender, string methodName, params object[] parameters)
    {
        Deliver(sender, ZDOID.None, methodName, parameters);
    }

    // A call aimed at a ZDO goes to its loaded instance; as in the game, it is dropped without one.
    private void Deliver(long sender, ZDOID targetZDO, string methodName, object[] parameters)
    {
        if (targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(methodName, out System.Delegate f))
            {
                Call(f, methodName, sender, parameters);
            }
            return;
        }
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(targetZDO) : null;
        if (zdo != null && ZNetScene.instance != null
            && ZNetScene.instance.m_instances.TryGetValue(zdo, out ZNetView view) && view != null)
        {
            view.HandleRoutedRPC(methodName, sender, parameters);
        }
    }

    // As over the wire, each receiver reads its own copy of a package and numbers arrive as the
    // declared type. A handler that throws is reported, not passed back to the caller.
    internal static void Call(System.Delegate f, string methodName, long sender, object[] parameters)
    {
        System.Reflection.ParameterInfo[] types = f.Method.GetParameters();
        parameters = parameters ?? new object[0];
        var args = new object[parameters.Length + 1];
        args[0] = sender;
        for (int i = 0; i < parameters.Length; i++)
        {
            object arg = parameters[i];
            System.Type want = i + 1 < types.Length ? types[i + 1].ParameterType : null;
            if (arg is ZPackage pkg)
            {
                arg = new ZPackage(pkg.GetArray());
            }
            else if (want != null && arg is System.IConvertible && want.IsPrimitive && arg.GetType() != want)
            {
                arg = System.Convert.ChangeType(arg, want, System.Globalization.CultureInfo.InvariantCulture);
            }
            args[i + 1] = arg;
        }
        try
        {
            f.DynamicInvoke(args);
        }
        catch (System.Exception e)
        {
            System.Exception cause = e is System.Reflection.TargetInvocationException ? e.InnerException : e;
            System.Console.WriteLine("RPC " + methodName + " failed: " + cause);
        }
    }
}
