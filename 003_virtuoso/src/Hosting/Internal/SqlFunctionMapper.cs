/*
 * Builds and compiles expression trees that move values between .NET types and the few forms a SQL
 * function call deals in. Return values are reduced to a string, Int64, Double, byte[], null or
 * the result of SqlTypesHelper.ReturnUDT, and are boxed as Object. Arguments are read from a
 * SqlFunctionContext at a position through IsNull, LongArgument, DoubleArgument, StringArgument or
 * BytesArgument, and then turned into the requested type. ReturnType and ArgType choose a helper
 * from the shape of the type, and helpers call back into them for wrapped values such as
 * Nullable<T>.Value or an INullable Value property. A null expression from any helper means the
 * type cannot be mapped, and both overrides then return null instead of a delegate.
 */
using System;
using System.Reflection;
using System.Linq.Expressions;
using System.Diagnostics;
using System.Data.SqlTypes;
using System.Globalization;

using Virtuoso.Hosting;

namespace Virtuoso.Hosting.Internal
{
  internal sealed class SqlFunctionMapper : FunctionMapper<SqlFunctionContext, Object>
  {
    public static BooleanSwitch Tracing =
      new BooleanSwitch("TraceSqlFunctionMapper", "");

    /// <summary>
    /// Formats with the invariant culture when the type is IFormattable, so decimal 1.5 becomes
    /// "1.5" whatever the current culture is. Other types use Object.ToString. The expression is
    /// not null-guarded here, so reference-type callers wrap it in their own null test. The mapped
    /// type is always string.
    /// </summary>
    private static Expression ToStringExpr(Expression expr, out Type mappedType)
    {
      Type type = expr.Type;
      MethodInfo method;

      if (typeof(IFormattable).IsAssignableFrom(type))
        {
          method = type.GetMethod(
            "ToString", new Type[] {typeof(string), typeof(IFormatProvider)});

          expr = Expression.Call(expr, method,
            Expression.Constant(null, typeof(string)),
            Expression.Constant(CultureInfo.InvariantCulture));
        }
      else
        {
          method = typeof(Object).GetMethod("ToString");
          expr = Expression.Call(expr, method);
        }

      mappedType = typeof(string);

      return expr;
    }

    /// <summary>
    /// Maps the Value property recursively and builds IsNull ? null : (object)Value, so Value is
    /// read only for non-null instances; System.Data.SqlTypes values throw when Value is read while
    /// null. Yields null if the type is not INullable, has no Value property, or the Value type
    /// itself cannot be mapped.
    /// </summary>
    private static Expression ReturnINullable(Expression expr, out Type mappedType)
    {
      Type type = expr.Type;
      Expression checkExpr = null;

      mappedType = null;

      if (typeof(INullable).IsAssignableFrom(type))
        {
          PropertyInfo prop = type.GetProperty("Value");

          if (prop != null)
            {
              Expression pexpr;

              pexpr = Expression.Property(expr, prop);
              pexpr = ReturnType(pexpr, out mappedType);

              if (pexpr != null)
                {
                  // Both branches of Expression.Condition must have the same type, so a value-type
                  // result is boxed to match the null constant built next.
                  if (pexpr.Type.IsValueType)
                    {
                      pexpr = Expression.Convert(pexpr, typeof(Object));
                    }

                  Expression trueExpr =
                    Expression.Constant(null, pexpr.Type);
                  Expression testExpr =
                    Expression.Property(expr, type.GetProperty("IsNull"));

                  checkExpr = Expression.Condition(testExpr, trueExpr, pexpr);
                }
            }
        }

      return checkExpr;
    }

    /// <summary>
    /// The mapped type is whatever SqlTypesHelper.ReturnUDT declares as its return type.
    /// </summary>
    private static Expression ReturnIBinarySerializable(Expression expr, out Type mappedType)
    {
      Type type = expr.Type;
      Expression checkExpr = null;

      mappedType = null;

      if (typeof(IBinarySerializable).IsAssignableFrom(type))
        {
          MethodInfo method =
            typeof(SqlTypesHelper).GetMethod("ReturnUDT");

          checkExpr = Expression.Call(method, expr);
          mappedType = checkExpr.Type;
        }

      return checkExpr;
    }

