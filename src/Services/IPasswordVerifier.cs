/*
 * Contract for checking an entered password against a stored value.
 */
namespace PalettenkontoWeb.Services;

public interface IPasswordVerifier
{
    bool Verify(string enteredPassword, string storedValue);
}
