// Stand-in for Excel (the host program), build helper: an attribute that the shim files'
// [TypeIdentifier] binds to in this compile-time copy (a type of the enclosing namespace is found
// before the one that their `using System.Runtime.CompilerServices` imports), so that the
// interfaces compile as ordinary types that the host can implement.
using System;

namespace Microsoft.Office.Interop.Excel
{
    [AttributeUsage(AttributeTargets.All)]
    sealed class TypeIdentifierAttribute : Attribute
    {
        public TypeIdentifierAttribute() { }
        public TypeIdentifierAttribute(string scope, string identifier) { }
    }
}

namespace Microsoft.Office.Core
{
    [AttributeUsage(AttributeTargets.All)]
    sealed class TypeIdentifierAttribute : Attribute
    {
        public TypeIdentifierAttribute() { }
        public TypeIdentifierAttribute(string scope, string identifier) { }
    }
}
