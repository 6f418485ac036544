namespace MelreTor;

public partial class MainWindowHelper
{
}
