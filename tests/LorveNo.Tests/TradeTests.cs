/*
 * Integration tests for drugs, supplements, weighings and animal trades, each on a fresh account
 * from ApiFixture. Helpers make unique names, look up an animal status by label, create an animal
 * with its own classification and the default status, and create a trading partner. Row finds a
 * record by id in a paged list. A trade is checked through the animal's status after posting and
 * after editing, through the listings that offer animals for that kind of trade, and through the
 * stored transaction. Refusals are checked by their status code and exact message text.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LorveNo.Tests
{
    /// <summary>Health and feeding, weighing and trading.</summary>
    [Collection("api")]
    public class TradeTests
    {
        private readonly ApiFixture _api;

        public TradeTests(ApiFixture api) { _api = api; }

        /// <summary>
        /// Appends the first eight hex characters of a new GUID, so that repeated calls with one
        /// name give distinct values.
        /// </summary>
        private static string Unique(string name) => name + " " + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Returns the id of the active status whose label matches exactly; First throws when there
        /// is none.
        /// </summary>
        private static long Status(Account account, string label) =>
            (long)account.Get("api/AnimalStatus/getall/true").First(s => (string)s["label"] == label)["id"];

        private static long AnimalStatusOf(Account account, long animalId) => (long)account.Get("api/Animal/" + animalId)["animalStatus"]["id"];

        /// <summary>An animal with a classification and the default status, made through api/Animal.</summary>
        private static long Animal(Account account, string code, int origin = 0)
        {
            // Every animal gets a new classification with a unique label.
            var classification = account.Post("api/Classification", new { Name = "boi", Label = Unique("Boi"), Gender = 1, ClassificationType = new { Id = 1 } });
            // The default status is the active one flagged defaultValue.
            var normal = (long)account.Get("api/AnimalStatus/getall/true").First(s => (bool)s["defaultValue"])["id"];
            // origin is passed through unchanged; the purchase test uses 1, and such animals
            // appear in the buy listing.
            return (long)account.Post("api/Animal", new
            {
                Code = code, Gender = 1, Origin = origin, AnimalStatus = new { Id = normal }, Classification = new { Id = (long)classification["id"] }
            })["id"];
        }

        /// <summary>
        /// Classification 2 and business type 1 are sent as given, and the returned id is used as
        /// CustomerSupplierId.
        /// </summary>
        private static long Partner(Account account, string name) =>
            (long)account.Post("api/CustomerSupplier", new { Name = name, Email = "p@example.com", Classification = 2, Active = true, BusinessType = new { Id = 1 } })["id"];

        /// <summary>
        /// Returns null when no row of the list's data has the id; the tests use that to assert
        /// that a record is absent.
        /// </summary>
        private static JToken Row(JToken list, long id) => list["data"].FirstOrDefault(r => (long)r["id"] == id);

        /// <summary>
        /// Compares the whole body text, so the message must match character for character.
        /// </summary>
        private static void AssertRefused(HttpResponseMessage response, HttpStatusCode code, string message)
        {
            Assert.Equal(code, response.StatusCode);
            Assert.Equal(message, response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void DrugsCarryTheirClassificationsAndNamesAreUnique()
        {
            var account = _api.NewAccount();
            var className = Unique("Antibiotico");
            var classification = account.Post("api/DrugClassification", new { Name = className, Active = true });
            // The drug is linked to the new classification by id.
            var drug = account.Post("api/Drug", new { Name = "Penicilina", Active = true, Dosage = "2ml", Shortage = 30, DrugClassifications = new[] { new { Id = classification["id"] } } });

            Assert.Equal(className, (string)account.Get("api/Drug/" + drug["id"])["drugClassifications"][0]["name"]);
            // The list row joins the names of the drug's classifications into
            // drugClassificationsConcat.
            Assert.Equal(className, (string)Row(account.List("api/Drug/list"), (long)drug["id"])["drugClassificationsConcat"]);
            Assert.Equal((long)classification["id"], (long)account.Get("api/DrugClassification/GetByDrugs/" + drug["id"])[0]["id"]);
            // The classification list is searched with the classification's own name, ten rows per
            // page.
            Assert.NotNull(Row(account.List("api/DrugClassification/list", 10, className), (long)classification["id"]));

            account.Put("api/Drug", new { Id = drug["id"], Name = "Penicilina G", Active = true, Dosage = "3ml" });
            // After the edit, the account holds exactly one drug, carrying the new name.
            Assert.Equal("Penicilina G", (string)account.Get("api/Drug").Single()["name"]);
            // The drug name check ignores case and the leading space, so ' penicilina g' collides
            // with 'Penicilina G'.
            AssertRefused(account.Client.PostAsync("api/Drug", Account.Json(new { Name = " penicilina g", Active = true })).Result,
                HttpStatusCode.BadRequest, "Já existe um medicamento com este nome.");
            // The upper-cased classification name collides with the stored one.
            AssertRefused(account.Client.PostAsync("api/DrugClassification", Account.Json(new { Name = className.ToUpper(), Active = true })).Result,
                HttpStatusCode.BadRequest, "Já existe uma classificação de medicamento com este nome.");

            account.Delete("api/Drug/" + drug["id"]);
            account.Delete("api/DrugClassification/" + classification["id"]);
            Assert.Empty(account.Get("api/Drug"));
            // After the delete, searching by the classification's name no longer finds it.
            Assert.Null(Row(account.List("api/DrugClassification/list", 10, className), (long)classification["id"]));
        }

        [Fact]
        public void SupplementsListTheirIngredientsWhoseSharesMakeAHundred()
        {
            var account = _api.NewAccount();
            var corn = account.Post("api/Ingredient", new { Name = "Milho" });
            var soy = account.Post("api/Ingredient", new { Name = "Soja" });
            // The rename changes where soy sorts in the joined names below.
            account.Put("api/Ingredient", new { Id = soy["id"], Name = "Farelo de soja" });
            Assert.Equal("Farelo de soja", (string)account.Get("api/Ingredient/" + soy["id"])["name"]);
            Assert.Equal(2, account.List("api/Ingredient/list")["data"].Count());
            // The ingredient name check ignores case: 'MILHO' collides with 'Milho'.
            AssertRefused(account.Client.PostAsync("api/Ingredient", Account.Json(new { Name = "MILHO" })).Result,
                HttpStatusCode.BadRequest, "Já existe um ingrediente com este nome.");

            // The first supplement type returned is used for every supplement in this test.
            var type = new { Id = (long)account.Get("api/SupplementType")[0]["id"] };
            var supplement = account.Post("api/Supplement", new
            {
                Name = "Racao A", ProductBrand = "X", Weight = 30, AverageCost = 50, SupplementType = type,
                Ingredient = new[] { new { Id = corn["id"], Percentage = 70.0 }, new { Id = soy["id"], Percentage = 30.0 } }
            });

            var row = Row(account.List("api/Supplement/list"), (long)supplement["id"]);
            // Names are joined with ', ' in alphabetical order, so 'Farelo de soja' comes before
            // 'Milho'.
            Assert.Equal("Farelo de soja, Milho", (string)row["ingredientConcat"]);
            Assert.Equal(70.0, (double)row["ingredient"].Single(i => (long)i["id"] == (long)corn["id"])["percentage"]);
            // A single share of 70 sums to 70, not 100, so the post is refused.
            AssertRefused(account.Client.PostAsync("api/Supplement", Account.Json(new
            {
                Name = "Racao B", SupplementType = type, Ingredient = new[] { new { Id = corn["id"], Percentage = 70.0 } }
            })).Result, HttpStatusCode.BadRequest, "A soma das porcentagens dos ingredientes deve ser 100%.");
            // The shares sum to 100, so only the name fails: 'racao a ' collides with 'Racao A'
            // despite its case and the trailing space.
            AssertRefused(account.Client.PostAsync("api/Supplement", Account.Json(new
            {
                Name = "racao a ", SupplementType = type, Ingredient = new[] { new { Id = corn["id"], Percentage = 100.0 } }
            })).Result, HttpStatusCode.BadRequest, "Já existe um suplemento com este nome.");

            // The edit renames the supplement and replaces its ingredients with corn at 100.
            account.Put("api/Supplement", new { Id = supplement["id"], Name = "Racao C", ProductBrand = "X", SupplementType = type, Ingredient = new[] { new { Id = corn["id"], Percentage = 100.0 } } });
            Assert.Equal("Racao C", (string)account.Get("api/Supplement/" + supplement["id"])["name"]);
            account.Delete("api/Supplement/" + supplement["id"]);
            // Soy is deleted after the supplement that used it, which leaves one ingredient in the
            // list.
            account.Delete("api/Ingredient/" + soy["id"]);
            Assert.Empty(account.Get("api/Supplement"));
            Assert.Single(account.List("api/Ingredient/list")["data"]);
        }

        [Fact]
        public void AnimalDrugAndSupplementHistoriesListWhatTheAnimalWasGiven()
        {
            var account = _api.NewAccount();
            var animal = Animal(account, "A1");
            var drug = (long)account.Post("api/Drug", new { Name = "Ivermectina", Active = true, Dosage = "1ml" })["id"];
            var corn = account.Post("api/Ingredient", new { Name = Unique("Milho") });
            var name = Unique("Sal");
            var supplement = (long)account.Post("api/Supplement", new
            {
                Name = name, ProductBrand = "X", SupplementType = new { Id = (long)account.Get("api/SupplementType")[0]["id"] },
                Ingredient = new[] { new { Id = corn["id"], Percentage = 100.0 } }
            })["id"];
            var lot = (long)account.Post("api/Lot", new { Name = "Lote 1" })["id"];
            // The animal joins the lot, so a supplement given to the lot shows up in the animal's
            // history.
            account.Post($"api/Lot/Association/{animal}/{lot}/true", null);
            // Builds a TaskEvent body for one event day, assigned to the account's user. id and
            // done let the same body update an existing task.
            object Task(long day, long id = 0, bool done = false) => new { id, done, description = "x", startTime = "08:00:00", endTime = "09:00:00", eventDay = new { id = day }, users = new[] { new { id = account.UserId } } };
            // A one-day drug event aimed at the animal; the id of its first event day anchors the
            // task.
            var drugDay = (long)account.Post("api/Event/drug", new
            {
                startDate = "2026-05-01", endDate = "2026-05-01", eventType = new { id = CalendarTests.NewType(account, "eventType.vaccination") },
                drug = new { id = drug }, inputType = 1, animal = new { id = animal }
            })["eventDay"][0]["id"];
            // The supplement event is aimed at the lot, not at the animal.
            var feedDay = (long)account.Post("api/Event/supplement", new
            {
                startDate = "2026-05-01", endDate = "2026-05-01", eventType = new { id = CalendarTests.SupplementEventType(account) },
                supplement = new { id = supplement }, inputType = 2, lot = new { id = lot }
            })["eventDay"][0]["id"];
            var drugTask = (long)account.Post("api/TaskEvent", Task(drugDay))["id"];
            var feedTask = (long)account.Post("api/TaskEvent", Task(feedDay))["id"];
            // While no task is done, both histories stay empty.
            Assert.Empty(account.List("api/DrugReport/list/" + animal)["data"]);
            Assert.Empty(account.List("api/SupplementReport/list/" + animal)["data"]);

            // The drug task is finished through updateTaskDone and the feed task by putting it
            // back with done true; both routes put the given item into the history.
            account.Put("api/TaskEvent/updateTaskDone/" + drugTask, null);
            account.Put("api/TaskEvent", Task(feedDay, feedTask, done: true));

            Assert.Equal("Ivermectina", (string)account.List("api/DrugReport/list/" + animal)["data"].Single()["drug"]["name"]);
            var given = account.List("api/SupplementReport/list/" + animal)["data"].Single()["supplement"];
            // The given supplement carries its name and the name of its supplement type, here
            // "Mineral".
            Assert.Equal((name, "Mineral"), ((string)given["name"], (string)given["supplementType"]["name"]));
            // Another account sees no drug history for this animal id.
            Assert.Empty(_api.NewAccount().List("api/DrugReport/list/" + animal)["data"]);

            // A client from WithoutProperty is refused with 401.
            Assert.Equal(HttpStatusCode.Unauthorized, _api.WithoutProperty(account).PostAsync("api/DrugReport/list/" + animal, new FormUrlEncodedContent(new[] { new System.Collections.Generic.KeyValuePair<string, string>("length", "10") })).Result.StatusCode);
        }

        [Fact]
        public void WeighingAnAnimalSetsItsWeightAndAnEditReplacesTheRecord()
        {
            var account = _api.NewAccount();
            var animal = Animal(account, "A1");
            var weighing = account.Post("api/WeighAnimals", new { Weight = 350.0, DateWeighing = "2026-03-01T00:00:00", Animal = new { Id = animal } });

            // Posting a weighing sets the animal's weight to it.
            Assert.Equal(350.0, (double)account.Get("api/Animal/" + animal)["weight"]);
            var record = account.Get("api/WeighAnimals/" + weighing["id"]);
            Assert.Equal(animal, (long)record["animalId"]);
            var row = Row(account.List("api/WeighAnimals/list"), (long)weighing["id"]);
            // The history's nickName ends with the animal's code in brackets.
            Assert.EndsWith("(A1)", (string)row["history"]["animal"]["nickName"]);

            // Putting back the edited record replaces the weighing: the list holds only the 360
            // row, and the animal takes the new weight.
            record["weight"] = 360.0;
            account.Put("api/WeighAnimals", record);
            Assert.Equal(360.0, (double)account.Get("api/Animal/" + animal)["weight"]);
            Assert.Equal(new[] { 360.0 }, account.List("api/WeighAnimals/list")["data"].Select(r => (double)r["weight"]));

            // The task route finds the animal by Code rather than by id and records a weighing
            // just like the direct route.
            account.Post("api/TaskEvent/weighing", new { Weight = 380.0, DateWeighing = "2026-03-05T00:00:00", Animal = new { Code = "A1" } });
            Assert.Equal(380.0, (double)account.Get("api/Animal/" + animal)["weight"]);
            var fromTask = account.List("api/WeighAnimals/list")["data"].Single(r => (double)r["weight"] == 380.0);
            // [^4..] takes the last four characters, "(A1)".
            Assert.Equal((new DateTime(2026, 3, 5), "(A1)"), ((DateTime)fromTask["dateWeighing"], ((string)fromTask["history"]["animal"]["nickName"])[^4..]));

            // A zero weight and an animal id that does not exist are each refused with their own
            // message.
            AssertRefused(account.Client.PostAsync("api/WeighAnimals", Account.Json(new { Weight = 0, DateWeighing = "2026-03-01", Animal = new { Id = animal } })).Result,
                HttpStatusCode.BadRequest, "O peso deve ser maior que zero.");
            AssertRefused(account.Client.PostAsync("api/WeighAnimals", Account.Json(new { Weight = 10, DateWeighing = "2026-03-01", Animal = new { Id = long.MaxValue } })).Result,
                HttpStatusCode.BadRequest, "Animal não encontrado.");
        }

        [Fact]
        public void WeighingALotRecordsTheLotWeight()
        {
            var account = _api.NewAccount();
            // Property is sent as an empty object and DateCreated as a plain date.
            var lot = account.Post("api/Lot", new { Name = "Lote 1", Property = new { }, DateCreated = "2026-01-01" });
            var weighing = account.Post("api/WeightLot", new { Weight = 400.0, DateWeighing = "2026-03-02T00:00:00", Lot = new { Id = lot["id"] } });

            var record = account.Get("api/WeightLot/" + weighing["id"]);
            Assert.Equal((long)lot["id"], (long)record["lotId"]);
            Assert.Equal("Lote 1", (string)Row(account.List("api/WeightLot/list"), (long)weighing["id"])["history"]["lot"]["name"]);

            record["weight"] = 410.0;
            // Putting back the edited record leaves only the 410 row in the list.
            account.Put("api/WeightLot", record);
            Assert.Equal(new[] { 410.0 }, account.List("api/WeightLot/list")["data"].Select(r => (double)r["weight"]));
            // getAllWithWeight lists exactly this lot, the account's only lot, which now has a
            // weighing.
            Assert.Equal((long)lot["id"], (long)account.Get("api/Lot/getAllWithWeight").Single()["id"]);

            // A lot id that does not exist is refused with the lot-not-found message.
            AssertRefused(account.Client.PostAsync("api/WeightLot", Account.Json(new { Weight = 400, DateWeighing = "2026-03-02", Lot = new { Id = long.MaxValue } })).Result,
                HttpStatusCode.BadRequest, "Lote não encontrado.");
        }

        [Fact]
        public void BoughtAnimalsEnterInQuarantineAndAnItemTakenOutGoesBack()
        {
            var account = _api.NewAccount();
            var first = Animal(account, "A1", origin: 1);
            var second = Animal(account, "A2", origin: 1);
            var normal = AnimalStatusOf(account, first);
            // An animal with origin 1 is offered in the buy listing until it is bought.
            Assert.NotNull(Row(account.List("api/BuyAnimals/list"), first));

            var trade = account.Post("api/BuyAnimals", new
            {
                CustomerSupplierId = Partner(account, "Fornecedor"), CurrencyId = 1, DateTransaction = "2026-04-01", TotalValue = 2500,
                Itens = new[] { new { AnimalId = first, Value = 2500 } }
            });
            // Buying sets the status labelled Quarentena and takes the animal off the buy listing.
            Assert.Equal(Status(account, "Quarentena"), AnimalStatusOf(account, first));
            Assert.Null(Row(account.List("api/BuyAnimals/list"), first));

            ((JObject)trade).Remove("animalStatus");
            trade["itens"][0]["forDeletion"] = true;
            ((JArray)trade["itens"]).Add(JObject.FromObject(new { AnimalId = second, Value = 3000 }));
            trade["totalValue"] = 3000;
            account.Put("api/BuyAnimals", trade);

            // The removed item's animal gets back the status it had before the purchase, and the
            // new item's animal enters quarantine.
            Assert.Equal(normal, AnimalStatusOf(account, first));
            Assert.Equal(Status(account, "Quarentena"), AnimalStatusOf(account, second));
            var stored = account.Get("api/Transaction/" + trade["id"]);
            // The stored trade keeps only the new item and the new total of 3000.
            Assert.Equal(3000m, (decimal)stored["totalValue"]);
            Assert.Equal(second, (long)stored["itens"].Single()["animalId"]);
        }

        [Fact]
        public void SoldAnimalsLeaveAsSoldAndATradeCanBeListedViewedAndDeleted()
        {
            var account = _api.NewAccount();
            var animal = Animal(account, "A1");
            // An animal in the default status is offered in the sale listing.
            Assert.NotNull(Row(account.List("api/SaleAnimals/list"), animal));

            var trade = account.Post("api/SaleAnimals", new
            {
                CustomerSupplierId = Partner(account, "Cliente"), CurrencyId = 1, DateTransaction = "2026-04-01", TotalValue = 4000,
                Itens = new[] { new { AnimalId = animal, Value = 4000 } }
            });
            // Selling sets the status labelled Vendido and takes the animal off the sale listing.
            Assert.Equal(Status(account, "Vendido"), AnimalStatusOf(account, animal));
            Assert.Null(Row(account.List("api/SaleAnimals/list"), animal));

            // Searching 'clien' matches the customer's name; a sale carries typeCode 1.
            var row = Row(account.List("api/Transaction/list", 10, "clien"), (long)trade["id"]);
            Assert.Equal("Cliente", (string)row["customerName"]);
            Assert.Equal(1, (int)row["typeCode"]);
            var stored = account.Get("api/Transaction/" + trade["id"]);
            Assert.Equal(animal, (long)stored["itens"].Single()["animalId"]);
            Assert.Equal(DateTime.Parse("2026-04-01"), (DateTime)stored["dateTransaction"]);
            // The partner used in the trade is now marked locked.
            Assert.True((bool)account.List("api/CustomerSupplier/list", search: "clien")["data"].Single()["locked"]);
            var other = _api.NewAccount();
            // Another account gets null for this trade, and its delete call leaves the trade in
            // place for the owner.
            Assert.Null(other.Get("api/Transaction/" + trade["id"]));
            other.Delete("api/Transaction/" + trade["id"]);
            Assert.NotNull(account.Get("api/Transaction/" + trade["id"]));

            // The owner's delete removes the trade from both the list and the single fetch.
            account.Delete("api/Transaction/" + trade["id"]);
            Assert.Empty(account.List("api/Transaction/list")["data"]);
            Assert.Null(account.Get("api/Transaction/" + trade["id"]));
            // A page length of 0 is refused with 400 and its message.
            AssertRefused(account.Client.PostAsync("api/Transaction/list", new FormUrlEncodedContent(new[] { new System.Collections.Generic.KeyValuePair<string, string>("length", "0") })).Result,
                HttpStatusCode.BadRequest, "A quantidade de registros por página deve ser maior que zero.");
        }

        [Fact]
        public void SlaughteredAnimalsKeepTheSlaughterDataWhichAnEditChanges()
        {
            var account = _api.NewAccount();
            var animal = Animal(account, "A1");
            // The animal is missing from the slaughter listing until it has a weighing.
            Assert.Null(Row(account.List("api/SlaughterSale/list"), animal));
            account.Post("api/WeighAnimals", new { Weight = 450.0, DateWeighing = "2026-03-01T00:00:00", Animal = new { Id = animal } });
            Assert.NotNull(Row(account.List("api/SlaughterSale/list"), animal));

            // SlaughterSale carries ValueByAtKg, CarcassYield and TotalWeight, which are stored
            // and read back with the trade.
            var trade = account.Post("api/SlaughterSale", new
            {
                CustomerSupplierId = Partner(account, "Frigorifico"), CurrencyId = 1, DateTransaction = "2026-04-01", TotalValue = 5000,
                SlaughterSale = new { ValueByAtKg = 300, CarcassYield = 52, TotalWeight = 450 },
                Itens = new[] { new { AnimalId = animal, Value = 5000 } }
            });
            // Slaughter sets the status labelled Abatido, takes the animal off the listing and is
            // stored with typeCode 2.
            Assert.Equal(Status(account, "Abatido"), AnimalStatusOf(account, animal));
            Assert.Null(Row(account.List("api/SlaughterSale/list"), animal));
            Assert.Equal(2, (int)Row(account.List("api/Transaction/list"), (long)trade["id"])["typeCode"]);

            // The edit sends new slaughter data and replaces the items with a second animal, with
            // animalStatus removed from the body.
            trade["slaughterSale"] = JObject.FromObject(new { ValueByAtKg = 310, CarcassYield = 53, TotalWeight = 460 });
            ((JObject)trade).Remove("animalStatus");
            var second = Animal(account, "A2");
            trade["itens"] = new JArray(JObject.FromObject(new { AnimalId = second, Value = 5000 }));
            account.Put("api/SlaughterSale", trade);
            // The second animal also becomes Abatido, and the stored slaughter data takes the
            // edited values.
            Assert.Equal(Status(account, "Abatido"), AnimalStatusOf(account, second));
            var slaughter = account.Get("api/Transaction/" + trade["id"])["slaughterSale"];
            Assert.Equal(310m, (decimal)slaughter["valueByAtKg"]);
            Assert.Equal(53, (int)slaughter["carcassYield"]);
            Assert.Equal(460, (int)slaughter["totalWeight"]);
        }
    }
}
