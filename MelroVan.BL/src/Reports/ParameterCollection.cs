/*
 * Holds report parameters keyed by their Name in a private dictionary, so Add keeps each name
 * unique. Enumeration, Count and CopyTo all work over the stored parameter objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using log4net;

namespace MelroVan.BL.Reports
{
    public class ParameterCollection<T> : ICollection<T> where T : ReportParameter
    {
		readonly IDictionary<string, T> _parameters = new Dictionary<string, T>();

		public new IEnumerator<T> GetEnumerator()
		{
			return _parameters.Values.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

	    /// <summary>
	    /// A null parameter throws ArgumentNullException, and a name already present throws
	    /// InvalidOperationException before anything is stored.
	    /// </summary>
	    public void Add(T parameter)
	    {
		    if (parameter == null)
		    throw new ArgumentNullException(nameof(parameter));

		    if (_parameters.ContainsKey(parameter.Name))
				throw new InvalidOperationException($"Parameter with the name '{parameter.Name}' already exists.");

		    _parameters.Add(parameter.Name, parameter);
	    }

	    public void Clear()
	    {
		    _parameters.Clear();
	    }

	    /// <summary>
	    /// Scans the stored values one by one; ContainsKey is the lookup by name.
	    /// </summary>
	    public bool Contains(T parameter)
	    {
		    return _parameters.Values.Contains(parameter);
	    }

	    public void CopyTo(T[] array, int arrayIndex)
	    {
		    _parameters.Values.CopyTo(array, arrayIndex);
	    }

	    /// <summary>
	    /// Removes by name, so a different instance that shares this Name is removed too.
	    /// </summary>
	    public bool Remove(T parameter)
	    {
		    return _parameters.Remove(parameter.Name);
	    }

	    public int Count => _parameters.Count;

	    public bool IsReadOnly => _parameters.IsReadOnly;
	    
	    public bool ContainsKey(string key)
	    {
		    return _parameters.ContainsKey(key);
	    }
	    
	    /// <summary>
	    /// Writes straight to the dictionary, so a duplicate name throws ArgumentException from
	    /// Dictionary.Add and leaves the earlier items added.
	    /// </summary>
	    public void AddRange(IEnumerable<T> parameters)
	    {
		    foreach (var parameter in parameters)
		    {
			    _parameters.Add(parameter.Name, parameter);
		    }
	    }

	    /// <summary>
	    /// An unknown name throws KeyNotFoundException; test with ContainsKey first.
	    /// </summary>
	    public T this[string key] => _parameters[key];
    }
}
