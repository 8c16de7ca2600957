/*
 * Turns a license XML document into a LicenseInfo with its products and features. ToLicenseInfo
 * first calls ReadLicenseInfo, which reads the top-level values and sets a status from the XML
 * signature and the last-online date, and then attaches the products. The Read helpers map a
 * missing node or unparsable text to 0, false, null or an empty string. ParseProduct and
 * ParseFeature, by contrast, dereference required nodes directly and throw when those are absent.
 * Product and feature lists are built inside SafeInvokeExtensions.TryInvoke, which is given an
 * empty-list factory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using DistributedLicense.License;
using App.Resources;

namespace App.Core
{
    internal static class LicenseXmlParser
    {
        public static LicenseInfo ToLicenseInfo(this XmlDocument document)
        {
            return document.ReadLicenseInfo().WithProducts(ReadProducts(document).ToList());
        }

        private static IEnumerable<Product> ReadProducts(XmlDocument document)
        {
            return SafeInvokeExtensions.TryInvoke<XmlNodeList, List<Product>>(
                document.SelectNodes(StringTable.GetString93()),
                nodes => nodes.Cast<XmlNode>().Select((node, index) => ParseProduct(node, index)).ToList(),
                () => new List<Product>(),
                null);
        }

        private static Product ParseProduct(XmlNode node, int index)
        {
            // If SelectSingleNode returns null, reading Value throws NullReferenceException.
            var code = node.SelectSingleNode(StringTable.GetString94()).Value;
            var features = ReadFeatures(node).ToList();
            // Products are numbered from 1 in document order, so the first node gets number 1.
            return new Product(index + 1, code, features);
        }

        private static IEnumerable<Feature> ReadFeatures(XmlNode node)
        {
            return SafeInvokeExtensions.TryInvoke<XmlNodeList, List<Feature>>(
                node.SelectNodes(StringTable.GetString95()),
                nodes => nodes.Cast<XmlNode>().Select(featureNode => featureNode.ParseFeature()).ToList(),
                () => new List<Feature>(),
                null);
        }

        private static Feature ParseFeature(this XmlNode node)
        {
            var value = node.SelectSingleNode(StringTable.GetString228()).ReadInt();
            // The attribute indexer returns null for a missing attribute, so reading Value throws
            // there.
            var code = node.Attributes[StringTable.GetString229()].Value;
            var validBeforeDate = node.SelectSingleNode(StringTable.GetString230()).ReadDate();
            var expired = validBeforeDate.IsExpired();
            // An XmlAttribute is an XmlNode, so ReadInt applies and a missing or non-numeric value
            // gives 0.
            var cores = node.Attributes[StringTable.GetString231()].ReadInt();

            // A cores value of 0, whether written as 0 or missing, is stored as null.
            return new Feature(value, code, expired, validBeforeDate, cores != 0 ? cores : default(int?));
        }

        private static bool IsExpired(this DateTimeOffset? date)
        {
            // Compares calendar dates only. A date of today is not expired, yesterday is, and null
            // never expires.
            return date.HasValue && DateTimeOffset.UtcNow.Date > date.Value.Date;
        }

        private static string ReadText(this XmlDocument document, string xPath)
        {
            var textNode = document.SelectSingleNode(xPath);

            // A missing node yields an empty string, never null.
            return textNode == null ? string.Empty : textNode.Value;
        }

        /// <summary>
        /// Registers a namespace prefix so the XPath can find the signature element, then verifies
        /// it with the RSA key from CreateRsaFromThirdKey. A document without that element counts
        /// as unsigned and returns false.
        /// </summary>
        private static bool HasValidSignature(this XmlDocument document)
        {
            var rsa = RsaKeys.CreateRsaFromThirdKey();
            var ns = new XmlNamespaceManager(document.NameTable);
            ns.AddNamespace(StringTable.GetString96(), StringTable.GetString97());

            var signatureElement = (XmlElement)document.SelectSingleNode(StringTable.GetString98(), ns);
            if (signatureElement == null)
            {
                return false;
            }

            var signedXml = new SignedXml(document);
            signedXml.LoadXml(signatureElement);

            return signedXml.CheckSignature(rsa);
        }

        /// <summary>
        /// The signature check runs first, so a document with both a bad signature and an expired
        /// date reports InvalidSignature.
        /// </summary>
        private static LicenseStatus GetLicenseStatus(this XmlDocument document, bool expired)
        {
            // Validates the signature from the saved file.
            if (!document.HasValidSignature())
            {
                return LicenseStatus.InvalidSignature;
            }

            // Validates license cache stored date
            if (expired)
            {
                return LicenseStatus.InvalidExpired;
            }

            return LicenseStatus.Valid;
        }

        private static LicenseInfo ReadLicenseInfo(this XmlDocument document)
        {
            var licenseId = document.ReadText(StringTable.GetString99());
            var number = document.SelectSingleNode(StringTable.GetString100()).ReadInt();
            var expirationDays = document.SelectSingleNode(StringTable.GetString101()).ReadInt();
            var validityDaysNode = document.SelectSingleNode(StringTable.GetString102());
            // A missing, zero or unparsable value defaults to 30. For example, text 0 gives 30,
            // while 45 gives 45.
            var validityDays = validityDaysNode.ReadInt() == 0 ? 30 : validityDaysNode.ReadInt();
            var numberOfDaysToReactivation = document.SelectSingleNode(StringTable.GetString103()).ReadInt();
            var allowRenting = document.SelectSingleNode(StringTable.GetString104()).ReadBool();
            var allowPerpetual = document.SelectSingleNode(StringTable.GetString105()).ReadBool();
            var licenseData = document.ReadText(StringTable.GetString106());

            var lastOnline = document.SelectSingleNode(StringTable.GetString107()).ReadDate();
            // Expiry here depends on the last-online date: last online yesterday means expired
            // today, and no date means not expired.
            var expired = lastOnline.IsExpired();

            var licenseStatus = document.GetLicenseStatus(expired);
            var fistLaunchDays = document.SelectSingleNode(StringTable.GetString108()).ReadInt();

            var result = new LicenseInfo(
                licenseId, number, licenseData,
                lastOnline, expirationDays,
                fistLaunchDays, licenseStatus,
                validityDays,
                numberOfDaysToReactivation,
                allowRenting, allowPerpetual);

            return result;
        }

        private static bool ReadBool(this XmlNode node)
        {
            // True only for text that bool.TryParse reads as true. A missing node or any other
            // text gives false.
            return node != null && bool.TryParse(node.Value, out var result) && result;
        }

        private static int ReadInt(this XmlNode node)
        {
            // Returns 0 for a missing node, an empty value, or non-integer text such as 12.5.
            return node == null || !int.TryParse(node.Value, out var result) ? 0 : result;
        }

        private static DateTimeOffset? ReadDate(this XmlNode node)
        {
            // Keeps only the date part of a parsed value and drops the time. Missing or unparsable
            // text gives null.
            return node == null || !DateTimeOffset.TryParse(node.Value, out var result) ?
                default(DateTimeOffset?) :
                (DateTimeOffset)result.Date;
        }
    }
}
