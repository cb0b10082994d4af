/*
 * Turns typed delegates with up to four arguments into a uniform function from a context to a
 * TReturn. Each wrapper pulls its arguments out of the context by zero-based position through
 * argument converters and passes a returned value through a return converter, both made by a
 * subclass through the two abstract factory methods. Converters are cached per type behind one
 * lock; when a factory returns null, a stub that throws NotSupportedException is used instead, so
 * registration still succeeds and the failure comes on the first call. Wrappers of delegates
 * without a result return default(TReturn).
 */
using System;
using System.Collections.Generic;

namespace Virtuoso.Hosting.Internal
{
    internal abstract class FunctionMapper<TContext,TReturn>
    {
        /// <summary>
        /// Pairs a function that turns a context and a raw result into TReturn with the type that
        /// result maps to; MappedType is null for the unsupported-type stub.
        /// </summary>
        protected class ReturnValueConverter<T>
        {
            Func<TContext, T, TReturn> _func;
            Type _mappedType;

            public ReturnValueConverter(Func<TContext,T,TReturn> func, Type mappedReturnType )
            {
                _func = func;
                _mappedType = mappedReturnType;
            }

            public Func<TContext,T,TReturn> Func
            {
                get { return _func; }
            }

            public Type MappedType
            {
                get { return _mappedType; }
            }
        }

        /// <summary>
        /// Subclass hook: returns a function that reads the argument at a zero-based position from
        /// the context, or null when T is unsupported.
        /// </summary>
        protected abstract Func<TContext, int, T> CreateArgumentConverter<T>();

        /// <summary>
        /// Subclass hook: returns the converter for results of type T, or null when T is
        /// unsupported.
        /// </summary>
        protected abstract ReturnValueConverter<T> CreateReturnValueConverter<T>();

        /// <summary>
        /// The name only feeds the error message, so the cache is keyed by type alone and a
        /// converter made while mapping one function serves every later function using T.
        /// </summary>
        protected Func<TContext, int, T> GetArgumentConverter<T>(string name)
        {
            lock (_lock)
            {
                if (_argConverters.ContainsKey(typeof(T)))
                    return (Func<TContext, int, T>)_argConverters[typeof(T)];

                var converter = CreateArgumentConverter<T>();
                if (converter != null)
                {
                    _argConverters.Add(typeof(T), converter);
                    return converter;
                }

                // The throwing stub is not cached, so each later request for T asks the factory
                // again. The message counts from one: a converter called with position 0 reports
                // argument 1.
                return (c, pos) => { throw new NotSupportedException(SR.Untranslated("{0} is not a supported type for argument {1} in function {2}.", typeof(T), pos + 1, name)); };
            }
        }

        /// <summary>
        /// Same caching scheme as GetArgumentConverter; entries are stored as object because
        /// ReturnValueConverter&lt;T&gt; is a different type for each T and is cast back here.
        /// </summary>
        protected ReturnValueConverter<T> GetReturnValueConverter<T>( string name )
        {
            lock (_lock)
            {
                if (_retConverters.ContainsKey(typeof(T)))
                    return (ReturnValueConverter<T>)_retConverters[typeof(T)];

                var converter = CreateReturnValueConverter<T>();
                if (converter != null)
                {
                    _retConverters.Add(typeof(T), converter);
                    return converter;
                }

                Func<TContext, T, TReturn> func = (context, value) => { throw new NotSupportedException(SR.Untranslated("{0} is not a supported return type for function {1}.", typeof(T), name)); };
                // The null mapped type is how Map's out parameter tells the caller at registration
                // time that T has no mapping.
                return new ReturnValueConverter<T>(func, null);
            }    
        }

        /// <summary>
        /// Run first in every Map, so bad input fails before any converter is requested or cached.
        /// </summary>
        private static void CheckArguments(string name, Delegate action)
        {
            if (name == null)
                throw new ArgumentNullException("name");
            if (name.Length == 0)
                throw new ArgumentException(SR.Untranslated("invalid function name"));
            if (action == null)
                throw new ArgumentNullException("action");
        }

        /// <summary>
        /// Each value is a Func&lt;TContext, int, T&gt; for its key T; keeping key and value in
        /// step is what lets the cast in GetArgumentConverter hold.
        /// </summary>
        private Dictionary<Type, Delegate> _argConverters = new Dictionary<Type, Delegate>();
        private Dictionary<Type, object> _retConverters = new Dictionary<Type, object>();
        /// <summary>
        /// One lock guards both caches, so concurrent mappings do not write to a Dictionary at the
        /// same time.
        /// </summary>
        private object _lock = new object();

        /// <summary>
        /// Map a context to a return value
        /// </summary>
        public Func<TContext, TReturn> MapContextFunction<TRes>(string name, Func<TContext, TRes> action, out Type mappedType)
        {
            // The action reads the context itself, so no argument converters are fetched; only its
            // result is converted, with the same context passed to the return converter.
            CheckArguments(name, action);
            var ret = GetReturnValueConverter<TRes>(name);
            mappedType = ret.MappedType;
            return context =>
                {
                    return ret.Func(context, action(context));
                };
        }

        /// <summary>
        /// Map a function that takes no parameters does not return a value
        /// </summary>
        public Func<TContext, TReturn> Map(string name, Action action)
        {
            CheckArguments(name, action);
            // No converters are needed: the context is ignored and the call yields
            // default(TReturn), for example null when TReturn is object.
            return context =>
                {
                    action();
                    return default(TReturn);
                };
        }

