/*
 * Stores an integer outliner order in an object's attribute user dictionary under a single
 * versioned key and reads it back. The readers return false for null input or a missing key.
 */
using Rhino.DocObjects;

namespace ObjectManager.Outliner
{
    internal static class ObjectOrderStore
    {
        private const string OrderKey = "ObjectManager.Outliner.Order.v1";

        public static bool TryGetOrder(RhinoObject rhinoObject, out int order)
        {
            order = 0;
            return rhinoObject != null && rhinoObject.Attributes.UserDictionary.TryGetInteger(OrderKey, out order);
        }

        public static bool TryGetOrder(ObjectAttributes attributes, out int order)
        {
            order = 0;
            return attributes != null && attributes.UserDictionary.TryGetInteger(OrderKey, out order);
        }

        public static void SetOrder(ObjectAttributes attributes, int order)
        {
            // The attributes must not be null; any order already stored under the key is replaced.
            attributes.UserDictionary[OrderKey] = order;
        }
    }
}
