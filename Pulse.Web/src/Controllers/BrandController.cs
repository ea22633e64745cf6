using System.IO;
using System.Web.Mvc;
using System.Web.UI;
using Pulse.Data;
using Pulse.Web.Infrastructure;

namespace Pulse.Web.Controllers
{
    /// <summary>
    /// Serves the admin-uploaded site logo to any logged-in user. The ?v= parameter varies the
    /// cached copy, so a changed value fetches the new logo.
    /// </summary>
    public class BrandController : PulseController
    {
        /// <summary>
        /// Left off because this runs on every page view and needs no dashboards.
        /// </summary>
        protected override bool ProvisionsDashboards => false; // a static asset is requested on every page view

        // GET Brand/Logo?v=... - cached in the browser for a day, one copy per ?v value.
        [ShareSafe, OutputCache(Duration = 24 * 3600, VaryByParam = "v", Location = OutputCacheLocation.Client)]
        public ActionResult Logo()
        {
            // 404 when no logo is uploaded, so pages can fall back to their default.
            if (!SiteBrand.HasLogo) return HttpNotFound();
            // Read in full on each uncached request; the client cache keeps repeat loads to one
            // per day per ?v value.
            return File(System.IO.File.ReadAllBytes(SiteBrand.FilePath), SiteBrand.ContentType);
        }
    }
}
