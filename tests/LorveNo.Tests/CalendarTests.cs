/*
 * End-to-end tests of event types, calendar events and their days, cancelled days, tasks on event
 * days and the mobile task sync, each run on a fresh account from the shared ApiFixture. Father,
 * NewType and SupplementEventType find or create an account's own event types by label, and their
 * internal access lets other test classes in the assembly use them. DrugEvent builds a one-day
 * vaccination event with a new drug, and the task tests hang their tasks on it. Refusals are
 * checked through Error, which expects 400 and returns the message text.
 */
using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LorveNo.Tests
{
    /// <summary>Event types, calendar events, cancelled days, tasks and the mobile task sync.</summary>
    [Collection("api")]
    public class CalendarTests
    {
        private readonly ApiFixture _api;

        public CalendarTests(ApiFixture api) { _api = api; }

        /// <summary>The account's own copy of a top-level type.</summary>
        internal static long Father(Account account, string label) =>
            (long)account.Get("api/EventType/getallfather").Single(f => (string)f["label"] == label)["id"];

        /// <summary>
        /// The Guid suffix keeps names unique, because a second type with the same name in one
        /// account is refused.
        /// </summary>
        internal static long NewType(Account account, string fatherLabel) =>
            (long)account.Post("api/EventType", new { name = "T" + Guid.NewGuid().ToString("N").Substring(0, 10), eventTypeFather = new { id = Father(account, fatherLabel) } })["id"];

        /// <summary>The account's supplement type of event, the one child that sign-up puts under 'eventType.feed'.</summary>
        internal static long SupplementEventType(Account account) =>
            (long)account.Get("api/EventType").SelectMany(f => f["eventTypes"]).Single(t => (string)t["label"] == "eventType.supplement")["id"];

        private static string Error(Account account, System.Net.Http.HttpResponseMessage response)
        {
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// Each call creates a new drug and a new vaccination child type; start and end are the
        /// same day, so the event has exactly one event day.
        /// </summary>
        private static JToken DrugEvent(Account account, string day)
        {
            var drug = account.Post("api/Drug", new { name = "Vacina X", dosage = "2ml", immunization = 6, shortage = 30 });
            return account.Post("api/Event/drug", new { description = "Vacinar", startDate = day, endDate = day, eventType = new { id = NewType(account, "eventType.vaccination") }, drug = new { id = drug["id"] } });
        }

        [Fact]
        public void EventTypesAreCreatedListedUpdatedAndDeletedWithTheirRules()
        {
            var account = _api.NewAccount();
            var name = "Aftosa" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var vaccination = Father(account, "eventType.vaccination");

            // The surrounding spaces are trimmed, and the stored name equals name.
            var created = account.Post("api/EventType", new { name = " " + name + " ", eventTypeFather = new { id = vaccination } });
            var id = (long)created["id"];
            Assert.Equal(name, (string)created["name"]);
            Assert.Equal(3, (int)created["specificEvent"]); // a child of Vaccination is a drug event
            var listed = account.List("api/EventType/list", 10, name)["data"].Single();
            Assert.Equal("Vacinação", (string)listed["eventTypeFather"]["name"]);

            // A fresh account has 5 top-level event types.
            Assert.Equal(5, account.Get("api/EventType/getallfather").Count());
            var other = _api.NewAccount();
            // The same name is accepted in another account, and that account's list never shows
            // this account's type.
            other.Post("api/EventType", new { name, eventTypeFather = new { id = Father(other, "eventType.vaccination") } });
            Assert.DoesNotContain(other.List("api/EventType/list", 10, name)["data"], t => (long)t["id"] == id);
            var dup = account.Client.PostAsync("api/EventType", Account.Json(new { name, eventTypeFather = new { id = vaccination } })).Result;
            Assert.Equal("Já existe um tipo de evento com este nome.", Error(account, dup));
            var empty = account.Client.PostAsync("api/EventType", Account.Json(new { name = "", eventTypeFather = new { id = vaccination } })).Result;
            Assert.Equal("Informe o nome do tipo de evento.", Error(account, empty));
            // Father id 2 is outside this account, so it is refused as another account's father.
            var template = account.Client.PostAsync("api/EventType", Account.Json(new { name = name + "x", eventTypeFather = new { id = 2 } })).Result;
            Assert.Equal("O tipo de evento pai pertence a outra conta.", Error(account, template));

            var sanity = Father(account, "eventType.sanity");
            // The update moves the type under the sanity father, and the father's eventTypes list
            // shows the move.
            account.Put("api/EventType", new { id, name = name + "b", eventTypeFather = new { id = sanity } });
            var read = account.Get("api/EventType/" + id);
            Assert.Equal(name + "b", (string)read["name"]);
            Assert.Equal(sanity, (long)read["eventTypeFather"]["id"]);
            Assert.Contains(account.Get("api/EventType").Single(f => (long)f["id"] == sanity)["eventTypes"], c => (long)c["id"] == id);

            account.Delete("api/EventType/" + id);
            // Reading a deleted type answers null, not 404.
            Assert.Null(account.Get("api/EventType/" + id));
            // The sanity father is given a child first, so the delete below is of a father that
            // still has children, and the father leaves the list.
            NewType(account, "eventType.sanity");
            account.Delete("api/EventType/" + sanity);
            Assert.DoesNotContain(account.Get("api/EventType"), f => (long)f["id"] == sanity);
        }

        [Fact]
        public void EventsPlainWithDrugAndWithSupplementAreKeptWithTheirDays()
        {
            var account = _api.NewAccount();
            var plainType = Father(account, "eventType.exposition");
            var plain = account.Post("api/Event", new { description = "Feira", startDate = "2030-05-01", endDate = "2030-05-03", eventType = new { id = plainType } });
            // Start and end are both inclusive: 1 to 3 May makes 3 event days.
            Assert.Equal(3, plain["eventDay"].Count());
            var drug = DrugEvent(account, "2030-05-02");
            var supplementType = account.Get("api/SupplementType")[0]["id"];
            var ingredient = account.Post("api/Ingredient", new { name = "Sal comum" })["id"];
            var supplement = account.Post("api/Supplement", new { name = "Sal", productBrand = "M", supplementType = new { id = supplementType }, ingredient = new[] { new { id = ingredient, percentage = 100 } } })["id"];
            var supplementEventType = SupplementEventType(account);
            var fed = account.Post("api/Event/supplement", new { description = "Dar sal", startDate = "2030-05-05", endDate = "2030-05-06", eventType = new { id = supplementEventType }, supplement = new { id = supplement } });

            Assert.Equal("Vacina X", (string)account.Get("api/Event/" + drug["id"])["drug"]["name"]);
            Assert.Equal("Sal", (string)account.Get("api/Event/" + fed["id"])["supplement"]["name"]);
            var listed = account.Get("api/Event/2030-05-01/2030-05-31");
            // All three kinds of event come back from one date-range query; the ids are sorted
            // before the comparison.
            Assert.Equal(new[] { (long)plain["id"], (long)drug["id"], (long)fed["id"] }, listed.Select(e => (long)e["id"]).OrderBy(i => i));

            account.Put("api/Event", new { id = plain["id"], description = "Feira 2", startDate = "2030-05-01", endDate = "2030-05-05", eventType = new { id = plainType } });
            account.Put("api/Event/supplement", new { id = fed["id"], description = "Dar sal 2", startDate = "2030-05-05", endDate = "2030-05-06", eventType = new { id = supplementEventType }, supplement = new { id = supplement } });
            var plainRead = account.Get("api/Event/" + plain["id"]);
            Assert.Equal("Feira 2", (string)plainRead["description"]);
            // Moving the end to 5 May rebuilds the days to 5.
            Assert.Equal(5, (int)plainRead["countEventDay"]);
            // With no endDate the event shrinks to one day.
            account.Put("api/Event", new { id = plain["id"], description = "Feira 3", startDate = "2030-05-01", eventType = new { id = plainType } });
            Assert.Equal(1, (int)account.Get("api/Event/" + plain["id"])["countEventDay"]);
            Assert.Equal("Dar sal 2", (string)account.Get("api/Event/" + fed["id"])["description"]);

            var backwards = account.Client.PostAsync("api/Event", Account.Json(new { description = "x", startDate = "2030-05-04", endDate = "2030-05-03", eventType = new { id = plainType } })).Result;
            // A start after the end is refused.
            Assert.Equal("A data de início não pode ser posterior à data de término.", Error(account, backwards));

            account.Delete("api/Event/" + fed["id"]);
            Assert.Null(account.Get("api/Event/" + fed["id"]));
            Assert.DoesNotContain(account.Get("api/Event/2030-05-01/2030-05-31"), e => (long)e["id"] == (long)fed["id"]);
        }

        [Fact]
        public void CancellingDaysDropsThemShrinksTheRangeOrRemovesTheEvent()
        {
            var account = _api.NewAccount();
            var type = new { id = Father(account, "eventType.exposition") };
            // Keeps the ids of the three days, 1 to 3 July, in the order the response lists them.
            var days = account.Post("api/Event", new { startDate = "2030-07-01", endDate = "2030-07-03", eventType = type })["eventDay"].Select(d => (long)d["id"]).ToList();
            var single = account.Post("api/Event", new { startDate = "2030-07-10", endDate = "2030-07-10", eventType = type });
            // Two ingredients at 50 percent each add up to 100, like the single 100 percent
            // ingredient in the test above; the Guid keeps the ingredient names new.
            var ingredients = new[] { "Milho", "Soja" }.Select(n => new { id = (long)account.Post("api/Ingredient", new { name = n + Guid.NewGuid().ToString("N") })["id"], percentage = 50 });
            var supplement = account.Post("api/Supplement", new { name = "Mix", productBrand = "M", supplementType = new { id = account.Get("api/SupplementType")[0]["id"] }, ingredient = ingredients });
            var fed = account.Post("api/Event/supplement", new { startDate = "2030-07-20", endDate = "2030-07-20", eventType = new { id = SupplementEventType(account) }, supplement = new { id = supplement["id"] } });

            // The middle day, then the first, is cancelled on the three-day event; each single-day
            // event loses its only day.
            account.Delete("api/EventDay/" + days[1]);
            account.Delete("api/EventDay/" + days[0]);
            account.Delete("api/EventDay/" + single["eventDay"][0]["id"]);
            account.Delete("api/EventDay/" + fed["eventDay"][0]["id"]);

            // One event is left in July: the three-day event with only days[2], while the events
            // that lost their only day no longer exist.
            var left = account.Get("api/Event/2030-07-01/2030-07-31").Single();
            Assert.Equal(new[] { days[2] }, left["eventDay"].Select(d => (long)d["id"]));
            Assert.Equal(new DateTime(2030, 7, 2), (DateTime)account.Get("api/Event/" + left["id"])["startDate"]);
            Assert.Null(account.Get("api/Event/" + single["id"]));
            Assert.Null(account.Get("api/Event/" + fed["id"]));
        }

        [Fact]
        public void TasksOfAnEventDayAreCreatedReadUpdatedDoneAndDeleted()
        {
            var account = _api.NewAccount();
            var day = (long)DrugEvent(account, "2030-06-02")["eventDay"][0]["id"];
            var task = new { description = "Aplicar", startTime = "08:00:00", endTime = "09:00:00", eventDay = new { id = day }, users = new[] { new { id = account.UserId } } };
            var id = (long)account.Post("api/TaskEvent", task)["id"];

            // The task description is built from the task text, the event description and the
            // drug's name, dosage, immunization in months and shortage in days; "\r" is removed so
            // the comparison holds with either line ending.
            Assert.Equal("Aplicar\n\nVacinar\n\nMedicamento: Vacina X\nDosagem: 2ml\nImunização: 6 meses\nCarência: 30 dias",
                ((string)account.Get("api/TaskEvent/" + id)["description"]).Replace("\r", ""));
            var onDay = account.Get("api/TaskEvent/eventDay/" + day)["taskEvent"].Single();
            Assert.Equal(account.UserId, (long)onDay["users"].Single()["id"]);
            // The range query returns event days that have tasks, here just the one day.
            Assert.Equal(day, (long)account.Get("api/TaskEvent/eventDay/2030-06-01/2030-06-30").Single()["id"]);
            // getAllbyUser lists the caller's open tasks; once the task is done the list is empty.
            Assert.Equal(id, (long)account.Get("api/TaskEvent/getAllbyUser").Single()["taskId"]);

            account.Put("api/TaskEvent", new { id, description = "Aplicar 2", startTime = "08:00:00", endTime = "10:00:00", eventDay = new { id = day }, users = task.users });
            Assert.Equal("Aplicar 2", (string)account.Get("api/TaskEvent/eventDay/" + day)["taskEvent"].Single()["description"]);
            // An end time of 00:00 counts as missing and is refused.
            var zero = account.Client.PutAsync("api/TaskEvent", Account.Json(new { id, description = "x", endTime = "00:00:00", eventDay = new { id = day } })).Result;
            Assert.Equal("Informe o horário de término da tarefa.", Error(account, zero));
            var other = _api.NewAccount();
            // Another account posting a task on this account's day gets 400.
            var foreign = other.Client.PostAsync("api/TaskEvent", Account.Json(task)).Result;
            Assert.Equal(HttpStatusCode.BadRequest, foreign.StatusCode);

            // Marking the task done needs no body.
            account.Put("api/TaskEvent/updateTaskDone/" + id, null);
            Assert.Empty(account.Get("api/TaskEvent/getAllbyUser"));
            Assert.True((bool)account.Get("api/TaskEvent/eventDay/" + day)["taskEvent"].Single()["done"]);
            Assert.True((bool)account.Get("api/TaskEvent/eventDay/2030-06-01/2030-06-30").Single()["taskEvent"].Single()["done"]);

            account.Delete("api/TaskEvent/" + id);
            // With its only task deleted, the day's task query answers null and the range query
            // answers empty.
            Assert.Null(account.Get("api/TaskEvent/eventDay/" + day));
            Assert.Empty(account.Get("api/TaskEvent/eventDay/2030-06-01/2030-06-30"));
        }

        [Fact]
        public void MobileSyncAnswersTheTasksChangedOrDeletedSinceTheDateAndNeedsAProperty()
        {
            var account = _api.NewAccount();
            // The sync start lies one minute in the past, in UTC and without a zone suffix, so
            // everything created below falls after it.
            var since = "api/TaskEvent/eventDayApp/" + DateTime.UtcNow.AddMinutes(-1).ToString("yyyy-MM-ddTHH:mm:ss");
            var events = new[] { DrugEvent(account, "2030-06-02"), account.Post("api/Event", new { startDate = "2030-06-03", endDate = "2030-06-03", eventType = new { id = NewType(account, "eventType.exposition") } }) };
            var tasks = events.Select(e => (long)account.Post("api/TaskEvent", new { description = "Aplicar", startTime = "08:00:00", endTime = "09:00:00", eventDay = new { id = e["eventDay"][0]["id"] }, users = new[] { new { id = account.UserId } } })["id"]).ToArray();
            // A start one minute in the future answers nothing.
            Assert.Empty(account.Get("api/TaskEvent/eventDayApp/" + DateTime.UtcNow.AddMinutes(1).ToString("yyyy-MM-ddTHH:mm:ss")));

            account.Put("api/TaskEvent/updateTaskDone/" + tasks[0], null);
            // Both tasks come back as "U": the new one and the one marked done.
            Assert.Equal(new[] { (tasks[0], "U"), (tasks[1], "U") }, account.Get(since).Select(t => ((long)t["id"], (string)t["updateType"])).OrderBy(t => t));
            account.Delete("api/TaskEvent/" + tasks[0]);
            account.Delete("api/Event/" + events[1]["id"]);
            // Deleting the task and deleting the event that holds the other task both report "D";
            // Distinct drops any id reported more than once.
            Assert.Equal(new[] { tasks[0], tasks[1] }, account.Get(since).Where(t => (string)t["updateType"] == "D").Select(t => (long)t["id"]).Distinct().OrderBy(t => t));

            // A client without a property gets 401 from the sync route.
            Assert.Equal(HttpStatusCode.Unauthorized, _api.WithoutProperty(account).GetAsync("api/TaskEvent/eventDayApp/2020-01-01").Result.StatusCode);
        }
    }
}
