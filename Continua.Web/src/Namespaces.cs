// Namespaces that the controllers import but from which they use nothing.
namespace Continua.Web.Builds.Models.RestModels { }
namespace Continua.Web.Models._Shared { }
namespace Continua.Web.Configuration { }
namespace Continua.Web.Utils.FlashMessages { }
namespace Continua.Web.Builds.Resources { }
namespace Continua.Common.SharedResources.ResourceKeys { }
namespace Continua.Shared.Configuration { }
namespace Continua.Shared.PropertyCollectors { }
namespace Continua.Stepping.Common { }
