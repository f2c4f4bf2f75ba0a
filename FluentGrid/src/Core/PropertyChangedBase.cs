/*
 * A base class for view models that implements INotifyPropertyChanged. PropertyChanged can be
 * raised from a name string or from a lambda, whose member name is read from the expression tree.
 * Property and PropertyOf unwrap a conversion node if there is one. After that, the lambda body
 * must be a member access, or the cast throws InvalidCastException.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace FluentGrid.Core
{
    public abstract class PropertyChangedBase : INotifyPropertyChanged
    {
        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(String propertyName) {
            // With no subscribers the event field is null and nothing is raised.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Example: NotifyPropertyChanged(() => App.AppSettings.Username);
        /// </summary>
        public void NotifyPropertyChanged<TProperty>(Expression<Func<TProperty>> property) {
            NotifyPropertyChanged(Property(property));
        }

        /// <summary>
        /// Example: Property(() => App.AppSettings.Username);
        /// </summary>
        public string Property<TProperty>(Expression<Func<TProperty>> property) {
            LambdaExpression lambda = property;
            MemberExpression memberExpression;
            // A conversion wraps the member access when the lambda's return type differs from the
            // member's type. For example, an int property read through Func<object> gives
            // Convert(x.Count).
            if (lambda.Body is UnaryExpression) {
                var unaryExpression = (UnaryExpression) lambda.Body;
                memberExpression = (MemberExpression) unaryExpression.Operand;
            }
            else
                memberExpression = (MemberExpression) lambda.Body;

            // Only the last member of the chain is named, so () => App.AppSettings.Username yields
            // "Username".
            return memberExpression.Member.Name;
        }

        /// <summary>
        /// Example: PropertyOf((Apps app) => app.AppSettings); returns "AppSettings"
        /// </summary>
        public string PropertyOf<TType, TProperty>(Expression<Func<TType, TProperty>> property) {
            // The lambda parameter only supplies the type; no TType instance is ever evaluated.
            LambdaExpression lambda = property;
            MemberExpression memberExpression;
            if (lambda.Body is UnaryExpression) {
                var unaryExpression = (UnaryExpression) lambda.Body;
                memberExpression = (MemberExpression) unaryExpression.Operand;
            }
            else
                memberExpression = (MemberExpression) lambda.Body;

            return memberExpression.Member.Name;
        }

        #endregion
    }
}
