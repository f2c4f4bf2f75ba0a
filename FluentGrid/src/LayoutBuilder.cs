/*
 * Turns a row type's public properties into a data grid's columns and a multi-row caption grid.
 * Build runs its steps in a fixed order. buildColumns adds the columns, subheadercreator groups
 * their headers into levels, unioner swaps columns so that each first-level group's columns sit
 * side by side, and mergeHeaders adds one caption row per level. The index-keyed column maps and
 * the levels are state shared with BuildSuperHeaders, BuildAddHeaders and GetColumnName, so those
 * read nothing useful before Build. An AutoResetEvent is set at the end of buildColumns and of
 * mergeHeaders, and Build waits on it after each.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FluentGrid.Attributes;
using FluentGrid.Controls;
using FluentGrid.Interfaces;
namespace FluentGrid {
    /// <summary>
    /// Lays out a FluentDataGrid for one source: the columns taken from the row type, the caption
    /// grid (group captions above the column captions) in the grid's first row and the body grid,
    /// whose column definitions stay aligned with the captions', in its second.
    /// </summary>
    internal class LayoutBuilder {
        /// <summary>
        /// Outer grid: Build adds two rows to it and puts the caption grid in the first.
        /// </summary>
        private readonly Grid _grid;
        /// <summary>
        /// Starts unset; each of the two Set calls is consumed by one WaitOne in Build.
        /// </summary>
        private readonly AutoResetEvent locker = new AutoResetEvent(false);
        private Type type;
        private IList data;
        /// <summary>
        /// Only the header collections inside are read here, to find which element headers take
        /// part in a summary.
        /// </summary>
        private IDictionary<int, IDictionary<DynamicHeaderCollection, Func<IDictionary<DynamicHeader, IEnumerable>, object>>> summaries;
        private DynamicHeader orderedby;
        private string orderedbypropertyname;
        /// <summary>
        /// True when the ordering header came from a collection element rather than a plain
        /// property; GetColumnName then returns null.
        /// </summary>
        private bool orderedbydynamic;
        /// <summary>
        /// Keyed by column index with no gaps, because hidden properties take no index; unioner
        /// swaps entries in this map and globalheaders together, so both must hold the same keys.
        /// </summary>
        private Dictionary<int, ColumnToProp> columnstoprop;
        private Dictionary<int, DynamicHeader> globalheaders;
        /// <summary>
        /// Level 0 maps each group to the column headers it directly holds, level 1 maps groups of
        /// those groups, and so on upward.
        /// </summary>
        private Dictionary<int, IDictionary<DynamicHeader, IEnumerable<DynamicHeader>>> leveledSuperHeaders;
        private Grid _body;
        private Grid _header;

        public LayoutBuilder(Grid grid) {
            _grid = grid;
        }

        public void Build(FluentGridSource source, out Grid body) {
            type = source.RowType;
            data = source.Items;
            // A null Summaries becomes an empty map so that buildColumns can enumerate it without
            // a check.
            summaries = source.Summaries ?? new Dictionary<int, IDictionary<DynamicHeaderCollection, Func<IDictionary<DynamicHeader, IEnumerable>, object>>>();
            orderedby = source.OrderedBy;
            // Cleared on every call so that ordering found by an earlier Build does not carry
            // over.
            orderedbypropertyname = null;
            orderedbydynamic = false;
            columnstoprop = new Dictionary<int, ColumnToProp>();
            globalheaders = new Dictionary<int, DynamicHeader>();
            leveledSuperHeaders = new Dictionary<int, IDictionary<DynamicHeader, IEnumerable<DynamicHeader>>>();
            _body = new Grid();
            _header = new Grid();

            buildColumns();
            // Returns at once: buildColumns ran on this thread and set the event before returning.
            locker.WaitOne();
            subheadercreator(globalheaders.Values, 0);
            // Runs only when some column has a group, since leveledSuperHeaders[0] would not exist
            // otherwise.
            if (leveledSuperHeaders.Any()) unioner(0, leveledSuperHeaders[0].Keys);
            mergeHeaders();
            locker.WaitOne();

            _grid.RowDefinitions.Add(new RowDefinition());
            _grid.RowDefinitions.Add(new RowDefinition());
            _grid.Children.Add(_header);
            // The body goes back through the out parameter and is not added to _grid here.
            _body.SetValue(Grid.RowProperty, 1);
            body = _body;
        }

        /// <summary>
        /// The property that the ordering header names, or null when no column has that header or
        /// it names a one-to-many column, whose rows cannot be sorted.
        /// </summary>
        public string GetColumnName(DynamicHeader header) {
            // The ordering property is recorded before the Hidden check in buildColumns, so a
            // hidden property's name can still be returned here.
            return header.Equals(orderedby) && !orderedbydynamic ? orderedbypropertyname : null;
        }

        /// <summary>
        /// Hands the group levels to the caller and, when compileHeaders is set, writes each group's
        /// caption over the columns it groups: the highest level on top, level 0 right above the
        /// column captions.
        /// </summary>
        public void BuildSuperHeaders(IDictionary<int, IDictionary<DynamicHeader, IEnumerable<DynamicHeader>>> levels, Grid body, bool compileHeaders, IList items) {
            foreach (var level in leveledSuperHeaders) {
                levels[level.Key] = level.Value;
                if (!compileHeaders) continue;
                foreach (var group in level.Value.Keys) {
                    // Finds the columns whose ancestor at this level is the group and spans the
                    // caption from the lowest to the highest. With three levels, a level-0 group
                    // goes in row 2 and a level-2 group in row 0.
                    var columns = globalheaders.Where(x => group.Equals(groupOf(x.Value, level.Key))).Select(x => x.Key).ToList();
                    addCaption(group, leveledSuperHeaders.Count - 1 - level.Key, columns.Min(), columns.Max() - columns.Min() + 1);
                }
            }
        }

        /// <summary>
        /// Copies the columns into the caller's maps from startColumn on and writes the column
        /// captions, HeaderHeight high, below the group captions.
        /// </summary>
        public void BuildAddHeaders(FluentGridSource source, IDictionary<int, ColumnToProp> columns, IDictionary<int, DynamicHeader> headers, Type rowType, IList items,
                                    int startColumn, bool addColumns, bool addCaptions, Type summaryRowType, Grid body) {
            if (addColumns) {
                // Keys are shifted by startColumn so that several builders can fill one map side
                // by side.
                foreach (var column in columnstoprop) columns.Add(startColumn + column.Key, column.Value);
                foreach (var header in globalheaders) headers.Add(startColumn + header.Key, header.Value);
            }
            if (!addCaptions) return;
            _header.RowDefinitions.Add(new RowDefinition { Height = new GridLength(source.HeaderHeight) });
            // Row index is the level count, the row just under the group rows that mergeHeaders
            // added; with two levels the captions go in row 2. Columns are this builder's own,
            // starting at 0.
            foreach (var header in globalheaders) addCaption(header.Value, leveledSuperHeaders.Count, header.Key, 1);
        }

        private static DynamicHeader groupOf(DynamicHeader header, int level) {
            var group = header.HeaderGroup;
            // Level 0 gives the direct group, level 1 that group's group. Null comes back when the
            // chain is shorter than the level.
            for (var i = 0; i < level && group != null; i++) group = group.HeaderGroup;
            return group;
        }

        private void addCaption(DynamicHeader header, int row, int column, int columnSpan) {
            Control caption;
            // Rotate only picks the control type; both get the same bold, gray-bordered, centered
            // styling.
            if (header.Rotate) caption = new RotateBorderedTextBlock { Text = header.Name };
            else caption = new BorderedTextBlock { Text = header.Name };
            caption.FontWeight = FontWeights.Bold;
            caption.BorderBrush = new SolidColorBrush(Colors.Gray);
            caption.HorizontalContentAlignment = HorizontalAlignment.Center;
            caption.SetValue(Grid.RowProperty, row);
            caption.SetValue(Grid.ColumnProperty, column);
            caption.SetValue(Grid.ColumnSpanProperty, columnSpan);
            _header.Children.Add(caption);
        }

        private void buildColumns() {
            var currentColumnIndex = 0;
            foreach (var stateprop in type.GetProperties()) {
                var propertyType = stateprop.PropertyType;
                // Nullable types are unwrapped, so an int? property is classed like an int.
                if (propertyType.IsGenericType && propertyType.GetGenericTypeDefinition() == typeof(Nullable<>)) propertyType = Nullable.GetUnderlyingType(propertyType);
                bool isCollection;
                // Value types and strings are plain columns. A generic type whose definition
                // implements IEnumerable is a collection unless SuppressCollectionBehavior is set.
                // Any other reference type counts as a collection but matches neither branch
                // below, so it gets no column.
                if (!propertyType.IsValueType && propertyType != typeof(string)) {
                    if (propertyType.IsGenericType && propertyType.GetGenericTypeDefinition().GetInterfaces().Any(x => x == typeof(IEnumerable)))
                        isCollection = !stateprop.IsDefined(typeof(SuppressCollectionBehaviorAttribute), true);
                    else isCollection = true;
                } else {
                    isCollection = false;
                }

                if (!isCollection) {
                    DynamicHeader dynamicHeader;
                    if (stateprop.IsDefined(typeof(DynamicHeaderAttribute), true)) {
                        var attribute = (DynamicHeaderAttribute)stateprop.GetCustomAttributes(typeof(DynamicHeaderAttribute), true)[0];
                        dynamicHeader = new DynamicHeader {
                            HeaderGroup = attribute.HeaderGroup,
                            Name = attribute.Name,
                            Rotate = attribute.Rotate,
                            Width = attribute.Width,
                            HorizontalAlignment = attribute.HorizontalAlignment,
                            VerticalAlignment = attribute.VerticalAlignment,
                            IsVisible = attribute.IsVisible
                        };
                        // Only attributed headers are checked against earlier columns; a name-only
                        // header is not.
                        if (globalheaders.Any(x => dynamicHeader.Equals(x.Value))) throw new InvalidOperationException("Duplicate header founded");
                    } else {
                        dynamicHeader = new DynamicHeader { Name = stateprop.Name };
                    }
                    // Checked before the Hidden test, so a hidden property can still be the
                    // ordering one.
                    if (orderedby != null && orderedby.Equals(dynamicHeader)) {
                        orderedbypropertyname = stateprop.Name;
                        orderedbydynamic = false;
                    }
                    // Hidden properties take no column index, so currentColumnIndex stays
                    // unchanged.
                    if (stateprop.IsDefined(typeof(HiddenAttribute), true)) continue;
                    columnstoprop.Add(currentColumnIndex, new ColumnToProp(stateprop.Name, false));
                    globalheaders.Add(currentColumnIndex, dynamicHeader);
                    _body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(dynamicHeader.Width) });
                    _header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(dynamicHeader.Width) });
                    currentColumnIndex++;
                } else if (propertyType.IsGenericType && propertyType.GetGenericTypeDefinition().GetInterfaces().Any(x => x == typeof(IEnumerable))) {
                    // Reads the collection from every row, so the dynamic columns depend on the
                    // loaded items, not only on the type.
                    foreach (IEnumerable items in data.Cast<object>().Select(x => (IEnumerable)stateprop.GetValue(x, null))) {
                        var rowHeaders = new List<DynamicHeader>();
                        // Each element is cast to IDynamicElement; its Header names the column it
                        // belongs to.
                        foreach (IDynamicElement subitem in items) {
                            if (rowHeaders.Any(x => x.Equals(subitem.Header))) throw new InvalidOperationException("Duplicate header founded");
                            var summaryHeaders = summaries.SelectMany(x => x.Value).SelectMany(x => x.Key);
                            // Throws when the element's header is used in any summary and the
                            // element type does not implement INotifyPropertyChanged.
                            if (summaryHeaders.Any(x => x.Equals(subitem.Header)) && subitem.GetType().GetInterfaces().All(x => x != typeof(INotifyPropertyChanged)))
                                throw new InvalidOperationException("При использовании возможностей добавления итогов (summary), элементы (строки) грида должны имплементировать интерфейс System.ComponentModel.INotifyPropertyChanged, для автоматического обновления итоговых значений при редактировании данных");
                            rowHeaders.Add(subitem.Header);
                        }
                        // Columns are the union of headers over all rows, in first-seen order:
                        // rows holding A,B and B,C give columns A, B, C. A header equal to an
                        // existing column adds nothing.
                        foreach (var dynamicHeader in rowHeaders) {
                            if (!globalheaders.Values.Any(x => x.Equals(dynamicHeader))) {
                                globalheaders.Add(currentColumnIndex, dynamicHeader);
                                if (orderedby != null && dynamicHeader.Equals(orderedby)) {
                                    orderedbypropertyname = stateprop.Name;
                                    orderedbydynamic = true;
                                }
                                _body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(dynamicHeader.Width) });
                                _header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(dynamicHeader.Width) });
                                columnstoprop.Add(currentColumnIndex, new ColumnToProp(stateprop.Name, true, null));
                                currentColumnIndex++;
                            }
                        }
                    }
                }
            }
            // Releases the first WaitOne in Build.
            locker.Set();
        }

        /// <summary>
        /// Level 0 groups the columns' direct groups; the call then recurses on those groups,
        /// stopping at the first level where no header has a group. The HashSet merges equal
        /// groups.
        /// </summary>
        private void subheadercreator(IEnumerable<DynamicHeader> headers, int level) {
            if (headers.Any(x => x.HeaderGroup != null)) {
                HashSet<DynamicHeader> uniqueGroup = new HashSet<DynamicHeader>();
                foreach (var dynamicHeader in headers) if (dynamicHeader.HeaderGroup != null) uniqueGroup.Add(dynamicHeader.HeaderGroup);
                // Each group's member list is a deferred query over headers, evaluated only when
                // it is read.
                var superheaders = uniqueGroup.ToDictionary(x => x, x => headers.Where(g => g.HeaderGroup != null && g.HeaderGroup.Equals(x)));
                leveledSuperHeaders.Add(level, superheaders);
                subheadercreator(superheaders.Keys, level + 1);
            }
        }

        /// <summary>
        /// From a higher level it walks down through the members to level-0 groups; at level 0 it
        /// moves each group's columns together.
        /// </summary>
        private void unioner(int level, IEnumerable<DynamicHeader> headersToUnion) {
            if (level == 0) {
                var tobuild = new List<HeaderBuilderHelper>();
                foreach (var dynamicHeader in headersToUnion) {
                    // Never empty, since each level-0 group exists only because some column has it
                    // as its HeaderGroup.
                    var positions = globalheaders.Where(x => dynamicHeader.Equals(x.Value.HeaderGroup)).Select(x => x.Key);
                    // The helper ends up with MinPos as the
                    // smallest column index of the header and MaxPos as the largest. For positions
                    // 3, 4 and 7, MinPos is 3 and MaxPos is 7.
                    var minColumn = positions.Min();
                    var maxColumn = positions.Max();
                    tobuild.Add(new HeaderBuilderHelper() { MaxPos = maxColumn, MinPos = minColumn, HeaderRef = dynamicHeader });
                }
                // sorting
                var currentheader = tobuild.OrderBy(x => x.MinPos).First();
                bool last = false;
                do {
                    // The next group is the one starting closest to the right of the current one.
                    var nextheader = tobuild.Where(x => x.MinPos > currentheader.MinPos).OrderBy(x => x.MinPos).FirstOrDefault();

                    if (nextheader == null) {

                        last = true;
                    } else {
                        // When the next group does not start right after the current one ends, its
                        // columns are swapped into the gap.
                        if (currentheader.MaxPos + 1 != nextheader.MinPos) {
                            //не совпадают, необходимо провести сортирову, чтобы колонки были рядом
                            var step = currentheader.MaxPos + 1;
                            // This is the gap between the two headers. If the current header ends
                            // at 4 and the next starts at 8, step is 5 and count is 3, so the
                            // swaps run 5 with 8, 6 with 9 and so on, one per column of the next header.
                            var count = nextheader.MinPos - currentheader.MaxPos - 1;
                            for (int i = 0; i < nextheader.MaxPos - nextheader.MinPos + 1; i++, step++) {
                                var temp = globalheaders[step];
                                globalheaders[step] = globalheaders[step + count];
                                globalheaders[step + count] = temp;
                                var temp2 = columnstoprop[step];
                                columnstoprop[step] = columnstoprop[step + count];
                                columnstoprop[step + count] = temp2;
                            }
                        }
                        currentheader = nextheader;
                    }

                } while (!last);

            } else {
                // union every one
                var headerstounion = leveledSuperHeaders[level].Where(x => headersToUnion.Contains(x.Key)).SelectMany(x => x.Value);
                unioner(level - 1, headerstounion);
            }
        }

        private void mergeHeaders() {
            for (var i = 0; i < leveledSuperHeaders.Count; i++) {
                // One row per group level; BuildAddHeaders later adds the column caption row below
                // them.
                _header.RowDefinitions.Add(new RowDefinition { Height = new GridLength() });
            }
            // Releases the second WaitOne in Build.
            locker.Set();
        }
    }
}
