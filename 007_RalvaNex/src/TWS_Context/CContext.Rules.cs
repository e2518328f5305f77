/*
 * Exposes one shared rules controller, created with the class, through CContext.Controllers.
 */
using RalvaNex;

namespace TWS_Context
{
    public static partial class CContext
    {
        public static partial class Controllers
        {
            public static CRulesController Rules { get; } = new CRulesController();
        }
    }
}
