/*
 * Holds one shared Aes instance whose IV and key are decoded from Base64 strings in StringTable on
 * first use of the class; Aes() returns that instance.
 */
namespace App.Core
{
    using System;
    using System.Security.Cryptography;
    using App.Resources;

    internal static class AesCipher
	{
		private static readonly Aes aes;

		static AesCipher()
        {
            aes = System.Security.Cryptography.Aes.Create();
			Aes().IV = Convert.FromBase64String(StringTable.GetString22());
			Aes().Key = Convert.FromBase64String(StringTable.GetString23());
		}

		public static Aes Aes()
        {
            return aes;
        }
	}
}
