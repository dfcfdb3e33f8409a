using System;
using System.Collections.Generic;

public static partial class PosImport
{
    /// <summary>Един запис от една таблица; колоните се достъпват по ИМЕ (имената са НЕЗАВИСИМИ от индекса).</summary>
    public sealed class TableRow
    {
        private readonly Dictionary<string, int> index;
        private readonly object[] values;
        public TableRow(Dictionary<string, int> index, object[] values) { this.index = index; this.values = values; }
        /// <summary>Стойността на колона по име; липсваща колона е грешка (не индекс, който може да се отмести).</summary>
        public object this[string column]
        {
            get
            {
                int i;
                // An unknown name throws rather than returning null, so a misspelled or unselected
                // column fails at once instead of reading as empty data.
                if (!index.TryGetValue(column, out i))
                    throw new ArgumentException("Няма колона " + column + ".");
                return values[i];
            }
        }
        /// <summary>Колоната съществува И не е NULL (сравнено с DBNull).</summary>
        public bool Has(string column)
        {
            int i;
            // Compared by reference with the DBNull singleton, so a column that is missing and a
            // column that holds NULL both return false.
            return index.TryGetValue(column, out i) && !object.ReferenceEquals(values[i], DBNull.Value);
        }
    }

}
