/*
 * Declares a data-free marker attribute that may be applied to properties and parameters.
 */
using System;
namespace Draderel.Common
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter)]
    public sealed class AspMvcActionSelectorAttribute : Attribute
    {
        public AspMvcActionSelectorAttribute()
        {
        }
    }
}
