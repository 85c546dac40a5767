using System;
using System.Collections;
using System.Security.Cryptography;
using UnityEngine;

namespace Tartarus
{
    public static class Ext
    {
        /// <summary>
        /// Runs first, waits the given seconds, then runs then. Start it with StartCoroutine.
        /// </summary>
        public static IEnumerator WaitAndDo(Action first, float seconds, Action then)
        {
            first();
            yield return new WaitForSeconds(seconds);
            then();
        }

        public static float CryptoRandomFloat(float min, float max)
        {
            byte[] bytes = new byte[4];
            using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
                generator.GetBytes(bytes);
            return min + (max - min) * (BitConverter.ToUInt32(bytes, 0) / (float)uint.MaxValue);
        }

        /// <summary>
        /// max is excluded, so the result can index an array of that size.
        /// </summary>
        public static int CryptoRandomInt(int min, int max)
        {
            return RandomNumberGenerator.GetInt32(min, max);
        }
    }
}
