using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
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
        public void WriteData(FluentGridSource source, IDictionary<int, ColumnToProp> columnstoprop, IDictionary<int, DynamicHeader> globalheaders,
            System.Type rowdatatype, System.Collections.IList data, int row, WriteMode mode, bool isleveled = false, bool hashieararchysubitems = false, int hieararchylevel = 0, string visualizehiearachyby = null)
        {
            // Only Insert and Update are handled; any other mode throws.
            if (mode != WriteMode.Insert && mode != WriteMode.Update)
            {
                throw new NotSupportedException("Неподдерживаемый режим записи");
            }

            bool ishieararchypart = !string.IsNullOrEmpty(source.DataHieararchyBy) && !string.IsNullOrEmpty(source.DataHieararchyTarget);
            // A tree needs a column to hold the toggle button, so the visualization property is
            // required whenever hierarchy properties are set.
            if (ishieararchypart && string.IsNullOrEmpty(visualizehiearachyby))
            {
                throw new NotSupportedException("Следует добавить свойство визуализации дерева (VisualizeHieararchyBy). Свойство указывает на колонку, которая будет содержать кнопку-тоггл");
            }

            // A hierarchical source is written by WriteHieararchyData, which calls back here with
            // isleveled set, one record at a time.
            if (ishieararchypart && !isleveled)
            {
                WriteHieararchyData(source, columnstoprop, globalheaders, rowdatatype, data, row);
                return;
            }

            var locker = new AutoResetEvent(false);

            // Row definitions must be added on the UI thread.
            ExecuteOnUI(new Action(() =>
                {                    
                    //rowdefines
                    GridLength autosize = new GridLength();
                    for (int i = 0; i < data.Count; i++)
                    {
                        _body.RowDefinitions.Add(new RowDefinition() { Height = autosize });
                    }

                    locker.Set();
                }));

            // Blocks the calling thread until the UI thread has added the row definitions, so
            // cells written below always land in rows that already exist.
            locker.WaitOne();

            //параллельный вызов перелопачивает порядок полей. так что нужен атомарный последовательный проход
            for (int rowId = 0; rowId < data.Count; rowId++)
            {
                System.Collections.IList enumerateddata;
                int? pos = null;
                if (mode == WriteMode.Insert)
                {
                    enumerateddata = data;
                }
                else
                {
                    IDictionary<int, IList<object>> itemstoadd;
                    // In Update mode, a row with no entry in IntenttedRows is skipped entirely.
                    if (!IntenttedRows.TryGetValue(rowId, out itemstoadd))
                        continue;

                    // In Update mode columns are shifted by the number of entries for this row;
                    // for example, with 2 entries, header key 3 goes to column 5.
                    pos = itemstoadd.Count;

                    enumerateddata = itemstoadd.SelectMany(x => x.Value).ToList();
                }

                foreach (var item in enumerateddata)
                {
                    foreach (var key in globalheaders.Keys.Where(x => globalheaders.Keys.Contains(x)))
                    {
                        // These per-iteration copies keep each closure bound to its own key,
                        // column, row and item, not to the loop variables.
                        int statekey = key,
                            statecol = pos == null ? key : key + pos.Value,
                            staterow = rowId;
                        var stateitem = item;

                        DynamicHeader stateheader = globalheaders[statekey];
                        Grid target = _body;

                        // A column with a registered validator shows its value through a
                        // FluentGridValidatableItem holding the value and the error message; other
                        // columns bind straight to the record property.
                        var hasvalidator = _cellvalidators.ContainsKey(stateheader);

                        Action columnchange;
                        if (hasvalidator)
                        {
                            columnchange = () =>
                            {
                                object value = _rowdatatype.GetProperty(
                                    columnstoprop[statekey].PropertyName)
                                        .GetValue(stateitem, null);

                                string error = _cellvalidators[stateheader](stateitem, value);

                                FluentGridValidatableItem output = new FluentGridValidatableItem(value, error);

                                Control control;
                                // The toggle button is placed only in the column named by
                                // visualizehiearachyby, and only for records that have children.
                                if (ishieararchypart && hashieararchysubitems && columnstoprop[statekey].PropertyName == visualizehiearachyby)
                                {
                                    control = AddHieararchyBlockElement(target, hieararchylevel, output,
                                        true, "Value", "ErrorMessage",
                                        false, _togllestates[staterow], statecol, staterow, 1, 1,
                                        stateheader.VerticalAlignment, stateheader.HorizontalAlignment, false, ColorLight);
                                }
                                else
                                {
                                    control = AddTextBlockElement(target, false, hieararchylevel, true, stateitem, true, "Value", "ErrorMessage",
                                        false, statecol, staterow, 1, 1,
                                        stateheader.VerticalAlignment, stateheader.HorizontalAlignment, false, ColorLight);
                                }

                                // A cell whose first validation fails starts in the Invalid state.
                                if (!string.IsNullOrEmpty(error))
                                    VisualStateManager.GoToState(control, "Invalid", true);

                                string statepropname = columnstoprop[statekey].PropertyName;

                                // On a change to this column's property, the value is read again
                                // and revalidated, and the cell's visual state is updated in place
                                // instead of rebuilding the cell.
                                PropertyChangedEventHandler handler = (propertychangesender, e) =>
                                {
                                    if (e.PropertyName == statepropname)
                                    {
                                        object newvalue = _rowdatatype.GetProperty(statepropname).GetValue(stateitem, null);
                                        string newerror = _cellvalidators[stateheader](stateitem, newvalue);

                                        output.Value = newvalue;
                                        output.ErrorMessage = newerror;

                                        VisualStateManager.GoToState(control, string.IsNullOrEmpty(newerror) ? "Valid" : "Invalid", true);
                                    }
                                };

                                (stateitem as INotifyPropertyChanged).PropertyChanged += handler;
                            };
                        }
                        else
                        {
                            columnchange = () =>
                            {
                                if (ishieararchypart && hashieararchysubitems && columnstoprop[statekey].PropertyName == visualizehiearachyby)
                                {
                                    AddHieararchyBlockElement(target, hieararchylevel, stateitem,
                                        false, columnstoprop[statekey].PropertyName, string.Empty,
                                        false, _togllestates[staterow], statecol, staterow, 1, 1,
                                        stateheader.VerticalAlignment, stateheader.HorizontalAlignment, false, ColorLight);
                                }
                                else
                                {
                                    AddTextBlockElement(target, ishieararchypart, hieararchylevel, true, stateitem, false, columnstoprop[statekey].PropertyName, string.Empty,
                                        false, statecol, staterow, 1, 1,
                                        stateheader.VerticalAlignment, stateheader.HorizontalAlignment, false, ColorLight);
                                }
                            };
                        }

                        columnchange.Invoke();
                    }

                    row++;
                }
            }
        }

        private void WriteHieararchyData(FluentGridSource source, IDictionary<int, ColumnToProp> columnstoprop, IDictionary<int, DynamicHeader> globalheaders,
            System.Type rowdatatype, System.Collections.IList data, int row)
        {
            string hieararchyby = (string)source.GetValue(FluentGrid.DataProperty.DataHieararchyByProperty);
            string hieararchytarget = (string)source.GetValue(FluentGrid.DataProperty.DataHieararchyTargetProperty);
            string visualizehieararchyby = (string)source.GetValue(FluentGrid.DataProperty.VisualizeHieararchyByProperty);

            Action<object, int> writelevel = null;
            writelevel = new Action<object, int>((filter, level) =>
                {
                    // This is a typed list of the row type that holds one record per call and is
                    // reused for each item.
                    var templist = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(_rowdatatype));

                    // A null filter selects the root records, whose parent key is null; deeper
                    // levels select records whose parent key equals the parent's target value.
                    foreach (object item in filter != null ?
                            data.AsQueryable().Where(hieararchyby + " == @0", filter)
                          : data.AsQueryable().Where(hieararchyby + " == null"))
                    {
                        var itemtarget = rowdatatype.GetProperty(hieararchytarget).GetValue(item, null);
                        // Only the root filter may be null; a record with a null target could not
                        // be matched as a parent, so it is rejected.
                        if (itemtarget == null)
                            throw new InvalidOperationException(
                                "Только начальный фильтр может принимать значение NULL");

                        bool hashieararchysubitems = data.AsQueryable().Where(hieararchyby + " == @0", itemtarget).Any();
                        if (hashieararchysubitems)
                            _togllestates.Add(row, true);

                        templist.Clear();
                        templist.Add(item);

                        // Each record waits for its UI write to finish before the tree walk goes
                        // on, which keeps row numbers in sequence.
                        var locker = new AutoResetEvent(false);

                        ExecuteOnUI(new Action(() => 
                            {
                                WriteData(source, columnstoprop, globalheaders, rowdatatype, templist, row,
                                   WriteMode.Insert, true, hashieararchysubitems, level, visualizehieararchyby);                              

                                locker.Set();
                            }));

                        locker.WaitOne();
                        // The next record, or the first child, goes on the following row.
                        row++;

                        // Children are written depth-first, directly below their parent, so rows
                        // follow tree order.
                        if (hashieararchysubitems)
                            writelevel.Invoke(itemtarget, level + 1);
                    }
                });

            //запуск записи
            writelevel.Invoke(null, 0);
        }
    }
}
