/*
 * Extends options snapshots with an Update method that applies caller-supplied changes to T.
 */
using System;
using Microsoft.Extensions.Options;

namespace MelroVan.Infrastructure
{
    public interface IWritableOptions<out T> : IOptionsSnapshot<T> where T : class, new()
    {
        void Update(Action<T> applyChanges);
    }
}
