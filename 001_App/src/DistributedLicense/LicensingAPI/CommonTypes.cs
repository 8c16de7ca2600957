/*
 * Defines the JSON data exchanged with the licensing service. Requests derive from BaseRequest,
 * which carries request and session IDs, hardware keys, local time and a RequestContext of
 * product, computer and license data. ApiResponse is the single reply shape for every request
 * kind. Each concrete request fixes its own event type, and BaseRequest marks that type for output
 * as the enum name, not a number. ApiResponse also keeps a process-wide copy of the most recent
 * notification link.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using Newtonsoft.Json;
using System.Drawing;

namespace DistributedLicense.LicensingAPI
{
    /// <summary>
    /// A shared response for Check, Activate and Deactivate requests
    /// </summary>
    public class ApiResponse
    {     
        /// <summary>
        /// Static, so one value is shared by every ApiResponse in the process. It holds whichever
        /// NotificationLink was set last, with no locking, and callers can also set it directly.
        /// </summary>
        private static string _lastNotificationLink;
        public static string LastNotificationLink { get => _lastNotificationLink; set => _lastNotificationLink = value; }

        /// <summary>
        /// Per-instance value behind NotificationLink, independent of the static copy.
        /// </summary>
        private string _notificationLink;

        /// <summary>
        /// The ID of the original request
        /// </summary>
        public Guid RequestId { get; set; }

        /// <summary>
        /// The response status
        /// </summary>
        public ResponseStatus Status { get; set; }

        /// <summary>
        /// The license file (in XML format)
        /// </summary>
        public string LicenseXML { get; set; }

        /// <summary>
        /// A human-readable description of the error - if any
        /// </summary>
        public string ErrorDetails { get; set; }

        /// <summary>
        /// The short code for the error - if any
        /// </summary>
        public ErrorReason? ErrorReason { get; set; }

        /// <summary>
        /// [Optional] provides the updated activation code
        /// </summary>
        public string ActivationCode { get; set; }

        /// <summary>
        /// The notification link; setting it also updates <see cref="LastNotificationLink"/>
        /// </summary>
        public string NotificationLink
        {
            get => _notificationLink;
            set
            {
                _notificationLink = value;
                // The static field is updated on every set, including when a deserializer fills
                // the property through its setter. A response carrying a null link therefore also
                // clears LastNotificationLink.
                LastNotificationLink = value;
            }
        }
    }


    /// <summary>
    /// A request to activate a specific license for the first time
    /// </summary>
    public class ActivationRequest : BaseRequest
    {
        /// <summary>
        /// Fixed by the subclass, so the event type always matches the request class. There is no
        /// setter, so it cannot be changed after construction.
        /// </summary>
        public override LicenseEventType Type => LicenseEventType.Activation;

        /// <summary>
        /// This is a key that identifies the ownership of the license
        /// </summary>
        public string ActivationCode { get; set; }
    }
    
    /// <summary>
    /// A base class for all API requests
    /// </summary>
    public abstract class BaseRequest
    {
        /// <summary>
        /// The version of the requesting device
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// The event type
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public abstract LicenseEventType Type { get; }

        /// <summary>
        /// This identifies the request
        /// </summary>
        public Guid RequestId { get; set; }

        /// <summary>
        /// This identifies the requesting session
        /// </summary>
        public Guid SessionId { get; set; }

        /// <summary>
        /// A hardware-based key
        /// </summary>
        public string HardwareId { get; set; }

        /// <summary>
        /// A hardware-based key (legacy format)
        /// </summary>
        public string HardwareId1_3 { get; set; }

        /// <summary>
        /// The local time of the requesting device
        /// </summary>
        public DateTimeOffset LocalTime { get; set; }

        /// <summary>
        /// Additional context about the request
        /// </summary>
        public RequestContext Context { get; set; }
    }

    /// <summary>
    /// A collection of data that is sent with a request
    /// </summary>
    public class RequestContext
    {
        /// <summary>
        /// Each of the three parts stays null until something assigns it. Code reading a context
        /// must allow for any of them being missing.
        /// </summary>
        public RequestProduct Product { get; set; }

        public RequestComputer Computer { get; set; }

        public RequestLicense License { get; set; }
    }
    
    /// <summary>
    /// The requesting device's Configuration
    /// </summary>
    public class RequestComputer
    {
        public string Alias { get; set; }

        /// <summary>
        /// Kept as plain text, so no address format is checked here.
        /// </summary>
        public string LocalAddress { get; set; }

        public string Name { get; set; }

        public string WorkGroup { get; set; }

        /// <summary>
        /// Free text, with no format enforced by this type.
        /// </summary>
        public string OperatingSystem { get; set; }
    }

    /// <summary>
    /// Data relating to the screen.
    /// </summary>
    public class ScreenResolution
    {
        /// <summary>
        /// Copies only the size from the rectangle and drops its position. For example, bounds at
        /// (1920, 0) sized 1280x1024 give Width 1280 and Height 1024.
        /// </summary>
        public ScreenResolution(Rectangle bounds)
        {
            Width = bounds.Width;
            Height = bounds.Height;
        }

        /// <summary>
        /// Screen width (in pixels)
        /// </summary>
        public int Width { get; set; }

        /// <summary>
        /// Screen height (in pixels)
        /// </summary>
        public int Height { get; set; }
    }

    /// <summary>
    ///  An object that describes the requesting product
    /// </summary>
    public class RequestProduct
    {
        /// <summary>
        /// Product type
        /// </summary>
        public int Type => 2;

        /// <summary>
        /// Product version
        /// </summary>
        public string Version { get; set; }
    }
}
