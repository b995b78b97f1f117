/*
 * Serves the setup page, with no data or handling of its own.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace PalettenkontoWeb.Pages;

public class SetupModel : PageModel
{
    public void OnGet()
    {
    }
}
