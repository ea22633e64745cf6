using System;
using System.Linq.Expressions;
using FluentValidation;

namespace Pulse.Validation
{
    /// <summary>
    /// A validator whose rules can name a ValidatableProperty: the rule checks its Value, and a
    /// failure carries the property's own name, so it maps back to that property.
    /// </summary>
    public abstract class EnhancedAbstractValidator<T> : AbstractValidator<T>
    {
        public IRuleBuilderInitial<T, TProp> RuleForProp<TProp>(Expression<Func<T, ValidatableProperty<TProp>>> expression)
        {
            var propertyName = ((MemberExpression)expression.Body).Member.Name;
            var value = Expression.Lambda<Func<T, TProp>>(
                Expression.Property(expression.Body, nameof(ValidatableProperty<TProp>.Value)),
                expression.Parameters);

            return RuleFor(value).Configure(rule => rule.PropertyName = propertyName);
        }
    }
}
