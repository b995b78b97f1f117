namespace PalettenkontoWeb.Services;

/// <summary>
/// Vergleicht den eingegebenen Klartext direkt mit dem gespeicherten OraPass.
/// </summary>
public class PlainTextPasswordVerifier : IPasswordVerifier
{
    /// <summary>
    /// Case-sensitive ordinal match, unlike the case-insensitive code-format comparison.
    /// </summary>
    public bool Verify(string enteredPassword, string storedValue)
        => string.Equals(enteredPassword, storedValue, StringComparison.Ordinal);
}
