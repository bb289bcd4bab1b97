/*
 * Shallow-copies matching public properties from a source object into a freshly constructed
 * target.
 */
namespace Swan.IPCAS.Server.Core.Utils;

public static class BeanCopyHelper
{
    /// <summary>
    /// 复制同名且类型可赋值的属性到新对象
    /// </summary>
    public static TTo Copy<TFrom, TTo>(TFrom from) where TTo : new()
    {
        TTo to = new();
        foreach (var property in typeof(TTo).GetProperties())
        {
            var source = typeof(TFrom).GetProperty(property.Name);
            // Set only when TFrom has a same-named readable property of an assignable type;
            // otherwise the constructor's value stays.
            if (source != null && source.CanRead && property.CanWrite
                && property.PropertyType.IsAssignableFrom(source.PropertyType))
            {
                property.SetValue(to, source.GetValue(from));
            }
        }
        return to;
    }
}
