/*
 * Holds string-keyed values on top of NameObjectCollectionBase and carries both SQL parameter
 * values and single result rows for the rest of DBHelper. Every keyed operation first calls
 * IndexOfKey, which compares keys ignoring case, so the name indexer and Add treat "Name" and
 * "NAME" as one key. CreateModel copies the entries onto a new object's matching public
 * properties.
 */
using System;
using System.Collections.Specialized;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace DBHelper
{
    public sealed partial class NameObjectCollection : NameObjectCollectionBase
    {
        #region Basecode

        [MethodImpl(MethodImplOptions.NoInlining)]
        public NameObjectCollection()
            : base()
        {
        }

        /// <summary>
        /// Adds keys[i] with values[i] in pairs. When the two arrays differ in length, nothing is
        /// added and the collection stays empty.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NameObjectCollection(string[] keys,
            object[] values)
            : base()
        {
            if (keys.Length == values.Length)
            {
                for (int i = 0; i < keys.Length; i++)
                {
                    BaseAdd(keys[i], values[i]);
                }
            }
        }

        /// <summary>
        /// A missing key and a key holding null both read as null. The setter ignores keys that are
        /// not present, so new keys must be added through Add.
        /// </summary>
        public object this[string name]
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (IndexOfKey(name) >= 0)
                {
                    return BaseGet(name);
                }
                return null;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                if (IndexOfKey(name) >= 0)
                {
                    BaseSet(name, value);
                }
            }
        }

        /// <summary>
        /// Indexes outside 0..Count-1 read as null, and writes to them are dropped instead of
        /// throwing.
        /// </summary>
        public object this[int index]
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (index >= 0 && index < Count)
                {
                    return BaseGet(index);
                }
                return null;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                if (index >= 0 && index < Count)
                {
                    BaseSet(index, value);
                }
            }
        }

        /// <summary>
        /// Inserts when no key matches ignoring case, and otherwise overwrites the existing value.
        /// Adding the same parameter name twice therefore keeps only the last value.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Add(string name, object value)
        {
            if (IndexOfKey(name) < 0)
            {
                BaseAdd(name, value);
            }
            else
            {
                BaseSet(name, value);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveAt(int index)
        {
            BaseRemoveAt(index);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Remove(string name)
        {
            BaseRemove(name);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Clear()
        {
            BaseClear();
        }

        /// <summary>
        /// 获取键的索引(不区分大小写)，不存在时返回-1
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int IndexOfKey(string name)
        {
            // This is a linear scan over the keys, so each name lookup costs time proportional to
            // Count.
            for (int i = 0; i < Count; i++)
            {
                if (string.Equals(BaseGetKey(i), name, StringComparison.InvariantCultureIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        #endregion

        #region Function

        /// <summary>
        /// The type needs a public parameterless constructor. Enumerating the base collection
        /// yields its keys, and each key is matched to a public instance property ignoring case.
        /// Keys without such a property are skipped, and SetValue throws when a value cannot be
        /// assigned to the property's type.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public object CreateModel(Type modeltype)
        {
            var obj = Activator.CreateInstance(modeltype);

            foreach (var item in this)
            {
                modeltype.GetProperty((string)item, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)?.SetValue(obj,
                    this[(string)item], null);
            }

            return obj;
        }
        #endregion
    }
}
