/*
 * Pairs a cell value with an optional error message and raises change notifications when either
 * property is reassigned.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Markup;

namespace FluentGrid
{
	public class FluentGridValidatableItem : FluentGrid.Core.PropertyChangedBase {
		private string _errorMessage;
		private object _value;
		
		public FluentGridValidatableItem(object value)
		{
			_value = value;
		}
		
		/// <summary>
		/// The constructors set the fields directly, so they raise no change notifications.
		/// </summary>
		public FluentGridValidatableItem(object value, string errorMessage)
		{
			_value = value;
			_errorMessage = errorMessage;
		}
		
		public object Value
		{
			get
			{
				return _value;
			}
			set
			{
				_value = value;
				NotifyPropertyChanged(() => Value);
			}
		}
		
		
		public string ErrorMessage
		{
			get
			{
				return _errorMessage;
			}
			set
			{
				_errorMessage = value;
				NotifyPropertyChanged(() => ErrorMessage);
			}
		}
	}
}
