// Stand-in for Photon PUN 2 (ExitGames.Client.Photon.Hashtable, Photon.Realtime.Room / Player, Photon.Pun.PhotonNetwork).
// There is no network: one in-process "server" room that the local client and the host (acting as the other
// clients) share. Property changes apply at once; compare-and-set is checked against the room's current values.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    /// <summary>Photon's property table: a missing key reads null; enumerates as DictionaryEntry.</summary>
    public class Hashtable : System.Collections.Hashtable
    {
        public Hashtable() { }
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        internal Player(int actorNumber) { ActorNumber = actorNumber; }

        public int ActorNumber { get; }
        /// <summary>A player who dropped but may come back. Host side: settable.</summary>
        public bool IsInactive { get; set; }
        public bool IsLocal => Photon.Pun.PhotonNetwork.LocalPlayer == this;
    }

    public class Room
    {
        public Hashtable CustomProperties { get; } = new Hashtable();
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int MasterClientId { get; private set; }

        /// <summary>Applies all of props only if every expected value still matches (a null expected value matches a
        /// missing key). A null value removes its key. Returns whether the request was sent (the room is the current
        /// one and props is not empty), not whether it applied.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null)
        {
            if (propertiesToSet == null || propertiesToSet.Count == 0 || Photon.Pun.PhotonNetwork.CurrentRoom != this) return false;
            Apply(propertiesToSet, expectedProperties);
            return true;
        }

        // ---- host side: what other clients and the server do ----

        /// <summary>As another client would: compare-and-set on the server. Returns whether it applied.</summary>
        public bool Apply(Hashtable propertiesToSet, Hashtable expectedProperties = null)
        {
            if (expectedProperties != null)
                foreach (System.Collections.DictionaryEntry e in expectedProperties)
                    if (!Same(CustomProperties[e.Key], e.Value)) return false;
            foreach (var e in propertiesToSet.Cast<System.Collections.DictionaryEntry>().ToList()) // a copy: props may be CustomProperties itself
            {
                if (e.Value == null) CustomProperties.Remove(e.Key);
                else CustomProperties[e.Key] = e.Value is Array a ? a.Clone() : e.Value; // values travel by copy
            }
            return true;
        }

        public Player AddPlayer(int actor)
        {
            if (actor <= 0) throw new ArgumentOutOfRangeException(nameof(actor));
            if (!Players.TryGetValue(actor, out var p)) Players[actor] = p = new Player(actor);
            p.IsInactive = false;
            if (MasterClientId == 0) MasterClientId = actor;
            return p;
        }

        /// <summary>The actor leaves the room. If it was the master, the lowest remaining active actor becomes master.
        /// Removing the local actor of the current room leaves the room.</summary>
        public void RemovePlayer(int actor)
        {
            if (!Players.TryGetValue(actor, out var p)) return;
            if (p.IsLocal && Photon.Pun.PhotonNetwork.CurrentRoom == this) { Photon.Pun.PhotonNetwork.LeaveRoom(); return; }
            Players.Remove(actor);
            if (MasterClientId == actor)
                MasterClientId = Players.Values.Where(x => !x.IsInactive).Select(x => x.ActorNumber).DefaultIfEmpty(0).Min();
        }

        public void SetMaster(int actor)
        {
            if (!Players.ContainsKey(actor)) throw new ArgumentException("No actor " + actor + " in the room.", nameof(actor));
            MasterClientId = actor;
        }

        static bool Same(object current, object expected)
        {
            if (expected == null) return current == null;
            if (current is int[] a && expected is int[] b) return a.SequenceEqual(b);
            return expected.Equals(current);
        }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        static PhotonNetwork() { UnityEngine.Engine.Resetting += Reset; }

        static readonly Player Nobody = new Player(-1);

        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool OfflineMode { get; set; }
        /// <summary>The local client; ActorNumber -1 outside a room.</summary>
        public static Player LocalPlayer { get; private set; } = Nobody;
        public static bool IsMasterClient => OfflineMode || CurrentRoom == null || CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;

        /// <summary>Milliseconds of the server clock (follows Time.unscaledTime); wraps around like an int; never 0.</summary>
        public static int ServerTimestamp
        {
            get
            {
                int ms = unchecked((int)(long)(UnityEngine.Time.unscaledTime * 1000.0) + 1);
                return ms == 0 ? 1 : ms;
            }
        }

        // ---- host side ----

        /// <summary>Go into a new room as actor localActor, with the other actors present; localActor is master.
        /// Leaves the current room first. OfflineMode is left as it is.</summary>
        public static Room JoinRoom(int localActor, params int[] others)
        {
            LeaveRoom();
            var room = new Room();
            LocalPlayer = room.AddPlayer(localActor);
            foreach (int actor in others ?? Array.Empty<int>()) room.AddPlayer(actor);
            room.SetMaster(localActor);
            CurrentRoom = room;
            return room;
        }

        /// <summary>JoinRoom as actor 1 (the master) with the others.</summary>
        public static Room CreateRoom(params int[] others) => JoinRoom(1, others);

        public static void LeaveRoom() { CurrentRoom = null; LocalPlayer = Nobody; }

        /// <summary>Back to the starting state (runs on UnityEngine.Engine.Reset).</summary>
        public static void Reset() { LeaveRoom(); OfflineMode = false; }
    }
}
