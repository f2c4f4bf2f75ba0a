// Stand-in for Silverlight 5's runtime: namespaces that the project's files name in `using`
// lines without calling anything in them. An internal marker is enough for the namespace to
// exist for the assemblies that reference this one.
namespace System.Windows.Ink
{
    internal static class NamespaceMarker { }
}

namespace System.Windows.Media.Animation
{
    internal static class NamespaceMarker { }
}

namespace System.Windows.Controls.Primitives
{
    internal static class NamespaceMarker { }
}
