/*
 * Immutable records carry worker API data: a worker's id and token, a realtime ticket with its
 * expiry, account and credit balances, and a list of local models.
 */
namespace AIWorkerService.Contracts;

public sealed record WorkerIdentity(int WorkerId, string WorkerToken);

public sealed record WorkerRealtimeTicket(string WebSocketUrl, string Ticket, DateTimeOffset ExpiresAt);

public sealed record VerifiedAccount(long ClientId, string Email, bool EmailVerified, long TokenBalance, decimal CreditBalance);

public sealed record WorkerCreditBalance(long TokenBalance, decimal CreditBalance);

/// <summary>
/// CatalogueModelId is nullable, so an item can have no catalogue id; IsConfigured and IsAvailable
/// are separate flags.
/// </summary>
public sealed record WorkerLocalModelInventoryItem(
    string RuntimeName,
    string LocalModelName,
    string ModelKey,
    int? CatalogueModelId,
    bool IsConfigured,
    bool IsAvailable);

public sealed record WorkerLocalModelInventoryRequest(
    IReadOnlyList<WorkerLocalModelInventoryItem> Models);
