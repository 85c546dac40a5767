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

        /// <summary>
        /// 24 random bits fill a float's mantissa exactly, so the result stays below max.
        /// </summary>
        public static float CryptoRandomFloat(float min, float max)
        {
            return min + (max - min) * (RandomNumberGenerator.GetInt32(1 << 24) / (float)(1 << 24));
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
