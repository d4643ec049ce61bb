/*
 * Lists the cultures the app can offer by asking the Strings resource manager for a resource set
 * per culture.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Resources;
using DataProtocol.Resource;

namespace UpdaterFacade.Culture
{
    /// <summary>
    /// Provides functions related to the UpdaterCulture handling
    /// </summary>
    public class UpdaterCulture
    {
        public static List<CultureInfo> GetSupportedCultures()
        {
            List<CultureInfo> supportedCultures = new List<CultureInfo>();
            foreach (CultureInfo common in CultureInfo.GetCultures(CultureTypes.AllCultures))
            {
                // Passing true and false loads existing resources without falling back to a parent
                // culture, so only cultures with their own resources return non-null.
                ResourceSet cultureResources = Strings.ResourceManager.GetResourceSet(common, true, false);
                if (null != cultureResources)
                {
                    // The empty name marks the invariant culture, which is skipped.
                    if (common.Name != "" && common.IsNeutralCulture)
                    {
                        supportedCultures.Add(common);
                    }
                }
            }

            return supportedCultures;
        }
    }
}
