/*
 * Sorts a protobuf repeated field in place by a runtime-named property.
 */
using Google.Protobuf.Collections;

namespace Swan.IPCAS.Server.Core.Utils;

public static class RepeatedFieldExtensions
{
    /// <summary>
    /// 按指定属性升序就地排序
    /// </summary>
    public static void CustomSort<T>(this RepeatedField<T> field, string propertyName)
    {
        var property = typeof(T).GetProperty(propertyName);
        // Unknown names leave the field untouched; ties keep their original order since OrderBy is
        // stable.
        if (property == null) return;
        var sorted = field.OrderBy(item => property.GetValue(item)).ToList();
        field.Clear();
        field.AddRange(sorted);
    }
}
