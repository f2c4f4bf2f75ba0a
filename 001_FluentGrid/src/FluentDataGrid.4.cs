using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interactivity;
using System.Windows.Media;
using FluentGrid.Converters;
using FluentGrid.Controls;
using FluentGrid.Interfaces;
using Binding = System.Windows.Data.Binding;
using Grid = System.Windows.Controls.Grid;

namespace FluentGrid {
	public partial class FluentDataGrid : Grid {
		public static readonly DependencyProperty SelectedItemProperty =
			DependencyProperty.Register("SelectedItem",
									   typeof( object ),
									   typeof( FluentDataGrid ),
									   new PropertyMetadata( null ));

		public static readonly DependencyProperty SourceProperty =
			DependencyProperty.Register("Source",
									   typeof( FluentGridSource ),
									   typeof( FluentDataGrid ),
									   new PropertyMetadata( null , OnSourceChanged));

		public static readonly DependencyProperty IsBusyProperty =
			DependencyProperty.Register("IsBusy" , typeof( bool ) , typeof( FluentDataGrid ) , new PropertyMetadata( (object)false));

		private static readonly SolidColorBrush ColorLight = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
		private static readonly SolidColorBrush ColorDark = new SolidColorBrush(Color.FromArgb(70, 120, 120, 100));

		private Control AddFormattedTextBlockElement(Grid target,
													 bool ishieararchypart,
													 int level,
													 bool isdatarow,
													 object model,
													 bool supportValidation,
													 string path,
													 string errormessagepath,
													 bool rotate,
													 int column,
													 int row,
													 int columnSpan,
													 int rowSpan,
													 VerticalAlignment verticalAlignment,
													 HorizontalAlignment horizontalAlignment,
													 FormattedCell rules) {
			Control control;
			if ( rotate ) {
				control = new RotateBorderedTextBlock();
				control.SetBinding(RotateBorderedTextBlock.TextProperty,
								   new Binding { Source = model , Path = new PropertyPath(path) });
				if ( supportValidation ) {
					control.SetBinding(RotateBorderedTextBlock.TooltipTextProperty,
									   new Binding { Source = model , Path = new PropertyPath(errormessagepath) });
				}
				// Hierarchy parts indent by 20 units per level, one step deeper than their parent
				// header, so level 1 gives a left margin of 40; other cells use the rule's own
				// Indent.
				control.SetValue(RotateBorderedTextBlock.MarProperty,
								 ishieararchypart ? new Thickness(20 * ( level + 1 ) , 0 , 0 , 0) : new Thickness(rules.Indent , 0 , 0 , 0));
			} else {
				control = new BorderedTextBlock();
				control.SetBinding(BorderedTextBlock.TextProperty ,
								   new Binding { Source = model , Path = new PropertyPath(path) });
				if ( supportValidation ) {
					control.SetBinding(BorderedTextBlock.TooltipTextProperty ,
									   new Binding { Source = model , Path = new PropertyPath(errormessagepath) });
				}
				control.SetValue(BorderedTextBlock.MarProperty ,
								 ishieararchypart ? new Thickness(20 * ( level + 1 ) , 0 , 0 , 0) : new Thickness(rules.Indent , 0 , 0 , 0));
			}
			control.FontWeight = rules.FontWeight;
			control.FontStyle = rules.FontStyle;
			control.Foreground = new SolidColorBrush(rules.Foreground);
			// A null Background leaves the control's default brush in place.
			if ( rules.Background != null ) control.Background = rules.Background;
			control.VerticalContentAlignment = verticalAlignment;
			control.HorizontalContentAlignment = horizontalAlignment;
			control.BorderBrush = new SolidColorBrush(Colors.Gray);

			control.SetValue(ColumnProperty , column);
			control.SetValue(RowProperty , row);
			control.SetValue(ColumnSpanProperty , columnSpan);
			control.SetValue(RowSpanProperty , rowSpan);

			// Only data rows react to clicks; header and summary cells get no selection handler.
			if ( isdatarow ) control.MouseLeftButtonDown += OnMouseButtonEventHandler;

			target.Children.Add(control);
			return control;
		}

		private Control AddFormattedHieararchyBlockElement(Grid target,
														  int level,
														  object model,
														  bool supportValidation,
														  string path,
														  string errormessagepath,
														  bool rotate,
														  bool isexpanded,
														  int column,
														  int row,
														  int columnSpan,
														  int rowSpan,
														  VerticalAlignment verticalAlignment,
														  HorizontalAlignment horizontalAlignment,
														  FormattedCell rules) {
			// Rotated hierarchy headers are not supported and throw.
			if ( rotate ) {
				throw new NotImplementedException();
			}
			HieararchyTextBlock block = new HieararchyTextBlock();
			block.SetBinding(HieararchyTextBlock.TextProperty ,
							 new Binding { Source = model , Path = new PropertyPath(path) });

			if ( supportValidation ) {
				block.SetBinding(HieararchyTextBlock.TooltipTextProperty ,
								 new Binding { Source = model , Path = new PropertyPath(errormessagepath) });
			}
			// Expand state is kept per model object, not per control, so it survives the full
			// rebuild that FillRows performs. Contains guards keep the list free of duplicates.
			block.OnStateChanged += (stateisexpanded) => {
				if ( stateisexpanded ) {
					if ( !_expandedHiearchies.Contains(model) )
						_expandedHiearchies.Add(model);
				} else {
					if ( _expandedHiearchies.Contains(model) )
						_expandedHiearchies.Remove(model);
				}
				// Every toggle rebuilds all rows, including this block, from _expandedHiearchies.
				FillRows();
			};
			// Header blocks indent 20 per level without the extra step, so level 1 gives 20.
			block.SetValue(HieararchyTextBlock.MarProperty ,
						  new Thickness(20 * level , 0 , 0 , 0));

			Control control = block;
			control.FontWeight = rules.FontWeight;
			control.FontStyle = rules.FontStyle;
			control.Foreground = new SolidColorBrush(rules.Foreground);
			if ( rules.Background != null ) control.Background = rules.Background;
			control.VerticalContentAlignment = verticalAlignment;
			control.HorizontalContentAlignment = horizontalAlignment;
			control.BorderBrush = new SolidColorBrush(Colors.Gray);

			control.SetValue(ColumnProperty , column);
			control.SetValue(RowProperty , row);
			control.SetValue(ColumnSpanProperty , columnSpan);
			control.SetValue(RowSpanProperty , rowSpan);

			control.SetValue(HieararchyTextBlock.IsExpandedProperty , isexpanded);

			control.MouseLeftButtonDown += OnMouseButtonEventHandler;

			target.Children.Add(control);
			return control;
		}

