/*
 * Reads an embedded resource of this assembly as text. It builds the manifest name by swapping '/'
 * for '.' and adding a fixed prefix, so "a/b.txt" becomes that prefix plus "a.b.txt".
 */
using System;
using System.IO;
using System.Reflection;
using App.Resources;

namespace App.Core
{
    internal static class EmbeddedResourceReader
    {
        private static readonly Assembly ResourceAssembly = typeof(EmbeddedResourceReader).GetTypeInfo().Assembly;

        public static string ReadEmbeddedResource(string path)
        {
            var resourceName = GetResourceName(path);
            // A name that matches no resource gives a null stream, and the StreamReader
            // constructor then throws ArgumentNullException.
            var stream = ResourceAssembly.GetManifestResourceStream(resourceName);

            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        private static string GetResourceName(string path)
        {
            return StringTable.GetString43() + path.Replace('/', '.');
        }
    }
}
