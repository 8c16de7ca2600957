/*
 * Reverses a string by UTF-16 code units, so "abc" becomes "cba"; a null string throws.
 */
using System;
using System.Linq;

namespace App.Core
{
    internal static class StringExtensions
    {
        public static string Reverse(this string text)
        {
            var chars = text.ToCharArray();

            Array.Reverse(chars);

            return new string(chars);
        }
    }
}
