/*
 * Gives subclasses a way to set a key in a string dictionary that overwrites an existing entry,
 * where Add alone would throw on a duplicate key.
 */
using System.Collections.Generic;

namespace Perspective.WebDeploy.Classes
{
    internal class SafeDictionaryAdder
    {
        protected void AddNewOrExisting(ref Dictionary<string, string> dictionary, string key, string value)
        {
            // A null key throws from ContainsKey before either branch is reached.
            if (dictionary.ContainsKey(key))
            {
                dictionary[key] = value;
                return;
            }
            dictionary.Add(key, value);
        }
    }
}
