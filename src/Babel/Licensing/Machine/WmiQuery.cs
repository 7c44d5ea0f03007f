/*
 * Runs WMI queries through System.Management and turns each matching ManagementObject into plain
 * values. QueryProperties joins the requested properties of each object into one string.
 * QueryObjects builds a dictionary of each object's non-null properties. Both fill a list inside
 * the using blocks, so the searcher and the result collection are disposed before the list is
 * returned. Results that are not ManagementObject are ignored, and a ManagementException raised
 * while reading an object is caught for that object only.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.CompilerServices;
using System.Text;


static class WmiQuery
{
    /// <summary>
    /// For example, selectors Name and Size on an object with Name "C:" and Size 100 produce "C:;
    /// 100".
    /// </summary>
    public static string[] QueryProperties(string queryString, params string[] selectors)
    {
        if (queryString == null)
            throw new ArgumentNullException();
        if (selectors == null)
            throw new ArgumentNullException();

        var stringList = new List<string>();

#pragma warning disable CA1416 // Title: 此调用站点可在所有平台上访问。 “ManagementObjectSearcher.ManagementObjectSearcher(string)”在以下平台上不受支持: 
        using (var searcher = new ManagementObjectSearcher(queryString))

#pragma warning restore CA1416 // Title: 此调用站点可在所有平台上访问。 “ManagementObjectSearcher.ManagementObjectSearcher(string)”在以下平台上不受支持: 
        using (var collection = searcher.Get())
            foreach (var o in collection)
            {
                // If this value is ManagemenrtObject
                if (o is ManagementObject m)
                    try
                    {
                        // Create stringBuilder
                        var stringBuilder = new StringBuilder();

                        // Iterator from 0 to the length of selectors
                        for (var i = 0; i < selectors.Length; i++)
                        {
                            // Get output
                            var obj = m[selectors[i]];

                            // Null values and empty strings add nothing. However, "; " is added
                            // before any later non-empty value, so a missing first value with Size
                            // 100 yields "; 100".
                            if (obj != null)
                            {
                                var str = obj.ToString();

                                // Add str
                                if (str.Length > 0)
                                {
                                    // append separator after the first selector
                                    if (i > 0) stringBuilder.Append("; ");

                                    stringBuilder.Append(str);
                                }

                            }
                        }

                        // Add string build
                        stringList.Add(stringBuilder.ToString());
                    }
                    // catch Exception
                    catch (ManagementException) { }
            }


        // An object whose read throws ManagementException adds no entry, so the array can be
        // shorter than the number of matched objects. An object with no non-empty values adds an
        // empty string.
        return stringList.ToArray();
    }


    /// <summary>
    /// The results are gathered into a list rather than yielded lazily, so every object is read
    /// before the searcher is disposed.
    /// </summary>
    public static IEnumerable<Dictionary<string, object>> QueryObjects(string queryStirng)
    {
        if (queryStirng == null)
            throw new ArgumentNullException();


        var keyValueList = new List<Dictionary<string, object>>();

#pragma warning disable CA1416 // Title: 此调用站点可在所有平台上访问。 “ManagementObjectSearcher.ManagementObjectSearcher(string)”在以下平台上不受支持: 
        using (var searchr = new ManagementObjectSearcher(queryStirng))
#pragma warning restore CA1416 // Title: 此调用站点可在所有平台上访问。 “ManagementObjectSearcher.ManagementObjectSearcher(string)”在以下平台上不受支持: 
        using (var collection = searchr.Get())
            foreach (var o in collection)
            {
                if (o is ManagementObject m)
                {
                    var keyValues = new Dictionary<string, object>();

                    // If reading properties throws partway through, the entries collected so far
                    // are kept.
                    try
                    {
                        foreach (var x in m.Properties)
                        {
                            var value = x.Value;

                            // Null-valued properties are omitted, so callers should treat a
                            // missing key as a null value.
                            if (value != null)
                                keyValues.Add(x.Name, value);
                        }
                    }
                    catch (ManagementException) { }

                    // The dictionary is added even when the property loop was cut short by an
                    // exception.
                    keyValueList.Add(keyValues);
                }
            }


        return keyValueList;
    }


}
