namespace Vites.Core;

/// <summary>PID tek başına güvenli bir kimlik değil — aynı PID tekrar issue edilebilir.
/// Task Manager'in (Id, StartTime) çifti: PID yeniden kullanılsa bile bu çift aynı
/// kalmaz. Sonlandırmadan önce şimdiki sürecin hâlâ aynı CreateTime'a sahip olup
/// olmadığını bununla doğruluyoruz.</summary>
public sealed record RunningProcess(
    int Id,
    long CreateTime,
    string Name,
    string? Description,
    string? Path,
    double CpuPercent,
    ulong MemoryBytes,
    int ThreadCount,
    int HandleCount,
    int SessionId,
    bool IsOwnedByCurrentUser,
    bool IsSystem,
    KnownService? KnownService)
{
    /// <summary>İş Yöneticisi'nde gösterilen ad: açıklama varsa o, yoksa exe adı.</summary>
    public string DisplayName => Description ?? Name;

    /// <summary>Tüm önemli filtreler burada — UI da safeguard'ı aynı şekilde görsün diye.</summary>
    public bool CanTerminate
    {
        get
        {
            if (!IsOwnedByCurrentUser) return false;
            // Session-0 processes are refused even when owned by the current user.
            if (SessionId == 0) return false;
            // Ending this monitor itself is never offered.
            if (Id == 4 || Id == Environment.ProcessId) return false;
            // Unknown processes may be ended; known services only when SafeToKill is set.
            return KnownService?.SafeToKill ?? true;
        }
    }
}
