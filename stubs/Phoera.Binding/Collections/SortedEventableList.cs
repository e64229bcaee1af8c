// Stand-in for Phoera.Binding's sorted eventable list: keeps its order, also when a bound property of an item changes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Phoera.Binding.Object;

namespace Phoera.Binding.Collections
{
    public class SortedEventableList<T> : EventableCollection<T>
    {
        readonly Comparison<T> comparison;
        readonly FieldInfo[] keyHolders;
        readonly Dictionary<object, Action> watched = new Dictionary<object, Action>(ReferenceEqualityComparer.Instance);

        internal SortedEventableList(Comparison<T> comparison, FieldInfo[] keyHolders, bool onlyInUiThread)
        {
            this.comparison = comparison;
            this.keyHolders = keyHolders;
            OnlyInUiThread = onlyInUiThread;
        }

        public void Add(T item) => Change(() => Insert(item));

        public void AddRange(IEnumerable<T> items)
        {
            var list = items.ToList();
            Change(() => list.ForEach(Insert));
        }

        public void InsertAndShrinkTo(T item, int count)
        {
            Change(() =>
            {
                Insert(item);
                while (Items.Count > count)
                    DoRemoveRange(Items.Count - 1, 1, false);
            });
        }

        void Insert(T item) => DoInsertRange(Place(item), new List<T> { item }, false);

        int Place(T item)
        {
            int low = 0, high = Items.Count;
            while (low < high)
            {
                int mid = (low + high) / 2;
                if (comparison(Items[mid], item) <= 0)
                    low = mid + 1;
                else
                    high = mid;
            }
            return low;
        }

        void Reorder(T item)
        {
            int from = Items.IndexOf(item);
            if (from < 0)
                return;
            Items.RemoveAt(from);
            int to = Place(item);
            Items.Insert(from, item);
            DoMove(from, to);
        }

        protected override void OnAdded(T item)
        {
            if (keyHolders.Length == 0 || watched.ContainsKey(item))
                return;
            Action handler = () => Change(() => Reorder(item));
            watched[item] = handler;
            foreach (var field in keyHolders)
                ((BindableHolder)field.GetValue(item)).Changed += handler;
        }

        protected override void OnRemoved(T item)
        {
            if (Items.Contains(item) || !watched.Remove(item, out var handler))
                return;
            foreach (var field in keyHolders)
                ((BindableHolder)field.GetValue(item)).Changed -= handler;
        }
    }

    public static class SortedEventableListBuilder
    {
        public static SortedEventableListBuilder<T> Create<T>() => new SortedEventableListBuilder<T>();
    }

    public class SortedEventableListBuilder<T>
    {
        Comparison<T> comparison = (a, b) => 0;
        readonly HashSet<FieldInfo> keyHolders = new HashSet<FieldInfo>();

        public SortedEventableListBuilder<T> OrderBy<TKey>(Expression<Func<T, TKey>> key) => ByKey(key, 1);

        public SortedEventableListBuilder<T> OrderByDescending<TKey>(Expression<Func<T, TKey>> key) => ByKey(key, -1);

        public SortedEventableListBuilder<T> ThenBy<TKey>(Expression<Func<T, TKey>> key) => ByKey(key, 1);

        public SortedEventableListBuilder<T> ThenByDescending<TKey>(Expression<Func<T, TKey>> key) => ByKey(key, -1);

        public SortedEventableListBuilder<T> OrderBy(Expression<Func<T, T, int>> compare)
        {
            var f = compare.Compile();
            return Append(compare, (a, b) => f(a, b));
        }

        public SortedEventableList<T> Build(bool onlyInUiThread)
        {
            return new SortedEventableList<T>(comparison, keyHolders.ToArray(), onlyInUiThread);
        }

        SortedEventableListBuilder<T> ByKey<TKey>(Expression<Func<T, TKey>> key, int sign)
        {
            var f = key.Compile();
            var keyComparer = Comparer<TKey>.Default;
            return Append(key, (a, b) => sign * keyComparer.Compare(f(a), f(b)));
        }

        SortedEventableListBuilder<T> Append(LambdaExpression expression, Comparison<T> next)
        {
            new KeyFinder(keyHolders).Visit(expression);
            var previous = comparison;
            comparison = (a, b) =>
            {
                int result = previous(a, b);
                return result != 0 ? result : next(a, b);
            };
            return this;
        }

        // Collects the holders behind the item properties that an ordering expression reads.
        class KeyFinder : ExpressionVisitor
        {
            readonly HashSet<FieldInfo> found;

            public KeyFinder(HashSet<FieldInfo> found)
            {
                this.found = found;
            }

            protected override Expression VisitMember(MemberExpression node)
            {
                if (node.Expression is ParameterExpression && node.Member is PropertyInfo property)
                {
                    var field = BindableObject.HolderField(property);
                    if (field != null)
                        found.Add(field);
                }
                return base.VisitMember(node);
            }
        }
    }
}
