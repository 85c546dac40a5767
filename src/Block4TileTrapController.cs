/*
 * Relays a pressed plate number from any client through the server to every client, where it
 * selects the spear to release, so plateNum must be a valid index into block4SpearControllers.
 */
using System.Collections.Generic;
using Unity.Netcode;

namespace Tartarus {
    public class Block4TileTrapController : NetworkBehaviour
    {
        public List<Block4SpearController> block4SpearControllers = new();
        public void PressPlate(int plateNum)
        {
            PressPlateServerRpc(plateNum);
        }

        [ServerRpc(RequireOwnership = false)]
        public void PressPlateServerRpc(int plateNum)
        {
            PressPlateClientRpc(plateNum);
        }

        [ClientRpc]
        public void PressPlateClientRpc(int plateNum)
        {
            block4SpearControllers[plateNum].ReleaseSpear();
        }
    }
}
