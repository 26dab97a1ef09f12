using System.Collections.Generic;

namespace MelroVan.Interfaces
{
    /// <summary>
    /// A dictionary that keeps its keys in insertion order and can be read by position.
    /// </summary>
    public interface IOrderedDictionary<TKey, TValue> : IDictionary<TKey, TValue>
    {
        TValue this[int index] { get; set; }

        int IndexOf(TKey key);
    }
}

namespace MelroVan
{
    using MelroVan.Interfaces;

    /// <summary>
    /// Insertion-ordered dictionary. It sits in the MelroVan namespace so that it wins over
    /// System.Collections.Generic.OrderedDictionary where both namespaces are imported.
    /// </summary>
    public class OrderedDictionary<TKey, TValue> : System.Collections.Generic.OrderedDictionary<TKey, TValue>, IOrderedDictionary<TKey, TValue>
    {
        public OrderedDictionary()
        {
        }

        public OrderedDictionary(IEqualityComparer<TKey> comparer) : base(comparer)
        {
        }

        TValue IOrderedDictionary<TKey, TValue>.this[int index]
        {
            get { return this.GetAt(index).Value; }
            set { this.SetAt(index, value); }
        }
    }
}
