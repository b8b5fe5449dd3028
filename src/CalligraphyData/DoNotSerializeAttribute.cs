/*
 * Declares an empty marker attribute that can be applied only to properties.
 */
using System;

namespace CalligraphyEditor.CalligraphyData
{
    [AttributeUsage(AttributeTargets.Property)]
    public class DoNotSerializeAttribute : Attribute
    {
    }
}
