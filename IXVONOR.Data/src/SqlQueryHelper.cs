using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Reflection;

namespace IXVONOR.Data.Context
{
    /// <summary>
    /// Database.SqlQuery&lt;T&gt; için SELECT kolon listesi üretir.
    /// EF6 SqlQuery kolonları özellik adıyla eşler ([Column] özniteliğine bakmaz); bu yüzden her kolon
    /// özellik adına takma adlanır: "[STOKKODU] AS [StokKodu]".
    /// </summary>
    public static class SqlQueryHelper
    {
        /// <summary>
        /// T'nin public özelliklerinden, haric verilenler dışındakilerin kolon listesi.
        /// [Column] adı yoksa özellik adı kolon adı olarak kullanılır.
        /// </summary>
        public static string GetSelectColumns<T>(params string[] haric)
        {
            var kolonlar = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => haric == null || !haric.Contains(p.Name))
                .Select(p => $"[{p.GetCustomAttribute<ColumnAttribute>()?.Name ?? p.Name}] AS [{p.Name}]");
            return string.Join(", ", kolonlar);
        }
    }
}
