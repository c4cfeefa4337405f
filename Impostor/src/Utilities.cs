/*
 * Static helpers for byte arrays and the clock: slicing, reversing, prepending, appending and
 * joining bytes, turning bytes into text, and reading Unix time. Each method that returns an array
 * builds a new one and leaves its inputs unchanged. The methods share no state, so they can be
 * called in any order.
 */
using System;

namespace Impostor
{
    class Utilities
    {
        public static byte[] SubArray(byte[] originalArray, int startIndex, int length)
        {
            byte[] result = new byte[length];
            for (int i = 0; i < length; i++)
            {
                // startIndex is a by-value copy, so advancing it does not move the caller's index;
                // a range past the end of originalArray throws IndexOutOfRangeException.
                result[i] = originalArray[startIndex++];
            }
            return result;
        }

        public static byte[] ReverseArray(byte[] array)
        {
            byte[] reversedArray = new byte[array.Length];
            int position = array.Length - 1;
            for (int i = 0; i < reversedArray.Length; i++)
            {
                // Reads backward from the last index, so {1,2,3} becomes {3,2,1}.
                reversedArray[i] = array[position--];
            }
            return reversedArray;
        }

        public static String ArrayToSeparatedString(byte[] array, char separator)
        {
            String arrayToString = "";
            foreach (byte element in array)
            {
                // An empty result marks the first element, so separators only go between values:
                // {1,2,3} with ',' gives "1,2,3".
                if (arrayToString == "")
                {
                    arrayToString += element;
                }
                else
                {
                    arrayToString += separator + element.ToString();
                }
                
            }
            return arrayToString;
        }

        public static String ArrayToString(byte[] array)
        {
            String arrayToString = "";
            foreach (byte element in array)
            {
                if (element == 0)
                {
                    // A zero byte ends the text, so {72,105,0,65} yields "Hi" and the bytes after
                    // the zero are ignored.
                    break;
                }
                // Each byte becomes the char with the same code, 0 to 255.
                arrayToString += ((char)element).ToString();
            }
            return arrayToString;
        }

        internal static byte[] Add(byte newFirstElement, byte[] array)
        {
            byte[] arrayToReturn = new byte[array.Length + 1];
            arrayToReturn[0] = newFirstElement;
            for (int i = 1; i < arrayToReturn.Length; i++)
            {
                // Every element shifts up one slot to make room at index 0.
                arrayToReturn[i] = array[i - 1];
            }

            return arrayToReturn;
        }

        internal static byte[] Add(byte[] array, byte newLastElement)
        {
            byte[] arrayToReturn = new byte[array.Length + 1];
            int i = 0;
            for (; i < array.Length; i++)
            {
                arrayToReturn[i] = array[i];
            }
            // After the loop, i equals array.Length, the one free slot at the end.
            arrayToReturn[i] = newLastElement;

            return arrayToReturn;
        }

        internal static byte[] AddAll(byte[] firstArray, byte[] secondArray)
        {
            byte[] arrayToReturn = new byte[firstArray.Length + secondArray.Length];
            Array.Copy(firstArray, arrayToReturn, firstArray.Length);
            Array.Copy(secondArray, 0, arrayToReturn, firstArray.Length, secondArray.Length);

            return arrayToReturn;
        }

        internal static byte[] MergeArrays(byte[] firstArray, byte[] secondArray, ref int length)
        {
            byte[] arrayToReturn = new byte[firstArray.Length + secondArray.Length];
            Array.Copy(firstArray, arrayToReturn, firstArray.Length);
            Array.Copy(secondArray, 0, arrayToReturn, firstArray.Length, secondArray.Length);
            // Reports the combined length through the ref parameter as well.
            length = arrayToReturn.Length;

            return arrayToReturn;
        }

        public static long GetCurrentUnixTime()
        {
            // The cast drops the fractional seconds, so the result is whole seconds since the Unix
            // epoch.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds;
        }
    }
}
