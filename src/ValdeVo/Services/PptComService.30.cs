namespace ValdeVo.Services;

public partial class PptComService : IPptComService
{
}
