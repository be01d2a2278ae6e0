// Stand-in for the BaseLinker web API (connector.php), which can't be had here. An HttpListener on
// 127.0.0.1 takes the POSTed form fields token, method and parameters (JSON) and answers JSON as
// the API does, from a JSON data file loaded at start; changes are kept in memory only.
// The file holds accounts, each with its token, orders (with products), statuses, invoices, logs,
// packages (by order_id), labels (by package_id), storages (products by storage_id), inventories.
// Usage: BaseLinker <port> <data file>
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;

static class Program
{
    static JsonObject data;

    static void Main(string[] args)
    {
        data = JsonNode.Parse(File.ReadAllText(args[1])).AsObject();
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        listener.Start();
        Console.WriteLine("BaseLinker API stand-in listening on http://127.0.0.1:" + args[0] + "/connector.php");
        while (true)
        {
            HttpListenerContext ctx = listener.GetContext();
            using (ctx.Response)
            {
                if (ctx.Request.Url.AbsolutePath != "/connector.php")
                {
                    ctx.Response.StatusCode = 404;
                    continue;
                }
                var form = HttpUtility.ParseQueryString(new StreamReader(ctx.Request.InputStream).ReadToEnd());
                JsonObject reply;
                try { reply = Answer(form["token"] ?? ctx.Request.Headers["X-BLToken"], form["method"], form["parameters"]); }
                catch (Exception ex) { reply = Error("ERROR_BAD_PARAMETERS", ex.Message); }
                byte[] body = Encoding.UTF8.GetBytes(reply.ToJsonString());
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(body);
            }
        }
    }

    static JsonObject Error(string code, string message)
    {
        return new JsonObject { ["status"] = "ERROR", ["error_code"] = code, ["error_message"] = message };
    }

    static JsonObject Success(params (string Key, JsonNode Value)[] fields)
    {
        var reply = new JsonObject { ["status"] = "SUCCESS" };
        foreach (var f in fields) reply[f.Key] = f.Value?.DeepClone();
        return reply;
    }

    static int Int(JsonNode node)
    {
        return node == null ? 0 : (int)decimal.Parse(node.ToJsonString().Trim('"'), System.Globalization.CultureInfo.InvariantCulture);
    }

    static IEnumerable<JsonObject> List(JsonNode node)
    {
        return node == null ? Enumerable.Empty<JsonObject>() : node.AsArray().Select(n => n.AsObject());
    }

    static JsonArray Array(IEnumerable<JsonObject> items)
    {
        return new JsonArray(items.Select(i => i.DeepClone()).ToArray());
    }

    static JsonObject Answer(string token, string method, string parameters)
    {
        JsonObject account = List(data["accounts"]).FirstOrDefault(a => (string)a["token"] == token);
        if (account == null) return Error("ERROR_BAD_TOKEN", "Invalid user token");
        JsonNode parsed = string.IsNullOrEmpty(parameters) ? null : JsonNode.Parse(parameters);
        JsonObject p = parsed as JsonObject ?? new JsonObject();
        // A 0 or absent filter means no filter.
        bool Match(JsonObject item, string filter, string field = null) => Int(p[filter]) == 0 || Int(item[field ?? filter]) == Int(p[filter]);
        JsonObject order = List(account["orders"]).FirstOrDefault(o => Int(o["order_id"]) == Int(p["order_id"]));
        switch (method)
        {
            case "getOrders":
                return Success(("orders", Array(List(account["orders"])
                    .Where(o => Match(o, "order_id") && Match(o, "status_id", "order_status_id") && Int(o["date_confirmed"]) >= Int(p["date_confirmed_from"]))
                    .Where(o => p["get_unconfirmed_orders"]?.GetValue<bool>() == true || o["confirmed"]?.GetValue<bool>() == true)
                    .OrderBy(o => Int(o["date_confirmed"])).Take(100))));
            case "getOrderStatusList":
                return Success(("statuses", account["statuses"]));
            case "setOrderStatus":
                if (order == null) return Error("ERROR_ORDER_NOT_FOUND", "Order not found");
                order["order_status_id"] = Int(p["status_id"]);
                return Success();
            case "setOrderProductFields":
                JsonObject product = order == null ? null : List(order["products"]).FirstOrDefault(l => Int(l["order_product_id"]) == Int(p["order_product_id"]));
                if (product == null) return Error("ERROR_ORDER_PRODUCT_NOT_FOUND", "Order product not found");
                foreach (var field in p.Where(f => f.Key != "order_id" && f.Key != "order_product_id").ToList())
                    product[field.Key] = field.Value?.DeepClone();
                return Success();
            case "getInvoices":
                return Success(("invoices", Array(List(account["invoices"])
                    .Where(i => Match(i, "invoice_id") && Match(i, "order_id") && Match(i, "series_id"))
                    .Where(i => Int(i["invoice_id"]) >= Int(p["id_from"]) && Int(i["date_add"]) >= Int(p["date_from"]))
                    .OrderBy(i => Int(i["invoice_id"])).Take(100))));
            case "getJournalList":
                int[] types = p["logs_types"]?.AsArray().Select(Int).ToArray() ?? new int[0];
                return Success(("logs", Array(List(account["logs"])
                    .Where(l => Int(l["log_id"]) >= Int(p["last_log_id"]) && Match(l, "order_id") && (types.Length == 0 || types.Contains(Int(l["log_type"]))))
                    .OrderBy(l => Int(l["log_id"])).Take(100))));
            case "getOrderPackages":
                if (order == null) return Error("ERROR_ORDER_NOT_FOUND", "Order not found");
                return Success(("packages", account["packages"]?[Int(p["order_id"]).ToString()] ?? new JsonArray()));
            case "getLabel":
                JsonNode label = account["labels"]?[Int(p["package_id"]).ToString()];
                if (label == null) return Error("ERROR_PACKAGE_NOT_FOUND", "Package not found");
                return Success(("extension", label["extension"]), ("label", label["label"]));
            case "getProductsList":
                JsonNode storage = account["storages"]?[(string)p["storage_id"] ?? ""];
                if (storage == null) return Error("ERROR_STORAGE_NOT_FOUND", "Storage not found");
                int page = Math.Max(Int(p["page"]), 1);
                return Success(("storage_id", p["storage_id"]), ("products", Array(List(storage).Skip((page - 1) * 1000).Take(1000))));
            case "updateProductsQuantity":
                JsonNode stock = account["storages"]?[(string)p["storage_id"] ?? ""];
                if (stock == null) return Error("ERROR_STORAGE_NOT_FOUND", "Storage not found");
                int counter = 0;
                var warnings = new JsonObject();
                // Each entry is read as product id, variant id and quantity, but the variant id is
                // never used, so a variant's quantity is set on the product itself. The BaseLinker
                // API updates the variant instead.
                foreach (JsonArray entry in p["products"].AsArray().Cast<JsonArray>())
                {
                    JsonObject item = List(stock).FirstOrDefault(s => Int(s["product_id"]) == Int(entry[0]));
                    if (item == null) { warnings[Int(entry[0]).ToString()] = "Product not found"; continue; }
                    item["quantity"] = Int(entry[2]);
                    counter++;
                }
                return Success(("counter", counter), ("warnings", warnings));
            case "getInventories":
                return Success(("warehouses", account["inventories"] ?? new JsonArray()));
            default:
                return Error("ERROR_UNKNOWN_METHOD", "An unknown method");
        }
    }
}
