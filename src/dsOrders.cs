using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace blLib
{
    /// <summary>
    /// Database Id and ErpId of orders saved in blOrders, looked up by the API's order_id.
    /// </summary>
    public class dsOrders : DataSet
    {
        public blDataTable<OrdersRow> Orders = new blDataTable<OrdersRow>("Orders", rb => new OrdersRow(rb), "Id", "order_id", "ErpId");

        public dsOrders()
        {
            Tables.Add(Orders);
        }

        /// <summary>
        /// Replaces the loaded rows with the blOrders rows of these order ids. The ids go as
        /// parameters, up to 1000 a query.
        /// </summary>
        public void GetOrders(int[] ids)
        {
            Orders.Clear();
            BaseLinkerAPI.DbConnect();
            int[] distinct = ids.Distinct().ToArray();
            for (int start = 0; start < distinct.Length; start += 1000)
            {
                SqlCommand cmd = new SqlCommand("", BaseLinkerAPI.conn);
                foreach (int id in distinct.Skip(start).Take(1000))
                    cmd.Parameters.Add(new SqlParameter("@id" + cmd.Parameters.Count, SqlDbType.Int) { Value = id });
                cmd.CommandText = "select Id, order_id, ErpId from [dbo].[blOrders] where order_id in ("
                    + string.Join(",", cmd.Parameters.Cast<SqlParameter>().Select(p => p.ParameterName)) + ")";
                Orders.Fill(cmd);
            }
        }

        public int getErpIdForOrderId(int order_id)
        {
            OrdersRow row = Orders.FirstOrDefault(o => o.order_id == order_id);
            return row == null ? 0 : row.ErpId;
        }

        public int getOrderIdForErpId(int ErpId)
        {
            OrdersRow row = Orders.FirstOrDefault(o => o.ErpId == ErpId);
            return row == null ? 0 : row.order_id;
        }

        public class OrdersRow : blDataRow
        {
            internal OrdersRow(DataRowBuilder rb) : base(rb) { }
            public int Id { get { return Get<int>("Id"); } }
            public int order_id { get { return Get<int>("order_id"); } }
            public int ErpId { get { return Get<int>("ErpId"); } }
        }
    }
}