    /// <summary>
    /// byte[] passes through unchanged, and char[] becomes a string, with a null array giving a
    /// null string. Any other array type yields null, which makes it unmappable.
    /// </summary>
    private static Expression ReturnArrayType(Expression expr, out Type mappedType)
    {
      Type type = expr.Type;
      Expression checkExpr = null;

      mappedType = null;

      if (type == typeof(byte[]))
        {
          mappedType = type;
          checkExpr = expr;
        }
      else if (type == typeof(char[]))
        {
          ConstructorInfo cons =
            typeof(string).GetConstructor(new Type[] {type});
          Expression trueExpr =
            Expression.Constant(null, typeof(string));
          Expression falseExpr =
            Expression.New(cons, expr);
          Expression testExpr =
            Expression.ReferenceEqual(expr, Expression.Constant(null, type));

          checkExpr = Expression.Condition(testExpr, trueExpr, falseExpr);
          mappedType = typeof(string);
        }

      return checkExpr;
    }

    /// <summary>
    /// Tries the candidates in order: exact string, then DBNull, then INullable, then
    /// IBinarySerializable, and finally a null-guarded ToString. Because the last step never fails,
    /// every class or interface type maps to something.
    /// </summary>
    private static Expression ReturnClassOrInterfaceType(Expression expr, out Type mappedType)
    {
      Type type = expr.Type;
      Expression checkExpr = null;

      mappedType = null;

      if (type == typeof(string))
        {
          checkExpr = expr;
          mappedType = typeof(string);
        }
      else if (type == typeof(DBNull))
        {
          // DBNull always yields a null Object constant, while the mapped type is still reported
          // as string.
          checkExpr = Expression.Constant(null, typeof(Object));
          mappedType = typeof(string);
        }

      // Each later attempt runs only if the earlier ones failed, and each attempt overwrites
      // mappedType.
      if (checkExpr == null)
        {
          checkExpr = ReturnINullable(expr, out mappedType);
        }

      if (checkExpr == null)
        {
          checkExpr = ReturnIBinarySerializable(expr, out mappedType);
        }

      if (checkExpr == null)
        {
          Expression testExpr =
            Expression.ReferenceEqual(expr, Expression.Constant(null, expr.Type));
          Expression trueExpr =
            Expression.Constant(null, typeof(string));
          Expression falseExpr =
            ToStringExpr(expr, out mappedType);

          checkExpr = Expression.Condition(testExpr, trueExpr, falseExpr);
        }

      return checkExpr;
    }

    /// <summary>
    /// Enums go out as their numeric value, so an enum member with value 3 becomes 3L.
    /// </summary>
    private static Expression ReturnEnumType(Expression expr, out Type mappedType)
    {
      expr = Expression.Convert(expr, typeof(Int64));
      mappedType = expr.Type;

      return expr;
    }

    /// <summary>
    /// Reached only for generic value types, because generic classes are routed through the class
    /// branch first. Only Nullable&lt;T&gt; is handled, giving HasValue ? (object)mapped(Value) :
    /// null; any other generic struct yields null.
    /// </summary>
    private static Expression ReturnGenericType(Expression expr, out Type mappedType)
    {
      Type type = expr.Type;
      Type gendef = type.GetGenericTypeDefinition();
      Expression checkExpr = null;

      mappedType = null;

      if (gendef == typeof(Nullable<>))
        {
          Expression vexpr = Expression.Property(expr, type.GetProperty("Value"));
          vexpr = ReturnType(vexpr, out mappedType);
          if (vexpr != null)
            {
              // Converted to Object even when the mapped value is a reference type, so it matches
              // the Object-typed null constant in the other branch.
              vexpr = Expression.Convert(vexpr, typeof(Object));
              Expression trueExpr = Expression.Constant(null, vexpr.Type);
              Expression testExpr =
                Expression.Property(expr, type.GetProperty("HasValue"));

              checkExpr = Expression.Condition(testExpr, vexpr, trueExpr);
            }
        }

      return checkExpr;
    }

