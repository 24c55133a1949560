/*
 * Integration tests that drive the tracking, alert and feed routes of the API through the shared
 * ApiFixture, each on a fresh account. Tracked gives the property a square boundary and two mail
 * addresses and ties a device to one animal, so fixes inside and outside the square can be told
 * apart; Gatewayed adds a gateway and a forwarder. Positions arrive through the anonymous tracker
 * route or the token POST, and gateway reports arrive through informStatus. Each test then reads
 * back trajectories, positions, alerts, mails or forwarded posts. Notified has to run before any
 * alert is expected, since it turns on viewing and mailing of alerts and accepts the terms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LorveNo.Tests
{
    /// <summary>
    /// Tracking, IoT inputs, alerts and feeds. The property's boundary is the square (0,0)-(0.01,0.01) in degrees
    /// (x = longitude, y = latitude). A step of 0.001 degree of latitude is R * 0.001 * pi / 180 = 111.1949 m
    /// (haversine, R = 6371 km), the distance the indicators and the stop detection work with.
    /// </summary>
    [Collection("api")]
    public class TrackingTests
    {
        /// <summary>
        /// Metres covered by 0.001 degree of latitude on the haversine sphere; the indicator test
        /// compares distances with multiples of it to six decimal places.
        /// </summary>
        private const double Step = 111.19492664455875;
        private readonly ApiFixture _api;

        public TrackingTests(ApiFixture api) { _api = api; }

        /// <summary>
        /// Wraps ApiFixture.Sql and turns its result into a string, or null when it gives null;
        /// Gatewayed parses the text back into the inserted forwarder's Id.
        /// </summary>
        private static string Sql(string sql, params (string, object)[] args) => ApiFixture.Sql(sql, args)?.ToString();

        /// <summary>A new account whose property has the square boundary and two alert addresses, and an animal wearing a tracker.</summary>
        private (Account, string Device, string Animal) Tracked()
        {
            // Every call creates a new account, so the devices, animals and alerts of one test
            // never mix with another's.
            var account = _api.NewAccount();
            // The boundary is four (x,y) corner pairs of the 0.01 degree square, and Email holds
            // two addresses joined by a semicolon; the outside-boundary test expects each of them
            // to receive its own mail.
            account.Put("api/Property", new
            {
                Id = account.PropertyId, Name = account.PropertyName, RazaoSocial = "", InscricaoEstadual = "", OwnerName = "",
                Email = $"{account.Username}-a@example.com;{account.Username}-b@example.com",
                Georeferencing = new { CoordinatesLine = "((0,0),(0.01,0),(0.01,0.01),(0,0.01))" }
            });
            // The device code is made unique per account from the username, and
            // DeviceAlertPermissions is sent as an empty object.
            var device = account.Post("api/Device", new { Code = "trk-" + account.Username, DeviceModel = new { Id = 1 }, DeviceAlertPermissions = new { } });
            account.Post("api/Animal", new { Code = "A-" + account.Username, NickName = "Mimosa", Device = new { Id = (long)device["id"] } });
            // The device code is returned upper-cased, which is the form later passed to the
            // tracker route and searched for in the PDF text.
            return (account, ((string)device["code"]).ToUpperInvariant(), "A-" + account.Username);
        }

        /// <summary>The tracker's own call: no token, the property by name, the device's code, [x,y].</summary>
        private void Track(Account account, string device, string when, double x, double y) =>
            Account.Read(_api.Factory.CreateClient().GetAsync(FormattableString.Invariant(
                $"api/GeolocationDevice/{Uri.EscapeDataString(account.PropertyName)}/{device}/{when}/[{x},{y}]")).Result);

        /// <summary>The account's trajectories by date (yyyy-MM-dd).</summary>
        private static Dictionary<string, long> Trajectories(Account account) =>
            account.Get("api/Trajectory/all").ToDictionary(t => ((DateTime)t["dateTrajectory"]).ToString("yyyy-MM-dd"), t => (long)t["id"]);

        /// <summary>
        /// Posts url-encoded form fields with the account's authenticated client and returns the
        /// raw response, so callers can check its status or pass it to Account.Read.
        /// </summary>
        private static HttpResponseMessage Form(Account account, string url, params (string, string)[] form) =>
            account.Client.PostAsync(url, new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)))).Result;


        /// <summary>
        /// Both feed routes must answer with text identical to the files kept under
        /// stubs/http/files. That folder is found by climbing five levels up from the test output
        /// directory.
        /// </summary>
        [Fact]
        public void FeedsAnswerTheStandInDocuments()
        {
            var client = _api.Factory.CreateClient();
            var files = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/http/files"));

            Assert.Equal(File.ReadAllText(Path.Combine(files, "conteudo.bcb.gov.br/api/feed/pt-br/PAINEL_INDICADORES/cambio")),
                client.GetStringAsync("api/Feed/dollar").Result);
            Assert.Equal(File.ReadAllText(Path.Combine(files, "www.cattlenetwork.com/taxonomy/term/61/feed")),
                client.GetStringAsync("api/Feed/news").Result);
        }

        /// <summary>
        /// Only the second fix, at x = 0.02, lies beyond the 0.01 edge of the square. So exactly
        /// one mail per address and one alert are expected, while the first fix at the centre mails
        /// nothing.
        /// </summary>
        [Fact]
        public void TrackerPositionsAreStoredAndOnlyOneOutsideTheBoundaryMailsAndAlertsTheProperty()
        {
            var (account, device, animal) = Tracked();
            // Notified runs before any position is sent, so that the leaving fix produces both a
            // visible alert and mails.
            Notified(account);

            Track(account, device, "2025-06-02T10:00:00", 0.005, 0.005);
            Assert.Empty(_api.MailsTo(account.Username + "-a@example.com"));

            Track(account, device, "2025-06-02T10:05:00", 0.02, 0.005);
            var positions = account.Get("api/Geolocation/" + Trajectories(account)["2025-06-02"]);
            // Both fixes are stored in the day's trajectory, inside and outside alike, in time
            // order.
            Assert.Equal(new[] { 0.005, 0.02 }, positions.Select(p => (double)p["coordinate"]["x"]));
            foreach (var address in new[] { "-a@example.com", "-b@example.com" })
            {
                var mail = Assert.Single(_api.MailsTo(account.Username + address));
                Assert.Equal("Alerta: animal fora da propriedade " + account.PropertyName, (string)mail["subject"]);
                Assert.Contains($"O animal {animal} (Mimosa) saiu da área da propriedade.", (string)mail["body"]);
            }
            var alert = Assert.Single(account.Get("api/Notify/gettop50geo")["data"]);
            // The alert carries type 2 and the coordinate of the outside fix, not that of the
            // centre fix.
            Assert.Equal((2, 0.02), ((int)alert["notifyDevice"]["type"], (double)alert["notifyDevice"]["coordinate"]["x"]));
            // Searching by alertType 2 finds the same alert in a window around its day, and finds
            // nothing in the following window.
            Assert.Equal((long)alert["id"], (long)Assert.Single(account.Get("api/Notify/search?initialDate=2025-06-01&finalDate=2025-06-03&alertType=2")["data"])["id"]);
            Assert.Empty(account.Get("api/Notify/search?initialDate=2025-06-03&finalDate=2025-06-04&alertType=2")["data"]);
            // With the alert still unread, api/Notify answers with its message as plain text.
            Assert.Equal($"O animal {animal} - Mimosa saiu da propriedade.", account.Client.GetStringAsync("api/Notify").Result);
        }

        [Fact]
        public void PostedDevicePositionIsStoredOnceForTheTokensProperty()
        {
            var (account, device, _) = Tracked();
            // Timestamp is a digit string read as day, month, four-digit year and then hour and
            // minute digits, as the expected DateTimeEvent below shows.
            var body = new { Id = device, Longitude = 0.004, Latitude = 0.006, Timestamp = "0306202511000000", Battery = "80" };

            account.Post("api/GeolocationDevice", body);
            // Posting the identical body again is refused with 400 because that animal already has
            // a position at that time; only one position is found below.
            var again = account.Client.PostAsync("api/GeolocationDevice", Account.Json(body)).Result;
            // The same body sent without a token must get 401.
            var anonymous = _api.Factory.CreateClient().PostAsync("api/GeolocationDevice", Account.Json(body)).Result;

            var position = Assert.Single(account.Get("api/Geolocation/" + Trajectories(account)["2025-06-03"]));
            Assert.Equal(new[] { 0.004, 0.006 }, new[] { (double)position["coordinate"]["x"], (double)position["coordinate"]["y"] });
            Assert.Equal(new DateTime(2025, 6, 3, 11, 0, 0), (DateTime)position["dateTimeEvent"]);
            Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
            Assert.Equal("Já existe uma geolocalização para este animal nesta data e hora.", again.Content.ReadAsStringAsync().Result);
            Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        }

        [Fact]
        public void PositionsOfADayFormOneTrajectoryThatListsAndSearchesFind()
        {
            var (account, device, animal) = Tracked();
            // Three fixes on one day and one fix on a later day give two trajectories, one per
            // day.
            Track(account, device, "2025-06-02T08:00:00", 0.001, 0.001);
            Track(account, device, "2025-06-02T12:00:00", 0.001, 0.002);
            Track(account, device, "2025-06-02T18:00:00", 0.001, 0.003);
            Track(account, device, "2025-06-04T09:00:00", 0.002, 0.002);
            var trajectories = Trajectories(account);

            // An empty report filter lists both trajectories, while a StartDate/EndDate filter
            // keeps only the later day.
            var list = account.List("api/Trajectory/list", 10, "", ("report", "{}"));
            var filtered = account.List("api/Trajectory/list", 10, "", ("report", "{\"StartDate\":\"2025-06-04\",\"EndDate\":\"2025-06-05\"}"));
            // datesFromDevice takes the id of the first device from getall/true and must return
            // the trajectory ids in descending order.
            var dates = account.Get("api/Trajectory/datesFromDevice/" + account.Get("api/Device/getall/true")[0]["id"]);
            // With period 3, only the time of day of timeStart and timeEnd (10:00 to 14:00) is
            // compared, because the fixes lie on a day outside their date part. Of the 08:00,
            // 12:00 and 18:00 fixes, only the noon one at y = 0.002 survives.
            var window = Account.Read(Form(account, "api/Trajectory/search", ("deviceCode", device), ("period", "3"),
                ("dateStart", "2025-06-01"), ("dateEnd", "2025-06-03"), ("timeStart", "2025-06-01T10:00:00"), ("timeEnd", "2025-06-01T14:00:00")));

            Assert.Equal(new[] { "2025-06-02", "2025-06-04" }, trajectories.Keys.OrderBy(k => k));
            Assert.Equal(2, (int)list["recordsFiltered"]);
            Assert.Equal(animal, (string)list["data"][0]["animal"]["code"]);
            Assert.Equal(trajectories["2025-06-04"], (long)Assert.Single(filtered["data"])["id"]);
            Assert.Equal(trajectories.Values.OrderByDescending(v => v), dates.Select(d => (long)d["id"]));
            var day = Assert.Single(window);
            Assert.Equal(trajectories["2025-06-02"], (long)day["id"]);
            Assert.Equal(0.002, (double)Assert.Single(day["geolocations"])["coordinate"]["y"]);
        }

        [Fact]
        public void TrajectoryExportsCarryItsPositions()
        {
            var (account, device, _) = Tracked();
            Track(account, device, "2025-06-02T10:00:00", 0.001, 0.002);
            Track(account, device, "2025-06-02T10:01:00", 0.003, 0.004);
            var id = Trajectories(account)["2025-06-02"];
            var client = _api.Factory.CreateClient();

            // Every export is fetched without a token, using only the trajectory id and the pt-BR
            // culture.
            var xlsx = client.GetAsync($"api/Trajectory/rawdata/{id}/pt-BR/xlsx").Result;
            var pdf = client.GetByteArrayAsync($"api/Trajectory/rawdata/{id}/pt-BR/pdf").Result;
            var backup = client.GetByteArrayAsync($"api/Trajectory/backupAllTrajectories/{account.PropertyId}/pt-BR").Result;

            Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", xlsx.Content.Headers.ContentType.MediaType);
            // The xlsx file is a zip archive; the cells are read as the text of every <x:v>
            // element of the first sheet, in document order.
            using (var zip = new ZipArchive(xlsx.Content.ReadAsStreamAsync().Result))
            using (var sheet = new StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml").Open()))
            {
                var cells = Regex.Matches(sheet.ReadToEnd(), "<x:v>([^<]*)</x:v>").Select(m => m.Groups[1].Value).ToList();
                // The skips of 5 and 10 assume rows five values wide after a header row; each fix
                // gives x, y and its time written day first, as pt-BR formats it.
                Assert.Equal(new[] { "0.001", "0.002", "02/06/2025 10:00:00" }, cells.Skip(5).Take(3));
                Assert.Equal(new[] { "0.003", "0.004", "02/06/2025 10:01:00" }, cells.Skip(10).Take(3));
            }
            // The fixture extracts the PDF text. The backup of all the property's trajectories
            // must also name the device.
            Assert.Contains(device, ApiFixture.PdfText(pdf));
            Assert.Contains("10:01:00", ApiFixture.PdfText(pdf));
            Assert.Contains(device, ApiFixture.PdfText(backup));
        }

        [Fact]
        public void LastPositionsComeNewestFirst()
        {
            var (account, device, _) = Tracked();
            // The fixes are placed thirty years after now, the first one second before the second.
            var when = DateTime.UtcNow.AddYears(30);
            Track(account, device, when.AddSeconds(-1).ToString("s"), 0.001, 0.002);
            Track(account, device, when.ToString("s"), 0.003, 0.004);

            var last = account.Get("api/Geolocation/getlast/2");

            // getlast/2 returns latitude and longitude fields, newest first: (0.004, 0.003) before
            // (0.002, 0.001).
            Assert.Equal(new[] { (0.004, 0.003), (0.002, 0.001) }, last.Select(p => ((double)p["latitude"], (double)p["longitude"])));
            // A fresh account that has a tracked animal but no fixes gets an empty list.
            Assert.Empty(Tracked().Item1.Get("api/Geolocation/getlast/2"));
        }

        [Fact]
        public void FarmMapShowsEachAnimalsLatestPositionWithinTheUsersLimit()
        {
            var (account, device, animal) = Tracked();
            Track(account, device, "2025-06-02T10:00:00", 0.001, 0.002);
            Track(account, device, "2025-06-02T10:05:00", 0.003, 0.004);

            // An area with LevelBase true is created, and its id is what the map route takes.
            var area = account.Post("api/Area", new { Name = "Pasto", LevelBase = true });
            var map = account.Get("api/PropertyGeolocation/" + area["id"]);
            // An unknown area id gets 400 with its not-found message, and a call without a token
            // gets 401.
            var unknownArea = account.Client.GetAsync("api/PropertyGeolocation/999999").Result;
            var anonymous = _api.Factory.CreateClient().GetAsync("api/PropertyGeolocation/0").Result;
            // Once a UserAccessControl row sets DateTrajectoryLimit to the day of both fixes, the
            // same map lists no animal.
            Sql("INSERT INTO \"UserAccessControl\" (\"UserId\", \"DateTrajectoryLimit\") VALUES (@u, @d)", ("u", account.UserId), ("d", new DateTime(2025, 6, 2)));
            var limited = account.Get("api/PropertyGeolocation/" + area["id"]);

            var cow = Assert.Single(map["animal"]);
            Assert.Equal(animal, (string)cow["code"]);
            // Of the two fixes, only the later one, 10:05, is shown as the animal's position.
            Assert.Equal(new[] { 0.003, 0.004 }, new[] { (double)cow["geolocation"]["coordinate"]["x"], (double)cow["geolocation"]["coordinate"]["y"] });
            Assert.Equal("Pasto", (string)Assert.Single(map["area"])["name"]);
            Assert.Equal(HttpStatusCode.BadRequest, unknownArea.StatusCode);
            Assert.Equal("Área não encontrada.", unknownArea.Content.ReadAsStringAsync().Result);
            Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
            Assert.Empty(limited["animal"]);
        }

        /// <summary>
        /// 13 fixes a minute apart along y = 0.001: x steps 0.001 a minute, stays at 0.005 from 10:04 to 10:08, then steps
        /// on. Speed to the next fix: 1.853 m/s moving, 0 for the fixes of 10:04-10:07 (10:08 already leaves). Mean
        /// 9 * 1.853 / 13 = 1.283 m/s; ratios 0.5 put both limits at 0.64 m/s, so the one stop is 10:04-10:07, 180 s long:
        /// kept with a minimum of 120 s, dropped with 300 s.
        /// </summary>
        [Fact]
        public void StopDetectionFindsTheKnownStopOfAtLeastTheMinimumTime()
        {
            var (account, device, _) = Tracked();
            // Each entry is x in thousandths of a degree, one per minute; the five 5s form the
            // stationary run from 10:04 to 10:08.
            var xs = new[] { 1, 2, 3, 4, 5, 5, 5, 5, 5, 6, 7, 8, 9 };
            for (var i = 0; i < xs.Length; i++) { Track(account, device, $"2025-06-04T10:{i:00}:00", xs[i] / 1000.0, 0.001); }
            var id = Trajectories(account)["2025-06-04"].ToString();

            // trajectory[id] is the form field name the route is sent. MinTime is in seconds, and
            // the speed values are the 0.5 ratios of the summary; only MinTime changes between the
            // two calls.
            var stops = Account.Read(Form(account, "api/Concentration/apply", ("trajectory[id]", id), ("MinTime", "120"), ("AvgSpeed", "0.5"), ("MaxSpeed", "0.5")));
            var none = Account.Read(Form(account, "api/Concentration/apply", ("trajectory[id]", id), ("MinTime", "300"), ("AvgSpeed", "0.5"), ("MaxSpeed", "0.5")));
            // The same form sent without a token must get 401.
            var anonymous = _api.Factory.CreateClient().PostAsync("api/Concentration/apply", new FormUrlEncodedContent(new Dictionary<string, string> { ["trajectory[id]"] = id, ["MinTime"] = "120", ["AvgSpeed"] = "0.5", ["MaxSpeed"] = "0.5" })).Result;

            var stop = Assert.Single(stops);
            // The stop ends at 10:07, because 10:08 already has a nonzero speed to the next fix.
            Assert.Equal(new[] { 4, 5, 6, 7 }, stop["geolocations"].Select(g => ((DateTime)g["dateTimeEvent"]).Minute));
            Assert.All(stop["geolocations"], g => Assert.Equal(0.005, (double)g["coordinate"]["x"]));
            Assert.Empty(none);
            Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        }

        /// <summary>10:00 y=0.001, 10:30 y=0.002, 11:00 y=0.004, 11:30 y=0.005: steps of 1, 2 and 1 times Step.</summary>
        [Fact]
        public void MovementIndicatorsGiveTheKnownDistances()
        {
            var (account, device, animal) = Tracked();
            foreach (var (when, y) in new[] { ("10:00", 1), ("10:30", 2), ("11:00", 4), ("11:30", 5) })
            {
                Track(account, device, $"2025-06-05T{when}:00", 0.001, y / 1000.0);
            }
            var id = Trajectories(account)["2025-06-05"];

            // Grouped by hour, 10:00 to 10:30 gives one Step in hour 10 and 11:00 to 11:30 one
            // Step in hour 11. The 2-Step leg from 10:30 to 11:00 counts in neither hour, as the
            // equalities require.
            var byHour = account.Get("api/MonitoringIndicator/approximateDistanceByTimeOfDay/" + id);
            var steps = account.Get("api/MonitoringIndicator/approximateDistanceDuringDay/" + id);

            Assert.Equal("Mimosa - " + animal, (string)byHour["animal"]);
            Assert.Equal(Step, (double)byHour["dicAnimalActivy"]["10"]["distanceInMeters"], 6);
            Assert.Equal(Step, (double)byHour["dicAnimalActivy"]["11"]["distanceInMeters"], 6);
            // There is one entry per fix: 0 for the first, then the distance from the previous
            // fix, which is 1, 2 and 1 Step for y stepping 1 to 2 to 4 to 5 thousandths.
            var expected = new[] { 0, Step, 2 * Step, Step };
            var actual = steps["listAnimalActivityIndicator"].Select(s => (double)s["distanceInMeters"]).ToList();
            Assert.Equal(expected.Length, actual.Count);
            for (var i = 0; i < expected.Length; i++) { Assert.Equal(expected[i], actual[i], 6); }
        }

        /// <summary>An account whose user views and receives alerts in Portuguese, with a gateway that alerts and a forwarder to the HTTP stand-in.</summary>
        private (Account, string Mac) Gatewayed()
        {
            // The user is set up to see and be mailed alerts before the gateway exists.
            var account = Notified(_api.NewAccount());
            var mac = "AA:" + account.Username;
            // StatusAlert true lets the gateway raise alerts. Its description and x coordinate
            // 0.002 reappear in the forwarded body.
            account.Post("api/Gateway", new { Description = "Sede", MacAddress = mac, StatusAlert = true, GatewayEUI = "EUI", CoordinatesLine = "(0.002,0.003)" });
            // The forwarder points at the fixture's HTTP port on loopback. It has a per-account
            // user name, so Forwarded can pick this test's posts out of the shared directory.
            var forwarder = Sql("INSERT INTO \"PropertyForwarder\" (\"Url\", \"User\", \"Password\") VALUES (@url, @user, 'pw') RETURNING \"Id\"",
                ("url", $"http://127.0.0.1:{_api.HttpPort}/forward"), ("user", "fwd-" + account.Username));
            // The property is linked to the forwarder; long.Parse needs the Id returned by the
            // RETURNING clause, which Sql hands back as text.
            Sql("UPDATE \"Property\" SET \"PropertyForwarderId\" = @f WHERE \"Id\" = @p", ("f", long.Parse(forwarder)), ("p", account.PropertyId));
            // Each row maps an internal field name to the client name used in the forwarded JSON,
            // with OrderJSON giving the position: Geocode to event, Comments to note, Longitude to
            // lon.
            Sql("INSERT INTO \"PropertyForwarderFields\" (\"PropertyForwarderId\", \"LorvenoName\", \"ClientName\", \"OrderJSON\") " +
                "VALUES (@f, 'Geocode', 'event', 1), (@f, 'Comments', 'note', 2), (@f, 'Longitude', 'lon', 3)", ("f", long.Parse(forwarder)));
            return (account, mac);
        }

        /// <summary>The account's user views and is mailed the alerts, and has accepted the terms.</summary>
        private static Account Notified(Account account)
        {
            // The whole user record is fetched, edited and put back, so its other fields are sent
            // unchanged.
            var user = (JObject)account.Get("api/User/" + account.UserId);
            user["defaultLanguage"] = "PT";
            user["viewNotifies"] = true;
            user["receiveEmailNotifies"] = true;
            account.Put("api/User", user);
            Account.Read(account.Client.PostAsync("api/User/acceptanceTerms", null).Result);
            return account;
        }

        /// <summary>
        /// Gateway reports are posted without a token, and the gateway is named only by its MAC.
        /// </summary>
        private void Inform(string kind, string mac, string date) =>
            Account.Read(_api.Factory.CreateClient().PostAsync("api/GatewayStatus/informStatus",
                Account.Json(new { AlertType = kind, Gateway = new { MAC = mac }, Date = date })).Result);

        /// <summary>
        /// Parses every .json file in the fixture's PostDir, sorted by file name, and keeps those
        /// whose user field matches. Files from other tests are excluded by that per-account user
        /// name.
        /// </summary>
        private List<JObject> Forwarded(string user) => Directory.GetFiles(_api.PostDir, "*.json").OrderBy(f => f)
            .Select(f => JObject.Parse(File.ReadAllText(f))).Where(p => (string)p["user"] == user).ToList();

        [Fact]
        public void GatewayOfflineIsStoredMailedAndForwardedAndLatencyIsIgnored()
        {
            var (account, mac) = Gatewayed();

            Inform("gateway-offline", mac, "2025-06-02T12:00:00");
            // The latency report and the report for an unknown MAC must add no alert, mail or
            // forwarded post; the Single checks below would fail on any extra one.
            Inform("gateway-latency-too-high", mac, "2025-06-02T12:30:00");
            Inform("gateway-offline", "AA:unknown", "2025-06-02T12:00:00");

            var alert = Assert.Single(account.Get("api/Notify/gettop50geo")["data"]);
            Assert.Equal($"O gateway Sede ({mac}) está offline.", (string)alert["message"]);
            var mail = Assert.Single(_api.MailsTo(account.Email));
            Assert.Equal("Alerta de Gateway Offilne", (string)mail["subject"]);
            Assert.Contains("MAC: " + mac, (string)mail["body"]);
            var post = Assert.Single(Forwarded("fwd-" + account.Username));
            Assert.Equal("/forward", (string)post["path"]);
            // The forwarded body must hold exactly the three mapped fields under their client
            // names. DeepEquals ignores key order, and the body is passed as the failure message.
            Assert.True(JToken.DeepEquals(JObject.Parse("{\"event\":14,\"note\":\"Sede\",\"lon\":0.002}"), JObject.Parse((string)post["body"])), (string)post["body"]);
        }

        [Fact]
        public void AlertsInboxShowsUnreadAlertsAndMarksThemRead()
        {
            var (account, mac) = Gatewayed();
            Inform("gateway-offline", mac, "2025-06-02T12:00:00");
            Inform("gateway-online", mac, "2025-06-02T13:00:00");
            Inform("gateway-offline", mac, "2025-06-02T14:00:00");
            // gettop50geo/false/0 lists unread alerts, and the true form used at the end lists
            // them regardless of read state.
            List<long> Unread() => account.Get("api/Notify/gettop50geo/false/0")["data"].Select(n => (long)n["id"]).ToList();
            // Three reports give three alerts, kept in the order ids holds.
            var ids = Unread();

            // Reading api/Notify answers with the message of the alert at ids[0] and marks it
            // read, so the unread list loses exactly that id.
            Assert.Equal($"O gateway Sede ({mac}) está offline.", account.Client.GetStringAsync("api/Notify").Result);
            Assert.Equal(ids.Skip(1), Unread());
            // Marking one alert read by id, then the last one through the form route, empties the
            // unread list. The full list still holds all three in the same order.
            Account.Read(account.Client.PutAsync("api/Notify/readed/" + ids[1], null).Result);
            Assert.Equal(ids.Skip(2), Unread());
            Account.Read(Form(account, "api/Notify/readednotifies", ("notifyIds", ids[2].ToString())));
            Assert.Empty(Unread());
            Assert.Equal(ids, account.Get("api/Notify/gettop50geo/true/0")["data"].Select(n => (long)n["id"]));
            // When nothing is unread, api/Notify answers with an empty string, and a call without
            // a token gets 401.
            Assert.Equal("", account.Client.GetStringAsync("api/Notify").Result);
            Assert.Equal(HttpStatusCode.Unauthorized, _api.Factory.CreateClient().GetAsync("api/Notify").Result.StatusCode);
        }

        [Fact]
        public void GatewayAlertsAreReadByIdAndForTheProperty()
        {
            var (account, mac) = Gatewayed();
            Inform("gateway-offline", mac, "2025-06-02T12:00:00");
            Inform("gateway-online", mac, "2025-06-02T13:00:00");

            var all = account.Get("api/NotifyGateway/getall");
            // Fetching the second gateway alert by its id must give the same notifyId as its
            // getall entry.
            var one = account.Get("api/NotifyGateway/" + all[1]["id"]);

            // The offline report comes first with status 1, then the online report with status 0.
            Assert.Equal(new[] { 1, 0 }, all.Select(n => (int)n["status"]));
            Assert.Equal((long)all[1]["notifyId"], (long)one["notifyId"]);
            Assert.Equal(0, (int)one["status"]);
            // Both routes refuse a client without a token with 401.
            Assert.Equal(HttpStatusCode.Unauthorized, _api.Factory.CreateClient().GetAsync("api/NotifyGateway/getall").Result.StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, _api.Factory.CreateClient().GetAsync("api/NotifyGateway/" + all[1]["id"]).Result.StatusCode);
        }
    }
}
