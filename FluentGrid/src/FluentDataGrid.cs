/*
 * Builds the grid's content from a FluentGridSource: it validates the source's shape and settings,
 * creates the layout, header rows and data rows, and finally the summary row. Build does the
 * checks and data work on the calling thread and sends every layout step through ExecuteOnUI,
 * waiting on a shared AutoResetEvent after each one, so UI work finishes before the next step
 * reads its results. Build also stores the resolved columns, data, ordering and hierarchy settings
 * in fields for later edits and summaries. Rows are written flat through WriteData, or depth-first
 * through WriteHierarchyData when HierarchyBy is set.
 */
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

        /// <summary>
        /// The source arrives as object and is cast to FluentGridSource at each use, so any other
        /// argument fails with InvalidCastException on the first line.
        /// </summary>
        private void Build(object source)
        {
            var data = ((FluentGridSource)source).Items;
            // A missing Summaries value becomes an empty dictionary, so the Any and All checks
            // further down never run on null.
            var summaries = ((FluentGridSource)source).Summaries ?? new Dictionary<int, IDictionary<DynamicHeaderCollection, Func<IDictionary<DynamicHeader, IEnumerable>, object>>>();
            _validators = ((FluentGridSource)source).Validators;
            _cellvalidators = ((FluentGridSource)source).CellValidators;

            // One event serves every UI round trip in Build: each step calls Reset, queues work
            // that ends with Set, then blocks in WaitOne. On the UI thread ExecuteOnUI runs the
            // action inline, so Set happens before WaitOne and nothing blocks.
            EventWaitHandle locker = new AutoResetEvent(false);
            ExecuteOnUI(() =>
                            {
                                LayoutBuilder.Build((FluentGridSource)source, out _body);
                                // This runs inside an action that is already on the UI thread, so
                                // the nested ExecuteOnUI adds _body right away, before locker is
                                // set.
                                ExecuteOnUI(() => Children.Add(_body));
                                locker.Set();
                            });
            locker.WaitOne();

            // Per-build caches are cleared so that a rebuild with a new source keeps no rows,
            // summaries, formatting or toggle states from the previous one.
            _summaryRowAlreadyWritten = false;
            _rowToListItem.Clear();
            _summarydata.Clear();
            _validatedsummaries.Clear();
            _formatteditems.Clear();
            _togglestates.Clear();
            
            _validateafterbuild = ((FluentGridSource)source).ValidateAfterBuild;

            // Hierarchy fields are nulled here and set again only after every validation below has
            // passed, so a failed Build leaves them empty.
            _hierarchyby = null;
            _hierarchytarget = null;
            _visualizehierarchyby = null;

            // The handler is taken off the previous source before it is added to the new one, so
            // repeated builds never call HandleValidateEvent twice per event.
            if (_source != null) _source.OnValidate -= HandleValidateEvent;
            // Likewise for the previous list's changes, which may be the same list again.
            if (_source != null && _source.Items is INotifyCollectionChanged) ((INotifyCollectionChanged)_source.Items).CollectionChanged -= OnItemsSourceChanged;
            ((FluentGridSource) source).OnValidate += HandleValidateEvent;
            _source = ((FluentGridSource) source);
            
            // Only the runtime type of Items is inspected; its first generic argument becomes the
            // row type, e.g. List<Order> gives Order.
            Type type = ((FluentGridSource)source).Items.GetType();
            if (!type.IsGenericType || type.GetGenericTypeDefinition().GetInterfaces().Any(x => x == typeof(System.Collections.Generic.IList<>)))
                throw new NotSupportedException("Работаем только со списками");
            
            // The collection-changed handler is added only when the generic type definition lists
            // INotifyCollectionChanged among its interfaces.
            if (type.GetGenericTypeDefinition().GetInterfaces().Any(x => x == typeof(System.Collections.Specialized.INotifyCollectionChanged)))
            {
                ((INotifyCollectionChanged)((FluentGridSource) source).Items).CollectionChanged += OnItemsSourceChanged;
            }

            type = type.GetGenericArguments()[0];

            int currentColumnIndex = 0;
            var columnstoprop = new Dictionary<int, ColumnToProp>();
            var globalheaders = new Dictionary<int, DynamicHeader>();
            string orderedbypropertyname = string.Empty;
            bool orderedbydynamic = false;
            var orderedby = ((FluentGridSource) source).OrderedBy;

            var isNeedUpdateSummaryHandler = summaries != null && summaries.Any();
            Type summaryrowdatatype = null;

            // Summaries need INotifyPropertyChanged on the row type, so totals can be recomputed
            // when a cell is edited.
            if (isNeedUpdateSummaryHandler && type.GetInterfaces().All(x => x != typeof (INotifyPropertyChanged)))
                throw new InvalidOperationException("При использовании возможностей добавления итогов (summary), элементы (строки) грида должны имплементировать интерфейс System.ComponentModel.INotifyPropertyChanged, для автоматического обновления итоговых значений при редактировании данных");

            // These checks need HierarchyBy, HierarchyTarget and VisualizeHieararchyBy together,
            // and each name must match a public property of the row type.
            if (!string.IsNullOrEmpty(((FluentGridSource)source).HierarchyBy) && string.IsNullOrEmpty(((FluentGridSource)source).HierarchyTarget))
                throw new InvalidOperationException("При непустом значении свойства HierarchyBy значение свойства HierarchyTarget не может быть пустым");
            if (!string.IsNullOrEmpty(((FluentGridSource)source).HierarchyBy) && type.GetProperties().All(x => x.Name != ((FluentGridSource)source).HierarchyBy)) throw new InvalidOperationException("Указано неверное или недопустимое значение параметра HierarchyBy для иерархического построения данных");
            if (!string.IsNullOrEmpty(((FluentGridSource)source).HierarchyTarget) && type.GetProperties().All(x => x.Name != ((FluentGridSource)source).HierarchyTarget)) throw new InvalidOperationException("Указано неверное или недопустимое значение параметра HieararchyTarget для иерархического построения данных");
            if (!string.IsNullOrEmpty(((FluentGridSource)source).HierarchyBy) && string.IsNullOrEmpty(((FluentGridSource)source).VisualizeHieararchyBy)) throw new InvalidOperationException("При указании параметра иерархического построения, необходимо указать отображаемое свойство для формирования дерева иерархии");
            if (!string.IsNullOrEmpty(((FluentGridSource)source).VisualizeHieararchyBy) && type.GetProperties().All(x => x.Name != ((FluentGridSource)source).VisualizeHieararchyBy)) throw new InvalidOperationException("Указано неверное или недопустимое значение параметра для иерархического построения данных (используемое для формирования дерева иерархии)");

            // Extra summary rows need the base summary: keys {1, 2} throw, while {0, 1} pass.
            if (summaries.Any(x => x.Key > 0) && summaries.All(x => x.Key != 0)) throw new InvalidOperationException("При использовании возможностей добавления дополнительных итогов, необходимо включить возможности итогов (0)");
            
            // Cell validators and formatters likewise need row items that raise property-change
            // notifications.
            if ((((FluentGridSource) source).CellValidators.Any() ||
                 ((FluentGridSource) source).Formatters.Any()) &&
                type.GetInterfaces().All(x => x != typeof (INotifyPropertyChanged))) throw new InvalidOperationException("При использовании возможностей форматирования, элементы (строки) грида должны имплементировать интерфейс System.ComponentModel.INotifyPropertyChanged");

            Type columnContentType = null;
            Type targetType = null;
            if (!string.IsNullOrEmpty(((FluentGridSource)source).HierarchyBy))
            {
                columnContentType = type.GetProperty(((FluentGridSource)source).HierarchyBy).PropertyType;
                targetType = type.GetProperty(((FluentGridSource)source).HierarchyTarget).PropertyType;

                // Nullable<T> is unwrapped because a null HierarchyBy marks a root row; a plain
                // value type can never be null, so it is rejected.
                if (columnContentType.IsGenericType && columnContentType.GetGenericTypeDefinition() == typeof (Nullable<>))
                    columnContentType = Nullable.GetUnderlyingType(columnContentType);
                else if (columnContentType.IsValueType)
                    throw new InvalidOperationException("Недопустимый тип свойства HierarchyBy для построения иерархии (невозможно определить корневой элемент)");

                if (targetType.IsGenericType && targetType.GetGenericTypeDefinition() == typeof (Nullable<>))
                    targetType = Nullable.GetUnderlyingType(targetType);

                // After unwrapping, both keys must share one type: int? with int passes, int? with
                // long throws.
                if (targetType != columnContentType)
                    throw new InvalidOperationException("Свойства HiearachyTarget и HieararchyBy должны иметь один и тот же тип данных (без учета Nullable<>)");

                // With the check above, the only key types that remain are nullable value types
                // and string.
                if (!columnContentType.IsValueType && columnContentType != typeof (string))
                    throw new InvalidOperationException("Недопустимые типы данных для построения иерархии");
            }

            locker.Reset();
            // The sort column name is resolved through LayoutBuilder on the UI thread; Build waits
            // for it before checking the result.
            ExecuteOnUI(() =>
                            {
                                if (orderedby != null) orderedbypropertyname = LayoutBuilder.GetColumnName(orderedby);
                                locker.Set();
                            });
            locker.WaitOne();

            // An OrderedBy that gives no column name is rejected before sorting is tried.
            if (orderedby != null && string.IsNullOrEmpty(orderedbypropertyname))
                throw new InvalidOperationException("Не удалось определить внутреннее свойство для выполненеия сортировки данных");

            int row = 0;
            if (data.Count == 0) Debug.WriteLine("DATA COUNT = 0");

            #region Выявление иерархии заголовков

            Dictionary<int, IDictionary<DynamicHeader, IEnumerable<DynamicHeader>>> leveledSuperHeaders = new Dictionary<int, IDictionary<DynamicHeader, IEnumerable<DynamicHeader>>>();
            Action<IEnumerable<DynamicHeader>, int> subheadercreator = null;
            // Walks the header tree depth-first and files each header under its depth. A level is
            // recorded only if at least one header in it has sub-headers; then every header of
            // that level is added, even those without any.
            subheadercreator = (heads, level) =>
                                   {
                                       if (heads.All(x => x.SubHeaders.Count == 0)) return;
                                       foreach (var dynamicHeader in heads)
                                       {
                                           var local = dynamicHeader;
                                           if (!leveledSuperHeaders.ContainsKey(level)) leveledSuperHeaders.Add(level, new Dictionary<DynamicHeader, IEnumerable<DynamicHeader>>());
                                           leveledSuperHeaders[level].Add(local, local.SubHeaders);
                                           subheadercreator(local.SubHeaders, level + 1);
                                       }
                                   };
            subheadercreator(globalheaders.Values, 0);

            // Only headers without a super-header level of their own may be hidden; any header
            // listed here must be visible.
            if (leveledSuperHeaders.SelectMany(x => x.Value).Any(x => !x.Key.IsVisible)) throw new NotSupportedException("Скрытыми (isvisible = false) могут быть только хедоры нижнего уровня (0).");

            if (leveledSuperHeaders.Any())
            {
                // Moves the columns of each top-level super header next to each other by swapping
                // both headers and property maps. For a header at columns 1, 4 and 6, the minimum
                // is 1, so column 4 swaps with 2 and column 6 with 3, leaving it at 1 to 3.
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

                        var oldproperty = columnstoprop[forinserting];
                        columnstoprop[forinserting] = columnstoprop[i];
                        columnstoprop[i] = oldproperty;

                        #endregion

                        forinserting++;
                    }
                }
            }

            Action<int, IEnumerable<DynamicHeader>> unioner = null;
            // Walks the header levels from the deepest index toward 0; it follows a header's
            // sub-headers when it has any, otherwise it lowers the level and goes through all
            // headers there.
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
                LayoutBuilder.BuildSuperHeaders(leveledSuperHeaders, _body, ((FluentGridSource)source).CompileHeaders, data);
                                locker.Set();
                            });
            locker.WaitOne();

            // The row counter moves past one grid row per super-header level and then past the
            // header row below.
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

                // Sorting uses Dynamic LINQ with the resolved property name and copies the result
                // into a new List<T> of the row type. Rows are written from this copy, while the
                // change subscription stays on the source list.
                data = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(new[] { type }), data.AsQueryable().OrderBy(orderedbypropertyname));
            }
            #endregion
            _globalheaders = globalheaders;
            _columnstoprop = columnstoprop;
            _data = data;
            _rowdatatype = type;
            _summaries = summaries;
            // The summary row sits just below the data: with 10 rows it gets index 10.
            _summaryrowindex = data.Count;
            _orderedbypropertyname = orderedbypropertyname;
            _orderedbydynamic = orderedbydynamic;
            _orderedby = orderedby;
            _hierarchyby = ((FluentGridSource) source).HierarchyBy;
            _hierarchytarget = ((FluentGridSource)source).HierarchyTarget;
            _visualizehierarchyby = ((FluentGridSource) source).VisualizeHieararchyBy;
            _triggers = ((FluentGridSource)source).Triggers;

            // Without HierarchyBy, all rows are written in one flat insert from row 0; otherwise
            // they are written as a tree.
            if (string.IsNullOrEmpty(((FluentGridSource)source).HierarchyBy))
            {
                WriteData((FluentGridSource)source, columnstoprop, globalheaders, type, data, 0,
                                        WriteMode.Insert, false, false, 0, null);
            }
            else
            {
                WriteHierarchyData((FluentGridSource)source, columnstoprop, globalheaders, type, data, 0);
            }


            #region Summary

            if (isNeedUpdateSummaryHandler)
            {
                // Summaries are built only after every data row exists.
                BuildSummary(null);
            }

            #endregion


        }

        /// <summary>
        /// Writes rows depth-first, so each parent is followed right away by its whole subtree, and
        /// passes each row its depth and whether it has children.
        /// </summary>
        private void WriteHierarchyData(
            FluentGridSource source,
            IDictionary<int, ColumnToProp> columnstoprop,
            IDictionary<int, DynamicHeader> globalheaders,
            Type rowdatatype,
            IList data,
            int startrow,
            string hierarchyby,
            string hierarchytarget,
            string visualizehierarchyby)
        {
            // A non-empty list needs at least one root, an item whose HierarchyBy is null; the
            // filter is a Dynamic LINQ string predicate.
            if (data.Count > 0 && !data.AsQueryable().Where(hierarchyby + " == null").Any()) throw new InvalidOperationException("Невозможно выполнить построение иерархических данных, не найден корневый элемент");

            // The row counter is captured by the recursive lambda and shared across all levels, so
            // rows are numbered in the order they are written.
            int row = startrow;

            Action<object, int> writelevel = null;

            writelevel = (parentValue, level) =>
                             {
                                 // Children of a parent are the items whose HierarchyBy equals
                                 // that parent's HierarchyTarget value; at level 0 the value is
                                 // null, which picks the roots.
                                 var children =
                                     data.AsQueryable().Where(hierarchyby + " == @0", parentValue);
                                 foreach (var entry in children)
                                 {
                                     // This check scans source.Items rather than the sorted data;
                                     // it only decides whether the row shows as expandable.
                                     var compiledchildren = source.Items.Cast<object>().Where(x => Equals(GetPropValue(x, hierarchyby), GetPropValue(entry, hierarchytarget))).ToList();

                                     WriteData(source, columnstoprop, globalheaders, rowdatatype,
                                                 new List<object> { entry }, row, WriteMode.Insert, true, compiledchildren.Count > 0, level, visualizehierarchyby);
                                     row++;
                                     // Example: A (by null, target 1), B (by 1, target 2) and C
                                     // (by null, target 3) give rows A at level 0, B at level 1,
                                     // then C at level 0.
                                     writelevel(GetPropValue(entry, hierarchytarget), level + 1);
                                 }
                             };

            writelevel(null, 0);
        }

        /// <summary>
        /// Runs the action inline on the UI thread; from any other thread it queues it with
        /// BeginInvoke and returns at once, so callers that need the result wait on an event.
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
