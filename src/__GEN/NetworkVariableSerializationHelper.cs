/*
 * Registers an empty InitializeSerialization method for Unity to run on load.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using Unity.Netcode;

namespace __GEN
{
    class NetworkVariableSerializationHelper
    {
        [RuntimeInitializeOnLoadMethod]
        internal static void InitializeSerialization()
        {
        }
    }
}
