using System;

namespace Draderel.Common
{
    /// <summary>
    /// Marks a parameter or member as a path to a file of the project (code annotation, no
    /// behaviour).
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field)]
    public class PathReferenceAttribute : Attribute
    {
    }
}
