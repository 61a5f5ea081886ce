// Namespaces that frmIntegrationDetectionTest imports and uses nothing of: they exist, empty.
namespace Astro.Calibration
{
}

namespace Bralador.Astrometry.Util
{
}

namespace Bralador.Calibration
{
}

namespace Bralador.Model.Context
{
}

namespace Bralador.PInvoke
{
}

namespace Bralador.Stars
{
}
