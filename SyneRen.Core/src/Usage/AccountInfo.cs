namespace SyneRen.Core.Usage;

/// <summary>The account as GET /api/v1/auth/me describes it; ExpiresAt null means no expiry.</summary>
public sealed record AccountInfo(
    string Email,
    string Status,
    int WordsUsed,
    int WordLimit,
    bool TrialExhausted,
    DateTimeOffset? ExpiresAt,
    bool IsBlocked);
