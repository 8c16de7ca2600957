/*
 * Licence record that outside code can read but not change: every setter is private and most
 * fields are readonly. Changes go through the internal With methods, each of which clones the
 * whole record and alters one value. Calls therefore chain, as in
 * WithStatus(s).WithErrorReason(r), and the instance they start from keeps its old values. Clone
 * copies every field and deep-copies the product list, while the XML and error text strings are
 * shared.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DistributedLicense.License
{
    public class LicenseInfo : ICloneable
    {
        private string _id;
        private readonly bool _allowDeactivationFromVX;
        private readonly bool _allowVirtualMachines;
        private readonly DateTimeOffset? _expirationDate;
        private readonly string _hardwareId;
        private readonly int _version;
        private readonly int _number;
        private readonly int _numberOfDaysToReactivationNeeded;
        private readonly int _licenseDaysLength;
        private int _numberOfSeats;
        private LicenseStatus _licenseStatus;
        private IReadOnlyList<Product> _products;
        private string _xml;
        private string _errorReason;

        /// <summary>
        /// Minimal form: only the id and number are set and the status starts as Valid; other
        /// fields keep their defaults, so Products and XML are null and ExpirationDate is absent.
        /// </summary>
        public LicenseInfo(string id, int number)
        {
            Id = id;
            _number = number;
            LicenseStatus = LicenseStatus.Valid;
        }

        /// <summary>
        /// ErrorReason, XML and Products are not parameters here; Clone sets them after
        /// construction.
        /// </summary>
        public LicenseInfo(string id, int number, string hardwareId, DateTimeOffset? expirationDate, int numberOfSeats, int version, LicenseStatus licenseStatus, int numberOfDaysToReactivationNeeded, int licenseDaysLength, bool allowVirtualMachines, bool allowDeactivationFromVX)
        {
            Id = id;
            _hardwareId = hardwareId;
            _expirationDate = expirationDate;
            _version = version;
            NumberOfSeats = numberOfSeats;
            LicenseStatus = licenseStatus;
            _numberOfDaysToReactivationNeeded = numberOfDaysToReactivationNeeded;
            _licenseDaysLength = licenseDaysLength;
            _allowVirtualMachines = allowVirtualMachines;
            _allowDeactivationFromVX = allowDeactivationFromVX;
            _number = number;
        }

        public string Id { get => _id; private set => _id = value; }
        public bool AllowDeactivationFromVX => _allowDeactivationFromVX;
        public bool AllowVirtualMachines => _allowVirtualMachines;
        public DateTimeOffset? ExpirationDate => _expirationDate;
        public string HardwareId => _hardwareId;
        public int Version => _version;
        public int Number => _number;
        public int NumberOfDaysToReactivationNeeded => _numberOfDaysToReactivationNeeded;
        public int LicenseDaysLength => _licenseDaysLength;
        public int NumberOfSeats { get => _numberOfSeats; private set => _numberOfSeats = value; }

        /// <summary>
        /// Serialized as the enum member name rather than its number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public LicenseStatus LicenseStatus { get => _licenseStatus; private set => _licenseStatus = value; }
        
        /// <summary>
        /// Products and XML are left out of JSON output.
        /// </summary>
        [JsonIgnore]
        public IReadOnlyList<Product> Products { get => _products; private set => _products = value; }
        
        [JsonIgnore]
        public string XML { get => _xml; private set => _xml = value; }

        public string ErrorReason { get => _errorReason; private set => _errorReason = value; }
        /// <summary>
        /// Only Valid and ValidOffline count as OK; every other status, including
        /// RequiresRevalidation, does not.
        /// </summary>
        public bool IsOk => LicenseStatus == LicenseStatus.Valid || LicenseStatus == LicenseStatus.ValidOffline;

        public object Clone()
        {
            LicenseInfo clone = new LicenseInfo(Id, Number, HardwareId, ExpirationDate, NumberOfSeats, Version, LicenseStatus, NumberOfDaysToReactivationNeeded, LicenseDaysLength, AllowVirtualMachines, AllowDeactivationFromVX)
            {
                ErrorReason = ErrorReason,
                XML = XML
            };

            // Null products stay null in the clone; otherwise each product is cloned, which also
            // clones its features.
            clone.Products = Products?
                .Select(x => x.Clone() as Product)
                .ToList();

            return clone;
        }

        internal LicenseInfo WithXml(string xml)
        {
            LicenseInfo clone = Clone() as LicenseInfo;
            clone.XML = xml;
            return clone;
        }

        internal LicenseInfo WithStatus(LicenseStatus licenseStatus)
        {
            LicenseInfo clone = Clone() as LicenseInfo;
            clone.LicenseStatus = licenseStatus;
            return clone;
        }

        internal LicenseInfo WithProducts(IReadOnlyList<Product> products)
        {
            LicenseInfo clone = Clone() as LicenseInfo;
            // The given list is stored as is, not cloned, so the new record shares it with the
            // caller.
            clone.Products = products;
            return clone;
        }

        internal LicenseInfo WithErrorReason(string errorReason)
        {
            LicenseInfo clone = Clone() as LicenseInfo;
            clone.ErrorReason = errorReason;
            return clone;
        }

        internal LicenseInfo WithId(string id)
        {
            LicenseInfo clone = Clone() as LicenseInfo;
            clone.Id = id;
            return clone;
        }
    }
}
