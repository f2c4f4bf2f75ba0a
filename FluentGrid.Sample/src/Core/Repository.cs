/*
 * Builds fixed in-memory sample data for four row shapes: flat rows with fresh Guid ids,
 * parent-linked hierarchy rows, rows carrying a varying set of mark columns under one shared group
 * header, and rows carrying their own per-row columns. Each method builds and returns a new list
 * on every call, so callers never share instances. No state is kept between calls, and the methods
 * can be called in any order.
 */
using System;
using System.Collections.Generic;
using FluentGrid.Sample.Rows;

namespace FluentGrid.Sample.Core
{
    public static class Repository
    {
        /// <summary>
        /// for demo purpose we'll return small inmemory list
        /// </summary>
        /// <returns></returns>
        public static List<SimpleRow> GetSimpleRows()
        {
            // Guid.NewGuid runs on every call, so the ids differ each time this method is called;
            // rows from two separate calls can't be matched by id.
            List<SimpleRow> simpleRows = new List<SimpleRow>();

            simpleRows.Add(new SimpleRow(Guid.NewGuid(), "John Smith",37500,43000));
            simpleRows.Add(new SimpleRow(Guid.NewGuid(),"Dana Whitlow",16500,26000));
            simpleRows.Add(new SimpleRow(Guid.NewGuid(),"Colin Barrow",17500,53000));
            simpleRows.Add(new SimpleRow(Guid.NewGuid(), "Irene Castell",67500,123000));
            simpleRows.Add(new SimpleRow(Guid.NewGuid(), "Angelina Jolie",17500,43000));
            simpleRows.Add(new SimpleRow(Guid.NewGuid(), "Owen Hartley",14500,25000));
            simpleRows.Add(new SimpleRow(Guid.NewGuid(), "Brad Pitt",370500,430000));
            simpleRows.Add(new SimpleRow(Guid.NewGuid(), "Victor Lane",12500,51120));
            simpleRows.Add(new SimpleRow(Guid.NewGuid(), "Nora Finch",112500,521120));

            return simpleRows;
        }

        public static List<HierarchyRow> GetHierarchyRows()
        {
            List<HierarchyRow> hierarchyRows = new List<HierarchyRow>();

            // Only row 1 uses the constructor without a parent id, which leaves its ParentId null
            // and makes it the single root. Every other row points at a lower id, so each parent
            // is added before its children.
            hierarchyRows.Add(new HierarchyRow(1, "John Smith", 37500, 43000));
            // The resulting tree is 1 → 2 → {3, 4, 5}, 3 → {6, 7} and 4 → {8, 9, 10}, which puts
            // rows 6 to 9 at level four.
            hierarchyRows.Add(new HierarchyRow(2, 1,"Dana Whitlow", 16500, 26000));
            hierarchyRows.Add(new HierarchyRow(3, 2, "Colin Barrow", 17500, 53000));
            hierarchyRows.Add(new HierarchyRow(4, 2, "Irene Castell", 17500, 43000));
            hierarchyRows.Add(new HierarchyRow(5, 2, "Angelina Jolie", 112500, 521120));
            hierarchyRows.Add(new HierarchyRow(6, 3, "Owen Hartley", 14500, 25000));
            hierarchyRows.Add(new HierarchyRow(7, 3, "Brad Pitt", 370500, 430000));
            hierarchyRows.Add(new HierarchyRow(8, 4, "Victor Lane", 12500, 51120));
            hierarchyRows.Add(new HierarchyRow(9, 4, "Nora Finch", 112500, 521120));

            // Rows 10 to 18 repeat the names and figures of rows 1 to 9 but hang under row 4. This
            // adds a second, deeper branch: 10 → 11 → {12, 13, 14}, 12 → {15, 16}, 13 → 17, 14 →
            // 18. The longest path, 1-2-4-10-11-12-15, is seven levels deep. Ids must stay unique
            // because the ParentId values refer to them.
            hierarchyRows.Add(new HierarchyRow(10, 4, "John Smith", 37500, 43000));
            hierarchyRows.Add(new HierarchyRow(11, 10, "Dana Whitlow", 16500, 26000));
            hierarchyRows.Add(new HierarchyRow(12, 11, "Colin Barrow", 17500, 53000));
            hierarchyRows.Add(new HierarchyRow(13, 11, "Irene Castell", 17500, 43000));
            hierarchyRows.Add(new HierarchyRow(14, 11, "Angelina Jolie", 112500, 521120));
            hierarchyRows.Add(new HierarchyRow(15, 12, "Owen Hartley", 14500, 25000));
            hierarchyRows.Add(new HierarchyRow(16, 12, "Brad Pitt", 370500, 430000));
            hierarchyRows.Add(new HierarchyRow(17, 13, "Victor Lane", 12500, 51120));
            hierarchyRows.Add(new HierarchyRow(18, 14, "Nora Finch", 112500, 521120));
       

            return hierarchyRows;
        }

