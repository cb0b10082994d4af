/*
 * Binds a managed handler to a native SQL built-in function name and unbinds it on disposal.
 * Create copies the name to unmanaged ANSI memory and passes Bif_define a Cdecl function pointer
 * for a delegate wrapping Execute. On each native call, Execute wraps the query state and argument
 * pointers in a nested context whose reads go through INativeMethods, runs the handler, and boxes
 * the result. Dispose or the finalizer redefines the name with a zero pointer and frees the name
 * memory.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;

namespace Virtuoso.Hosting.Internal
{
  internal sealed class SqlFunctionRegistration : IDisposable
  {
    private INativeMethods _methods;
    private string _name;
    /// <summary>
    /// Unmanaged copy of the name, passed on every native call. IntPtr.Zero marks it as freed.
    /// </summary>
    private IntPtr _c_name;
    private Func<SqlFunctionContext, Object> _handler;
    /// <summary>
    /// Held in a field so the delegate behind the native function pointer stays reachable while
    /// native code can still call it.
    /// </summary>
    private SqlFunctionWrapper _wrapper;
    /// <summary>
    /// Set only after Bif_define succeeds, so Disposer unbinds only a name that was actually bound.
    /// </summary>
    private bool _bound;

    [SecurityCritical]
    private SqlFunctionRegistration(
      INativeMethods methods, string name, Func<SqlFunctionContext, Object> handler)
    {
      _methods = methods;
      _name = name;
      _c_name = Marshal.StringToHGlobalAnsi(name);
      _handler = handler;
      _wrapper = new SqlFunctionWrapper(this.Execute);
    }

    ~SqlFunctionRegistration()
    {
      Disposer();
    }

    public void Dispose()
    {
      Disposer();
      GC.SuppressFinalize(this);
    }

    [SecuritySafeCritical]
    private void Disposer()
    {
      // The zero check makes Disposer safe to run twice, whether from Dispose followed by the
      // finalizer or from the failure path in Create.
      if (_c_name != IntPtr.Zero)
        {
          if (_bound)
            {
              // The unbinding call needs the name pointer, so it must run before the name is
              // freed.
              _methods.Bif_define(_c_name, IntPtr.Zero, null);
              _bound = false;
            }

          Marshal.FreeHGlobal(_c_name);
          _c_name = IntPtr.Zero;
        }

      _wrapper = null;
      _handler = null;
    }

    [SecurityCritical]
    private IntPtr Execute(IntPtr qst, IntPtr err, IntPtr args)
    {
      try
        {
          Object result =
            _handler(new SqlFunctionNativeContext(this, qst, args));

          var str = result as string;

          if (str != null)
            {
              return _methods.Box_string(str);
            }

          if (result is long)
            {
              return _methods.Box_num((long)result);
            }

          if (result is double)
            {
              return _methods.Box_double((double)result);
            }

          var bytes = result as byte[];

          if (bytes != null)
            {
              return _methods.Box_binary(bytes);
            }
        }
      catch (Exception e)
        {
          // The exception is reported as SQLSTATE 42000 with its type, the function name and its
          // message, and control then continues to the DB null return.
          _methods.Sqlr_new_error("42000",
            SR.Untranslated("IL001: {0} in {1}: {2}",
                            e.GetType().ToString(), _name, e.Message));
        }

      return _methods.Box_db_null();
    }

    [SecurityCritical]
    public static SqlFunctionRegistration Create(INativeMethods methods, string name,
                                                 Func<SqlFunctionContext, Object> handler)
    {
      return Create(methods, name, handler, null);
    }

    [SecurityCritical]
    public static SqlFunctionRegistration Create(INativeMethods methods, string name,
                                                 Func<SqlFunctionContext, Object> handler, Type type)
    {
      var registration = new SqlFunctionRegistration(methods, name, handler);

      try
        {
          // Asserts member-access reflection permission before the native bind and the
          // function-pointer creation.
          new ReflectionPermission(ReflectionPermissionFlag.MemberAccess).Assert();

          registration._methods.Bif_define(
            registration._c_name,
            Marshal.GetFunctionPointerForDelegate(registration._wrapper),
            type);

          registration._bound = true;
        }
      catch
        {
          // Because _bound is still false at this point, disposal only frees the name, and the
          // original exception is rethrown.
          registration.Dispose();
          throw;
        }

      return registration;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr SqlFunctionWrapper(IntPtr qst, IntPtr err, IntPtr args);

    /// <summary>
    /// Each read passes the native query state, the argument block and the function name on to
    /// INativeMethods.
    /// </summary>
    private sealed class SqlFunctionNativeContext : SqlFunctionContext
    {
      private SqlFunctionRegistration _reg;
      private IntPtr _qst;
      private IntPtr _args;

      public SqlFunctionNativeContext(SqlFunctionRegistration reg, IntPtr qst, IntPtr args)
      {
        _reg = reg;
        _qst = qst;
        _args = args;
      }

      public override string Name
      {
        [SecuritySafeCritical]
        get { return _reg._name; }
      }

      public override int ArgumentCount
      {
        [SecuritySafeCritical]
        get { return _reg._methods.Box_elements(_args); }
      }

      [SecuritySafeCritical]
      public override bool IsNull(int argumentIndex)
      {
        return _reg._methods.Bif_is_null_arg(
          _qst, _args, argumentIndex, _reg._c_name);
      }

      [SecuritySafeCritical]
      public override long LongArgument(int argumentIndex)
      {
        return _reg._methods.Bif_long_arg(
          _qst, _args, argumentIndex, _reg._c_name);
      }

      [SecuritySafeCritical]
      public override double DoubleArgument(int argumentIndex)
      {
        return _reg._methods.Bif_double_arg(
          _qst, _args, argumentIndex, _reg._c_name);
      }

      [SecuritySafeCritical]
      public override string StringArgument(int argumentIndex)
      {
        return _reg._methods.Bif_string_arg(
          _qst, _args, argumentIndex, _reg._c_name);
      }

      [SecuritySafeCritical]
      public override byte[] BytesArgument(int argumentIndex)
      {
        return _reg._methods.Bif_binary_arg(
          _qst, _args, argumentIndex, _reg._c_name);
      }

      [SecuritySafeCritical]
      public override void CheckDba()
      {
        _reg._methods.Bif_check_dba(_qst, _reg._c_name);
      }
    }
  }
}