    /// <summary>
    /// IntPtr and UIntPtr are first widened to 64-bit numbers. Boolean, Decimal and DateTime become
    /// invariant strings. The smaller integer types, Char and UInt64 become Int64, and Single
    /// becomes Double.
    /// </summary>
    private static Expression ReturnPrimitiveType(Expression expr, out Type mappedType)
    {
      Type type = expr.Type;
      TypeCode code;

      if (type == typeof(IntPtr))
        {
          expr = Expression.Call(expr, typeof(IntPtr).GetMethod("ToInt64"));
          code = TypeCode.Int64;
        }
      else if (type == typeof(UIntPtr))
        {
          expr = Expression.Call(expr, typeof(UIntPtr).GetMethod("ToUInt64"));
          code = TypeCode.UInt64;
        }
      else
        {
          code = Type.GetTypeCode(type);
        }

      switch (code)
        {
        case TypeCode.Boolean:
        case TypeCode.Decimal:
        case TypeCode.DateTime:
          // The jump reuses the shared tail, which records the expression's current type (here
          // string) as the mapped type.
          expr = ToStringExpr(expr, out mappedType);
          goto case TypeCode.Int64;
        case TypeCode.Char:
        case TypeCode.SByte:
        case TypeCode.Byte:
        case TypeCode.Int16:
        case TypeCode.UInt16:
        case TypeCode.Int32:
        case TypeCode.UInt32:
        case TypeCode.UInt64:
          // Expression.Convert is unchecked, so UInt64 18446744073709551615 comes out as -1.
          expr = Expression.Convert(expr, typeof(Int64));
          goto case TypeCode.Int64;
        case TypeCode.Single:
          expr = Expression.Convert(expr, typeof(Double));
          goto case TypeCode.Int64;
        case TypeCode.Int64:
        case TypeCode.Double:
        case TypeCode.String:
          mappedType = expr.Type;
          return expr;
        default:
          throw new InvalidOperationException(
            SR.Untranslated("assertion failed: Unhandled case"));
        }
    }

    /// <summary>
    /// Handles structs that are not primitive, enum or generic. It tries INullable first (for
    /// example SqlInt32), then IBinarySerializable, and otherwise falls back to the invariant
    /// ToString, so it never yields null.
    /// </summary>
    private static Expression ReturnValueType(Expression expr, out Type mappedType)
    {
      Expression checkExpr = null;

      mappedType = null;

      if (checkExpr == null)
        {
          checkExpr = ReturnINullable(expr, out mappedType);
        }

      if (checkExpr == null)
        {
          checkExpr = ReturnIBinarySerializable(expr, out mappedType);
        }

      if (checkExpr == null)
        {
          checkExpr = ToStringExpr(expr, out mappedType);
        }

      return checkExpr;
    }

    /// <summary>
    /// The order of the tests matters. Arrays are classes, so they must be tested before IsClass.
    /// Enums are value types, so they must be tested before IsPrimitive and IsValueType. Types that
    /// fit no branch yield null.
    /// </summary>
    private static Expression ReturnType(Expression expr, out Type mappedType)
    {
      Type type = expr.Type;

      mappedType = null;

      if (type.IsArray)
        {
          expr = ReturnArrayType(expr, out mappedType);
        }
      else if (type.IsClass || type.IsInterface)
        {
          expr = ReturnClassOrInterfaceType(expr, out mappedType);
        }
      else if (type.IsEnum)
        {
          expr = ReturnEnumType(expr, out mappedType);
        }
      else if (type.IsGenericType)
        {
          expr = ReturnGenericType(expr, out mappedType);
        }
      else if (type.IsPrimitive)
        {
          expr = ReturnPrimitiveType(expr, out mappedType);
        }
      else if (type.IsValueType)
        {
          expr = ReturnValueType(expr, out mappedType);
        }
      else
        {
          expr = null;
        }

      return expr;
    }

    /// <summary>
    /// Compiles (context, value) =&gt; (object)mapped(value). The context parameter is unused in
    /// the body but is required by the delegate signature. Returns null when T cannot be mapped.
    /// </summary>
    protected override ReturnValueConverter<T> CreateReturnValueConverter<T>()
    {
      ParameterExpression context =
        Expression.Parameter(typeof(SqlFunctionContext), "context");
      ParameterExpression value =
        Expression.Parameter(typeof(T), "value");
      Type mappedType;
      Expression expr = ReturnType(value, out mappedType);

      if (expr == null)
        {
          return null;
        }

      // The lambda returns Object, so a numeric result such as Int64 or Double must be boxed
      // explicitly.
      if (expr.Type.IsValueType)
        {
          expr = Expression.Convert(expr, typeof(Object));
        }

      Expression<Func<SqlFunctionContext, T, Object>> lambda =
        Expression.Lambda<Func<SqlFunctionContext, T, Object>>(expr, context, value);

      return new ReturnValueConverter<T>(lambda.Compile(), mappedType);
    }

