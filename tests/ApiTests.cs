using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace blLib.Tests
{
    /// <summary>
    /// Membership in this collection hands the constructor the one shared StandIns instance and
    /// keeps these tests from running alongside the other classes that use it.
    /// </summary>
    [Collection("stand-ins")]
    public class ApiTests
    {
        /// <summary>
        /// Kept only for its Labels directory, which the fixture writes into the settings as the
        /// download path for package labels.
        /// </summary>
        private readonly StandIns standIns;

        public ApiTests(StandIns standIns)
        {
            this.standIns = standIns;
        }

        /// <summary>
        /// Single throws when the lookup returns no order or several, and that fails the calling
        /// test. The instance argument selects the account, which is 1 or 2 in these tests.
        /// </summary>
        private static OrderRow GetOrder(int orderId, int instance)
        {
            Orders orders = new Orders();
            orders.getOrders(0, orderId, 0, true, instance);
            return orders.OrdersList.Single();
        }

        [Fact]
        public void JournalImportSavesNewLogsOnce()
        {
            // The import runs twice. The second pass must add no rows for logs it has already
            // saved, and it must not write an AddLogRow error.
            new JournalList().Proceed();
            new JournalList().Proceed();
            // Three log ids from the sample journal must each appear exactly once. A duplicate
            // would push the count past 3.
            Assert.Equal(3, StandIns.Count("select count(*) from blJurnalList where log_id in (137213601, 137213602, 137213603) and state in (0, 1)"));
            Assert.Equal(0, StandIns.Count("select count(*) from blLogs where Category = 'AddLogRow'"));
        }

        [Fact]
        public void PackagesOfJournalOrdersAreSavedWithTheirLabels()
        {
            // Package 7002 is stored for order 1002 before the journal is read, which gives
            // ProceedAll a stored row to reconcile against what the stub reports.
            BaseLinkerAPI.makebgQuery("insert into blPackages (order_id, OrderDbId, package_id, Status) values (1002, 0, 7002, 0)");
            // The journal import comes first because ProceedAll works on the orders named in the
            // journal rows it saved. Afterwards no journal rows of types 9 or 10 may still be in
            // state 0.
            new JournalList().Proceed();
            new Packages().ProceedAll();
            string label = (string)StandIns.Scalar("select LabelPath from blPackages where order_id = 1001 and package_id = 7001 and courier_package_nr = 'DPD0001' and Status = 0");
            // The label file lands under the download path as BL/1001/dpd_7001.pdf, and its bytes
            // are the text the stub returned for package 7001.
            Assert.Equal("%PDF-1.4 label 7001", File.ReadAllText(standIns.Labels + "/BL/1001/dpd_7001.pdf"));
            Assert.EndsWith("dpd_7001.pdf", label);
            // Order 1002 has no packages any more, so its stored package is marked deleted.
            Assert.Equal(-1, StandIns.Count("select Status from blPackages where order_id = 1002 and package_id = 7002"));
            Assert.Equal(0, StandIns.Count("select count(*) from blJurnalList where log_type in (9, 10) and state = 0"));

            // A second pass matches the stored package instead of adding it again.
            new Packages().UpdateOrderLabels(1001, 0);
            // A count of 2 here would mean the rerun with (1001, 0) inserted a second row for the
            // same package.
            Assert.Equal(1, StandIns.Count("select count(*) from blPackages where package_id = 7001"));
        }

        [Fact]
        public void ProductTableLinksProductsToErpItemsByEan()
        {
            new ProductsList().prepareProductTable();
            // Each product becomes "ProductId ErpItemId Price", joined with | in ProductId order.
            // Product 1 links to ERP item 11 at 10.5, and product 2 links to item 12 at 20.
            Assert.Equal("1 11 10.5|2 12 20", StandIns.Scalar("select group_concat(ProductId || ' ' || ErpItemId || ' ' || Price, '|') from (select * from blProducts order by ProductId)"));
        }

        [Fact]
        public void StockIsPushedAndStoredOnlyWhenItDiffers()
        {
            ProductsList products = new ProductsList();
            products.prepareProductTable();
            // UpdateStock returns how many products it pushed. That is 2 on the first run and 0 on
            // the second, once the stored stock matches.
            Assert.Equal(2, products.UpdateStock(true, "bl_1", ""));
            products.getProducts("bl_1");
            // Storage bl_1 now reports three products. The third, at 9, has no row in blProducts,
            // which holds only the two values 7 and 3.
            Assert.Equal(new decimal[] { 7, 3, 9 }, products.Products.Select(p => p.quantity));
            Assert.Equal("7 3", StandIns.Scalar("select group_concat(Stock, ' ') from (select Stock from blProducts order by ProductId)"));
            Assert.Equal(0, products.UpdateStock(true, "bl_1", ""));
        }

        [Fact]
        public void FailedStockPushKeepsTheStoredStock()
        {
            ProductsList products = new ProductsList();
            products.prepareProductTable();
            // Zeroing the stored stock makes every linked product differ, so each UpdateStock call
            // below has something to push.
            BaseLinkerAPI.makebgQuery("update blProducts set Stock = 0");
            string token = BaseLinkerAPI.token, server = BaseLinkerAPI.server;
            BaseLinkerAPI.token = "bad";
            try
            {
                // The push with the rejected token returns -1.
                Assert.Equal(-1, products.UpdateStock(false, "bl_1", ""));
                // No reply at all fails the push the same way.
                BaseLinkerAPI.token = token;
                // Nothing listens on a freshly freed port, so this request gets no reply.
                BaseLinkerAPI.server = "http://127.0.0.1:" + StandIns.FreePort() + "/connector.php";
                Assert.Equal(-1, products.UpdateStock(false, "bl_1", ""));
            }
            finally
            {
                BaseLinkerAPI.token = token;
                BaseLinkerAPI.server = server;
            }
            // Stored stock is still 0 after both failures, which shows that a value is stored only
            // after a push succeeds.
            Assert.Equal("0 0", StandIns.Scalar("select group_concat(Stock, ' ') from (select Stock from blProducts order by ProductId)"));
        }

        [Fact]
        public void PricesFollowTheErpItems()
        {
            ProductsList products = new ProductsList();
            products.prepareProductTable();
            products.UpdatePrices(true);
            // Product 1 moves from the 10.5 set by prepareProductTable to 12, and product 2 stays
            // at 20.
            Assert.Equal("12 20", StandIns.Scalar("select group_concat(Price, ' ') from (select Price from blProducts order by ProductId)"));
        }

        [Fact]
        public void InventoriesCallReadsTheReply()
        {
            ProductsList products = new ProductsList();
            products.getInventories();
            // The stub's reply lists a single inventory, read here as its id and name.
            Assert.Equal(new[] { "1 Default" }, products.Warehouses.Select(w => w.inventory_id + " " + w.name));
        }

        [Fact]
        public void OrdersAreDownloadedAndSavedWithTheirLines()
        {
            Orders orders = new Orders();
            orders.getOrders(1500, 0, 20, true, 1);
            // With these arguments only order 1002 is returned, not 1001.
            Assert.Equal(new[] { 1002 }, orders.OrdersList.Select(o => o.order_id));
            OrderRow order = orders.OrdersList[0];
            // SaveOrderDb stores the order's SyncId, so a real sync record is opened first and the
            // query below can match its id.
            order.SyncId = BaseLinkerAPI.StartSync("orders");
            // Null user_comments and a null line weight check that saving accepts missing optional
            // fields.
            order.user_comments = null;
            order.products[0].weight = null;
            orders.SaveOrderDb(order);
            // The boolean flags are expected as 1, and the paid amount as 30.5.
            Assert.Equal(1, StandIns.Count("select count(*) from blOrders where order_id = 1002 and SyncId = " + order.SyncId + " and confirmed = 1 and want_invoice = 1 and payment_method_cod = 1 and delivery_city = 'Warszawa' and payment_done = 30.5"));
            Assert.Equal(1, StandIns.Count("select count(*) from blOrdersProducts p join blOrders o on o.Id = p.OrderId where o.order_id = 1002 and p.name = 'Cup' and p.quantity = 2 and p.tax_rate = '23'"));
        }

        [Fact]
        public void OrdersInvoicesAndStatusesGoPastOneHundred()
        {
            // A unique temp file describes one account with 250 orders, 230 invoices and 100
            // statuses, each with a date_confirmed equal to its order id, for a second BaseLinker
            // stub.
            string file = Path.Combine(Path.GetTempPath(), "blLib-paging-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(file, "{\"accounts\": [{\"token\": \"token-paging\", \"orders\": ["
                + string.Join(",", Enumerable.Range(1, 250).Select(i => "{\"order_id\": " + i + ", \"date_confirmed\": " + i + ", \"confirmed\": true}"))
                + "], \"invoices\": [" + string.Join(",", Enumerable.Range(1, 230).Select(i => "{\"invoice_id\": " + i + "}"))
                + "], \"statuses\": [" + string.Join(",", Enumerable.Range(1, 100).Select(i => "{\"id\": " + i + "}")) + "]}]}");
            int port = StandIns.FreePort();
            // A private stub on its own port serves only this file, so the shared stub's sample
            // data is left as it was.
            Process api = StandIns.Start("BaseLinker", port + " " + file);
            string server = BaseLinkerAPI.server, token = BaseLinkerAPI.token;
            BaseLinkerAPI.server = "http://127.0.0.1:" + port + "/connector.php";
            BaseLinkerAPI.token = "token-paging";
            try
            {
                Orders orders = new Orders();
                orders.getOrders(0, 0, 0, true, 1);
                Invoices invoices = new Invoices();
                invoices.getInvoices(1, 0, 0, 0, true, 1);
                // Ids 1 to 250 and 1 to 230 in order, with none missing or repeated, show that the
                // calls keep fetching after the first hundred.
                Assert.Equal(Enumerable.Range(1, 250), orders.OrdersList.Select(o => o.order_id));
                Assert.Equal(Enumerable.Range(1, 230), invoices.InvoiceList.Select(i => i.invoice_id));
                // Statuses come in one reply, however many there are.
                Assert.True(Task.Run(() => orders.getOrderStatusList(1)).Wait(10000), "getOrderStatusList did not return");
                Assert.Equal(Enumerable.Range(1, 100), orders.OrderStatusList.Select(s => s.id));
            }
            finally
            {
                BaseLinkerAPI.server = server;
                BaseLinkerAPI.token = token;
                // The private stub is killed and its file deleted even when an assertion fails.
                api.Kill();
                File.Delete(file);
            }
        }

        [Fact]
        public void OrderAndInvoiceErpIdsAreFoundByOrderId()
        {
            Orders orders = new Orders();
            orders.getOrders(0, 1001, 0, true, 1);
            // ERP id 77 is saved, and then a fresh Orders is loaded, so the value must come from
            // the database rather than from the row in memory.
            orders.OrdersList[0].ErpId = 77;
            orders.SaveOrderDb(orders.OrdersList[0]);
            orders = new Orders();
            orders.getOrders(0, 1001, 0, true, 1);
            orders.LoadDsOrders();
            // The lookups run after LoadDsOrders. Order 1002 has no saved ERP id and yields 0.
            Assert.Equal(new[] { 77, 1001, 0 }, new[] { orders.getErpIdForOrderId(1001), orders.getOrderIdForErpId(77), orders.getErpIdForOrderId(1002) });

            Invoices invoices = new Invoices();
            invoices.getInvoices(0, 0, 1001, 0, true, 1);
            invoices.LoadDsOrders();
            // Invoices loaded for order 1001 find the same ERP id 77 through their own
            // LoadDsOrders.
            Assert.Equal(77, invoices.getErpIdForOrderId(1001));
        }

        [Fact]
        public void OrderStatusAndLineMarkersChangeOnBothAccounts()
        {
            Orders orders = new Orders();
            Assert.True(orders.updateOrderState(1001, 20, 1));
            Assert.Equal(20, GetOrder(1001, 1).order_status_id);
            // updateOrderState returns true when the change succeeds and false for an unknown
            // order such as 9999.
            Assert.False(orders.updateOrderState(9999, 20, 1));

            OrderRow order = GetOrder(1001, 1);
            order.products[0].State = Orders.ImpStates.LackProduct;
            order.products[1].State = Orders.ImpStates.LackRes;
            orders.updateLinesInfo(order, 1);
            order = GetOrder(1001, 1);
            // A LackProduct line gets the prefix [X] and a LackRes line gets [BRAK].
            Assert.Equal(new[] { "[X]Mug", "[BRAK]Plate" }, order.products.Select(p => p.name));
            order.products[0].State = Orders.ImpStates.Ok;
            order.products[1].State = Orders.ImpStates.LackRes;
            orders.updateLinesInfo(order, 1);
            // Setting the first line back to Ok removes its marker, and the unchanged LackRes line
            // keeps a single [BRAK] without doubling it.
            Assert.Equal(new[] { "Mug", "[BRAK]Plate" }, GetOrder(1001, 1).products.Select(p => p.name));

            // Order 2001 exists only on account 2, so these calls must use the second token.
            Assert.True(orders.updateOrderState(2001, 20, 2));
            order = GetOrder(2001, 2);
            order.products[0].State = Orders.ImpStates.LackProduct;
            orders.updateLinesInfo(order, 2);
            order = GetOrder(2001, 2);
            Assert.Equal(new object[] { 20, "[X]Bowl" }, new object[] { order.order_status_id, order.products[0].name });
        }

        [Fact]
        public void StatusListsComeFromEachAccount()
        {
            Orders orders = new Orders();
            orders.getOrderStatusList(1);
            Assert.Equal(new[] { "New", "Sent" }, orders.OrderStatusList.Select(s => s.name));
            orders.getOrderStatusList(2);
            // Each account returns its own list: names New and Sent for account 1, and the single
            // id 10 for account 2.
            Assert.Equal(new[] { 10 }, orders.OrderStatusList.Select(s => s.id));
        }

        [Fact]
        public void BadTokenFailsStatusChangeAndGivesEmptyLists()
        {
            string token = BaseLinkerAPI.token;
            BaseLinkerAPI.token = "bad";
            try
            {
                Orders orders = new Orders();
                // With a rejected token the status change returns false, and the list calls below
                // leave their lists empty without throwing.
                Assert.False(orders.updateOrderState(1001, 20, 1));
                orders.getOrderStatusList(1);
                orders.getOrders(0, 0, 0, true, 1);
                Invoices invoices = new Invoices();
                invoices.getInvoices(0, 0, 0, 0, true, 1);
                Assert.Equal(new[] { 0, 0, 0 }, new[] { orders.OrderStatusList.Count, orders.OrdersList.Count, invoices.InvoiceList.Count });
            }
            finally
            {
                BaseLinkerAPI.token = token;
            }
        }

        [Fact]
        public void InvoicesAreSavedOnceWithTheirErpIds()
        {
            Invoices invoices = new Invoices();
            // Starting from the last saved invoice id for account 1 returns only the new invoices
            // 501 and 502.
            invoices.getInvoices(invoices.getLastInvoiceId(1), 0, 0, 0, true, 1);
            Assert.Equal(new[] { 501, 502 }, invoices.InvoiceList.Select(i => i.invoice_id));
            invoices.InvoiceList[0].ErpId = 88;
            // A null postfix checks that a missing optional field can still be saved.
            invoices.InvoiceList[1].postfix = null;
            invoices.InvoiceList.ForEach(invoices.SaveInvoiceDb);
            // Saving 501 a second time must not add a row, and exactly one SaveInvoiceDb log row
            // is expected afterwards.
            invoices.SaveInvoiceDb(invoices.InvoiceList[0]);
            // Invoice 502 is now the last id, 501 carries ERP id 88, and 502 has none, which reads
            // as 0.
            Assert.Equal(new[] { 502, 88, 0 }, new[] { invoices.getLastInvoiceId(1), invoices.getErpIdForInvoiceId(501), invoices.getErpIdForInvoiceId(502) });
            // Items are stored as JSON text, so the test matches the "tax_rate":23 fragment.
            Assert.Equal(1, StandIns.Count("select count(*) from blInvoices where invoice_id = 501 and items like '%\"tax_rate\":23%'"));
            Assert.Equal(1, StandIns.Count("select count(*) from blLogs where Category = 'SaveInvoiceDb'"));
        }
    }
}
