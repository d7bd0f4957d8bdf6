/*
 * Adds a Contains overload to string that matches a substring under a given StringComparison, such
 * as a case-insensitive one.
 */
using System;

namespace TorlaRa.CRM.BRIDEVIK.DocumentUploader
{
    public static class StringExtensions
    {
        public static bool Contains(this string str, string substring, StringComparison comp)
        {
            bool blnReturn = false;

            // A null or empty substring counts as found, so "abc" with "" returns true.
            if (string.IsNullOrEmpty(substring))
            {
                blnReturn = true;
            }
            else
            {
                blnReturn = (str.IndexOf(substring, comp) >= 0);
            }

            return blnReturn;
        }
    }
}