    /// <summary>
    /// Looks for a string constructor first, then a static Parse(string, IFormatProvider) called
    /// with the invariant culture, then a static Parse(string). For example, Guid uses its string
    /// constructor, decimal and DateTime use the invariant Parse, and bool uses Parse(string).
    /// Returns null if none of these exists.
    /// </summary>
    private static Expression FromStringExpr(Expression expr, Type type)
    {
      ConstructorInfo cons =
        type.GetConstructor(new Type[] {typeof(string)});

      if (cons != null)
        {
          return Expression.New(cons, expr);
        }

      MethodInfo find = type.GetMethod(
        "Parse", new Type[] {typeof(string), typeof(IFormatProvider)});

      if (find != null && find.IsStatic)
        {
          return Expression.Call(find,
            expr,
            Expression.Constant(CultureInfo.InvariantCulture));
        }

      find = type.GetMethod("Parse", new Type[] {typeof(string)});

      if (find != null && find.IsStatic)
        {
          return Expression.Call(find, expr);
        }

      return null;
    }

    /// <summary>
    /// Requires INullable, a Value property and a constructor that takes the Value type. The
    /// underlying value is read recursively through ArgType. For a SQL NULL the parameterless new
    /// T() is used instead, which for the System.Data.SqlTypes structs is their null value.
    /// </summary>
    private static Expression ArgINullableType(Expression context, Expression pos, Type type)
    {
      Expression expr = null;

      if (typeof(INullable).IsAssignableFrom(type))
        {
          PropertyInfo prop = type.GetProperty("Value");

          if (prop != null)
            {
              ConstructorInfo cons = type.GetConstructor(
                new Type[] {prop.PropertyType});

              if (cons != null)
                {
                  Expression aexpr = ArgType(context, pos, prop.PropertyType);

                  if (aexpr != null)
                    {
                      MethodInfo bif_null =
                        typeof(SqlFunctionContext).GetMethod("IsNull");

                      // The IsNull test guards the typed read, so the native reader is never asked
                      // to convert a NULL argument.
                      Expression test = Expression.Call(context, bif_null, pos);
                      Expression trueExpr = Expression.New(type);
                      Expression falseExpr = Expression.New(cons, aexpr);

                      expr = Expression.Condition(test, trueExpr, falseExpr);
                    }
                }
            }
        }

      return expr;
    }

    /// <summary>
    /// Applies only when the type also has a parameterless constructor. The read is delegated to
    /// SqlTypesHelper.UDTArgument closed over the target type.
    /// </summary>
    private static Expression ArgIBinarySerializable(Expression context, Expression pos, Type type)
    {
      Expression expr = null;

      if (typeof(IBinarySerializable).IsAssignableFrom(type)
          && type.GetConstructor(Type.EmptyTypes) != null)
        {
          MethodInfo bif = typeof(SqlTypesHelper).GetMethod("UDTArgument");
          bif = bif.MakeGenericMethod(type);

          expr = Expression.Call(bif, context, pos);
        }

      return expr;
    }

    /// <summary>
    /// byte[] is read with BytesArgument, and char[] with StringArgument().ToCharArray(). A NULL
    /// argument gives a null array, and the value call sits in the false branch, so it runs only
    /// for non-NULL arguments. Other array types yield null.
    /// </summary>
    private static Expression ArgArrayType(Expression context, Expression pos, Type type)
    {
      Expression expr = null;

      if (type == typeof(byte[]))
        {
          MethodInfo bif =
            typeof(SqlFunctionContext).GetMethod("BytesArgument");
          MethodInfo bif_null =
            typeof(SqlFunctionContext).GetMethod("IsNull");
          Expression value = Expression.Call(context, bif, pos);

          Expression trueExpr = Expression.Constant(null, value.Type);
          Expression test = Expression.Call(context, bif_null, pos);

          expr = Expression.Condition(test, trueExpr, value);
        }
      else if (type == typeof(char[]))
        {
          MethodInfo bif =
            typeof(SqlFunctionContext).GetMethod("StringArgument");
          MethodInfo bif_null =
            typeof(SqlFunctionContext).GetMethod("IsNull");

          Expression trueExpr = Expression.Constant(null, type);

          Expression strexpr = Expression.Call(context, bif, pos);
          MethodInfo toarray =
            typeof(string).GetMethod("ToCharArray", Type.EmptyTypes);
          Expression falseExpr = Expression.Call(strexpr, toarray);

          Expression test = Expression.Call(context, bif_null, pos);

          expr = Expression.Condition(test, trueExpr, falseExpr);
        }

      return expr;
    }

