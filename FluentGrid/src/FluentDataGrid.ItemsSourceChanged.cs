/*
 * Keeps the grid's rows in step with changes to the bound item list, one notification at a time,
 * without rebuilding the whole grid. A reset rebuilds everything. A one-for-one replace that keeps
 * the sort value and parent rewrites that row in place. Any other change removes the old items,
 * with their descendants when a hierarchy is set, and then inserts the new ones. Each removal or
 * insert shifts the row-to-item map, the Grid.Row of controls in _body, row heights, toggle states
 * and the summary index together, and placement depends on whether a sort property and a
 * parent-link property are set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Interactivity;
using FluentGrid.Interfaces;

namespace FluentGrid
{
    public partial class FluentDataGrid : Grid
    {

        /// <summary>
        /// Handles change notifications from the bound list and mirrors them onto the rows of
        /// _body. _rowToListItem maps a grid row index to its list item, _togglestates maps a row
        /// index to its expanded flag, and _summaryrowindex is the row of the summary line. Every
        /// branch below must shift all of these together, or rows, items and collapse states drift
        /// apart.
        /// </summary>
        public void OnItemsSourceChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // A full reset (a cleared list) is not mirrored row by row: the grid is built again
            // from the list as it now is, with nothing selected.
            if (e.Action == NotifyCollectionChangedAction.Reset) //при сбросе всего списка данных
            {
                SelectedItem = null;
                // Rebuild is given the source itself, so the rows, map and states are produced
                // again from the list's current contents. Nothing after this point runs for a
                // reset.
                Rebuild(_source);
                return;
            }
              
            // Reads the sort property of an item by reflection on _rowdatatype. Because it is a
            // lambda, nothing is read until a branch needs a sort value. When the sort is dynamic
            // it throws NotSupportedException instead.
            Func<object, object> getfiltervalue = (value) =>
                                                  {
                                                      if (_orderedbydynamic)
                                                      {
                                                          throw new NotSupportedException();
                                                      }
                                                      return _rowdatatype.GetProperty(_orderedbypropertyname).GetValue(value, null);
                                                  };
            // Return an item's parent-link value (_hierarchyby) and its own key value
            // (_hierarchytarget). A row is another row's parent when its target value matches the
            // other's parent value under _hierarchyequal.
            Func<object, object> gethierarchybyvalue = (value) => _rowdatatype.GetProperty(_hierarchyby).GetValue(value, null);
            Func<object, object> gethierarchytargetvalue = (value) => _rowdatatype.GetProperty(_hierarchytarget).GetValue(value, null);
            // Declared null first so that the lambda assigned below can call itself.
            Func<object, int, int> gethierarchylevel = null;
            gethierarchylevel = (value, level) =>
                                {
                                    // Counts ancestors. It finds the first row whose target value
                                    // matches this item's parent value, then repeats from that row
                                    // with level + 1 until no parent row is found. Example: C's
                                    // parent is B, B's parent is A, and A's parent value matches
                                    // no row. The calls go (C,0) → (B,1) → (A,2), so the result is
                                    // 2.
                                    var parentrowid = _rowToListItem.Where(x => _hierarchyequal.Invoke(gethierarchytargetvalue.Invoke(x.Value), gethierarchybyvalue.Invoke(value))).Select(x => (int?)x.Key).FirstOrDefault();
                                    if (parentrowid != null)
                                        return gethierarchylevel.Invoke(_rowToListItem[parentrowid.Value], level + 1);
                                    return level;
                                };

            // True when the given row item has the same sort value as the first new item; the row
            // key argument is not read. Only the replace branch uses it, to decide whether the new
            // item can keep the old item's row.
            Func<int, object, bool> filtercondition =
                (k, v) => Comparer<object>.Default.Compare(getfiltervalue.Invoke(v), getfiltervalue.Invoke(e.NewItems[0])) == 0;


            // Subscribes the summary rebuild to changes on an item. For a plain column it rebuilds
            // when the matching property changes. For a one-to-many column it rebuilds on any
            // change of the IDynamicElement whose Header matches the header. Each call adds
            // handlers again and never removes them, so calling it twice for the same item gives
            // duplicate rebuilds.
            Action<object> rowaction = (rowtoapply) => //конфигурация дополнительной логики для динамических коллекций в элементе
            {

                // Walks every level and header set in _summaries, so the item gets a subscription
                // for each header listed in each summary.
                foreach (var level in _summaries.Keys)
                {
                    foreach (var headerskeys in _summaries[level].Keys)
                    {
                        foreach (var headersample in headerskeys)
                        {
                            // Single throws unless exactly one global header is the summary's
                            // header.
                            var header = _globalheaders.Single(x => x.Value == headersample);
                            // Plain columns raise PropertyChanged on the item itself, so the
                            // handler filters by the mapped property name. One-to-many columns
                            // keep their values in a collection of IDynamicElement, so the handler
                            // goes on the element for this header instead.
                            if (!_columnstoprop[header.Key].IsOneToMany)
                            {
                                var statepropname = _columnstoprop[header.Key].PropertyName;
                                ((INotifyPropertyChanged)rowtoapply).PropertyChanged += (s, v) =>
                                                              {
                                                                  // Only a change of the mapped property triggers a
                                                                  // rebuild, and only for this header.
                                                                  if (v.PropertyName == statepropname)
                                                                      BuildSummary(headersample);
                                                              };
                            }
                            else
                            {
                                // Reads the collection property by reflection; Cast throws on
                                // enumeration if an element is not an IDynamicElement.
                                var dynamiccollection = _rowdatatype.GetProperty(_columnstoprop[header.Key].PropertyName).GetValue(rowtoapply, null);
                                // If no element matches the header, dynamicobject is null and the
                                // cast-and-subscribe below throws.
                                var dynamicobject = ((IEnumerable)dynamiccollection).Cast<IDynamicElement>().SingleOrDefault(x => x.Header == header.Value);
                                ((INotifyPropertyChanged)dynamicobject).PropertyChanged += (s, v) => BuildSummary(headersample);
                            }
                        }
                    }
                }
            };


            // A replace is first tried in place. If the condition below fails, control falls
            // through: OldItems drive the removal branch, NewItems drive the insert branch, and
            // the end of the method selects the new row.
            if (e.Action == NotifyCollectionChangedAction.Replace) //при замене
            {
                // Only a one-for-one replace is handled; any other count throws before anything is
                // changed.
                if (e.NewItems.Count != 1 || e.OldItems.Count != 1)
                    throw new InvalidOperationException(string.Format("Ошибка замены элемента внутреннего словаря данных ({0}, {1})", e.NewItems.Count, e.OldItems.Count));
                // Both sides are typed object, so == is reference equality: the old row is found
                // only if that very instance sits in _rowToListItem.
                Func<KeyValue<int, object>, bool> condition = x => x.Value == e.OldItems[0];
                // SingleOrDefault yields null when no row holds the old item and throws if more
                // than one row does.
                var newitem = new { rowtoitem = _rowToListItem.Select(x => new KeyValue<int,object>(x.Key,x.Value)).SingleOrDefault(condition) };
                if (newitem.rowtoitem == null)
                    throw new InvalidOperationException("Ошибка замены элемента внутреннего словаря данных, не удалось найти соответствующий элемент");
                // The row is reused only if the sort is unset or the sort value is unchanged, and
                // the hierarchy is unset or the parent value compares equal to the old item's.
                // Otherwise the item's position may change, and the general remove-then-insert
                // path handles it.
                if ((string.IsNullOrEmpty(_orderedbypropertyname) || filtercondition.Invoke(newitem.rowtoitem.Key, newitem.rowtoitem.Value)) &&
                    (string.IsNullOrEmpty(_hierarchyby) || Comparer<object>.Default.Compare(gethierarchybyvalue.Invoke(e.NewItems[0]), gethierarchybyvalue.Invoke(e.OldItems[0])) == 0))
                {
                    // The map points at the new instance before its level is computed, so the
                    // lookups below see it in its row.
                    _rowToListItem[newitem.rowtoitem.Key] = e.NewItems[0];
                    int level = 0;
                    bool mustbecollapsed = false;
                    if (!string.IsNullOrEmpty(_hierarchyby))
                    {
                        // level sets the indent. mustbecollapsed becomes true when some row names
                        // the new item as its parent, that is, when the row has children.
                        level = gethierarchylevel.Invoke(e.NewItems[0], 0);
                        mustbecollapsed = _rowToListItem.Any(x => Comparer<object>.Default.Compare(gethierarchybyvalue.Invoke(x.Value), gethierarchytargetvalue.Invoke(e.NewItems[0])) == 0);
                    }
                    // The row's existing controls are removed so that WriteData can draw it afresh
                    // at the same index without old cells left underneath.
                    foreach (var rowtoremove in _body.Children.Where(x => (int)x.GetValue(Grid.RowProperty) == newitem.rowtoitem.Key).ToList())
                    {
                        _body.Children.Remove(rowtoremove);
                    }
                    //сначала обновляем данные на странице
                    WriteData(
                        _source, 
                        _columnstoprop, 
                        _globalheaders, 
                        _rowdatatype, 
                        e.NewItems, 
                        newitem.rowtoitem.Key, 
                        WriteMode.Update, 
                        !string.IsNullOrEmpty(_hierarchyby), 
                        mustbecollapsed, 
                        level,
                        _visualizehierarchyby
                    );
                    // The new instance gets its own summary handlers; the ones set up earlier are
                    // on the old instance.
                    rowaction.Invoke(e.NewItems[0]); //устанавливаем обработчик сводки
                    // The row keeps its index, so it is selected again after its controls were
                    // replaced.
                    SetSelectedRow(newitem.rowtoitem.Key);
                    // _data is refreshed and the summary rebuilt here, then the method returns so
                    // the remove and insert branches do not also run for this replace.
                    _data = _source.Items;
                    BuildSummary(null);
                    return;
                }
            }

            // Runs for Remove and for a replace that could not be done in place. Each old item,
            // and with a hierarchy each of its descendants, is removed one row at a time.
            if (e.OldItems != null) //при удалении
            {
                // A List of the row data type, created by reflection because that type is known
                // only at run time through _rowdatatype.
                var itemstoremove = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(_rowdatatype));
                foreach (var olditem in e.OldItems)
                    itemstoremove.Add(olditem);
                if (!string.IsNullOrEmpty(_hierarchyby)) //если иерархия, то помимо удаляемой записи надо удалить все записи зависящие от нее
                {
                    // Descendants are collected before any row is removed, while the map still
                    // holds them. ToList fixes the set before the loop below changes the map.
                    foreach (var oldparentrecord in e.OldItems.Cast<object>().SelectMany(p => GetHierarchyChildren(p, false).Select(x => x.Value)).ToList())
                    {
                        itemstoremove.Add(oldparentrecord);
                    }
                }

                // For each item, the map, toggle states, controls and row definitions shift up by
                // one. The next item's lookup then runs against the already shifted map.
                foreach (var oldrow in itemstoremove)
                {
                    // Each removed data row moves the summary rows up by one.
                    _summaryrowindex--;

                    // Found by reference; throws if no row holds the item.
                    var removeditem = _rowToListItem.Select(x => new KeyValue<int, object>(x.Key, x.Value)).SingleOrDefault(y => y.Value == oldrow);
                    if (removeditem == null)
                        throw new InvalidOperationException("Не удалось найти элемент для удаления в коллекции _rowToListItem");

                    // The removed row's flag is dropped first so that the shift below does not
                    // carry it onto the next row.
                    if (_togglestates.ContainsKey(removeditem.Key))
                        _togglestates.Remove(removeditem.Key);

                    // Every later item moves to the key below it. The ToList snapshot keeps the
                    // original values, and the top key ends up holding a copy of the one below.
                    // Example: 0:A, 1:B, 2:C with B removed gives 0:A, 1:C, 2:C, and the trailing
                    // entry is dropped further down.
                    foreach (var comparedkvp in _rowToListItem.Where(x => x.Key > removeditem.Key).ToList())
                    {
                        _rowToListItem[comparedkvp.Key - 1] = comparedkvp.Value;
                    }

                    //reorder grid elements
                    foreach (var removecontrol in _body.Children.Where(x => (int)x.GetValue(Grid.RowProperty) == removeditem.Key).ToList())
                    {
                        // Every control placed in the removed row leaves the panel.
                        _body.Children.Remove(removecontrol);
                    }

                    // Controls below the removed row move up one Grid.Row, which also brings the
                    // summary rows up to the decremented _summaryrowindex.
                    foreach (var reordercontrol in _body.Children.Where(x => (int)x.GetValue(Grid.RowProperty) > removeditem.Key).ToList())
                    {
                        reordercontrol.SetValue(Grid.RowProperty, (int)reordercontrol.GetValue(Grid.RowProperty) - 1);
                    }

                    // Flags for later rows move down one key so they stay with their rows.
                    foreach (var shiftedstate in _togglestates.Where(x => x.Key >= removeditem.Key).ToList())
                    {
                        _togglestates.Remove(shiftedstate.Key);
                        _togglestates.Add(shiftedstate.Key - 1, shiftedstate.Value);
                    }

                    // From the removed index on, each definition takes the height of the next one,
                    // so zero-height (collapsed) rows stay collapsed after the shift. The
                    // definition at _summaryrowindex gets auto height (new GridLength()) instead
                    // of copying. Only heights change inside the loop, not the list.
                    foreach (var rowdef in _body.RowDefinitions.Where(x => _body.RowDefinitions.IndexOf(x) >= removeditem.Key))
                    {
                        rowdef.Height = _body.RowDefinitions.IndexOf(rowdef) != _summaryrowindex ? _body.RowDefinitions[_body.RowDefinitions.IndexOf(rowdef) + 1].Height : new GridLength();
                    }
                    // The surplus last row definition and the last map entry, which is the
                    // duplicate left by the shift, are removed so both shrink by one.
                    _body.RowDefinitions.Remove(_body.RowDefinitions.Last());
                    _rowToListItem.Remove(_rowToListItem.Last().Key);

                    // Rebuilds the bound list without the removed items. The listener is detached
                    // while the same list is refilled, so the refill does not feed back into this
                    // handler.
                    var newsource = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(_rowdatatype));
                    // An item is kept unless itemstoremove contains it; List.Contains compares
                    // with the items' Equals.
                    foreach (var item in _source.Items)
                        if (!itemstoremove.Contains(item))
                            newsource.Add(item);
                    ((INotifyCollectionChanged)_source.Items).CollectionChanged -= OnItemsSourceChanged; //disable listener
                    _source.Items.Clear();
                    // This refill happens inside the per-item loop, so with several removed items
                    // the list is cleared and refilled once per item.
                    foreach (var item in newsource) _source.Items.Add(item);
                    ((INotifyCollectionChanged)_source.Items).CollectionChanged += OnItemsSourceChanged; //enable listener
                }
            }

            // Runs for Add and for a replace that fell through. Each new item is placed in turn,
            // and insertat ends as the row of the last one placed.
            if (e.NewItems != null)
            {
                int insertat = 0;
                // A one-item list of the row type, cleared and refilled before each WriteData call
                // so that only one row is drawn at a time.
                var itemstowrite = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(_rowdatatype));

                foreach (var datarecord in e.NewItems)
                {

                    // Summary handlers are attached before placement, for every new item in every
                    // layout.
                    rowaction.Invoke(datarecord); //устанавливаем обработчик сводки

                    // Each new item adds one auto-height definition at the end and moves the
                    // summary index down one.
                    _body.RowDefinitions.Add(new RowDefinition() { Height = new GridLength() });
                    _summaryrowindex++;

                    var newitem = datarecord;

                    if (string.IsNullOrEmpty(_hierarchyby)) //плоская структура
                    {
                        // With no sort and no hierarchy, the item goes after the last data row.
                        // Controls from the row just above the summary index on (the summary rows)
                        // are moved down a row first.
                        if (string.IsNullOrEmpty(_orderedbypropertyname)) //если не напирован фильтр, просто на счетчик
                        {
                            foreach (var control in _body.Children.Where(x => (int)x.GetValue(Grid.RowProperty) >= _summaryrowindex - 1).ToList())
                            {
                                control.SetValue(Grid.RowProperty, (int)control.GetValue(Grid.RowProperty) + 1);
                            }
                            // Example: data rows 0–4 and summary rows from 5. _summaryrowindex
                            // became 6 above, the summary controls at 5 and beyond moved to 6, and
                            // the item takes key 5. An empty map gives key 0.
                            insertat = _rowToListItem.Any() ? _rowToListItem.Keys.Max() + 1 : 0;
                            _rowToListItem[insertat] = newitem;
                        }
                        else //напирован фильтр
                        {
                            if (_orderedbydynamic)
                            {
                                throw new NotSupportedException();
                            }
                            var filtervalue = getfiltervalue.Invoke(newitem);
                            var comparer = Comparer<object>.Default;
                            var prop = _rowdatatype.GetProperty(_orderedbypropertyname);
                            // fwditem is the row with the smallest sort value among those not
                            // below the new value, that is, the first row the new item must
                            // precede. An equal value counts, so the item goes before existing
                            // equal ones. Example: values 10, 20, 30 at rows 0, 1, 2 and a new 25
                            // give row 2. The item with 30 moves to row 3 and the new item takes
                            // row 2.
                            var fwditem = _rowToListItem.Where(x =>
                                                               comparer.Compare(prop.GetValue(x.Value, null),
                                                                                filtervalue) >= 0).OrderBy(x =>
                                                                                                           prop.GetValue(
                                                                                                               x.Value,
                                                                                                               null)).Select(
                                                                                                                   x =>
                                                                                                                   new KeyValue<int, object>(x.Key, x.Value)).FirstOrDefault();
                            if (fwditem != null) //вставка перед элементом 
                            {
                                // Map entries from that row on move up one key. The snapshot holds
                                // the values, so the order of the writes does not matter.
                                foreach (var shiftedkvp in _rowToListItem.Where(x => x.Key >= fwditem.Key).ToList())
                                {
                                    _rowToListItem[shiftedkvp.Key + 1] = shiftedkvp.Value;
                                }

                                // All controls from that row on, summary rows included, move down
                                // one Grid.Row.
                                foreach (var shiftedcontrol in _body.Children.Where(x => (int)x.GetValue(Grid.RowProperty) >= fwditem.Key).ToList())
                                {
                                    shiftedcontrol.SetValue(Grid.RowProperty, (int)shiftedcontrol.GetValue(Grid.RowProperty) + 1);
                                }
                                insertat = fwditem.Key;
                                _rowToListItem[insertat] = newitem;
                            }
                            else //если последний - простое добавление в конце
                            {
                                // No row sorts at or after the new value, so the item is appended
                                // before the summary rows, as in the unsorted case.
                                foreach (var control in _body.Children.Where(x => (int)x.GetValue(Grid.RowProperty) >= _summaryrowindex - 1).ToList())
                                {
                                    control.SetValue(Grid.RowProperty, (int)control.GetValue(Grid.RowProperty) + 1);
                                }
                                insertat = _rowToListItem.Any() ? _rowToListItem.Keys.Max() + 1 : 0;
                                _rowToListItem[insertat] = newitem;
                            }
                        }

                        itemstowrite.Clear();
                        itemstowrite.Add(datarecord);
                        // Flat rows are drawn with both hierarchy flags off, level 0 and no
                        // hierarchy visualisation value.
                        WriteData(
                            _source,
                            _columnstoprop,
                            _globalheaders,
                            _rowdatatype,
                            itemstowrite,
                            insertat,
                            WriteMode.Update,
                            false,
                            false,
                            0,
                            null
                        );
                    }
 
                    else
                    {
                        // The new item's parent-link value; null marks a root.
                        var hierarchyvalue = gethierarchybyvalue.Invoke(newitem);

                        if (string.IsNullOrEmpty(_orderedbypropertyname)) //иерархия без фильтра
                        {
                            if (hierarchyvalue == null) //если это корневая запись, то пользуемся простой логикой
                            {
                                foreach (var control in _body.Children.Where(x => (int)x.GetValue(Grid.RowProperty) >= _summaryrowindex - 1).ToList())
                                {
                                    control.SetValue(Grid.RowProperty, (int)control.GetValue(Grid.RowProperty) + 1);
                                }
                                // A root without sort goes after every existing row, including
                                // earlier roots' descendants, just before the summary rows.
                                insertat = _rowToListItem.Any() ? _rowToListItem.Keys.Max() + 1 : 0;
                                _rowToListItem[insertat] = newitem;

                            }
                            else
                            {
                                // Siblings are rows whose parent value matches the new item's
                                // under _hierarchyequal.
                                var siblings = _rowToListItem.Where(x => _hierarchyequal(gethierarchybyvalue.Invoke(x.Value), hierarchyvalue)).ToList();

                                if (siblings.Any()) //вставка после последней равноуровневой записи и ее дочерних записей
                                {
                                    var lastsibling = siblings.Max(x => x.Key);
                                    // The position is one past the larger of the last sibling's
                                    // key and its descendants' keys. Example: parent at 2,
                                    // siblings at 3 and 5, and 5 has children at 6 and 7. The
                                    // maximum is 7, so the item goes to row 8.
                                    insertat = GetHierarchyChildren(_rowToListItem[lastsibling], false).Select(x => x.Key).Concat(new[] { lastsibling }).Max() + 1;
                                }
                                else //вставка сразу после родительской записи
                                {
                                    // With no siblings the item goes right under its parent;
                                    // Single throws unless exactly one row is its parent.
                                    insertat = _rowToListItem.Single(x => _hierarchyequal(gethierarchytargetvalue.Invoke(x.Value), hierarchyvalue)).Key + 1;
                                }

                                // Entries from insertat on move up one key, taken from a snapshot
                                // as in the flat case.
                                foreach (var shiftedkvp in _rowToListItem.Where(x => x.Key >= insertat).ToList())
                                {
                                    _rowToListItem[shiftedkvp.Key + 1] = shiftedkvp.Value;
                                }

                                // Flags are moved from the highest key down, so adding key + 1
                                // never meets a key still present, which Add would reject.
                                foreach (var togglestatekvp in _togglestates.OrderByDescending(x => x.Key).Where(x => x.Key >= insertat).ToList())
                                {
                                    _togglestates.Remove(togglestatekvp.Key);
                                    _togglestates.Add(togglestatekvp.Key + 1, togglestatekvp.Value);
                                }


                                // Controls from insertat on, summary rows included, move down one
                                // Grid.Row.
                                foreach (var control in _body.Children.Where(x => (int)x.GetValue(Grid.RowProperty) >= insertat).ToList())
                                {
                                    control.SetValue(Grid.RowProperty, (int)control.GetValue(Grid.RowProperty) + 1);
                                }

                                var stateinsertat = insertat;

                                // Heights are copied from the row above, starting at the bottom,
                                // so each definition reads its upper neighbour before that one is
                                // overwritten. Collapsed rows keep their zero height in their new
                                // place. The definition at insertat itself is set further down.
                                foreach (var rowdef in _body.RowDefinitions.OrderByDescending(x => _body.RowDefinitions.IndexOf(x)).Where(x => _body.RowDefinitions.IndexOf(x) > stateinsertat))
                                {
                                    rowdef.Height = _body.RowDefinitions[_body.RowDefinitions.IndexOf(rowdef) - 1].Height;
                                }

                                // The parent row is found again by value so that its flag and
                                // controls can be updated.
                                var parentrowtoitem = _rowToListItem.Single(x => _hierarchyequal(gethierarchytargetvalue.Invoke(x.Value), hierarchyvalue));

                                // A parent with no recorded flag is treated as expanded and given
                                // one now.
                                if (!_togglestates.ContainsKey(parentrowtoitem.Key))
                                    _togglestates.Add(parentrowtoitem.Key, true);
                                // The new child row starts visible only when its parent is
                                // expanded.
                                _body.RowDefinitions[stateinsertat].Height = _togglestates[parentrowtoitem.Key] ? new GridLength() : new GridLength(0.0);
                                // The parent's controls are removed and redrawn. The argument the
                                // replace branch fills from mustbecollapsed is now true, since the
                                // parent has at least one child.
                                foreach (var removecontrol in _body.Children.Where(x => (int)x.GetValue(Grid.RowProperty) == parentrowtoitem.Key).ToList())
                                {
                                    _body.Children.Remove(removecontrol);
                                }

                                //обновляем данные о родительской записи
                                itemstowrite.Clear();
                                itemstowrite.Add(parentrowtoitem.Value);
                                WriteData(
                                    _source, 
                                    _columnstoprop, 
                                    _globalheaders, 
                                    _rowdatatype, 
                                    itemstowrite, 
                                    parentrowtoitem.Key, 
                                    WriteMode.Update, 
                                    true, 
                                    true, 
                                    gethierarchylevel.Invoke(parentrowtoitem.Value, 0),
                                    _visualizehierarchyby
                                );

                                // Redrawing replaced the parent's controls, so the selection is
                                // put back on it when it is the selected item.
                                if (SelectedItem == parentrowtoitem.Value)
                                    SetSelectedRow(parentrowtoitem.Key);

                                // Until this line, key insertat still holds the item that was also
                                // copied to insertat + 1 by the shift.
                                _rowToListItem[insertat] = newitem;
                            }
                            itemstowrite.Clear();
                            itemstowrite.Add(datarecord);
                            // The new row is drawn with the hierarchy on, no children, and its
                            // depth from gethierarchylevel as the level.
                            WriteData(
                                _source,
                                _columnstoprop,
                                _globalheaders,
                                _rowdatatype,
                                itemstowrite,
                                insertat,
                                WriteMode.Update,
                                true,
                                false,
                                gethierarchylevel.Invoke(newitem, 0),
                                _visualizehierarchyby
                            );
                        }
                        else //иерархия с фильтром
                        {
                            // A dynamic sort is not handled with a hierarchy either.
                            if (_orderedbydynamic)
                            {
                                throw new NotSupportedException();
                            }
                            if (hierarchyvalue == null) //если это корневая запись, то пользуемся простой логикой
                            {
                                var filtervalue = getfiltervalue.Invoke(newitem);
                                var comparer = Comparer<object>.Default;
                                var prop = _rowdatatype.GetProperty(_orderedbypropertyname);
                                // As in the flat case, fwditem is the row with the smallest sort
                                // value not below the new one. All rows are considered, children
                                // included, not only roots.
                                var fwditem = _rowToListItem.Where(x =>
                                                                   comparer.Compare(prop.GetValue(x.Value, null),
                                                                                    filtervalue) >= 0).OrderBy(x =>
                                                                                                               prop.
                                                                                                                   GetValue(
                                                                                                                       x.
                                                                                                                           Value,
                                                                                                                       null)).
                                    Select(x => new KeyValue<int, object>(x.Key, x.Value)).
                                    FirstOrDefault();
                                if (fwditem != null) //вставка перед элементом 
                                {
                                    foreach (
                                        var shiftedkvp in
                                            _rowToListItem.Where(x => x.Key >= fwditem.Key).
                                                ToList())
                                    {
                                        _rowToListItem[shiftedkvp.Key + 1] = shiftedkvp.Value;
                                    }

                                    foreach (
                                        var shiftedcontrol in
                                            _body.Children.Where(
                                                x => (int) x.GetValue(Grid.RowProperty) >= fwditem.Key).ToList())
                                    {
                                        shiftedcontrol.SetValue(Grid.RowProperty, (int) shiftedcontrol.GetValue(Grid.RowProperty) + 1);
                                    }
                                    insertat = fwditem.Key;

                                    var stateinsertat = insertat;
                                    foreach (var rowdef in _body.RowDefinitions.OrderByDescending(x => _body.RowDefinitions.IndexOf(x)).Where(x => _body.RowDefinitions.IndexOf(x) > stateinsertat))
                                    {
                                        // Heights shift down from the bottom, but the definition
                                        // at _summaryrowindex becomes auto instead of inheriting
                                        // its neighbour's height.
                                        rowdef.Height = _body.RowDefinitions.IndexOf(rowdef) != _summaryrowindex ? _body.RowDefinitions[_body.RowDefinitions.IndexOf(rowdef) - 1].Height : new GridLength();
                                    }

                                    //отдельный план перебора статесов
                                    foreach (var row in _togglestates.Where(x => x.Key >= insertat).OrderByDescending(x => x.Key).ToList())
                                    {
                                        // Flags move in descending key order, for the same reason
                                        // as in the unsorted branch.
                                        _togglestates.Remove(row.Key);
                                        _togglestates.Add(row.Key + 1, row.Value);
                                    }

                                    // The definition at insertat is outside the height shift and
                                    // keeps the height it had.
                                    _rowToListItem[insertat] = newitem;
                                }
                                else //если последний - простое добавление в конце
                                {
                                    foreach (
                                        var control in
                                            _body.Children.Where(
                                                x => (int) x.GetValue(Grid.RowProperty) >= _summaryrowindex - 1).
                                                ToList())
                                    {
                                        control.SetValue(Grid.RowProperty, (int) control.GetValue(Grid.RowProperty) + 1);
                                    }
                                    insertat = _rowToListItem.Any() ? _rowToListItem.Keys.Max() + 1 : 0;
                                    // Appended just before the summary rows, after every existing
                                    // row.
                                    _rowToListItem[insertat] = newitem;

                                }
                            }
                            else
                            {
                                var filtervalue = getfiltervalue.Invoke(newitem);
                                var comparer = Comparer<object>.Default;
                                var prop = _rowdatatype.GetProperty(_orderedbypropertyname);
                                // For a child, the forward row is chosen over the whole grid, not
                                // only among its siblings, by the same smallest-not-below rule.
                                var fwditem = _rowToListItem.Where(x =>
                                                                   comparer.Compare(prop.GetValue(x.Value, null),
                                                                                    filtervalue) >= 0).OrderBy(x =>
                                                                                                               prop.GetValue(x.Value, null)).
                                    Select(x => new KeyValue<int, object>(x.Key, x.Value)).
                                    FirstOrDefault();
                                if (fwditem != null) //вставка перед элементом
                                {
                                    foreach (
                                        var shiftedkvp in
                                            _rowToListItem.Where(x => x.Key >= fwditem.Key).
                                                ToList())
                                    {
                                        _rowToListItem[shiftedkvp.Key + 1] = shiftedkvp.Value;
                                    }

                                    foreach (
                                        var shiftedcontrol in
                                            _body.Children.Where(
                                                x => (int) x.GetValue(Grid.RowProperty) >= fwditem.Key).ToList())
                                    {
                                        shiftedcontrol.SetValue(Grid.RowProperty, (int) shiftedcontrol.GetValue(Grid.RowProperty) + 1);
                                    }
                                    insertat = fwditem.Key;

                                    var stateinsertat = insertat;
                                    foreach (var rowdef in _body.RowDefinitions.OrderByDescending(x => _body.RowDefinitions.IndexOf(x)).Where(x => _body.RowDefinitions.IndexOf(x) > stateinsertat).ToList())
                                    {
                                        // Heights shift down from the bottom, as in the unsorted
                                        // child case.
                                        rowdef.Height = _body.RowDefinitions[_body.RowDefinitions.IndexOf(rowdef) - 1].Height;
                                    }

                                    _rowToListItem[insertat] = newitem;

                                    //перебор статесов
                                    foreach (var row in _togglestates.Where(x => x.Key >= insertat).OrderByDescending(x => x.Key).ToList())
                                    {
                                        _togglestates.Remove(row.Key);
                                        // Flags move in descending key order so Add never meets an
                                        // existing key.
                                        _togglestates.Add(row.Key + 1, row.Value);
                                    }

                                    // Single throws unless exactly one row is the new item's
                                    // parent.
                                    var parentrowtoitem =
                                        _rowToListItem.Single(
                                            x =>
                                            _hierarchyequal.Invoke(
                                                gethierarchytargetvalue.Invoke(x.Value), hierarchyvalue));

                                    // maxkey is the highest row among those sharing the new item's
                                    // parent, which now includes the new one. Only that row's
                                    // height follows the parent's flag. Example: siblings at rows
                                    // 4 and 9 after the shift with a collapsed parent: row 9 gets
                                    // zero height.
                                    var maxkey =
                                        _rowToListItem.Where(x => _hierarchyequal.Invoke(gethierarchybyvalue.Invoke(x.Value), hierarchyvalue)).Select(x => x.Key).Max();

                                    if (!_togglestates.ContainsKey(parentrowtoitem.Key))
                                        _togglestates.Add(parentrowtoitem.Key, true);
                                    _body.RowDefinitions[maxkey].Height = _togglestates[parentrowtoitem.Key] ? new GridLength() : new GridLength(0.0);
                                }
                                else //вставка после дочерних записей родительского элемента
                                {
                                    var parentrowtoitem =
                                        _rowToListItem.Single(
                                            x =>
                                            _hierarchyequal.Invoke(
                                                gethierarchytargetvalue.Invoke(x.Value), hierarchyvalue));
                                    // No row sorts at or after the new value, so the item goes
                                    // after the parent's last descendant, or right after the
                                    // parent when it has none. Example: parent at 3 with
                                    // descendants at 4 and 5 gives index 5, so insertat becomes 6.
                                    List<int> newitemhierarchychildren = GetHierarchyChildren(parentrowtoitem.Value, false).Select(x => x.Key).ToList();
                                    int index = newitemhierarchychildren.Any()
                                                       ? newitemhierarchychildren.Max()
                                                       : parentrowtoitem.Key;

                                    // Entries strictly after index move up one key, leaving index
                                    // itself in place.
                                    foreach (
                                        var shiftedkvp in
                                            _rowToListItem.Where(x => x.Key > index).
                                                ToList())
                                    {
                                        _rowToListItem[shiftedkvp.Key + 1] = shiftedkvp.Value;
                                    }

                                    foreach (
                                        var shiftedcontrol in
                                            _body.Children.Where(
                                                x => (int) x.GetValue(Grid.RowProperty) >= index + 1).ToList())
                                    {
                                        // Controls from index + 1 on, summary rows included, move
                                        // down one Grid.Row.
                                        shiftedcontrol.SetValue(Grid.RowProperty, (int) shiftedcontrol.GetValue(Grid.RowProperty) + 1);
                                    }
                                    insertat = index + 1;

                                    _rowToListItem[insertat] = newitem;

                                    var stateinsertat = insertat;

                                    foreach (var rowdef in _body.RowDefinitions.OrderByDescending(x => _body.RowDefinitions.IndexOf(x)).Where(x => _body.RowDefinitions.IndexOf(x) > stateinsertat).ToList())
                                    {
                                        // Heights shift down from the bottom so each definition
                                        // copies its upper neighbour before that one changes.
                                        rowdef.Height = _body.RowDefinitions[_body.RowDefinitions.IndexOf(rowdef) - 1].Height;
                                    }

                                    var maxkey =
                                        _rowToListItem.Where(x => _hierarchyequal.Invoke(gethierarchybyvalue.Invoke(x.Value), hierarchyvalue)).Select(x => x.Key).Max();

                                    // The parent's flag is added before the flag shift below. The
                                    // parent's key is below insertat, so that shift leaves it in
                                    // place.
                                    if (!_togglestates.ContainsKey(parentrowtoitem.Key))
                                        _togglestates.Add(parentrowtoitem.Key, true);


                                    _body.RowDefinitions[maxkey].Height = _togglestates[parentrowtoitem.Key] ? new GridLength() : new GridLength(0.0);


                                    //перебор статесов
                                    foreach (
                                        var row in
                                            _togglestates.Where(x => x.Key >= stateinsertat).OrderByDescending(x => x.Key).
                                                ToList())
                                    {
                                        // Flags at or after the new row move up one, highest
                                        // first.
                                        _togglestates.Remove(row.Key);
                                        _togglestates.Add(row.Key + 1, row.Value);
                                    }


                                    // The parent's controls are removed so it can be redrawn as
                                    // having children.
                                    foreach (var removecontrol in _body.Children.Where(x => (int)x.GetValue(Grid.RowProperty) == parentrowtoitem.Key).ToList())
                                    {
                                        _body.Children.Remove(removecontrol);
                                    }


                                    itemstowrite.Clear();
                                    itemstowrite.Add(parentrowtoitem.Value);
                                    WriteData(
                                        _source, 
                                        _columnstoprop, 
                                        _globalheaders, 
                                        _rowdatatype, 
                                        itemstowrite, 
                                        parentrowtoitem.Key, 
                                        WriteMode.Update, 
                                        true, 
                                        true, 
                                        gethierarchylevel.Invoke(parentrowtoitem.Value, 0),
                                        _visualizehierarchyby
                                    );

                                    // The parent's controls were replaced, so its selection is
                                    // restored when it is the selected item.
                                    if (SelectedItem == parentrowtoitem.Value)
                                        SetSelectedRow(parentrowtoitem.Key);
                                }
                            }
                            itemstowrite.Clear();
                            itemstowrite.Add(datarecord);
                            // The map already holds the new item, so gethierarchylevel can walk
                            // from it to its parent rows for the indent.
                            WriteData(
                                _source,
                                _columnstoprop,
                                _globalheaders,
                                _rowdatatype,
                                itemstowrite,
                                insertat,
                                WriteMode.Update,
                                true,
                                false,
                                gethierarchylevel.Invoke(newitem, 0),
                                _visualizehierarchyby
                            );
                        }
                    }
                }

                // For a replace that fell through, the row of the last placed new item is
                // selected.
                if (e.Action == NotifyCollectionChangedAction.Replace) //если замена
                    SetSelectedRow(insertat);
            }

            // A removal leaves no row selected.
            if (e.Action == NotifyCollectionChangedAction.Remove) //если удаление
                SelectedItem = null; //убираем выделение
            // _data points at the bound list again, and the summary is rebuilt with a null
            // argument, as in the in-place replace.
            _data = _source.Items;
            BuildSummary(null);
        }
    }

}
