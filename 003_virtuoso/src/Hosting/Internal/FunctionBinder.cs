/*
 * Keeps a table of named functions that each take a context and return one value, and exposes them
 * by name both through direct calls and through C# dynamic dispatch. Typed delegates with up to
 * four arguments go through the FunctionMapper, which wraps them into the uniform
 * context-to-result shape, and AddMappedFunction stores each wrapper under its name. Invoke looks
 * a name up and runs it on a given context. CreateDynamicInstance hands the same dictionary to a
 * dynamic object, so functions added later are visible there too, and a dynamic member call builds
 * a new context from the call's name and arguments before running the stored function.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Permissions;

namespace Virtuoso.Hosting.Internal
{
    internal class FunctionBinder<TContext, TReturn>
    {
        /// <summary>
        /// Name-keyed table of wrapped functions; names are compared case-sensitively by the
        /// default string comparer and must be unique, since Dictionary.Add rejects a repeated
        /// name.
        /// </summary>
        private Dictionary<string, Func<TContext, TReturn>> _dict;
        private FunctionMapper<TContext, TReturn> _mapper;

        public FunctionBinder(FunctionMapper<TContext, TReturn> typeMapper)
        {
            _mapper = typeMapper;
            _dict = new Dictionary<string, Func<TContext, TReturn>>();
        }

        /// <summary>
        /// Virtual so a subclass can act on each registration; mappedType is not used here and is
        /// only passed on for such overrides. A name already present makes Dictionary.Add throw
        /// ArgumentException, so each name can be registered once until Clear.
        /// </summary>
        protected virtual void AddMappedFunction(string name, Func<TContext, TReturn> action, Type mappedType)
        {
            if (name == null)
                throw new ArgumentNullException("name");
            if (name.Length == 0)
                throw new ArgumentException(SR.Untranslated("invalid function name"));
            if (action == null)
                throw new ArgumentNullException("action");
            _dict.Add(name, action);
        }

        /// <summary>
        /// For a function that reads its result straight from the context instead of from converted
        /// arguments; the mapper supplies both the wrapper and the mapped return type.
        /// </summary>
        public void AddContextFunction<T>(string name, Func<TContext, T> action)
        {
            Type type;
            var mapped = _mapper.MapContextFunction<T>(name, action, out type);
            AddMappedFunction(name, mapped, type);
        }

        /// <summary>
        /// The Action overloads pass a null mapped type because the wrapped call returns
        /// default(TReturn) rather than a converted result.
        /// </summary>
        public void Add(string name, Action action)
        {
            AddMappedFunction(name, _mapper.Map(name, action), null);
        }

        public void Add<T1>(string name, Action<T1> action)
        {
            AddMappedFunction(name, _mapper.Map(name, action), null);
        }

        public void Add<T1, T2>(string name, Action<T1,T2> action)
        {
            AddMappedFunction(name, _mapper.Map(name, action), null);
        }

        public void Add<T1, T2, T3>(string name, Action<T1, T2, T3> action)
        {
            AddMappedFunction(name, _mapper.Map(name, action), null);
        }

        public void Add<T1, T2, T3, T4>(string name, Action<T1, T2, T3, T4> action)
        {
            AddMappedFunction(name, _mapper.Map(name, action), null);
        }

        /// <summary>
        /// The Func overloads forward the mapper's mapped return type, which is null when no return
        /// converter exists for TRes.
        /// </summary>
        public void Add<TRes>(string name, Func<TRes> action)
        {
            Type type;
            var mapped = _mapper.Map(name, action, out type);
            AddMappedFunction(name, mapped, type);
        }

        public void Add<T1,TRes>(string name, Func<T1, TRes> action)
        {
            Type type;
            var mapped = _mapper.Map(name, action, out type);
            AddMappedFunction(name, mapped, type);
        }
        
        public void Add<T1,T2,TRes>(string name, Func<T1,T2,TRes> action)
        {
            Type type;
            var mapped = _mapper.Map(name, action, out type);
            AddMappedFunction(name, mapped, type);
        }

        public void Add<T1,T2,T3,TRes>(string name, Func<T1, T2, T3, TRes> action)
        {
            Type type;
            var mapped = _mapper.Map(name, action, out type);
            AddMappedFunction(name, mapped, type);
        }

        public void Add<T1,T2,T3,T4,TRes>(string name, Func<T1, T2, T3, T4, TRes> action)
        {
            Type type;
            var mapped = _mapper.Map(name, action, out type);
            AddMappedFunction(name, mapped, type);
        }

        public object CreateDynamicInstance()
        {
            return CreateDynamicInstance(typeof(TContext));
        }

        /// <summary>
        /// The returned object shares _dict by reference, so later additions or a Clear affect it.
        /// contextType needs a constructor taking (string, object[]), because each dynamic call
        /// builds its context through it.
        /// </summary>
        public object CreateDynamicInstance(Type contextType)
        {
            return new FunctionBinderDynObject<TContext, TReturn>(_dict, contextType);
        }

        /// <summary>
        /// The wrapper itself converts arguments out of the context and converts the result; an
        /// unknown name throws KeyNotFoundException.
        /// </summary>
        public TReturn Invoke(string name, TContext context)
        {
            if (name == null)
                throw new ArgumentNullException("name");
            if (context == null)
                throw new ArgumentNullException("context");
            if (!_dict.ContainsKey(name))
                throw new KeyNotFoundException();
            return _dict[name](context);
        }

        /// <summary>
        /// Protected so only a subclass can reset the table, as SqlFunctionBinder does when it is
        /// disposed.
        /// </summary>
        protected void Clear()
        {
            _dict.Clear();
        }
    }

    /// <summary>
    /// Allows a FunctionBinder to be used in a dynamic context
    /// </summary>
    internal sealed class FunctionBinderDynObject<TContext, TReturn> : IDynamicMetaObjectProvider
    {
        /// <summary>
        /// The same dictionary instance as the creating binder's, not a copy.
        /// </summary>
        private IDictionary<string, Func<TContext, TReturn>> _dict;
        private Type _contextType;

        public FunctionBinderDynObject(IDictionary<string, Func<TContext, TReturn>> dict, Type contextType)
        {
            _dict = dict;
            _contextType = contextType;
        }

        /// <summary>
        /// Each binding request gets a fresh meta object carrying this instance as its Value, which
        /// BindInvokeMember casts back.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough]
        DynamicMetaObject IDynamicMetaObjectProvider.GetMetaObject(Expression parameter)
        {
            return new FunctionBinderDynMetaObject(this, parameter);
        }

        private sealed class FunctionBinderDynMetaObject : DynamicMetaObject
        {
            [System.Diagnostics.DebuggerStepThrough]
            public FunctionBinderDynMetaObject(FunctionBinderDynObject<TContext,TReturn> instance,
                Expression expr)
                : base(expr, BindingRestrictions.Empty, instance)
            { }

            [System.Diagnostics.DebuggerStepThrough]
            public override DynamicMetaObject BindInvokeMember(InvokeMemberBinder binder, DynamicMetaObject[] args)
            {
                var instance = (FunctionBinderDynObject<TContext, TReturn>)Value;

                // Names not in the table defer to the base binding, which hands the call to the
                // call-site binder's own fallback.
                if (!instance._dict.ContainsKey(binder.Name))
                    return base.BindInvokeMember(binder, args);

                Func<TContext, TReturn> function = instance._dict[binder.Name];

                // must create a TContext instance using reflection
                ConstructorInfo ctor = instance._contextType.GetConstructor(new Type[] { typeof(string), typeof(object[]) });
                // If contextType lacks a (string, object[]) constructor, ctor is null and
                // Expression.New throws when the member is bound.
                Expression expr;
                List<Expression> exprs = new List<Expression>();
                // Each argument is converted to object so values of any static type fit the array;
                // for example obj.f(1, "a") builds new Ctx("f", new object[] { 1, "a" }) and
                // passes it to the stored function.
                for (int i = 0; i < args.Length; ++i)
                    exprs.Add(Expression.Convert(args[i].Expression, typeof(object)));
                expr = Expression.NewArrayInit(typeof(object), exprs);
                expr = Expression.New(ctor, Expression.Constant(binder.Name), expr);
                
                // The function is embedded as a constant at bind time, so the rule calls that
                // delegate directly, without looking the name up again.
                expr = Expression.Invoke(Expression.Constant(function), expr);
                // An instance restriction limits reuse of the cached rule to this exact object;
                // any other instance, even one sharing the table, is bound again.
                BindingRestrictions restrictions = BindingRestrictions.GetInstanceRestriction(Expression, instance);
                return new DynamicMetaObject(expr, restrictions);
            }
        }
    }
}
