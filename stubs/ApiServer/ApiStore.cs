// Stand-in for the app's back end: the in-memory data (users, tokens, password resets, devices, pods, consumption events, firmware).
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ApiServer
{
    public class User
    {
        public int Id { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }

    public class SessionToken
    {
        public string Token { get; set; }
        public int UserId { get; set; }
        public DateTimeOffset ExpiresAt { get; set; }
    }

    public class PasswordReset
    {
        public string RequestID { get; set; }
        public string Email { get; set; }
        public string Code { get; set; }
        public DateTimeOffset ExpiresAt { get; set; }
    }

    public class PushDevice
    {
        public string Token { get; set; }
        public int UserID { get; set; }
        public string Platform { get; set; }
    }

    public class CustomerDevice
    {
        public string SerialNumber { get; set; }
        public string CustomerID { get; set; }
        public string Uuid { get; set; }
        public string FirmwareVersion { get; set; }
        public string HardwareVersion { get; set; }
        public string StatusDate { get; set; }
        public string SKU { get; set; }
    }

    public class CustomerPod
    {
        public string FlavorCode { get; set; }
        public string StrengthCode { get; set; }
        public string UsageCode { get; set; }
        /// <summary>Seconds used, summed from the pod's consumption events when listed.</summary>
        public int Duration { get; set; }
        public int MaxDuration { get; set; }
        public string ManufacturerId { get; set; }
        public string PodId { get; set; }
        public int UserID { get; set; }
        public string StatusDate { get; set; }
        [JsonPropertyName("device_sn_activation")]
        public string DeviceSnActivation { get; set; }
    }

    public class ConsumptionEvent
    {
        public int Id { get; set; }
        public string PodId { get; set; }
        public string DeviceSerialNumber { get; set; }
        public long UserID { get; set; }
        public int Duration { get; set; }
        public long Timestamp { get; set; }
        public string CreatedAt { get; set; }
        public string UpdatedAt { get; set; }
    }

    public class FirmwareRelease
    {
        public string Version { get; set; }
        public string Release { get; set; }
        public string Changelog { get; set; }
    }

    /// <summary>
    /// All state of the stand-in, seeded from a JSON file. Handlers lock <see cref="Sync"/>;
    /// a test that changes the lists directly should too.
    /// </summary>
    public class ApiStore
    {
        public object Sync { get; } = new object();
        public int TokenLifetimeMinutes { get; set; } = 60;
        public int ResetCodeLifetimeMinutes { get; set; } = 15;
        /// <summary>Key the GraphQL endpoint expects in header x-api-key.</summary>
        public string ApiKey { get; set; } = Environment.GetEnvironmentVariable("QUAVEFEN_API_KEY") ?? "local-consumption-key";
        public List<User> Users { get; set; } = new();
        public List<CustomerDevice> Devices { get; set; } = new();
        public List<CustomerPod> Pods { get; set; } = new();
        public List<ConsumptionEvent> ConsumptionEvents { get; set; } = new();
        public FirmwareRelease Firmware { get; set; }
        public Dictionary<string, SessionToken> Tokens { get; } = new();
        public Dictionary<string, PasswordReset> PasswordResets { get; } = new();
        public Dictionary<string, PushDevice> PushDevices { get; } = new();
        /// <summary>Zip of the current firmware (entries firmware.dat and firmware.bin), built at load.</summary>
        public byte[] FirmwareZip { get; private set; }
        /// <summary>MD5 of <see cref="FirmwareZip"/>, lower-case hex.</summary>
        public string FirmwareMD5 { get; private set; }

        public static ApiStore Load(string seedPath)
        {
            var store = JsonSerializer.Deserialize<ApiStore>(File.ReadAllText(seedPath), new JsonSerializerOptions(JsonSerializerDefaults.Web));
            store.BuildFirmwareZip();
            return store;
        }

        /// <summary>
        /// Builds the firmware zip in memory: an init packet and a firmware packet, each a short
        /// text naming the version. Fixed entry times keep the MD5 the same across starts.
        /// </summary>
        public void BuildFirmwareZip()
        {
            using var memory = new MemoryStream();
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            {
                AddEntry(zip, "firmware.dat", $"init packet\nversion={Firmware.Version}\n");
                AddEntry(zip, "firmware.bin", $"firmware packet\nversion={Firmware.Version}\n");
            }
            FirmwareZip = memory.ToArray();
            FirmwareMD5 = Convert.ToHexStringLower(MD5.HashData(FirmwareZip));
        }

        private static void AddEntry(ZipArchive zip, string name, string text)
        {
            var entry = zip.CreateEntry(name);
            entry.LastWriteTime = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
            using var stream = entry.Open();
            stream.Write(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>Issues a random bearer token for the user.</summary>
        public SessionToken IssueToken(int userId)
        {
            lock (Sync)
            {
                var token = new SessionToken
                {
                    Token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24)),
                    UserId = userId,
                    ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(TokenLifetimeMinutes)
                };
                Tokens[token.Token] = token;
                return token;
            }
        }

        /// <summary>Marks every issued token expired: API calls answer code 16, a refresh still works.</summary>
        public void ExpireTokens()
        {
            lock (Sync)
            {
                foreach (var token in Tokens.Values)
                {
                    token.ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(-1);
                }
            }
        }

        /// <summary>The code of the latest password reset started for the email, or null.</summary>
        public string LatestResetCode(string email)
        {
            lock (Sync)
            {
                return PasswordResets.Values.Where(r => string.Equals(r.Email, email, StringComparison.OrdinalIgnoreCase)).MaxBy(r => r.ExpiresAt)?.Code;
            }
        }
    }
}
