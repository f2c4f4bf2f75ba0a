/*
 * Provides a ContentControl whose dependency properties (selected item, busy flag, a
 * FluentGridSource and a double-click command) can be bound and styled, plus a static helper that
 * searches the visual tree for a descendant by type and optional name.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using FluentGrid;

namespace FluentGrid.Controls
{
    public class CurriculumControl : ContentControl
	{
		public CurriculumControl()
		{
			// Assigns a local value, which in WPF outranks style setters for IsBusy.
			IsBusy = false;
		}
		
		public static readonly DependencyProperty SelectedItemProperty =
			DependencyProperty.Register("SelectedItem", typeof(object), typeof(CurriculumControl), new PropertyMetadata(null));
		
		public object SelectedItem 
		{
			get { return GetValue(SelectedItemProperty); }
			set { SetValue(SelectedItemProperty, value); }
		}
		
		public static readonly DependencyProperty IsBusyProperty = 
			DependencyProperty.Register("IsBusy", typeof(bool), typeof(CurriculumControl), new PropertyMetadata(false));
		
		public bool IsBusy
		{
			get { return (bool)GetValue(IsBusyProperty); }
			set { SetValue(IsBusyProperty, value); }
		}
		
		public static readonly DependencyProperty SourceProperty = 
			DependencyProperty.Register("Source", typeof(FluentGridSource), typeof(CurriculumControl), new PropertyMetadata(null));
		
		public FluentGridSource Source
		{
			get { return (FluentGridSource)GetValue(SourceProperty); }
			set { SetValue(SourceProperty, value); }
		}
		
		public static readonly DependencyProperty DoubleClickProperty =
			DependencyProperty.Register("DoubleClick", typeof(ICommand), typeof(CurriculumControl), new PropertyMetadata(null));

		public ICommand DoubleClick
		{
			get { return (ICommand)GetValue(DoubleClickProperty); }
			set { SetValue(DoubleClickProperty, value); }
		}
		
		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
		}
		
		/// <summary>
		/// Searches depth-first, visiting each child and its subtree before the next sibling, and
		/// returns the first match or null; a null parent yields null.
		/// </summary>
		public static T FindChild<T>(DependencyObject parent, string childName)
		   where T : DependencyObject
		{
		    if (parent == null)
		    {
		        return null;
		    }
	
		    T foundChild = null;
		    int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
		    for (int i = 0; i < childrenCount; i++)
		    {
		        DependencyObject childrenObject = VisualTreeHelper.GetChild(parent, i);
		        var child = childrenObject as T;
		        if (child == null)
		        {
		            // Non-T children are not matches themselves but are searched into. For
		            // example, with children [Border holding a TextBox, TextBox] and no name, the
		            // TextBox inside the Border is returned.
		            foundChild = FindChild<T>(childrenObject, childName);
		            if (foundChild != null)
		            {
		                break;
		            }
		        }
		        else if (!string.IsNullOrEmpty(childName))
		        {
		            var frameworkElement = childrenObject as FrameworkElement;
		            // A T that is not a FrameworkElement or has another name does not match, and
		            // its own subtree is searched next.
		            if (frameworkElement != null && frameworkElement.Name == childName)
		            {
		                foundChild = (T)childrenObject;
		                break;
		            }
		            foundChild = FindChild<T>(childrenObject, childName);
		            if (foundChild != null)
		            {
		                break;
		            }
		        }
		        else
		        {
		            // With a null or empty name, the first T found in this order is returned
		            // without a name check.
		            foundChild = (T)childrenObject;
		            break;
		        }
		    }
		    return foundChild;
		}
	}
}
