/*
 * Defines an attribute that can only be applied to a module.
 */
using System;

namespace com.github.Bratavio.Tartarus.NetcodePatcher
{
    [AttributeUsage(AttributeTargets.Module)]
    class NetcodePatchedAssemblyAttribute : Attribute { }
}
