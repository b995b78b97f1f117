/*
 * Razor page model with an empty GET handler, so the page simply renders.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace PalettenkontoWeb.Pages;

public class BuchungModel : PageModel
{
    public void OnGet() { }
}
