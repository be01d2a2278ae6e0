/*
 * Syncs an order's shipping packages from the remote service into the dsPackages dataset and
 * stores a label file for each package that lacks one. ProceedAll drives it: for each journal
 * entry from dsJurnal it runs UpdateOrderLabels and then marks the entry with state 1.
 * UpdateOrderLabels fetches the service's packages into PackagesList, loads the stored ones,
 * merges them, downloads labels and saves, in that order. GetLabel replaces PackagesList with an
 * empty list, so mergeInfos has to run before downloadLabels. Labels land under
 * DownloadPaths\BL\<order id>.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using RestSharp;
using RestSharp.Serializers;

namespace blLib
{
    public class Packages
    {
        public List<PackageRow> PackagesList { get; set; }

        /// <summary>
        /// Stored packages of the current order. mergeInfos updates it in place, and SavePackages
        /// writes it back.
        /// </summary>
        private dsPackages OrderPackages = new dsPackages();

        /// <summary>
        /// Always starts a new PackagesList, so when the call fails or finds no packages the list
        /// stays empty. Only the main token is sent.
        /// </summary>
        public void GetBLOrderPackages(int order_id)
        {
            String method = "getOrderPackages";
            PackagesList = new List<PackageRow>();

            OrderPackagesParms OrderP = new OrderPackagesParms();
            OrderP.order_id = order_id;
            JsonSerializer serializer = new JsonSerializer();
            String parms = serializer.Serialize(OrderP);

            RestClient client = new RestClient(BaseLinkerAPI.server);
            RestRequest request = new RestRequest();
            request.AddParameter("token", BaseLinkerAPI.token);
            request.AddParameter("method", method);
            request.AddParameter("parameters", parms);

            IRestResponse<PackageData> response = client.Post<PackageData>(request);
            if (response.Data != null && response.Data.status == "SUCCESS" && response.Data.packages != null && response.Data.packages.Count > 0)
            {
                PackagesList.AddRange(response.Data.packages);
            }
        }

        /// <summary>
        /// The steps depend on each other in this order: the merge needs both lists loaded, and the
        /// labels need the merged rows.
        /// </summary>
        public void UpdateOrderLabels(int OrderId,int OrderDBid)
        {
            GetBLOrderPackages(OrderId);
            OrderPackages.GetDBOrderPackages(OrderId);

            mergeInfos(OrderId, OrderDBid);

            downloadLabels();
            OrderPackages.SavePackages();
        }

        /// <summary>
        /// Matches service packages to stored rows by package_id. A matched row gets its courier
        /// and tracking fields refreshed and its Id noted. A package with no match gets a new row
        /// tied to order_id and OrderDBid.
        /// </summary>
        private void mergeInfos(int order_id,int OrderDBid)
        {
            List<int> ids = new List<int>();

            foreach (PackageRow pr in PackagesList)
            {
                dsPackages.PackagesRow row = null ;
                foreach (dsPackages.PackagesRow inn in OrderPackages.Packages)
                {
                    if (inn.package_id == pr.package_id)
                    {

                        ids.Add(inn.Id);
                        row = inn;
                        break;
                    }
                   
                }
                if (row == null)
                {
                    row = OrderPackages.Packages.NewPackagesRow();
                    OrderPackages.Packages.AddPackagesRow(row);
                    row.order_id = order_id;
                    row.OrderDbId = OrderDBid;
                    row.package_id = pr.package_id;
                }
                row.courier_package_nr = pr.courier_package_nr;
                row.courier_code = pr.courier_code;
                row.courier_inner_number = pr.courier_inner_number;
                row.courier_other_name = pr.courier_other_name;
                row.tracking_delivery_days = pr.tracking_delivery_days;
                row.tracking_status = pr.tracking_status;
                row.tracking_status_date = pr.tracking_status_date;
            }

            // A stored row whose package the service no longer lists gets Status -1, which
            // downloadLabels skips. Rows with Id 0 are left as they are.
            foreach (dsPackages.PackagesRow row in OrderPackages.Packages)
            {
                if (!ids.Contains(row.Id)) {
                    if(row.Id != 0) row.Status = -1;
                }
            }
        }

        /// <summary>
        /// Fetches labels only for rows with Status 0 or above and no LabelPath yet. A failed
        /// download stores an empty path, so the row is tried again on a later run.
        /// </summary>
        private void downloadLabels()
        {
            foreach (dsPackages.PackagesRow row in OrderPackages.Packages)
            {
                if (row.Status >= 0 && string.IsNullOrEmpty(row.LabelPath))
                {
                    row.LabelPath = GetLabel(row.courier_code, row.package_id, row.order_id,row.courier_other_name);
                }
            }
        }

        /// <summary>
        /// Requests one label and writes the decoded file, returning its path. It returns an empty
        /// string when the reply is not SUCCESS, has no label, the path would leave the order
        /// folder, or writing fails. The file is named from courier_other_name when set, else
        /// courier_code, plus the package id. For example, courier abc, package 42 and extension
        /// pdf give DownloadPaths\BL\&lt;orderId&gt;\abc_42.pdf.
        /// </summary>
        public String GetLabel(String courier_code, int package_id, int orderId, String courier_other_name)
        {
            String retvalue = "";

            String method = "getLabel";
            PackagesList = new List<PackageRow>();

            LabelParms LabelP = new LabelParms();
            LabelP.courier_code = courier_code;
            LabelP.package_id = package_id;
            JsonSerializer serializer = new JsonSerializer();
            String parms = serializer.Serialize(LabelP);

            RestClient client = new RestClient(BaseLinkerAPI.server);
            RestRequest request = new RestRequest();
            request.AddParameter("token", BaseLinkerAPI.token);
            request.AddParameter("method", method);
            request.AddParameter("parameters", parms);

            IRestResponse<LabelData> response = client.Post<LabelData>(request);
            if (response.Data != null && response.Data.status == "SUCCESS" && !String.IsNullOrEmpty(response.Data.label))
            {
                // CreateDirectory also makes missing parent folders and does nothing when the
                // folder already exists.
                Directory.CreateDirectory(BaseLinkerAPI.DownloadPaths + @"\BL");
                if (!Directory.Exists(BaseLinkerAPI.DownloadPaths + @"\BL\" + orderId))
                {
                    Directory.CreateDirectory(BaseLinkerAPI.DownloadPaths + @"\BL\" + orderId);
                }

                String courier = courier_code;
                if (!String.IsNullOrEmpty(courier_other_name)) courier = courier_other_name;

                String orderFolder = BaseLinkerAPI.DownloadPaths + @"\BL\" + orderId;
                retvalue = orderFolder + @"\" + courier + "_" + package_id + "." + response.Data.extension;
                // The courier name and extension come from the service and could hold path parts
                // such as ..\, so the full path is checked against the order folder first. The ||
                // skips the write when that check fails.
                if (!isInsideFolder(orderFolder, retvalue) || !saveBase64Tofile(response.Data.label, retvalue))
                { retvalue = ""; }
            }
            return retvalue;
        }

        /// <summary>
        /// Resolves both paths and compares them as text, ignoring case. The separator added to the
        /// folder keeps a sibling such as ...\12345 from counting as inside ...\123. Any exception
        /// from GetFullPath counts as outside and is logged.
        /// </summary>
        private static bool isInsideFolder(String folder, String filePath)
        {
            try
            {
                String baseFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                String fileFull = Path.GetFullPath(filePath);
                return fileFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                BaseLinkerAPI.AddLog("saveBase64Tofile", filePath + " " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Decodes and writes in one step, overwriting any existing file. Bad Base64 or a write
        /// error is logged and returns false.
        /// </summary>
        private bool saveBase64Tofile(String Base64, String FilePath)
        {
            bool retvalue = true;

            try
            {
                File.WriteAllBytes(FilePath, Convert.FromBase64String(Base64));
            }
            catch (Exception ex) { retvalue = false; BaseLinkerAPI.AddLog("saveBase64Tofile", FilePath + " " + ex.ToString()); }

            return retvalue;
           }

        /// <summary>
        /// Each entry is marked with state 1 right after its own order is handled, not all together
        /// at the end.
        /// </summary>
        public void ProceedAll()
        {
            dsJurnal jurms = new dsJurnal();
            jurms.GetOrderPackagesLogs();
            foreach(dsJurnal.OrderJurnalsRow jrmRow in jurms.OrderJurnals)
            {
                UpdateOrderLabels(jrmRow.order_id, jrmRow.OrderDbId);
                jurms.UpdateState(jrmRow.Id, 1);
            }
        }


    }

    /// <summary>
    /// Request body for getLabel. GetLabel sets courier_code and package_id and leaves
    /// package_number unset.
    /// </summary>
    public class LabelParms
    {
        public String courier_code {get;set;}
        public int package_id { get; set; }
        public String package_number { get; set; }

    }

    /// <summary>
    /// The getLabel reply: label holds the file content as Base64, and extension supplies the file
    /// name's suffix.
    /// </summary>
    public class LabelData
    {
        public String status { get; set; }
        public String extension { get; set; }
        public String label { get; set; }
    }

    public class OrderPackagesParms
    {
        public int order_id { get; set; }
    }


    /// <summary>
    /// One package from getOrderPackages. mergeInfos matches on package_id and copies the other
    /// fields into the stored row.
    /// </summary>
    public class PackageRow
    {
        public int package_id { get; set; }
        public String courier_package_nr { get; set; }
        public String courier_inner_number { get; set; }
        public String courier_code { get; set; }
        public String courier_other_name { get; set; }
        public int tracking_status_date { get; set; }
        public int tracking_delivery_days { get; set; }
        public int tracking_status { get; set; }


    }

    /// <summary>
    /// The getOrderPackages reply. The packages are used only when status is SUCCESS.
    /// </summary>
    public class PackageData
    {
        public String status { get; set; }
        public List<PackageRow> packages { get; set; }
    }
}
