/*
 * Extension methods that scale storage sizes by 1024 into larger units, and that fill a new object
 * from one delimited text line. The line is split, and each property's RecordDetails Fieldindex
 * picks its field. A property that names a separatedChar gets a new instance of its own type,
 * filled in the same way from that field split again.
 */
using System.Reflection;

namespace Lantelin.Cloud.Lib.Job.CDR;

public static class ConvertExtension {
    public static double ConvertBytesToMegabytes(this long bytes){
         // Dividing by 1024d keeps the result in floating point, so 1048576 bytes gives 1.0 and
         // 1536 bytes gives about 0.00146 rather than 0.
         return (bytes / 1024d) / 1024d;
    }

    public static double ConvertKilobytesToMegabytes(this long kilobytes){
         return (kilobytes / 1024d);
    }

   public static double ConvertMegabytesToGigabytes(this double megabytes)
   {
        return megabytes / 1024.0;
   }

       public static T ConvertToEntity<T>(this string line, char separator = '|') where T : new()
    {
        T entity = new T();

        var props = entity.GetType().GetProperties();
        // Fieldindex counts from 1, so with "a|b|c" a property with Fieldindex 2 gets "b".
        // Adjacent separators still take up positions as empty strings.
        var parts = line.Split(separator);

        try
        {
            foreach (var prop in entity.GetType().GetProperties())
            {
                var attrs = (RecordDetails)prop.GetCustomAttribute(typeof(RecordDetails));
                if (attrs.separatedChar == null)
                {
                    // The raw string is assigned with no conversion, so the property's type has to
                    // accept a string.
                    if (prop.CanWrite)
                        prop.SetValue(entity, parts[attrs.Fieldindex - 1]);
                }
                else
                {
                    var val = parts[attrs.Fieldindex - 1];
                    // Sub-fields are also indexed from 1, within this field only.
                    var valparts = val.Split(attrs.separatedChar, StringSplitOptions.None);
                    var subEntity = Activator.CreateInstance(prop.PropertyType);
                    foreach (var subProp in subEntity.GetType().GetProperties())
                    {
                        var subAttrs = (RecordDetails)subProp.GetCustomAttribute(typeof(RecordDetails));
                        if (subProp.CanWrite)
                            subProp.SetValue(subEntity, valparts[subAttrs.Fieldindex - 1]);
                    }
                    if (prop.CanWrite)
                        prop.SetValue(entity, subEntity);
                }
            }
        }
        catch (Exception ex)
        {
            throw;
        }

        return entity;
    }


}
