/*
 * A marker attribute for properties with no data of its own; only its presence is meaningful.
 */
using System;
using System.Windows;

namespace FluentGrid.Attributes
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class SuppressCollectionBehaviorAttribute : Attribute
    {
    }
}
