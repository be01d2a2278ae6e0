/*
 * Keeps one order's blPackages rows in a typed table and writes edits back to the database.
 * GetDBOrderPackages replaces the table's content with the order's rows. Callers then change rows
 * through the typed properties or add them with NewPackagesRow and AddPackagesRow. SavePackages
 * sends one INSERT per Added row and one UPDATE per Modified row, taking column names from the
 * table itself, so each table column must exist in blPackages under the same name. A row that
 * fails keeps its state, so a later SavePackages call tries it again.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace blLib
{
    /// <summary>
    /// Packages of one order as kept in blPackages.
    /// </summary>
    public class dsPackages : DataSet
    {
        /// <summary>
        /// Created before the constructor body runs, so the eight int columns come first and the
        /// five string columns are appended after them.
        /// </summary>
        public PackagesDataTable Packages = new PackagesDataTable();

        public dsPackages()
        {
            // With an empty-string default, an unset string column is inserted as an empty string
            // rather than NULL.
            foreach (string column in new[] { "courier_package_nr", "courier_code", "courier_inner_number", "courier_other_name", "LabelPath" })
                Packages.AddColumn(column, typeof(string), "");
            Tables.Add(Packages);
        }

        /// <summary>
        /// Replaces the loaded rows with the blPackages rows of this order.
        /// </summary>
        public void GetDBOrderPackages(int OrderId)
        {
            Packages.Clear();
            BaseLinkerAPI.DbConnect();
            SqlCommand cmd = new SqlCommand("select * from [dbo].[blPackages] where order_id = @order_id", BaseLinkerAPI.conn);
            cmd.Parameters.Add(new SqlParameter("@order_id", SqlDbType.Int) { Value = OrderId });
            // By default SqlDataAdapter adds any blPackages column the table lacks, and
            // SavePackages then writes that column too.
            Packages.Fill(cmd);
        }

        /// <summary>
        /// Inserts the added rows, taking the new Id, and updates the changed ones. A failed row is
        /// logged and the others are still saved.
        /// </summary>
        public void SavePackages()
        {
            // Id is left out of the column lists because the database assigns it, so 12 of the 13
            // shown columns remain. Id still gets an @Id parameter below, which the UPDATE uses in
            // its WHERE and the INSERT ignores.
            string[] columns = Packages.Columns.Cast<DataColumn>().Select(c => c.ColumnName).Where(c => c != "Id").ToArray();
            foreach (PackagesRow row in Packages)
            {
                string sql;
                if (row.RowState == DataRowState.Added)
                    sql = "INSERT INTO [dbo].[blPackages] (" + string.Join(",", columns) + ") VALUES (@" + string.Join(",@", columns) + "); SELECT SCOPE_IDENTITY();";
                else if (row.RowState == DataRowState.Modified)
                    sql = "UPDATE [dbo].[blPackages] SET " + string.Join(",", columns.Select(c => c + "=@" + c)) + " WHERE Id=@Id";
                else
                    continue;
                SqlCommand cmd = new SqlCommand(sql, BaseLinkerAPI.conn);
                foreach (DataColumn column in Packages.Columns)
                    cmd.Parameters.Add(new SqlParameter("@" + column.ColumnName, row[column]));
                try
                {
                    // For an INSERT this returns SCOPE_IDENTITY(), while an UPDATE gives no result
                    // set and its value is not used.
                    object id = cmd.ExecuteScalar();
                    if (row.RowState == DataRowState.Added)
                        row.Id = Convert.ToInt32(id);
                    // Reached only after success, and it turns the row Unchanged; a failed row
                    // skips this and stays Added or Modified.
                    row.AcceptChanges();
                }
                catch (Exception ex)
                {
                    BaseLinkerAPI.AddLog("SavePackages", "package_id: " + row.package_id + "|" + ex.ToString());
                }
            }
        }

        public class PackagesDataTable : blDataTable<PackagesRow>
        {
            public PackagesDataTable() : base("Packages", rb => new PackagesRow(rb),
                "Id", "order_id", "OrderDbId", "package_id", "tracking_delivery_days", "tracking_status", "tracking_status_date", "Status")
            {
            }

            public PackagesRow NewPackagesRow()
            {
                return (PackagesRow)NewRow();
            }

            public void AddPackagesRow(PackagesRow row)
            {
                // Rows.Add gives the row the Added state, which is what makes SavePackages insert
                // it.
                Rows.Add(row);
            }
        }

        public class PackagesRow : blDataRow
        {
            internal PackagesRow(DataRowBuilder rb) : base(rb) { }
            /// <summary>
            /// Each setter writes through the indexer, so changing a loaded row marks it Modified
            /// and SavePackages updates it.
            /// </summary>
            public int Id { get { return Get<int>("Id"); } set { this["Id"] = value; } }
            public int order_id { get { return Get<int>("order_id"); } set { this["order_id"] = value; } }
            public int OrderDbId { get { return Get<int>("OrderDbId"); } set { this["OrderDbId"] = value; } }
            public int package_id { get { return Get<int>("package_id"); } set { this["package_id"] = value; } }
            public string courier_package_nr { get { return Get<string>("courier_package_nr"); } set { this["courier_package_nr"] = value; } }
            public string courier_code { get { return Get<string>("courier_code"); } set { this["courier_code"] = value; } }
            public string courier_inner_number { get { return Get<string>("courier_inner_number"); } set { this["courier_inner_number"] = value; } }
            public string courier_other_name { get { return Get<string>("courier_other_name"); } set { this["courier_other_name"] = value; } }
            public int tracking_delivery_days { get { return Get<int>("tracking_delivery_days"); } set { this["tracking_delivery_days"] = value; } }
            public int tracking_status { get { return Get<int>("tracking_status"); } set { this["tracking_status"] = value; } }
            public int tracking_status_date { get { return Get<int>("tracking_status_date"); } set { this["tracking_status_date"] = value; } }
            public int Status { get { return Get<int>("Status"); } set { this["Status"] = value; } }
            public string LabelPath { get { return Get<string>("LabelPath"); } set { this["LabelPath"] = value; } }
        }
    }
}
