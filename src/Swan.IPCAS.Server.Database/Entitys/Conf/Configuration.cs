/*
 * Maps rows of the configuration table: a named setting with string Data, int Value and int
 * Default, plus Group and Comment text.
 */
using Furion.DatabaseAccessor;
using System.ComponentModel.DataAnnotations.Schema;

namespace Swan.IPCAS.Server.Database.Entitys.Conf;

[Table("configuration")]
public class Configuration : EntityBase
{
    public string Name { get; set; }
    public string Data { get; set; }
    public int Value { get; set; }
    public int Default { get; set; }
    public string Group { get; set; }
    public string Comment { get; set; }
}
