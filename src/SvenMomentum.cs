/*
 * Carries Momentum Cleave turns and cancels from a client to the server. Send and Cancel act at
 * once on the server and otherwise send a SvenMomentumMessage. On the server, OnReceived routes
 * that message back into Receive or into the cancel path. Receive rejects bad input, then hands a
 * SvenMomentumShot to the controller's cast queue with Execute as the callback, and Execute starts
 * the turn on the active spin.
 */
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SvenMod;

internal static class SvenMomentumNetwork
{
    internal static void Send(CharacterBody body, uint cast, int index, float speed, Vector3 direction)
    {
        if (NetworkServer.active)
            Receive(body, cast, index, speed, direction);
        else
            new SvenMomentumMessage(body.netId, cast, index, speed, direction).Send(NetworkDestination.Server);
    }

    internal static void Receive(CharacterBody body, uint cast, int index, float speed, Vector3 direction)
    {
        // Rejects dead bodies, an index other than 0 or 1, a non-finite or negative speed, and a
        // direction that is non-finite or shorter than about 0.32 (squared length under 0.1).
        if (!NetworkServer.active || !body || !body.healthComponent.alive || index < 0 || index >= 2
            || float.IsNaN(speed) || float.IsInfinity(speed) || speed < 0
            || float.IsNaN(direction.sqrMagnitude) || float.IsInfinity(direction.sqrMagnitude)
            || direction.sqrMagnitude < 0.1f)
            return;
        var sven = body.GetComponent<SvenController>();
        if (!sven)
            return;
        // The direction is normalized here, so later steps can treat it as unit length.
        sven.casts.Submit(cast, 0, index, Time.fixedTime,
            new SvenMomentumShot { body = body, cast = cast, index = index, speed = speed, direction = direction.normalized },
            Execute);
    }

    internal static void Cancel(CharacterBody body, uint cast)
    {
        if (NetworkServer.active)
        {
            // A cancel clears the cast from the queue and also stops an active spin running that
            // cast.
            body.GetComponent<SvenController>()?.casts.Cancel(cast, Time.fixedTime);
            body.GetComponent<SvenController>()?.activeSpin?.Cancel(cast);
        }
        else
            new SvenMomentumMessage(body.netId, cast, 0, 0, Vector3.zero, true).Send(NetworkDestination.Server);
    }

    internal static void Execute(SvenMomentumShot shot)
    {
        // A body that died after its shot was submitted does not start the turn.
        if (shot.body && shot.body.healthComponent.alive)
            shot.body.GetComponent<SvenController>()?.activeSpin?.BeginTurn(shot);
    }
}

/// <summary>
/// One turn of a Momentum Cleave, as the server runs it.
/// </summary>
internal struct SvenMomentumShot
{
    internal CharacterBody body;
    internal uint cast;
    internal int index;
    internal float speed;
    internal Vector3 direction;
}

public sealed class SvenMomentumMessage : INetMessage, ISerializableObject
{
    private NetworkInstanceId body;
    private uint cast;
    /// <summary>
    /// Sent as one byte, so an int index is cut to the range 0 to 255; Receive still rejects
    /// anything but 0 and 1.
    /// </summary>
    private byte index;
    private float speed;
    private Vector3 direction;
    private bool canceled;

    public SvenMomentumMessage() { }
    internal SvenMomentumMessage(NetworkInstanceId id, uint c, int i, float s, Vector3 d, bool cancel = false)
    {
        body = id; cast = c; index = (byte)i; speed = s; direction = d; canceled = cancel;
    }

    /// <summary>
    /// The field order here must match Deserialize exactly, or every later field is read wrongly.
    /// </summary>
    public void Serialize(NetworkWriter w)
    {
        w.Write(body); w.Write(cast); w.Write(index); w.Write(speed); w.Write(direction); w.Write(canceled);
    }

    public void Deserialize(NetworkReader r)
    {
        body = r.ReadNetworkId(); cast = r.ReadUInt32(); index = r.ReadByte();
        speed = r.ReadSingle(); direction = r.ReadVector3(); canceled = r.ReadBoolean();
    }

    public void OnReceived()
    {
        // Only the server acts on this message; a client that receives it ignores it.
        if (!NetworkServer.active)
            return;
        GameObject source = NetworkServer.FindLocalObject(body);
        if (!source)
            return;
        var sven = source.GetComponent<SvenController>();
        if (canceled)
        {
            sven?.casts.Cancel(cast, Time.fixedTime);
            sven?.activeSpin?.Cancel(cast);
            return;
        }
        // Receive checks the body, its alive state and every value again, because the message
        // contents come from a client.
        SvenMomentumNetwork.Receive(source.GetComponent<CharacterBody>(), cast, index, speed, direction);
    }
}
