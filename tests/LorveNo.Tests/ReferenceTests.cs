/*
 * Integration tests for the reference-data routes; each test starts from a new account made by the
 * shared fixture. States, cities and addresses, which no route here creates, are inserted with SQL
 * and then checked through the routes. Most tests compare the returned JSON fields with fixed
 * seeded names. The menu, country, state and city tests follow a create or update through to the
 * read and list routes. The last test checks which routes refuse a request with no token, or with
 * a token that carries no property.
 */
using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LorveNo.Tests
{
    /// <summary>Reference data: menu, profiles, languages, places, currencies, time zones and the type lists.</summary>
    [Collection("api")]
    public class ReferenceTests
    {
        /// <summary>
        /// Injected by xUnit from the "api" collection.
        /// </summary>
        private readonly ApiFixture _api;

        public ReferenceTests(ApiFixture api) { _api = api; }

        /// <summary>
        /// Wraps ApiFixture.Sql so that a null result (no row) becomes 0 and a numeric scalar, such
        /// as the bigint from lastval(), becomes a long.
        /// </summary>
        private static long Sql(string sql, params (string, object)[] values) => Convert.ToInt64(ApiFixture.Sql(sql, values) ?? 0L);

        /// <summary>
        /// Reads each item's "name" field, keeping the route's order.
        /// </summary>
        private static string[] Names(JToken list) => list.Select(i => (string)i["name"]).ToArray();

        /// <summary>
        /// Creates a new country through the route, then inserts the state with SQL; lastval()
        /// returns the new state's id.
        /// </summary>
        private static long NewState(Account account, string name)
        {
            var country = account.Post("api/Country", new { Name = "Country " + Guid.NewGuid().ToString("N") });
            return Sql("INSERT INTO public.\"State\" (\"Name\", \"CountryId\") VALUES (@name, @country); SELECT lastval();",
                ("name", name), ("country", (long)country["id"]));
        }

        [Fact]
        public void MenuIsCreatedUnderItsFatherUpdatedAndDeleted()
        {
            var account = _api.NewAccount();
            // The father has no Href, and the child points to it through MenuFather.
            var father = account.Post("api/Menu", new { Name = "Relatórios", I18n = "menu.reports", Icon = "fa fa-file" });
            var child = account.Post("api/Menu", new { Name = "Pesagens", I18n = "menu.weighings", Href = "weighings.html", MenuFather = new { Id = (long)father["id"] } });

            // The update keeps the same father, so the child should stay nested under it.
            account.Put("api/Menu", new { Id = (long)child["id"], Name = "Pesagens do lote", I18n = "menu.lotWeighings", Href = "lot.html", MenuFather = new { Id = (long)father["id"] } });
            // getall returns menus with their children nested in subMenu, and the father is found
            // there by id.
            var listed = account.Get("api/Menu/getall").Single(m => (long)m["id"] == (long)father["id"]);

            Assert.Equal("Relatórios", (string)listed["name"]);
            var sub = Assert.Single(listed["subMenu"]);
            Assert.Equal(((long)child["id"], "Pesagens do lote", "lot.html"), ((long)sub["id"], (string)sub["name"], (string)sub["href"]));

            // The child is deleted before its father.
            account.Delete("api/Menu/" + child["id"]);
            account.Delete("api/Menu/" + father["id"]);
            Assert.DoesNotContain(account.Get("api/Menu/getall"), m => (long)m["id"] == (long)father["id"]);
        }

        [Fact]
        public void ProfilesComeBackWithTheirPortugueseNames()
        {
            var account = _api.NewAccount();

            // Sorted first, so the route's order does not affect the check.
            Assert.Equal(new[] { "Administrador", "Funcionário", "Proprietário" }, Names(account.Get("api/Profile")).OrderBy(n => n));
            Assert.Equal("Proprietário", (string)account.Get("api/Profile/2")["name"]);
        }

        [Fact]
        public void LanguagesListTheirKeysWithPortugueseDescriptions()
        {
            var languages = _api.NewAccount().Get("api/Language/getall/");

            Assert.Equal(new[] { "en-US", "pt-BR" }, languages.Select(l => (string)l["key"]));
            // Index 1 is pt-BR, given the order asserted on the line above.
            Assert.Equal("Português (Brasil)", (string)languages[1]["description"]);
        }

        [Fact]
        public void CountryIsCreatedReadListedAndRenamed()
        {
            var account = _api.NewAccount();
            var name = "Country " + Guid.NewGuid().ToString("N");
            // The GUID in the name keeps this country apart from others in the shared database.
            var id = (long)account.Post("api/Country", new { Name = name })["id"];

            Assert.Equal(name, (string)account.Get("api/Country/" + id)["name"]);
            account.Put("api/Country", new { Id = id, Name = name + " renamed" });

            Assert.Equal(name + " renamed", (string)account.Get("api/Country/" + id)["name"]);
            Assert.Contains(account.Get("api/Country/GetAll"), c => (long)c["id"] == id && (string)c["name"] == name + " renamed");
        }

        [Fact]
        public void StateIsListedByCountryReadAndMovedToAnother()
        {
            var account = _api.NewAccount();
            var stateId = NewState(account, "Goiás");
            // The state's country is read back through the route, since NewState returns only the
            // state id.
            var from = (long)account.Get("api/State/" + stateId)["countryId"];
            var to = (long)account.Post("api/Country", new { Name = "Country " + Guid.NewGuid().ToString("N") })["id"];

            // GetAll/{countryId} lists only that country's states.
            Assert.Equal("Goiás", (string)Assert.Single(account.Get("api/State/GetAll/" + from))["name"]);
            account.Put("api/State", new { Id = stateId, Name = "Tocantins", CountryId = to });

            // After the move, the old country has no states left.
            Assert.Empty(account.Get("api/State/GetAll/" + from));
            Assert.Equal((stateId, "Tocantins"), ((long)account.Get("api/State/GetAll/" + to)[0]["id"], (string)account.Get("api/State/" + stateId)["name"]));
            Assert.Contains(account.Get("api/State/GetAll"), s => (long)s["id"] == stateId && (long)s["countryId"] == to);
        }

        [Fact]
        public void CityIsListedByStateReadAndMovedToAnother()
        {
            var account = _api.NewAccount();
            var from = NewState(account, "Minas Gerais");
            var to = NewState(account, "Bahia");
            // The city is inserted with SQL, and its id comes from lastval().
            var cityId = Sql("INSERT INTO public.\"City\" (\"Name\", \"StateId\") VALUES ('Uberaba', @state); SELECT lastval();", ("state", from));

            Assert.Equal("Uberaba", (string)Assert.Single(account.Get("api/City/GetAll/" + from))["name"]);
            account.Put("api/City", new { Id = cityId, Name = "Barreiras", StateId = to });

            Assert.Empty(account.Get("api/City/GetAll/" + from));
            Assert.Equal("Barreiras", (string)Assert.Single(account.Get("api/City/GetAll/" + to))["name"]);
            // The read by id reflects the new state.
            Assert.Equal(to, (long)account.Get("api/City/" + cityId)["stateId"]);
            Assert.Contains(account.Get("api/City/GetAll"), c => (long)c["id"] == cityId);
        }

        [Fact]
        public void CurrenciesAreReadByCodeAndTheFarmsOneIsSelected()
        {
            var account = _api.NewAccount();

            Assert.Equal("Real", (string)account.Get("api/Currency/BRL")["name"]);
            // Sorted first, so that only the set of codes is compared.
            Assert.Equal(new[] { "BRL", "USD" }, account.Get("api/Currency/GetAll").Select(c => (string)c["code"]).OrderBy(c => c));
            // No address yet: the dollar is the default.
            Assert.Equal("USD", (string)Assert.Single(account.Get("api/Currency/getAllWithOneSelected"), c => (bool)c["select"])["code"]);

            // Looks up a seeded city by name; Sql gives 0 if there is no such row.
            var city = Sql("SELECT \"Id\" FROM public.\"City\" WHERE \"Name\" = 'Campinas'");
            // Gives the property an address in that city. After this, the selected currency
            // changes from USD to BRL, showing that the choice follows the property's address.
            var address = Sql("INSERT INTO public.\"Address\" (\"Street\", \"CityId\") VALUES ('Rua A', @city); SELECT lastval();", ("city", city));
            Sql("UPDATE public.\"Property\" SET \"AddressId\" = @address WHERE \"Id\" = @property", ("address", address), ("property", account.PropertyId));

            Assert.Equal("BRL", (string)Assert.Single(account.Get("api/Currency/getAllWithOneSelected"), c => (bool)c["select"])["code"]);
        }

        [Fact]
        public void TimeZonesFollowTheLanguagesCountry()
        {
            var account = _api.NewAccount();

            // The expected zones follow the language key: pt-BR must include America/Sao_Paulo and
            // exclude America/New_York, which en-US must include.
            var brazil = account.Get("api/Property/timezones/pt-BR");
            var states = account.Get("api/Property/timezones/en-US").Select(t => (string)t["id"]).ToList();

            Assert.Contains("America/Sao_Paulo", brazil.Select(t => (string)t["id"]));
            Assert.DoesNotContain("America/New_York", brazil.Select(t => (string)t["id"]));
            Assert.Contains("America/New_York", states);
            Assert.All(brazil, t => Assert.False(string.IsNullOrEmpty((string)t["name"])));
        }

        [Fact]
        public void BusinessTypesComeBackWithTheirPortugueseNames()
        {
            var types = _api.NewAccount().Get("api/BusinessType/getall");

            Assert.Equal(new[] { "Compra e venda de animais", "Frigorífico" }, Names(types));
            // The ids are checked in the route's order, starting at 0.
            Assert.Equal(new[] { 0L, 1L }, types.Select(t => (long)t["id"]));
        }

        [Fact]
        public void DeviceModelsAreListedAndReadById()
        {
            var account = _api.NewAccount();
            // Takes the first model with this name, and its id drives the read by id.
            var model = account.Get("api/DeviceModel/getAll").First(m => (string)m["name"] == "GPS Tracker");

            var read = account.Get("api/DeviceModel/" + model["id"]);

            Assert.Equal(("GPS Tracker", 2.5), ((string)read["name"], (double)read["gpsAccuracy"]));
        }

        [Fact]
        public void ResourceTypesAreTheAccountsOwnCopiesWithPortugueseNames()
        {
            var account = _api.NewAccount();

            var types = account.Get("api/ResourceType");

            Assert.Equal(new[] { "Bebedouro", "Cerca", "Cocho" }, Names(types).OrderBy(n => n));
            // Each type's account id must equal the one that LogIn read from the refresh grant.
            Assert.All(types, t => Assert.Equal(account.AccountId, (long)t["account"]["id"]));
            var fence = account.Get("api/ResourceType/" + types.Single(t => (string)t["name"] == "Cerca")["id"]);
            // The fence type is checked for its geometry type and its unit of measure.
            Assert.Equal(("Cerca", "Line", "m"), ((string)fence["name"], (string)fence["geometryType"], (string)fence["measurement"]));
        }

        [Fact]
        public void SupplementTypesComeBackWithPortugueseNames()
        {
            var names = Names(_api.NewAccount().Get("api/SupplementType"));

            Assert.Equal(new[] { "Mineral", "Proteinado", "Ração" }, names.OrderBy(n => n));
        }

        [Fact]
        public void ReferenceRoutesNeedATokenAndTheFarmsCurrencyAPropertyClaim()
        {
            var account = _api.NewAccount();
            // This client has no Authorization header.
            var client = _api.Factory.CreateClient();

            Assert.Equal(HttpStatusCode.Unauthorized, client.GetAsync("api/Country/GetAll").Result.StatusCode);

            // Switches to a client that holds only the password-grant token.
            client = _api.WithoutProperty(account);
            Assert.Equal(HttpStatusCode.OK, client.GetAsync("api/Currency/GetAll").Result.StatusCode);
            // The same token that works for GetAll is refused here, because this route needs the
            // property claim.
            Assert.Equal(HttpStatusCode.Unauthorized, client.GetAsync("api/Currency/getAllWithOneSelected").Result.StatusCode);
        }
    }
}
