/*
 * Moves the local player to telePoint's position whenever Teleport is called.
 */
using UnityEngine;

namespace Tartarus;

public class NormalTeleport : MonoBehaviour
{
    [SerializeField] private Transform telePoint;
    
    public void Teleport()
    {
        GameNetworkManager.Instance.localPlayerController.TeleportPlayer(telePoint.position);
    }
}
