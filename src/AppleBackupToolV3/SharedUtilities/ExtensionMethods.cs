/*
 * Adds AddOrUpdate to Dictionary: it replaces the value of an existing key, adds a missing one,
 * and ignores a null dictionary.
 */
namespace SharedUtilities
{
    public static class ExtensionMethods
    {
        public static void AddOrUpdate<K, V>(this Dictionary<K, V> inputDict, K key, V value)
        {
            if (inputDict == null) return;

            if (inputDict.ContainsKey(key)) inputDict[key] = value;
            else inputDict.Add(key, value);
        }
    }
}
