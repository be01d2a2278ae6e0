using System;
using System.Data;
using System.Data.SqlClient;

namespace blLib
{
    /// <summary>
    /// ERP items by EAN, and the stock and prices of the products linked to them in blProducts.
    /// </summary>
    public class dsProducts : DataSet
    {
        public blDataTable<ItemEANRow> ItemEAN = new blDataTable<ItemEANRow>("ItemEAN", rb => new ItemEANRow(rb), "Id");
        public blDataTable<ProductsRow> Products = new blDataTable<ProductsRow>("Products", rb => new ProductsRow(rb), "BlProdId");

        public dsProducts()
        {
            ItemEAN.AddColumn("Code", typeof(string), "");
            Products.AddColumn("NewStock", typeof(decimal), 0m);
            Tables.Add(ItemEAN);
            Tables.Add(Products);
        }

        /// <summary>
        /// Loads every ERP item's Id and EAN code.
        /// </summary>
        public void getItemEans()
        {
            ItemEAN.Clear();
            BaseLinkerAPI.DbConnect();
            ItemEAN.Fill(new SqlCommand("select Id, Code from [dbo].[blErpItems]", BaseLinkerAPI.conn));
        }

        /// <summary>
        /// Loads each linked product with its ERP item's stock; with diff only those whose stock
        /// differs from blProducts.Stock.
        /// </summary>
        public void getStock(bool diff)
        {
            Products.Clear();
            BaseLinkerAPI.DbConnect();
            SqlCommand cmd = new SqlCommand("select p.ProductId as BlProdId, e.Stock as NewStock from [dbo].[blProducts] p " +
                " join [dbo].[blErpItems] e on e.Id = p.ErpItemId where @diff = 0 or p.Stock <> e.Stock", BaseLinkerAPI.conn);
            cmd.Parameters.Add(new SqlParameter("@diff", SqlDbType.Bit) { Value = diff });
            Products.Fill(cmd);
        }

        /// <summary>
        /// Writes the stock just sent into blProducts.Stock.
        /// </summary>
        public void updateStock()
        {
            foreach (ProductsRow row in Products)
            {
                SqlCommand cmd = new SqlCommand("update [dbo].[blProducts] set Stock = @Stock where ProductId = @ProductId", BaseLinkerAPI.conn);
                cmd.Parameters.Add(new SqlParameter("@Stock", SqlDbType.Decimal) { Value = row.NewStock });
                cmd.Parameters.Add(new SqlParameter("@ProductId", SqlDbType.Int) { Value = row.BlProdId });
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    BaseLinkerAPI.AddLog("updateStock", "ProductId: " + row.BlProdId + "|" + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Brings blProducts.Price to the ERP item's price; with diff only the rows whose price
        /// differs.
        /// </summary>
        public void getPrices(bool diff)
        {
            BaseLinkerAPI.DbConnect();
            SqlCommand cmd = new SqlCommand("update [dbo].[blProducts] set Price = e.Price from [dbo].[blErpItems] e " +
                " where e.Id = [blProducts].ErpItemId and (@diff = 0 or [blProducts].Price <> e.Price)", BaseLinkerAPI.conn);
            cmd.Parameters.Add(new SqlParameter("@diff", SqlDbType.Bit) { Value = diff });
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                BaseLinkerAPI.AddLog("getPrices", ex.ToString());
            }
        }

        public class ItemEANRow : blDataRow
        {
            internal ItemEANRow(DataRowBuilder rb) : base(rb) { }
            public int Id { get { return Get<int>("Id"); } }
            public string Code { get { return Get<string>("Code"); } }
        }

        public class ProductsRow : blDataRow
        {
            internal ProductsRow(DataRowBuilder rb) : base(rb) { }
            public int BlProdId { get { return Get<int>("BlProdId"); } }
            public decimal NewStock { get { return Get<decimal>("NewStock"); } }
        }
    }
}