        /// <summary>
        /// Map a function that takes one parameters and does not return a value
        /// </summary>
        public Func<TContext, TReturn> Map<T1>(string name, Action<T1> action)
        {
            CheckArguments(name, action);
            // Converters are resolved once here and captured, so each later call only runs them;
            // position 0 is the first argument.
            var a0 = GetArgumentConverter<T1>(name);
            return context =>
                {
                    action(a0(context,0));
                    return default(TReturn);
                };
        }

        /// <summary>
        /// Map a function that takes two parameters and does not return a value
        /// </summary>
        public Func<TContext, TReturn> Map<T1, T2>(string name, Action<T1, T2> action)
        {
            CheckArguments(name, action);
            var a0 = GetArgumentConverter<T1>(name);
            var a1 = GetArgumentConverter<T2>(name);
            return context =>
                {
                    // Arguments are converted left to right, a0 before a1, so a converter that
                    // throws stops the call before action runs.
                    action(a0(context,0), a1(context,1));
                    return default(TReturn);
                };
        }

        /// <summary>
        /// Map a function that takes three parameters and does not return a value
        /// </summary>
        public Func<TContext, TReturn> Map<T1, T2, T3>(string name, Action<T1, T2, T3> action)
        {
            CheckArguments(name, action);
            var a0 = GetArgumentConverter<T1>(name);
            var a1 = GetArgumentConverter<T2>(name);
            var a2 = GetArgumentConverter<T3>(name);
            return context =>
                {
                    action(a0(context,0), a1(context,1), a2(context,2));
                    return default(TReturn);
                };
        }

        /// <summary>
        /// Map a function that takes four parameters and does not return a value
        /// </summary>
        public Func<TContext, TReturn> Map<T1, T2, T3, T4>(string name, Action<T1, T2, T3, T4> action)
        {
            CheckArguments(name, action);
            var a0 = GetArgumentConverter<T1>(name);
            var a1 = GetArgumentConverter<T2>(name);
            var a2 = GetArgumentConverter<T3>(name);
            var a3 = GetArgumentConverter<T4>(name);
            return context =>
                {
                    action(a0(context,0), a1(context,1), a2(context,2), a3(context,3));
                    return default(TReturn);
                };
        }

        /// <summary>
        /// Map a function that returns a value and has no parameters
        /// </summary>
        public Func<TContext, TReturn> Map<TRes>(string name, Func<TRes> action, out Type mappedType)
        {
            CheckArguments(name, action);
            // mappedType is known when Map returns, even though an unsupported TRes only throws
            // later, when the wrapper is called.
            var ret = GetReturnValueConverter<TRes>(name);
            mappedType = ret.MappedType;
            return context =>
                {
                    return ret.Func(context, action());
                };
        }

        /// <summary>
        /// Map a function that returns a value and has one parameter
        /// </summary>
        public Func<TContext, TReturn> Map<T1, TRes>(string name, Func<T1, TRes> action, out Type mappedType)
        {
            CheckArguments(name, action);
            var a0 = GetArgumentConverter<T1>(name);
            var ret = GetReturnValueConverter<TRes>(name);
            mappedType = ret.MappedType;
            return context =>
                {
                    // The return converter gets the same context the argument converters read
                    // from, together with the action's raw result.
                    return ret.Func(context, action(a0(context,0)));
                };
        }

        /// <summary>
        /// Map a function that returns a value and has two parameters
        /// </summary>
        public Func<TContext, TReturn> Map<T1, T2, TRes>(string name, Func<T1, T2, TRes> action, out Type mappedType)
        {
            CheckArguments(name, action);
            var a0 = GetArgumentConverter<T1>(name);
            var a1 = GetArgumentConverter<T2>(name);
            var ret = GetReturnValueConverter<TRes>(name);
            mappedType = ret.MappedType;
            return context =>
                {
                    return ret.Func(context, action(a0(context,0), a1(context,1)));
                };
        }

        /// <summary>
        /// Map a function that returns a value and has three parameters
        /// </summary>
        public Func<TContext, TReturn> Map<T1, T2, T3, TRes>(string name, Func<T1, T2, T3, TRes> action, out Type mappedType)
        {
            CheckArguments(name, action);
            var a0 = GetArgumentConverter<T1>(name);
            var a1 = GetArgumentConverter<T2>(name);
            var a2 = GetArgumentConverter<T3>(name);
            var ret = GetReturnValueConverter<TRes>(name);
            mappedType = ret.MappedType;
            return context =>
                {
                    return ret.Func(context, action(a0(context,0), a1(context,1), a2(context,2)));
                };
        }

        /// <summary>
        /// Map a function that returns a value and has four parameters
        /// </summary>
        public Func<TContext, TReturn> Map<T1, T2, T3, T4, TRes>(string name, Func<T1, T2, T3, T4, TRes> action, out Type mappedType)
        {
            // Four parameters is the highest arity handled; a delegate with more matches no
            // overload.
            CheckArguments(name, action);
            var a0 = GetArgumentConverter<T1>(name);
            var a1 = GetArgumentConverter<T2>(name);
            var a2 = GetArgumentConverter<T3>(name);
            var a3 = GetArgumentConverter<T4>(name);
            var ret = GetReturnValueConverter<TRes>(name);
            mappedType = ret.MappedType;
            return context =>
                {
                    return ret.Func(context, action(a0(context,0), a1(context,1), a2(context,2), a3(context,3)));
                };
        }

    }
}
