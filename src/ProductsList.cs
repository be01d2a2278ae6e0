/*
 * Keeps product data in step between the remote API and local SQL Server tables.
 * prepareProductTable empties blProducts and pages through all products of
 * BaseLinkerAPI.storageId. It matches each product's EAN against dsProducts.ItemEAN and records
 * each matched pair, with price and quantity, through the blAddProduct procedure. UpdateStock
 * loads stock rows through dsProducts.getStock and pushes them to updateProductsQuantity in
 * batches of at most 1000. It calls dsProducts.updateStock only when every batch succeeded. SQL
 * calls use the shared BaseLinkerAPI.conn, which prepareProductTable opens through DbConnect.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using RestSharp;
using RestSharp.Serializers;

namespace blLib
{
  public class ProductsList
  {
    public List<Product> Products { get; set; }
    public List<Warehouse> Warehouses { get; set; }
    /// <summary>
    /// Source of the EAN list used for matching and of the stock rows sent by UpdateStock.
    /// </summary>
    private dsProducts dsProducts = new dsProducts();

    /// <summary>
    /// Requests page 1, 2, 3 and so on until a page comes back failed or empty. A failure part-way
    /// through ends the loop silently, keeping the pages gathered so far.
    /// </summary>
    public void getProducts(string storageId)
    {
      string methodName = "getProductsList";
      Products = new List<Product>();
      int page = 1;
      while (true)
      {
        ProductListParms Parms = new ProductListParms();
        Parms.storage_id = storageId;
        Parms.page = page;

        var serializer = new RestSharp.Serializers.JsonSerializer();
        var jsonParms = serializer.Serialize(Parms);

        var client = new RestClient(BaseLinkerAPI.server);
        var request = new RestRequest();
        request.AddParameter("token", BaseLinkerAPI.token);
        request.AddParameter("method", methodName);
        request.AddParameter("parameters", jsonParms);
        var response = client.Post<ProductListData>(request);
        if (response.Data != null && response.Data.status == "SUCCESS" && response.Data.products != null && response.Data.products.Count > 0)
        {
          Products.AddRange(response.Data.products);
        }
        else
        {
          return;
        }
        page++;
      }
    }

    /// <summary>
    /// Makes a single call with empty JSON parameters. On any failure, Warehouses is left as an
    /// empty list.
    /// </summary>
    public void getInventories()
    {
      string methodName = "getInventories";
      Warehouses = new List<Warehouse>();
      var client = new RestClient(BaseLinkerAPI.server);
      var request = new RestRequest();
      request.AddParameter("token", BaseLinkerAPI.token);
      request.AddParameter("method", methodName);
      request.AddParameter("parameters", "{}");
      var response = client.Post<InventoriesData>(request);
      if (response.Data != null && response.Data.status == "SUCCESS" && response.Data.warehouses != null && response.Data.warehouses.Count > 0)
      {
        Warehouses.AddRange(response.Data.warehouses);
      }

    }


    /// <summary>
    /// Runs blAddProduct with typed parameters on the shared connection. On error, the values are
    /// written to the log file and the exception is not rethrown.
    /// </summary>
    public void saveProductErpRel(int ProductId, int ErpItemId, decimal Price, decimal Stock)
    {
      string sqlCmd = "exec dbo.blAddProduct @ProductId, @ErpItemId, @Price, @Stock;";

      SqlParameter ProductIdParm = new SqlParameter("@ProductId", System.Data.SqlDbType.Int);
      ProductIdParm.Value = ProductId;

      SqlParameter ErpItemIdParm = new SqlParameter("@ErpItemId", System.Data.SqlDbType.Int);
      ErpItemIdParm.Value = ErpItemId;

      SqlParameter PriceParm = new SqlParameter("@Price", System.Data.SqlDbType.Decimal);
      PriceParm.Value = Price;

      SqlParameter StockParm = new SqlParameter("@Stock", System.Data.SqlDbType.Decimal);
      StockParm.Value = Stock;

      SqlCommand cmd = new SqlCommand(sqlCmd, BaseLinkerAPI.conn);
      cmd.Parameters.Add(ProductIdParm);
      cmd.Parameters.Add(ErpItemIdParm);
      cmd.Parameters.Add(PriceParm);
      cmd.Parameters.Add(StockParm);
      try
      {
        cmd.ExecuteNonQuery();
      }
      catch (Exception)
      {
        BaseLinkerAPI.WriteToFile(@"ERROR saveProductErpRel : " + ProductId + "," + ErpItemId + "," + Price + "," + Stock);

      };
    }

    public void prepareProductTable()
    {
      if (BaseLinkerAPI.DbConnect())
      {
        // The table is cleared before fetching, so if the product request fails, blProducts stays
        // empty.
        ClearProductsTable();
        getProducts(BaseLinkerAPI.storageId);
        dsProducts.getItemEans();
        BaseLinkerAPI.WriteToFile(@"getProducts for: " + BaseLinkerAPI.storageId + @" ilość produktów " + Products.Count + @" Produktów ERP: " + dsProducts.ItemEAN.Count);
        foreach (Product prod in Products)
        {
          if (!String.IsNullOrEmpty(prod.ean))
          {

            try
            {
              // First throws when no ERP item has this EAN, and the empty catch then skips the
              // product. When several items share the EAN, only the first is used.
              var erpIe = dsProducts.ItemEAN.Where(ie => ie.Code == prod.ean).First();

              if (erpIe != null)
              {
                saveProductErpRel(prod.product_id, erpIe.Id, prod.price_brutto, prod.quantity);
              };
            }
            catch
            {
            };
          }
        }
      }

    }

    /// <summary>
    /// Deletes every row, and any error is swallowed without logging.
    /// </summary>
    public void ClearProductsTable()
    {
      string sqlCmd = "delete [dbo].[blProducts]";
      SqlCommand cmd = new SqlCommand(sqlCmd, BaseLinkerAPI.conn);
      try
      {
        cmd.ExecuteNonQuery();
      }
      catch
      {
      };
    }

    public void UpdatePrices(bool diff)
    {
      dsProducts.getPrices(diff);
    }

    /// <summary>
    /// Returns the number of stock rows when every batch succeeds and -1 when any batch fails. With
    /// no rows, it sends no request and returns 0. Later batches are still sent after a failure,
    /// but updateStock is then skipped.
    /// </summary>
    public int UpdateStock(bool diff, string storageId, string inventory_id)
    {
      dsProducts.getStock(diff);


      string methodName = "updateProductsQuantity";
      int i = 0;
      bool isSuccess = true;
      while (i < dsProducts.Products.Count)
      {
        string jsonParms = "{ ";
        jsonParms += "\"inventory_id\": \"" + inventory_id + "\",";

        jsonParms += "\"products\": {";
        // Holds the payload sent in the request: storage_id followed by a products array of
        // [BlProdId, 0, stock] triples.
        string jsonParmsERP = "{ " + "\"storage_id\" : \"" + storageId + "\", " + "\"products\":[ ";

        int j = 0;
        // Each outer pass takes up to 1000 rows, so 2500 rows go out as batches of 1000, 1000 and
        // 500 in three requests.
        while (j < 1000 && i < dsProducts.Products.Count)
        {
          var productsRow = dsProducts.Products[i];
          // Commas go between entries, never before the first one.
          if (j != 0)
          {
            jsonParms += ",";
            jsonParmsERP += ",";
          }
          // Math.Round uses banker's rounding by default, so 3.6 becomes 4 and 2.5 becomes 2.
          int stockErp = (int)Math.Round(productsRow.NewStock);

          jsonParms += "\"" + productsRow.BlProdId + "\": { \"" + storageId + "\": " + productsRow.NewStock + "}";

          jsonParmsERP += "[" + productsRow.BlProdId + ",0," + stockErp + "]";

          j++;
          i++;
        }
        jsonParms += "}";
        jsonParms += "}";
        jsonParmsERP += "]}";

        var client = new RestClient(BaseLinkerAPI.server);
        var request = new RestRequest();
        request.AddParameter("token", BaseLinkerAPI.token);
        request.AddParameter("method", methodName);
        request.AddParameter("parameters", jsonParmsERP);
        var response = client.Post<ProductInventoryStockRes>(request);

        if (response.Data != null && response.Data.status == "SUCCESS")
        {
          BaseLinkerAPI.WriteToFile(@"Upddate Stock Counter: " + response.Data.counter);
        }
        else
        {
          isSuccess = false;
          BaseLinkerAPI.WriteToFile(@"ERROR UpdateStock: " + response.Content);
        }
      }
      if (isSuccess) dsProducts.updateStock();
      if (!isSuccess) return -1;
      return dsProducts.Products.Count;
    }
  }

  /// <summary>
  /// Response of updateProductsQuantity; on success, counter is written to the log file.
  /// </summary>
  public class ProductInventoryStockRes
  {
    public String status { get; set; }
    public int counter { get; set; }
    public string warnings { get; set; }
  }

  /// <summary>
  /// Serialized as the parameters of each getProductsList page request.
  /// </summary>
  public class ProductListParms
  {
    public string storage_id { get; set; }
    public int page { get; set; }
  }

  /// <summary>
  /// One product from getProductsList. Its ean is matched against ERP codes, and its price_brutto
  /// and quantity are stored through blAddProduct.
  /// </summary>
  public class Product
  {
    public int product_id { get; set; }
    public string ean { get; set; }
    public string sku { get; set; }
    public string name { get; set; }
    public decimal quantity { get; set; }
    public decimal price_brutto { get; set; }
  }

  public class ProductListData
  {
    public string status { get; set; }
    public string storage_id { get; set; }
    public List<Product> products { get; set; }
  }

  public class InventoriesData
  {
    public String status { get; set; }
    public List<Warehouse> warehouses { get; set; }
  }

  /// <summary>
  /// One inventory entry returned by getInventories.
  /// </summary>
  public class Warehouse
  {
    public int inventory_id { get; set; }
    public string name { get; set; }
    public string description { get; set; }
    public List<string> languages { get; set; }
    public string default_language { get; set; }
    public List<int> price_groups { get; set; }
    public int default_price_group { get; set; }
    public List<string> warehouses { get; set; }
    public string default_warehouse { get; set; }
    public bool reservations { get; set; }
    public bool is_default { get; set; }
  }
}
