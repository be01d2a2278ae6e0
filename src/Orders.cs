/*
 * Pulls orders and the order-status list from a remote JSON API through RestSharp, writes status
 * changes and marked line names back to it, and stores orders with their lines in two SQL Server
 * tables. Each remote call builds a fresh RestClient, serializes a small parameter class into the
 * "parameters" form field, picks a token by instance and treats a reply status of "SUCCESS" as
 * success. getOrders fills OrdersList page by page, and LoadDsOrders then passes its order ids to
 * dsOrders for the ErpId and order id lookups. updateLinesInfo reads each line's State to rename
 * lines remotely. SaveOrderDb inserts one order over BaseLinkerAPI.conn, takes the new row's
 * identity and inserts each line under it through SaveOrderProductDb. The two update methods and
 * both save methods catch exceptions and log them through BaseLinkerAPI.AddLog, while getOrders,
 * getOrderStatusList and updateLinesInfo let exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.SqlClient;
using RestSharp;
using RestSharp.Serializers;

namespace blLib
{
    /// <summary>
    /// Holds the fetched orders and statuses between calls, so getOrders must run before
    /// LoadDsOrders has any ids to pass on.
    /// </summary>
    public class Orders
    {
        #region Order Statuses
        /// <summary>
        /// updateLinesInfo puts these markers in front of a line name and strips them on every
        /// pass, so calling it again doesn't stack them: "[BRAK]Widget" becomes "Widget" before the
        /// new marker is chosen.
        /// </summary>
        public static string LackString = "[BRAK]";
        public static string NoCart = "[X]";
        /// <summary>
        /// In updateLinesInfo only LackProduct and LackRes add a marker; Ok, Error and None leave
        /// the name bare with any old marker removed. OrderProduct.State starts as None.
        /// </summary>
        public enum ImpStates
        {
            Ok,         //stan normalny, na magazynie jest wszystko
            LackRes,    //[BRAK] - brak zasobu z zasobami
            LackProduct,//[X] - brak produktu, nie ma go na magazynie, trzeba zamówić
            Error,      //problem wewnętrzny
            None        //nierozpoznany stan
        }
        #endregion
        /// <summary>
        /// Created with the object; LoadDsOrders passes it the ids from OrdersList, and the two id
        /// lookups below read from it.
        /// </summary>
        public dsOrders dsOrders = new dsOrders();
        /// <summary>
        /// Null until getOrders or a caller sets it; getOrders appends to it unless clearList is
        /// set, then removes duplicate order ids.
        /// </summary>
        public List<OrderRow> OrdersList { get; set; }
        /// <summary>
        /// Replaced by a new list on each getOrderStatusList call, so it is empty rather than null
        /// when that call returns early.
        /// </summary>
        public List<OrderStatusRow> OrderStatusList { get; set; }

        /// <summary>
        /// Sets an order's status through setOrderStatus and returns true only for a "SUCCESS"
        /// reply. instance 1 uses BaseLinkerAPI.token, 2 uses token2, and any other value sends the
        /// request with no token at all.
        /// </summary>
        public bool updateOrderState(int orderId, int stateId, int instance)
        {
            string method = "setOrderStatus";
            try
            {

                OrderStatusParms Opr = new OrderStatusParms();
                Opr.status_id = stateId;
                Opr.order_id = orderId;


                // The API takes its arguments as one JSON string in the "parameters" form field,
                // so the parameter object is serialized here rather than added field by field.
                JsonSerializer serializer = new JsonSerializer();
                string parms = serializer.Serialize(Opr);


                // A new client per call means the default header set below affects only this
                // request; the token goes both as a form field and as the X-BLToken header.
                RestClient client = new RestClient(BaseLinkerAPI.server);
                var req = new RestRequest();
                if (instance == 1)
                {

                    req.AddParameter("token", BaseLinkerAPI.token);
                    client.AddDefaultHeader("X-BLToken", BaseLinkerAPI.token);
                }
                else if (instance == 2)
                {
                    req.AddParameter("token", BaseLinkerAPI.token2);
                    client.AddDefaultHeader("X-BLToken", BaseLinkerAPI.token2);
                }

                req.AddParameter("method", method);
                req.AddParameter("parameters", parms);

                // Post reads the reply into OrderStatusData, of which only status is used.
                IRestResponse<OrderStatusData> Resp = client.Post<OrderStatusData>(req);
                // Any failure, including a null Resp.Data from an unreadable reply, ends in the
                // catch, which logs it, and returns false; callers only learn success or failure,
                // never the reason.
                if (Resp.Data.status == "SUCCESS")
                    return true;


            }
            catch (Exception e)
            {
                BaseLinkerAPI.AddLog("updateOrderState", e.ToString());
            }
            return false;

        }


        /// <summary>
        /// Loads list of B2B orders for getting REST ERP ids
        /// </summary>
        public void LoadDsOrders()
        {
            // When OrdersList is null or empty, dsOrders is not touched at all.
            if (OrdersList != null && OrdersList.Count > 0)
            {
                List<int> ids = new List<int>();
                foreach (OrderRow ord in OrdersList)
                {
                    // Ids go in OrdersList order; after getOrders they are already unique.
                    ids.Add(ord.order_id);

                }
                if (ids.Count > 0)
                    dsOrders.GetOrders(ids.ToArray());
            }

        }
        /// <summary>
        /// Gets ErpId of B2B REST object for orderId
        /// </summary>
        /// <param name="order_id">B2B REST order id</param>
        /// <returns>ErpId or 0 if can't find</returns>
        public int getErpIdForOrderId(int order_id)
        {
            return dsOrders.getErpIdForOrderId(order_id);
        }
        /// <summary>
        /// Gets OrderId of baselinker order. For getting OrderId for sent order (ErpId from sent message)
        /// </summary>
        /// <param name="ErpId">ErpId (orderId from sent message)</param>
        /// <returns>OrderId of baselinker order</returns>
        public int getOrderIdForErpId(int ErpId)
        {
            return dsOrders.getOrderIdForErpId(ErpId);
        }

        /// <summary>
        /// Zmienia nazwy pozycji na banerki w zależności od status kompletacji pozycji
        /// </summary>
        /// <param name="oRow">Dane zamówienia, parametr przujmuje odpowiednie dane z tablicy OrdersList z obiektu Orders</param>
        public void updateLinesInfo(OrderRow oRow, int instance)
        {
            // Nothing is caught here: a null products list or a null line name throws to the
            // caller. Each changed line costs one remote call, and the result of
            // updateProductLineName is ignored, so a failed rename shows only in the log.
            foreach (OrderProduct orderP in oRow.products)
            {
                string name = orderP.name;
                // Replace removes the markers wherever they occur in the name, not only at the
                // front.
                name = name.Replace(LackString, "").Replace(NoCart, ""); //lipa, ale działa
                // Both checks test the same State, so at most one marker is added: NoCart for
                // LackProduct, LackString for LackRes.
                if (orderP.State == Orders.ImpStates.LackProduct)
                    name = NoCart + name;
                if (orderP.State == Orders.ImpStates.LackRes)
                    name = LackString + name;
                // Example: "[BRAK]Widget" with LackProduct is stripped to "Widget", becomes
                // "[X]Widget", differs from the stored name and is sent; "Widget" with Ok stays
                // "Widget" and no call is made.
                if (name != orderP.name)
                {
                    updateProductLineName(oRow.order_id, orderP.order_product_id, name, instance);
                }
            }
        }
        /// <summary>
        /// Renames one order line through setOrderProductFields with the same token choice by
        /// instance as updateOrderState; returns true only on a "SUCCESS" reply, and logs and
        /// returns false on any exception.
        /// </summary>
        public bool updateProductLineName(int order_id, int order_product_id, string name, int instance)
        {
            string method = "setOrderProductFields";
            try
            {

                OrderProductParms Opr = new OrderProductParms();
                Opr.order_id = order_id;
                Opr.order_product_id = order_product_id;
                Opr.name = name;


                JsonSerializer serializer = new JsonSerializer();
                string parms = serializer.Serialize(Opr);


                RestClient client = new RestClient(BaseLinkerAPI.server);
                var req = new RestRequest();
                if (instance == 1)
                {
                    client.AddDefaultHeader("X-BLToken", BaseLinkerAPI.token);
                    req.AddParameter("token", BaseLinkerAPI.token);
                }
                else if (instance == 2)
                {
                    client.AddDefaultHeader("X-BLToken", BaseLinkerAPI.token2);
                    req.AddParameter("token", BaseLinkerAPI.token2);
                }


                req.AddParameter("method", method);
                req.AddParameter("parameters", parms);

                // The reply is read as OrderStatusData because only its status field is checked.
                IRestResponse<OrderStatusData> Resp = client.Post<OrderStatusData>(req);
                // An unreadable reply leaves Resp.Data null, which throws here and lands in the
                // catch.
                if (Resp.Data.status == "SUCCESS")
                    return true;


            }
            catch (Exception e)
            {
                BaseLinkerAPI.AddLog("updateProductLineName", e.ToString());
            }
            return false;

        }
        /// <summary>
        /// Fetches orders into OrdersList. With orderId not 0 it asks for that one order; otherwise
        /// it pages by status_id through orders confirmed after last_confirmed. Unlike the other
        /// calls, any instance other than 1 uses token2, and exceptions are not caught.
        /// </summary>
        public void getOrders(int last_confirmed, int orderId, int status_id, bool clearList, int instance)
        {
            string method = "getOrders";
            // With clearList false, the new orders go after those already held, and the duplicate
            // pass at the end covers both.
            if (clearList || OrdersList == null)
                OrdersList = new List<OrderRow>();
            while (true)
            {


                // A fresh OrdersParms per pass picks up the last_confirmed moved at the end of the
                // previous page.
                OrdersParms Op = new OrdersParms();
                // With an order id the loop still runs, but last_confirmed never moves, so it ends
                // once a reply has fewer than 100 orders.
                if (orderId != 0)
                    Op.order_id = orderId;
                else
                {
                    //brak orderId - pobieramy wg statusu i potwierdzenia
                    Op.status_id = status_id;
                    Op.get_unconfirmed_orders = false;
                    // Example: last_confirmed 1000 asks for orders from 1001; if that page ends
                    // with an order confirmed at 1500, the next page asks from 1501.
                    Op.date_confirmed_from = last_confirmed + 1;
                }

                JsonSerializer serializer = new JsonSerializer();
                string parms = serializer.Serialize(Op);


                RestClient client = new RestClient(BaseLinkerAPI.server);
                var req = new RestRequest();
                if (instance == 1)
                {
                    client.AddDefaultHeader("X-BLToken", BaseLinkerAPI.token);
                    req.AddParameter("token", BaseLinkerAPI.token);
                }
                else
                {
                    client.AddDefaultHeader("X-BLToken", BaseLinkerAPI.token2);
                    req.AddParameter("token", BaseLinkerAPI.token2);
                }
                req.AddParameter("method", method);
                req.AddParameter("parameters", parms);


                IRestResponse<OrdersData> Resp = client.Post<OrdersData>(req);
                // A reply without SUCCESS, with no orders, or unreadable (Resp.Data null) ends
                // paging.
                if (Resp.Data != null && Resp.Data.status == "SUCCESS" && Resp.Data.orders != null && Resp.Data.orders.Count > 0)
                {
                    OrdersList.AddRange(Resp.Data.orders);
                    // The next page starts after the last confirmation time of this one; the API
                    // returns orders oldest first.
                    if (orderId == 0)
                        last_confirmed = Resp.Data.orders.Last().date_confirmed;
                }
                else
                    break;
                // Stops paging when a page comes back with fewer than 100 orders, taken as the
                // last page, or once more than 500 orders have been collected, so one call can
                // return somewhat over 500.
                if (Resp.Data.orders.Count < 100 || OrdersList.Count > 500)
                    break;

            }
            // Walks from the end so RemoveAt doesn't shift unvisited items, keeping the last copy
            // of each order id: ids 5, 7, 5 keep index 2 and index 1 and drop index 0, leaving 7,
            // 5. ids.Contains scans the list, so this pass grows with the square of the count.
            List<int> ids = new List<int>();
            for (int i = OrdersList.Count - 1; i >= 0; i--)
            {
                if (ids.Contains(OrdersList[i].order_id))
                    OrdersList.RemoveAt(i);
                else
                    ids.Add(OrdersList[i].order_id);
            }
        }
        /// <summary>
        /// Loads the status list for one instance. Returns at once, leaving the list empty, when
        /// that instance's token is null or empty; any instance other than 1 or 2 sends no token.
        /// Exceptions are not caught.
        /// </summary>
        public void getOrderStatusList(int instance)
        {
            string method = "getOrderStatusList";
            OrderStatusList = new List<OrderStatusRow>();
            while (true)
            {



                RestClient client = new RestClient(BaseLinkerAPI.server);
                var req = new RestRequest();
                if (instance == 1)
                {
                    if (string.IsNullOrEmpty(BaseLinkerAPI.token))
                        return;
                    client.AddDefaultHeader("X-BLToken", BaseLinkerAPI.token);
                    req.AddParameter("token", BaseLinkerAPI.token);
                }
                else if (instance == 2)
                {
                    if (string.IsNullOrEmpty(BaseLinkerAPI.token2))
                        return;
                    client.AddDefaultHeader("X-BLToken", BaseLinkerAPI.token2);
                    req.AddParameter("token", BaseLinkerAPI.token2);
                }
                req.AddParameter("method", method);
                // The method takes no arguments, so an empty JSON array is sent as parameters.
                req.AddParameter("parameters", "[]");

                IRestResponse<OrderStatusListData> Resp = client.Post<OrderStatusListData>(req);
                // A failed or unreadable reply leaves OrderStatusList empty.
                if (Resp.Data != null && Resp.Data.status == "SUCCESS")
                {
                    if (Resp.Data.statuses != null && Resp.Data.statuses.Count > 0)
                    {

                        OrderStatusList.AddRange(Resp.Data.statuses);

                    }
                    else
                        break;
                    // The API returns every status in one reply and the request has no page
                    // parameter, so one call is enough.
                    break;
                }
                else
                    break;

            }
        }



        /// <summary>
        /// Inserts one order into blOrders and then each of its lines into blOrdersProducts under
        /// the new row's identity value, not under order_id. ExecuteScalar needs BaseLinkerAPI.conn
        /// open; a closed connection ends in the logged catch with nothing saved. row.products must
        /// be non-null once the insert succeeds, since the line loop is outside the try.
        /// </summary>
        public void SaveOrderDb(OrderRow row)
        {

            #region insert String -Order insert in db
            // The trailing SELECT SCOPE_IDENTITY() makes the scalar result the identity of the row
            // just inserted; TS comes from the server's CURRENT_TIMESTAMP, not from the row.
            string sqlInsert = "INSERT INTO[dbo].[blOrders] " +
                "([order_id],[shop_order_id],[external_order_id],[order_source],[order_source_id],[order_source_info]" +
                ",[order_status_id],[date_add] " +
                ",[date_confirmed],[date_in_status],[confirmed],[user_login],[currency],[payment_method],[payment_method_cod],[payment_done] " +
                ",[user_comments],[admin_comments],[email],[phone] " +
                ",[delivery_method],[delivery_price],[delivery_package_module],[delivery_package_nr],[delivery_fullname],[delivery_company] " +
                ",[delivery_address],[delivery_postcode],[delivery_city],[delivery_country] " +
                ",[delivery_country_code],[delivery_point_id],[delivery_point_name],[delivery_point_address],[delivery_point_postcode],[delivery_point_city] " +
                ",[invoice_fullname],[invoice_company],[invoice_nip],[invoice_address],[invoice_postcode],[invoice_city],[invoice_country],[invoice_country_code] " +
                ",[want_invoice],[extra_field_1],[extra_field_2],[order_page],[pick_state],[pack_state],[ErpId], SyncId, TS) " +
                " VALUES " +
                " (@order_id, @shop_order_id, @external_order_id, @order_source, @order_source_id, @order_source_info, @order_status_id, @date_add " +
                " , @date_confirmed, @date_in_status, @confirmed, @user_login, @currency, @payment_method, @payment_method_cod, @payment_done " +
                " , @user_comments, @admin_comments, @email, @phone " +
                " , @delivery_method, @delivery_price, @delivery_package_module, @delivery_package_nr, @delivery_fullname, @delivery_company " +
                " , @delivery_address, @delivery_postcode, @delivery_city, @delivery_country " +
                " , @delivery_country_code, @delivery_point_id, @delivery_point_name, @delivery_point_address, @delivery_point_postcode, @delivery_point_city " +
                " , @invoice_fullname, @invoice_company, @invoice_nip, @invoice_address, @invoice_postcode, @invoice_city, @invoice_country, @invoice_country_code " +
                " , @want_invoice, @extra_field_1, @extra_field_2, @order_page, @pick_state, @pack_state, @ErpId, @SyncId, CURRENT_TIMESTAMP); SELECT SCOPE_IDENTITY();";

            SqlCommand sqlComInsert = new SqlCommand(sqlInsert, BaseLinkerAPI.conn);
            // Parameters given an SqlDbType are typed explicitly; the others infer their type from
            // the value, so strings go as text and shop_order_id and order_source_id, both int, go
            // as Int.
            SqlParameter pOrderId = new SqlParameter("@order_id", SqlDbType.Int); pOrderId.Value = row.order_id; sqlComInsert.Parameters.Add(pOrderId);
            SqlParameter pshop_order_id = new SqlParameter("@shop_order_id", row.shop_order_id); sqlComInsert.Parameters.Add(pshop_order_id);
            SqlParameter pexternal_order_id = new SqlParameter("@external_order_id", row.external_order_id); sqlComInsert.Parameters.Add(pexternal_order_id);
            SqlParameter porder_source = new SqlParameter("@order_source", row.order_source); sqlComInsert.Parameters.Add(porder_source);
            SqlParameter porder_source_id = new SqlParameter("@order_source_id", row.order_source_id); sqlComInsert.Parameters.Add(porder_source_id);
            SqlParameter porder_source_info = new SqlParameter("@order_source_info", row.order_source_info); sqlComInsert.Parameters.Add(porder_source_info);
            SqlParameter porder_status_id = new SqlParameter("@order_status_id", SqlDbType.Int); porder_status_id.Value = row.order_status_id; sqlComInsert.Parameters.Add(porder_status_id);
            SqlParameter pdate_add = new SqlParameter("@date_add", SqlDbType.Int); pdate_add.Value = row.date_add; sqlComInsert.Parameters.Add(pdate_add);
            SqlParameter pdate_confirmed = new SqlParameter("@date_confirmed", SqlDbType.Int); pdate_confirmed.Value = row.date_confirmed; sqlComInsert.Parameters.Add(pdate_confirmed);
            SqlParameter pdate_in_status = new SqlParameter("@date_in_status", SqlDbType.Int); pdate_in_status.Value = row.date_in_status; sqlComInsert.Parameters.Add(pdate_in_status);
            // confirmed arrives as JSON true/false, read as text: only a case-insensitive "true"
            // gives 1, and a null value throws before the insert. payment_method_cod and
            // want_invoice arrive as "1"/"0": only "1" gives 1.
            SqlParameter pconfirmed = new SqlParameter("@confirmed", SqlDbType.Bit); pconfirmed.Value = row.confirmed.ToLower() == "true"; sqlComInsert.Parameters.Add(pconfirmed);
            SqlParameter puser_login = new SqlParameter("@user_login", row.user_login); sqlComInsert.Parameters.Add(puser_login);
            SqlParameter pcurrency = new SqlParameter("@currency", row.currency); sqlComInsert.Parameters.Add(pcurrency);
            SqlParameter ppayment_method = new SqlParameter("@payment_method", row.payment_method); sqlComInsert.Parameters.Add(ppayment_method);
            SqlParameter ppayment_method_cod = new SqlParameter("@payment_method_cod", SqlDbType.Bit); ppayment_method_cod.Value = row.payment_method_cod == "1"; sqlComInsert.Parameters.Add(ppayment_method_cod);
            // payment_done and delivery_price are doubles and go as Float.
            SqlParameter ppayment_done = new SqlParameter("@payment_done", SqlDbType.Float); ppayment_done.Value = row.payment_done; sqlComInsert.Parameters.Add(ppayment_done);
            SqlParameter puser_comments = new SqlParameter("@user_comments", row.user_comments); sqlComInsert.Parameters.Add(puser_comments);
            SqlParameter padmin_comments = new SqlParameter("@admin_comments", row.admin_comments); sqlComInsert.Parameters.Add(padmin_comments);
            SqlParameter pemail = new SqlParameter("@email", row.email); sqlComInsert.Parameters.Add(pemail);
            SqlParameter pphone = new SqlParameter("@phone", row.phone); sqlComInsert.Parameters.Add(pphone);
            SqlParameter pdelivery_method = new SqlParameter("@delivery_method", row.delivery_method); sqlComInsert.Parameters.Add(pdelivery_method);
            SqlParameter pdelivery_price = new SqlParameter("@delivery_price", SqlDbType.Float); pdelivery_price.Value = row.delivery_price; sqlComInsert.Parameters.Add(pdelivery_price);
            SqlParameter pdelivery_package_module = new SqlParameter("@delivery_package_module", row.delivery_package_module); sqlComInsert.Parameters.Add(pdelivery_package_module);
            SqlParameter pdelivery_package_nr = new SqlParameter("@delivery_package_nr", row.delivery_package_nr); sqlComInsert.Parameters.Add(pdelivery_package_nr);
            SqlParameter pdelivery_fullname = new SqlParameter("@delivery_fullname", row.delivery_fullname); sqlComInsert.Parameters.Add(pdelivery_fullname);
            SqlParameter pdelivery_company = new SqlParameter("@delivery_company", row.delivery_company); sqlComInsert.Parameters.Add(pdelivery_company);
            SqlParameter pdelivery_postcode = new SqlParameter("@delivery_postcode", row.delivery_postcode); sqlComInsert.Parameters.Add(pdelivery_postcode);
            SqlParameter pdelivery_city = new SqlParameter("@delivery_city", row.delivery_city); sqlComInsert.Parameters.Add(pdelivery_city);
            SqlParameter pdelivery_address = new SqlParameter("@delivery_address", row.delivery_address); sqlComInsert.Parameters.Add(pdelivery_address);
            SqlParameter pdelivery_country = new SqlParameter("@delivery_country", row.delivery_country); sqlComInsert.Parameters.Add(pdelivery_country);
            SqlParameter pdelivery_country_code = new SqlParameter("@delivery_country_code", row.delivery_country_code); sqlComInsert.Parameters.Add(pdelivery_country_code);
            SqlParameter pdelivery_point_id = new SqlParameter("@delivery_point_id", row.delivery_point_id); sqlComInsert.Parameters.Add(pdelivery_point_id);
            SqlParameter pdelivery_point_name = new SqlParameter("@delivery_point_name", row.delivery_point_name); sqlComInsert.Parameters.Add(pdelivery_point_name);
            SqlParameter pdelivery_point_address = new SqlParameter("@delivery_point_address", row.delivery_point_address); sqlComInsert.Parameters.Add(pdelivery_point_address);
            SqlParameter pdelivery_point_postcode = new SqlParameter("@delivery_point_postcode", row.delivery_point_postcode); sqlComInsert.Parameters.Add(pdelivery_point_postcode);
            SqlParameter pdelivery_point_city = new SqlParameter("@delivery_point_city", row.delivery_point_city); sqlComInsert.Parameters.Add(pdelivery_point_city);
            SqlParameter pinvoice_fullname = new SqlParameter("@invoice_fullname", row.invoice_fullname); sqlComInsert.Parameters.Add(pinvoice_fullname);
            SqlParameter pinvoice_company = new SqlParameter("@invoice_company", row.invoice_company); sqlComInsert.Parameters.Add(pinvoice_company);
            SqlParameter pinvoice_nip = new SqlParameter("@invoice_nip", row.invoice_nip); sqlComInsert.Parameters.Add(pinvoice_nip);
            SqlParameter pinvoice_address = new SqlParameter("@invoice_address", row.invoice_address); sqlComInsert.Parameters.Add(pinvoice_address);
            SqlParameter pinvoice_postcode = new SqlParameter("@invoice_postcode", row.invoice_postcode); sqlComInsert.Parameters.Add(pinvoice_postcode);
            SqlParameter pinvoice_city = new SqlParameter("@invoice_city", row.invoice_city); sqlComInsert.Parameters.Add(pinvoice_city);
            SqlParameter pinvoice_country = new SqlParameter("@invoice_country", row.invoice_country); sqlComInsert.Parameters.Add(pinvoice_country);
            SqlParameter pinvoice_country_code = new SqlParameter("@invoice_country_code", row.invoice_country_code); sqlComInsert.Parameters.Add(pinvoice_country_code);
            SqlParameter pwant_invoice = new SqlParameter("@want_invoice", SqlDbType.Bit); pwant_invoice.Value = row.want_invoice == "1"; sqlComInsert.Parameters.Add(pwant_invoice);
            SqlParameter pextra_field_1 = new SqlParameter("@extra_field_1", row.extra_field_1); sqlComInsert.Parameters.Add(pextra_field_1);
            SqlParameter pextra_field_2 = new SqlParameter("@extra_field_2", row.extra_field_2); sqlComInsert.Parameters.Add(pextra_field_2);
            SqlParameter porder_page = new SqlParameter("@order_page", row.order_page); sqlComInsert.Parameters.Add(porder_page);
            SqlParameter ppick_state = new SqlParameter("@pick_state", SqlDbType.Int); ppick_state.Value = row.pick_state; sqlComInsert.Parameters.Add(ppick_state);
            SqlParameter ppack_state = new SqlParameter("@pack_state", SqlDbType.Int); ppack_state.Value = row.pack_state; sqlComInsert.Parameters.Add(ppack_state);
            SqlParameter pErpId = new SqlParameter("@ErpId", SqlDbType.Int); pErpId.Value = row.ErpId; sqlComInsert.Parameters.Add(pErpId);
            SqlParameter pSyncId = new SqlParameter("@SyncId", SqlDbType.Int); pSyncId.Value = row.SyncId; sqlComInsert.Parameters.Add(pSyncId);
            #endregion
            // A parameter left without a value is not sent at all, so a null field goes as NULL.
            foreach (SqlParameter p in sqlComInsert.Parameters)
                if (p.Value == null) p.Value = DBNull.Value;
            int orderId = 0;
            try
            {
                // SCOPE_IDENTITY comes back as a decimal whose text, such as "123", TryParse reads
                // as 123; a value beyond int range fails TryParse and leaves 0.
                object res = sqlComInsert.ExecuteScalar();
                // If the insert failed, orderId stays 0 and the product lines below are not
                // saved.
                int.TryParse(res.ToString(), out orderId);
            }
            catch (Exception ex)
            {
                BaseLinkerAPI.AddLog("SaveOrderDb", ex.ToString());
            }
            if (orderId == 0)
                return;

            // No transaction covers the order and its lines, so a failing line is logged and
            // skipped while the order row and the other lines stay saved.
            foreach (OrderProduct prow in row.products)
            {
                SaveOrderProductDb(prow, orderId);//zawiera error log
            }
        }

        /// <summary>
        /// Inserts one line into blOrdersProducts, linked by orderId, the identity from
        /// SaveOrderDb. Errors are logged together with orderId and swallowed; the caller gets no
        /// result.
        /// </summary>
        public void SaveOrderProductDb(OrderProduct prow, int orderId)
        {

            #region insert String-Order product insert in db
            string sqlInsert = "INSERT INTO [dbo].[blOrdersProducts] " +
            " ([storage],[storage_id],[order_product_id],[product_id],[variant_id] " +
            " ,[name],[sku],[ean],[auction_id],[attributes],[price_brutto],[tax_rate] " +
            " ,[quantity],[weight],[ErpIdent],[OrderId])" +
            " VALUES " +
            " (@storage, @storage_id, @order_product_id, @product_id, @variant_id " +
            " , @name, @sku, @ean, @auction_id, @attributes, @price_brutto, @tax_rate " +
            " , @quantity, @weight, @ErpIdent, @OrderId)";

            SqlCommand sqlComInsert = new SqlCommand(sqlInsert, BaseLinkerAPI.conn);

            SqlParameter pstorage = new SqlParameter("@storage", prow.storage); sqlComInsert.Parameters.Add(pstorage);
            SqlParameter pstorage_id = new SqlParameter("@storage_id", SqlDbType.Int); pstorage_id.Value = prow.storage_id; sqlComInsert.Parameters.Add(pstorage_id);
            SqlParameter porder_product_id = new SqlParameter("@order_product_id", SqlDbType.Int); porder_product_id.Value = prow.order_product_id; sqlComInsert.Parameters.Add(porder_product_id);
            SqlParameter pproduct_id = new SqlParameter("@product_id", prow.product_id); sqlComInsert.Parameters.Add(pproduct_id);
            SqlParameter pvariant_id = new SqlParameter("@variant_id", prow.variant_id); sqlComInsert.Parameters.Add(pvariant_id);
            SqlParameter pname = new SqlParameter("@name", prow.name); sqlComInsert.Parameters.Add(pname);
            SqlParameter psku = new SqlParameter("@sku", prow.sku); sqlComInsert.Parameters.Add(psku);
            SqlParameter pean = new SqlParameter("@ean", prow.ean); sqlComInsert.Parameters.Add(pean);
            SqlParameter pauction_id = new SqlParameter("@auction_id", prow.auction_id); sqlComInsert.Parameters.Add(pauction_id);
            SqlParameter pattributes = new SqlParameter("@attributes", prow.attributes); sqlComInsert.Parameters.Add(pattributes);
            // price_brutto and quantity go as Decimal, while tax_rate and weight go as VarChar,
            // matching their string fields.
            SqlParameter pprice_brutto = new SqlParameter("@price_brutto", SqlDbType.Decimal); pprice_brutto.Value = prow.price_brutto; sqlComInsert.Parameters.Add(pprice_brutto);
            SqlParameter ptax_rate = new SqlParameter("@tax_rate", SqlDbType.VarChar); ptax_rate.Value = prow.tax_rate; sqlComInsert.Parameters.Add(ptax_rate);
            SqlParameter pquantity = new SqlParameter("@quantity", SqlDbType.Decimal); pquantity.Value = prow.quantity; sqlComInsert.Parameters.Add(pquantity);
            SqlParameter pweight = new SqlParameter("@weight", SqlDbType.VarChar); pweight.Value = prow.weight; sqlComInsert.Parameters.Add(pweight);
            SqlParameter pErpIdent = new SqlParameter("@ErpIdent", SqlDbType.Int); pErpIdent.Value = prow.ErpIdent; sqlComInsert.Parameters.Add(pErpIdent);
            SqlParameter pOrderId = new SqlParameter("@OrderId", SqlDbType.Int); pOrderId.Value = orderId; sqlComInsert.Parameters.Add(pOrderId);
            #endregion
            // Same null-to-DBNull step as in SaveOrderDb; it must follow every Add to cover all
            // parameters.
            foreach (SqlParameter p in sqlComInsert.Parameters)
                if (p.Value == null) p.Value = DBNull.Value;
            try
            {
                // The scalar result is ignored; only an exception signals failure.
                sqlComInsert.ExecuteScalar();
            }
            catch (Exception ex)
            {
                BaseLinkerAPI.AddLog("SaveOrderProductDb", "orderId: " + orderId + "|" + ex.ToString());
            }
        }
    }
    /// <summary>
    /// Arguments of getOrders, serialized into the parameters field. With an order id given, only
    /// order_id is set and the others keep their defaults of 0 and false.
    /// </summary>
    public class OrdersParms
    {

        /// <summary>
        /// Set to last_confirmed + 1 while paging.
        /// </summary>
        public int date_confirmed_from { get; set; }
        public bool get_unconfirmed_orders { get; set; }
        public int order_id { get; set; }
        public int status_id { get; set; }
    }
    /// <summary>
    /// Reply of getOrders; orders is read only when status is "SUCCESS".
    /// </summary>
    public class OrdersData
    {
        public string status { get; set; }
        public List<OrderRow> orders { get; set; }
    }
    /// <summary>
    /// Arguments of setOrderStatus, built by updateOrderState.
    /// </summary>
    public class OrderStatusParms
    {


        public int order_id { get; set; }
        public int status_id { get; set; }
    }

    /// <summary>
    /// Reply type read for both setOrderStatus and setOrderProductFields; only status is used.
    /// </summary>
    public class OrderStatusData
    {
        public string status { get; set; }
    }
    /// <summary>
    /// Arguments of setOrderProductFields; name carries the line name with its marker.
    /// </summary>
    public class OrderProductParms
    {


        public int order_id { get; set; }
        public int order_product_id { get; set; }

        public string name { get; set; }
    }
    /// <summary>
    /// Reply of getOrderStatusList; statuses is copied into OrderStatusList only when status is
    /// "SUCCESS".
    /// </summary>
    public class OrderStatusListData
    {
        public string status { get; set; }
        public List<OrderStatusRow> statuses { get; set; }
    }
    /// <summary>
    /// One status entry as copied into OrderStatusList.
    /// </summary>
    public class OrderStatusRow
    {
        public int id { get; set; }
        public string name { get; set; }
        public string name_for_customer { get; set; }



    }

    /// <summary>
    /// One order as getOrders returns it. ErpId and SyncId are plain fields filled locally and
    /// written to the ErpId and SyncId columns.
    /// </summary>
    public class OrderRow
    {
        public int order_id { get; set; }
        public int shop_order_id { get; set; }
        public string external_order_id { get; set; }
        public string order_source { get; set; }
        public int order_source_id { get; set; }
        public string order_source_info { get; set; }
        public int order_status_id { get; set; }
        public int date_add { get; set; }
        /// <summary>
        /// The date_confirmed of a page's last order becomes the lower bound of the next page in
        /// getOrders; it is saved as Int.
        /// </summary>
        public int date_confirmed { get; set; }
        public int date_in_status { get; set; }
        public string confirmed { get; set; }
        public string user_login { get; set; }
        public string currency { get; set; }
        public string payment_method { get; set; }
        public string payment_method_cod { get; set; }
        public double payment_done { get; set; }
        public string user_comments { get; set; }
        public string admin_comments { get; set; }
        public string email { get; set; }
        public string phone { get; set; }
        public string delivery_method { get; set; }
        public double delivery_price { get; set; }
        public string delivery_package_module { get; set; }
        public string delivery_package_nr { get; set; }
        public string delivery_fullname { get; set; }
        public string delivery_company { get; set; }
        public string delivery_address { get; set; }
        public string delivery_postcode { get; set; }
        public string delivery_city { get; set; }
        public string delivery_country { get; set; }
        public string delivery_country_code { get; set; }
        public string delivery_point_id { get; set; }
        public string delivery_point_name { get; set; }
        public string delivery_point_address { get; set; }
        public string delivery_point_postcode { get; set; }
        public string delivery_point_city { get; set; }
        public string invoice_fullname { get; set; }
        public string invoice_company { get; set; }
        public string invoice_nip { get; set; }
        public string invoice_address { get; set; }
        public string invoice_postcode { get; set; }
        public string invoice_city { get; set; }
        public string invoice_country { get; set; }
        public string invoice_country_code { get; set; }
        public string want_invoice { get; set; }
        public string extra_field_1 { get; set; }
        public string extra_field_2 { get; set; }
        public string order_page { get; set; }
        public int pick_state { get; set; }
        public int pack_state { get; set; }
        /// <summary>
        /// Must be non-null for updateLinesInfo and for SaveOrderDb once the order row is inserted.
        /// </summary>
        public List<OrderProduct> products { get; set; }

        public int ErpId = 0;
        public int SyncId = 0;
    }

    /// <summary>
    /// One order line. ErpIdent and State are plain fields filled locally; State picks the marker
    /// that updateLinesInfo puts on the line name.
    /// </summary>
    public class OrderProduct
    {
        public string storage { get; set; }
        public int storage_id { get; set; }
        /// <summary>
        /// Identifies the line in setOrderProductFields calls from updateLinesInfo.
        /// </summary>
        public int order_product_id { get; set; }
        public string product_id { get; set; }
        public string variant_id { get; set; }
        /// <summary>
        /// Compared against the marked name in updateLinesInfo; a rename is sent only when the two
        /// differ.
        /// </summary>
        public string name { get; set; }
        public string sku { get; set; }
        public string ean { get; set; }
        public string auction_id { get; set; }
        public string attributes { get; set; }
        public decimal price_brutto { get; set; }
        public string tax_rate { get; set; }
        public decimal quantity { get; set; }
        public string weight { get; set; }

        public int ErpIdent = 0;
        public Orders.ImpStates State = Orders.ImpStates.None;
    }

}
