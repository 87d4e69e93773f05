/*
 * Compiles expression trees into delegates that read, write or construct objects through
 * object-typed parameters, so callers can reach a property without knowing its types at compile
 * time. Every call compiles a new lambda, so callers keep the result, as SdkArrayTypeInfo does
 * with its factory.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace Sdk.Reflection;

/// <summary>
/// Creates compiled lambda getters and setters for a given property.
/// </summary>
public static class PropertyAccessor
{
    public static Action<object, object> CreateSetter(PropertyInfo property)
    {
        // A property without a setter gets reflection's SetValue as the delegate instead of a
        // compiled assignment.
        if (!property.CanWrite)
            return property.SetValue;

        var instanceType = property.DeclaringType;
        var param0      = Expression.Parameter(typeof(object), "obj");
        var param1      = Expression.Parameter(typeof(object), "value");

        // For a struct the instance is unboxed in place, so the assignment lands in the boxed
        // object the caller passed rather than in a copy. The value is converted to the property
        // type, so an argument of the wrong runtime type fails with a cast exception when the
        // delegate runs.
        return Expression.Lambda<Action<object, object>>
        (
            Expression.Assign
            (
                Expression.Property
                (
                    instanceType!.IsValueType
                        ? Expression.Unbox(param0, instanceType)
                        : Expression.Convert(param0, instanceType),
                    property
                ),
                Expression.Convert(param1, property.PropertyType)
            ),
            param0, param1
        ).Compile();
    }

    /// <summary>
    /// Creates a typed setter delegate that avoids boxing/unboxing of the value parameter.
    /// </summary>
    /// <returns>A delegate of type <c>Action&lt;object, {valueType}&gt;</c>.</returns>
    public static Delegate CreateTypedSetter(PropertyInfo property, Type valueType)
    {
        if (!property.CanWrite)
            return null; // caller must check CanWrite separately

        var instanceType = property.DeclaringType;
        var param0 = Expression.Parameter(typeof(object), "obj");
        var param1 = Expression.Parameter(valueType, "value");

        var castOrUnbox = instanceType!.IsValueType
            ? Expression.Unbox(param0, instanceType)
            : Expression.Convert(param0, instanceType);

        // When valueType equals the property type, the parameter is assigned directly, which is
        // what removes boxing; an int property with valueType int compiles to Action<object, int>
        // with no conversion.
        var assignment = Expression.Assign(
            Expression.Property(castOrUnbox, property),
            valueType == property.PropertyType
                ? (Expression)param1
                : Expression.Convert(param1, property.PropertyType));

        // The delegate type is built at runtime, so the caller has to cast the result to the
        // matching Action type.
        var delegateType = typeof(Action<,>).MakeGenericType(typeof(object), valueType);
        return Expression.Lambda(delegateType, assignment, param0, param1).Compile();
    }

    public static Func<object, object> CreateGetter(PropertyInfo property)
    {
        if (!property.CanRead)
            return property.GetValue;

        var param0 = Expression.Parameter(typeof(object), "obj");

        // The property result is converted to object, so value-type results are boxed on every
        // call.
        return Expression.Lambda<Func<object, object>>
        (
            Expression.Convert
            (
                Expression.Property
                (
                    Expression.Convert(param0, property.DeclaringType),
                    property
                ),
                typeof(object)
            ),
            param0
        ).Compile();
    }

    /// <summary>
    /// Expression.New needs a value type or a public parameterless constructor; otherwise building
    /// the factory throws.
    /// </summary>
    public static Func<object> CreateFactory(Type type) => Expression.Lambda<Func<object>>
    (
        Expression.Convert(Expression.New(type), typeof(object))
    ).Compile();
}
