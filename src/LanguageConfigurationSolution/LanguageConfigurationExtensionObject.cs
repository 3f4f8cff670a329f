/*
 * Gives XSLT a single lazily created shared object whose Value overloads look up a configuration
 * value through ConfigurationReader, using an empty list name when the caller passes only a key.
 */
using Microsoft.SharePoint.WebPartPages;

namespace LanguageConfigurationSolution
{
    public class LanguageConfigurationExtensionObject
    {
       
       private static LanguageConfigurationExtensionObject _Instance;

       public static LanguageConfigurationExtensionObject Instance
       {
           get
           {
               if (_Instance == null)
               {
                   _Instance = new LanguageConfigurationExtensionObject();
               }
               return _Instance;
           }
       }

       public string Value(string ConfigurationlistName, string Key)
       {
           // The parameters reach ConfigurationReader in swapped order, key first and list name
           // second; the third argument is an empty string in both overloads.
           return ConfigurationReader.GetConfigurationValue(Key, ConfigurationlistName, string.Empty);
       }

       public string Value(string Key)
       {
           return ConfigurationReader.GetConfigurationValue(Key, string.Empty, string.Empty);
       }
    }
}
