/*
 * Exercises SubscriptionWalletService and SubscriptionWalletState with no server reachable. Tests
 * write a wallet.json straight into the app data folder, then check what the service makes of it.
 * They also check how sync and payment submission fail and which state values grant access. The
 * last test needs no folder, because it only builds state objects.
 */
using System.Text.Json;
using Quotation_Generator.Models;
using Quotation_Generator.Services;
using Xunit;

namespace QuotationGenerator.Tests;

/// <summary>
/// The licensing server cannot be reached from here, so these run behind the licence check: the
/// app stays locked and only what the service does without the server is tested.
/// </summary>
public class SubscriptionWalletTests
{
    private static readonly BusinessProfile Profile = new() { BusinessName = "Sharma Electricals", BusinessAddress = "12 MG Road" };

    private static void StoreWallet(AppDataFolder folder, SubscriptionWalletState state)
    {
        // The service reads its wallet from Subscription/wallet.json under the app folder; this
        // helper writes that file directly.
        var directory = Path.Combine(folder.AppFolder, "Subscription");
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, "wallet.json"), JsonSerializer.Serialize(state));
    }

    [Fact]
    public void StoredWalletIsNeverTakenAsVerified()
    {
        using var folder = new AppDataFolder();
        StoreWallet(folder, new SubscriptionWalletState
        {
            ServerAvailable = true,
            ServerStatus = "active",
            SubscriptionActiveUntil = DateTime.Now.AddDays(30),
            WalletBalance = -5m
        });
        var service = new SubscriptionWalletService();

        // Server-side fields from the file are not trusted: ServerAvailable loads as false, so
        // access stays off despite the future date, and the negative balance comes back as zero.
        var wallet = service.LoadWallet();

        Assert.False(wallet.ServerAvailable);
        Assert.False(wallet.IsSubscriptionActive);
        Assert.Equal(0m, wallet.WalletBalance);
        Assert.Equal(service.DeviceId, wallet.DeviceId);
        // The wallet carries the service's DeviceId, which is 12 characters long.
        Assert.Equal(12, service.DeviceId.Length);
    }

    [Fact]
    public async Task FailedServerSyncLeavesTheAppLocked()
    {
        using var folder = new AppDataFolder();
        var service = new SubscriptionWalletService();

        // ThrowsAny accepts any HttpRequestException subtype; after the failed call, no access is
        // granted.
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => service.SyncRemoteAsync(Profile));

        Assert.False(service.LoadWallet().IsSubscriptionActive);
    }

    [Fact]
    public async Task PaymentReferenceOutsideSixToEightyCharactersIsRejectedBeforeAnyCall()
    {
        using var folder = new AppDataFolder();
        var service = new SubscriptionWalletService();

        // Five characters once trimmed.
        await Assert.ThrowsAsync<ArgumentException>(() => service.SubmitPaymentRequestAsync(Profile, "QR", "   12345   "));
        // 81 characters is one past the upper limit; neither rejected reference leaves a stored
        // request.
        await Assert.ThrowsAsync<ArgumentException>(() => service.SubmitPaymentRequestAsync(Profile, "QR", new string('7', 81)));
        Assert.Empty(service.LoadRequests());
    }

    [Fact]
    public void RequestsComeFromTheLatestPaymentInTheWalletFile()
    {
        using var folder = new AppDataFolder();
        var service = new SubscriptionWalletService();
        // With no wallet file there are no requests.
        Assert.Empty(service.LoadRequests());

        StoreWallet(folder, new SubscriptionWalletState
        {
            LatestPaymentRequestId = "41",
            LatestPaymentMethod = "Bank Transfer",
            LatestPaymentUtr = "UTR1234567",
            LatestPaymentStatus = "approved"
        });
        // A single request is built from the latest-payment fields of the wallet.
        var request = Assert.Single(service.LoadRequests());
        Assert.Equal("41", request.RequestId);
        Assert.Equal("UTR1234567", request.UtrOrTransactionId);
        Assert.Equal(PaymentRequestStatus.Approved, request.Status);
        // The amount and remarks are not in the file; they come out as 30 and the service's
        // SubscriptionRemarks.
        Assert.Equal(30m, request.Amount);
        Assert.Equal(SubscriptionWalletService.SubscriptionRemarks, request.Remarks);

        StoreWallet(folder, new SubscriptionWalletState { LatestPaymentUtr = "UTR1234567", LatestPaymentStatus = "on hold" });
        // An unrecognised status such as "on hold" maps to Pending.
        Assert.Equal(PaymentRequestStatus.Pending, Assert.Single(service.LoadRequests()).Status);
    }

    [Fact]
    public void AccessNeedsTheServerAndAnUnexpiredTrialOrSubscription()
    {
        var future = DateTime.Now.AddDays(3);
        var past = DateTime.Now.AddDays(-1);

        var offline = new SubscriptionWalletState { ServerStatus = "active", SubscriptionActiveUntil = future };
        // Without ServerAvailable nothing grants access, even an active status with a future date.
        Assert.False(offline.IsSubscriptionActive);

        // Status matching ignores case, and an active subscription leaves IsTrialActive false even
        // though the trial date is also in the future.
        var active = new SubscriptionWalletState { ServerAvailable = true, ServerStatus = "ACTIVE", SubscriptionActiveUntil = future, TrialActiveUntil = future };
        Assert.True(active.IsSubscriptionActive);
        Assert.False(active.IsTrialActive);

        var trial = new SubscriptionWalletState { ServerAvailable = true, ServerStatus = "trial", TrialActiveUntil = future, SubscriptionActiveUntil = past };
        Assert.True(trial.IsSubscriptionActive);
        Assert.True(trial.IsTrialActive);
        // On a trial, access lasts until the trial date, not the past subscription date.
        Assert.Equal(future, trial.AccessActiveUntil);

        Assert.False(new SubscriptionWalletState { ServerAvailable = true, ServerStatus = "active", SubscriptionActiveUntil = past }.IsSubscriptionActive);
        // An expired status denies access whatever the date.
        Assert.False(new SubscriptionWalletState { ServerAvailable = true, ServerStatus = "expired", SubscriptionActiveUntil = future }.IsSubscriptionActive);
    }
}
