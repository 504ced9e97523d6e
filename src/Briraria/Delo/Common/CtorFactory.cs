using System;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Collections.Concurrent;
namespace Briraria.Delo.Common
{
    /// <summary>
    /// Класс, для создания сущностей и пар динамически.
    /// Ну и создания любых объектов с использованием лямбда конструкторов для лучшей производительности.
    /// </summary>
    public class CtorFactory
    {
        /// <summary>
        /// Plain dictionaries: registration must finish before Create runs on several threads.
        /// </summary>
        private static Dictionary<Type, Func<long, object>> longArgCtors = new Dictionary<Type, Func<long, object>>();
        private static Dictionary<Type, Func<string, object>> strArgCtors = new Dictionary<Type, Func<string, object>>();
        private static Dictionary<Type, Func<object>> noArgCtors = new Dictionary<Type, Func<object>>();

        /// <summary>
        /// Add throws when a type is registered twice.
        /// </summary>
        public static void RegCtorOnStartup(Type type)
        {
            var ctor = type.GetConstructor(new Type[] { typeof(long) });
            if (ctor != null)
                longArgCtors.Add(type, OneArgExp<long>(type));
            ctor = type.GetConstructor(new Type[] { typeof(String) });
            if (ctor != null)
                strArgCtors.Add(type, OneArgExp<string>(type));
            ctor = type.GetConstructor(new Type[] { });
            if (ctor != null)
                noArgCtors.Add(type, NoArgExp(type));
        }

        /// <summary>
        /// создает обект типа T, используя переданные в отну из конструкторов аргументы
        /// если тупо создать объект из нужного типа или орпеделить класс который будет его реализовать не возможно
        /// </summary>
        public static T Create<T>(Type type, object[] args)
        {
            switch (args.Length)
            {
                case 0:
                    {
                        Func<object> ctor;
                        if (noArgCtors.TryGetValue(type, out ctor))
                            return (T)ctor();
                        break;
                    }
                case 1:
                    {
                        Func<long, object> ctorl;
                        Func<string, object> ctorstr;
                        // The type must match exactly; an int argument falls through to Activator.
                        if (longArgCtors.TryGetValue(type, out ctorl) && args[0] is long)
                            return (T)ctorl((long)args[0]);
                        if (strArgCtors.TryGetValue(type, out ctorstr) && args[0] is string)
                            return (T)ctorstr((string)args[0]);
                        break;
                    }
            }
            // Fallback through reflection handles any other argument count or unregistered type.
            return (T)Activator.CreateInstance(type, args);
        }

        /// <summary>
        /// создает обект при помощи конструктора принимающего Long
        /// если конструктор не определен внутренний метод пытается создать обект, когда это возможно
        /// </summary>
        public static T Create<T>(Type type, long isn)
        {
            Func<long, object> ctor;
            if (longArgCtors.TryGetValue(type, out ctor))
                return (T)ctor(isn);
            return Create<T>(type, new object[] { isn });
        }

        /// <summary>
        /// создает обект при помощи конструктора принимающего string
        /// если конструктор не определен внутренний метод пытается создать обект, когда это возможно
        /// </summary>
        public static T Create<T>(Type type, string str)
        {
            Func<string, object> ctor;
            if (strArgCtors.TryGetValue(type, out ctor))
                return (T)ctor(str);
            return Create<T>(type, new object[] { str });
        }
        /// <summary>
        /// создает обект при помощи конструктора без параметров, 
        /// если конструктор не определен внутренний метод пытается создать обект, когда это возможно
        /// </summary>
        public static T Create<T>(Type type)
        {
            Func<object> ctor;
            if (noArgCtors.TryGetValue(type, out ctor))
                return (T)ctor();
            return Create<T>(type, new object[] { });
        }

        /// <summary>
        /// Создает фуекцию с одним аргументом для создания класса 
        /// функция вызвыется с определенным типом и когда
        /// соответствующий конструктор существует быстрее через 
        /// Reflection, ссылки по классу
        /// </summary>
        private static Func<T, object> OneArgExp<T>(Type type)
        {
            var ctorInfo = type.GetConstructor(new Type[] { typeof(T) });
            //new param
            var param = Expression.Parameter(typeof(T));
            //create expression
            var exp = Expression.New(ctorInfo, param);
            var ctor = Expression.Lambda<Func<T, object>>(exp, param).Compile();
            return ctor;
        }

        /// <summary>
        /// Создает фуекцию без аргументов для создания класса 
        /// функция вызвыется с определенным типом и когда
        /// соответствующий конструктор существует быстрее через 
        /// Reflection, ссылки по классу
        /// </summary>
        internal static Func<object> NoArgExp(Type type)
        {
            var ctorInfo = type.GetConstructor(new Type[] { });
            //create expression
            var exp = Expression.New(ctorInfo);
            var ctor = Expression.Lambda<Func<object>>(exp).Compile();
            return ctor;
        }
    }
}
