// Stand-in for the app's back end: the REST endpoints and the GraphQL endpoint the app calls, on loopback.
using System.Security.Cryptography;
using System.Text.Json;
using GraphQL;
using GraphQL.SystemTextJson;
using GraphQL.Transport;

namespace ApiServer
{
    /// <summary>
    /// Starts the stand-in back end. Errors answer <c>{code, message, details}</c> with these codes:
    /// 3 invalid request (400), 4 not found (404), 5 device or pod already registered to another
    /// user (409), 7 another user's data (403), 16 unknown or expired bearer token (401).
    /// </summary>
    public static class ApiServerHost
    {
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

        /// <summary>Starts on <paramref name="url"/> (e.g. http://127.0.0.1:5080) with the seed file (default: seed.json beside the assembly).</summary>
        public static Task<WebApplication> StartAsync(string url, string seedPath = null) => StartAsync(new[] { "--urls", url }, seedPath);

        /// <summary>Starts with command-line arguments (<c>--urls</c>, optional <c>--seed</c>).</summary>
        public static async Task<WebApplication> StartAsync(string[] args, string seedPath = null)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var store = ApiStore.Load(seedPath ?? builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
            builder.Services.AddSingleton(store);
            var app = builder.Build();
            MapAuth(app, store);
            MapCustomers(app, store);
            MapFirmware(app, store);
            MapGraphQL(app, store);
            app.MapFallback(() => Error(404, 4, "No such endpoint."));
            await app.StartAsync();
            Console.WriteLine($"API stand-in listening on {string.Join(", ", app.Urls)}");
            return app;
        }

        /// <summary>The in-memory store of a started server.</summary>
        public static ApiStore GetStore(WebApplication app) => app.Services.GetRequiredService<ApiStore>();

        #region Requests

        private record LoginRequest(string Username, string Password);
        private record InitiateResetRequest(string Email, string Source);
        private record ResetRequest(string RequestID, string Token, string NewPassword);
        private record PushDeviceRequest(string Token, int UserID, string Platform);
        private record ActivateDeviceRequest(string SerialNumber, string FirmwareVersion, string HardwareVersion, string Uuid, int UserID, string SKU);
        private record PatchDeviceRequest(string SerialNumber, string FirmwareVersion);
        private record DeleteDeviceRequest(string SerialNumber, int UserID);
        private record ActivatePodRequest(string PodID, string DeviceSerialNumber, string ManufacturerID, int UserID, string FlavorCode, string StrengthCode, string UsageCode, int MaxDuration, string StatusDate);
        private record DeletePodRequest(string PodID, int UserID);

        #endregion

        #region Auth

        private static void MapAuth(WebApplication app, ApiStore store)
        {
            app.MapPost("auth/login", async (HttpRequest request) =>
            {
                var body = await ReadAsync<LoginRequest>(request);
                User user;
                lock (store.Sync)
                {
                    user = store.Users.FirstOrDefault(u => string.Equals(u.Email, body?.Username, StringComparison.OrdinalIgnoreCase) && u.Password == body.Password);
                }
                if (user == null)
                {
                    return Error(401, 16, "Incorrect email or password.");
                }
                var token = store.IssueToken(user.Id);
                return Results.Json(new
                {
                    token = token.Token,
                    expiresAt = token.ExpiresAt.ToString("o"),
                    userInfo = new { id = user.Id, email = user.Email, firstName = user.FirstName, lastName = user.LastName },
                    magentoCustomerToken = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16))
                });
            });

            // A known token is renewed even when expired; the old one stops working.
            app.MapPost("auth/refresh", (HttpRequest request) =>
            {
                SessionToken old;
                lock (store.Sync)
                {
                    store.Tokens.TryGetValue(BearerOf(request), out old);
                    if (old != null)
                    {
                        store.Tokens.Remove(old.Token);
                    }
                }
                if (old == null)
                {
                    return Error(401, 16, "Unknown token; please sign in again.");
                }
                var token = store.IssueToken(old.UserId);
                return Results.Json(new { token = token.Token, expiresAt = token.ExpiresAt.ToString("o") });
            });

