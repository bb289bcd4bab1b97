/*
 * Treats two terms as one device when IdAddress matches or when x's non-null SNCode equals y's.
 */
using System.Diagnostics.CodeAnalysis;

namespace Swan.IPCAS.Server.Database.Entitys.Terms;

public class TermComparer : IEqualityComparer<Term>
{
    public bool Equals(Term x, Term y)
    {
        return x.IdAddress == y.IdAddress || x.SNCode?.Equals(y.SNCode) == true;
    }

    public int GetHashCode([DisallowNull] Term obj)
    {
        // 地址或序列号任一相同即相等，两者都不能单独作散列：用常数，由 Equals 判断
        return 0;
    }
}
