/*
 * Declares a sealed marker attribute, derived from PathReferenceAttribute, for methods and
 * parameters.
 */
using System;
namespace Draderel.Common
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter)]
    public sealed class AspMvcViewAttribute : PathReferenceAttribute
    {
        public AspMvcViewAttribute()
        {
        }
    }
}
