/*
 * Header group named Salary, used to group the Min and Max columns.
 */
namespace FluentGrid.Sample.Rows
{
    public class OverallSalaryHeaderGroup : DynamicHeader
    {
        public OverallSalaryHeaderGroup()
        {
            Name = "Salary";
        }
    }
}
