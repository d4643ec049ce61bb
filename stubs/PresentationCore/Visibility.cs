// Stand-in for System.Windows.Visibility of WPF's PresentationCore, for view models run under Mono.
namespace System.Windows
{
    public enum Visibility
    {
        Visible,
        Hidden,
        Collapsed
    }
}
