/*
 * Declares a sealed, member-less marker attribute for methods and parameters, inherited by derived
 * members.
 */
using System;

namespace Draderel.Common
{
    [AttributeUsage(
        AttributeTargets.Method | AttributeTargets.Parameter,
        Inherited = true)]
    public sealed class RazorSectionAttribute : Attribute
    {
        #region Constructors

        public RazorSectionAttribute()
        {
        }

        #endregion
    }
}