            app.MapPost("auth/password/initiate-reset", async (HttpRequest request) =>
            {
                var body = await ReadAsync<InitiateResetRequest>(request);
                PasswordReset reset;
                lock (store.Sync)
                {
                    var user = store.Users.FirstOrDefault(u => string.Equals(u.Email, body?.Email, StringComparison.OrdinalIgnoreCase));
                    if (user == null)
                    {
                        return Error(404, 4, "No account uses this email address.");
                    }
                    reset = new PasswordReset
                    {
                        RequestID = Guid.NewGuid().ToString("N"),
                        Email = user.Email,
                        Code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6"),
                        ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(store.ResetCodeLifetimeMinutes)
                    };
                    store.PasswordResets[reset.RequestID] = reset;
                }
                // No mail here: the code is shown on this console.
                Console.WriteLine($"Password reset code for {reset.Email}: {reset.Code} (request {reset.RequestID})");
                return Results.Json(new { requestID = reset.RequestID });
            });

            app.MapPost("auth/password/reset", async (HttpRequest request) =>
            {
                var body = await ReadAsync<ResetRequest>(request);
                User user;
                lock (store.Sync)
                {
                    if (body?.RequestID == null || !store.PasswordResets.TryGetValue(body.RequestID, out var reset))
                    {
                        return Error(404, 4, "This password reset request is unknown; please ask for a new code.");
                    }
                    if (reset.ExpiresAt <= DateTimeOffset.UtcNow)
                    {
                        store.PasswordResets.Remove(reset.RequestID);
                        return Error(400, 3, "This code has expired; please ask for a new one.");
                    }
                    if (body.Token?.Trim() != reset.Code)
                    {
                        return Error(400, 3, "The code is not valid.");
                    }
                    if (string.IsNullOrEmpty(body.NewPassword))
                    {
                        return Error(400, 3, "The new password is empty.");
                    }
                    user = store.Users.First(u => u.Email == reset.Email);
                    user.Password = body.NewPassword;
                    store.PasswordResets.Remove(reset.RequestID);
                }
                return Results.Json(new { token = store.IssueToken(user.Id).Token });
            });

