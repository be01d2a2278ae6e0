/*
 * Initializes BaseLinkerAPI, then runs the package, product-table, stock, price and
 * background-query jobs, each only when its BLSettings switch is on. After them it fetches and
 * saves orders and invoices on every run, printing one summary line per job. All orders saved in
 * the run are stamped with the one sync id opened by StartSync and closed by StopSycn. The exit
 * code is 1 when Init fails, otherwise 0.
 */
using System;
using System.IO;
using System.Linq;
using blLib;

namespace Example
{
    /// <summary>
    /// One pass of blLib's jobs, as a caller runs them: the database and the switches come from
    /// BLsett.xml next to the program, the API address from the first argument.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // Nothing else runs without a successful Init, and the failure text is taken from
            // LastException.
            if (!BaseLinkerAPI.Init(true))
            {
                Console.WriteLine("Init failed: " + BaseLinkerAPI.LastException);
                return 1;
            }
            if (args.Length > 0)
                BaseLinkerAPI.server = args[0];
            BLSettings settings = BLSettings.Settings;
            Console.WriteLine("database " + BaseLinkerAPI.SqlServer + ", API " + BaseLinkerAPI.server);

            if (settings.GetPackages)
            {
                JournalList journal = new JournalList();
                journal.Proceed();
                Console.WriteLine("journal: " + journal.JurnalListEvents.Count + " new logs, next log_id " + BaseLinkerAPI.last_log_id);
                new Packages().ProceedAll();
                // Labels are listed from the BL folder under DownloadPaths, subfolders included,
                // and "none" is printed when that folder is missing.
                string labels = Path.Combine(BaseLinkerAPI.DownloadPaths, "BL");
                Console.WriteLine("package labels: " + (Directory.Exists(labels) ? string.Join(", ", Directory.GetFiles(labels, "*", SearchOption.AllDirectories)) : "none"));
            }
            if (settings.PrepareProductTable)
            {
                ProductsList products = new ProductsList();
                products.prepareProductTable();
                Console.WriteLine("product table: " + products.Products.Count + " products of storage " + BaseLinkerAPI.storageId + " read and matched to ERP items by EAN");
            }
            if (settings.UpdateStock)
                Console.WriteLine("stock: " + new ProductsList().UpdateStock(true, BaseLinkerAPI.storageId, "") + " products pushed");
            if (settings.UpdatePrices)
            {
                new ProductsList().UpdatePrices(true);
                Console.WriteLine("prices: blProducts brought to the ERP prices");
            }
            if (settings.RunSqlBgQuery)
            {
                BaseLinkerAPI.makebgQuery(settings.SqlBgQuery);
                Console.WriteLine("background query: " + (BaseLinkerAPI.LastException == "" ? "done" : BaseLinkerAPI.LastException));
            }

            Orders orders = new Orders();
            orders.getOrders(0, 0, 0, true, 1);
            // One sync id covers the whole batch: each order gets it before SaveOrderDb, and the
            // sync is stopped after the loop, also when no orders came back.
            int syncId = BaseLinkerAPI.StartSync("orders");
            foreach (OrderRow order in orders.OrdersList)
            {
                order.SyncId = syncId;
                orders.SaveOrderDb(order);
            }
            BaseLinkerAPI.StopSycn(syncId);
            Console.WriteLine("orders: " + orders.OrdersList.Count + " saved under sync " + syncId + " (" + string.Join(", ", orders.OrdersList.Select(o => o.order_id)) + ")");

            Invoices invoices = new Invoices();
            // The stored last id is read before fetching and again afterwards for the summary, so
            // with a last id of 120 the request starts at 121.
            int lastInvoiceId = invoices.getLastInvoiceId(1);
            invoices.getInvoices(lastInvoiceId + 1, 0, 0, 0, true, 1);
            invoices.InvoiceList.ForEach(invoices.SaveInvoiceDb);
            Console.WriteLine("invoices: " + invoices.InvoiceList.Count + " saved after invoice " + lastInvoiceId + ", last now " + invoices.getLastInvoiceId(1));
            return 0;
        }
    }
}
