// Stand-in for Jotunn's managers, entities and configs.
namespace Jotunn.Managers
{
}

namespace Jotunn.Entities
{
}

namespace Jotunn.Configs
{
}
