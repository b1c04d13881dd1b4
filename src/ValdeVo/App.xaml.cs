namespace ValdeVo;

/// <summary>트레이 프로그램의 시작점.</summary>
public partial class App : System.Windows.Application
{
}
