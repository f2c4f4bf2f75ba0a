using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using FluentGrid.Interfaces;
using System.Collections;
using System.Collections.Specialized;
using System.Linq.Dynamic;
using System.Reflection;
using System.Threading;
using System.Diagnostics;
using System.ComponentModel;
using System.Windows;

namespace FluentGrid
{
    public partial class FluentDataGrid : Grid
    {
        #region Построение содержимого грида

        private void Build(object source)
        {
            var data = ((FluentGridSource)source).Items;
            var summaries = ((FluentGridSource)source).Summaries;
            _validators = ((FluentGridSource)source).Validators;
            _cellvalidators = ((FluentGridSource)source).CellValidators;

            // Blocks this thread until the queued UI work has run. When Build already runs on the
            // UI thread, ExecuteOnUI runs the action inline, so Set happens before WaitOne and the
            // wait returns at once.
            EventWaitHandle locker = new AutoResetEvent(false);
            ExecuteOnUI(() =>
                            {
                                LayoutBuilder.Build((FluentGridSource)source, out _body);
                                // Already on the UI thread here, so this nested call runs inline
                                // and the body is added right after LayoutBuilder has built it.
                                ExecuteOnUI(() => Children.Add(_body));
                                locker.Set();
                            });
            // _body is assigned inside the UI action, so nothing below may touch it before this
            // wait returns.
            locker.WaitOne();

            // Every per-build cache is reset so that rows, summaries and toggle states from an
            // earlier Build do not mix with the new layout.
            _summaryRowAlreadyWrited = false;
            _rowToListItem.Clear();
            _summarydata.Clear();
            _validatedsummaries.Clear();
            _formatteditems.Clear();
            _togllestates.Clear();
            
            _validateafterbuild = ((FluentGridSource)source).ValidateAfterBuild;

            _hieararchyby = null;
            _hieararchytarget = null;
            _visualizehieararchyby = null;

            // Detach from the previous source before attaching to the new one; otherwise a rebuilt
            // grid would handle OnValidate once for every source it was ever given.
            if (_source != null) _source.OnValidate -= HandleValidateEvent;
            ((FluentGridSource) source).OnValidate += HandleValidateEvent;
            _source = ((FluentGridSource) source);
            
            Type type = ((FluentGridSource)source).Items.GetType();
            if (!type.IsGenericType || type.GetGenericTypeDefinition().GetInterfaces().Any(x => x == typeof(System.Collections.Generic.IList<>)))
                throw new NotSupportedException("Работаем только со списками");
            
            if (type.GetGenericTypeDefinition().GetInterfaces().Any(x => x == typeof(System.Collections.Specialized.INotifyCollectionChanged)))
            {
                ((INotifyCollectionChanged)((FluentGridSource) source).Items).CollectionChanged += OnItemsSourceChanged;
            }

            // From here on, type is the row item type (the T of the list), not the list type.
            type = type.GetGenericArguments()[0];

            int currentColumnIndex = 0;
            var columnstoprop = new Dictionary<int, ColumnToProp>();
            var globalheaders = new Dictionary<int, DynamicHeader>();
            string orderedbypropertyname = string.Empty;
            bool orderedbydynamic = false;
            var orderedby = ((FluentGridSource) source).OrderedBy;

            var isNeedUpdateSummaryHandler = summaries != null && summaries.Any();
            Type summaryrowdatatype = null;

            // Summaries are recalculated from PropertyChanged notifications, so a row type without
            // INotifyPropertyChanged is rejected up front.
            if (isNeedUpdateSummaryHandler && type.GetInterfaces().All(x => x != typeof (INotifyPropertyChanged)))
                throw new InvalidOperationException("При использовании возможностей добавления итогов (summary), элементы (строки) грида должны имплементировать интерфейс System.ComponentModel.INotifyPropertyChanged, для автоматического обновления итоговых значений при редактировании данных");

            // HierarchyBy names the parent link and HierarchyTarget the key it points to; one
            // without the other cannot form a tree.
            if (!string.IsNullOrEmpty(((FluentGridSource)source).HierarchyBy) && string.IsNullOrEmpty(((FluentGridSource)source).HierarchyTarget))
                throw new InvalidOperationException("При непустом значении свойства HierarchyBy значение свойства HierarchyTarget не может быть пустым");
            if (!string.IsNullOrEmpty(((FluentGridSource)source).HierarchyBy) && type.GetProperties().All(x => x.Name != ((FluentGridSource)source).HierarchyBy)) throw new InvalidOperationException("Указано неверное или недопустимое значение параметра HierarchyBy для иерархического построения данных");
            if (!string.IsNullOrEmpty(((FluentGridSource)source).HierarchyTarget) && type.GetProperties().All(x => x.Name != ((FluentGridSource)source).HierarchyTarget)) throw new InvalidOperationException("Указано неверное или недопустимое значение параметра HieararchyTarget для иерархического построения данных");
            // A hierarchy also needs a property whose value is shown as the tree node text.
            if (!string.IsNullOrEmpty(((FluentGridSource)source).HierarchyBy) && string.IsNullOrEmpty(((FluentGridSource)source).VisualizeHieararchyBy)) throw new InvalidOperationException("При указании параметра иерархического построения, необходимо указать отображаемое свойство для формирования дерева иерархии");
            if (!string.IsNullOrEmpty(((FluentGridSource)source).VisualizeHieararchyBy) && type.GetProperties().All(x => x.Name != ((FluentGridSource)source).VisualizeHieararchyBy)) throw new InvalidOperationException("Указано неверное или недопустимое значение параметра для иерархического построения данных (используемое для формирования дерева иерархии)");

            if (summaries.Any(x => x.Key > 0) && summaries.All(x => x.Key != 0)) throw new InvalidOperationException("При использовании возможностей добавления дополнительных итогов, необходимо включить возможности итогов (0)");
            
            // Formatted and validated cells refresh their text from PropertyChanged, so they need
            // the same interface on the row type.
            if ((((FluentGridSource) source).CellValidators.Any() ||
                 ((FluentGridSource) source).Formatters.Any()) &&
                type.GetInterfaces().All(x => x != typeof (INotifyPropertyChanged))) throw new InvalidOperationException("При использовании возможностей форматирования, элементы (строки) грида должны имплементировать интерфейс System.ComponentModel.INotifyPropertyChanged");

            Type columnContentType = null;
            Type t = null;
            if (!string.IsNullOrEmpty(((FluentGridSource)source).HierarchyBy))
            {
                columnContentType = type.GetProperty(((FluentGridSource)source).HierarchyBy).PropertyType;
                t = type.GetProperty(((FluentGridSource)source).HierarchyTarget).PropertyType;

                // Nullable<> is unwrapped so that a root can be marked by null. A plain value-type
                // parent property can never be null, so no root could be found and it is refused.
                // For example, int? becomes int, while a plain int throws.
                if (columnContentType.IsGenericType && columnContentType.GetGenericTypeDefinition() == typeof (Nullable<>))
                    columnContentType = Nullable.GetUnderlyingType(columnContentType);
                else if (columnContentType.IsValueType)
                    throw new InvalidOperationException("Недопустимый тип свойства HierarchyBy для построения иерархии (невозможно определить корневой элемент)");

                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof (Nullable<>))
                    t = Nullable.GetUnderlyingType(t);

                // After unwrapping, both sides must match exactly. For example, int? with int
                // passes, but int with long throws.
                if (t != columnContentType)
                    throw new InvalidOperationException("Свойства HiearachyTarget и HieararchyBy должны иметь один и тот же тип данных (без учета Nullable<>)");

                // Only value types and string are accepted as hierarchy keys.
                if (!columnContentType.IsValueType && columnContentType != typeof (string))
                    throw new InvalidOperationException("Недопустимые типы данных для построения иерархии");
            }

