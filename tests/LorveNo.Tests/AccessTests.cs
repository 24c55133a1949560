using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LorveNo.Tests
{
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
            Assert.True(account.AccountId > 1);
        }

        [Fact]
        public void WrongPasswordIsRefusedWithItsMessage()
        {
            var account = _api.NewAccount();

            var response = account.Token(("username", account.Username), ("password", "wrong"), ("grant_type", "password"));

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal("Usuário ou senha inválidos.", response.Content.ReadAsStringAsync().Result);
        }
    }
}
