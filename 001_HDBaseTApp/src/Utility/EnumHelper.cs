/*
 * Extension helpers for enums. GetEnumDescription returns the DescriptionAttribute text of the
 * field matching a value, falling back to the value's name. EnumTryParse turns a string into enum
 * T, trying an exact name first and then a case-insensitive one. On failure it returns false and
 * leaves the result at default(T).
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace Utility
{
    public static class EnumHelper
    {
        /// <summary>
        /// The field is found by comparing names with ToString(). A combined flags value such as
        /// "A, B" matches no field, so its ToString() text comes back unchanged.
        /// </summary>
        public static string GetEnumDescription(this object e)
        {
            FieldInfo[] fields = e.GetType().GetFields();
            foreach (FieldInfo f in fields)
            {
                if (f.Name != e.ToString())
                {
                    continue;
                }

                object[] objs = f.GetCustomAttributes(true);
                foreach (var obj in objs)
                {
                    DescriptionAttribute ds = obj as DescriptionAttribute;
                    if (ds != null)
                    {
                        return ds.Description;
                    }
                }
            }

            return e.ToString();
        }

        public static bool EnumTryParse<T>(this string strType, out T result)
        {
            result = default(T);

            try
            {
                // IsDefined is case-sensitive: "Red" is parsed here while "red" falls through to
                // the loop. A null string or a non-enum T throws, which is logged and gives false.
                if (Enum.IsDefined(typeof(T), strType))
                {
                    result = (T)Enum.Parse(typeof(T), strType, true);
                    return true;
                }
                else
                {
                    var names = Enum.GetNames(typeof(T));
                    foreach (var name in names)
                    {
                        if (name.Equals(strType, StringComparison.OrdinalIgnoreCase))
                        {
                            result = (T)Enum.Parse(typeof(T), name);
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PrintLog.Log("Exception: {0}", ex.Message);
            }

            return false;
        }
    }
}
