/*
 * Static values shared by the app, fixed when the class is first used. The back-end base and the
 * API key are read from environment variables once, with local fallbacks, and a few full addresses
 * are built from that base during the same initialization. The rest are plain literals: relative
 * endpoint paths, BLE identifiers and timeouts, serial-number pieces, firmware file names, and the
 * database location and open flags.
 */
using System;
using System.IO;
using SQLite;

namespace Quavefen
{
    /// <summary>
    /// App-wide constants: back-end endpoints, BLE identifiers and timeouts, serial-number rules and
    /// links. The back end's base address comes from the QUAVEFEN_API_URL setting.
    /// </summary>
    public static class Constants
    {
        #region Back end
        /// <summary>
        /// Static initializers run top to bottom, so this field must stay above the ones that
        /// append to it; declared below them, they would be built from null. Changing the variable
        /// after startup has no effect.
        /// </summary>
        public static readonly string apiBaseUrl = WithSlash(Environment.GetEnvironmentVariable("QUAVEFEN_API_URL") ?? "http://127.0.0.1:5080/");
        public static readonly string apiGraphQLBaseUrl = apiBaseUrl + "graphql";

        /// <summary>
        /// Unlike the GraphQL and delete addresses, these are relative paths with no leading slash.
        /// They rely on apiBaseUrl ending in "/".
        /// </summary>
        public const string loginEndpoint = "auth/login";
        public const string refreshTokenEndpoint = "auth/refresh";
        public const string initiatePasswordResetEndpoint = "auth/password/initiate-reset";
        public const string resetPasswordEndpoint = "auth/password/reset";
        public const string sourceInitiatePasswordReset = "app";
        public const string registerOrUpdateDeviceEndpoint = "notifications/devices";

        /// <summary>
        /// This path ends in a slash, ready for a segment to be appended after it, as is
        /// firmwareDownloadEndpoint.
        /// </summary>
        public const string getDeviceEndpoint = "customers/devices/";
        public const string activateDeviceEndpoint = "customers/devices/activate";
        public const string patchDeviceEndpoint = "customers/devices/patch";
        public static readonly string deleteDeviceEndpoint = apiBaseUrl + "customers/devices";
        public const string currentVersionEndpoint = "firmware/current";
        public const string firmwareDownloadEndpoint = "firmware/";

        public const string getSonicEndpoint = "customers/sonics/";
        public const string activateSonicEndpoint = "customers/sonics/activate";
        public static readonly string deleteSonicEndpoint = apiBaseUrl + "customers/sonics";

        public const string headerKeyNameAuth = "x-api-key";
        /// <summary>
        /// Read once from QUAVEFEN_API_KEY. When that is unset, a fixed local value is used.
        /// </summary>
        public static readonly string keyAuth = Environment.GetEnvironmentVariable("QUAVEFEN_API_KEY") ?? "local-consumption-key";
        /// <summary>Error code the back end answers for an unknown or expired bearer token.</summary>
        public const string unauthenticatedTokenErrorCode = "16";
        #endregion

        #region Links
        public const string urlCreateAccount = "https://example.com/account/create";
        public const string urlHelpCenter = "https://example.com/help";
        public const string urlPrivacyPolicy = "https://example.com/privacy";
        public const string urlTermsAndConditions = "https://example.com/terms";
        #endregion

        #region Device
        public const string dataTransfertServiceUUID = "6e400001-b5a3-f393-e0a9-e50e24dcca9e";
        /// <summary>Milliseconds.</summary>
        public const int timeoutConnectingBLE = 10000;
        /// <summary>Milliseconds.</summary>
        public const int timeoutScanningBLE = 10000;
        public const string startDeviceSerialNumber = "QF";
        public const string endBlueDeviceSerialNumber = "BL";
        public const string endBrownDeviceSerialNumber = "BR";
        public const string initPacketFilename = "firmware.dat";
        public const string firmwarePacketFilename = "firmware.bin";
        /// <summary>Total puff duration, in milliseconds, that one sonic holds.</summary>
        public const int sonicDurationMax = 600000;
        #endregion

        #region App
        /// <summary>Milliseconds.</summary>
        public const int durationToast = 3000;
        public const double smallWidthResolution = 750;
        public const double smallHeightResolution = 1334;
        /// <summary>
        /// Lives in local application data, the same folder where Program keeps its bonds file.
        /// </summary>
        public static readonly string databasePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quavefen.db3");
        /// <summary>
        /// ReadWrite with Create opens the database file or makes it when absent. SharedCache lets
        /// connections in the process share one SQLite cache.
        /// </summary>
        public const SQLiteOpenFlags flags = SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.SharedCache;
        #endregion

        /// <summary>
        /// A slash is added only when missing, so a base already ending in "/" never gets a double
        /// slash.
        /// </summary>
        private static string WithSlash(string url) => url.EndsWith("/") ? url : url + "/";
    }
}
