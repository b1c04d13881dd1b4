using ValdeVo.Models;

namespace ValdeVo.Services
{
    public partial class PptComService : IPptComService
    {
    }
}
