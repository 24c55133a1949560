/*
 * End-to-end tests of sign-up, log-in, the password and refresh grants, password reset and change,
 * terms acceptance, user management and the version endpoints, run over HTTP against the API host
 * held by the shared ApiFixture. Each test starts from a fresh account made by _api.NewAccount(),
 * so each works on its own data. It then calls the API through that account's client and checks
 * status codes and bodies, the mails read back through _api.MailsTo, and rows counted straight
 * from the database with Scalar. The private helpers at the end read response bodies, build the
 * user-list form, return refusal texts and decode JWT payloads.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LorveNo.Tests
{
    /// <summary>
    /// The "api" collection gives this class and CalendarTests one shared ApiFixture, and xUnit
    /// runs the classes of one collection one after another rather than in parallel.
    /// </summary>
    [Collection("api")]
    public class AccessTests
    {
        private readonly ApiFixture _api;

        public AccessTests(ApiFixture api) { _api = api; }

        [Fact]
        public void SignedUpUserLogsInOnHisPropertyAndReadsItBack()
        {
            var account = _api.NewAccount();

            var property = account.Get("api/Property/" + account.PropertyId);

            Assert.Equal(account.PropertyName, (string)property["name"]);
            // An account id above 1 shows that sign-up created a new account rather than landing
            // on account 1.
            Assert.True(account.AccountId > 1);
        }

        [Fact]
        public void WrongPasswordIsRefusedWithItsMessage()
        {
            var account = _api.NewAccount();

            // Token posts the given name/value pairs as a token request; a wrong password comes
            // back as 400 with the plain message as the whole body, not as JSON.
            var response = account.Token(("username", account.Username), ("password", "wrong"), ("grant_type", "password"));

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal("Usuário ou senha inválidos.", response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void PasswordGrantAnswersTheUsersIdsAndAuditsTheLogIn()
        {
            var account = _api.NewAccount();

            var token = Body(account.Token(("username", account.Username), ("password", account.Password), ("grant_type", "password")));

            Assert.Equal(account.UserId.ToString(), (string)token["user_id"]);
            // Profile 2 is the sign-up user's own profile; the employee created in
            // OwnerManagesTheUsersOfHisProperty gets profile 3 and no roles.
            Assert.Equal("2", (string)token["profile_id"]);
            // Casting to string gives "False" whether the field is a JSON boolean or the text
            // False.
            Assert.Equal("False", (string)token["acceptance_terms"]);
            Assert.False(string.IsNullOrEmpty((string)token["refresh_token"]));
            // Two LOGGED_IN rows: one from the log-in inside NewAccount, which left the bearer
            // token on account.Client, and one from this grant.
            Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM audit_log WHERE user_id = @p AND action = 'LOGGED_IN'", account.UserId));
        }

        [Fact]
        public void RefreshGrantCarriesThePropertyAndGetUserReadsTheUsersId()
        {
            var account = _api.NewAccount();
            // The token NewAccount put on the client is the one that carries the property, account
            // and UTC-offset claims.
            var claims = Payload(account.Client.DefaultRequestHeaders.Authorization.Parameter);

            Assert.Equal(account.PropertyId.ToString(), (string)claims["PropertyId"]);
            Assert.Equal(account.AccountId.ToString(), (string)claims["AccountId"]);
            Assert.False(string.IsNullOrEmpty((string)claims["OffSetUTC"]));
            // Once the access token has expired, the refresh token alone renews it.
            var first = Body(account.Token(("username", account.Username), ("password", account.Password), ("grant_type", "password")));
            // A fresh client with no bearer header shows that the refresh grant needs only the
            // refresh token and the property id.
            var renewed = Body(new Account(_api.Factory.CreateClient()).Token(("grant_type", "refresh_token"),
                ("property_id", account.PropertyId.ToString()), ("refresh_token", (string)first["refresh_token"])));
            Assert.Equal(account.Username, (string)Payload((string)renewed["access_token"])["sub"]);
            Assert.Equal(account.UserId.ToString(), (string)renewed["user_id"]);
            // The inner NewAccount() only supplies another account's property id; the same refresh
            // token is refused for it with 401, so a refresh token works only with its own
            // property.
            var elsewhere = new Account(_api.Factory.CreateClient()).Token(("grant_type", "refresh_token"),
                ("property_id", _api.NewAccount().PropertyId.ToString()), ("refresh_token", (string)first["refresh_token"]));
            Assert.Equal(HttpStatusCode.Unauthorized, elsewhere.StatusCode);

            // changepwd answers the User that BaseController.GetUser() built from the token.
            var me = account.Post("api/User/changepwd", new { CurrentPassword = account.Password, NewPassword = account.Password, ConfirmPassword = account.Password });
            Assert.Equal(account.UserId, (long)me["id"]);
            Assert.Equal(account.Username, (string)me["username"]);
        }

        [Fact]
        public void WithoutAPropertyTheRefreshGrantAndPropertyRoutesAnswer401()
        {
            var account = _api.NewAccount();

            // A refresh grant with no property_id is refused with 401 before the bogus refresh
            // token "x" matters.
            var refresh = account.Token(("grant_type", "refresh_token"), ("username", account.Username), ("refresh_token", "x"));
            Assert.Equal(HttpStatusCode.Unauthorized, refresh.StatusCode);

            var first = Body(account.Token(("username", account.Username), ("password", account.Password), ("grant_type", "password")));
            // The password grant's access token replaces the one NewAccount set; it lacks the
            // property, so the property route below answers 401.
            account.Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)first["access_token"]);
            Assert.Equal(HttpStatusCode.Unauthorized, account.Client.PostAsync("api/User/list", Form("10")).Result.StatusCode);
        }

        [Fact]
        public void SignUpCopiesAccountOnesTemplatesToTheNewAccount()
        {
            var account = _api.NewAccount();

            // Sign-up leaves the new account 3 resource types, 3 supplement types and 7 event
            // types.
            Assert.Equal(3, account.Get("api/ResourceType").Count());
            Assert.Equal(3L, Scalar("SELECT COUNT(*) FROM \"SupplementType\" WHERE \"AccountId\" = @p", account.AccountId));
            Assert.Equal(7L, Scalar("SELECT COUNT(*) FROM \"EventType\" WHERE \"AccountId\" = @p", account.AccountId));
            // Two copied child types point at fathers that also belong to the new account, so the
            // copies are linked to each other and not to the templates.
            Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM \"EventType\" c JOIN \"EventType\" f ON c.\"EventTypeFatherId\" = f.\"Id\" WHERE c.\"AccountId\" = @p AND f.\"AccountId\" = @p", account.AccountId));
            // The sign-up user is an owner, so roles answers true.
            Assert.True((bool)account.Get("api/User/roles"));
        }

        [Fact]
        public void ForgottenPasswordIsResetThroughTheMailedTicket()
        {
            var account = _api.NewAccount();
            var anonymous = _api.Factory.CreateClient();

            // An unknown address answers 404; the real address is then asked for a mail.
            Assert.Equal(HttpStatusCode.NotFound, anonymous.GetAsync("api/User/recoverypwd/nobody-" + account.Email).Result.StatusCode);
            Account.Read(anonymous.GetAsync("api/User/recoverypwd/" + account.Email).Result);

            // The mailed link holds userid and tokenhash, and the hash ends at the closing single
            // quote.
            var link = Regex.Match((string)_api.MailsTo(account.Email).Last()["body"], @"userid=(\d+)&tokenhash=([^']+)'");
            Assert.Equal(account.UserId.ToString(), link.Groups[1].Value);
            // The ticket path is "userid/tokenhash", for example "42/ab12…".
            var ticket = link.Groups[1].Value + "/" + link.Groups[2].Value;
            Assert.True((bool)Account.Read(anonymous.GetAsync("api/ResetPassword/isTicketValid/" + ticket).Result));
            Assert.False((bool)Account.Read(anonymous.GetAsync("api/ResetPassword/isTicketValid/" + link.Groups[1].Value + "/wrong").Result));

            var reset = new { UserId = account.UserId, TokenHash = link.Groups[2].Value, NewPassword = "secret2" };
            Assert.True((bool)Account.Read(anonymous.PostAsync("api/ResetPassword/update", Account.Json(reset)).Result));

            // After the reset, secret1 is refused and secret2 logs in; the spent ticket then fails
            // both the check and a second update.
            Assert.Equal(HttpStatusCode.BadRequest, account.Token(("username", account.Username), ("password", "secret1"), ("grant_type", "password")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, account.Token(("username", account.Username), ("password", "secret2"), ("grant_type", "password")).StatusCode);
            Assert.False((bool)Account.Read(anonymous.GetAsync("api/ResetPassword/isTicketValid/" + ticket).Result));
            Assert.False((bool)Account.Read(anonymous.PostAsync("api/ResetPassword/update", Account.Json(reset)).Result));
        }

        [Fact]
        public void OwnPasswordChangeIsMailedAndChecksCurrentAndConfirmation()
        {
            var account = _api.NewAccount();

            // Each refusal breaks one rule only: first the confirmation differs with a correct
            // current password, then the current password is wrong with a matching confirmation.
            Assert.Equal("A nova senha e a confirmação não conferem.", Refused(account.Client.PostAsync("api/User/changepwd",
                Account.Json(new { CurrentPassword = account.Password, NewPassword = "secret2", ConfirmPassword = "other" })).Result));
            Assert.Equal("Senha atual incorreta.", Refused(account.Client.PostAsync("api/User/changepwd",
                Account.Json(new { CurrentPassword = "wrong", NewPassword = "secret2", ConfirmPassword = "secret2" })).Result));

            account.Post("api/User/changepwd", new { CurrentPassword = account.Password, NewPassword = "secret2", ConfirmPassword = "secret2" });

            // A successful change mails the user, and only the new password logs in afterwards.
            Assert.Equal("New Password", (string)_api.MailsTo(account.Email).Last()["subject"]);
            Assert.Equal(HttpStatusCode.BadRequest, account.Token(("username", account.Username), ("password", "secret1"), ("grant_type", "password")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, account.Token(("username", account.Username), ("password", "secret2"), ("grant_type", "password")).StatusCode);
        }

        [Fact]
        public void AcceptedTermsShowAtTheNextLogIn()
        {
            var account = _api.NewAccount();

            // Acceptance needs no body; it is read back from the next password grant and from one
            // ACCEPTED_TERMS audit row.
            account.Post("api/User/acceptanceTerms", new { });

            var token = Body(account.Token(("username", account.Username), ("password", account.Password), ("grant_type", "password")));
            Assert.Equal("True", (string)token["acceptance_terms"]);
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM audit_log WHERE user_id = @p AND action = 'ACCEPTED_TERMS'", account.UserId));
        }

        [Fact]
        public void OwnerManagesTheUsersOfHisProperty()
        {
            var owner = _api.NewAccount();
            // Twelve hex digits of a Guid keep the username and address from hitting the
            // already-in-use refusals on a database shared with other runs.
            var name = "e" + Guid.NewGuid().ToString("N").Substring(0, 12);
            var body = new JObject { ["Name"] = "Employee", ["Username"] = name, ["Email"] = name + "@example.com", ["ProfileId"] = 3, ["DefaultLanguage"] = "PT" };

            var id = (long)owner.Post("api/User", body)["id"];

            // Single requires exactly one mail to the new address: the welcome mail carrying the
            // reset link.
            var mail = _api.MailsTo(name + "@example.com").Single();
            Assert.Equal("Usuário criado no Sistema Chipsfer", (string)mail["subject"]);
            var link = Regex.Match((string)mail["body"], @"userid=(\d+)&tokenhash=([^']+)'");
            Assert.Equal(id.ToString(), link.Groups[1].Value);
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM audit_log WHERE target_id = @p AND action = 'USER_CREATED'", id));

            // The employee sets his first password through the mailed ticket, logs in, and is no owner.
            owner.Post("api/ResetPassword/update", new { UserId = id, TokenHash = link.Groups[2].Value, NewPassword = "secret3" });
            var employee = new Account(_api.Factory.CreateClient()) { Username = name, Password = "secret3" };
            employee.LogIn();
            Assert.Equal(owner.PropertyId, employee.PropertyId);
            // Profile 3 gives no owner roles.
            Assert.False((bool)employee.Get("api/User/roles"));

            // The create body is reused for the PUT, with the Id and the changed name, address and
            // Active flag added.
            body["Id"] = id;
            body["Name"] = "Employee Two";
            body["Email"] = name + "@example.info";
            body["Active"] = true;
            owner.Put("api/User", body);
            Assert.Equal("Employee Two", (string)owner.Get("api/User/" + id)["name"]);
            Assert.Equal(name + "@example.info", (string)owner.Get("api/User/" + id)["email"]);
            Assert.Contains(owner.Get("api/User"), u => (long)u["id"] == id);
            // Searching by the unique username narrows the list to exactly the employee.
            var list = owner.List("api/User/list", 10, name);
            Assert.Equal(1L, (long)list["recordsFiltered"]);
            Assert.Equal(id, (long)list["data"][0]["id"]);
            Assert.False((bool)list["data"][0]["locked"]);
            // The owner's own row is locked in the list while the employee's is not.
            Assert.True((bool)owner.List("api/User/list", 10, owner.Username)["data"][0]["locked"]);

            // The duplicate username is refused even though this body has no e-mail; the next body
            // uses a new username to reach the e-mail check.
            Assert.Equal("Este nome de usuário já está em uso.", Refused(owner.Client.PostAsync("api/User", Account.Json(new { Name = "X", Username = name, ProfileId = 3 })).Result));
            Assert.Equal("Este e-mail já está em uso.", Refused(owner.Client.PostAsync("api/User", Account.Json(new { Name = "X", Username = name + "x", Email = name + "@example.info", ProfileId = 3, DefaultLanguage = "PT" })).Result));
            // A page length of 0 is refused with 400.
            Assert.Equal("A quantidade de registros por página deve ser maior que zero.", Refused(owner.Client.PostAsync("api/User/list", Form("0")).Result));
            Assert.Equal("Você não pode excluir o seu próprio usuário.", Refused(owner.Client.DeleteAsync("api/User/" + owner.UserId).Result));

            // Deletion is soft: the user leaves the user list, but a read by id still returns the
            // row with active set to false.
            owner.Delete("api/User/" + id);
            Assert.DoesNotContain(owner.Get("api/User"), u => (long)u["id"] == id);
            Assert.False((bool)owner.Get("api/User/" + id)["active"]);
        }

        [Fact]
        public void VersionAnswersTheDeployVariable()
        {
            // The variable is set before the request, so the endpoint reads it at request time.
            Environment.SetEnvironmentVariable("versionDeploy", "1.2.3");

            Assert.Equal("1.2.3", _api.Factory.CreateClient().GetStringAsync("api/Version").Result);
            Environment.SetEnvironmentVariable("versionDeploy", null);
        }

        [Fact]
        public void MobileErrorIsStored()
        {
            var message = "boom " + Guid.NewGuid();

            // An anonymous client posts the mobile error; the Guid in the message lets the count
            // below find exactly this row.
            Account.Read(_api.Factory.CreateClient().PostAsync("api/Version/errormobile", Account.Json(new
            {
                Message = message, Username = "someone", TypeExceptionEnum = 1, Date = new DateTime(2024, 5, 6), Class = "Main", Method = "Run"
            })).Result);

            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM \"ErroMobile\" WHERE \"Message\" = @p AND \"Method\" = 'Run'", message));
        }

        /// <summary>
        /// Reads the body through Account.Read and expects a JSON object.
        /// </summary>
        private static JObject Body(HttpResponseMessage response) => (JObject)Account.Read(response);

        /// <summary>
        /// Sends only the length field, as a form post, which is enough for the user list to check
        /// its page size.
        /// </summary>
        private static FormUrlEncodedContent Form(string length) =>
            new FormUrlEncodedContent(new[] { new System.Collections.Generic.KeyValuePair<string, string>("length", length) });

        private static string Refused(HttpResponseMessage response)
        {
            // The body is the assertion message, so a failure shows what the server actually
            // answered.
            Assert.True(response.StatusCode == HttpStatusCode.BadRequest, response.Content.ReadAsStringAsync().Result);
            return response.Content.ReadAsStringAsync().Result;
        }

        private static JObject Payload(string jwt)
        {
            // JWT parts are base64url, so '-' and '_' are mapped back to '+' and '/'; the padding
            // below restores the '=' that base64url drops.
            var part = jwt.Split('.')[1].Replace('-', '+').Replace('_', '/');
            // Padding rounds the length up to a multiple of 4: a 22-character part gets (4 − 22 %
            // 4) % 4 = 2 '=' signs, while a 24-character part gets (4 − 0) % 4 = 0.
            return JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(part.PadRight(part.Length + (4 - part.Length % 4) % 4, '='))));
        }

        private static long Scalar(string sql, object p) => Convert.ToInt64(ApiFixture.Sql(sql, ("p", p)));
    }
}
