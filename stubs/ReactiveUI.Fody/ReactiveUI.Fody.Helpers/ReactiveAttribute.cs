// Stand-in for ReactiveUI.Fody (not served by the package registry here).
// Only a marker: the in-solution weaver (../ReactiveUI.Fody) gives it meaning at build time.
using System;

namespace ReactiveUI.Fody.Helpers
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public sealed class ReactiveAttribute : Attribute
    {
    }
}
