/*
 * Holds the state and helpers of a WPF Grid that shows a FluentGridSource as bound text cells
 * inside an inner body grid, with a separate caption grid above it. Setting Source clears the grid
 * and passes the new value to Build. The cell factories bind each cell directly to its row object
 * and hook left clicks to SetSelectedRow, which maps body rows to items through _rowToListItem.
 * Hierarchy cells record expanded items and call FillRows to collapse or reveal body rows.
 * RowModelChange recomputes summary cells from calculateSums when a row's values change, so _body,
 * _data, _rowdatatype, _globalheaders and _columnstoprop must be filled before it runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interactivity;
using System.Windows.Media;
using FluentGrid.Controls;
using FluentGrid.Interfaces;
using Binding = System.Windows.Data.Binding;
using Grid = System.Windows.Controls.Grid;

namespace FluentGrid {
	public partial class FluentDataGrid : Grid {
		/// <summary>
		/// Written by SetSelectedRow with the item of the clicked data row; starts as null.
		/// </summary>
		public static readonly DependencyProperty SelectedItemProperty =
			DependencyProperty.Register("SelectedItem",
									   typeof( object ),
									   typeof( FluentDataGrid ),
									   new PropertyMetadata( null ));

		/// <summary>
		/// WPF calls OnSourceChanged only when the stored value actually changes, so assigning the
		/// same source again does not rebuild.
		/// </summary>
		public static readonly DependencyProperty SourceProperty =
			DependencyProperty.Register("Source",
									   typeof( FluentGridSource ),
									   typeof( FluentDataGrid ),
									   new PropertyMetadata( null , OnSourceChanged));

		public static readonly DependencyProperty IsBusyProperty =
			DependencyProperty.Register("IsBusy" , typeof( bool ) , typeof( FluentDataGrid ) , new PropertyMetadata( false ));

		/// <summary>
		/// Alpha 0 makes unselected data cells fully transparent; ColorDark uses alpha 70 so the
		/// selected row is tinted but stays readable. Both brushes are static, so every grid
		/// instance shares them.
		/// </summary>
		private static readonly SolidColorBrush ColorLight = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
		private static readonly SolidColorBrush ColorDark = new SolidColorBrush(Color.FromArgb(70, 120, 120, 100));

		private readonly LayoutBuilder LayoutBuilder;
		/// <summary>
		/// Inner grid holding the data and summary cells; the selection, hierarchy, resize and
		/// summary code all read it.
		/// </summary>
		private Grid _body;
		private FluentGridSource _source;
		// Data rows by their row index in _body, enumerated in row order.
		private readonly SortedDictionary<int, object> _rowToListItem = new SortedDictionary<int, object>();
		private readonly Dictionary<int, bool> _togglestates = new Dictionary<int, bool>();
		private readonly Dictionary<int, List<FluentGridSummaryItem>> _summarydata = new Dictionary<int, List<FluentGridSummaryItem>>();
		private readonly Dictionary<int, List<DynamicHeaderCollection>> _validatedsummaries = new Dictionary<int, List<DynamicHeaderCollection>>();
		/// <summary>
		/// Summary functions by level and header collection; RowModelChange walks every entry to
		/// subscribe row items.
		/// </summary>
		private IDictionary<int, IDictionary<DynamicHeaderCollection, Func<IDictionary<DynamicHeader, IEnumerable>, object>>> _summaries;
		private IDictionary<int, IDictionary<DynamicHeaderCollection, Func<object, string>>> _validators;
		private IDictionary<DynamicHeader, Func<object, object, string>> _cellvalidators;
		private IDictionary<int, IDictionary<DynamicHeaderCollection, DynamicHeaderCollection>> _triggers;
		/// <summary>
		/// Column index to header. Code here finds a header's column with Single on the values, so
		/// each header must appear exactly once or the lookup throws.
		/// </summary>
		private IDictionary<int, DynamicHeader> _globalheaders;
		private IDictionary<int, ColumnToProp> _columnstoprop;
		private IList _data;
		private Type _rowdatatype;
		/// <summary>
		/// The summary cell that RowModelChange refreshes lives in body row _summaryrowindex - 1.
		/// </summary>
		private int _summaryrowindex;
		private bool _summaryRowAlreadyWritten;
		private string _orderedbypropertyname;
		private bool _orderedbydynamic;
		private DynamicHeader _orderedby;
		private string _hierarchyby;
		private string _hierarchytarget;
		private string _visualizehierarchyby;
		/// <summary>
		/// object.Equals compares boxed values by value, so an int parent key of 5 matches another
		/// boxed 5.
		/// </summary>
		private readonly Func<object, object, bool> _hierarchyequal = (x, y) => Equals(x, y);
		private bool _validateafterbuild;
		private readonly List<FluentGridValidatableItem> _formatteditems = new List<FluentGridValidatableItem>();
		/// <summary>
		/// Row items whose children are visible; FillRows tests membership with Contains, which
		/// uses Equals.
		/// </summary>
		private readonly List<object> _expandedHierarchies = new List<object>();

		/// <summary>
		/// Runs once per application domain and changes the shared default parsing configuration,
		/// so every query parsed with ParsingConfig.Default is affected, not only this grid's.
		/// </summary>
		static FluentDataGrid() {
			// Row properties such as Parent or Root are read as names, not as query keywords.
			ParsingConfig.Default.AreContextKeywordsEnabled = false;
		}

		public FluentDataGrid() {
			LayoutBuilder = new LayoutBuilder(this);
		}

		public object SelectedItem {
			get { return GetValue(SelectedItemProperty); }
			set { SetValue(SelectedItemProperty , value); }
		}

		public FluentGridSource Source {
			get { return (FluentGridSource)GetValue(SourceProperty); }
			set { SetValue(SourceProperty , value); }
		}

		public bool IsBusy {
			get { return (bool)GetValue(IsBusyProperty); }
			set { SetValue(IsBusyProperty , value); }
		}

		/// <summary>
		/// A new source replaces whatever the previous one built.
		/// </summary>
		private static void OnSourceChanged(DependencyObject d , DependencyPropertyChangedEventArgs e) {
			( (FluentDataGrid)d ).Rebuild(e.NewValue);
		}

		/// <summary>
		/// Drops what the grid shows and builds it from the source, when there is one.
		/// </summary>
		private void Rebuild(object source) {
			// Children go first, then row definitions; a null source leaves the grid empty.
			Children.Clear();
			RowDefinitions.Clear();
			if ( source != null ) Build(source);
		}

		/// <summary>
		/// Reads a public instance property from the item's runtime type, so the property must
		/// exist on that type.
		/// </summary>
		private static object GetPropValue(object item , string propertyName) {
			return item.GetType().GetProperty(propertyName).GetValue(item , null);
		}

		/// <summary>
		/// Selects the item of a data row and marks that row's cells; the other data rows are
		/// unmarked.
		/// </summary>
		private void SetSelectedRow(int row) {
			// The indexer throws KeyNotFoundException unless row is a data row registered in
			// _rowToListItem.
			SelectedItem = _rowToListItem[ row ];
			// Only controls on data rows are repainted; caption and summary cells keep their own
			// backgrounds.
			foreach ( Control cell in _body.Children.OfType<Control>().Where(x => _rowToListItem.ContainsKey(GetRow(x))) )
				cell.Background = GetRow(cell) == row ? ColorDark : ColorLight;
		}

		/// <summary>
		/// A click on a data cell selects its row.
		/// </summary>
		private void OnMouseButtonEventHandler(object sender , MouseButtonEventArgs e) {
			// Every control wired to this handler is a FrameworkElement placed with Grid.Row, so
			// the row lookup is valid.
			SetSelectedRow(GetRow((FrameworkElement)sender));
		}

		/// <summary>
		/// The caption grid keeps the body's column widths.
		/// </summary>
		private void OnBodySizeChanged(object sender , SizeChangedEventArgs e) {
			// The caption is the first child Grid other than _body. It must have at least as many
			// columns as the body, because widths are copied by index.
			Grid header = Children.OfType<Grid>().First(x => x != _body);
			for ( int i = 0 ; i < _body.ColumnDefinitions.Count ; i++ )
				header.ColumnDefinitions[ i ].Width = _body.ColumnDefinitions[ i ].Width;
		}

		/// <summary>
		/// Shows each row whose ancestors are all in _expandedHierarchies and hides the others.
		/// </summary>
		private void FillRows() {
			// Example: A has target 1; B has value 1 and target 2; C has value 2. C's parent is B
			// and B's parent is A, so C shows only when both A and B are expanded.
			foreach ( KeyValuePair<int , object> row in _rowToListItem ) {
				object parent = row.Value;
				bool shown = true;
				// Each step scans all rows for the one whose target equals the current item's
				// hierarchy value. The walk stops when no parent is found or an ancestor is
				// collapsed.
				while ( shown && ( parent = _rowToListItem.Values.FirstOrDefault(p => _hierarchyequal(GetHierarchyTarget(p) , GetHierarchyValue(parent))) ) != null )
					shown = _expandedHierarchies.Contains(parent);
				// A default GridLength is Auto, so a shown row sizes to its content; height 0
				// hides it without removing its cells.
				_body.RowDefinitions[ row.Key ].Height = shown ? new GridLength() : new GridLength(0);
			}
		}

		/// <summary>
		/// Sums each header's column over the data rows; a group value that is not a header keeps
		/// only the rows whose ordering value equals it.
		/// </summary>
		private IDictionary<DynamicHeader , double> calculateSums(object group , DynamicHeaderCollection headers) {
			// A null group or a DynamicHeader keeps all rows. Otherwise, with group "East", only
			// rows whose ordering property equals "East" are summed.
			IEnumerable<object> rows = _data.Cast<object>().Where(x => group == null || group is DynamicHeader || Equals(_getOrderedByPropertyValue(x) , group));
			return headers.ToDictionary(h => h , h => rows.Sum(x => Convert.ToDouble(GetPropValue(x , _columnstoprop[ _globalheaders.Single(g => g.Value == h).Key ].PropertyName))));
		}

		private Control AddFormattedTextBlockElement(Grid target,
													 bool ishierarchypart,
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
				// Hierarchy children are indented 20 * (level + 1): level 0 gives 20 and level 2
				// gives 60. That is one step deeper than a hierarchy block at the same level,
				// which uses 20 * level.
				control.SetValue(RotateBorderedTextBlock.MarProperty,
								 ishierarchypart ? new Thickness(20 * ( level + 1 ) , 0 , 0 , 0) : new Thickness(rules.Indent , 0 , 0 , 0));
			} else {
				control = new BorderedTextBlock();
				control.SetBinding(BorderedTextBlock.TextProperty ,
								   new Binding { Source = model , Path = new PropertyPath(path) });
				if ( supportValidation ) {
					control.SetBinding(BorderedTextBlock.TooltipTextProperty ,
									   new Binding { Source = model , Path = new PropertyPath(errormessagepath) });
				}
				control.SetValue(BorderedTextBlock.MarProperty ,
								 ishierarchypart ? new Thickness(20 * ( level + 1 ) , 0 , 0 , 0) : new Thickness(rules.Indent , 0 , 0 , 0));
			}
			control.FontWeight = rules.FontWeight;
			control.FontStyle = rules.FontStyle;
			control.Foreground = new SolidColorBrush(rules.Foreground);
			// Background is only overwritten when the rules supply one, so selection repaints can
			// replace it later.
			if ( rules.Background != null ) control.Background = rules.Background;
			control.VerticalContentAlignment = verticalAlignment;
			control.HorizontalContentAlignment = horizontalAlignment;
			control.BorderBrush = new SolidColorBrush(Colors.Gray);

			control.SetValue(ColumnProperty , column);
			control.SetValue(RowProperty , row);
			control.SetValue(ColumnSpanProperty , columnSpan);
			control.SetValue(RowSpanProperty , rowSpan);

			// Only data rows get click-to-select, because SetSelectedRow needs the row in
			// _rowToListItem.
			if ( isdatarow ) control.MouseLeftButtonDown += OnMouseButtonEventHandler;

			target.Children.Add(control);
			return control;
		}

		private Control AddFormattedHierarchyBlockElement(Grid target,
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
			if ( rotate ) {
				throw new NotImplementedException();
			}
			// The toggle cell binds its text and tooltip to the row object in the same way as the
			// plain cells.
			HieararchyTextBlock block = new HieararchyTextBlock();
			block.SetBinding(HieararchyTextBlock.TextProperty ,
							 new Binding { Source = model , Path = new PropertyPath(path) });

			if ( supportValidation ) {
				block.SetBinding(HieararchyTextBlock.TooltipTextProperty ,
								 new Binding { Source = model , Path = new PropertyPath(errormessagepath) });
			}
			// The handler captures model. The Contains guards keep each item in the list at most
			// once, so one Remove fully collapses it.
			block.OnStateChanged += (stateisexpanded) => {
				if ( stateisexpanded ) {
					if ( !_expandedHierarchies.Contains(model) )
						_expandedHierarchies.Add(model);
				} else {
					if ( _expandedHierarchies.Contains(model) )
						_expandedHierarchies.Remove(model);
				}
				// Every toggle rebuilds all rows, including this block, from _expandedHierarchies.
				FillRows();
			};
			// Indent of 20 * level; the children of this item indent one step further.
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

			// Hierarchy blocks are always wired to selection, so they must sit on rows registered
			// in _rowToListItem.
			control.MouseLeftButtonDown += OnMouseButtonEventHandler;

			target.Children.Add(control);
			return control;
		}

		private object _getOrderedByPropertyValue(object value) {
			if(_orderedbydynamic) {
				throw new NotImplementedException();
			}
			// Reads the ordering property through _rowdatatype, so the value must be an instance
			// of that type; ordering by a dynamic header throws instead.
			return _rowdatatype.GetProperty(_orderedbypropertyname).GetValue(value,null);
		}

		private object GetHierarchyValue(object value) {
			// A row's parent is the row whose hierarchy target equals this value; FillRows relies
			// on both getters.
			return _rowdatatype.GetProperty(_hierarchyby).GetValue(value , null);
		}

		private object GetHierarchyTarget(object value) {
			return _rowdatatype.GetProperty(_hierarchytarget).GetValue(value , null);
		}

		private void RowModelChange(object rowtoapply) {
			// Subscribes one handler per summarized header for the given row item, so that edits
			// to the row refresh the matching summary cell.
			foreach ( int level in _summaries.Keys ) {
				foreach ( DynamicHeaderCollection dynamics in _summaries[level].Keys ) {
					foreach ( DynamicHeader headersample in dynamics ) {
						KeyValuePair<int , DynamicHeader> header = _globalheaders.Single(x => x.Value == headersample);
						// A plain column is watched on the row itself, and the handler filters
						// events by property name. A one-to-many column is watched on the child
						// element that carries this header.
						if ( !_columnstoprop[ header.Key ].IsOneToMany ) {
							// Declared inside the loop, so each handler captures its own property
							// name.
							string statepropname = _columnstoprop[ header.Key ].PropertyName;
							( (INotifyPropertyChanged)rowtoapply ).PropertyChanged += delegate(object o , PropertyChangedEventArgs args) {
								if ( args.PropertyName == statepropname ) {
									// se the proper summaryrow cell
									foreach ( UIElement valuelabel in _body.Children ) {
										// The summary cell is found by the header's column and the
										// row _summaryrowindex - 1. It is cast to
										// BorderedTextBlock, so that cell must be the non-rotated
										// kind.
										if ( (int)valuelabel.GetValue(ColumnProperty) == header.Key
										     && (int)valuelabel.GetValue(RowProperty) == _summaryrowindex - 1 ) {
											// calulate and set choosen summaryresults
											( (BorderedTextBlock)valuelabel ).Text = dynamics.DisplayCalulation(calculateSums(_orderedbydynamic ?
												_orderedby : _getOrderedByPropertyValue(rowtoapply) , dynamics));
										}
									}
								}
							};
						} else {
							// The property holds a collection of IDynamicElement; only the element
							// whose Header is this header is watched.
							object values = _rowdatatype.GetProperty(_columnstoprop[ header.Key ].PropertyName).GetValue(rowtoapply , null);
							IDynamicElement onechild = ( (IEnumerable)values ).Cast<IDynamicElement>().SingleOrDefault(x => x.Header == headersample);
							( (INotifyPropertyChanged)onechild ).PropertyChanged += delegate {
								// check if it row where we need to refresh aggregation output
								// rowtoapply is current var
								object val = _getOrderedByPropertyValue(rowtoapply);
								// se the proper summaryrow cell
								foreach ( UIElement valuelabel in _body.Children ) {
									if ( (int)valuelabel.GetValue(ColumnProperty) == header.Key
									     && (int)valuelabel.GetValue(RowProperty) == _summaryrowindex - 1 ) {
										// calulate and set choosen summaryresults
										( (BorderedTextBlock)valuelabel ).Text = dynamics.DisplayCalulation(calculateSums(val , dynamics));
									}
								}
							};
						}
					}
				}
			}
		}

		private IEnumerable<object> _getLevelChildren(object p) {
			// Keeps only the values of the pairs returned by GetHierarchyChildren(p, false).
			return GetHierarchyChildren(p , false).Select(x => x.Value);
		}
	}
}