            // The same event is reused for each UI round trip, so it is reset before each new
            // wait.
            locker.Reset();
            ExecuteOnUI(() =>
                            {
                                // LayoutBuilder is queried on the UI thread. The result goes back
                                // through the captured local, which is read only after the wait.
                                if (orderedby != null) orderedbypropertyname = LayoutBuilder.GetColumnName(orderedby);
                                locker.Set();
                            });
            locker.WaitOne();

            // OrderedBy was given but could not be resolved to a property name, so the grid cannot
            // sort and fails here.
            if (orderedby != null && string.IsNullOrEmpty(orderedbypropertyname))
                throw new InvalidOperationException("Не удалось определить внутреннее свойство для выполненеия сортировки данных");

            int row = 0;
            if (data.Count == 0) Debug.WriteLine("DATA COUNT = 0");

            #region Выявление иерархии заголовков

            Dictionary<int, IDictionary<DynamicHeader, IEnumerable<DynamicHeader>>> leveledSuperHeaders = new Dictionary<int, IDictionary<DynamicHeader, IEnumerable<DynamicHeader>>>();
            Action<IEnumerable<DynamicHeader>, int> subheadercreater = null;
            // Walks the header tree recursively, recording each header that has subheaders under
            // its depth: level 0 holds the top headers, level 1 their children, and so on. A level
            // where no header has subheaders stops the descent.
            subheadercreater = (heads, level) =>
                                   {
                                       if (heads.All(x => x.SubHeaders.Count == 0)) return;
                                       foreach (var dynamicHeader in heads)
                                       {
                                           var local = dynamicHeader;
                                           if (!leveledSuperHeaders.ContainsKey(level)) leveledSuperHeaders.Add(level, new Dictionary<DynamicHeader, IEnumerable<DynamicHeader>>());
                                           leveledSuperHeaders[level].Add(local, local.SubHeaders);
                                           subheadercreater(local.SubHeaders, level + 1);
                                       }
                                   };
            subheadercreater(globalheaders.Values, 0);

