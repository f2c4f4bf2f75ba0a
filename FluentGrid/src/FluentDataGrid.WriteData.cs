/*
 * Lays a list of records out as rows of the grid body, one cell per header column. WriteData adds
 * the row definitions on the UI thread and waits for them, then builds each cell in order; the
 * cell either binds straight to the record property or shows a validated or formatted copy that a
 * PropertyChanged handler keeps current. For a hierarchical source, WriteData hands the list to
 * WriteHierarchyData. That method walks the parent links depth first and calls WriteData back one
 * record at a time, so each child lands on the rows just below its parent. Both methods share
 * _rowToListItem and _togglestates, which are keyed by grid row.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using System.Windows.Media.Animation;
using System.Linq.Expressions;
using System.Windows.Interactivity;
using System.Windows.Threading;
using System.Linq.Dynamic;

namespace FluentGrid
{
    public partial class FluentDataGrid : System.Windows.Controls.Grid
    {
        /// <summary>
        /// Writes data starting at grid row `row`, advancing one row per record; `row` is a value
        /// copy, so the caller's counter does not move and callers must step it themselves. The
        /// last four parameters are only meaningful on the leveled call made from
        /// WriteHierarchyData.
        /// </summary>
        private void WriteData(FluentGridSource source, IDictionary<int, ColumnToProp> columnstoprop, IDictionary<int, DynamicHeader> globalheaders,
            System.Type rowdatatype, System.Collections.IList data, int row, WriteMode mode, bool isleveled = false, bool hashierarchysubitems = false, int hierarchylevel = 0, string visualizehierarchyby = null)
        {
            if (mode != WriteMode.Insert && mode != WriteMode.Update)
            {
                throw new NotSupportedException("Неподдерживаемый режим записи");
            }

            // A source counts as hierarchical only when both HierarchyBy and HierarchyTarget are
            // set. Even the first, outer call must then pass visualizehierarchyby, or the check
            // below throws.
            bool ishierarchypart = !string.IsNullOrEmpty(source.HierarchyBy) && !string.IsNullOrEmpty(source.HierarchyTarget);
            if (ishierarchypart && string.IsNullOrEmpty(visualizehierarchyby))
            {
                throw new NotSupportedException("Следует добавить свойство визуализации дерева (VisualizeHieararchyBy). Свойство указывает на колонку, которая будет содержать кнопку-тоггл");
            }

            // A hierarchical source is written by WriteHierarchyData, which calls back here with
            // isleveled set, one record at a time.
            if (ishierarchypart && !isleveled)
            {
                WriteHierarchyData(source, columnstoprop, globalheaders, rowdatatype, data, row);
                return;
            }

            // The calling thread blocks on this event until the UI thread has added the rows, so
            // cells are never placed at row indices that do not exist yet.
            var locker = new AutoResetEvent(false);

            // Row definitions must be added on the UI thread.
            // Only Insert adds rows; Update rewrites rows that already exist.
            ExecuteOnUI(new Action(() =>
                {                    
                    //rowdefines
                    GridLength autosize = new GridLength();
                    // One auto-height row per record, so inserting 3 records at row 10 makes rows
                    // 10 to 12 available.
                    if (mode == WriteMode.Insert)
                        for (int i = 0; i < data.Count; i++)
                        {
                            _body.RowDefinitions.Add(new RowDefinition() { Height = autosize });
                        }

                    locker.Set();
                }));

            locker.WaitOne();

            //параллельный вызов перелопачивает порядок полей. так что нужен атомарный последовательный проход
            for (int rowId = 0; rowId < data.Count; rowId++)
            {
                System.Collections.IList enumerateddata;
                int? pos = null;
                // Each pass of the outer loop wraps one record in a single-element array, so `row`
                // advances exactly once per record.
                enumerateddata = new[] { data[rowId] };

                foreach (var item in enumerateddata)
                {
                    // Insert maps a new row to its item; Update replaces the item behind the row.
                    if (mode == WriteMode.Insert)
                        _rowToListItem.Add(row, item);
                    else
                        _rowToListItem[row] = item;

                    // Walks every header key; each key is also the column index and the key into
                    // columnstoprop.
                    foreach (var key in globalheaders.Keys.Where(x => globalheaders.Keys.Contains(x)))
                    {
                        // Because pos stays null in this loop, statecol equals the key, so header
                        // 4 draws in column 4.
                        int statekey = key,
                            statecol = pos == null ? key : key + pos.Value,
                            staterow = row;
                        var stateitem = item;

                        DynamicHeader stateheader = globalheaders[statekey];
                        Grid target = _body;

                        // A one-to-many column shows the Value of the row's element whose Header is
                        // the column's header; a row with no such element gets no cell there.
                        object model = stateitem;
                        string statepropname = columnstoprop[statekey].PropertyName;
                        if (columnstoprop[statekey].IsOneToMany)
                        {
                            // The property must be enumerable of IDynamicElement; if several
                            // elements share the header, the first one wins.
                            model = ((IEnumerable)GetPropValue(stateitem, statepropname)).Cast<Interfaces.IDynamicElement>().FirstOrDefault(x => stateheader.Equals(x.Header));
                            if (model == null)
                                continue;
                            // From here on the cell reads and listens to the matched element's
                            // Value, not the record.
                            statepropname = "Value";
                        }

                        // A formatter's result is drawn by its FormattedCell rules; a plain result
                        // gets the default FormattedCell look.
                        bool hasformatter = source.Formatters.ContainsKey(stateheader);
                        // The formatter receives the whole record as well as the cell value, so
                        // its result can depend on other fields.
                        Func<object, FormattedCell> format = v =>
                        {
                            object formatted = source.Formatters[stateheader](stateitem, v);
                            return formatted as FormattedCell ?? new FormattedCell(formatted);
                        };

                        // A column with a registered validator shows its value through a
                        // FluentGridValidatableItem holding the value and the error message; other
                        // columns bind straight to the record property.
                        // A formatted column does the same with the formatted value.
                        var hasvalidator = _cellvalidators.ContainsKey(stateheader);

                        Action columnchange;
                        // Columns with neither a validator nor a formatter take the cheaper direct
                        // binding in the else branch and get no change handler.
                        if (hasvalidator || hasformatter)
                        {
                            columnchange = () =>
                            {
                                // The value and the error are computed once here for the initial
                                // display; the handler below repeats the same steps on each
                                // change.
                                object value = GetPropValue(model, statepropname);

                                string error = hasvalidator ? _cellvalidators[stateheader](stateitem, value) : null;
                                FormattedCell rules = hasformatter ? format(value) : null;

                                // The wrapper carries the formatted value when a formatter exists,
                                // otherwise the raw value, and the cell binds to it by the "Value"
                                // and "ErrorMessage" names.
                                FluentGridValidatableItem output = new FluentGridValidatableItem(rules != null ? rules.Value : value, error);

                                Control control;
                                // The toggle button is placed only in the column named by
                                // visualizehierarchyby, and only for records that have children.
                                if (ishierarchypart && hashierarchysubitems && columnstoprop[statekey].PropertyName == visualizehierarchyby)
                                {
                                    // _togglestates has an entry for staterow here, because
                                    // hashierarchysubitems is true only when WriteHierarchyData
                                    // has just added that row's state.
                                    control = AddHierarchyBlockElement(target, hierarchylevel, output,
                                        true, "Value", "ErrorMessage",
                                        false, _togglestates[staterow], statecol, staterow, 1, 1,
                                        stateheader.VerticalAlignment, stateheader.HorizontalAlignment, false, ColorLight);
                                }
                                else if (rules != null)
                                {
                                    control = AddFormattedTextBlockElement(target, ishierarchypart, hierarchylevel, true, output, hasvalidator, "Value", "ErrorMessage",
                                        stateheader.Rotate, statecol, staterow, 1, 1,
                                        stateheader.VerticalAlignment, stateheader.HorizontalAlignment, rules);
                                }
                                else
                                {
                                    control = AddTextBlockElement(target, false, hierarchylevel, true, output, true, "Value", "ErrorMessage",
                                        false, statecol, staterow, 1, 1,
                                        stateheader.VerticalAlignment, stateheader.HorizontalAlignment, false, ColorLight);
                                }

                                // A cell whose first value already fails validation starts in the
                                // Invalid visual state.
                                if (!string.IsNullOrEmpty(error))
                                    VisualStateManager.GoToState(control, "Invalid", true);

                                // On a change to this column's property, the value is read again
                                // and revalidated, and the cell's visual state is updated in place
                                // instead of rebuilding the cell.
                                // A formatted cell also takes its new text and colour.
                                PropertyChangedEventHandler handler = (propertychangesender, e) =>
                                {
                                    // Changes to other properties of the same model are ignored;
                                    // for a one-to-many column the watched name is "Value" on the
                                    // element.
                                    if (e.PropertyName == statepropname)
                                    {
                                        object newvalue = GetPropValue(model, statepropname);
                                        string newerror = hasvalidator ? _cellvalidators[stateheader](stateitem, newvalue) : null;
                                        FormattedCell newrules = hasformatter ? format(newvalue) : null;

                                        output.Value = newrules != null ? newrules.Value : newvalue;
                                        output.ErrorMessage = newerror;
                                        // Only the foreground comes from the new rules; without a
                                        // formatter the colour set at creation stays.
                                        if (newrules != null) control.Foreground = new SolidColorBrush(newrules.Foreground);

                                        VisualStateManager.GoToState(control, string.IsNullOrEmpty(newerror) ? "Valid" : "Invalid", true);
                                    }
                                };

                                // Models that do not raise PropertyChanged keep their first
                                // rendered value and error.
                                if (model is INotifyPropertyChanged) ((INotifyPropertyChanged)model).PropertyChanged += handler;
                            };
                        }
                        else
                        {
                            columnchange = () =>
                            {
                                // The toggle version binds to the record under its real property
                                // name, because no wrapper is made on this path.
                                if (ishierarchypart && hashierarchysubitems && columnstoprop[statekey].PropertyName == visualizehierarchyby)
                                {
                                    AddHierarchyBlockElement(target, hierarchylevel, stateitem,
                                        false, columnstoprop[statekey].PropertyName, string.Empty,
                                        false, _togglestates[staterow], statecol, staterow, 1, 1,
                                        stateheader.VerticalAlignment, stateheader.HorizontalAlignment, false, ColorLight);
                                }
                                else
                                {
                                    // Binds to the model itself, which for a one-to-many column is
                                    // the matched element read through "Value".
                                    AddTextBlockElement(target, ishierarchypart, hierarchylevel, true, model, false, statepropname, string.Empty,
                                        false, statecol, staterow, 1, 1,
                                        stateheader.VerticalAlignment, stateheader.HorizontalAlignment, false, ColorLight);
                                }
                            };
                        }

                        // Each cell's builder runs at once, inside its own loop pass, so the
                        // captured state variables refer to this cell only.
                        columnchange.Invoke();
                    }

                    row++;
                }
            }
        }

        /// <summary>
        /// Lays out a hierarchical list depth first: roots in list order, each followed directly by
        /// all its descendants. Rows are numbered from `row` on.
        /// </summary>
        private void WriteHierarchyData(FluentGridSource source, IDictionary<int, ColumnToProp> columnstoprop, IDictionary<int, DynamicHeader> globalheaders,
            System.Type rowdatatype, System.Collections.IList data, int row)
        {
            string hierarchyby = source.HierarchyBy;
            string hierarchytarget = source.HierarchyTarget;
            string visualizehierarchyby = source.VisualizeHieararchyBy;

            // Writing starts from items whose parent link is null, so a non-empty list with no
            // such item cannot be laid out.
            if (data.Count > 0 && !data.AsQueryable().Where(hierarchyby + " == null").Any()) throw new InvalidOperationException("Невозможно выполнить построение иерархических данных, не найден корневый элемент");

            // The delegate is declared as null first so that its body can call itself for the next
            // level.
            Action<object, int> writelevel = null;
            writelevel = new Action<object, int>((filter, level) =>
                {
                    // The list type comes from the _rowdatatype field rather than the parameter,
                    // and the list carries one record per WriteData call.
                    var templist = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(_rowdatatype));

                    // A null filter selects the roots; any other filter selects the items whose
                    // parent property equals it, passed as the @0 parameter.
                    foreach (object item in filter != null ?
                            data.AsQueryable().Where(hierarchyby + " == @0", filter)
                          : data.AsQueryable().Where(hierarchyby + " == null"))
                    {
                        // The HierarchyTarget value is what children hold in their HierarchyBy
                        // property, so it is the filter for the next level.
                        var itemtarget = rowdatatype.GetProperty(hierarchytarget).GetValue(item, null);
                        // A null target would be read as the root filter and write the roots again
                        // under this item, so it is rejected.
                        if (itemtarget == null)
                            throw new InvalidOperationException(
                                "Только начальный фильтр может принимать значение NULL");

                        // An item has children when any record in the whole list points at its
                        // target; the toggle state is recorded under this item's row before it is
                        // written.
                        bool hashierarchysubitems = data.AsQueryable().Where(hierarchyby + " == @0", itemtarget).Any();
                        if (hashierarchysubitems)
                            _togglestates.Add(row, true);

                        templist.Clear();
                        templist.Add(item);

                        var locker = new AutoResetEvent(false);

                        ExecuteOnUI(new Action(() => 
                            {
                                // The call passes isleveled as true, so WriteData draws this
                                // single record instead of coming back here.
                                WriteData(source, columnstoprop, globalheaders, rowdatatype, templist, row,
                                   WriteMode.Insert, true, hashierarchysubitems, level, visualizehierarchyby);                              

                                locker.Set();
                            }));

                        // The wait ensures the record is written before `row` moves on and before
                        // its children are numbered.
                        locker.WaitOne();
                        // WriteData advanced only its own copy of `row`, so the shared counter is
                        // stepped here. For example, a root at row 5 with two leaf children gives
                        // rows 5, 6 and 7, and the next root goes to row 8.
                        row++;

                        // The recursion shares the captured `row`, so descendants take the rows
                        // right after their parent, one level deeper.
                        if (hashierarchysubitems)
                            writelevel.Invoke(itemtarget, level + 1);
                    }
                });

            //запуск записи
            writelevel.Invoke(null, 0);
        }
    }
}
