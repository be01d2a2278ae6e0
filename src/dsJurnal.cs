using System.Data;
using System.Data.SqlClient;

namespace blLib
{
    /// <summary>
    /// Journal rows of blJurnalList still to be handled.
    /// </summary>
    public class dsJurnal : DataSet
    {
        public blDataTable<OrderJurnalsRow> OrderJurnals = new blDataTable<OrderJurnalsRow>("OrderJurnals", rb => new OrderJurnalsRow(rb), "Id", "order_id", "OrderDbId");

        public dsJurnal()
        {
            Tables.Add(OrderJurnals);
        }

        /// <summary>
        /// Loads the unhandled (state 0) journal rows about packages: log types 9 (package
        /// created) and 10 (package deleted). OrderDbId is the Id of the order's row in blOrders,
        /// or 0 when the order was not saved.
        /// </summary>
        public void GetOrderPackagesLogs()
        {
            OrderJurnals.Clear();
            BaseLinkerAPI.DbConnect();
            string sqlCmd = "select j.Id, j.order_id, ISNULL((select max(o.Id) from [dbo].[blOrders] o where o.order_id = j.order_id), 0) as OrderDbId " +
                " from [dbo].[blJurnalList] j where j.state = 0 and j.log_type in (9, 10) order by j.log_id";
            OrderJurnals.Fill(new SqlCommand(sqlCmd, BaseLinkerAPI.conn));
        }

        public void UpdateState(int Id, int state)
        {
            SqlCommand cmd = new SqlCommand("update [dbo].[blJurnalList] set state = @state where Id = @Id", BaseLinkerAPI.conn);
            cmd.Parameters.Add(new SqlParameter("@state", SqlDbType.Int) { Value = state });
            cmd.Parameters.Add(new SqlParameter("@Id", SqlDbType.Int) { Value = Id });
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (System.Exception ex)
            {
                BaseLinkerAPI.AddLog("UpdateState", "Id: " + Id + "|" + ex.ToString());
            }
        }

        public class OrderJurnalsRow : blDataRow
        {
            internal OrderJurnalsRow(DataRowBuilder rb) : base(rb) { }
            public int Id { get { return Get<int>("Id"); } }
            public int order_id { get { return Get<int>("order_id"); } }
            public int OrderDbId { get { return Get<int>("OrderDbId"); } }
        }
    }
}
