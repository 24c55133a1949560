/*
 * Drives the farm-setup endpoints of the API end to end through the shared ApiFixture, one fresh
 * account per test, so each test starts from an account holding only its own property. The happy
 * paths go through the account's Post, Get, Put, Delete and List helpers and then read the data
 * back through every listing route, checking that names are trimmed, polygons and points are
 * stored as sent, searches ignore case and deletes either remove a row or only clear its active
 * flag. Refusals go through Send and AssertRefused, which keep the raw response so the exact
 * status code and the API's own message can be checked.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;

namespace LorveNo.Tests
{
    /// <summary>Farm setup: properties, addresses, areas, boundaries, resources, gateways, devices, customers and suppliers.</summary>
    [Collection("api")]
    public class FarmTests
    {
        /// <summary>
        /// Injected by xUnit for the "api" collection, so one fixture serves every test here; tests
        /// isolate their data by asking it for a new account, never by cleaning up.
        /// </summary>
        private readonly ApiFixture _api;

        public FarmTests(ApiFixture api) { _api = api; }

        /// <summary>
        /// Returns the raw response without checking its status, which the refusal tests need; a
        /// null body sends a request with no content at all, and .Result blocks so the tests stay
        /// synchronous.
        /// </summary>
        private static HttpResponseMessage Send(Account account, HttpMethod method, string url, object body = null) =>
            account.Client.SendAsync(new HttpRequestMessage(method, url) { Content = body == null ? null : Account.Json(body) }).Result;

        /// <summary>
        /// The status must match exactly, but the message only has to occur somewhere in the body,
        /// so a short prefix such as "Informe" is enough to accept any message that contains it.
        /// </summary>
        private static void AssertRefused(HttpResponseMessage response, HttpStatusCode status, string message)
        {
            Assert.Equal(status, response.StatusCode);
            Assert.Contains(message, response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void PropertyIsCreatedWithItsBoundaryListedUpdatedAndDeleted()
        {
            var account = _api.NewAccount();
            // The name is padded with spaces on purpose: the read below expects "Fazenda Dois", so
            // the API trims names when it stores them, while the empty company fields are accepted
            // as blanks.
            var created = account.Post("api/Property", new
            {
                Name = " Fazenda Dois ", TotalArea = 12.5, CNPJ = "", RazaoSocial = "", InscricaoEstadual = "", OwnerName = "Ana",
                Email = "ana@example.com", Timezone = "America/Cuiaba", OffsetUTC = -4, Georeferencing = new { CoordinatesLine = "((1.5,2),(3,4),(5,6))" }
            });
            var id = (long)created["id"];

            // The georeferencing route returns the property with its polygon nested, so the
            // boundary can be checked in the same read as the name and timezone.
            var read = account.Get("api/Property/georeferencing/" + id);
            Assert.Equal("Fazenda Dois", (string)read["name"]);
            Assert.Equal("America/Cuiaba", (string)read["timezone"]);
            // The coordinate line comes back character for character, including the "1.5", so the
            // API stores the polygon text as sent rather than reformatting it.
            Assert.Equal("((1.5,2),(3,4),(5,6))", (string)read["georeferencing"]["coordinatesLine"]);
            // The new property has to appear both in getall and in the plain collection route.
            Assert.Contains(account.Get("api/Property/getall"), p => (long)p["id"] == id);
            Assert.Contains(account.Get("api/Property"), p => (long)p["id"] == id);
            // Searching in lower case still finds "Fazenda Dois", and Single proves that nothing
            // else in this account matches the text.
            var list = account.List("api/Property/list", search: "dois");
            Assert.Equal(id, (long)list["data"].Single()["id"]);

            // The update passes the polygon's existing Id so the same boundary row is changed;
            // Email and OffsetUTC are left out of this body and the call must still succeed.
            account.Put("api/Property", new
            {
                Id = id, Name = "Fazenda Tres", TotalArea = 13, CNPJ = "", RazaoSocial = "", InscricaoEstadual = "", OwnerName = "Ana",
                Timezone = "America/Sao_Paulo", Georeferencing = new { Id = (long)read["georeferencing"]["id"], CoordinatesLine = "((1,1),(2,2),(3,1))" }
            });
            // The plain by-id route also carries the nested georeferencing, which shows the update
            // replaced the coordinate line in place.
            read = account.Get("api/Property/" + id);
            Assert.Equal("Fazenda Tres", (string)read["name"]);
            Assert.Equal("America/Sao_Paulo", (string)read["timezone"]);
            Assert.Equal("((1,1),(2,2),(3,1))", (string)read["georeferencing"]["coordinatesLine"]);

            // After the delete, getall no longer returns the property at all.
            account.Delete("api/Property/" + id);
            Assert.DoesNotContain(account.Get("api/Property/getall"), p => (long)p["id"] == id);
        }

        [Fact]
        public void PropertyNeedsAFreeNameAndAListAPageLength()
        {
            var account = _api.NewAccount();

            // An empty name is the first rule checked, before anything else in the otherwise empty
            // body.
            AssertRefused(Send(account, HttpMethod.Post, "api/Property", new { Name = "" }), HttpStatusCode.BadRequest, "Informe o nome da propriedade.");
            // account.PropertyName is the property the account was created with, so reusing it
            // trips the duplicate-name rule.
            AssertRefused(Send(account, HttpMethod.Post, "api/Property", new { Name = account.PropertyName, CNPJ = "" }),
                HttpStatusCode.BadRequest, "Já existe uma propriedade com este nome.");
            // The list endpoint reads paging fields from a form post; a page length of zero is
            // refused with 400 instead of returning an empty page.
            var response = account.Client.PostAsync("api/Property/list", new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("draw", "1"), new KeyValuePair<string, string>("length", "0")
            })).Result;
            AssertRefused(response, HttpStatusCode.BadRequest, "A quantidade de registros por página deve ser maior que zero.");
        }

        [Fact]
        public void AddressIsAddedToThePropertyChangedAndDeactivated()
        {
            var account = _api.NewAccount();
            // Number is left out on purpose; the next line reads the address back through getall
            // to show the number stays null instead of becoming zero.
            var noNumber = (long)account.Post("api/Address", new { Street = "Rua Sem Numero", CityId = 1 })["addressId"];
            Assert.Null((int?)account.Get("api/Address/getall").Single(a => (long)a["addressId"] == noNumber)["number"]);
            var id = (long)account.Post("api/Address", new { Street = "Rua A", Number = 10, CityId = 1, Complement = "km 5" })["addressId"];

            // The address body never names a property, so the propertyId read back must come from
            // the account's token.
            var read = account.Get("api/Address/" + id);
            Assert.Equal(account.PropertyId, (long)read["propertyId"]);
            Assert.Equal("km 5", (string)read["complement"]);
            Assert.Equal(id, (long)account.Get("api/Address/getall").Single()["addressId"]);
            // A second, fresh account must not see this address, which shows that getall is scoped
            // to the caller's property.
            Assert.DoesNotContain(_api.NewAccount().Get("api/Address/getall"), a => (long)a["addressId"] == id);

            account.Put("api/Address", new { AddressId = id, Street = "Rua B", Number = 11, CityId = 1, Complement = "" });
            // property/active lists only active addresses, and the renamed street shows the update
            // took effect.
            Assert.Equal("Rua B", (string)account.Get("api/Address/property/active").Single(a => (long)a["addressId"] == id)["street"]);

            // Deactivation is a PUT to the delete route with no body; the row stays readable
            // afterwards with active set to false.
            account.Put("api/Address/delete/" + id, null);
            Assert.False((bool)account.Get("api/Address/" + id)["active"]);
            // The flag at the end of the route selects by active state: false now lists the
            // address and true leaves it out.
            Assert.Contains(account.Get("api/Address/property/false"), a => (long)a["addressId"] == id);
            Assert.DoesNotContain(account.Get("api/Address/property/true"), a => (long)a["addressId"] == id);
        }

        [Fact]
        public void AreasNestWithTheirPolygonsAndAreListedByLevel()
        {
            var account = _api.NewAccount();
            // The father is not a base-level area and owns a polygon; the child below is base
            // level and refers to its father only by id.
            var father = account.Post("api/Area", new { Name = "Retiro", LevelBase = false, Georeferencing = new { CoordinatesLine = "((0,0),(0,1),(1,1))" } });
            var fatherId = (long)father["id"];
            var childId = (long)account.Post("api/Area", new { Name = "Pasto 1", LevelBase = true, AreaFather = new { Id = fatherId } })["id"];

            var read = account.Get("api/Area/" + fatherId);
            Assert.Equal("((0,0),(0,1),(1,1))", (string)read["georeferencing"]["coordinatesLine"]);
            // The polygon also has its own Georeferencing route, reached through the id nested in
            // the area.
            Assert.Equal("((0,0),(0,1),(1,1))", (string)account.Get("api/Georeferencing/" + (long)read["georeferencing"]["id"])["coordinatesLine"]);
            // Reading the child embeds its father, so the father's name is available without a
            // second call.
            Assert.Equal("Retiro", (string)account.Get("api/Area/" + childId)["areaFather"]["name"]);
            // Assert.Equal compares order, so getall must return the child before its father even
            // though the father was created first.
            Assert.Equal(new[] { "Pasto 1", "Retiro" }, account.Get("api/Area/getall").Select(a => (string)a["name"]));
            // areabase/true returns only base-level areas, which leaves the child as the single
            // row.
            Assert.Equal(childId, (long)account.Get("api/Area/areabase/true").Single()["id"]);
            // The search is lower case against "Pasto 1", and the list row carries the father's
            // name as well.
            var row = account.List("api/Area/list", search: "pasto")["data"].Single();
            Assert.Equal("Retiro", (string)row["areaFather"]["name"]);

            // The child had no polygon; this update adds one with no Id, and the read below shows
            // it was created and attached.
            account.Put("api/Area", new { Id = childId, Name = "Pasto 2", LevelBase = true, AreaFather = new { Id = fatherId },
                Georeferencing = new { CoordinatesLine = "((5,5),(5,6),(6,6))" } });
            read = account.Get("api/Area/" + childId);
            Assert.Equal("Pasto 2", (string)read["name"]);
            Assert.Equal("((5,5),(5,6),(6,6))", (string)read["georeferencing"]["coordinatesLine"]);

            // Deleting the child leaves exactly the father in getall.
            account.Delete("api/Area/" + childId);
            Assert.Equal(fatherId, (long)account.Get("api/Area/getall").Single()["id"]);
        }

        [Fact]
        public void AreaRefusesARepeatedNameALoopAndAMissingProperty()
        {
            var account = _api.NewAccount();
            // Neither area sets LevelBase, so both use the API's default level.
            var fatherId = (long)account.Post("api/Area", new { Name = "Retiro" })["id"];
            var childId = (long)account.Post("api/Area", new { Name = "Pasto", AreaFather = new { Id = fatherId } })["id"];

            AssertRefused(Send(account, HttpMethod.Post, "api/Area", new { Name = "Retiro" }), HttpStatusCode.BadRequest, "Já existe uma área com este nome.");
            // Only the start of the message is checked; an empty name is refused with a message
            // that begins with this word.
            AssertRefused(Send(account, HttpMethod.Post, "api/Area", new { Name = "" }), HttpStatusCode.BadRequest, "Informe");
            // An area cannot name itself as its father.
            AssertRefused(Send(account, HttpMethod.Put, "api/Area", new { Id = childId, Name = "Pasto", AreaFather = new { Id = childId } }),
                HttpStatusCode.BadRequest, "A área não pode ser pai de si mesma.");
            // Making the father a child of its own child would create a loop, so the API refuses
            // it with its own message.
            AssertRefused(Send(account, HttpMethod.Put, "api/Area", new { Id = fatherId, Name = "Retiro", AreaFather = new { Id = childId } }),
                HttpStatusCode.BadRequest, "A área pai informada é filha desta área.");
            // A client whose token lacks the property claim is turned away with 401 before the
            // area routes run.
            Assert.Equal(HttpStatusCode.Unauthorized, _api.WithoutProperty(account).GetAsync("api/Area/getall").Result.StatusCode);
        }

        [Fact]
        public void ResourceIsCreatedListedUpdatedAndDeletedWithItsRules()
        {
            var account = _api.NewAccount();
            // The first resource type in the list is used, so at least one type has to exist
            // before any account makes resources.
            var typeId = (long)account.Get("api/ResourceType")[0]["id"];
            var id = (long)account.Post("api/Resource", new { Name = "Bebedouro 1", Width = 1.5, Heigth = 0.5, Depth = 0.8, Capacity = 500, ResourceType = new { Id = typeId } })["id"];

            // Capacity is read back as a double, because the API returns it as a number with
            // decimals.
            Assert.Equal(500, (double)account.Get("api/Resource/" + id)["capacity"]);
            Assert.Equal(id, (long)account.List("api/Resource/list", search: "bebe")["data"].Single()["id"]);
            // The update sends only Width and Capacity among the sizes, and must still succeed.
            account.Put("api/Resource", new { Id = id, Name = "Bebedouro 2", Width = 2, Capacity = 600, ResourceType = new { Id = typeId } });
            Assert.Equal("Bebedouro 2", (string)account.Get("api/Resource").Single()["name"]);

            // The lower-case "bebedouro 2" is refused against "Bebedouro 2", so resource names are
            // unique regardless of case.
            AssertRefused(Send(account, HttpMethod.Post, "api/Resource", new { Name = "bebedouro 2", ResourceType = new { Id = typeId } }),
                HttpStatusCode.BadRequest, "Já existe um recurso com este nome.");
            AssertRefused(Send(account, HttpMethod.Post, "api/Resource", new { Name = "X", Capacity = -1, ResourceType = new { Id = typeId } }),
                HttpStatusCode.BadRequest, "A capacidade não pode ser negativa.");
            // A type id of 0 matches no resource type, and the API reports that rather than
            // failing on the foreign key.
            AssertRefused(Send(account, HttpMethod.Post, "api/Resource", new { Name = "X", ResourceType = new { Id = 0 } }),
                HttpStatusCode.BadRequest, "Tipo de recurso não encontrado.");

            // Deleting the resource removes it outright, which leaves the list empty.
            account.Delete("api/Resource/" + id);
            Assert.Empty(account.Get("api/Resource"));
        }

        [Fact]
        public void ResourceIsPlacedInABaseAreaWithItsOutline()
        {
            var account = _api.NewAccount();
            var typeId = (long)account.Get("api/ResourceType")[0]["id"];
            var resourceId = (long)account.Post("api/Resource", new { Name = "Cocho", ResourceType = new { Id = typeId } })["id"];
            // Only the area posted with LevelBase true can hold resources; "Retiro" on the next
            // line is left at the default level so the rule can be tested.
            var baseId = (long)account.Post("api/Area", new { Name = "Pasto", LevelBase = true })["id"];
            var upperId = (long)account.Post("api/Area", new { Name = "Retiro" })["id"];
            // The placement ties one resource to one area under a code and may carry its own
            // outline polygon.
            var placed = account.Post("api/ResourceArea", new { Code = "C-01", Area = new { Id = baseId }, Resource = new { Id = resourceId },
                Georeferencing = new { CoordinatesLine = "((0.5,0.5),(0.5,0.6),(0.6,0.6))" } });
            var id = (long)placed["id"];

            // A lower-case search for "c-0" finds code "C-01", and the row embeds both the area
            // and the resource names.
            var row = account.List("api/ResourceArea/list", search: "c-0")["data"].Single();
            Assert.Equal("Pasto", (string)row["area"]["name"]);
            Assert.Equal("Cocho", (string)row["resource"]["name"]);
            // The outline's existing Id is sent back so the update rewrites that polygon in place.
            account.Put("api/ResourceArea", new { Id = id, Code = "C-02", Area = new { Id = baseId }, Resource = new { Id = resourceId },
                Georeferencing = new { Id = (long)placed["georeferencing"]["id"], CoordinatesLine = "((1,1),(1,2),(2,2))" } });
            var read = account.Get("api/ResourceArea/" + id);
            Assert.Equal("C-02", (string)read["code"]);
            Assert.Equal("((1,1),(1,2),(2,2))", (string)read["georeferencing"]["coordinatesLine"]);

            // "C-02" is the code set by the update above, so a new placement with that code is a
            // duplicate.
            AssertRefused(Send(account, HttpMethod.Post, "api/ResourceArea", new { Code = "C-02", Area = new { Id = baseId }, Resource = new { Id = resourceId } }),
                HttpStatusCode.BadRequest, "Já existe um recurso com este código.");
            // Placing a resource in "Retiro", which is not base level, is refused.
            AssertRefused(Send(account, HttpMethod.Post, "api/ResourceArea", new { Code = "C-03", Area = new { Id = upperId }, Resource = new { Id = resourceId } }),
                HttpStatusCode.BadRequest, "O recurso só pode ser colocado em uma área de nível base.");

            account.Delete("api/ResourceArea/" + id);
            // After the delete, the list holds no rows at all.
            Assert.Empty(account.List("api/ResourceArea/list")["data"]);
        }

        [Fact]
        public void GatewayIsPlacedAtItsPointListedMovedAndRemoved()
        {
            var account = _api.NewAccount();
            // A gateway takes a single point "(x,y)", which the API splits into coordinate.x and
            // coordinate.y; here -22.5 becomes x and -47.25 becomes y.
            var id = (long)account.Post("api/Gateway", new { Description = "GW Sede", GatewayEUI = "AA01", Altitude = 700, CoordinatesLine = "(-22.5,-47.25)", MacAddress = "00:11" })["id"];

            var read = account.Get("api/Gateway/" + id);
            Assert.Equal(-22.5, (double)read["coordinate"]["x"]);
            Assert.Equal(-47.25, (double)read["coordinate"]["y"]);
            Assert.Equal(id, (long)account.List("api/Gateway/list", search: "GW")["data"].Single()["id"]);

            // The update moves the point to (-22,-47), and the read below checks the new x.
            account.Put("api/Gateway", new { Id = id, Description = "GW Retiro", GatewayEUI = "AA02", Altitude = 710, CoordinatesLine = "(-22,-47)", MacAddress = "00:12" });
            read = account.Get("api/Gateway/getall").Single();
            Assert.Equal("GW Retiro", (string)read["description"]);
            Assert.Equal(-22, (double)read["coordinate"]["x"]);

            // A gateway posted without CoordinatesLine is refused, so the point is required.
            AssertRefused(Send(account, HttpMethod.Post, "api/Gateway", new { Description = "GW", GatewayEUI = "AA03" }),
                HttpStatusCode.BadRequest, "Informe as coordenadas do gateway.");

            // The delete removes the gateway, which leaves getall empty.
            account.Delete("api/Gateway/" + id);
            Assert.Empty(account.Get("api/Gateway/getall"));
        }

        [Fact]
        public void DeviceIsRegisteredUpdatedAndEachGetAllRouteReachesItsOwnAction()
        {
            var account = _api.NewAccount();
            // Device codes are built from the upper-cased username, which keeps them apart from
            // the codes used by other accounts and lets GetAllByCode search on that prefix alone.
            var code = account.Username.ToUpper();
            // Only BatteryAlert is set; the read below shows the alert permissions are stored with
            // the device.
            var id = (long)account.Post("api/Device", new { Code = code + "-1", DeviceModel = new { Id = 1 }, DeviceAlertPermissions = new { BatteryAlert = true } })["id"];

            Assert.True((bool)account.Get("api/Device/" + id)["deviceAlertPermissions"]["batteryAlert"]);
            // GetAllByCode with the bare prefix finds the device coded prefix + "-1", so it
            // matches on part of the code.
            Assert.Equal(id, (long)account.Get("api/Device/GetAllByCode/" + code).Single()["id"]);
            Assert.Equal(id, (long)account.List("api/Device/list", search: code)["data"].Single()["id"]);
            // The update names the property explicitly and sets a different alert flag.
            account.Put("api/Device", new { Id = id, Code = code + "-2", DeviceModel = new { Id = 1 }, Property = new { Id = account.PropertyId },
                DeviceAlertPermissions = new { FallenDeviceAlert = true } });
            var read = account.Get("api/Device/" + id);
            Assert.Equal(code + "-2", (string)read["code"]);
            Assert.True((bool)read["deviceAlertPermissions"]["fallenDeviceAlert"]);
            // "-2" is the code set by the update, so posting it again is a duplicate.
            AssertRefused(Send(account, HttpMethod.Post, "api/Device", new { Code = code + "-2", DeviceModel = new { Id = 1 } }),
                HttpStatusCode.BadRequest, "Já existe um dispositivo com este código.");

            // The delete only clears Active: GetAll/{propertyId} lists every device of the property
            // named in the route, getall/{OnlyActives} those of the token's property, active or all.
            account.Delete("api/Device/" + id);
            Assert.Equal(id, (long)account.Get("api/Device/GetAll/" + account.PropertyId).Single()["id"]);
            // An id a million higher is assumed to belong to no property, so that route returns
            // nothing.
            Assert.Empty(account.Get("api/Device/GetAll/" + (account.PropertyId + 1000000)));
            Assert.Empty(account.Get("api/Device/getall/true"));
            Assert.Equal(id, (long)account.Get("api/Device/getall/false").Single()["id"]);
            // Creating a device without the property claim is refused with 401.
            Assert.Equal(HttpStatusCode.Unauthorized, _api.WithoutProperty(account).PostAsync("api/Device", Account.Json(new { Code = code + "-3" })).Result.StatusCode);
        }

        [Fact]
        public void CustomersAndSuppliersAreListedByKindAndUse()
        {
            var account = _api.NewAccount();
            // Partner builds one customer or supplier body; the same shape serves creation (id 0)
            // and the update further down.
            object Partner(string name, int classification, int businessType, long id = 0) => new
            {
                Id = id, Name = name, Email = name.Replace(" ", "") + "@example.com", Classification = classification, BusinessType = new { Id = businessType },
                Address = new { Street = "Rua C", Number = 5, CityId = 1, Complement = "" }, Account = new { Id = account.AccountId }
            };
            // Taken together, the routes below show how the two numbers sort partners:
            // classification 0 appears in getall/true and 1 in getall/false; getallforslaughter
            // lists classification 0 with business type 1, and getallforselling lists
            // classification 0 with business type 0.
            var slaughterId = (long)account.Post("api/CustomerSupplier", Partner("Frigo Sul", 0, 1))["id"];
            var buyerId = (long)account.Post("api/CustomerSupplier", Partner("Leilao Leste", 0, 0))["id"];
            // This supplier uses business type 1, so getallforbuying stays empty until the update
            // below switches it to type 0.
            var supplierId = (long)account.Post("api/CustomerSupplier", Partner("Fornecedor Norte", 1, 1))["id"];

            Assert.Equal("Rua C", (string)account.Get("api/CustomerSupplier/" + slaughterId)["address"]["street"]);
            Assert.Equal(3, account.Get("api/CustomerSupplier/getall").Count());
            // The ids are sorted before comparing, because the route's order is not what is being
            // tested.
            Assert.Equal(new[] { slaughterId, buyerId }, account.Get("api/CustomerSupplier/getall/true").Select(c => (long)c["id"]).OrderBy(i => i));
            Assert.Equal(supplierId, (long)account.Get("api/CustomerSupplier/getall/false").Single()["id"]);
            Assert.Equal(slaughterId, (long)account.Get("api/CustomerSupplier/getallforslaughter").Single()["id"]);
            Assert.Equal(buyerId, (long)account.Get("api/CustomerSupplier/getallforselling").Single()["id"]);
            Assert.Empty(account.Get("api/CustomerSupplier/getallforbuying"));
            var listed = account.List("api/CustomerSupplier/list", search: "frigo")["data"].Single();
            Assert.Equal(slaughterId, (long)listed["id"]);
            // A freshly created partner is listed with locked set to false.
            Assert.False((bool)listed["locked"]);

            // Changing only the business type of the supplier to 0 moves it into getallforbuying.
            account.Put("api/CustomerSupplier", Partner("Fornecedor Norte", 1, 0, supplierId));
            Assert.Equal(supplierId, (long)account.Get("api/CustomerSupplier/getallforbuying").Single()["id"]);

            account.Delete("api/CustomerSupplier/" + supplierId);
            // The deleted supplier no longer appears in getall.
            Assert.DoesNotContain(account.Get("api/CustomerSupplier/getall"), c => (long)c["id"] == supplierId);
        }
    }
}
