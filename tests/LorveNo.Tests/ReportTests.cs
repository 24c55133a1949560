/*
 * Checks the herd charts, the herd, weighing and trading indicators, and six list-and-export
 * reports by driving an in-process API through the shared ApiFixture. Each test starts from
 * NewHerd, which creates a new account with its own catalogue, so counts only see the animals that
 * test made. Data goes in through the ordinary create and update routes. Results are read back
 * three ways: from the chart and indicator JSON, from the report list routes through Report, and
 * from the PDF and workbook exports through Files. Trades is the shared setup for the two trading
 * tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LorveNo.Tests
{
    /// <summary>Dashboards (charts and indicators) and the six reports, over data made through the routes.</summary>
    [Collection("api")]
    public class ReportTests
    {
        /// <summary>
        /// Shared by every test in the "api" collection; it supplies new accounts, the client
        /// factory and PDF text extraction.
        /// </summary>
        private readonly ApiFixture _api;

        public ReportTests(ApiFixture api) { _api = api; }

        /// <summary>A fresh account with its own species, subspecies, coat and a cow and a bull classification.</summary>
        private class Herd
        {
            /// <summary>
            /// Owner of every record the herd creates; all requests for the herd go through its
            /// client.
            /// </summary>
            public Account Account;
            public long SubSpecies, Pelage, Cow, Bull;
            /// <summary>
            /// The account's username, appended to each name so that names differ between accounts
            /// and assertions can rebuild them.
            /// </summary>
            public string Suffix;
            /// <summary>
            /// Maps each animal status label to its id, so that AnimalBody can send a status by its
            /// label.
            /// </summary>
            public Dictionary<string, long> Status;
        }

        /// <summary>
        /// Creates the records in dependency order: the classification type first, then the species
        /// that points to it, then the coat, then the subspecies that points to both, and last the
        /// two classifications on the same type. Each cast of the "id" property to long throws if a
        /// response lacks it.
        /// </summary>
        private Herd NewHerd()
        {
            var account = _api.NewAccount();
            var herd = new Herd { Account = account, Suffix = account.Username };
            var type = (long)account.Post("api/ClassificationType", new { Name = "Tipo " + herd.Suffix, Active = true })["id"];
            var species = (long)account.Post("api/Species", new { Name = "Bovino " + herd.Suffix, Active = true, ClassificationType = new { Id = type } })["id"];
            herd.Pelage = (long)account.Post("api/Pelage", new { Name = "Preta " + herd.Suffix })["id"];
            herd.SubSpecies = (long)account.Post("api/SubSpecies", new { Name = "Nelore " + herd.Suffix, Active = true, Species = new { Id = species }, Pelages = new[] { new { Id = herd.Pelage } } })["id"];
            herd.Cow = (long)account.Post("api/Classification", new { Name = "Vaca " + herd.Suffix, Label = "Vaca " + herd.Suffix, Gender = 2, ClassificationType = new { Id = type } })["id"];
            herd.Bull = (long)account.Post("api/Classification", new { Name = "Touro " + herd.Suffix, Label = "Touro " + herd.Suffix, Gender = 1, ClassificationType = new { Id = type } })["id"];
            // ToDictionary throws if two statuses share a label, and a label missing here later
            // makes AnimalBody throw KeyNotFoundException.
            herd.Status = account.Get("api/AnimalStatus/getall/true").ToDictionary(s => (string)s["label"], s => (long)s["id"]);
            return herd;
        }

        /// <summary>
        /// Builds one body for both creating (id 0) and replacing (a real id) an animal. Gender 2
        /// takes the cow classification and any other gender takes the bull. Device is sent as null
        /// when no device id is given.
        /// </summary>
        private static object AnimalBody(Herd herd, long id, string code, string nickName, int gender, DateTime birth, string status, long? device = null) => new
        {
            Id = id, Code = code, NickName = nickName, Gender = gender, DateBirth = birth,
            Classification = new { Id = gender == 2 ? herd.Cow : herd.Bull }, SubSpecies = new { Id = herd.SubSpecies },
            Pelage = new { Id = herd.Pelage }, AnimalStatus = new { Id = herd.Status[status] }, Device = device == null ? null : new { Id = device.Value }
        };

        /// <summary>
        /// Every animal starts in the "Normal" status; later status changes go through a Put with
        /// AnimalBody.
        /// </summary>
        private static long Animal(Herd herd, string code, string nickName, int gender, DateTime birth, long? device = null) =>
            (long)herd.Account.Post("api/Animal", AnimalBody(herd, 0, code, nickName, gender, birth, "Normal", device))["id"];

        /// <summary>
        /// The response is ignored, so a weighing is assumed to be stored once the call returns.
        /// </summary>
        private static void Weigh(Account account, long animalId, double weight, DateTime date) =>
            account.Post("api/WeighAnimals", new { Weight = weight, DateWeighing = date, Animal = new { Id = animalId } });

        /// <summary>
        /// Serializes the filter with Json.NET and sends it as the "report" value of the list
        /// request for the named controller.
        /// </summary>
        private static JToken Report(Account account, string controller, object filter) =>
            account.List($"api/{controller}/list", 10, "", ("report", JsonConvert.SerializeObject(filter)));

        /// <summary>
        /// Each call creates a new client from the factory without any token, so routes that need a
        /// login answer 401. The call blocks on the result.
        /// </summary>
        private static HttpResponseMessage Anonymous(ApiFixture api, string url, HttpContent body = null) =>
            body == null ? api.Factory.CreateClient().GetAsync(url).Result : api.Factory.CreateClient().PostAsync(url, body).Result;

        /// <summary>
        /// Downloads the report as PDF and as workbook ({0} in the url is the output) without a token, and checks
        /// that both are named after the title and hold every value (in some cell); the PDF also shows the title.
        /// </summary>
        private void Files(string url, string title, params string[] values)
        {
            // The callers build their URLs with {{0}} inside interpolated strings, so a literal
            // {0} survives for string.Format to replace with "pdf" and then "xlsx".
            var pdf = Anonymous(_api, string.Format(url, "pdf"));
            Assert.Equal(HttpStatusCode.OK, pdf.StatusCode);
            // FileNameStar holds the encoded file name that can carry the accented characters the
            // titles use, such as in "Relatório".
            Assert.Equal(title + ".pdf", pdf.Content.Headers.ContentDisposition.FileNameStar);
            var text = ApiFixture.PdfText(pdf.Content.ReadAsByteArrayAsync().Result);
            Assert.Contains(title, text);

            var xlsx = Anonymous(_api, string.Format(url, "xlsx"));
            Assert.Equal(HttpStatusCode.OK, xlsx.StatusCode);
            Assert.Equal(title + ".xlsx", xlsx.Content.Headers.ContentDisposition.FileNameStar);
            // Opens the downloaded bytes read-only from memory; the using declaration disposes the
            // package when Files returns.
            using var workbook = SpreadsheetDocument.Open(new MemoryStream(xlsx.Content.ReadAsByteArrayAsync().Result), false);
            // Flattens the cells of every worksheet into one list of value texts. A cell with no
            // CellValue gives null, and the check below skips those.
            var cells = workbook.WorkbookPart.WorksheetParts.SelectMany(w => w.Worksheet.Descendants<Cell>())
                .Select(c => c.CellValue?.Text).ToList();
            foreach (var value in values)
            {
                // A value passes when it appears anywhere in the PDF text and as a substring of at
                // least one cell.
                Assert.Contains(value, text);
                Assert.Contains(cells, cell => cell != null && cell.Contains(value));
            }
        }

        /// <summary>
        /// Prints dates as day, month and year, the form the pt-BR exports are expected to show.
        /// </summary>
        private static string Day(DateTime date) => date.ToString("dd/MM/yyyy");

        [Fact]
        public void HerdChartsCountTheAccountsAnimalsAndChartAnAnimalsWeights()
        {
            // The cow is 20 months old and the bull 3, which puts them in the "> 15 meses" and "0
            // - 5 meses" age slices.
            var herd = NewHerd();
            var account = herd.Account;
            var cow = Animal(herd, "A1", "Mimosa", 2, DateTime.Today.AddMonths(-20));
            var bull = Animal(herd, "B2", null, 1, DateTime.Today.AddMonths(-3));
            Weigh(account, cow, 300, DateTime.Today.AddDays(-30));
            Weigh(account, cow, 330.5, DateTime.Today.AddDays(-1));

            // Pie sorts the slices, so the order in which the server returns them does not matter.
            Assert.Equal("Fêmea:1 Macho:1", Pie(account.Get("api/AnimalChart/gender")));
            Assert.Equal($"Nelore {herd.Suffix}:2", Pie(account.Get("api/AnimalChart/subspecies")));
            Assert.Equal($"Preta {herd.Suffix}:2", Pie(account.Get("api/AnimalChart/pelage")));
            Assert.Equal("0 - 5 meses:1 > 15 meses:1", Pie(account.Get("api/AnimalChart/age")));
            var chart = account.Get("api/AnimalChart/weighing/" + cow);
            Assert.Equal("A1", (string)chart["title"]);
            // The weighing series keeps the order of the weighing dates: 300 from thirty days ago,
            // then 330.5 from yesterday.
            Assert.Equal(new[] { 300, 330.5 }, chart["serie"][0]["data"].Select(d => (double)d));

            // Uses the raw client so that a failing status and its message body can be read.
            var none = account.Client.GetAsync("api/AnimalChart/weighing/" + bull).Result;
            Assert.Equal(HttpStatusCode.BadRequest, none.StatusCode);
            Assert.Equal("Nenhuma pesagem encontrada.", none.Content.ReadAsStringAsync().Result);
            Assert.Equal(HttpStatusCode.Unauthorized, Anonymous(_api, "api/AnimalChart/gender").StatusCode);
        }

        /// <summary>
        /// Turns each slice into "name:y", sorts the strings ordinally and joins them with spaces.
        /// For example, slices Macho 1 and Fêmea 1 become "Fêmea:1 Macho:1", because 'F' sorts
        /// before 'M'.
        /// </summary>
        private static string Pie(JToken slices) => string.Join(" ", slices.Select(s => $"{s["name"]}:{s["y"]}").OrderBy(s => s, StringComparer.Ordinal));

        [Fact]
        public void HerdIndicatorsGiveClassesAgesAndTheFarmsOwnBirthsAndDeaths()
        {
            var herd = NewHerd();
            var account = herd.Account;
            // The births are 20, 8 and 3 months before today, and the indicators below are checked
            // against these same dates.
            var births = new[] { DateTime.Today.AddMonths(-20), DateTime.Today.AddMonths(-8), DateTime.Today.AddMonths(-3) };
            Animal(herd, "A1", "Mimosa", 2, births[0]);
            var dead = Animal(herd, "C3", null, 2, births[1]);
            Animal(herd, "B2", null, 1, births[2]);
            // Replaces the 8-month-old animal with identical data except the status "Morto". That
            // adds a death this month and leaves one cow and one bull among the living.
            account.Put("api/Animal", AnimalBody(herd, dead, "C3", null, 2, births[1], "Morto"));

            var proportion = account.Get("api/AnimalIndicator/proportion");
            Assert.Equal($"Touro {herd.Suffix}:1 Vaca {herd.Suffix}:1",
                string.Join(" ", proportion.Select(p => $"{p["classification"]["label"]}:{p["qtd"]}").OrderBy(s => s, StringComparer.Ordinal)));
            // The ages are in months and are given per gender: the living cow is 20 months old and
            // the bull 3. The dead female is left out.
            Assert.Equal(new[] { 20 }, account.Get("api/AnimalIndicator/animalage/2").Select(a => (int)a));
            Assert.Equal(new[] { 3 }, account.Get("api/AnimalIndicator/animalage/1").Select(a => (int)a));

            // One birth in each birth month, one death this month; another farm's animals never count.
            var figures = account.Get($"api/AnimalIndicator/birth/{births[0].Month}/{births[0].Year}")
                .Select(i => $"{i["type"]} {i["month"]}/{i["year"]}:{i["qtd"]}").ToList();
            // The expected strings use the same month and year numbers as the route, e.g. a birth
            // in March 2023 gives "birth 3/2023:1".
            var expected = births.Select(b => $"birth {b.Month}/{b.Year}:1").Append($"death {DateTime.Today.Month}/{DateTime.Today.Year}:1");
            Assert.Equal(expected.OrderBy(s => s), figures.OrderBy(s => s));
            // Starting at the 8-month birth leaves out the 20-month birth. What remains is two
            // births and the death, three entries in all.
            Assert.Equal(3, account.Get($"api/AnimalIndicator/birth/{births[1].Month}/{births[1].Year}").Count());
        }

        [Fact]
        public void WeighingIndicatorsAverageCountAndFollowTheWeights()
        {
            var herd = NewHerd();
            var account = herd.Account;
            var cow = Animal(herd, "A1", "Mimosa", 2, DateTime.Today.AddMonths(-20));
            var bull = Animal(herd, "B2", null, 1, DateTime.Today.AddMonths(-20));
            // The first day of the month two months back. The weighings fall on its 10th and 20th
            // and on the 10th of the next month.
            var first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-2);
            Weigh(account, cow, 300, first.AddDays(9));
            Weigh(account, bull, 500, first.AddDays(19));
            Weigh(account, cow, 330.5, first.AddMonths(1).AddDays(9));

            var cows = account.Get("api/WeighingIndicator/weightAverage/2");
            // Expects 330.5, not the mean of 300 and 330.5 (315.25), so the cow class is measured
            // by her latest weighing.
            Assert.Equal(330.5, (double)cows["Vaca " + herd.Suffix]);
            // Only classifications of the asked gender appear, so the bull's class is absent from
            // the female result.
            Assert.Null(cows["Touro " + herd.Suffix]);
            Assert.Equal(500, (double)account.Get("api/WeighingIndicator/weightAverage/1")["Touro " + herd.Suffix]);

            // The start date is sent as day/month/year path segments with a trailing slash.
            var since = $"{first.Day}/{first.Month}/{first.Year}/";
            var counts = account.Get("api/WeighingIndicator/numberOfWeights/" + since);
            // Keys "0", "1" and "2" are the months counted from the start date. Each lists gender
            // 1 and then gender 2, with zero counts kept.
            string Month(string key) => string.Join(" ", counts[key].Select(w => $"{w["gender"]}:{w["qtd"]}"));
            // The first month holds the cow's 300 weighing and the bull's 500 weighing. The next
            // month holds only the cow's 330.5, and the current month holds none.
            Assert.Equal("1:1 2:1", Month("0"));
            Assert.Equal("1:0 2:1", Month("1"));
            Assert.Equal("1:0 2:0", Month("2"));
            Assert.Equal(new[] { 300, 330.5 }, account.Get($"api/WeighingIndicator/animalWeightsByTime/{cow}/{since}").Select(w => (double)w["weight"]));
            // Gains are measured from the previous weighing, so the first is 0 and the second is
            // 330.5 − 300 = 30.5.
            Assert.Equal(new[] { 0, 30.5 }, account.Get($"api/WeighingIndicator/animalLossGainWeightByTime/{cow}/{since}").Select(w => (double)w["weight"]));
        }

        /// <summary>Sells the cow to a customer for 5000 and buys a calf from a supplier for 3000, both on the first of the month.</summary>
        private (Herd Herd, DateTime Date, long Customer, long Supplier) Trades()
        {
            var herd = NewHerd();
            var account = herd.Account;
            // Midnight of the first day of the current month, used as the date of both trades.
            var date = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            var address = new { Street = "Rua A", Number = 1, CityId = 1, StateId = 1, CountryId = 1 };
            // Classification 0 puts the partner in the customer lists and 1 in the supplier lists,
            // as the trading test checks.
            var customer = (long)account.Post("api/CustomerSupplier", new { Name = "Comprador", Email = "c@example.com", Classification = 0, Active = true, Address = address, BusinessType = new { Id = 0 } })["id"];
            var supplier = (long)account.Post("api/CustomerSupplier", new { Name = "Fornecedor", Email = "f@example.com", Classification = 1, Active = true, Address = address, BusinessType = new { Id = 0 } })["id"];
            var cow = Animal(herd, "A1", "Mimosa", 2, DateTime.Today.AddMonths(-20));
            var calf = Animal(herd, "C3", null, 1, DateTime.Today.AddMonths(-6));
            // The total matches the single item's value, so the sale is worth 5000 and the buy
            // below is worth 3000.
            account.Post("api/SaleAnimals", new { CustomerSupplierId = customer, CurrencyId = 1, DateTransaction = date, TotalValue = 5000, Active = true, Itens = new[] { new { AnimalId = cow, Value = 5000, Weight = 450 } } });
            account.Post("api/BuyAnimals", new { CustomerSupplierId = supplier, CurrencyId = 1, DateTransaction = date, TotalValue = 3000, Active = true, Itens = new[] { new { AnimalId = calf, Value = 3000, Weight = 200 } } });
            return (herd, date, customer, supplier);
        }

        [Fact]
        public void TradingIndicatorsSplitByPartnerAndByBuyAndSale()
        {
            var (herd, date, customer, supplier) = Trades();
            var account = herd.Account;
            // A third trade, a 700 sale of a new animal, created only to be deleted. It must not
            // show up in any count or total below.
            var deleted = account.Post("api/SaleAnimals", new { CustomerSupplierId = customer, CurrencyId = 1, DateTransaction = date, TotalValue = 700, Active = true, Itens = new[] { new { AnimalId = Animal(herd, "D4", null, 1, DateTime.Today.AddMonths(-6)), Value = 700, Weight = 100 } } });
            account.Delete("api/Transaction/" + deleted["id"]);

            // The customer list holds one entry with one trade, because the deleted sale does not
            // count.
            var customers = account.Get("api/TransactionIndicator/customer/proportion")["list"];
            Assert.Equal($"{customer} Comprador:1", string.Join(" ", customers.Select(c => $"{c["customerSupplier"]["id"]} {c["customerSupplier"]["name"]}:{c["qtd"]}")));
            var suppliers = account.Get("api/TransactionIndicator/supplier/proportion")["list"];
            Assert.Equal($"{supplier} Fornecedor:1", string.Join(" ", suppliers.Select(c => $"{c["customerSupplier"]["id"]} {c["customerSupplier"]["name"]}:{c["qtd"]}")));

            // The routes start 1 ms after midnight of the day given, so the day before takes in trades made at midnight.
            var since = $"{date.AddDays(-1).Day}/{date.AddDays(-1).Month}/{date.AddDays(-1).Year}/";
            var traded = account.Get("api/TransactionIndicator/animalsTraded/" + since)["dictionary"];
            // Type code 0 holds the buy and type code 1 holds the sale, one animal each in the
            // trade month.
            Assert.Equal($"0 {date.Month}/{date.Year}:1", string.Join(" ", traded["0"].Select(t => $"{t["typeCode"]} {t["month"]}/{t["year"]}:{t["qtd"]}")));
            Assert.Equal($"1 {date.Month}/{date.Year}:1", string.Join(" ", traded["1"].Select(t => $"{t["typeCode"]} {t["month"]}/{t["year"]}:{t["qtd"]}")));
            // The 1 in the route matches the CurrencyId both trades were posted with. The "0"
            // total is the 3000 buy and the "1" total is the 5000 sale.
            var values = account.Get("api/TransactionIndicator/tradingValues/1/" + since)["dictionary"];
            Assert.Equal(3000m, (decimal)values["0"].Single()["totalValue"]);
            Assert.Equal(5000m, (decimal)values["1"].Single()["totalValue"]);
        }

        [Fact]
        public void AnimalReportListsAndExportsTheFilteredAnimals()
        {
            var herd = NewHerd();
            var account = herd.Account;
            var birth = DateTime.Today.AddMonths(-20);
            Animal(herd, "A1", "Mimosa", 2, birth);
            Animal(herd, "B2", null, 1, DateTime.Today.AddMonths(-3));

            // Gender 0 lists both animals. A nickname is shown as "nickname - code", and an animal
            // without a nickname shows only its code.
            var all = Report(account, "AnimalReport", new { Gender = 0, DeviceOption = 0 });
            Assert.Equal(new[] { "B2", "Mimosa - A1" }, all["data"].Select(a => (string)a["nickName"]).OrderBy(n => n));
            Assert.Equal(2, (int)all["recordsFiltered"]);
            var cows = Report(account, "AnimalReport", new { Gender = 2, DeviceOption = 0 });
            Assert.Equal("Mimosa - A1", (string)cows["data"].Single()["nickName"]);

            // The export filters on gender 2, so the cow's name and birth date must appear in it.
            Files($"api/AnimalReport/reportoutput/{{0}}/2/0/{account.PropertyId}/0/0/0/0/0/null/null/null/null/pt-BR",
                "Relatório de animais", "Mimosa - A1", Day(birth));
            // Exporting with property 0 and no token still answers 200, while the list request
            // below needs a login.
            Assert.Equal(HttpStatusCode.OK, Anonymous(_api, "api/AnimalReport/reportoutput/xlsx/2/0/0/0/0/0/0/0/null/null/null/null/pt-BR").StatusCode);
            var anonymous = Anonymous(_api, "api/AnimalReport/list", new FormUrlEncodedContent(new Dictionary<string, string> { ["length"] = "10", ["report"] = "{}" }));
            Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        }

        [Fact]
        public void LotReportListsAndExportsTheAnimalsInTheLot()
        {
            var herd = NewHerd();
            var account = herd.Account;
            var cow = Animal(herd, "A1", "Mimosa", 2, DateTime.Today.AddMonths(-20));
            var bull = Animal(herd, "B2", null, 1, DateTime.Today.AddMonths(-3));
            // The lot is sent with an empty Property object.
            var lot = (long)account.Post("api/Lot", new { Name = "Lote Norte", Property = new { } })["id"];
            // The lot id is given once on the request; each item carries LotId 0.
            account.Post("api/LotAnimals", new { LotId = lot, Itens = new[] { new { AnimalId = cow, LotId = 0L }, new { AnimalId = bull, LotId = 0L } } });

            var list = Report(account, "LotReport", new { Lot = new { Id = lot }, PeriodOption = 1 });
            // Both animals were added today, so each is reported as in the lot.
            Assert.Equal(new[] { "B2:True", "Mimosa - A1:True" }, list["data"].Select(r => $"{r["animalName"]}:{r["isInLot"]}").OrderBy(n => n));

            Files($"api/LotReport/reportoutput/{{0}}/{lot}/1/null/null/{account.PropertyId}/pt-BR",
                "Relatório de animais no lote", "Mimosa - A1", "B2", Day(DateTime.Today));
            // PeriodOption 2 uses the explicit dates. Here the end is a day before the start,
            // which the route turns down with a message.
            var response = account.Client.PostAsync("api/LotReport/list", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["length"] = "10", ["report"] = JsonConvert.SerializeObject(new { Lot = new { Id = lot }, PeriodOption = 2, StartDate = DateTime.Today, EndDate = DateTime.Today.AddDays(-1) })
            })).Result;
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal("A data de fim do período não pode ser anterior à data de início.", response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void WeighingHistoryReportListsAndExportsTheAnimalsWeighings()
        {
            var herd = NewHerd();
            var account = herd.Account;
            var cow = Animal(herd, "A1", "Mimosa", 2, DateTime.Today.AddMonths(-20));
            Weigh(account, cow, 300, DateTime.Today.AddDays(-30));
            Weigh(account, cow, 330, DateTime.Today.AddDays(-1));

            var list = Report(account, "HistoryWeightReport", new { TypeOption = 1, PeriodOption = 0, Animal = new { Id = cow } });
            // Weighings come in date order: 300 from thirty days ago, then 330.
            Assert.Equal(new[] { 300d, 330d }, list["data"].Select(w => (double)w["weight"]));
            // Another account asking for the same animal id gets an empty list, so the report only
            // covers the caller's own animals.
            Assert.Empty(Report(_api.NewAccount(), "HistoryWeightReport", new { TypeOption = 1, PeriodOption = 0, Animal = new { Id = cow } })["data"]);

            Files($"api/HistoryWeightReport/reportoutput/{{0}}/{account.PropertyId}/1/0/{cow}/0/null/null/pt-BR",
                "Histórico de pesagens", "300", "330", Day(DateTime.Today.AddDays(-30)), Day(DateTime.Today.AddDays(-1)));
            // A filter without an Animal is refused.
            var response = account.Client.PostAsync("api/HistoryWeightReport/list", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["length"] = "10", ["report"] = "{\"TypeOption\":1,\"PeriodOption\":0}"
            })).Result;
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal("Selecione um animal.", response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void StatusHistoryReportListsAndExportsTheStatusChanges()
        {
            var herd = NewHerd();
            var account = herd.Account;
            var birth = DateTime.Today.AddMonths(-20);
            var cow = Animal(herd, "A1", "Mimosa", 2, birth);
            // Changing the status from "Normal" to "Doente" adds a second history entry.
            account.Put("api/Animal", AnimalBody(herd, cow, "A1", "Mimosa", 2, birth, "Doente"));

            var list = Report(account, "HistoryAnimalStatusReport", new { Animal = new { Id = cow }, PeriodOption = 0 });
            // Creation records the first status, so the history lists "Normal" and then "Doente".
            Assert.Equal(new[] { "Normal", "Doente" }, list["data"].Select(s => (string)s["status"]));
            // Both changes happened today, so a period from today to today keeps both entries.
            var today = Report(account, "HistoryAnimalStatusReport", new { Animal = new { Id = cow }, PeriodOption = 2, StartDate = DateTime.Today, EndDate = DateTime.Today });
            Assert.Equal(2, today["data"].Count());
            Assert.Empty(Report(_api.NewAccount(), "HistoryAnimalStatusReport", new { Animal = new { Id = cow }, PeriodOption = 0 })["data"]);

            Files($"api/HistoryAnimalStatusReport/reportoutput/{{0}}/{cow}/0/null/null/{account.PropertyId}/pt-BR",
                "Histórico de status dos animais", "Normal", "Doente");
        }

        [Fact]
        public void DeviceReportShowsEachDevicesLastDataAndMarksTheInactiveOnes()
        {
            var herd = NewHerd();
            var account = herd.Account;
            // Built from the username so that each account's device codes differ; "N" marks the
            // recent device and "O" the old one.
            var code = herd.Suffix.ToUpperInvariant();
            var recent = (long)account.Post("api/Device", new { Code = "N" + code, DeviceModel = new { Id = 1 }, DeviceAlertPermissions = new { } })["id"];
            var old = (long)account.Post("api/Device", new { Code = "O" + code, DeviceModel = new { Id = 1 }, DeviceAlertPermissions = new { } })["id"];
            Animal(herd, "A1", "Mimosa", 2, DateTime.Today.AddMonths(-20), recent);
            Animal(herd, "B2", null, 1, DateTime.Today.AddMonths(-3), old);
            // The property name goes into a URL path segment, so it is escaped.
            var farm = Uri.EscapeDataString(account.PropertyName);
            // 08:00 forty days ago, well past the 10 inactive days used in the filter below.
            var lastOld = DateTime.Today.AddDays(-40).AddHours(8);
            // Positions are sent anonymously. The path carries the property name, device code,
            // timestamp and coordinates.
            Assert.Equal(HttpStatusCode.OK, Anonymous(_api, $"api/GeolocationDevice/{farm}/N{code}/{DateTime.Now.AddHours(-2):yyyy-MM-ddTHH:mm:ss}/[-47.1,-22.9]").StatusCode);
            Assert.Equal(HttpStatusCode.OK, Anonymous(_api, $"api/GeolocationDevice/{farm}/O{code}/{lastOld:yyyy-MM-ddTHH:mm:ss}/[-47.2,-22.8]").StatusCode);

            var list = Report(account, "DeviceReport", new { PeriodOption = 0, HighlightInactiveDevices = true, InactiveDays = 10 });
            // Only the old device has changeColor set, because its last data is 40 days old
            // against the 10-day limit. The recent one sent data two hours ago.
            Assert.Equal(new[] { $"N{code} Mimosa - A1 False", $"O{code} B2 True" },
                list["data"].Select(d => $"{d["device"]["code"]} {d["animalName"]} {d["changeColor"]}"));

            // The export must show the old device's last time with hours, minutes and seconds.
            Files($"api/DeviceReport/reportoutput/pt-BR/{{0}}/0/true/10/null/null/{account.PropertyId}",
                "Últimos dados recebidos dos dispositivos", "N" + code, "O" + code, "Mimosa - A1", "B2", lastOld.ToString("dd/MM/yyyy HH:mm:ss"));
        }

        [Fact]
        public void TradeReportListsAndExportsTheSalesOrTheBuys()
        {
            var (herd, date, customer, _) = Trades();
            var account = herd.Account;

            // TradingType 0 selects the buys, which shows the supplier with one animal and 3000.
            var buys = Report(account, "TransactionReport", new { PropertyId = account.PropertyId, TradingType = 0, PeriodOption = 0 });
            Assert.Equal("Fornecedor 1 3000", string.Join(" ", buys["data"].Select(t => $"{t["customerName"]} {t["countAnimals"]} {t["totalValue"]}")));
            // A customer id of 0 does not narrow the sales, so the one sale to Comprador is still
            // listed.
            var sales = Report(account, "TransactionReport", new { PropertyId = account.PropertyId, TradingType = 1, PeriodOption = 0, CustomerSupplier = new { Id = 0 } });
            Assert.Equal("Comprador 1 5000", string.Join(" ", sales["data"].Select(t => $"{t["customerName"]} {t["countAnimals"]} {t["totalValue"]}")));

            // The sale export must show the partner, the "Venda" label, the total in pt-BR
            // currency form and the trade day.
            Files($"api/TransactionReport/reportoutput/{{0}}/1/0/{account.PropertyId}/{customer}/pt-BR",
                "Relatório de transações", "Comprador", "Venda", "R$ 5.000,00", Day(date));
        }
    }
}
