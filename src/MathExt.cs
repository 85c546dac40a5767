/*
 * Static helpers that wrap numbers into a range and make random rolls and picks. Each random
 * helper has a Unity Random form and an Ext crypto form, and the list overloads copy to an array
 * and call the array form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Tartarus
{
    public class MathExt
    {
        public static float Wrap(float value, float min, float max)
        {
            // Whole numbers wrap over an inclusive range of max - min + 1 steps: Wrap(7, 0, 5)
            // gives 7 - 6 = 1, and Wrap(-1, 0, 5) gives 5.
            if (value % 1f == 0f)
            {
                while (value > max || value < min)
                {
                    if (value > max){
                        value += min - max - 1;
                    }
                    else if (value < min) {
                        value += max - min + 1;
                    }
                }

                return value;
            }

            // previousValue starts out different from value, so the loop runs at least once.
            float previousValue = value + 1f;
            
            // Fractional values wrap over a span of max - min, one step per pass, until a pass
            // changes nothing: Wrap(5.5, 0, 5) gives 0.5.
            while (value != previousValue)
            {
                previousValue = value;
                if (value < min)
                    value = max - (min - value);
                else if (value > max)
                    value = min + (value - max);
            }

            return value;
        }

        public static int Wrap(int value, int min, int max)
        {
            // Same inclusive wrap as the whole-number float path: Wrap(-3, 0, 2) gives -3 + 3 = 0.
            if (value % 1 == 0)
            {
                while (value > max || value < min)
                {
                    if (value > max)
                    {
                        value += min - max - 1;
                    }
                    else if (value < min)
                    {
                        value += max - min + 1;
                    }
                }

                return value;
            }

            int previousValue = value + 1;

            while (value != previousValue)
            {
                previousValue = value;
                if (value < min)
                    value = max - (min - value);
                else if (value > max)
                    value = min + (value - max);
            }

            return value;
        }

        public static bool Chance(float chance)
        {
            // Unity's float Range includes both ends, so Chance(0) is never true and Chance(0.25)
            // is true about a quarter of the time.
            return chance > UnityEngine.Random.Range(0f, 1f);
        }

        public static bool CryptoChance(float chance)
        {
            return chance > Ext.CryptoRandomFloat(0f, 1f);
        }

        public static T Choose<T>(params T[] array)
        {
            int size = array.Length;
            // The int Range excludes size, giving indices 0 to size - 1; for an empty array Range
            // returns 0 and the indexing throws.
            return array[UnityEngine.Random.Range(0, size)];
        }

        public static T Choose<T>(List<T> list)
        {
            return Choose<T>(list.ToArray());
        }

        public static T CryptoChoose<T>(params T[] array)
        {
            int size = array.Length;
            return array[Ext.CryptoRandomInt(0, size)];
        }

        public static T CryptoChoose<T>(List<T> list)
        {
            return CryptoChoose<T>(list.ToArray());
        }


    }
}
