namespace PelsaRia.Services;

/// <summary>
/// Résultat d'une vérification de signature Authenticode.
/// </summary>
public sealed record AuthenticodeResult(
    bool IsValid,
    string? Publisher,
    int WinTrustStatus,
    string? ErrorReason);