            // Only leaf headers may be hidden, because a hidden super header would leave its
            // visible subcolumns without a parent cell.
            if (leveledSuperHeaders.SelectMany(x => x.Value).Any(x => !x.Key.IsVisible)) throw new NotSupportedException("Скрытыми (isvisible = false) могут быть только хедоры нижнего уровня (0).");

            if (leveledSuperHeaders.Any())
            {
                // Makes the columns under one level-0 super header contiguous. For example, if a
                // super header owns keys 2, 5 and 7, the lowest key 2 stays, 5 is swapped into 3
                // and 7 into 4, giving columns 2, 3 and 4.
                foreach (var dynamicHeader in leveledSuperHeaders[0])
                {
                    var key = globalheaders.Where(x => x.Value == dynamicHeader.Key).Select(x => x.Key).ToList();
                    int minkey = key.Min();
                    var itemstochange = key.Except(new[] {minkey}).OrderBy(x => x);

                    int forinserting = minkey + 1;
                    foreach (var i in itemstochange)
                    {
                        #region swap columns

                        var oldheader = globalheaders[forinserting];
                        globalheaders[forinserting] = globalheaders[i];
                        globalheaders[i] = oldheader;

                        // columnstoprop is swapped in step with globalheaders so that each column
                        // index still maps its header to the property it shows.
                        var oldproperty = columnstoprop[forinserting];
                        columnstoprop[forinserting] = columnstoprop[i];
                        columnstoprop[i] = oldproperty;

                        #endregion

                        forinserting++;
                    }
                }
            }

            Action<int, IEnumerable<DynamicHeader>> unioner = null;
            // Walks from the deepest recorded level back up to level 0, descending into headers
            // that have children and stepping up a level otherwise.
            unioner = (l, heads) =>
            {
                foreach (var head in heads)
                {
                    var local = head;
                    if (leveledSuperHeaders[l][local].Any())
                    {
                        unioner(l - 1, leveledSuperHeaders[l][local]);
                    }
                    else
                    {
                        l--;
                        if (l >= 0)
                            unioner(l, leveledSuperHeaders[l].Keys);
                    }
                }
            };
            if (leveledSuperHeaders.Any()) unioner(leveledSuperHeaders.Keys.Count() - 1, leveledSuperHeaders[leveledSuperHeaders.Keys.Count() - 1].Keys);
            locker.Reset();
            ExecuteOnUI(() =>
                            {
                // Super headers are drawn on the UI thread, and the wait that follows keeps row
                // counting in order.
                LayoutBuilder.BuildSuperHeaders(leveledSuperHeaders, _body, ((FluentGridSource)source).CompileHeaders, data);
                                locker.Set();
                            });
            locker.WaitOne();