		private object _getOrderedByPropertyValue(object value) {
			// Ordering by a dynamic value is not supported on this path and throws.
			if(_orderedbydynamic) {
				throw new NotImplementedException();
			}
			// GetProperty returns null for a name the row type lacks, so the GetValue call then
			// throws; the same holds for the two lookups below.
			return _rowdatatype.GetProperty(_orderedbypropertyname).GetValue(value,null);
		}

		private object GetHieararchyValue(object value) {
			return _rowdatatype.GetProperty(_hieararchyby).GetValue(value , null);
		}

		private object GetHierarchyTarget(object value) {
			return _rowdatatype.GetProperty(_hieararchytarget).GetValue(value , null);
		}

		/// <summary>
		/// Subscribes summary refresh handlers on one row: for every summarised column header, a
		/// change on the row (or on its matching child element) recomputes the summary cell in the
		/// row just above _summaryrowindex. Each call adds handlers again, so calling it twice for
		/// the same row makes every change recalculate twice.
		/// </summary>
		private void RowModelChange(object rowtoapply) {
			foreach ( int dynamiccolumnindex in _summaries.Keys ) {
				foreach ( DynamicHeaderCollection dynamics in _summaries[dynamiccolumnindex].Keys ) {
					foreach ( DynamicHeader headersample in dynamics ) {
						// Single throws unless exactly one global header entry holds this header
						// instance; its key is the grid column index used below.
						KeyValuePair<int , DynamicHeader> header = _globalheaders.Single(x => x.Value == headersample);
						// Plain columns listen on the row itself for the mapped property name;
						// one-to-many columns listen on the child element whose Header is this
						// header.
						if ( !_columnstoprop[ header.Key ].IsOneToMany ) {
							// Copied into a local so the handler compares against this column's
							// name, not a later loop value.
							string statepropname = _columnstoprop[ header.Key ].PropertyName;
							( (INotifyPropertyChanged)rowtoapply ).PropertyChanged += delegate(object o , PropertyChangedEventArgs args) {
								if ( args.PropertyName == statepropname ) {
									// se the proper summaryrow cell
									foreach ( UIElement valuelabel in _body.Children ) {
										// Only the cell in this column on the summary row is
										// rewritten, and it must be a BorderedTextBlock or the
										// cast fails.
										if ( (int)valuelabel.GetValue(ColumnProperty) == header.Key
										     && (int)valuelabel.GetValue(RowProperty) == _summaryrowindex - 1 ) {
											// calulate and set choosen summaryresults
											DynamicHeaderCollection dynamics2 = dynamics;
											( (BorderedTextBlock)valuelabel ).Text = dynamics2.DisplayCalulation(calculateSums(_orderedbydynamic ?
												_getOrderedByPropertyValue(rowtoapply) : _orderedby , dynamics2));
										}
									}
								}
							};
						} else {
							// The mapped property must hold a collection of IDynamicElement; a
							// value that is not enumerable fails on the cast.
							object values = _rowdatatype.GetProperty(_columnstoprop[ header.Key ].PropertyName).GetValue(rowtoapply , null);
							// SingleOrDefault returns null when no child carries this header, and
							// the subscription below then throws; more than one match throws here.
							IDynamicElement onechild = ( (IEnumerable)values ).Cast<IDynamicElement>().SingleOrDefault(x => x.Header == headersample);
							( (INotifyPropertyChanged)(object)onechild ).PropertyChanged += delegate {
								// check if it row where we need to refresh aggregation output
								// rowtoapply is current var
								object val = _getOrderedByPropertyValue(rowtoapply);
								// se the proper summaryrow cell
								foreach ( UIElement valuelabel in _body.Children ) {
									if ( (int)valuelabel.GetValue(ColumnProperty) == header.Key
									     && (int)valuelabel.GetValue(RowProperty) == _summaryrowindex - 1 ) {
										// calulate and set choosen summaryresults
										DynamicHeaderCollection dynamics2 = dynamics;
										( (BorderedTextBlock)valuelabel ).Text = dynamics2.DisplayCalulation(calculateSums(val , dynamics2));
									}
								}
							};
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns only the child row objects for one level, dropping the keys the pair sequence
		/// carries.
		/// </summary>
		private IEnumerable<object> _getLevelChilds(object p) {
			return GetHiearachyChilds(p , false).Select(x => x.Value);
		}
	}
}
