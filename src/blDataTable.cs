using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace blLib
{
    /// <summary>
    /// Base of the typed tables in the DataSets: rows of type TRow, enumerable, counted and indexed
    /// like the designer's typed tables. Every column gets a default, so a new row reads without
    /// DBNull errors.
    /// </summary>
    public class blDataTable<TRow> : DataTable, IEnumerable<TRow> where TRow : blDataRow
    {
        private readonly Func<DataRowBuilder, TRow> createRow;

        public blDataTable(string name, Func<DataRowBuilder, TRow> createRow, params string[] intColumns) : base(name)
        {
            this.createRow = createRow;
            foreach (string column in intColumns)
                AddColumn(column, typeof(int), 0);
        }

        public void AddColumn(string name, Type type, object defaultValue)
        {
            Columns.Add(name, type).DefaultValue = defaultValue;
        }

        public int Count { get { return Rows.Count; } }

        public TRow this[int index] { get { return (TRow)Rows[index]; } }

        /// <summary>
        /// Loads what the command selects into the table, after the rows already there.
        /// </summary>
        public void Fill(SqlCommand cmd)
        {
            new SqlDataAdapter(cmd).Fill(this);
        }

        protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
        {
            return createRow(builder);
        }

        protected override Type GetRowType()
        {
            return typeof(TRow);
        }

        public IEnumerator<TRow> GetEnumerator()
        {
            return Rows.Cast<TRow>().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Base of the typed rows: a DBNull read from the database reads as the type's default.
    /// </summary>
    public class blDataRow : DataRow
    {
        protected internal blDataRow(DataRowBuilder builder) : base(builder)
        {
        }

        protected T Get<T>(string column)
        {
            object value = this[column];
            return value == DBNull.Value ? default(T) : (T)value;
        }
    }
}
