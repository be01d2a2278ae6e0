/*
 * Pulls invoices from the remote service at BaseLinkerAPI.server into InvoiceList, page by page,
 * and then drops repeated invoice ids. LoadDsOrders hands the order ids of those invoices to the
 * dsOrders dataset, and SaveInvoiceDb writes one InvoiceRow into the blInvoices table. The
 * database helpers share BaseLinkerAPI.conn. getLastInvoiceId and getErpIdForInvoiceId call
 * BaseLinkerAPI.DbConnect first, but SaveInvoiceDb uses the connection as it finds it, so it needs
 * an earlier DbConnect. InvoiceRow.getTaxItems sums an invoice's items per tax rate and keeps
 * positive lines apart from discount lines.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using RestSharp;
using RestSharp.Serializers;

namespace blLib
{
    public class Invoices
    {
        public enum ImpStates { Ok, LackRes, LackProduct, Error, None };

        public static string LackString = "[BRAK]";
        public static string NoCart = "[X]";

        public List<InvoiceRow> InvoiceList { get; set; }

        /// <summary>
        /// Both id-mapping methods below forward to this dataset, and LoadDsOrders fills it with
        /// the orders behind InvoiceList.
        /// </summary>
        public dsOrders dsOrders = new dsOrders();

        public void LoadDsInvoices()
        {
            if (InvoiceList != null && InvoiceList.Count > 0) {
                List<int> inv_ids = new List<int>();
                foreach (InvoiceRow orow in InvoiceList)
                { inv_ids.Add(orow.order_id); }
            }
        }

        /// <summary>
        /// Maps an order id to its ErpId through dsOrders; the next method maps the other way.
        /// </summary>
        public int getErpIdForOrderId(int order_id)
        {
            return dsOrders.getErpIdForOrderId(order_id);
        }

        public int getOrderIdForErpId(int ErpId)
        {
            return dsOrders.getOrderIdForErpId(ErpId);
        }

        /// <summary>
        /// Reads the largest invoice_id in blInvoices. ISNULL turns an empty table into 0, and a
        /// failed query or parse also leaves 0, so 0 means either no rows or an error.
        /// </summary>
        public int getLastInvoiceId(int instance)
        {
            int retvalue = 0;
            BaseLinkerAPI.DbConnect();
            String commandText = "select ISNULL(max(invoice_id),0) from [dbo].[blInvoices]";
            SqlCommand searchInvoice = new SqlCommand(commandText, BaseLinkerAPI.conn);
            try
            {
                Object returnValue = searchInvoice.ExecuteScalar();
                // ExecuteScalar returns an object, so it goes through ToString and int.Parse
                // whatever numeric type the server reports.
                retvalue = int.Parse(returnValue.ToString());
            }
            catch (Exception) { }
            return retvalue;
        }

        /// <summary>
        /// Looks up the ErpId stored for one invoice. With no matching row ExecuteScalar gives null
        /// and ToString throws; a NULL ErpId fails int.Parse. In both cases the catch leaves 0, so
        /// 0 stands for no row, no ErpId and a database error alike.
        /// </summary>
        public int getErpIdForInvoiceId(int invoiceId)
        {
            int retvalue = 0;
            BaseLinkerAPI.DbConnect();
            String commandText = "select ErpId from dbo.blInvoices where invoice_id = @invoice_id";
            SqlCommand searchInvoice = new SqlCommand(commandText, BaseLinkerAPI.conn);
            // The id is bound as a typed Int parameter, not pasted into the SQL text.
            SqlParameter pId = new SqlParameter("@invoice_id", System.Data.SqlDbType.Int);
            pId.Value = invoiceId;
            searchInvoice.Parameters.Add(pId);
            try
            {
                Object returnValue = searchInvoice.ExecuteScalar();
                retvalue = int.Parse(returnValue.ToString());
            }
            catch (Exception) { }
            return retvalue;
        }


        /// <summary>
        /// Picks the query by priority: a nonzero orderId fetches that order's invoices, else a
        /// nonzero invoiceId fetches that one invoice, else pages by id_from and date_from. With
        /// clearList false, new rows are appended to the existing list, which is why duplicates are
        /// removed at the end. instance 1 uses BaseLinkerAPI.token and any other value uses token2.
        /// </summary>
        public void getInvoices(int last_id, int invoiceId, int orderId, int date_from,bool clearList,int instance)
        {
            String method = "getInvoices";

            if (clearList || InvoiceList == null) InvoiceList = new List<InvoiceRow>();

            // Repeats the call until a page returns fewer than 100 invoices, the service reports
            // anything but SUCCESS, or more than 10500 rows have been gathered. After each page
            // last_id moves past its last invoice, since id_from includes the id it names.
            while (true)
            {
                InvoiceParms InvP = new InvoiceParms();
                if (orderId != 0) InvP.order_id = orderId;
                else if (invoiceId != 0) InvP.invoice_id = invoiceId;
                else
                {
                    // Only this paging branch sends last_id, which the loop advances after each
                    // page.
                    InvP.id_from = last_id;
                    InvP.date_from = date_from;
                }

                JsonSerializer serializer = new JsonSerializer();
                // The parameters travel as one JSON string in the form field parameters, next to
                // token and method.
                String parms = serializer.Serialize(InvP);
                RestClient client = new RestClient(BaseLinkerAPI.server);
                RestRequest request = new RestRequest();

                // The token is sent twice, as the X-BLToken header and as the token form field.
                if (instance == 1)
                {
                    client.AddDefaultHeader("X-BLToken", BaseLinkerAPI.token);
                    request.AddParameter("token", BaseLinkerAPI.token);
                }
                else
                {
                    client.AddDefaultHeader("X-BLToken", BaseLinkerAPI.token2);
                    request.AddParameter("token", BaseLinkerAPI.token2);
                }

                
                request.AddParameter("method", method);
                request.AddParameter("parameters", parms);
                IRestResponse<InvoicesData> response = client.Post<InvoicesData>(request);
                // A failed request that leaves Data null ends the loop like any other failure.
                if (response.Data != null && response.Data.status == "SUCCESS" && response.Data.invoices != null && response.Data.invoices.Count > 0)
                {
                    InvoiceList.AddRange(response.Data.invoices);
                    // If a page ends with invoice 5400, the next request asks for id_from 5401, so
                    // that invoice is not fetched again.
                    last_id = response.Data.invoices.Last().invoice_id + 1;
                }
                else
                {
                    break;
                }
                if (response.Data.invoices.Count < 100) break;
                if (InvoiceList.Count > 10500) break;
            }


            // Walks from the end so that RemoveAt does not shift indexes still to be visited, and
            // the last occurrence of each invoice_id is the one kept. For example, ids [7, 8, 7]
            // keep the 7 at index 2 and drop the one at index 0. ids.Contains is a linear search,
            // so the pass is quadratic in the list size.
            List<int> ids = new List<int>();
            for (int i = InvoiceList.Count  - 1; i >= 0; i--)
            {
                if (ids.Contains(InvoiceList[i].invoice_id))
                    InvoiceList.RemoveAt(i);
                else ids.Add(InvoiceList[i].invoice_id);
            }


        }

        /// <summary>
        /// Collects the order_id of every invoice, repeats included, and loads those orders into
        /// dsOrders. With a null or empty InvoiceList nothing is loaded.
        /// </summary>
        public void LoadDsOrders()
        {
            if (InvoiceList != null && InvoiceList.Count > 0)
            {
                List<int> inv_ids = new List<int>();
                foreach(InvoiceRow orow in InvoiceList)
                { inv_ids.Add(orow.order_id); }

                if (inv_ids.Count>0)
                    dsOrders.GetOrders(inv_ids.ToArray());
            }
        }

        /// <summary>
        /// Inserts one row into blInvoices, with TS set by the server through CURRENT_TIMESTAMP.
        /// The batch ends with SELECT SCOPE_IDENTITY(), the identity value made by this insert. An
        /// exception is written through BaseLinkerAPI.AddLog under SaveInvoiceDb, and the method
        /// then returns normally.
        /// </summary>
        public void SaveInvoiceDb(InvoiceRow row)
        {
            String commandText = "INSERT INTO [dbo].[blInvoices] " +
            "([invoice_id],[order_id],[series_id],[type],[number],[sub_id] " +
            " ,[month],[year],[postfix],[date_add],[date_sell],[date_pay_to] " +
            " ,[currency],[total_price_brutto],[total_price_netto],[payment] " +
            " ,[additional_info],[correcting_to_invoice_id],[correcting_reason],[correcting_items],[correcting_data] " +
            " ,[external_invoice_number],[exchange_currency],[exchange_rate],[exchange_date],[exchange_info],[external_id] " +
            " ,[invoice_fullname],[invoice_company],[invoice_nip],[invoice_address],[invoice_city],[invoice_postcode],[invoice_country],[invoice_country_code] " +
            " ,[items]" +
            " ,[ErpId],[SyncId], TS) " +
            " VALUES " +
            " (@invoice_id, @order_id, @series_id, @type, @number, @sub_id " +
            " , @month, @year, @postfix, @date_add, @date_sell, @date_pay_to " +
            " , @currency, @total_price_brutto, @total_price_netto, @payment " +
            " , @additional_info, @correcting_to_invoice_id, @correcting_reason, @correcting_items, @correcting_data" +
            ",@external_invoice_number,@exchange_currency,@exchange_rate,@exchange_date,@exchange_info,@external_id " +
            " ,@invoice_fullname,@invoice_company,@invoice_nip,@invoice_address,@invoice_city,@invoice_postcode,@invoice_country,@invoice_country_code " +
            " ,@items"+
            ",@ErpId,@SyncId,CURRENT_TIMESTAMP); SELECT SCOPE_IDENTITY();";
            SqlCommand saveInvoice = new SqlCommand(commandText, BaseLinkerAPI.conn);

            // Integer, decimal and bit fields get an explicit SqlDbType. These are value types
            // that cannot be null, so they always carry a value.
            SqlParameter p0 = new SqlParameter("@invoice_id", System.Data.SqlDbType.Int);
            p0.Value = row.invoice_id;
            saveInvoice.Parameters.Add(p0);

            SqlParameter p1 = new SqlParameter("@order_id", System.Data.SqlDbType.Int);
            p1.Value = row.order_id;
            saveInvoice.Parameters.Add(p1);

            SqlParameter p2 = new SqlParameter("@series_id", System.Data.SqlDbType.Int);
            p2.Value = row.series_id;
            saveInvoice.Parameters.Add(p2);

            // Parameters built from a value without an explicit type get their type inferred. A
            // null string is sent as NULL: see the loop after the last parameter.
            SqlParameter p3 = new SqlParameter("@type", row.type);
            saveInvoice.Parameters.Add(p3);

            SqlParameter p4 = new SqlParameter("@number", row.number);
            saveInvoice.Parameters.Add(p4);

            SqlParameter p5 = new SqlParameter("@sub_id", System.Data.SqlDbType.Int);
            p5.Value = row.sub_id;
            saveInvoice.Parameters.Add(p5);

            SqlParameter p6 = new SqlParameter("@month", System.Data.SqlDbType.Int);
            p6.Value = row.month;
            saveInvoice.Parameters.Add(p6);

            SqlParameter p7 = new SqlParameter("@year", System.Data.SqlDbType.Int);
            p7.Value = row.year;
            saveInvoice.Parameters.Add(p7);

            SqlParameter p8 = new SqlParameter("@postfix", row.postfix);
            saveInvoice.Parameters.Add(p8);

            // The three dates are stored as Int, the same plain integers InvoiceRow holds.
            SqlParameter p9 = new SqlParameter("@date_add", System.Data.SqlDbType.Int);
            p9.Value = row.date_add;
            saveInvoice.Parameters.Add(p9);

            SqlParameter p10 = new SqlParameter("@date_sell", System.Data.SqlDbType.Int);
            p10.Value = row.date_sell;
            saveInvoice.Parameters.Add(p10);

            SqlParameter p11 = new SqlParameter("@date_pay_to", System.Data.SqlDbType.Int);
            p11.Value = row.date_pay_to;
            saveInvoice.Parameters.Add(p11);

            SqlParameter p12 = new SqlParameter("@currency", row.currency);
            saveInvoice.Parameters.Add(p12);

            SqlParameter p13 = new SqlParameter("@total_price_brutto", System.Data.SqlDbType.Decimal);
            p13.Value = row.total_price_brutto;
            saveInvoice.Parameters.Add(p13);

            SqlParameter p14 = new SqlParameter("@total_price_netto", System.Data.SqlDbType.Decimal);
            p14.Value = row.total_price_netto;
            saveInvoice.Parameters.Add(p14);

            SqlParameter p15 = new SqlParameter("@payment",row.payment);
            saveInvoice.Parameters.Add(p15);

            SqlParameter p16 = new SqlParameter("@additional_info", row.additional_info);
            saveInvoice.Parameters.Add(p16);

            SqlParameter p17 = new SqlParameter("@correcting_to_invoice_id", System.Data.SqlDbType.Int);
            p17.Value = row.correcting_to_invoice_id;
            saveInvoice.Parameters.Add(p17);

            SqlParameter p18 = new SqlParameter("@correcting_reason", row.correcting_reason);
            saveInvoice.Parameters.Add(p18);


            // The two bool flags go to bit columns.
            SqlParameter p19 = new SqlParameter("@correcting_items", System.Data.SqlDbType.Bit);
            p19.Value = row.correcting_items;
            saveInvoice.Parameters.Add(p19);

            SqlParameter p20 = new SqlParameter("@correcting_data", System.Data.SqlDbType.Bit);
            p20.Value = row.correcting_data;
            saveInvoice.Parameters.Add(p20);


            SqlParameter p21 = new SqlParameter("@external_invoice_number", row.external_invoice_number);
            saveInvoice.Parameters.Add(p21);

            SqlParameter p22 = new SqlParameter("@exchange_currency", row.exchange_currency);
            saveInvoice.Parameters.Add(p22);

            // exchange_rate and exchange_date are strings in InvoiceRow, so their parameters are
            // inferred as text, not as a number or a date.
            SqlParameter p23 = new SqlParameter("@exchange_rate", row.exchange_rate);
            saveInvoice.Parameters.Add(p23);

            // Parameters bind by name, so their order here does not have to follow the column
            // list.
            SqlParameter p24 = new SqlParameter("@exchange_info", row.exchange_info);
            saveInvoice.Parameters.Add(p24);

            SqlParameter p25 = new SqlParameter("@exchange_date", row.exchange_date);
            saveInvoice.Parameters.Add(p25);

            SqlParameter p26 = new SqlParameter("@external_id", row.external_id);
            saveInvoice.Parameters.Add(p26);

            SqlParameter p27 = new SqlParameter("@invoice_fullname", row.invoice_fullname);
            saveInvoice.Parameters.Add(p27);

            SqlParameter p28 = new SqlParameter("@invoice_company", row.invoice_company);
            saveInvoice.Parameters.Add(p28);

            SqlParameter p29 = new SqlParameter("@invoice_nip", row.invoice_nip);
            saveInvoice.Parameters.Add(p29);

            SqlParameter p30 = new SqlParameter("@invoice_address", row.invoice_address);
            saveInvoice.Parameters.Add(p30);

            SqlParameter p31 = new SqlParameter("@invoice_city", row.invoice_city);
            saveInvoice.Parameters.Add(p31);

            SqlParameter p32 = new SqlParameter("@invoice_postcode", row.invoice_postcode);
            saveInvoice.Parameters.Add(p32);

            SqlParameter p33 = new SqlParameter("@invoice_country", row.invoice_country);
            saveInvoice.Parameters.Add(p33);

            SqlParameter p34 = new SqlParameter("@invoice_country_code", row.invoice_country_code);
            saveInvoice.Parameters.Add(p34);

            JsonSerializer serializer = new JsonSerializer();
            // The whole item list is kept as one JSON string in the items column, not as rows of
            // its own.
            String items = serializer.Serialize(row.items);
            SqlParameter p35 = new SqlParameter("@items", items);
            saveInvoice.Parameters.Add(p35);


            // ErpId and SyncId are fields that start at 0, so a row whose ids were never set
            // stores 0.
            SqlParameter p36 = new SqlParameter("@ErpId", System.Data.SqlDbType.Int);
            p36.Value = row.ErpId;
            saveInvoice.Parameters.Add(p36);

            SqlParameter p37 = new SqlParameter("@SyncId", System.Data.SqlDbType.Int);
            p37.Value = row.SyncId;
            saveInvoice.Parameters.Add(p37);

            // A parameter left without a value is not sent at all, so a null field goes as NULL.
            foreach (SqlParameter p in saveInvoice.Parameters)
                if (p.Value == null) p.Value = DBNull.Value;


            int ret = 0;
            try
            {
                Object retVal = saveInvoice.ExecuteScalar();

                // SCOPE_IDENTITY yields a decimal; ToString and TryParse turn it into an int and
                // leave ret at 0 when the text is not a whole number.
                int.TryParse(retVal.ToString(), out ret);
            }
            catch (Exception ex) { BaseLinkerAPI.AddLog("SaveInvoiceDb", ex.ToString()); }
        }
    }

    /// <summary>
    /// Request body for getInvoices, serialized to JSON. getInvoices sets only order_id,
    /// invoice_id, id_from and date_from, so series_id stays 0 and get_external_invoices stays
    /// false in what it sends.
    /// </summary>
    public class InvoiceParms
    {
        public int invoice_id { get; set; }
        public int order_id { get; set; }
        public int date_from { get; set; }
        public int id_from { get; set; }
        public int series_id { get; set; }
        public bool get_external_invoices { get; set; }
    }

    /// <summary>
    /// One invoice as the service returns it and as SaveInvoiceDb stores it. Property names match
    /// the JSON keys and the table columns.
    /// </summary>
    public class InvoiceRow
    {
        public int invoice_id { get; set; }
        public int order_id { get; set; }
        public int series_id { get; set; }
        public String type { get; set; }
        public String number { get; set; }
        public int sub_id { get; set; }
        public int month { get; set; }
        public int year { get; set; }
        public String postfix { get; set; }
        public int date_add { get; set; }
        public int date_sell { get; set; }
        public int date_pay_to { get; set; }
        public String currency { get; set; }
        public decimal total_price_brutto { get; set; }
        public decimal total_price_netto { get; set; }
        public String payment { get; set; }
        public String additional_info { get; set; }
        public String seller { get; set; }
        public int correcting_to_invoice_id { get; set; }
        public String correcting_reason { get; set; }
        public bool correcting_items { get; set; }
        public bool correcting_data { get; set; }
        public String external_invoice_number { get; set; }
        public String exchange_currency { get; set; }
        public String exchange_rate { get; set; }
        public String exchange_date { get; set; }
        public String exchange_info { get; set; }
        public String external_id { get; set; }
        public String invoice_fullname { get; set; }
        public String invoice_company { get; set; }
        public String invoice_nip { get; set; }
        public String invoice_address { get; set; }
        public String invoice_city { get; set; }
        public String invoice_postcode { get; set; }
        public String invoice_country { get; set; }
        public String invoice_country_code { get; set; }
        public List<InvoiceItem> items { get; set; }

        /// <summary>
        /// Local ids written with the row; both start at 0.
        /// </summary>
        public int ErpId =  0;
        public int SyncId = 0;


        /// <summary>
        /// Builds one InvoiceTaxItem per tax_rate, in the order the rates first appear. Positive
        /// lines add to netto and brutto, and negative lines add their absolute value to the
        /// discount totals. Lines priced exactly 0 only make sure their rate has an entry.
        /// </summary>
        public List<InvoiceTaxItem> getTaxItems()
        {
            List<InvoiceTaxItem> retvalue= new List<InvoiceTaxItem>();

            foreach(InvoiceItem ii in items)
            {
                InvoiceTaxItem it = null;
              try
                {
                    // First throws when no entry for this rate exists yet, and the catch then
                    // creates that entry.
                    it = retvalue.Where(ik => ik.tax_rate == ii.tax_rate).First();
                }
                catch
                {
                    it = new InvoiceTaxItem();
                    it.tax_rate = ii.tax_rate;
                    retvalue.Add(it);
                }

                // Example at one rate: a line with brutto 123 and netto 100 plus a line with
                // brutto -24.6 and netto -20 give brutto 123, netto 100, bruuttoDiscount 24.6 and
                // nettoDiscount 20.
                if (ii.price_brutto > 0)
                {
                    it.brutto = it.brutto + ii.price_brutto;
                    it.netto = it.netto + ii.price_netto;
                }
                else if(ii.price_brutto <0)
                {
                    it.bruuttoDiscount = it.bruuttoDiscount +(-ii.price_brutto);
                    it.nettoDiscount = it.nettoDiscount + (-ii.price_netto);
                }
            }
            foreach(InvoiceTaxItem it in retvalue)
            {
                // The two ToUse fields start out equal to the discount totals, and nothing here
                // changes them afterwards.
                it.DiscountNettoToUse = it.nettoDiscount;
                it.DiscountBruttoToUse = it.bruuttoDiscount;

                // The share of netto left after discount. For example, netto 200 with discount 50
                // gives (200-50)/200 = 0.75. A rate that has only discount or zero lines has netto
                // 0 and nothing to scale, so its ratio is 1.
                it.ratio = it.netto == 0 ? 1 : (it.netto - it.nettoDiscount) / it.netto;
            }
            return retvalue;
        }



    }

    /// <summary>
    /// One invoice line. getTaxItems adds price_brutto and price_netto as they are, without
    /// multiplying by quantity.
    /// </summary>
    public class InvoiceItem
    {
        public String name { get; set; }
        public String sku { get; set; }
        public String ean { get; set; }
        public decimal price_brutto { get; set; }
        public decimal price_netto { get; set; }
        public decimal tax_rate { get; set; }
        public int quantity { get; set; }
        public int is_shipment { get; set; }

        /// <summary>
        /// Local id for the line; it starts at 0.
        /// </summary>
        public int ErpIdent = 0;

    }

    /// <summary>
    /// Shape of the getInvoices reply. The invoices are used only when status is SUCCESS.
    /// </summary>
    public class InvoicesData
    {
        public String status { get; set; }
        public List<InvoiceRow> invoices { get; set; }
    }


    /// <summary>
    /// Per-rate totals built by getTaxItems. The discount fields hold positive amounts taken from
    /// negative lines.
    /// </summary>
    public class InvoiceTaxItem
    {
        public decimal tax_rate { get; set; }
        public decimal netto { get; set; }
        public decimal brutto { get; set; }
        public decimal bruuttoDiscount { get; set; }
        public decimal nettoDiscount { get; set; }
        public decimal ratio { get; set; }
        public decimal DiscountBruttoToUse { get; set; }
        public decimal DiscountNettoToUse { get; set; }
    }


}
