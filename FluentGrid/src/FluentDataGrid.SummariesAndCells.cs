/*
 * Builds the grid's summary rows from the row data, validates the summaries, and creates the
 * bordered cells used for data, summary and hierarchy rows, plus the expand and collapse of
 * hierarchy rows. On its first call BuildSummary reads, by reflection, the column values behind
 * each summary's headers and runs the summary function. It stores one FluentGridSummaryItem per
 * summary in _summarydata, creates the cells and hooks PropertyChanged on the rows, so later edits
 * call BuildSummary again to update the existing items in place. HandleValidateEvent later
 * validates the summaries that were not validated during the build, using the shared
 * _validatedsummaries lists to skip the rest. Hierarchy blocks report toggles to
 * HierarchyTextBlockStateChanged, which uses GetHierarchyChildren to set row heights.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

using System.Windows.Controls.Primitives;
using FluentGrid.Interfaces;
using FluentGrid.Controls;

namespace FluentGrid
{
    public partial class FluentDataGrid : Grid
    {
        #region private helper methods

        /// <summary>
        /// Runs the validators that BuildSummary's first pass skipped because _validateafterbuild
        /// was false. It needs that first pass to have run, because it indexes _validatedsummaries
        /// and _summarydata by every validator level and reads each item's TargetControl.
        /// </summary>
        private void HandleValidateEvent()
        {
            foreach (int level in this._validators.Keys)
            {
                // Collections already recorded in _validatedsummaries are skipped, so a repeated
                // call validates only those not yet checked.
                foreach (DynamicHeaderCollection stateheadercollection in this._validators[level].Keys.Where(
                             x => !this._validatedsummaries[level].Any(y => y == x)))
                {
                    // A summary item sits at the leftmost column of its headers, as BuildSummary
                    // sets it from columns.Min(). For example, headers at columns 4 and 2 give 2.
                    int earliestcolumn =
                        this._globalheaders.Where(
                            x => stateheadercollection.Any(v => v == x.Value))
                                          .Min(x => x.Key);

                    // Single throws if the level has no item at that column, or has more than one.
                    FluentGridSummaryItem targetstate =
                        this._summarydata[level].Single(x => x.Column == earliestcolumn);

                    // The validator receives the computed summary value and returns an error text,
                    // where null or empty means valid.
                    string erroredit = this._validators[level][stateheadercollection].Invoke(targetstate.Value);
                    targetstate.ErrorMessage = erroredit;

                    // Passing false switches the cell's state without transition animations.
                    VisualStateManager.GoToState(
                        targetstate.TargetControl, string.IsNullOrEmpty(erroredit) ? "Valid" : "Invalid", false);

                    // Recording the collection stops later calls from validating it again and
                    // stops the refresh branch of BuildSummary from adding it twice.
                    this._validatedsummaries[level].Add(stateheadercollection);
                }

                // Reports validity over the summaries of every state, so an error of any state
                // makes the source invalid and stays in the error list.
                this._source.IsValid = this._summarydata.Values.SelectMany(x => x).All(x => string.IsNullOrEmpty(x.ErrorMessage));

                // The error list is rebuilt from every level each time, with one message per
                // failing summary item.
                this._source.UpdateErrorsList(
                    (this._summarydata.Values.SelectMany(x => x)
                            .Where(x => !string.IsNullOrEmpty(x.ErrorMessage))
                            .Select(x => x.ErrorMessage)).ToList());
            }
        }

        /// <summary>
        /// Has two modes. The first call creates the summary items and cells and attaches change
        /// handlers. Later calls recompute values into the existing items, either for every summary
        /// or, when headerfilter is given, only for those that read that header.
        /// </summary>
        private void BuildSummary(DynamicHeader headerfilter = null)
        {
            // Shared across all levels and collections, so a header that feeds several summaries
            // gets only one handler per row. One is enough because that handler recalculates every
            // summary reading the header.
            IList<DynamicHeader> localalreadywrittenheaders = new List<DynamicHeader>();

            // preform calcStates and validaton processes
            if (this._summaryRowAlreadyWritten == false)
            {
                foreach (int level in this._summaries.Keys)
                {
                    List<int> filledcolumns = new List<int>();

                    // Dictionary.Add throws on a duplicate key, so this branch must run only once.
                    // That is why _summaryRowAlreadyWritten is set at the end.
                    this._summarydata.Add(level, new List<FluentGridSummaryItem>());

                    // Starts empty, and validated collections are added here or by
                    // HandleValidateEvent.
                    this._validatedsummaries.Add(level, new List<DynamicHeaderCollection>());

                    foreach (DynamicHeaderCollection localheaders in this._summaries[level].Keys)
                    {
                        // Maps each header to its global column index. Single throws unless the
                        // header appears exactly once in _globalheaders.
                        List<int> columns =
                            localheaders.Select(
                                h => this._globalheaders.Single(x => x.Value == h).Key).ToList();

                        // The cells cover the collection's own headers, but a trigger list
                        // replaces, rather than adds to, the headers whose values are fed to the
                        // summary function.
                        IEnumerable<DynamicHeader> headers = localheaders;

                        // check there any state relations that need to be calcStated 
                        if (this._triggers.ContainsKey(level) && this._triggers[level].ContainsKey(localheaders))
                            headers = this._triggers[level][localheaders];

                        IDictionary<DynamicHeader, IEnumerable> localdata = new Dictionary<DynamicHeader, IEnumerable>();

                        foreach (DynamicHeader headersample in headers)
                        {
                            KeyValuePair<int, DynamicHeader> header =
                                this._globalheaders.Single(
                                    x => x.Value == headersample);

                            // The column's mapped property name is looked up on the row type, and
                            // its value is then read from every row in _data.
                            PropertyInfo prop = this._rowdatatype.GetProperty(this._columnstoprop[header.Key].PropertyName);

                            var values = new List<object>();

                            // True only the first time this call meets the header, so handlers are
                            // attached once.
                            bool attachevents = !localalreadywrittenheaders.Contains(header.Value);

                            localalreadywrittenheaders.Add(header.Value);

                            // For one-to-many columns the row property holds a collection of
                            // IDynamicElement, one per dynamic header.
                            if (this._columnstoprop[header.Key].IsOneToMany)
                            {
                                foreach (object item in this._data)
                                {
                                    object one2many = prop.GetValue(item, null);

                                    // Rows with no element for this header add nothing, so the
                                    // list can be shorter than the row count. Two matching
                                    // elements make SingleOrDefault throw.
                                    IDynamicElement targetitem =
                                        ((IEnumerable) one2many).Cast<IDynamicElement>().SingleOrDefault(x => x.Header.Equals(headersample));

                                    if (targetitem != null)
                                    {
                                        values.Add(targetitem.Value);

                                        // Any property change on the element triggers a full
                                        // recalculation with no header filter.
                                        if (attachevents)
                                            ((INotifyPropertyChanged) targetitem).PropertyChanged +=
                                                (sender, e) => BuildSummary();
                                    }
                                }
                            }
                            else
                            {
                                foreach (object item in this._data)
                                {
                                    PropertyChangedEventHandler OnStateChanged = null;

                                    // Captured so the handler can compare it against the changed
                                    // property's name.
                                    string statepropname = prop.Name;

                                    if (attachevents)
                                    {
                                        OnStateChanged = (sender, e) =>
                                        {
                                            // Only changes to the bound property count. The
                                            // handler recalculates every summary that reads this
                                            // header, so its cells show the new totals.
                                            if (e.PropertyName.Equals(statepropname))
                                            {
                                                // update particular state item
                                                BuildSummary(headersample);
                                            }
                                        };
                                    }

                                    // Values are listed in _data order, one per row.
                                    values.Add(prop.GetValue(item, null));

                                    // Rows must implement INotifyPropertyChanged, or this cast
                                    // throws.
                                    if (attachevents)
                                    {
                                        ((INotifyPropertyChanged) item).PropertyChanged += OnStateChanged;
                                    }
                                }
                            }

                            // Dictionary.Add throws if a trigger list names the same header twice.
                            localdata.Add(header.Value, values);
                        }

                        filledcolumns.AddRange(columns);

                        object result = null;

                        // Used to block until the summary delegate has run and stored result. If
                        // Set has already been called when WaitOne runs, WaitOne returns at once.
                        var evt = new AutoResetEvent(false);

                        ExecuteOnUI(() => { result = this._summaries[level][localheaders].Invoke(localdata); evt.Set(); });

                        evt.WaitOne();
                        evt.Dispose();

                        // The item starts at the leftmost column and spans as many columns as the
                        // collection has headers. For example, headers at 3, 4 and 5 give Column 3
                        // and ColSpan 3, with the alignment taken from the header at column 3.
                        FluentGridSummaryItem state =
                            new FluentGridSummaryItem(result, columns.Min(), columns.Count
                                                      , this._globalheaders[columns.Min()].HorizontalAlignment, VerticalAlignment.Center);

                        // When _validateafterbuild is false the validator is left for
                        // HandleValidateEvent. The visual state is not set here because the cell
                        // does not exist yet; AddEditStateTextBlockElement applies it after the
                        // cells are built.
                        if (this._validators.ContainsKey(level) &&
                            this._validators[level].Any(z => localheaders == z.Key))
                        {
                            if (this._validateafterbuild)
                            {
                                string erroredit = this._validators[level][localheaders].Invoke(result);
                                state.ErrorMessage = erroredit;

                                this._validatedsummaries[level].Add(localheaders);
                            }
                        }


                        this._summarydata[level].Add(state);
                    }

                    // The last column is the rightmost column that any summary of this level
                    // covers. For example, collections at {1, 2} and {4} give 4.
                    ExecuteOnUI(() => AddStateTextBlockElement(level, filledcolumns.Max()));

                    // Reads the TargetControl that AddStateTextBlockElement stores, so it is
                    // queued second.
                    ExecuteOnUI(() => AddEditStateTextBlockElement(level));
                }

                this._summaryRowAlreadyWritten = true;
            }
            else
            {
                // Refresh mode attaches no handlers and creates no cells. It writes into the items
                // that the first pass created.
                foreach (int level in this._summaries.Keys)
                {
                    IList<DynamicHeaderCollection> summaries;

                    // With a header filter, only summaries that touch a matching header are
                    // recalculated, together with any summary whose triggers match.
                    if (headerfilter != null)
                    {
                        //Check if current level has any header collections that matches header that passed 
                        // (for example only Month in Month, Day section)
                        IList<DynamicHeaderCollection> validcalcs =
                            this._summaries[level].Keys.Where(
                                x => x.Exists(v => headerfilter.Equals(v))).ToList();

                        // if it's true, we checking again if has state trigger and add it to state
                        // that should be calculated based on this filter
                        if (this._triggers.ContainsKey(level))
                        {
                            // Distinct keeps a collection that is already in validcalcs from being
                            // recalculated twice.
                            validcalcs =
                                validcalcs.Concat(
                                    this._triggers[level].Where(x => x.Value
                                                                            .Exists(v => headerfilter.Equals(v)))
                                                            .Select(x => x.Key)).Distinct().ToList();
                        }

                        // For example, with collections [Month, Day] and [Year] and Month as the
                        // filter, only [Month, Day] is recalculated, plus any collection whose
                        // trigger list contains Month.
                        summaries = validcalcs.ToList();
                    }
                    else
                        summaries = this._summaries[level].Keys.ToList();

                    foreach (DynamicHeaderCollection localheaders in summaries)
                    {
                        IDictionary<DynamicHeader, IEnumerable> localdata = new Dictionary<DynamicHeader, IEnumerable>();

                        // Used only to find the existing item by its leftmost column.
                        List<int> localcolumns =
                            localheaders.Select(
                                h => this._globalheaders.Single(x => x.Value == h).Key).ToList();

                        IEnumerable<DynamicHeader> headers = localheaders;

                        if (this._triggers.ContainsKey(level) && this._triggers[level].ContainsKey(localheaders))
                            headers = this._triggers[level][localheaders];

                        foreach (DynamicHeader headersample in headers)
                        {
                            KeyValuePair<int, DynamicHeader> header =
                                this._globalheaders.Single(
                                    x => x.Value == headersample);

                            var values = new List<object>();

                            PropertyInfo prop = this._rowdatatype.GetProperty(this._columnstoprop[header.Key].PropertyName);

                            if (this._columnstoprop[header.Key].IsOneToMany)
                            {
                                foreach (object item in this._data)
                                {
                                    object one2many = prop.GetValue(item, null);

                                    IDynamicElement targetitem =
                                        ((IEnumerable) one2many).Cast<IDynamicElement>().SingleOrDefault(x => x.Header.Equals(headersample));

                                    if (targetitem != null)
                                        values.Add(targetitem.Value);
                                }
                            }
                            else
                            {
                                foreach (object item in this._data)
                                {
                                    values.Add(prop.GetValue(item, null));
                                }
                            }

                            localdata.Add(header.Value, values);
                        }

                        // Single throws if the first pass did not create an item at that column.
                        FluentGridSummaryItem targetState =
                            this._summarydata[level].Single(x => x.Column.Equals(localcolumns.Min()));

                        // Unlike the first pass, the summary function is invoked directly here
                        // rather than through ExecuteOnUI.
                        object result = this._summaries[level][localheaders].Invoke(localdata);

                        // Here validators run whatever _validateafterbuild says, and the cell's
                        // state is switched at once, because the cell already exists.
                        if (this._validators.ContainsKey(level) &&
                            this._validators[level].Any(z => localheaders == z.Key))
                        {
                            string erroredit = this._validators[level][localheaders].Invoke(result);

                            targetState.Value = result;
                            targetState.ErrorMessage = erroredit;

                            VisualStateManager.GoToState(
                                targetState.TargetControl, string.IsNullOrEmpty(erroredit) ? "Valid" : "Invalid", false);

                            // Guarded so a collection appears at most once, which lets
                            // HandleValidateEvent skip it later.
                            if (!this._validatedsummaries[level].Any(
                                    x => x == localheaders))
                                this._validatedsummaries[level].Add(localheaders);
                        }
                        else
                        {
                            targetState.Value = result;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the cells of one summary level in its row below the data rows, each bound to its
        /// summary item's Value and ErrorMessage; columns right of the last summarised one get one
        /// empty cell, so the summary row spans the grid.
        /// </summary>
        private void AddStateTextBlockElement(int level, int lastColumn)
        {
            foreach (FluentGridSummaryItem state in this._summarydata[level])
            {
                // Level 0 is the first row at _summaryrowindex. For example, with index 10, level
                // 2 lands in row 12.
                state.Row = this._summaryrowindex + level;
                // TargetControl is kept so that validation can switch the cell's visual state
                // later. Summary cells are bold on light gray, take their tooltip from
                // ErrorMessage, and get no click handler because isdatarow is false.
                state.TargetControl = AddTextBlockElement(this._body, false, level, false, state, true, "Value", "ErrorMessage", false,
                    state.Column, state.Row, state.ColSpan, 1, state.VerticalAlignment, state.HorizontalAlignment, true, new SolidColorBrush(Colors.LightGray));
            }

            // For example, with 7 global headers and lastColumn 4, rest is 2, giving one filler
            // cell over columns 5 and 6. With lastColumn 6, rest is 0 and no filler is added.
            int rest = this._globalheaders.Count - lastColumn - 1;
            if (rest > 0)
                AddTextBlockElement(this._body, false, level, false, new FluentGridSummaryItem(null, lastColumn + 1, rest), false, "Value", "ErrorMessage", false,
                    lastColumn + 1, this._summaryrowindex + level, rest, 1, VerticalAlignment.Center, HorizontalAlignment.Stretch, true, new SolidColorBrush(Colors.LightGray));
        }

        /// <summary>
        /// Puts each summary cell of one level in the state that its validation left.
        /// </summary>
        private void AddEditStateTextBlockElement(int level)
        {
            // Requires TargetControl, which AddStateTextBlockElement sets, so it must run after
            // it.
            foreach (FluentGridSummaryItem state in this._summarydata[level])
                VisualStateManager.GoToState(state.TargetControl, string.IsNullOrEmpty(state.ErrorMessage) ? "Valid" : "Invalid", false);
        }

        /// <summary>
        /// Short form with centred content, normal weight and no background.
        /// </summary>
        private Control AddTextBlockElement(Grid target, bool ishierarchypart, int level, bool isdatarow, 
            object model, bool supportValidation, string path, string errormessagepath, bool rotate
                                            , int column, int row, int columnSpan, int rowSpan)
        {
            return this.AddTextBlockElement(target, ishierarchypart, level, isdatarow, model, supportValidation, path, errormessagepath, rotate,
                                            column, row, columnSpan, rowSpan, VerticalAlignment.Center, HorizontalAlignment.Center, false, null);
        }

        /// <summary>
        /// Creates one bordered text cell, places it in target's grid cells and returns it. rotate
        /// picks the rotated control, and isdatarow decides whether clicks are handled.
        /// </summary>
        private Control AddTextBlockElement(
            Grid target, bool ishierarchypart, int level, bool isdatarow
            , object model, bool supportValidation, string path, string errormessagepath
            , bool rotate, int column, int row, int columnSpan, int rowSpan
            , VerticalAlignment verticalAlignment, HorizontalAlignment horizontalAlignment
            , bool bold, SolidColorBrush solidColor)
        {
            Control element;

            if (rotate)
            {
                element = new RotateBorderedTextBlock();

                // The binding's Source is the model itself, so path names a property of model, not
                // of the DataContext.
                element.SetBinding(RotateBorderedTextBlock.TextProperty, new Binding
                                                                             {
                                                                                 Source = model,
                                                                                 Path = new PropertyPath(path)
                                                                             });

                // Indents by 20 per level plus one step. For example, level 1 gives a left margin
                // of 40, one step past a hierarchy block at the same level, which uses 20 * level.
                if (ishierarchypart)
                    element.SetValue(RotateBorderedTextBlock.MarProperty, new Thickness(20 * (level + 1), 0, 0, 0));

                if (supportValidation)
                    element.SetBinding(RotateBorderedTextBlock.TooltipTextProperty, new Binding
                    {
                        Source = model,
                        Path = new PropertyPath(errormessagepath)
                    });
            }
            else
            {
                element = new BorderedTextBlock();

                element.SetBinding(BorderedTextBlock.TextProperty, new Binding
                {
                    Source = model,
                    Path = new PropertyPath(path)
                });

                if (ishierarchypart)
                    element.SetValue(BorderedTextBlock.MarProperty, new Thickness(20 * (level + 1), 0, 0, 0));

                if (supportValidation)
                    element.SetBinding(BorderedTextBlock.TooltipTextProperty, new Binding
                    {
                        Source = model,
                        Path = new PropertyPath(errormessagepath)
                    });
            }

            Control output = element;

            // The border and alignments are applied the same way to both control kinds.
            output.BorderBrush = new SolidColorBrush(Colors.Gray);
            if (solidColor != null) output.Background = solidColor;
            if (bold) output.FontWeight = FontWeights.Bold;
            output.VerticalContentAlignment = verticalAlignment;
            output.HorizontalContentAlignment = horizontalAlignment;

            #region Setting position in grid for output element

            output.SetValue(Grid.ColumnProperty, column);
            output.SetValue(Grid.RowProperty, row);
            // ColumnSpanProperty and RowSpanProperty are Grid's static fields, reached through
            // inheritance because this class derives from Grid.
            output.SetValue(ColumnSpanProperty, columnSpan);
            output.SetValue(RowSpanProperty, rowSpan);

            #endregion

            // Only data rows respond to clicks; header and summary cells do not.
            if (isdatarow)
                output.MouseLeftButtonDown += this.OnMouseButtonEventHandler;

            target.Children.Add(output);

            return output;
        }

        #region AddHierarchyBlock

        /// <summary>
        /// Adds hierarchy block element for model that have child collection
        /// </summary>
        /// <param name="target">Target grid where element will be added</param>
        /// <param name="level">Nest level of child elements</param>
        /// <param name="model">Dto object or nested model</param>
        /// <param name="path">Path for content property of element</param>
        /// <param name="rotate">Rotating element</param>
        /// <param name="column">Column where element attached</param>
        /// <param name="row">Row where element attached</param>
        /// <param name="columnSpan">Column span (size of element in columns)</param>
        /// <param name="rowSpan">Row span (size of element in rows)</param>
        /// <param name="verticalAlignment">Vertical element content alignment</param>
        /// <param name="horizontalAlignment">Horizontal element content alignment</param>
        /// <param name="bold">Making content bold </param>
        /// <param name="solidColor">Background color</param>
        /// <returns>Added element</returns>
        private Control AddHierarchyBlockElement(Grid target, int level, object model, bool supportValidation, string path, string errormessagepath
            , bool rotate, bool isexpanded, int column, int row, int columnSpan, int rowSpan, VerticalAlignment verticalAlignment
            , HorizontalAlignment horizontalAlignment, bool bold, SolidColorBrush solidColor)
        {
            // Unlike AddTextBlockElement, this always creates the expandable block, whatever
            // rotate says.
            var block = new HieararchyTextBlock();

            block.SetBinding(HieararchyTextBlock.TextProperty, new Binding
                                                                 {
                                                                     Source = model,
                                                                     Path = new PropertyPath(path)
                                                                 });

            if (supportValidation)
                block.SetBinding(HieararchyTextBlock.TooltipTextProperty, new Binding
                {
                    Source = model,
                    Path = new PropertyPath(errormessagepath)
                });

            // Indents by 20 per level. For example, level 0 gets no margin and level 2 gets 40.
            block.SetValue(HieararchyTextBlock.MarProperty, new Thickness(20 * level, 0, 0, 0));

            // The row is read with Grid.GetRow when the event fires, so the handler uses the row
            // the block occupies at that time.
            block.OnStateChanged += (state) =>
                                        {
                                            this.HierarchyTextBlockStateChanged(Grid.GetRow(block), state);
                                        };

            Control output = block;

            output.BorderBrush = new SolidColorBrush(Colors.Gray);
            if (solidColor != null) output.Background = solidColor;
            if (bold) output.FontWeight = FontWeights.Bold;
            output.VerticalContentAlignment = verticalAlignment;
            output.HorizontalContentAlignment = horizontalAlignment;

            #region Setting position in grid for output element

            output.SetValue(Grid.ColumnProperty, column);
            output.SetValue(Grid.RowProperty, row);
            output.SetValue(ColumnSpanProperty, columnSpan);
            output.SetValue(RowSpanProperty, rowSpan);

            #endregion

            #region Setting some specific params

            // Only sets the initial toggle state.
            output.SetValue(HieararchyTextBlock.IsExpandedProperty, isexpanded);

            #endregion

            // Hierarchy blocks always get the click handler.
            output.MouseLeftButtonDown += this.OnMouseButtonEventHandler;

            target.Children.Add(output);

            return output;
        }

        /// <summary>
        /// Applies one block's toggle by setting the heights of the rows below it; row must be a
        /// key of _togglestates and _rowToListItem.
        /// </summary>
        private void HierarchyTextBlockStateChanged(int row, bool state)
        {
            // Detached while row heights change and reattached at the end.
            this._body.SizeChanged -= this.OnBodySizeChanged;

            // Stored before the walk, because expand walks started from ancestors later read this
            // row's state to decide whether its children are shown.
            this._togglestates[row] = state;

            if (state) // if true, switch to expanded state
            {
                // A default GridLength is Auto, so restored rows size to their content again.
                var height = new GridLength();

                // GetHierarchyChildren is called with expandedonly true, so only children under
                // parents that are currently expanded are restored.
                foreach (KeyValuePair<int, object> node in this.GetHierarchyChildren(this._rowToListItem[row], true))
                {
                    // node.Key is the child's row index in _body.
                    this._body.RowDefinitions[node.Key].Height = height;
                }
            }
            else // switch to collapsed state
            {
                // A height of zero hides the row while keeping its index, so row numbers used
                // elsewhere stay valid.
                var height = new GridLength(0);

                foreach (KeyValuePair<int, object> node in this.GetHierarchyChildren(this._rowToListItem[row], true))
                {
                    this._body.RowDefinitions[node.Key].Height = height;
                }

                // Only a collapse calls SetSelectedRow, and it passes the parent's row.
                SetSelectedRow(row);
            }

            this._body.SizeChanged += this.OnBodySizeChanged;
        }

        /// <summary>
        /// Lazily yields (row index, item) pairs for rows below o in its hierarchy. With
        /// expandedonly false it yields every descendant; with true it yields only those whose
        /// ancestors below o are all expanded.
        /// </summary>
        private IEnumerable<KeyValuePair<int, object>> GetHierarchyChildren(object o, bool expandedonly)
        {
            // -2 marks o itself and is never a real row index, so it cannot clash with a key of
            // _togglestates.
            int parentrow = -2;

            // The rows of o's subtree follow o in row order, each under o or under a row met
            // before it; shown holds the rows whose ancestors below o are all expanded.
            var subtree = new Dictionary<object, int> { { o, parentrow } };
            var shown = new List<object> { o };

            // Walks the rows after o, stopping at the first row outside its subtree.
            // This relies on _rowToListItem enumerating in row order.
            foreach (KeyValuePair<int, object> item in this._rowToListItem
                .SkipWhile(i => i.Value != o).Skip(1).TakeWhile(i => !o.Equals(i.Value)))
            {
                // A row's parent is the first subtree member whose hierarchy target matches the
                // row's hierarchy value. No match returns the default pair, whose Key is null.
                KeyValuePair<object, int> parent = subtree.FirstOrDefault(
                    p => this._hierarchyequal(GetHierarchyTarget(p.Key), GetHierarchyValue(item.Value)));
                if (parent.Key == null)
                    yield break;
                parentrow = parent.Value;
                // Dictionary.Add throws if the same object appears twice in the subtree.
                subtree.Add(item.Value, item.Key);

                // For example, with o at row 5, child A at row 6 collapsed, A's child B at row 7
                // and o's child C at row 8: A and C are yielded, but B is not, because
                // _togglestates[6] is false. Collapsing o hides rows 6 and 8, and B stays hidden
                // after o is expanded again.
                if (expandedonly)
                {
                    // o's own state is left out: a collapse hides, and an expand shows, the rows
                    // under o whose other ancestors are expanded.
                    if (shown.Contains(parent.Key) && (parentrow == -2 || this._togglestates[parentrow]))
                    {
                        shown.Add(item.Value);
                        yield return item;
                    }
                }
                else
                {
                    // Every descendant is yielded, regardless of the toggle states.
                    yield return item;
                }
            }
        }

        #endregion

        #endregion
    }
}