            // Data rows start below one grid row per super-header level, plus the header row added
            // below.
            row += leveledSuperHeaders.Count;

            #endregion

            #region Добавление заголовков

            var superHeaderColPosition = new Dictionary<DynamicHeader,int>();
            var superHeaderColspan = new Dictionary<DynamicHeader, int>();

            locker.Reset();
            ExecuteOnUI(() =>
                            {
                            LayoutBuilder.BuildAddHeaders((FluentGridSource)source, columnstoprop, globalheaders, type, data,
                                            currentColumnIndex, true, true, summaryrowdatatype, _body);

                                locker.Set();
                            });
            locker.WaitOne();

            row++;

            #endregion

            #region OrderBy
            if (orderedby != null)
            {
                if (orderedbydynamic)
                {
                    throw new NotSupportedException();
                }

                // Sorts with a Dynamic LINQ string expression and copies the result into a new
                // List<T> of the row type, so _data and the written rows follow the sorted order,
                // not the source order.
                data = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(new[] { type }), data.AsQueryable().OrderBy(orderedbypropertyname));
            }
            #endregion
            _globalheaders = globalheaders;
            _columnstoprop = columnstoprop;
            _data = data;
            _rowdatatype = type;
            _summaries = summaries;
            // The summary row goes right after the last data row, so its index equals the item
            // count.
            _summaryrowindex = data.Count;
            _orderedbypropertyname = orderedbypropertyname;
            _orderedbydynamic = orderedbydynamic;
            _hieararchyby = ((FluentGridSource) source).HierarchyBy;
            _hieararchytarget = ((FluentGridSource)source).HierarchyTarget;
            _visualizehieararchyby = ((FluentGridSource) source).VisualizeHieararchyBy;
            _triggers = ((FluentGridSource)source).Triggers;

            // Flat lists are written in one call starting at row 0. Hierarchical lists are written
            // node by node in tree order.
            if (string.IsNullOrEmpty(((FluentGridSource)source).HierarchyBy))
            {
                WriteData((FluentGridSource)source, columnstoprop, globalheaders, type, data, 0,
                                        WriteMode.Insert, false, false, 0, null);
            }
            else
            {
                WriteHieararchyData((FluentGridSource)source, columnstoprop, globalheaders, type, data, 0,
                                        ((FluentGridSource)source).HierarchyBy, ((FluentGridSource)source).HierarchyTarget,
                                        ((FluentGridSource)source).VisualizeHieararchyBy);
            }


            #region Summary

            // Summaries are built only after all data rows exist, because their row index depends
            // on the row count.
            if (isNeedUpdateSummaryHandler)
            {
                BuildSummary(null);
            }