        public static List<ExampleRow> GetExampleRows()
        {
            // This one header group instance is assigned to every mark header below, so all mark
            // columns point at the same group object.
            DynamicHeader markHeaderGroup = new DynamicHeader { Name = "Marks"};

            // Rows carry different numbers of marks: row 1 has three subjects, while rows 2 and 3
            // have one each. Each mark gets its own DynamicHeader object, so the "C#" headers of
            // rows 1 and 2 are separate objects that only share a Name. The trailing comma in the
            // array initializer is legal C#.
            List<ExampleRow> exampleRows = new List<ExampleRow>(new ExampleRow[]{
                  new ExampleRow(1,"John",new List<Interfaces.IDynamicElement>(new Rows.MarkDynamicElement[]{
                      new MarkDynamicElement(new DynamicHeader{Name = "C#",Width=80,HeaderGroup=markHeaderGroup},5),
                      new MarkDynamicElement(new DynamicHeader{Name = "Java",Width=80,HeaderGroup=markHeaderGroup},4),
                      new MarkDynamicElement(new DynamicHeader{Name = "HTML & CSS",Width=80,HeaderGroup=markHeaderGroup},4)
                  })),

                  new ExampleRow(2,"Alex",new List<Interfaces.IDynamicElement>(new Rows.MarkDynamicElement[]{
                      new MarkDynamicElement(new DynamicHeader{Name = "C#",Width=80,HeaderGroup=markHeaderGroup},4)
                  })),

                  new ExampleRow(3,"Sarah",new List<Interfaces.IDynamicElement>(new Rows.MarkDynamicElement[]{
                      new MarkDynamicElement(new DynamicHeader{Name = "Java",Width=80,HeaderGroup=markHeaderGroup},3)
                  })),
                  
              });

            return exampleRows;
        }

        public static List<DynamicRow> GetDynamicRows()
        {
            // Each row has three child elements, but the header names vary. Rows 1 and 2 use
            // Header 1 to 3. Row 3 puts "Value 3" under Header 5. Row 4 lists Header 1, 8 and 7 in
            // that order. Across all rows the names are Header 1, 2, 3, 5, 7 and 8. None of these
            // headers sets a HeaderGroup.
            List<DynamicRow> dynamicRows = new List<DynamicRow>(new DynamicRow[]{
                  new DynamicRow(1,"John Smith",10,20,new List<Interfaces.IDynamicElement>(new Rows.ChildDynamicElement[]{
                      new ChildDynamicElement(new DynamicHeader{Name = "Header 1",Width=80},"Value 1" ),
                      new ChildDynamicElement(new DynamicHeader{Name = "Header 2",Width=80},"Value 2" ),
                      new ChildDynamicElement(new DynamicHeader{Name = "Header 3",Width=80},"Value 3" )
                  })),

                  new DynamicRow(2,"Dana Whitlow",30,40,new List<Interfaces.IDynamicElement>(new Rows.ChildDynamicElement[]{
                      new ChildDynamicElement(new DynamicHeader{Name = "Header 1",Width=80},"Value 1" ),
                      new ChildDynamicElement(new DynamicHeader{Name = "Header 2",Width=80},"Value 2" ),
                      new ChildDynamicElement(new DynamicHeader{Name = "Header 3",Width=80},"Value 3" )
                  })),

                  new DynamicRow(3,"Colin Barrow",50,60,new List<Interfaces.IDynamicElement>(new Rows.ChildDynamicElement[]{
                      new ChildDynamicElement(new DynamicHeader{Name = "Header 1",Width=80},"Value 1" ),
                      new ChildDynamicElement(new DynamicHeader{Name = "Header 2",Width=80},"Value 2" ),
                      new ChildDynamicElement(new DynamicHeader{Name = "Header 5",Width=80},"Value 3" )
                  })),

                  new DynamicRow(4,"Brad Pitt",70,80,new List<Interfaces.IDynamicElement>(new Rows.ChildDynamicElement[]{
                      new ChildDynamicElement(new DynamicHeader{Name = "Header 1",Width=80},"Value 1" ),
                      new ChildDynamicElement(new DynamicHeader{Name = "Header 8",Width=80},"Value 8" ),
                      new ChildDynamicElement(new DynamicHeader{Name = "Header 7",Width=80},"Value 7" )
                  })),
                  
              });

            return dynamicRows;
        }
    }
}
