/*
 * Provides static helpers that check strings against regular expressions (dotted IPv4 addresses,
 * positive or non-negative integers, positive decimals) and find or slice byte sequences inside
 * byte arrays.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace CyleNix.Properties
{
    class Parser
    {
        /// <summary>
        /// 是否為正常的IP位置
        /// </summary>
        /// <param name="_IP">IP位置</param>
        /// <returns>True or False</returns>
        public static bool IsIP(String _IP)
        {
            Regex r = new Regex(@"^(([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])\.){3}([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])$");
            return r.IsMatch(_IP);
        }

        /// <summary>
        /// 是否為正整數
        /// </summary>
        /// <param name="_Integer">判斷是否為正整數</param>
        /// <returns>true or false</returns>
        public static bool IsPositiveIntegerWithoutDot(String _Integer)
        {
            // Zero and leading zeros are rejected: "7" matches, "0" and "007" do not.
            Regex r = new Regex("^[1-9][0-9]*$");
            return r.IsMatch(_Integer);
        }

        /// <summary>
        /// 是否為大於等於0的正整數
        /// </summary>
        /// <param name="_Integer"></param>
        /// <returns></returns>
        public static bool IsZeroOrPositiveIntegerWithoutDot(string _Integer)
        {
            Regex r = new Regex("^(0|([1-9][0-9]*))$");
            return r.IsMatch(_Integer);
        }

        /// <summary>
        /// 是否為正實數
        /// </summary>
        /// <param name="_Integer">判斷是否為正實數</param>
        /// <returns>true or false</returns>
        public static bool IsPositiveIntegerWithDot(String _Integer)
        {
            // The whole-number part must start with 1-9, so "1.5" matches but "0.5" and "1." do
            // not.
            Regex r = new Regex(@"^[1-9][0-9]*(\.[0-9]+)?$");
            return r.IsMatch(_Integer);
        }

        /// <summary>
        /// On a mismatch, i -= j rewinds to the start of the partial match, and the loop's i++
        /// resumes one byte later. Example: array {1,2,3,2,3,4}, pattern {3,4}, offset 0 matches at
        /// 4-5, returning 4 when StartIdx is true and 5 when false.
        /// </summary>
        public static int IndexOfByteArray(byte[] array, byte[] pattern, int offset, bool StartIdx)
        {
            int j = 0;

            for (int i = offset; i < array.Length; i++)
            {
                if (array[i] == pattern[j])
                    j++;
                else
                {
                    i -= j;
                    j = 0;
                }

                if (pattern.Length == j)
                {
                    if (StartIdx) return i - pattern.Length + 1;
                    else return i;
                }
            }

            //找不到pattern就回傳-1吧
            return -1;
        }

        public static byte[] SubByteArray(byte[] array, int start, int end)
        {
            // end is inclusive, so start 2 and end 4 take 3 bytes; Skip and Take trim ranges past
            // the array, and end below start gives an empty array.
            return array.Skip(start).Take((end - start) + 1).ToArray();
        }

    }
}
