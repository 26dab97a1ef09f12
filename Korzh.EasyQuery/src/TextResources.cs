/*
 * Static facade over one TextStorageMap, which is built when the type is first used from the
 * "Korzh.EasyQuery.EQCoreMessages" resources in this assembly. Every load, Get and Put call goes
 * to the storage GetTexts returns for a null id. Only GetTexts and ReloadNativeResources let the
 * caller pick a different storage. Loading text from a file, stream or resource manager changes
 * the values that later Get calls return for the same codes.
 */
using System.Resources;
using System.Reflection;
using System.IO;
using System.Globalization;
using Korzh.Utils;

namespace Korzh.EasyQuery
{

  public static class TextResources
  {

    private static TextStorageMap textStorages = new TextStorageMap("Korzh.EasyQuery.EQCoreMessages", typeof(TextResources).GetTypeInfo().Assembly);

    //-----------------------------------------------
    #region Storage routines
    //-----------------------------------------------

    public static TextStorage GetTexts(string storageID = null)
    {
      // Storage lookup, including what a null id resolves to, is left entirely to
      // TextStorageMap.GetStorage.
      return textStorages.GetStorage(storageID);
    }

    public static void LoadFromResources(ResourceManager resManager)
    {
      GetTexts().LoadFromResources(resManager);
    }

    public static void LoadFromFile(string path, TextStorage storage = null)
    {
      // A null storage means the default storage, so both overloads of the call load into the same
      // place unless a storage is passed.
      storage = storage ?? GetTexts();
      storage.LoadFromFile(path);
    }

    public static void LoadFromFileForCulture(string baseFileName, CultureInfo cultureInfo = null, string fileExt = "properties")
    {
      GetTexts().LoadFromFileForCulture(baseFileName, cultureInfo, fileExt);
    }

    public static void LoadFromStream(Stream stream)
    {
      GetTexts().LoadFromStream(stream);
    }

    #endregion

    //-----------------------------------------------
    #region Main Get\Put routines
    //-----------------------------------------------

    public static string Get(string code)
    {
      return GetTexts().Get(code);
    }

    public static void Put(string code, string value)
    {
      GetTexts().Put(code, value);
    }

    /// <summary>
    /// Reloads resources to Core and Access related modules
    /// </summary>
    /// <param name="storageId">A storage to reload (or null for all storages)</param>
    public static void ReloadNativeResources(string storageId = null)
    {
      textStorages.ReloadNativeResources(storageId);
    }

    #endregion
  }
}
