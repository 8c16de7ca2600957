/*
 * Creates RSA objects from four XML key strings held in StringTable. Each public method makes a
 * new RSACryptoServiceProvider and passes it, with one string, to ImportXmlKey. ImportXmlKey reads
 * the child elements of the document root into RSAParameters and imports them into that provider.
 * Each call returns a new instance, so callers do not share key objects.
 */
namespace App.Core
{
    using App.Resources;
    using System;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Xml;

    internal static class RsaKeys
    {
        public static RSA CreateRsaFromFirstKey()
        {
            return new RSACryptoServiceProvider().ImportXmlKey(StringTable.GetString24());
        }

        public static RSA CreateRsaFromSecondKey()
        {
            return new RSACryptoServiceProvider().ImportXmlKey(StringTable.GetString25());
        }

        public static RSA CreateRsaFromThirdKey()
        {
            return new RSACryptoServiceProvider().ImportXmlKey(StringTable.GetString26());
        }

        public static RSA CreateRsaFromFourthKey()
        {
            return new RSACryptoServiceProvider().ImportXmlKey(StringTable.GetString27());
        }

        /// <summary>
        /// Reads only the direct children of the root, ignores unknown element names, and leaves a
        /// parameter null when its element is empty.
        /// </summary>
        private static RSA ImportXmlKey(this RSA rsa, string xml)
        {
            var parameters = new RSAParameters();
            var doc = new XmlDocument();
            doc.LoadXml(xml);

            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                switch (node.Name)
                {
                    // A when guard is used because these names come from method calls and cannot
                    // be constant case labels; P, Q and D are matched literally.
                    case var name when name == StringTable.GetString28():
                        parameters.Modulus = string.IsNullOrEmpty(node.InnerText) ? null : Convert.FromBase64String(node.InnerText);
                        break;

                    case var name when name == StringTable.GetString29():
                        parameters.Exponent = string.IsNullOrEmpty(node.InnerText) ? null : Convert.FromBase64String(node.InnerText);
                        break;

                    case "P":
                        parameters.P = string.IsNullOrEmpty(node.InnerText) ? null : Convert.FromBase64String(node.InnerText);
                        break;

                    case "Q":
                        parameters.Q = string.IsNullOrEmpty(node.InnerText) ? null : Convert.FromBase64String(node.InnerText);
                        break;

                    case var name when name == StringTable.GetString31():
                        parameters.DP = string.IsNullOrEmpty(node.InnerText) ? null : Convert.FromBase64String(node.InnerText);
                        break;

                    case var name when name == StringTable.GetString32():
                        parameters.DQ = string.IsNullOrEmpty(node.InnerText) ? null : Convert.FromBase64String(node.InnerText);
                        break;

                    case var name when name == StringTable.GetString30():
                        parameters.InverseQ = string.IsNullOrEmpty(node.InnerText) ? null : Convert.FromBase64String(node.InnerText);
                        break;

                    case "D":
                        parameters.D = string.IsNullOrEmpty(node.InnerText) ? null : Convert.FromBase64String(node.InnerText);
                        break;
                }
            }

            // Imports whatever was collected, so a document holding only modulus and exponent
            // yields a public-only key.
            rsa.ImportParameters(parameters);

            return rsa;
        }
	}
}
