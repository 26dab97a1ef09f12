/*
 * Declares lookup of an object by runtime type or generic type argument.
 */
using System;
namespace MelroVan.BL
{
  public interface IDeferredTypeResolver
  {
    object Resolve(System.Type type);
    T Resolve<T>();
  }
}