            app.MapPost("notifications/devices", async (HttpRequest request) =>
            {
                var user = Authenticate(request, store);
                if (user == null)
                {
                    return Unauthenticated();
                }
                var body = await ReadAsync<PushDeviceRequest>(request);
                if (string.IsNullOrEmpty(body?.Token))
                {
                    return Error(400, 3, "The push token is missing.");
                }
                if (body.UserID != user.Id)
                {
                    return Forbidden();
                }
                lock (store.Sync)
                {
                    var updated = store.PushDevices.ContainsKey(body.Token);
                    store.PushDevices[body.Token] = new PushDevice { Token = body.Token, UserID = user.Id, Platform = body.Platform };
                    return Results.Json(new { updatedOrCreated = updated ? "updated" : "created" });
                }
            });
        }

        #endregion

        #region Customers

        private static void MapCustomers(WebApplication app, ApiStore store)
        {
            app.MapGet("customers/devices/{userID}", (HttpRequest request, string userID) =>
            {
                var user = Authenticate(request, store);
                if (user == null)
                {
                    return Unauthenticated();
                }
                if (userID != user.Id.ToString())
                {
                    return Forbidden();
                }
                lock (store.Sync)
                {
                    return Results.Json(new { devices = store.Devices.Where(d => d.CustomerID == userID).ToList() });
                }
            });

            app.MapPost("customers/devices/activate", async (HttpRequest request) =>
            {
                var user = Authenticate(request, store);
                if (user == null)
                {
                    return Unauthenticated();
                }
                var body = await ReadAsync<ActivateDeviceRequest>(request);
                if (string.IsNullOrEmpty(body?.SerialNumber))
                {
                    return Error(400, 3, "The serial number is missing.");
                }
                if (body.UserID != user.Id)
                {
                    return Forbidden();
                }
                lock (store.Sync)
                {
                    var device = store.Devices.FirstOrDefault(d => d.SerialNumber == body.SerialNumber);
                    if (device != null && device.CustomerID != user.Id.ToString())
                    {
                        return Error(409, 5, "This device is already registered to another user.");
                    }
                    if (device == null)
                    {
                        device = new CustomerDevice { SerialNumber = body.SerialNumber, CustomerID = user.Id.ToString() };
                        store.Devices.Add(device);
                    }
                    device.Uuid = body.Uuid;
                    device.FirmwareVersion = body.FirmwareVersion;
                    device.HardwareVersion = body.HardwareVersion;
                    device.SKU = body.SKU;
                    device.StatusDate = DateTimeOffset.UtcNow.ToString("o");
                    return Results.Json(new { newDevice = device });
                }
            });

            app.MapPost("customers/devices/patch", async (HttpRequest request) =>
            {
                var user = Authenticate(request, store);
                if (user == null)
                {
                    return Unauthenticated();
                }
                var body = await ReadAsync<PatchDeviceRequest>(request);
                lock (store.Sync)
                {
                    var device = store.Devices.FirstOrDefault(d => d.SerialNumber == body?.SerialNumber && d.CustomerID == user.Id.ToString());
                    if (device == null)
                    {
                        return Error(404, 4, "This device is not registered to you.");
                    }
                    device.FirmwareVersion = body.FirmwareVersion;
                    device.StatusDate = DateTimeOffset.UtcNow.ToString("o");
                    return Results.Json(new { newDevice = device });
                }
            });

            // Deleting a device that is not (or no longer) registered succeeds, so a retried
            // delete does not fail.
            app.MapDelete("customers/devices", async (HttpRequest request) =>
            {
                var user = Authenticate(request, store);
                if (user == null)
                {
                    return Unauthenticated();
                }
                var body = await ReadAsync<DeleteDeviceRequest>(request);
                if (string.IsNullOrEmpty(body?.SerialNumber))
                {
                    return Error(400, 3, "The serial number is missing.");
                }
                lock (store.Sync)
                {
                    if (body.UserID != user.Id || store.Devices.Any(d => d.SerialNumber == body.SerialNumber && d.CustomerID != user.Id.ToString()))
                    {
                        return Forbidden();
                    }
                    store.Devices.RemoveAll(d => d.SerialNumber == body.SerialNumber);
                }
                return Results.Json(new { serialNumber = body.SerialNumber });
            });

            app.MapGet("customers/sonics/{userID}", (HttpRequest request, string userID) =>
            {
                var user = Authenticate(request, store);
                if (user == null)
                {
                    return Unauthenticated();
                }
                if (userID != user.Id.ToString())
                {
                    return Forbidden();
                }
                lock (store.Sync)
                {
                    var pods = store.Pods.Where(p => p.UserID == user.Id).ToList();
                    foreach (var pod in pods)
                    {
                        pod.Duration = store.ConsumptionEvents.Where(e => e.PodId == pod.PodId).Sum(e => e.Duration);
                    }
                    return Results.Json(new { pods });
                }
            });

            app.MapPost("customers/sonics/activate", async (HttpRequest request) =>
            {
                var user = Authenticate(request, store);
                if (user == null)
                {
                    return Unauthenticated();
                }
                var body = await ReadAsync<ActivatePodRequest>(request);
                if (string.IsNullOrEmpty(body?.PodID))
                {
                    return Error(400, 3, "The pod id is missing.");
                }
                if (body.UserID != user.Id)
                {
                    return Forbidden();
                }
                lock (store.Sync)
                {
                    var pod = store.Pods.FirstOrDefault(p => p.PodId == body.PodID);
                    if (pod != null && pod.UserID != user.Id)
                    {
                        return Error(409, 5, "This pod is already registered to another user.");
                    }
                    if (pod == null)
                    {
                        pod = new CustomerPod { PodId = body.PodID, UserID = user.Id };
                        store.Pods.Add(pod);
                    }
                    pod.DeviceSnActivation = body.DeviceSerialNumber;
                    pod.ManufacturerId = body.ManufacturerID;
                    pod.FlavorCode = body.FlavorCode;
                    pod.StrengthCode = body.StrengthCode;
                    pod.UsageCode = body.UsageCode;
                    pod.MaxDuration = body.MaxDuration;
                    pod.StatusDate = string.IsNullOrEmpty(body.StatusDate) ? DateTimeOffset.UtcNow.ToString("o") : body.StatusDate;
                    return Results.Json(new { newPod = pod });
                }
            });

            app.MapDelete("customers/sonics", async (HttpRequest request) =>
            {
                var user = Authenticate(request, store);
                if (user == null)
                {
                    return Unauthenticated();
                }
                var body = await ReadAsync<DeletePodRequest>(request);
                if (string.IsNullOrEmpty(body?.PodID))
                {
                    return Error(400, 3, "The pod id is missing.");
                }
                lock (store.Sync)
                {
                    var pod = store.Pods.FirstOrDefault(p => p.PodId == body.PodID);
                    if (body.UserID != user.Id || (pod != null && pod.UserID != user.Id))
                    {
                        return Forbidden();
                    }
                    store.Pods.Remove(pod);
                    return Results.Json(new { serialNumber = pod?.DeviceSnActivation, podId = body.PodID });
                }
            });
        }

        #endregion

        #region Firmware

        private static void MapFirmware(WebApplication app, ApiStore store)
        {
            app.MapGet("firmware/current", () => Results.Json(new
            {
                version = store.Firmware.Version,
                release = store.Firmware.Release,
                size = store.FirmwareZip.Length.ToString(),
                md5 = store.FirmwareMD5,
                changelog = store.Firmware.Changelog
            }));

            // Only the one version loaded from the seed is served here. The zip is built in memory
            // at load, and its two entries are short texts that name the version, not a real
            // firmware image. A download from this endpoint still matches the size and MD5 that
            // firmware/current reports.
            app.MapGet("firmware/{version}.zip", (string version) => version == store.Firmware.Version
                ? Results.File(store.FirmwareZip, "application/zip", version + ".zip")
                : Error(404, 4, $"No firmware {version}."));
        }

        #endregion

        #region GraphQL

        private static void MapGraphQL(WebApplication app, ApiStore store)
        {
            var schema = new ConsumptionSchema();
            var executer = new DocumentExecuter();
            var serializer = new GraphQLSerializer();

            app.MapPost("graphql", async (HttpContext context) =>
            {
                context.Response.ContentType = "application/json";
                if (context.Request.Headers["x-api-key"] != store.ApiKey)
                {
                    context.Response.StatusCode = 401;
                    await serializer.WriteAsync(context.Response.Body, new ExecutionResult { Errors = new ExecutionErrors { new ExecutionError("Missing or wrong x-api-key header.") } });
                    return;
                }
                GraphQLRequest request;
                try
                {
                    request = await serializer.ReadAsync<GraphQLRequest>(context.Request.Body, context.RequestAborted);
                }
                catch (JsonException)
                {
                    request = null;
                }
                if (request?.Query == null)
                {
                    context.Response.StatusCode = 400;
                    await serializer.WriteAsync(context.Response.Body, new ExecutionResult { Errors = new ExecutionErrors { new ExecutionError("The body is not a GraphQL request.") } });
                    return;
                }
                var result = await executer.ExecuteAsync(options =>
                {
                    options.Schema = schema;
                    options.Query = request.Query;
                    options.OperationName = request.OperationName;
                    options.Variables = request.Variables;
                    options.RequestServices = context.RequestServices;
                    options.CancellationToken = context.RequestAborted;
                });
                await serializer.WriteAsync(context.Response.Body, result, context.RequestAborted);
            });
        }

        #endregion

        #region Helpers

        private static async Task<T> ReadAsync<T>(HttpRequest request) where T : class
        {
            try
            {
                return await JsonSerializer.DeserializeAsync<T>(request.Body, Json);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static string BearerOf(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : string.Empty;
        }

        /// <summary>The user of a known, unexpired bearer token, or null.</summary>
        private static User Authenticate(HttpRequest request, ApiStore store)
        {
            lock (store.Sync)
            {
                if (!store.Tokens.TryGetValue(BearerOf(request), out var token) || token.ExpiresAt <= DateTimeOffset.UtcNow)
                {
                    return null;
                }
                return store.Users.FirstOrDefault(u => u.Id == token.UserId);
            }
        }

        private static IResult Error(int status, int code, string message) =>
            Results.Json(new { code, message, details = Array.Empty<object>() }, statusCode: status);

        private static IResult Unauthenticated() => Error(401, 16, "Your session has expired; please sign in again.");

        private static IResult Forbidden() => Error(403, 7, "This belongs to another user.");

        #endregion
    }
}
