/*
 * Stand-in for Photon networking (Photon.Pun), which cannot be had here: the connection state that
 * the host sets, views with IDs, and RPCs. An RPC to RpcTarget.All runs the named method of the
 * components on the view's object here at once, as this client is one of all.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget { All }

    public static class PhotonNetwork
    {
        /// <summary>Set by the host once it is connected.</summary>
        public static bool IsConnected { get; set; }

        /// <summary>Set by the host when this client is the room's master client.</summary>
        public static bool IsMasterClient { get; set; }
    }

    public class PhotonView : MonoBehaviour
    {
        private static int _nextViewId = 1;

        public int ViewID { get; set; }

        private void Awake() => ViewID = _nextViewId++;

        public static PhotonView Find(int viewID)
        {
            return UnityEngine.Object.FindObjectsByType<PhotonView>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .FirstOrDefault(view => view.ViewID == viewID);
        }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            var calls = gameObject.components.OfType<MonoBehaviour>()
                .Select(c => (component: c, method: c.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)))
                .Where(call => call.method != null).ToArray();
            if (calls.Length == 0) throw new MissingMethodException($"No RPC method {methodName} on {name}");
            foreach (var call in calls) call.method.Invoke(call.component, BindingFlags.DoNotWrapExceptions, null, parameters, null);
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }
}
