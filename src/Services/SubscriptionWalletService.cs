/*
 * Manages a paid per-device subscription against a remote licensing REST service and keeps a local
 * wallet cache on disk. A stable 12-character device ID comes from the Windows MachineGuid or from
 * a persisted random value. Registering with the server returns a bearer token, which is stored
 * protected on disk next to a marker naming the device it was issued for. SyncRemoteAsync is the
 * central step: it re-registers when the device, token or business name has changed, fetches the
 * status, then saves the resulting SubscriptionWalletState to wallet.json and caches it in memory.
 * Payment submission and wallet activation both sync first, then post to the server and cache the
 * state it returns; one static lock and one static HttpClient are shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Quotation_Generator.Models;

namespace Quotation_Generator.Services;

/// <summary>
/// Holds no public mutable state beyond the in-memory verified snapshot, so every instance reads
/// and writes the same files under the user's local application data folder.
/// </summary>
public sealed class SubscriptionWalletService
{
    /// <summary>
    /// Subscription price: ₹30.00 per device.
    /// </summary>
    public static readonly decimal SubscriptionAmount = 30m;

    /// <summary>
    /// Attached to every SubscriptionPaymentRequest this class builds, both the one rebuilt from
    /// disk and the one returned after submission.
    /// </summary>
    public const string SubscriptionRemarks = "Payment for Subscription";
    public const string SubscriptionUpiId = "payee.sample@upi";
    public const string SubscriptionPayeeName = "ASHA VERMA";
    public const string BankName = "HDFC Bank";
    public const string BankAccountHolder = "ASHA VERMA";
    public const string BankAccountNumber = "00000000000000";
    public const string BankIfsc = "HDFC0000000";
    /// <summary>
    /// Every endpoint URL (product, register, status, payment-request, activate) is built by
    /// appending a path to this base.
    /// </summary>
    public const string LicensingBaseUrl = "https://licensing.example/wp-json/csp-license/v1";
    /// <summary>
    /// Used both to look up the product price and as the productSlug sent during registration.
    /// </summary>
    public const string ProductSlug = "quotation-generator";

    /// <summary>
    /// The server must report exactly this pricePaise for the product, or SyncRemoteAsync refuses
    /// to continue.
    /// </summary>
    private const int FixedPricePaise = 3000;

    /// <summary>
    /// A single client for the process, shared by all instances, so connections are reused rather
    /// than opened per request.
    /// </summary>
    private static readonly HttpClient Http = CreateHttpClient();
    /// <summary>
    /// Case-insensitive reading lets wallet.json load even if property casing differs from the
    /// model.
    /// </summary>
    private static readonly JsonSerializerOptions JsonReadOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Indented output is used both for wallet.json and for request bodies sent to the server.
    /// </summary>
    private static readonly JsonSerializerOptions JsonWriteOptions = new() { WriteIndented = true };

    /// <summary>
    /// Static, so it serialises device-ID creation and cache access across all instances; C# locks
    /// are re-entrant, so code already holding it can still read DeviceId.
    /// </summary>
    private static readonly object StoreLock = new();
    private readonly string _subscriptionDirectory;
    private readonly string _walletFilePath;
    private readonly string _deviceIdFilePath;
    private readonly string _tokenFilePath;
    private readonly string _tokenDeviceIdFilePath;
    /// <summary>
    /// Set only after a successful online sync, payment or activation; while set, LoadWallet
    /// returns this exact object instead of reading the disk.
    /// </summary>
    private SubscriptionWalletState? _verifiedState;

    public SubscriptionWalletService()
    {
        // All per-user files live under this folder; the machine-wide device-ID fallback is the
        // only file kept elsewhere.
        var baseDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuotationGenerator");
        _subscriptionDirectory = Path.Combine(baseDirectory, "Subscription");
        _walletFilePath = Path.Combine(_subscriptionDirectory, "wallet.json");
        _deviceIdFilePath = Path.Combine(_subscriptionDirectory, "device-id.txt");
        _tokenFilePath = Path.Combine(_subscriptionDirectory, "license-token.bin");
        _tokenDeviceIdFilePath = Path.Combine(_subscriptionDirectory, "license-token-device-id.txt");
    }

    /// <summary>
    /// Recomputed on every read under the lock. With a MachineGuid it is a pure hash, so repeated
    /// reads agree; otherwise they agree because the first read persists the random fallback.
    /// </summary>
    public string DeviceId
    {
        get
        {
            lock (StoreLock)
            {
                return LoadOrCreateStableDeviceId();
            }
        }
    }

    /// <summary>
    /// The license is bound one-to-one to the device, so the license ID sent at registration is the
    /// device ID itself.
    /// </summary>
    public string LicenseId => DeviceId;

    /// <summary>
    /// Returns the in-memory verified state when present; otherwise rebuilds a state from
    /// wallet.json, or an empty one if the file is missing or unreadable.
    /// </summary>
    public SubscriptionWalletState LoadWallet()
    {
        lock (StoreLock)
        {
            if (_verifiedState is not null)
            {
                return _verifiedState;
            }
            var state = ReadJsonFile<SubscriptionWalletState>(_walletFilePath) ?? new SubscriptionWalletState();
            state.DeviceId = DeviceId;
            if (string.IsNullOrWhiteSpace(state.LicenseId)) state.LicenseId = state.DeviceId;
            // Disk data was not verified in this call, so the online flags are reset even if they
            // were saved as true.
            state.ServerAvailable = false;
            state.ServerStatus = string.Empty;
            return NormalizeWalletState(state);
        }
    }

    /// <summary>
    /// Returns at most one entry, rebuilt from the latest-payment fields in wallet.json, and an
    /// empty list when no UTR was recorded. It always reads the disk, never the cached state.
    /// </summary>
    public IReadOnlyList<SubscriptionPaymentRequest> LoadRequests()
    {
        lock (StoreLock)
        {
            var state = ReadJsonFile<SubscriptionWalletState>(_walletFilePath);
            if (state is null || string.IsNullOrWhiteSpace(state.LatestPaymentUtr))
            {
                return Array.Empty<SubscriptionPaymentRequest>();
            }

            // Parsing ignores case, so a server value such as "pending" maps onto the enum; an
            // empty or unknown text becomes Pending.
            var status = Enum.TryParse<PaymentRequestStatus>(state.LatestPaymentStatus, true, out var parsedStatus)
                ? parsedStatus
                : PaymentRequestStatus.Pending;

            return new[]
            {
                new SubscriptionPaymentRequest
                {
                    RequestId = state.LatestPaymentRequestId,
                    DeviceId = DeviceId,
                    DeviceName = Environment.MachineName,
                    PaymentMethod = state.LatestPaymentMethod,
                    Amount = state.LatestPaymentAmount > 0m ? state.LatestPaymentAmount : 30m,
                    Remarks = SubscriptionRemarks,
                    UtrOrTransactionId = state.LatestPaymentUtr,
                    SubmittedAt = state.LatestPaymentSubmittedAt ?? DateTime.Now,
                    Status = status
                }
            };
        }
    }

    /// <summary>
    /// Must be awaited before the payment and activation calls, because it guarantees a registered
    /// token for the current device. It throws if the product price or the server version check
    /// fails, and on any API error other than the single retried case.
    /// </summary>
    public async Task<SubscriptionWalletState> SyncRemoteAsync(BusinessProfile businessProfile, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(businessProfile);

        lock (StoreLock)
        {
            // Dropping the cache first makes the LoadWallet call below read wallet.json, and makes
            // a failed sync leave no stale verified state behind.
            _verifiedState = null;
        }

        var product = await SendJsonAsync(HttpMethod.Get, $"{LicensingBaseUrl}/product/{ProductSlug}", null, null, cancellationToken);
        var productDetails = GetObject(product, "product");
        var productPrice = GetInt(productDetails, "pricePaise");
        if (productPrice != FixedPricePaise)
        {
            throw new InvalidOperationException("The Quotation Generator product is not configured for the fixed ₹30 subscription price on licensing.example.");
        }

        // A blank business name is replaced by a placeholder, so registration always sends a
        // non-empty customer name and the comparison below stays stable.
        var businessName = string.IsNullOrWhiteSpace(businessProfile.BusinessName) ? "Business Profile Pending" : businessProfile.BusinessName.Trim();
        var cached = LoadWallet();
        var currentDeviceId = DeviceId;
        var cachedLicenseDeviceId = (cached.LicenseId ?? string.Empty).Trim();
        var storedTokenDeviceId = (LoadTokenDeviceId() ?? string.Empty).Trim();

        // True when either the cached wallet or the token marker names a different device than the
        // one computed now, for example after the MachineGuid changed; blank values never count as
        // a change.
        var localBindingChanged =
            (!string.IsNullOrWhiteSpace(cachedLicenseDeviceId) && !string.Equals(cachedLicenseDeviceId, currentDeviceId, StringComparison.OrdinalIgnoreCase)) ||
            (!string.IsNullOrWhiteSpace(storedTokenDeviceId) && !string.Equals(storedTokenDeviceId, currentDeviceId, StringComparison.OrdinalIgnoreCase));

        if (localBindingChanged)
        {
            // The old token and marker are deleted, and the cached wallet is replaced so its
            // payment request ID is not carried over to the new binding.
            ClearLocalLicenseBinding();
            cached = new SubscriptionWalletState
            {
                DeviceId = currentDeviceId,
                LicenseId = currentDeviceId
            };
        }

        var token = LoadToken();
        // Re-registration also happens when the business name differs (compared exactly,
        // case-sensitive) from the name recorded at the last sync, so the server sees the current
        // profile.
        if (localBindingChanged || string.IsNullOrWhiteSpace(token) || !string.Equals(cached.RegisteredBusinessName, businessName, StringComparison.Ordinal))
        {
            token = await RegisterAsync(businessProfile, businessName, cancellationToken);
        }

        JsonElement status;
        try
        {
            status = await GetStatusAsync(token, cancellationToken);
        }
        catch (LicenseApiException ex) when (
            ex.StatusCode == HttpStatusCode.Unauthorized ||
            (ex.StatusCode == HttpStatusCode.Forbidden && ex.Message.Contains("bound to another device", StringComparison.OrdinalIgnoreCase)))
        {
            // The server rejected the token or reports it bound elsewhere: the local binding is
            // discarded and registration and status are tried once more, and a second failure
            // propagates.
            ClearLocalLicenseBinding();
            token = await RegisterAsync(businessProfile, businessName, cancellationToken);
            status = await GetStatusAsync(token, cancellationToken);
        }

        var serverPluginVersion = GetString(status, "serverPluginVersion") ?? string.Empty;
        // The reported version must parse and be at least 2.2.31; a missing version yields an
        // empty string, which fails the check.
        if (!IsSupportedServerVersion(serverPluginVersion, 2, 2, 31))
        {
            throw new InvalidOperationException($"Software Access Manager 2.2.31 or newer is required for Quotation Generator Wallet licensing. The server is currently reporting version '{serverPluginVersion}'. Please upgrade the Software Access Manager plugin and try again.");
        }

        // The previous request ID is passed so it survives when the status reports no pending
        // request.
        var state = BuildStateFromStatus(status, DeviceId, businessName, cached.LatestPaymentRequestId);
        state.ServerAvailable = true;
        state.LastServerSyncAt = DateTime.Now;
        state.LastServerMessage = "License status verified online.";
        SaveWallet(state);
        lock (StoreLock)
        {
            _verifiedState = state;
        }
        return state;
    }

    /// <summary>
    /// Validates the reference locally, syncs, posts the payment, then stores the pending payment
    /// both on disk and as the verified state. It returns a request object marked Pending.
    /// </summary>
    public async Task<SubscriptionPaymentRequest> SubmitPaymentRequestAsync(BusinessProfile businessProfile, string paymentMethod, string utrOrTransactionId, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(businessProfile);

        // Any method text other than "Bank Transfer" (ignoring case and spaces at the ends),
        // including null, is sent as UPI.
        var method = string.Equals(paymentMethod?.Trim(), "Bank Transfer", StringComparison.OrdinalIgnoreCase) ? "bank_transfer" : "upi";
        var reference = (utrOrTransactionId ?? string.Empty).Trim();
        // The length limits apply after trimming, so "  12345 " (5 characters) is rejected and 6
        // to 80 characters pass.
        if (reference.Length < 6)
        {
            throw new ArgumentException("Please enter a valid UTR / transaction reference (at least 6 characters).", nameof(utrOrTransactionId));
        }

        if (reference.Length > 80)
        {
            throw new ArgumentException("The UTR / transaction reference is too long.", nameof(utrOrTransactionId));
        }

        // Syncing first registers or refreshes the token, so the LoadToken below normally finds
        // one.
        await SyncRemoteAsync(businessProfile, cancellationToken);

        var token = LoadToken();
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new InvalidOperationException("This computer is not registered with the Software Access Manager licensing server.");
        }

        var body = new Dictionary<string, object?>
        {
            ["amountPaise"] = FixedPricePaise,
            ["paymentMethod"] = method,
            ["utr"] = reference
        };

        var response = await SendJsonAsync(HttpMethod.Post, $"{LicensingBaseUrl}/payment-request", body, token, cancellationToken);
        var requestId = GetInt(response, "requestId");
        // The state comes from the status object nested in the response; if it is missing,
        // GetObject yields an undefined element and every field falls back to zero, null or its
        // default.
        var status = BuildStateFromStatus(GetObject(response, "status"), DeviceId, businessProfile.BusinessName.Trim(), requestId.ToString(CultureInfo.InvariantCulture));
        status.ServerAvailable = true;
        status.LastServerSyncAt = DateTime.Now;
        status.LastServerMessage = GetString(response, "message") ?? "Payment submitted for owner verification.";
        // These fields are overwritten with the values just submitted, so the local record
        // reflects this request even if the nested status omitted them.
        status.LatestPaymentRequestId = requestId.ToString(CultureInfo.InvariantCulture);
        status.LatestPaymentMethod = method == "bank_transfer" ? "Bank Transfer" : "QR";
        status.LatestPaymentUtr = reference;
        status.LatestPaymentAmount = 30m;
        status.LatestPaymentStatus = "Pending";
        status.LatestPaymentSubmittedAt = DateTime.Now;
        SaveWallet(status);
        lock (StoreLock)
        {
            _verifiedState = status;
        }

        return new SubscriptionPaymentRequest
        {
            RequestId = requestId.ToString(CultureInfo.InvariantCulture),
            DeviceId = DeviceId,
            DeviceName = Environment.MachineName,
            PaymentMethod = method == "bank_transfer" ? "Bank Transfer" : "QR",
            Amount = 30m,
            Remarks = SubscriptionRemarks,
            UtrOrTransactionId = reference,
            SubmittedAt = DateTime.Now,
            Status = PaymentRequestStatus.Pending
        };
    }

    /// <summary>
    /// Requires at least 30.00 of wallet credit after a fresh sync, then asks the server to
    /// activate or renew, and saves and caches the state it returns.
    /// </summary>
    public async Task<SubscriptionWalletState> ActivateUsingWalletAsync(BusinessProfile businessProfile, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(businessProfile);

        var current = await SyncRemoteAsync(businessProfile, cancellationToken);
        if (current.WalletBalance < 30m)
        {
            throw new InvalidOperationException("At least ₹30.00 of approved Wallet Credit is required to activate or renew the subscription.");
        }

        var token = LoadToken();
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new InvalidOperationException("The licensing token is missing. Refresh the license status and try again.");
        }

        JsonElement response;
        try
        {
            response = await SendJsonAsync(HttpMethod.Post, $"{LicensingBaseUrl}/activate", new Dictionary<string, object?>(), token, cancellationToken);
        }
        catch (LicenseApiException ex) when (
            ex.StatusCode == HttpStatusCode.Conflict &&
            ex.Message.Contains("Insufficient Wallet Credit", StringComparison.OrdinalIgnoreCase))
        {
            var refreshed = await SyncRemoteAsync(businessProfile, cancellationToken);
            if (refreshed.WalletBalance < 30m)
            {
                throw;
            }

            response = await SendJsonAsync(HttpMethod.Post, $"{LicensingBaseUrl}/activate", new Dictionary<string, object?>(), token, cancellationToken);
        }

        // The payment request ID comes from the first sync, because activation itself creates no
        // payment request.
        var status = BuildStateFromStatus(GetObject(response, "status"), DeviceId, businessProfile.BusinessName.Trim(), current.LatestPaymentRequestId);
        status.ServerAvailable = true;
        status.LastServerSyncAt = DateTime.Now;
        status.LastServerMessage = GetString(response, "message") ?? "Subscription activated successfully.";
        SaveWallet(status);
        lock (StoreLock)
        {
            _verifiedState = status;
        }

        return status;
    }

    /// <summary>
    /// Posts the device, license and contact details without a bearer token and stores the returned
    /// token; it throws if the response has no licenseToken field.
    /// </summary>
    private async Task<string> RegisterAsync(BusinessProfile businessProfile, string businessName, CancellationToken cancellationToken)
    {
        var extraData = new Dictionary<string, object?>
        {
            ["version"] = GetApplicationVersion(),
            ["businessName"] = businessName,
            ["deviceIdDisplay"] = DeviceId
        };

        var body = new Dictionary<string, object?>
        {
            ["productSlug"] = ProductSlug,
            ["licenseId"] = LicenseId,
            ["deviceId"] = DeviceId,
            ["serverName"] = Environment.MachineName,
            ["customerName"] = businessName,
            ["phoneNumber"] = businessProfile.BusinessPhone.Trim(),
            ["emailAddress"] = businessProfile.BusinessEmail.Trim(),
            ["extraData"] = extraData
        };

        var response = await SendJsonAsync(HttpMethod.Post, $"{LicensingBaseUrl}/register", body, null, cancellationToken);
        var token = GetString(response, "licenseToken")?.Trim();
        if (token is null)
        {
            throw new InvalidOperationException("The licensing server did not return a license token.");
        }

        // The token is written first, so a failure to write the device marker still leaves a
        // usable token; the marker only feeds the binding-change check in SyncRemoteAsync.
        WindowsSecretStore.ProtectToFile(_tokenFilePath, token);
        try
        {
            Directory.CreateDirectory(_subscriptionDirectory);
            File.WriteAllText(_tokenDeviceIdFilePath, DeviceId, Encoding.UTF8);
        }
        catch
        {
            // The token is already stored; the local device binding marker is only a fallback hint.
        }
        return token;
    }

    /// <summary>
    /// The millisecond timestamp varies on each call, together with the no-cache headers, to avoid
    /// a cached response. When the server wraps the data in a "status" object, that inner object is
    /// returned instead.
    /// </summary>
    private async Task<JsonElement> GetStatusAsync(string token, CancellationToken cancellationToken)
    {
        var status = await SendJsonAsync(HttpMethod.Get, $"{LicensingBaseUrl}/status?clientTs={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}", null, token, cancellationToken);
        if (status.ValueKind == JsonValueKind.Object && status.TryGetProperty("status", out var nested) && nested.ValueKind == JsonValueKind.Object)
        {
            return nested.Clone();
        }
        return status;
    }

    /// <summary>
    /// Maps server status JSON onto a fresh wallet state. Missing fields become zero, null or empty
    /// strings rather than errors, and amounts are converted from paise to rupees.
    /// </summary>
    private static SubscriptionWalletState BuildStateFromStatus(JsonElement status, string deviceId, string businessName, string existingRequestId = "")
    {
        // Fall back to "creditBalancePaise" when no wallet balance is reported.
        var walletPaise = GetInt(status, "walletBalancePaise");
        if (walletPaise == 0)
        {
            walletPaise = GetInt(status, "creditBalancePaise");
        }

        var subscriptionEndsAt = ParseUtcToLocal(GetString(status, "subscriptionEndsAtUtc"));
        var trialEndsAt = ParseUtcToLocal(GetString(status, "trialEndsAtUtc"));
        // When the server gives no status text, the state is treated as expired.
        var serverStatus = GetString(status, "status") ?? "expired";

        var pendingSubmittedAt = ParseUtcToLocal(GetString(status, "pendingPaymentSubmittedAtUtc"));
        var pendingStatus = GetString(status, "pendingPaymentStatus") ?? string.Empty;
        var pendingRequestId = GetInt(status, "pendingPaymentRequestId");
        var pendingUtr = GetString(status, "pendingPaymentUtr") ?? string.Empty;
        var pendingMethodRaw = GetString(status, "pendingPaymentMethod") ?? string.Empty;
        var pendingAmountPaise = GetInt(status, "pendingPaymentAmountPaise");

        var lastOwnerAction = GetObject(status, "lastOwnerAction");
        var lastOwnerActionType = GetString(lastOwnerAction, "actionType") ?? string.Empty;
        var lastOwnerNote = GetString(lastOwnerAction, "note") ?? string.Empty;
        var lastOwnerActionAt = ParseUtcToLocal(GetString(lastOwnerAction, "createdAtUtc"));

        // The display joins type and note with a dash when both exist; with only one, that one is
        // shown, so a note with no type still appears.
        var lastOwnerActionDisplay = lastOwnerActionType;
        if (!string.IsNullOrWhiteSpace(lastOwnerNote))
        {
            lastOwnerActionDisplay = string.IsNullOrWhiteSpace(lastOwnerActionType)
                ? lastOwnerNote
                : lastOwnerActionType + " — " + lastOwnerNote;
        }

        return new SubscriptionWalletState
        {
            DeviceId = deviceId,
            LicenseId = GetString(status, "licenseId") ?? deviceId,
            RegisteredBusinessName = businessName,
            WalletBalance = Math.Round(walletPaise / 100m, 2, MidpointRounding.AwayFromZero),
            SubscriptionActiveUntil = subscriptionEndsAt,
            TrialActiveUntil = trialEndsAt,
            ServerAvailable = true,
            ServerStatus = serverStatus,
            LastServerSyncAt = DateTime.Now,
            // Pending-payment fields always come from the server status.
            LatestPaymentRequestId = pendingRequestId > 0 ? pendingRequestId.ToString(CultureInfo.InvariantCulture) : existingRequestId,
            LatestPaymentMethod = pendingMethodRaw == string.Empty
                ? string.Empty
                : (string.Equals(pendingMethodRaw, "bank_transfer", StringComparison.OrdinalIgnoreCase) ? "Bank Transfer" : "QR"),
            LatestPaymentUtr = pendingUtr,
            LatestPaymentAmount = Math.Round(pendingAmountPaise / 100m, 2, MidpointRounding.AwayFromZero),
            LatestPaymentStatus = pendingStatus,
            LatestPaymentSubmittedAt = pendingSubmittedAt,
            LastOwnerAction = lastOwnerActionDisplay,
            LastOwnerActionAt = lastOwnerActionAt
        };
    }

    /// <summary>
    /// Sends one request and returns the parsed JSON root. A non-success status or a success with
    /// invalid JSON both raise LicenseApiException carrying the HTTP status code.
    /// </summary>
    private async Task<JsonElement> SendJsonAsync(HttpMethod method, string url, Dictionary<string, object?>? body, string? bearerToken, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, url);
        request.Headers.CacheControl = new CacheControlHeaderValue
        {
            NoCache = true,
            NoStore = true
        };
        if (!string.IsNullOrWhiteSpace(bearerToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            // The device header is sent only with a bearer token, so unauthenticated calls such as
            // registration and the product lookup carry no device ID header.
            request.Headers.TryAddWithoutValidation("X-CSP-Device-ID", DeviceId);
        }

        if (body is not null)
        {
            var json = JsonSerializer.Serialize(body, JsonWriteOptions);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }

        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken);
        var payload = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var apiMessage = ExtractApiErrorMessage(payload) ?? $"Licensing server returned HTTP {(int)response.StatusCode}.";
            throw new LicenseApiException(response.StatusCode, apiMessage);
        }

        try
        {
            using var document = JsonDocument.Parse(payload);
            // The root is cloned because the JsonDocument is disposed when this block exits, and
            // elements tied to it would become unusable.
            return document.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            throw new LicenseApiException(response.StatusCode, "The licensing server returned invalid JSON.", ex);
        }
    }

    /// <summary>
    /// Looks for a top-level "message" string, then for "data.message", and otherwise returns the
    /// trimmed raw body, or null when the body is empty so the caller uses its HTTP-code message.
    /// </summary>
    private static string? ExtractApiErrorMessage(string payload)
    {
        try
        {
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            if (root.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String)
            {
                return message.GetString();
            }

            if (root.TryGetProperty("data", out var data) &&
                data.ValueKind == JsonValueKind.Object &&
                data.TryGetProperty("message", out var nestedMessage) &&
                nestedMessage.ValueKind == JsonValueKind.String)
            {
                return nestedMessage.GetString();
            }
        }
        catch
        {
            // Fall back to the raw response text below.
        }

        var trimmed = payload.Trim();
        return trimmed.Length > 0 ? trimmed : null;
    }

    private static JsonElement GetObject(JsonElement parent, string property)
    {
        if (parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.Object)
        {
            return value;
        }
        // The default element has an undefined kind, so passing it to GetString, GetInt or
        // GetObject yields null or 0 instead of throwing.
        return default;
    }

    private static string? GetString(JsonElement parent, string property)
    {
        if (parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(property, out var value))
        {
            if (value.ValueKind == JsonValueKind.String) return value.GetString();
            // Numbers are returned as their raw JSON text, so a numeric licenseId still becomes a
            // string; booleans, nulls and objects give null.
            if (value.ValueKind == JsonValueKind.Number) return value.ToString();
        }
        return null;
    }

    private static int GetInt(JsonElement parent, string property)
    {
        if (parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(property, out var value))
        {
            // A number that is fractional or outside the int range fails TryGetInt32 and results
            // in 0, like a missing field.
            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)) return number;
            // Numeric strings such as "3000" are accepted and parsed with the invariant culture.
            if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) return number;
        }
        return 0;
    }

    private static DateTime? ParseUtcToLocal(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Text without an offset is treated as UTC, and an unparsable value gives null instead of
        // an exception.
        if (!DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed))
        {
            return null;
        }

        // The result has an unspecified kind but holds local wall-clock time.
        return parsed.ToLocalTime().DateTime;
    }

    private string? LoadToken()
    {
        return WindowsSecretStore.UnprotectFromFile(_tokenFilePath);
    }

    /// <summary>
    /// Returns null when the marker file is missing or cannot be read, which the binding check
    /// treats as no conflict.
    /// </summary>
    private string? LoadTokenDeviceId()
    {
        try
        {
            if (!File.Exists(_tokenDeviceIdFilePath))
            {
                return null;
            }

            return File.ReadAllText(_tokenDeviceIdFilePath, Encoding.UTF8).Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Deleting the token forces re-registration on the next sync, because LoadToken then finds
    /// nothing.
    /// </summary>
    private void ClearLocalLicenseBinding()
    {
        TryDelete(_tokenFilePath);
        TryDelete(_tokenDeviceIdFilePath);
    }

    private static HttpClient CreateHttpClient()
    {
        // A 15-second limit applies to every licensing call, so an unreachable server surfaces as
        // a cancellation-style exception and not a hang.
        var client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15)
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("QuotationGenerator/1.0.5 (QUARILOR Tools)");
        return client;
    }

    /// <summary>
    /// Compares using Version ordering, so "2.3" passes, "2.2.30" fails, and "2.2" fails because
    /// its undefined build sorts below 31.
    /// </summary>
    private static bool IsSupportedServerVersion(string serverVersion, int requiredMajor, int requiredMinor, int requiredBuild)
    {
        if (!Version.TryParse(serverVersion.Trim(), out var parsed))
        {
            return false;
        }

        var required = new Version(requiredMajor, requiredMinor, requiredBuild);
        return parsed >= required;
    }

    /// <summary>
    /// Falls back to fixed version strings when the assembly has no version or reading it fails.
    /// </summary>
    private static string GetApplicationVersion()
    {
        try
        {
            return typeof(SubscriptionWalletService).Assembly.GetName().Version?.ToString() ?? "1.0.5.0";
        }
        catch
        {
            return "1.0.0.0";
        }
    }

    /// <summary>
    /// Checks sources in order: a hash of the MachineGuid, the machine-wide ID file, the per-user
    /// ID file, and finally a new random ID. The new ID is saved machine-wide, or per-user if that
    /// write fails.
    /// </summary>
    private string LoadOrCreateStableDeviceId()
    {
        var machineGuid = ReadMachineGuid();
        if (!string.IsNullOrWhiteSpace(machineGuid))
        {
            return ComputeDeviceId(machineGuid);
        }

        // Without a Windows MachineGuid, use a machine-wide random fallback so another
        // Windows account on the same computer still receives the same ID.
        var machineWideDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QUARILOR", "QuotationGenerator");
        var machineWideDeviceIdPath = Path.Combine(machineWideDirectory, "device-id.txt");
        try
        {
            if (File.Exists(machineWideDeviceIdPath))
            {
                // Stored IDs are uppercased before checking, so a lowercase file still yields the
                // same ID as before.
                var existing = File.ReadAllText(machineWideDeviceIdPath, Encoding.UTF8).Trim().ToUpperInvariant();
                if (IsValidDeviceId(existing))
                {
                    return existing;
                }
            }
        }
        catch
        {
            // Try the user-profile fallback below.
        }

        try
        {
            if (File.Exists(_deviceIdFilePath))
            {
                var existing = File.ReadAllText(_deviceIdFilePath, Encoding.UTF8).Trim().ToUpperInvariant();
                if (IsValidDeviceId(existing))
                {
                    return existing;
                }
            }
        }
        catch
        {
            // Create a new ID below.
        }

        var fallback = CreateRandomDeviceId();
        try
        {
            Directory.CreateDirectory(machineWideDirectory);
            File.WriteAllText(machineWideDeviceIdPath, fallback, Encoding.UTF8);
            // When the machine-wide write succeeds the per-user file is not written, so later
            // reads find this ID at the machine-wide path.
            return fallback;
        }
        catch
        {
            try
            {
                Directory.CreateDirectory(_subscriptionDirectory);
                File.WriteAllText(_deviceIdFilePath, fallback, Encoding.UTF8);
            }
            catch
            {
                // Returning the generated fallback is still safer than failing the app.
            }
            return fallback;
        }
    }

    /// <summary>
    /// Turns 8 random bytes (64 bits) into 12 symbols of 5 bits each (60 bits), so the last 4 bits
    /// are unused. Every symbol comes from the 32-symbol alphabet, so the result always passes
    /// IsValidDeviceId.
    /// </summary>
    private static string CreateRandomDeviceId()
    {
        Span<byte> bytes = stackalloc byte[8];
        System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var builder = new StringBuilder(12);
        var value = 0;
        var bits = 0;
        foreach (var b in bytes)
        {
            // The accumulator holds at most 12 unread bits at a time, because leftovers are masked
            // off after each symbol is taken.
            value = (value << 8) | b;
            bits += 8;
            while (bits >= 5 && builder.Length < 12)
            {
                bits -= 5;
                // Takes the highest 5 unread bits: with a first byte of 0b10110011 and bits = 3,
                // the index is 0b10110 = 22, which keeps 0b011 for the next symbol.
                var index = (value >> bits) & 31;
                builder.Append(alphabet[index]);
                // Only the unread low bits are kept, so the shift on the next byte cannot overflow
                // the int.
                value = bits == 0 ? 0 : value & ((1 << bits) - 1);
            }
        }
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
        return builder.ToString();
    }

    /// <summary>
    /// Tries the native registry path and then the WOW6432Node path, returning the first non-blank
    /// MachineGuid, or null when neither can be read.
    /// </summary>
    private static string? ReadMachineGuid()
    {
        var registryPaths = new[]
        {
            "SOFTWARE\\\\Microsoft\\\\Cryptography",
            "SOFTWARE\\\\WOW6432Node\\\\Microsoft\\\\Cryptography"
        };

        foreach (var registryPath in registryPaths)
        {
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registryPath, false);
                if (key?.GetValue("MachineGuid") is string machineGuid && !string.IsNullOrWhiteSpace(machineGuid))
                {
                    return machineGuid.Trim();
                }
            }
            catch
            {
                // Try the alternate registry view below.
            }
        }

        return null;
    }

    /// <summary>
    /// Hashes a fixed prefix plus the source with SHA-256 and encodes the first 60 bits of the hash
    /// as 12 symbols from the same 32-symbol alphabet, so a given MachineGuid always gives the same
    /// ID.
    /// </summary>
    private static string ComputeDeviceId(string source)
    {
        const string prefix = "QUARILOR|QuotationGenerator|DEVICE|";
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var bytes = Encoding.UTF8.GetBytes(prefix + source.Trim());
        var hash = System.Security.Cryptography.SHA256.HashData(bytes);
        var builder = new StringBuilder(12);
        var value = 0;
        var bits = 0;
        foreach (var b in hash)
        {
            value = (value << 8) | b;
            bits += 8;
            while (bits >= 5 && builder.Length < 12)
            {
                bits -= 5;
                var index = (value >> bits) & 31;
                builder.Append(alphabet[index]);
                value = bits == 0 ? 0 : value & ((1 << bits) - 1);
            }
            // Twelve symbols are complete after the eighth hash byte (64 bits read, 60 used), so
            // the remaining 24 bytes are skipped.
            if (builder.Length == 12)
            {
                break;
            }
        }
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(hash);
        return builder.ToString();
    }

    /// <summary>
    /// Accepts any 12 ASCII letters or digits after trimming; stored IDs that fail the check are
    /// ignored and another source is tried.
    /// </summary>
    private static bool IsValidDeviceId(string value)
    {
        var trimmed = value.Trim();
        return trimmed.Length == 12 && trimmed.All(ch => (ch >= '0' && ch <= '9') || (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z'));
    }

    private SubscriptionWalletState NormalizeWalletState(SubscriptionWalletState state)
    {
        state.DeviceId = DeviceId;
        if (string.IsNullOrWhiteSpace(state.LicenseId))
        {
            state.LicenseId = state.DeviceId;
        }

        // Clamps the balance to the range 0 to 99,999,999, so a hand-edited or corrupt wallet file
        // cannot show a negative or huge amount.
        if (state.WalletBalance < 0m) state.WalletBalance = 0m;
        if (state.WalletBalance > 99_999_999m) state.WalletBalance = 99_999_999m;
        return state;
    }

    private void SaveWallet(SubscriptionWalletState state) => SaveJsonFile(_walletFilePath, state);

    /// <summary>
    /// Writes to a uniquely named temp file in the same folder and then moves it over the target,
    /// so a failed write leaves the previous wallet.json as it was. The temp file is removed and
    /// the error rethrown on failure.
    /// </summary>
    private void SaveJsonFile<T>(string filePath, T value)
    {
        Directory.CreateDirectory(_subscriptionDirectory);
        var tempPath = Path.Combine(_subscriptionDirectory, $".{Path.GetFileName(filePath)}-{Guid.NewGuid():N}.tmp");
        try
        {
            var json = JsonSerializer.Serialize(value, JsonWriteOptions);
            File.WriteAllText(tempPath, json, Encoding.UTF8);
            File.Move(tempPath, filePath, overwrite: true);
        }
        catch
        {
            TryDelete(tempPath);
            throw;
        }
    }

    /// <summary>
    /// A missing, unreadable or malformed file gives default (null for the wallet class), and
    /// LoadWallet then starts from a new empty state.
    /// </summary>
    private static T? ReadJsonFile<T>(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return default;
            }

            var json = File.ReadAllText(filePath, Encoding.UTF8);
            return JsonSerializer.Deserialize<T>(json, JsonReadOptions);
        }
        catch
        {
            return default;
        }
    }

    /// <summary>
    /// Used for token cleanup and temp-file cleanup, where a failed delete must not hide the
    /// original outcome.
    /// </summary>
    private static void TryDelete(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
        catch
        {
            // Cleanup is best-effort.
        }
    }

}
