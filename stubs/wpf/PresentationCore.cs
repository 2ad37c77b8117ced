/*
 * Stand-in for WPF's PresentationCore in the tests. WPF runs only on Windows, and the runtime loads
 * neither the reference assemblies the app is built against nor the Windows-only images of the
 * desktop runtime. The app's models (EventDefinition, SharingButtonConfig) have properties of WPF
 * types, and the JSON serializer reads every property's signature, ignored ones too; these are the
 * types those signatures name, so the models can be saved and loaded where no WPF code runs.
 */
namespace System.Windows
{
    public enum Visibility : byte
    {
        Visible,
        Hidden,
        Collapsed
    }
}

namespace System.Windows.Media
{
    public abstract class Brush
    {
    }
}
