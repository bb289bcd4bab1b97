/*
 * Stores named settings as string values; with no [Table] attribute, the table name comes from the
 * context's naming convention.
 */
using Furion.DatabaseAccessor;

namespace Swan.IPCAS.Server.Database.Entitys.Conf;

public class SysConfig : EntityBase
{
    public string Name { get; set; }
    public string Value { get; set; }
    public string Comment { get; set; }
}
