// Stand-in for Photon PUN 2 (Photon.Pun, Photon.Realtime): views, RPCs by name to [PunRPC]
// methods, the master client and buffering. Calls for other players go to the room that the host
// sets up, which queues them for each other client; offline only the local call runs. It is not
// Photon and talks to no server.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Realtime
{
    public sealed class Player
    {
        internal Player(int actorNumber)
        {
            ActorNumber = actorNumber;
        }

        public int ActorNumber { get; }

        public override string ToString() => "Player " + ActorNumber;
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, AllBuffered, OthersBuffered }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute
    {
    }

    public struct PhotonMessageInfo
    {
        public Player Sender;
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        private PhotonView _photonView;

        public PhotonView photonView => _photonView ? _photonView : _photonView = GetComponent<PhotonView>();
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;
        public Player Owner;

        public bool IsMine => Owner == PhotonNetwork.LocalPlayer;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target == RpcTarget.All || target == RpcTarget.AllBuffered)
            {
                Invoke(PhotonNetwork.LocalPlayer, methodName, parameters);
            }

            if (PhotonNetwork.InRoom)
            {
                PhotonNetwork.RoomSend?.Invoke(ViewID, methodName, parameters, target == RpcTarget.AllBuffered || target == RpcTarget.OthersBuffered);
            }
        }

        /// <summary>Calls the [PunRPC] method of that name on this view's object, adding the message info where it takes one.</summary>
        internal void Invoke(Player sender, string methodName, object[] parameters)
        {
            foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>())
            {
                MethodInfo method = behaviour.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method == null || method.GetCustomAttribute<PunRPC>() == null) continue;
                object[] args = parameters;
                ParameterInfo[] declared = method.GetParameters();
                if (declared.Length == parameters.Length + 1 && declared[^1].ParameterType == typeof(PhotonMessageInfo))
                {
                    args = parameters.Append(new PhotonMessageInfo { Sender = sender }).ToArray();
                }

                try
                {
                    method.Invoke(behaviour, args);
                }
                catch (TargetInvocationException ex)
                {
                    Console.Error.WriteLine($"Exception in RPC {methodName}: {ex.InnerException}");
                }
            }
        }
    }

    public static class PhotonNetwork
    {
        private static readonly Dictionary<int, Player> Players = new Dictionary<int, Player>();
        private static readonly Queue<(int sender, int viewId, string method, object[] args)> Incoming = new Queue<(int, int, string, object[])>();

        public static bool InRoom { get; set; }
        public static Player LocalPlayer { get; set; } = GetPlayer(1);
        public static Player MasterClient { get; set; } = GetPlayer(1);
        public static bool IsMasterClient => InRoom && MasterClient == LocalPlayer;

        /// <summary>Set by the host: hands a call (view ID, method, arguments, buffered) to the room for the other players.</summary>
        public static Action<int, string, object[], bool> RoomSend;
        /// <summary>Set by the host: drops the room's buffered calls of that view and method.</summary>
        public static Action<int, string> RoomRemoveBuffered;

        public static void RemoveBufferedRPCs(int viewID, string methodName)
        {
            RoomRemoveBuffered?.Invoke(viewID, methodName);
        }

        public static Player GetPlayer(int actorNumber)
        {
            if (!Players.TryGetValue(actorNumber, out Player player)) Players[actorNumber] = player = new Player(actorNumber);
            return player;
        }

        /// <summary>The room queues a call from another player; it runs at this client's next frame.</summary>
        public static void Receive(int senderActor, int viewId, string methodName, object[] parameters)
        {
            Incoming.Enqueue((senderActor, viewId, methodName, parameters));
        }

        /// <summary>Runs the queued calls on the views they name; a call for a view this client lacks is dropped.</summary>
        public static void DispatchIncoming()
        {
            while (Incoming.Count > 0)
            {
                var call = Incoming.Dequeue();
                PhotonView view = UnityEngine.Object.FindObjectsByType<PhotonView>(FindObjectsSortMode.None).FirstOrDefault(v => v.ViewID == call.viewId);
                if (view) view.Invoke(GetPlayer(call.sender), call.method, call.args);
            }
        }
    }
}
