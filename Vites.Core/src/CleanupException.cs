namespace Vites.Core;

/// <summary>
/// Temizlik sırasında kullanıcıya gösterilecek bir hata.
/// </summary>
public sealed class CleanupException : Exception
{
    /// <param name="message">Kullanıcıya gösterilecek neden.</param>
    public CleanupException(string message) : base(message)
    {
    }
}
