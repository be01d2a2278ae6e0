/*
 * Covers settings persistence, the daily text log and invoice tax grouping, none of which use the
 * fixture. The assembly attribute turns off parallel runs for every test class, because all of
 * them share static BaseLinkerAPI state and the same settings file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace blLib.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SaveThenLoadSettingsCopiesEveryValue()
        {
            // This is the same BLsett.xml the fixture writes, so its contents are saved first and
            // then put back.
            string file = AppDomain.CurrentDomain.BaseDirectory + "/BLsett.xml";
            string kept = File.Exists(file) ? File.ReadAllText(file) : null;
            try
            {
                new BLSettings { SqlServer = "srv,1", SqlDB = "db", SqlUser = "u", SqlPassword = "p", Token = "t1", Token2 = "t2", DownloadPaths = "dl", StorageId = "bl_7" }.Save();
                BaseLinkerAPI.LoadSettings();
                Assert.Equal(new[] { "srv,1", "db", "u", "p", "t1", "t2", "dl", "bl_7" }, new[] { BaseLinkerAPI.SqlServer, BaseLinkerAPI.SqlDb, BaseLinkerAPI.SqlUser, BaseLinkerAPI.SqlPassword, BaseLinkerAPI.token, BaseLinkerAPI.token2, BaseLinkerAPI.DownloadPaths, BaseLinkerAPI.storageId });
            }
            finally
            {
                // Restoring the file or deleting it, then reloading, returns the static settings
                // to their values before the test.
                if (kept != null) File.WriteAllText(file, kept); else File.Delete(file);
                BaseLinkerAPI.LoadSettings();
            }
        }

        [Fact]
        public void WriteToFileAppendsToTheDailyLog()
        {
            // The name uses today's short date in the current culture with slashes replaced by
            // underscores, so the file differs by day and by culture.
            string file = AppDomain.CurrentDomain.BaseDirectory + "/Logs/ServiceLog_" + DateTime.Now.Date.ToShortDateString().Replace('/', '_') + ".txt";
            string first = "first " + Guid.NewGuid(), second = "second " + Guid.NewGuid();
            BaseLinkerAPI.WriteToFile(first);
            BaseLinkerAPI.WriteToFile(second);
            string[] lines = File.ReadAllLines(file);
            // Both messages must be the last two lines and in call order, which shows that each
            // call appends.
            Assert.Equal(new[] { first, second }, new[] { lines[lines.Length - 2], lines[lines.Length - 1] });
        }

        [Fact]
        public void TaxItemsGroupLinesByRateWithNegativeLinesAsDiscounts()
        {
            InvoiceRow row = new InvoiceRow
            {
                items = new List<InvoiceItem>
                {
                    new InvoiceItem { tax_rate = 23, price_brutto = 123, price_netto = 100 },
                    new InvoiceItem { tax_rate = 8, price_brutto = 108, price_netto = 100 },
                    new InvoiceItem { tax_rate = 23, price_brutto = 246, price_netto = 200 },
                    new InvoiceItem { tax_rate = 23, price_brutto = -123, price_netto = -75 },
                    new InvoiceItem { tax_rate = 8, price_brutto = 0, price_netto = 0 },
                    new InvoiceItem { tax_rate = 5, price_brutto = -21, price_netto = -20 },
                }
            };
            // Rate 23 sums 123 and 246 into 369 brutto and 100 and 200 into 300 netto. Its -123 /
            // -75 line becomes the discounts 123 and 75, and the ratio is (300 - 75) / 300 = 0.75.
            List<InvoiceTaxItem> taxes = row.getTaxItems();
            Assert.Equal(new decimal[] { 23, 8, 5 }, taxes.ConvertAll(t => t.tax_rate));
            InvoiceTaxItem t23 = taxes[0];
            Assert.Equal(new decimal[] { 369, 300, 123, 75, 75, 123, 0.75m }, new[] { t23.brutto, t23.netto, t23.bruuttoDiscount, t23.nettoDiscount, t23.DiscountNettoToUse, t23.DiscountBruttoToUse, t23.ratio });
            // The zero-value 8% line adds nothing, and with no discount the ratio stays 1.
            Assert.Equal(new decimal[] { 108, 100, 0, 1 }, new[] { taxes[1].brutto, taxes[1].netto, taxes[1].nettoDiscount, taxes[1].ratio });
            // A rate with only a discount line has no netto to scale: its ratio stays 1.
            Assert.Equal(new decimal[] { 0, 20, 1 }, new[] { taxes[2].netto, taxes[2].nettoDiscount, taxes[2].ratio });
        }
    }
}
