namespace Vites.Core;

public static class StartupItemKindExtensions
{
    /// <summary>
    /// Kinds without a case here show their enum name instead of a Turkish label, so each added
    /// kind stays untranslated until it gets one.
    /// </summary>
    public static string Title(this StartupItemKind kind) => kind switch
    {
        StartupItemKind.UserRun => "Kullanıcı (kayıt defteri)",
        StartupItemKind.UserStartupFolder => "Başlangıç klasörü",
        StartupItemKind.MachineRun => "Tüm kullanıcılar (kayıt defteri)",
        StartupItemKind.CommonStartupFolder => "Tüm kullanıcılar (Başlangıç klasörü)",
        StartupItemKind.ScheduledTask => "Zamanlanmış görev",
        StartupItemKind.Service => "Servis",
        _ => kind.ToString()
    };

    /// <summary>
    /// Whether an entry can be switched off without deleting it: only the current
    /// user's registry Run entries and Startup-folder shortcuts can.
    /// </summary>
    public static bool IsEditable(this StartupItemKind kind) =>
        kind is StartupItemKind.UserRun or StartupItemKind.UserStartupFolder;
}
