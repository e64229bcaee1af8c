// Stand-in for Phoera.Binding's BindableObject: creates the holder fields and finds the holder behind a property.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Phoera.Binding.Object
{
    public abstract class BindableObject
    {
        static readonly ConcurrentDictionary<Type, FieldInfo[]> holderFields = new ConcurrentDictionary<Type, FieldInfo[]>();
        static readonly ConcurrentDictionary<PropertyInfo, FieldInfo> binders = new ConcurrentDictionary<PropertyInfo, FieldInfo>();

        protected BindableObject()
        {
            foreach (var field in holderFields.GetOrAdd(GetType(), FindHolderFields))
            {
                if (field.GetValue(this) == null)
                    field.SetValue(this, Activator.CreateInstance(field.FieldType, this, field.Name, null, null, null));
            }
        }

        static FieldInfo[] FindHolderFields(Type type)
        {
            var result = new List<FieldInfo>();
            for (var t = type; t != null; t = t.BaseType)
                result.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(IsHolder));
            return result.ToArray();
        }

        static bool IsHolder(FieldInfo field)
        {
            return field.FieldType.IsGenericType && field.FieldType.GetGenericTypeDefinition() == typeof(BindableHolder<>);
        }

        // The holder is the first BindableHolder field that the property getter loads (ldfld).
        internal static FieldInfo HolderField(PropertyInfo property)
        {
            return binders.GetOrAdd(property, p =>
            {
                var getter = p.GetGetMethod(true);
                var il = getter.GetMethodBody().GetILAsByteArray();
                for (int i = 0; i + 4 < il.Length; i++)
                {
                    if (il[i] != 0x7B)
                        continue;
                    try
                    {
                        var field = getter.Module.ResolveField(BitConverter.ToInt32(il, i + 1), p.DeclaringType.GetGenericArguments(), null);
                        if (IsHolder(field))
                            return field;
                    }
                    catch
                    {
                    }
                }
                return null;
            });
        }
    }

    public static class BindableObjectExtensions
    {
        public static BindableHolder<TValue> GetBinder<TModel, TValue>(this TModel model, Expression<Func<TModel, TValue>> property) where TModel : BindableObject
        {
            var field = BindableObject.HolderField((PropertyInfo)((MemberExpression)property.Body).Member);
            return (BindableHolder<TValue>)field?.GetValue(model);
        }
    }
}