            #endregion


        }

        private void WriteHieararchyData(
            FluentGridSource source,
            IDictionary<int, ColumnToProp> columnstoprop,
            IDictionary<int, DynamicHeader> globalheaders,
            Type rowdatatype,
            IList data,
            int startrow,
            string hieararchyby,
            string hieararchytarget,
            string visualizehieararchyby)
        {
            // Writing starts from items whose parent link is null, so a non-empty list with no
            // such item cannot be laid out. An empty list passes and writes nothing.
            if (data.Count > 0 && !data.AsQueryable().Where(hieararchyby + " == null").Any()) throw new InvalidOperationException("Невозможно выполнить построение иерархических данных, не найден корневый элемент");

            int row = startrow;

            Action<object, int> writelevel = null;

            writelevel = (parentValue, level) =>
                             {
                                 // Dynamic LINQ binds parentValue as parameter @0. At the first
                                 // call it is null, which matches the roots.
                                 var childs =
                                     data.AsQueryable().Where(hieararchyby + " == @0", parentValue);
                                 foreach (var entry in childs)
                                 {
                                     // Collects the items that point to this entry. A non-empty
                                     // result gives the entry a toggler instead of a plain label.
                                     var childscompilled = source.Items.Cast<object>().Where(x => GetPropValue(x, hieararchytarget) == GetPropValue(entry, hieararchyby)).ToList();

                                     WriteData(source, columnstoprop, globalheaders, rowdatatype,
                                                 new List<object> { entry }, row, WriteMode.Insert, true, childscompilled.Count > 0, level, visualizehieararchyby);
                                     // Depth-first: each entry takes the next row and its whole
                                     // subtree follows at once. For example, root A with children
                                     // B and C, and B with child D, gives rows A, B, D, C.
                                     row++;
                                     writelevel(GetPropValue(entry, hieararchytarget), level + 1);
                                 }
                             };

            writelevel(null, 0);
        }

        private void WriteData(FluentGridSource source, IDictionary<int, ColumnToProp> columnstoprop, IDictionary<int, DynamicHeader> globalheaders, Type rowdatatype, IList data, int startrow, WriteMode mode, bool ishieararchypart, bool hashieararchysubitems, int hieararchylevel, string visualizehiearachyby)
        {
            EventWaitHandle locker = new AutoResetEvent(false); // just create

            var row = startrow;

            switch (mode)
            {
                case WriteMode.Insert:
                    locker.Reset();
                    Action writehierarchyelement = () =>
                                                                    {
                                                                        #region HierarchySettings
                                                                        if (ishieararchypart)
                                                                        {
                                                                            if (!hashieararchysubitems)
                                                                            {
                                                                                var el = new ElementarParser();
                                                                                el.Colspan = columnstoprop.Count;
                                                                                // The indent grows by 25 per level after a base of
                                                                                // 10. For example, level 2 gives a left padding of
                                                                                // 60.
                                                                                el.Padding = new Thickness(10 + hieararchylevel * 25, 0, 0, 0);
                                                                                el.BorderThickness = new Thickness(1, 1, 1, 1);
                                                                                el.BorderBrush = new SolidColorBrush(Colors.Black);
                                                                                el.Content = GetPropValue(data[0], visualizehiearachyby);
                                                                                el.Background = new SolidColorBrush(Colors.White);
                                                                                if (source.RowStyle != null) el.Style = source.RowStyle;
                                                                                // The label text is also prefixed with three spaces
                                                                                // per level: none at level 0, six at level 2.
                                                                                for (int i = 0; i <= hieararchylevel - 1; i++) el.Content = "   " + el.Content;

                                                                                AddOnGrid(el, hieararchylevel, row, 1);
                                                                                locker.Set();
                                                                            }
                                                                            else
                                                                            {
                                                                                var el = new ToggableBorder();
                                                                                // The toggler knows its own row and acts on the row
                                                                                // directly below it.
                                                                                el.ItemIdentity = row;
                                                                                el.TogglableTo = row + 1;
                                                                                el.SetValue(Grid.RowProperty, row);
                                                                                el.Background = new SolidColorBrush(Colors.White);
                                                                                el.BorderBrush = new SolidColorBrush(Colors.Black);
                                                                                el.BorderThickness = new Thickness(1, 1, 0, 1);

                                                                                el.Content = "-";
                                                                                el.Visibility = Visibility.Visible;
                                                                                globalheaders[0].AssignChildsTogglable(el);
                                                                                if (source.TogglerStyle != null) el.Style = source.TogglerStyle;
                                                                                // Each toggler row starts in state false in
                                                                                // _togllestates. Insert mode with a row already
                                                                                // present makes Dictionary.Add throw.
                                                                                _togllestates.Add(row, false);

                                                                                // In the hierarchical branch the toggler is placed
                                                                                // in column 0 and spans hieararchylevel + 1 columns,
                                                                                // which keeps the tree indent.
                                                                                AddOnGrid(el, 0, row, hieararchylevel + 1);
                                                                                locker.Set();
                                                                            }
                                                                        }
                                                                        #endregion
                                                                        else
                                                                        {
                                                                            #region TogglableHeader
                                                                            var el = new ToggableBorder();
                                                                            el.ItemIdentity = row;
                                                                            el.TogglableTo = row + 1;
                                                                            el.SetValue(Grid.RowProperty, row);
                                                                            el.Background = new SolidColorBrush(Colors.White);
                                                                            el.BorderBrush = new SolidColorBrush(Colors.Black);
                                                                            el.BorderThickness = new Thickness(1, 1, 1, 0);
                                                                            el.Colspan = globalheaders.Count;

                                                                            el.Content = "-";
                                                                            // In flat mode the toggler row exists but starts
                                                                            // collapsed. Only these togglers get the Expanded
                                                                            // and Collapsed handlers.
                                                                            el.Visibility = Visibility.Collapsed;
                                                                            el.Expanded += TogglerExpand;
                                                                            el.Collapsed += TogglerCollapse;
                                                                            globalheaders[0].AssignChildsTogglable(el);
                                                                            if (source.TogglerStyle != null) el.Style = source.TogglerStyle;
                                                                            _togllestates.Add(row, false);

                                                                            AddOnGrid(el, 0, row, 0);
                                                                            locker.Set();
                                                                            #endregion
                                                                        }
                                                                    };
                    ExecuteOnUI(writehierarchyelement);
                    // The toggler must be placed before the data cells of the same row are queued.
                    locker.WaitOne();
                    break;
                case WriteMode.Update:
                    break;
                default:
                    throw new NotSupportedException("Недопустимое значение параметра mode (WriteMode)");
            }

            foreach (object m in data)
            {
                switch (mode)
                {
                    case WriteMode.Insert:
                        // Insert expects a new row index, and Add throws if the row is already
                        // mapped. Update replaces the item behind an existing row.
                        _rowToListItem.Add(row, m);
                        break;
                    case WriteMode.Update:
                        _rowToListItem[row] = m;
                        break;
                    default:
                        throw new NotSupportedException("Недопустимое значение параметра mode (WriteMode)");
                }
                foreach (int key in columnstoprop.Keys)
                {
                    // Copies of the loop values are taken because the lambdas below can run later
                    // through BeginInvoke, after the loop has moved on.
                    int statekey = key;
                    int staterow = row;
                    object stateitem = m;

                    var stateheader = globalheaders[statekey];
                    bool hasvalidator = _cellvalidators.ContainsKey(stateheader);

                    int statecol = statekey;
                    var target = _body;

                    // normal value
                    if (!columnstoprop[key].IsOneToMany)
                    {
                        #region Normal Layout

                        if (source.Formatters.ContainsKey(stateheader)) // Писать форматированное значение и подписываться на изменения исходного свойства
                        {
                            #region Formatted content
                            ParserBase output = null;
                            ParserBase control = null;
                            bool isvalid = true;
                            ExecuteOnUI(() => LayoutBuilder.ConfigureValue(FluentGridSource.BorderCopy, stateitem, columnstoprop[statekey].PropertyName, stateheader, source.Formatters, out output, out control, _cellvalidators, ref isvalid));
                            var statepropname = columnstoprop[statekey].PropertyName;
                            ((INotifyPropertyChanged)m).PropertyChanged += (s, e) =>
                            { if (e.PropertyName == statepropname) (output.Content as TextBlock).Text = Convert.ToString(source.Formatters[stateheader](stateitem, GetPropValue(stateitem, statepropname))); };
                            #endregion
                        }
                        else
                        {
                            #region Write normal
                            if (hasvalidator)
                            {
                                #region Normal with validation
                                var normal = new Action(() =>
                                {
                                    ParserBase output = null;
                                    ParserBase control = null;
                                    Grid valueEditorTargetGrid = null;
                                    bool isvalid = true;
                                    // The shared border copy alternates its column on row parity:
                                    // even rows use statecol and odd rows use statecol + 1.
                                    FluentGridSource.BorderCopy.SetValue(Grid.ColumnProperty, staterow % 2 == 0 ? statecol : statecol + 1);

                                    LayoutBuilder.ConfigureValue(FluentGridSource.BorderCopy, stateitem, columnstoprop[statekey].PropertyName, stateheader, source.Formatters, out output, out control, _cellvalidators, ref isvalid);
                                    if (!isvalid)
                                        _formatteditems.Add(new FluentGridValidatableItem(control as UserControl, stateitem));
                                    if (control != null)
                                    {
                                        if (ishieararchypart)
                                        {
                                            // In hierarchy rows the tree columns come first, so
                                            // the data column is shifted left by hieararchylevel +
                                            // 1.
                                            delegateCollection.AddControlRow(target, control, staterow, staterow, statecol - (hieararchylevel + 1), out valueEditorTargetGrid);
                                            if (source.CellHostingStyle != null) valueEditorTargetGrid.Style = source.CellHostingStyle;
                                        }
                                        else
                                        {
                                            // In flat rows hieararchylevel is 0, so the column is
                                            // statecol as is.
                                            delegateCollection.AddControlRow(target, control, staterow, staterow, hieararchylevel == 0 ? statecol : statecol + 1, out valueEditorTargetGrid);
                                            if (source.CellHostingStyle != null) valueEditorTargetGrid.Style = source.CellHostingStyle;
                                        }
                                    }
                                    else
                                    {
                                        if (ishieararchypart)
                                        {
                                            delegateCollection.AddOutputRow(target, output, staterow, staterow, statecol - (hieararchylevel + 1), out valueEditorTargetGrid);
                                            if (source.CellHostingStyle != null) valueEditorTargetGrid.Style = source.CellHostingStyle;
                                        }
                                        else
                                        {
                                            delegateCollection.AddOutputRow(target, output, staterow, staterow, hieararchylevel == 0 ? statecol : statecol + 1, out valueEditorTargetGrid);
                                            if (source.CellHostingStyle != null) valueEditorTargetGrid.Style = source.CellHostingStyle;
                                        }
                                    }
                                });
                                ExecuteOnUI(normal);
                                #endregion
                            }
                            else
                            {
                                #region Normal without validation
                                var normal = new Action(() =>
                                {
                                    ParserBase output = null;
                                    ParserBase control = null;
                                    Grid valueEditorTargetGrid = null;
                                    bool isvalid = true;
                                    FluentGridSource.BorderCopy.SetValue(Grid.ColumnProperty, staterow % 2 == 0 ? statecol : statecol + 1);

                                    LayoutBuilder.ConfigureValue(FluentGridSource.BorderCopy, stateitem, columnstoprop[statekey].PropertyName, stateheader, source.Formatters, out output, out control, _cellvalidators, ref isvalid);
                                    if (!isvalid)
                                        _formatteditems.Add(new FluentGridValidatableItem(control as UserControl, stateitem));
                                    if (control != null)
                                    {
                                        if (ishieararchypart)
                                        {
                                            delegateCollection.AddControlRow(target, control, staterow, staterow, statecol - (hieararchylevel + 1), out valueEditorTargetGrid);
                                            if (source.CellHostingStyle != null) valueEditorTargetGrid.Style = source.CellHostingStyle;
                                        }
                                        else
                                        {
                                            delegateCollection.AddControlRow(target, control, staterow, staterow, hieararchylevel == 0 ? statecol : statecol + 1, out valueEditorTargetGrid);
                                            if (source.CellHostingStyle != null) valueEditorTargetGrid.Style = source.CellHostingStyle;
                                        }
                                    }
                                    else
                                    {
                                        if (ishieararchypart)
                                        {
                                            delegateCollection.AddOutputRow(target, output, staterow, staterow, statecol - (hieararchylevel + 1), out valueEditorTargetGrid);
                                            if (source.CellHostingStyle != null) valueEditorTargetGrid.Style = source.CellHostingStyle;
                                        }
                                        else
                                        {
                                            delegateCollection.AddOutputRow(target, output, staterow, staterow, hieararchylevel == 0 ? statecol : statecol + 1, out valueEditorTargetGrid);
                                            if (source.CellHostingStyle != null) valueEditorTargetGrid.Style = source.CellHostingStyle;
                                        }
                                    }
                                });
                                ExecuteOnUI(normal);
                                #endregion
                            }

                            #endregion
                        }
                        #endregion

                    }
                    else // One to many
                    {
                        #region Subarray layout

                        IEnumerable subitems = (IEnumerable)rowdatatype.GetProperty(columnstoprop[key].PropertyName).GetValue(m, null);
                        var header = globalheaders[key]; // получаем для проверки на совпадение заголовков элементов массива и хедера этой колонки
                        var writed = false;

                        // Only the first subitem whose header equals this column's header is
                        // written. The break skips the rest.
                        foreach (IDynamicElement dynElement in subitems)
                        {
                            if (header.Equals(dynElement.Header))
                            {
                                writed = true;
                                if (source.Formatters.ContainsKey(header)) // Писать форматированное значение и подписываться на изменения исходного свойства
                                {
                                    #region SubArrayFormatted

                                    if (dynElement.GetType().GetInterfaces().All(x => x != typeof(INotifyPropertyChanged)))
                                    {
                                        throw new InvalidOperationException("При использовании возможностей форматирования, элементы (строки) грида должны имплементировать интерфейс System.ComponentModel.INotifyPropertyChanged");
                                    }

                                    // This path waits for the UI work because it subscribes with
                                    // captured output and valueEditorTargetGrid, which must exist
                                    // first.
                                    locker.Reset();
                                    ExecuteOnUI(() =>
                                    {
                                        ParserBase output = null;
                                        ParserBase control = null;
                                        Grid valueEditorTargetGrid = null;
                                        bool isvalid = true;
                                        LayoutBuilder.ConfigureValue(FluentGridSource.BorderCopy, dynElement, "Value", header, source.Formatters, out output, out control, _cellvalidators, ref isvalid);
                                        if (ishieararchypart)
                                            delegateCollection.AddOutputRow(target, output, staterow, staterow, statecol - (hieararchylevel + 1), out valueEditorTargetGrid);
                                        else
                                            delegateCollection.AddOutputRow(target, output, staterow, staterow, hieararchylevel == 0 ? statecol : statecol + 1, out valueEditorTargetGrid);
                                        if (source.CellHostingStyle != null) valueEditorTargetGrid.Style = source.CellHostingStyle;

                                        var propname = dynElement.Value.GetType().GetProperties().SingleOrDefault().Name;
                                        ((INotifyPropertyChanged)dynElement).PropertyChanged += (s, e) =>
                                                                                                       {
                                                                                                           // Hierarchy rows update the output control directly.
                                                                                                           // Flat rows update the first child of the hosting
                                                                                                           // grid.
                                                                                                           if (e.PropertyName == propname) (ishieararchypart ? (output.Content as TextBlock) : valueEditorTargetGrid.Children[0] as TextBlock).Text = Convert.ToString(source.Formatters[header](stateitem, dynElement.Value));
                                                                                                       };
                                        locker.Set();
                                    });
                                    locker.WaitOne();

                                    #endregion
                                }
                                else // обычное отображение исходного значения
                                {
                                    // This path queues the work without waiting. When it runs off
                                    // the UI thread, the cell may appear after this method
                                    // returns.
                                    ExecuteOnUI(() =>
                                    {
                                        ParserBase output = null;
                                        ParserBase control = null;
                                        Grid valueEditorTargetGrid = null;
                                        bool isvalid = true;
                                        LayoutBuilder.ConfigureValue(FluentGridSource.BorderCopy, dynElement, "Value", header, source.Formatters, out output, out control, _cellvalidators, ref isvalid);
                                        if (ishieararchypart)
                                            delegateCollection.AddOutputRow(target, output, staterow, staterow, statecol - (hieararchylevel + 1), out valueEditorTargetGrid);
                                        else
                                            delegateCollection.AddOutputRow(target, output, staterow, staterow, hieararchylevel == 0 ? statecol : statecol + 1, out valueEditorTargetGrid);
                                        if (source.CellHostingStyle != null) valueEditorTargetGrid.Style = source.CellHostingStyle;
                                    });
                                }

                                break;
                            }
                        }
                        // When no subitem matches the column header, the cell is left empty.
                        if (!writed)
                        {
                            #region NotWritedContentFormatting
                            var notwrited =
                            new Action(() => { });
                            ExecuteOnUI(notwrited);
                            #endregion
                        }
                        #endregion
                    }
                }
                row++;
            }
        }

        /// <summary>
        /// Runs the action inline on the UI thread and otherwise queues it asynchronously. Callers
        /// that need the result must wait on their own event.
        /// </summary>
        private void ExecuteOnUI(Action action)
        {
            if (Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                Dispatcher.BeginInvoke(action);
            }
        }

        #endregion
    }
}
