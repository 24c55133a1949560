/*
 * Drives the animal catalogue, herd, tracking and lot endpoints end to end, each test on a fresh
 * account from the shared ApiFixture. NewCatalogue posts the chain that animals need, in
 * dependency order: type, species, coat, breed and classification; NewAnimal then shapes an animal
 * body from those ids. Calls expected to fail go through Send, which returns the status and body
 * as one tuple, so a refusal is checked with a single Assert.Equal. Most tests first make every
 * call, including those expected to fail, and only then assert, so one failing assertion cannot
 * leave later calls unmade. Report and Codes wrap the report-style lists and order animal codes,
 * so that checks do not depend on the order the API returns rows in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LorveNo.Tests
{
    /// <summary>
    /// The animal catalogue (species, breeds, coats, classifications, statuses), the herd, one animal's
    /// track, and lots with the animals put into them.
    /// </summary>
    [Collection("api")]
    public class HerdTests
    {
        /// <summary>
        /// Injected by xUnit for the "api" collection and shared by the tests; isolation comes from
        /// creating a new account in each test.
        /// </summary>
        private readonly ApiFixture _api;

        public HerdTests(ApiFixture api) { _api = api; }

        /// <summary>The ids of one catalogue chain: type, species, coat, breed (with that coat), classification.</summary>
        private class Catalogue { public long Type, Species, Coat, Breed, Classification; }

        /// <summary>
        /// Every entity here is identified by an "id" field in its JSON.
        /// </summary>
        private static long Id(JToken token) => (long)token["id"];

        /// <summary>
        /// The order is fixed by the references: species needs the type, the breed needs the
        /// species and the coat, and the classification needs the type. The username suffix gives
        /// each account its own names, so the duplicate-name rules never clash between tests.
        /// </summary>
        private static Catalogue NewCatalogue(Account account)
        {
            var name = account.Username;
            var c = new Catalogue { Type = Id(account.Post("api/ClassificationType", new { Name = "Type " + name, Active = true })) };
            c.Species = Id(account.Post("api/Species", new { Name = "Species " + name, Active = true, ClassificationType = new { Id = c.Type } }));
            c.Coat = Id(account.Post("api/Pelage", new { Name = "Coat " + name }));
            c.Breed = Id(account.Post("api/SubSpecies", new { Name = "Breed " + name, Active = true, Species = new { Id = c.Species }, Pelages = new[] { new { Id = c.Coat } } }));
            c.Classification = Id(account.Post("api/Classification", new { Name = "Class " + name, Label = "Label " + name, Gender = 1, ClassificationType = new { Id = c.Type } }));
            return c;
        }

        /// <summary>
        /// Status defaults to id 4, and a birth date is sent only when given, as null otherwise;
        /// passing id turns the same body into an update.
        /// </summary>
        private static object NewAnimal(Catalogue c, string code, string nickName, int gender, long id = 0, long status = 4, DateTime? birth = null) => new
        {
            Id = id, Code = code, NickName = nickName, Gender = gender, DateBirth = birth,
            Classification = new { Id = c.Classification }, SubSpecies = new { Id = c.Breed }, Pelage = new { Id = c.Coat }, AnimalStatus = new { Id = status }
        };

        /// <summary>
        /// Returns the status and the body text together, so a refusal is compared as one value,
        /// for example (BadRequest, message).
        /// </summary>
        private static (HttpStatusCode, string) Send(Account account, HttpMethod method, string url, object body)
        {
            var response = account.Client.SendAsync(new HttpRequestMessage(method, url) { Content = Account.Json(body) }).Result;
            return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Sorts codes ordinally by default, so sequence comparisons ignore response order; animals
        /// without a code come back as null and sort first.
        /// </summary>
        private static List<string> Codes(JToken animals) => animals.Select(a => (string)a["code"]).OrderBy(c => c).ToList();

        /// <summary>
        /// Asks for a page of 10 with no search text and sends the filter object, serialized to
        /// JSON, in a "report" form field.
        /// </summary>
        private static JToken Report(Account account, string url, object filter) =>
            account.List(url, 10, "", ("report", JsonConvert.SerializeObject(filter)));

        [Fact]
        public void SpeciesAreKeptPerTypeAndANameIsUsedOnce()
        {
            var account = _api.NewAccount();
            var type = Id(account.Post("api/ClassificationType", new { Name = "Type " + account.Username, Active = true }));
            var id = Id(account.Post("api/Species", new { Name = "Sp " + account.Username, Active = true, ClassificationType = new { Id = type } }));

            // The duplicate post happens before the rename below, so it collides with the original
            // name.
            var duplicate = Send(account, HttpMethod.Post, "api/Species", new { Name = "Sp " + account.Username, Active = true, ClassificationType = new { Id = type } });
            account.Put("api/Species", new { Id = id, Name = "Sp2 " + account.Username, Active = true, ClassificationType = new { Id = type } });

            Assert.Equal((HttpStatusCode.BadRequest, "Já existe uma espécie com este nome."), duplicate);
            Assert.Equal("Sp2 " + account.Username, (string)account.Get("api/Species/" + id)["name"]);
            // Listing by classification type with active true returns exactly this species.
            Assert.Equal(new[] { id }, account.Get($"api/Species/classificationTpe/{type}/true").Select(Id));
            Assert.Contains(account.Get("api/Species/getall/true"), s => Id(s) == id);
            Assert.Equal(id, Id(account.List("api/Species/list", 10, "Sp2 " + account.Username)["data"].Single()));
            account.Delete("api/Species/" + id);
            // Reading a deleted species gives null instead of a row.
            Assert.Null(account.Get("api/Species/" + id));
        }

        [Fact]
        public void CoatsAreCreatedListedAndDeleted()
        {
            var account = _api.NewAccount();
            var id = Id(account.Post("api/Pelage", new { Name = "Coat " + account.Username }));

            // The duplicate is made before the coat is renamed, so it hits the original name.
            var duplicate = Send(account, HttpMethod.Post, "api/Pelage", new { Name = "Coat " + account.Username });
            account.Put("api/Pelage", new { Id = id, Name = "Coat2 " + account.Username });

            Assert.Equal((HttpStatusCode.BadRequest, "Já existe uma pelagem com este nome."), duplicate);
            Assert.Equal("Coat2 " + account.Username, (string)account.Get("api/Pelage/" + id)["name"]);
            Assert.Contains(account.Get("api/Pelage"), p => Id(p) == id);
            // GetAllDTO is a POST with no body and wraps its rows in a "data" field.
            Assert.Contains(account.Post("api/Pelage/GetAllDTO", null)["data"], p => Id(p) == id);
            Assert.Equal(id, Id(account.List("api/Pelage/list", 10, "Coat2 " + account.Username)["data"].Single()));
            account.Delete("api/Pelage/" + id);
            Assert.Null(account.Get("api/Pelage/" + id));
        }

        [Fact]
        public void BreedsCarryTheirSpeciesAndCoats()
        {
            var account = _api.NewAccount();
            var c = NewCatalogue(account);
            // The update body keeps the same species and coat and also marks the breed as a
            // favourite.
            var breed = new { Id = c.Breed, Name = "Breed2 " + account.Username, Active = true, Favorite = true, Species = new { Id = c.Species }, Pelages = new[] { new { Id = c.Coat } } };

            // Same name as the breed made by NewCatalogue, so it is refused as a duplicate.
            var duplicate = Send(account, HttpMethod.Post, "api/SubSpecies", new { Name = "Breed " + account.Username, Species = new { Id = c.Species } });
            // A breed with no species is refused; only the status is checked, not the message.
            var noSpecies = Send(account, HttpMethod.Post, "api/SubSpecies", new { Name = "Other " + account.Username });
            account.Put("api/SubSpecies", breed);

            Assert.Equal((HttpStatusCode.BadRequest, "Já existe uma raça com este nome."), duplicate);
            Assert.Equal(HttpStatusCode.BadRequest, noSpecies.Item1);
            var read = account.Get("api/SubSpecies/" + c.Breed);
            Assert.Equal(breed.Name, (string)read["name"]);
            Assert.Equal("Coat " + account.Username, (string)read["pelages"].Single()["name"]);
            // The list row joins the breed's coat names into pelagesConcat; with one coat that is
            // just its name.
            Assert.Equal("Coat " + account.Username, (string)account.List("api/SubSpecies/list", 10, breed.Name)["data"].Single()["pelagesConcat"]);
            Assert.Contains(account.Get("api/SubSpecies/getall/true"), s => Id(s) == c.Breed);
            Assert.Contains(account.Get("api/SubSpecies/getidname"), s => Id(s) == c.Breed && (string)s["name"] == breed.Name);
            // getallfull carries the coats in full, so the coat id can be read straight off the
            // breed.
            Assert.Equal(c.Coat, Id(account.Get("api/SubSpecies/getallfull/true").Single(s => Id(s) == c.Breed)["pelages"].Single()));
            Assert.Equal(new[] { c.Breed }, account.Get($"api/SubSpecies/species/{c.Species}/true").Select(Id));
            // Coats can also be looked up from the breed side.
            Assert.Equal(new[] { c.Coat }, account.Get("api/Pelage/getbysubspecies/" + c.Breed).Select(Id));
            account.Delete("api/SubSpecies/" + c.Breed);
            // After deleting the breed, getidname no longer lists it.
            Assert.DoesNotContain(account.Get("api/SubSpecies/getidname"), s => Id(s) == c.Breed);
        }

        [Fact]
        public void ClassificationsAreListedByGenderUntilDeleted()
        {
            var account = _api.NewAccount();
            var c = NewCatalogue(account);
            var label = "Label " + account.Username;

            // NewCatalogue made the classification with gender 1; this moves it to gender 2 and
            // renames it.
            account.Put("api/Classification", new { Id = c.Classification, Name = "Class2 " + account.Username, Label = label, Gender = 2, ClassificationType = new { Id = c.Type } });

            Assert.Equal(2, (int)account.Get("api/Classification/" + c.Classification)["gender"]);
            Assert.Contains(account.Get("api/Classification/getall/"), x => Id(x) == c.Classification && (string)x["label"] == label);
            // The gender filter now includes it under 2 and, on the next line, leaves it out of 1.
            Assert.Contains(account.Get("api/Classification/getallbygender/2"), x => Id(x) == c.Classification);
            Assert.DoesNotContain(account.Get("api/Classification/getallbygender/1"), x => Id(x) == c.Classification);
            Assert.Equal(c.Classification, Id(account.List("api/Classification/list", 10, "Class2 " + account.Username)["data"].Single()));
            // A second classification sharing the same label is accepted, so the label does not
            // have to be unique.
            account.Post("api/Classification", new { Name = "Class3 " + account.Username, Label = label, Gender = 1, ClassificationType = new { Id = c.Type } });
            // The page length is 1, yet recordsFiltered is 2: it counts every row matching the
            // username, "Class2" and "Class3" alike, not just the rows on the page.
            Assert.Equal(2L, (long)account.List("api/Classification/list", 1, account.Username)["recordsFiltered"]);
            account.Delete("api/Classification/" + c.Classification);
            Assert.DoesNotContain(account.Get("api/Classification/getall/"), x => Id(x) == c.Classification);
            // Without a gender segment the route still answers, and the deleted classification is
            // absent there too.
            Assert.DoesNotContain(account.Get("api/Classification/getallbygender"), x => Id(x) == c.Classification);
        }

        [Fact]
        public void ClassificationTypesAreKeptPerAccount()
        {
            var account = _api.NewAccount();
            var id = Id(account.Post("api/ClassificationType", new { Name = "Type " + account.Username, Active = true }));

            // "TYPE" in upper case collides with "Type", so type names are compared without regard
            // to case.
            var duplicate = Send(account, HttpMethod.Post, "api/ClassificationType", new { Name = "TYPE " + account.Username, Active = true });
            account.Put("api/ClassificationType", new { Id = id, Name = "Type2 " + account.Username, Active = true });
            // A page length of zero is refused here as well, with 400.
            var emptyPage = account.Client.PostAsync("api/ClassificationType/list", new FormUrlEncodedContent(new Dictionary<string, string> { ["draw"] = "1", ["start"] = "0", ["length"] = "0" })).Result;

            Assert.Equal((HttpStatusCode.BadRequest, "Já existe um tipo de classificação com este nome."), duplicate);
            Assert.Equal(HttpStatusCode.BadRequest, emptyPage.StatusCode);
            // The type is stored against the caller's account.
            Assert.Equal(account.AccountId, (long)account.Get("api/ClassificationType/" + id)["accountId"]);
            Assert.Equal(new[] { id }, account.List("api/ClassificationType/list")["data"].Select(Id));
            // A different new account sees none of these types in its list.
            Assert.Empty(_api.NewAccount().List("api/ClassificationType/list")["data"]);
            account.Delete("api/ClassificationType/" + id);
            // Deleting a type only deactivates it: it is still readable with active false and is
            // dropped from the active listing.
            Assert.False((bool)account.Get("api/ClassificationType/" + id)["active"]);
            Assert.DoesNotContain(account.Get("api/ClassificationType/getall/true"), t => Id(t) == id);
        }

        [Fact]
        public void AnimalStatusesAreListedWhileActive()
        {
            var account = _api.NewAccount();
            var label = "Status " + account.Username;
            var id = Id(account.Post("api/AnimalStatus", new { Description = "D " + account.Username, Label = label, Active = true }));

            // The description differs but the label is the same, and that is enough to be refused,
            // so uniqueness is on the label.
            var duplicate = Send(account, HttpMethod.Post, "api/AnimalStatus", new { Description = "x", Label = label, Active = true });
            account.Put("api/AnimalStatus", new { Id = id, Description = "D2 " + account.Username, Label = label, Active = true });

            Assert.Equal((HttpStatusCode.BadRequest, "Já existe um status com este nome."), duplicate);
            Assert.Equal(label, (string)account.Get("api/AnimalStatus/" + id)["label"]);
            Assert.Equal("D2 " + account.Username, (string)account.List("api/AnimalStatus/list", 10, "D2 " + account.Username)["data"].Single()["description"]);
            Assert.Contains(account.Get("api/AnimalStatus/getall/true"), s => Id(s) == id);
            // Deleting a status deactivates it, moving it from the active listing to the inactive
            // one.
            account.Delete("api/AnimalStatus/" + id);
            Assert.DoesNotContain(account.Get("api/AnimalStatus/getall/true"), s => Id(s) == id);
            Assert.Contains(account.Get("api/AnimalStatus/getall/false"), s => Id(s) == id);
        }

        [Fact]
        public void AnimalsAreCreatedChangedGroupedAndDeletedWithTheirStatusHistory()
        {
            var account = _api.NewAccount();
            var c = NewCatalogue(account);
            var id = Id(account.Post("api/Animal", NewAnimal(c, "A1", "Mimosa", 1)));

            var duplicate = Send(account, HttpMethod.Post, "api/Animal", NewAnimal(c, "A1", "Other", 1));
            // An animal without a code is refused.
            var noCode = Send(account, HttpMethod.Post, "api/Animal", NewAnimal(c, "", "Other", 1));
            // A birth date two days in the future is refused.
            var unborn = Send(account, HttpMethod.Post, "api/Animal", NewAnimal(c, "A9", "Other", 1, birth: DateTime.Today.AddDays(2)));
            // Same code and id with a new nickname and status 5; the status change is what creates
            // a second entry in the status history checked below.
            account.Put("api/Animal", NewAnimal(c, "A1", "Mimosa2", 1, id, status: 5));
            // The mobile routes name the property in the body, and the animal can point to a
            // father by id.
            var mobile = Id(account.Post("api/Animal/mobile", new { Code = "M1", NickName = "Mob", Father = new { Id = id }, Property = new { Id = account.PropertyId } }));
            account.Put("api/Animal/mobile", new { Id = mobile, Code = "M1", NickName = "Mob2", Father = new { Id = id }, Property = new { Id = account.PropertyId } });
            // postgroup creates Quantity animals from shared catalogue values and answers with how
            // many it made, 3 here.
            var group = account.Post("api/Animal/postgroup", new
            {
                Quantity = 3, AnimalStatusGroup = new { Id = 4 }, Pelage = new { Id = c.Coat }, SubSpeciesGroup = new { Id = c.Breed },
                Classification = new { Id = c.Classification }, GenderGroup = 2
            });

            Assert.Equal((HttpStatusCode.BadRequest, "Já existe um animal com este código."), duplicate);
            Assert.Equal(HttpStatusCode.BadRequest, noCode.Item1);
            Assert.Equal(HttpStatusCode.BadRequest, unborn.Item1);
            var animal = account.Get("api/Animal/" + id);
            Assert.Equal(("Mimosa2", 5L, c.Breed), ((string)animal["nickName"], Id(animal["animalStatus"]), Id(animal["subSpecies"])));
            var fromPhone = account.Get("api/Animal/" + mobile);
            Assert.Equal(("Mob2", id), ((string)fromPhone["nickName"], Id(fromPhone["father"])));
            Assert.Equal(3, (int)group);
            // The group animals get nicknames starting with "B", and exactly three of them are
            // counted.
            Assert.Equal(3, account.Get("api/Animal").Count(a => ((string)a["nickName"]).StartsWith("B")));
            // With PeriodOption 0, the history for the animal lists both statuses it has had, one
            // from creation and one from the update.
            var statuses = Report(account, "api/HistoryAnimalStatusReport/list", new { Animal = new { Id = id }, PeriodOption = 0 })["data"];
            Assert.Equal(new[] { "Doente", "Normal" }, statuses.Select(s => (string)s["status"]).OrderBy(s => s));

            account.Delete("api/Animal/" + mobile);
            Assert.Null(account.Get("api/Animal/" + mobile));
            // The group animals have no code, so after the nulls are filtered out only "A1" is
            // left; the deleted mobile animal is gone.
            Assert.Equal(new[] { "A1" }, Codes(account.Get("api/Animal")).Where(code => code != null));
        }

        [Fact]
        public void AnimalRoutesNeedThePropertyClaim()
        {
            var account = _api.NewAccount();
            var client = _api.WithoutProperty(account);

            Assert.Equal(HttpStatusCode.Unauthorized, client.GetAsync("api/Animal").Result.StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, client.PostAsync("api/Animal", Account.Json(new { Code = "A1" })).Result.StatusCode);
            // A client built directly from the factory has no token at all, and the lot routes
            // refuse it too.
            Assert.Equal(HttpStatusCode.Unauthorized, _api.Factory.CreateClient().GetAsync("api/Lot").Result.StatusCode);
        }

        [Fact]
        public void AnimalsAreFoundByGenderWeightAndLot()
        {
            var account = _api.NewAccount();
            var c = NewCatalogue(account);
            // The bull is three years old and gender 1; B1 is an adult of gender 2, and C1 is a
            // two-month-old of gender 2.
            var bull = Id(account.Post("api/Animal", NewAnimal(c, "A1", "Touro", 1, birth: DateTime.Today.AddYears(-3))));
            account.Post("api/Animal", NewAnimal(c, "B1", "Vaca", 2, birth: DateTime.Today.AddYears(-3)));
            account.Post("api/Animal", NewAnimal(c, "C1", "Bezerra", 2, birth: DateTime.Today.AddMonths(-2)));
            var lot = Id(account.Post("api/Lot", new { Name = "Lot " + account.Username }));
            // Puts B1 into the lot by its code instead of by its id.
            account.Post($"api/Lot/association/code/B1/{lot}/true", null);
            // Two weighings of the bull, 60 and 10 days ago, both fall after the date 90 days back
            // used below.
            foreach (var (weight, days) in new[] { (300, -60), (320, -10) })
            {
                account.Post("api/WeighAnimals", new { Weight = weight, DateWeighing = DateTime.Today.AddDays(days), Animal = new { Id = bull } });
            }
            var since = DateTime.Today.AddDays(-90);

            Assert.Equal(new[] { "A1", "B1", "C1" }, Codes(account.Get("api/Animal")));
            // Only B1 comes back even though C1 has the same gender, so this route filters on more
            // than the gender given to NewAnimal.
            Assert.Equal(new[] { "B1" }, Codes(account.Get("api/Animal/getall/2")));
            // The description has the form "label (nickname - code)", and the bull comes first.
            Assert.Equal($"Label {account.Username} (Touro - A1)", (string)account.Get("api/Animal/getAllWithDescription").First()["nickName"]);
            Assert.Equal(new[] { "A1" }, Codes(account.Get("api/Animal/getAllWithDescriptionAndWeight")));
            // The start date travels as day, month and year path segments, and only the bull has
            // two or more weighings after it.
            Assert.Equal(new[] { "A1" }, Codes(account.Get($"api/Animal/animalsWithTwoOrMoreWeights/{since.Day}/{since.Month}/{since.Year}/")));
            Assert.Equal(new[] { "C1" }, Codes(account.List("api/Animal/list", 10, "Bezerra")["data"]));
            // list/true returns the animals that are in a lot, and list/false, on the next line,
            // those that are not.
            Assert.Equal(new[] { "B1" }, Codes(account.List("api/Animal/list/true")["data"]));
            Assert.Equal(new[] { "A1", "C1" }, Codes(account.List("api/Animal/list/false")["data"]));
            // Three different lot routes, two of them POST with no body, all return the single
            // animal in the lot.
            Assert.Equal(new[] { "B1" }, Codes(account.Post($"api/Animal/getbyLot/{lot}", null)["data"]));
            Assert.Equal(new[] { "B1" }, Codes(account.Get($"api/Animal/getByLotId/{lot}")));
            Assert.Equal(new[] { "B1" }, Codes(account.Post($"api/Animal/listbylot/{lot}", null)));
            // D1 has no classification, so its description starts with an empty label followed by
            // a space.
            account.Post("api/Animal", new { Code = "D1", NickName = "Sem", Gender = 2, SubSpecies = new { Id = c.Breed }, AnimalStatus = new { Id = 4 } });
            Assert.Contains(" (Sem - D1)", account.Get("api/Animal/getAllWithDescription").Select(a => (string)a["nickName"]));
        }

        [Fact]
        public void AnAnimalsTrackComesBackForTheDaysAsked()
        {
            var account = _api.NewAccount();
            var device = account.Post("api/Device", new { Code = "trk-" + account.Username, DeviceModel = new { Id = 1 }, DeviceAlertPermissions = new { } });
            var animal = Id(account.Post("api/Animal", new { Code = "A1", NickName = "Mimosa", Device = new { Id = Id(device) } }));
            // Three fixes: two on 2 June an hour apart and one on 4 June, with nothing on 3 June.
            foreach (var (when, x, y) in new[] { ("2025-06-02T10:00:00", 0.001, 0.002), ("2025-06-02T11:00:00", 0.003, 0.004), ("2025-06-04T09:00:00", 0.005, 0.006) })
            {
                // Fixes come in through an unauthenticated GET that names the property, the
                // upper-cased device code, the time and the point "[x,y]"; Invariant keeps the
                // decimal point as "." whatever the machine's culture.
                Account.Read(_api.Factory.CreateClient().GetAsync(FormattableString.Invariant(
                    $"api/GeolocationDevice/{Uri.EscapeDataString(account.PropertyName)}/{((string)device["code"]).ToUpperInvariant()}/{when}/[{x},{y}]")).Result);
            }

            // A range of one day includes that day's fixes.
            var day = account.Get($"api/Animal/geolocations/2025-06-02/2025-06-02/{animal}");
            var all = account.Get($"api/Animal/geolocations/2025-06-01/2025-06-05/{animal}");

            // Fixes come back newest first, so 11:00 (x 0.003) precedes 10:00 (x 0.001).
            Assert.Equal(new[] { 0.003, 0.001 }, day.Select(g => (double)g["coordinate"]["x"]));
            // Over the wider range all three come back, again newest first: y values 0.006, 0.004,
            // 0.002.
            Assert.Equal(new[] { 0.006, 0.004, 0.002 }, all.Select(g => (double)g["coordinate"]["y"]));
            Assert.Empty(account.Get($"api/Animal/geolocations/2025-06-03/2025-06-03/{animal}"));
            // Another account gets nothing for this animal's id.
            Assert.Empty(_api.NewAccount().Get($"api/Animal/geolocations/2025-06-01/2025-06-05/{animal}"));
        }

        [Fact]
        public void LotsAreCreatedWeighedListedAndDeleted()
        {
            var account = _api.NewAccount();
            var id = Id(account.Post("api/Lot", new { Name = "Lot1" }));

            var duplicate = Send(account, HttpMethod.Post, "api/Lot", new { Name = "Lot1" });
            // The mobile route names the property in the body.
            var mobile = Id(account.Post("api/Lot/mobile", new { Name = "LotM", Property = new { Id = account.PropertyId } }));
            account.Put("api/Lot", new { Id = id, Name = "Lot1b" });
            // Only the renamed lot is weighed, which is why getAllWithWeight below returns that
            // lot alone.
            account.Post("api/WeightLot", new { Weight = 900, DateWeighing = DateTime.Today, Lot = new { Id = id } });

            Assert.Equal((HttpStatusCode.BadRequest, "Já existe um lote com este nome."), duplicate);
            // The lot is stored under the token's property even though the first post named none.
            Assert.Equal(("Lot1b", account.PropertyId), ((string)account.Get("api/Lot/" + id)["name"], Id(account.Get("api/Lot/" + id)["property"])));
            Assert.Equal(new[] { "Lot1b", "LotM" }, account.Get("api/Lot").Select(l => (string)l["name"]).OrderBy(n => n));
            Assert.Equal(new[] { id }, account.Get("api/Lot/getAllWithWeight").Select(Id));
            Assert.Equal(2L, (long)account.List("api/Lot/list")["recordsFiltered"]);
            // Deleting the mobile lot leaves the first lot as the only one.
            account.Delete("api/Lot/" + mobile);
            Assert.Equal(new[] { id }, account.Get("api/Lot").Select(Id));
        }

        [Fact]
        public void AnimalsMoveBetweenLotsAndTheLotHistoryFollows()
        {
            var account = _api.NewAccount();
            var c = NewCatalogue(account);
            var mimosa = Id(account.Post("api/Animal", NewAnimal(c, "A1", "Mimosa", 2)));
            var cora = Id(account.Post("api/Animal", NewAnimal(c, "C1", "Cora", 2)));
            var first = Id(account.Post("api/Lot", new { Name = "Lot1" }));
            var second = Id(account.Post("api/Lot", new { Name = "Lot2" }));

            // Item LotId 0 marks animals that are not in any lot yet; both go into the first lot.
            account.Post("api/LotAnimals", new { LotId = first, Itens = new[] { new { AnimalId = mimosa, LotId = 0L, ForDeletion = false }, new { AnimalId = cora, LotId = 0L, ForDeletion = false } } });
            // Each item names the lot the animal is leaving, so Cora moves from the first lot to
            // the second.
            account.Post("api/LotsAnimals", new { LotId = second, Itens = new[] { new { AnimalId = cora, LotId = first, ForDeletion = false } } });
            // ForDeletion removes Mimosa from the first lot without putting her anywhere else,
            // which leaves that lot empty.
            account.Post("api/LotAnimals", new { LotId = first, Itens = new[] { new { AnimalId = mimosa, LotId = first, ForDeletion = true } } });

            Assert.Empty(account.Get($"api/Animal/getByLotId/{first}"));
            Assert.Equal(new[] { "C1" }, Codes(account.Get($"api/Animal/getByLotId/{second}")));
            // The history of the first lot (PeriodOption 0) still lists both animals as "nickname
            // - code", each with isInLot false and a departure date.
            var left = Report(account, "api/LotReport/list", new { Lot = new { Id = first }, PeriodOption = 0 })["data"];
            Assert.Equal(new[] { ("Cora - C1", false), ("Mimosa - A1", false) }, left.Select(r => ((string)r["animalName"], (bool)r["isInLot"])).OrderBy(r => r.Item1));
            Assert.All(left, r => Assert.NotNull((DateTime?)r["departureDate"]));
            // With PeriodOption 1 the second lot shows only Cora, who is still in it.
            var current = Report(account, "api/LotReport/list", new { Lot = new { Id = second }, PeriodOption = 1 })["data"].Single();
            Assert.Equal(("Cora - C1", true), ((string)current["animalName"], (bool)current["isInLot"]));

            // The association route adds Mimosa to the second lot by id, so it then holds both
            // animals.
            account.Post($"api/Lot/Association/{mimosa}/{second}/true", null);
            Assert.Equal(new[] { "A1", "C1" }, Codes(account.Get($"api/Animal/getByLotId/{second}")));
            Assert.Contains(Report(account, "api/LotReport/list", new { Lot = new { Id = second }, PeriodOption = 1 })["data"], r => (string)r["animalName"] == "Mimosa - A1");
            // Moving Mimosa back names the second lot as her current one, so she leaves it and the
            // first lot holds only A1, while Cora stays where she was.
            account.Post("api/LotAnimals", new { LotId = first, Itens = new[] { new { AnimalId = mimosa, LotId = second, ForDeletion = false } } });
            Assert.Equal(new[] { "A1" }, Codes(account.Get($"api/Animal/getByLotId/{first}")));
        }
    }
}
