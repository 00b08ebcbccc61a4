/*
 * Adds typed variants of the interop object and weak-reference contracts, so a weak reference made
 * from an object can return its target as the handle type rather than as object.
 */
using System;

namespace nsQUARAVIK.nsPdfConverter.Interop.Generic
{
    public interface InteropObject<InteropTypeHandle> : nsQUARAVIK.nsPdfConverter.Interop.InteropObject, IEquatable<InteropObject<InteropTypeHandle>>
        where InteropTypeHandle : nsQUARAVIK.nsPdfConverter.Interop.InteropObject
    {
        ObjectWeakRef<InteropTypeHandle> CreateGenericWeakRef();
    }

    public interface ObjectWeakRef<InteropTypeHandle> : nsQUARAVIK.nsPdfConverter.Interop.ObjectWeakRef
        where InteropTypeHandle : nsQUARAVIK.nsPdfConverter.Interop.InteropObject
    {
        InteropTypeHandle GenericTarget { get; }
        ObjectWeakRef<InteropTypeHandle> GenericClone();
    }
}
