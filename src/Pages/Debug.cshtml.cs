/*
 * Development-only page that takes a posted password and shows its SHA-1 hex and its
 * CodeStringPasswordVerifier encoding, each in a lowercase and an uppercase variant. Outside the
 * Development environment, both GET and POST answer 404 before doing anything else.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Hosting;
using PalettenkontoWeb.Services;

namespace PalettenkontoWeb.Pages;

public class DebugModel : PageModel
{
    private readonly IWebHostEnvironment _env;

    public DebugModel(IWebHostEnvironment env)
    {
        _env = env;
        Passwort = "";
        DbWert = "";
        HashLower = "";
        HashUpper = "";
        EncodedLower = "";
        EncodedUpper = "";
    }

    [BindProperty] public string Passwort { get; set; }
    [BindProperty] public string DbWert { get; set; }
    public string HashLower { get; set; }
    public string HashUpper { get; set; }
    public string EncodedLower { get; set; }
    public string EncodedUpper { get; set; }

    public IActionResult OnGet()
    {
        if (!_env.IsDevelopment()) return NotFound();
        return Page();
    }

    public IActionResult OnPost()
    {
        if (!_env.IsDevelopment()) return NotFound();
        // An empty or missing password leaves all four result properties at the empty strings set
        // in the constructor, so the page renders with blank results.
        if (!string.IsNullOrEmpty(Passwort))
        {
            HashLower = CodeStringPasswordVerifier.Sha1Hex(Passwort, false);
            HashUpper = CodeStringPasswordVerifier.Sha1Hex(Passwort, true);
            EncodedLower = CodeStringPasswordVerifier.Encode(Passwort, false);
            EncodedUpper = CodeStringPasswordVerifier.Encode(Passwort, true);
        }
        return Page();
    }
}
