/*
 * Registers functions for SQL use: each one goes into the inherited name table and, once native
 * methods have been supplied, is also registered natively as a SqlFunctionRegistration that is
 * kept for later disposal. Dispose and the finalizer both dispose every such registration and then
 * empty the table.
 */
using System;
using System.Collections.Generic;
using System.Security.Permissions;

namespace Virtuoso.Hosting.Internal
{
    internal sealed class SqlFunctionBinder : FunctionBinder<SqlFunctionContext, object>, IDisposable
    {
        private List<SqlFunctionRegistration> _bifs;
        private INativeMethods _methods;

        public SqlFunctionBinder()
            : base(new SqlFunctionMapper())
        {
            _bifs = new List<SqlFunctionRegistration>();
        }

        ~SqlFunctionBinder()
        {
            Disposer();
        }

        public void Dispose()
        {
            Disposer();
            GC.SuppressFinalize(this);
        }

        [System.Security.SecuritySafeCritical]
        private void Disposer()
        {
            foreach (SqlFunctionRegistration bif in _bifs)
            {
                bif.Dispose();
            }
            _bifs.Clear();
            Clear();
        }

        [System.Security.SecurityCritical]
        internal void Startup(INativeMethods methods)
        {
            _methods = methods;
        }

        [System.Security.SecuritySafeCritical]
        private void AddBif(string name, Func<SqlFunctionContext, object> function, Type type)
        {
            // Functions added before Startup are kept only in the table and are not registered
            // natively afterwards.
            if (_methods != null)
                _bifs.Add(SqlFunctionRegistration.Create(_methods, name, function, type));
        }

        protected override void AddMappedFunction(string name, Func<SqlFunctionContext,object> function, Type mappedType)
        {
            // The base call runs first, so an empty, null or duplicate name throws before any
            // native registration is made.
            base.AddMappedFunction(name, function, mappedType);
            AddBif(name, function, mappedType);
        }
    }
}