    private static Expression ArgClassType(Expression context, Expression pos, Type type)
    {
      Expression expr = null;

      // An Object parameter is also read as a string, so it always receives a string or null.
      if (type == typeof(string) || type == typeof(Object))
        {
          MethodInfo bif =
            typeof(SqlFunctionContext).GetMethod("StringArgument");
          MethodInfo bif_null =
            typeof(SqlFunctionContext).GetMethod("IsNull");

          Expression value = Expression.Call(context, bif, pos);
          Expression trueExpr = Expression.Constant(null, value.Type);
          Expression test = Expression.Call(context, bif_null, pos);

          expr = Expression.Condition(test, trueExpr, value);
        }

      if (expr == null)
        {
          expr = ArgINullableType(context, pos, type);
        }

      if (expr == null)
        {
          expr = ArgIBinarySerializable(context, pos, type);
        }

      // As a last resort the argument is read as a string and passed through FromStringExpr,
      // guarded by IsNull. The result is null when the type has neither a string constructor nor a
      // Parse method.
      if (expr == null)
        {
          MethodInfo bif =
            typeof(SqlFunctionContext).GetMethod("StringArgument");
          expr = Expression.Call(context, bif, pos);
          expr = FromStringExpr(expr, type);

          if (expr != null)
            {
              MethodInfo bif_null =
                typeof(SqlFunctionContext).GetMethod("IsNull");
              Expression trueExpr = Expression.Constant(null, type);
              Expression test = Expression.Call(context, bif_null, pos);

              expr = Expression.Condition(test, trueExpr, expr);
            }
        }

      return expr;
    }

    /// <summary>
    /// Reads the argument as long and converts it to the enum, so 2L becomes the member whose
    /// underlying value is 2.
    /// </summary>
    private static Expression ArgEnumType(Expression context, Expression pos, Type type)
    {
      Expression expr = ArgPrimitiveType(context, pos, typeof(long));

      expr = Expression.Convert(expr, type);

      return expr;
    }

    /// <summary>
    /// Nullable&lt;T&gt; is built as IsNull ? new Nullable&lt;T&gt;() (no value) : new
    /// Nullable&lt;T&gt;(arg). It yields null when T itself cannot be read.
    /// </summary>
    private static Expression ArgGenericType(Expression context, Expression pos, Type type)
    {
      Type gendef = type.GetGenericTypeDefinition();
      Type[] argtypes = type.GetGenericArguments();
      Expression expr = null;

      if (gendef == typeof(Nullable<>))
        {
          Expression aexpr = ArgType(context, pos, argtypes[0]);
          if (aexpr != null)
            {
              MethodInfo bif_null =
                typeof(SqlFunctionContext).GetMethod("IsNull");
              Expression test = Expression.Call(context, bif_null, pos);
              ConstructorInfo cons = type.GetConstructor(
                new Type[] {argtypes[0]});
              Expression trueExpr = Expression.New(type);
              Expression falseExpr = Expression.New(cons, aexpr);

              expr = Expression.Condition(test, trueExpr, falseExpr);
            }
        }

      return expr;
    }

