// Namespaces of the model library that the add-in's files import and of which nothing is used in this
// tree. They are declared here, empty, so that those imports compile (an empty namespace is seen only
// in its own assembly).
namespace Bralador.Model.Context
{
}

namespace Bralador.Model.Image
{
}

namespace Bralador.Model.ImageTools
{
}

namespace Bralador.Model.Video
{
}

namespace Bralador.Model.VideoOperations
{
}
