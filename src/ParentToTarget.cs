/*
 * Only on the server, spawns the parent's network object, then creates the plugin's physics region
 * prefab under it at this object's pose and spawns it too; Spawn(true) ties both to scene
 * unloading.
 */
using Unity.Netcode;
using UnityEngine;

namespace Tartarus;

public class ParentToTarget : MonoBehaviour
{
    public Transform specifiedParent = null;
    public GameObject objectToSpawn;
    
    public void Start()
    {
        if (NetworkManager.Singleton.IsServer)
        {
            objectToSpawn = Plugin.physicsRegion1;
            specifiedParent.GetComponent<NetworkObject>().Spawn(true);
            GameObject spawnedPhysics = Instantiate(objectToSpawn, transform.position, transform.rotation, specifiedParent);
            spawnedPhysics.GetComponent<NetworkObject>().Spawn(true);
            spawnedPhysics.transform.parent = specifiedParent;
        }
    }
}