    /// <summary>
    /// Boolean and DateTime are parsed from the string form, integer-like types come from
    /// LongArgument, and Single and Double come from DoubleArgument. IntPtr and UIntPtr are built
    /// from a 64-bit read. Any other type code yields null.
    /// </summary>
    private static Expression ArgPrimitiveType(Expression context, Expression pos, Type type)
    {
      Expression expr = null;
      MethodInfo bif;
      ConstructorInfo cons;
      TypeCode code = Type.GetTypeCode(type);

      switch (code)
        {
        case TypeCode.Boolean:
        case TypeCode.DateTime:
          bif = typeof(SqlFunctionContext).GetMethod("StringArgument");
          expr = Expression.Call(context, bif, pos);
          expr = FromStringExpr(expr, type);
          break;
        case TypeCode.Char:
        case TypeCode.SByte:
        case TypeCode.Byte:
        case TypeCode.Int16:
        case TypeCode.UInt16:
        case TypeCode.Int32:
        case TypeCode.UInt32:
        case TypeCode.Int64:
        case TypeCode.UInt64:
          bif = typeof(SqlFunctionContext).GetMethod("LongArgument");
          expr = Expression.Call(context, bif, pos);
          if (expr.Type != type)
            {
              // Unchecked narrowing, so a long 300 read into a byte parameter becomes 44.
              expr = Expression.Convert(expr, type);
            }
          break;
        case TypeCode.Single:
        case TypeCode.Double:
          bif = typeof(SqlFunctionContext).GetMethod("DoubleArgument");
          expr = Expression.Call(context, bif, pos);
          if (expr.Type != type)
            {
              expr = Expression.Convert(expr, type);
            }
          break;
        default:
          if (type == typeof(IntPtr))
            {
              // ArgType for long resolves to a plain LongArgument call, which then feeds the
              // IntPtr(long) constructor.
              expr = ArgType(context, pos, typeof(long));
              cons = typeof(IntPtr).GetConstructor(new Type[] {typeof(long)});
              expr = Expression.New(cons, expr);
            }
          else if (type == typeof(UIntPtr))
            {
              expr = ArgType(context, pos, typeof(ulong));
              cons = typeof(UIntPtr).GetConstructor(new Type[] {typeof(ulong)});
              expr = Expression.New(cons, expr);
            }
          break;
        }

      return expr;
    }

    /// <summary>
    /// Covers structs such as decimal or Guid. It tries INullable, then IBinarySerializable, then
    /// parsing the string form through FromStringExpr.
    /// </summary>
    private static Expression ArgValueType(Expression context, Expression pos, Type type)
    {
      Expression expr = null;

      if (expr == null)
        {
          expr = ArgINullableType(context, pos, type);
        }

      if (expr == null)
        {
          expr = ArgIBinarySerializable(context, pos, type);
        }

      if (expr == null)
        {
          MethodInfo bif =
            typeof(SqlFunctionContext).GetMethod("StringArgument");
          expr = Expression.Call(context, bif, pos);
          expr = FromStringExpr(expr, type);
        }

      return expr;
    }

    /// <summary>
    /// Interfaces do not count as classes here. A non-generic interface matches no branch, and a
    /// generic one reaches ArgGenericType, which accepts only Nullable&lt;&gt;, so both yield null.
    /// </summary>
    private static Expression ArgType(Expression context, Expression pos, Type type)
    {
      Expression expr;

      if (type.IsArray)
        {
          expr = ArgArrayType(context, pos, type);
        }
      else if (type.IsClass)
        {
          expr = ArgClassType(context, pos, type);
        }
      else if (type.IsEnum)
        {
          expr = ArgEnumType(context, pos, type);
        }
      else if (type.IsGenericType)
        {
          expr = ArgGenericType(context, pos, type);
        }
      else if (type.IsPrimitive)
        {
          expr = ArgPrimitiveType(context, pos, type);
        }
      else if (type.IsValueType)
        {
          expr = ArgValueType(context, pos, type);
        }
      else
        {
          expr = null;
        }

      return expr;
    }

    /// <summary>
    /// Compiles (context, pos) =&gt; typed argument, or returns null when T cannot be read.
    /// </summary>
    protected override Func<SqlFunctionContext, int, T> CreateArgumentConverter<T>()
    {
      ParameterExpression context =
        Expression.Parameter(typeof(SqlFunctionContext), "context");
      ParameterExpression pos =
        Expression.Parameter(typeof(Int32), "pos");
      Expression expr = ArgType(context, pos, typeof(T));

      if (expr == null)
        {
          return null;
        }

      Expression<Func<SqlFunctionContext, int, T>> lambda =
        Expression.Lambda<Func<SqlFunctionContext, int, T>>(expr, context, pos);

      return lambda.Compile();
    }
  }
}
