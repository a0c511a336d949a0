// Namespaces that the code imports but that hold no other type yet: one marker type each, so the
// using directives resolve.

namespace bravelia.ASAP2.Compu
{
    internal static class NamespaceMarker { }
}

namespace bravelia.ASAP2.Exceptions
{
    internal static class NamespaceMarker { }
}

namespace bravelia.ASAP2.MD
{
    internal static class NamespaceMarker { }
}

namespace bravelia.ASAP2.Dbg
{
    internal static class NamespaceMarker { }
}

namespace bravelia.ASAP2.BUS.XML
{
    internal static class NamespaceMarker { }
}
