/*
 * Holds restrictions keyed by each item's runtime type, so it can hold only one restriction per
 * concrete type. Adding a second one of the same type throws ArgumentException, as KeyedCollection
 * does for duplicate keys.
 */
using System;
using System.Collections.ObjectModel;
using Babel.Licensing;

/// <summary>
/// 按类型索引的证书限制项集合
/// </summary>
internal sealed class RestrictionCollection : KeyedCollection<Type, Restriction>
{
    /// <summary>
    /// 按类型查找限制项。
    /// </summary>
    /// <param name="type">限制项类型</param>
    /// <returns>找到的限制项，未找到时为 null</returns>
    public Restriction FindByType(Type type)
    {
        // The lookup dictionary stays null until the first item is added, so an empty collection
        // returns null; keys are exact types, so a base type does not find a derived restriction.
        if (Dictionary != null)
        {
            Restriction restriction;
            if (Dictionary.TryGetValue(type, out restriction))
                return restriction;
        }
        return null;
    }

    protected override Type GetKeyForItem(Restriction item)
    {
        return item.GetType();
    }
}
