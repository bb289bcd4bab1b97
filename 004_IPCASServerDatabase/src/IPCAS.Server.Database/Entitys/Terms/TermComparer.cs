using System.Diagnostics.CodeAnalysis;

namespace Swan.IPCAS.Server.Database.Entitys.Terms;

public class TermComparer : IEqualityComparer<Term>
{
    public bool Equals(Term x, Term y)
    {
        return x.IdAddress == y.IdAddress || x.SNCode.Equals(y.SNCode);
    }

    public int GetHashCode([DisallowNull] Term obj)
    {
        return obj.Id;
    }
}
