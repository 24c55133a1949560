/*
 * Sets up the test host: it starts two Python stub servers, for SMTP and HTTP, on free loopback
 * ports, points the program at them through environment variables, and then builds an in-memory
 * host of the program over its configured database. Tests get a signed-up, logged-in Account from
 * each NewAccount call. They also get a raw Sql helper for rows that no route touches, readers for
 * the mails the SMTP stub saves as JSON files, and a text extractor for PDFs. xUnit shares one
 * instance across every class in the "api" collection, and Dispose stops the host before it kills
 * the stub processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using LorveNo.Domain.Repository.Implementation;
using iTextSharp.text.pdf;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

namespace LorveNo.Tests
{
    /// <summary>
    /// The real start over the database that src/Database/setup.sh brings up, with the SMTP and
    /// HTTP stand-ins of stubs/ running on free local ports.
    /// </summary>
    public class ApiFixture : IDisposable
    {
        /// <summary>
        /// Created last in the constructor, so the host reads the port and proxy variables that are
        /// already set by then.
        /// </summary>
        public readonly WebApplicationFactory<Program> Factory;
        /// <summary>
        /// Passed to the SMTP stub as its directory; Mails and MailsTo read its *.json files back.
        /// </summary>
        public readonly string MailDir = Directory.CreateTempSubdirectory("lorveno-mail").FullName;
        /// <summary>
        /// Given to the HTTP stub process as its directory argument.
        /// </summary>
        public readonly string PostDir = Directory.CreateTempSubdirectory("lorveno-posts").FullName;
        /// <summary>
        /// Public so tests can reach the HTTP stub; the proxy address below uses the same port.
        /// </summary>
        public readonly int HttpPort = FreePort();
        private readonly List<Process> _stubs = new List<Process>();

        public ApiFixture()
        {
            // Climbs five levels from the test output folder, e.g.
            // tests/LorveNo.Tests/bin/Debug/<framework>/ back to the repository root that holds
            // stubs/.
            var root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
            var smtpPort = FreePort();
            _stubs.Add(Stub(Path.Combine(root, "stubs/smtp/smtp_stub.py"), smtpPort, MailDir));
            _stubs.Add(Stub(Path.Combine(root, "stubs/http/http_stub.py"), HttpPort, PostDir));
            // The double underscore maps to the Smtp:Port configuration key in ASP.NET Core's
            // environment variable provider. It must be set before Factory is built.
            Environment.SetEnvironmentVariable("Smtp__Port", smtpPort.ToString());
            // The default HttpClient proxy in .NET reads these variables, so outgoing HTTP goes
            // through the HTTP stub, while no_proxy keeps loopback calls direct.
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + HttpPort);
            Environment.SetEnvironmentVariable("no_proxy", "localhost,127.0.0.1");
            Factory = new WebApplicationFactory<Program>();
        }

        /// <summary>
        /// Binding to port 0 lets the OS choose an unused loopback port, which is read back and
        /// released so that a stub can bind it.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static Process Stub(string script, int port, string dir)
        {
            // The script gets its arguments in the order path, port, directory.
            var process = Process.Start(new ProcessStartInfo("python3", $"{script} {port} {dir}") { UseShellExecute = false });
            // Polls up to 50 times, 100 ms apart, so about five seconds in all, until a TCP
            // connect to the port succeeds.
            for (var i = 0; i < 50; i++)
            {
                try { new TcpClient("127.0.0.1", port).Dispose(); return process; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            // Reached only when none of the 50 connection attempts succeeded.
            throw new InvalidOperationException("stand-in did not start: " + script);
        }

        /// <summary>Runs one statement on the program's database, for rows that no route writes or shows.</summary>
        public static object Sql(string sql, params (string, object)[] values)
        {
            // Takes the connection string named WorkFlow from UtilsRepository.
            using (var connection = new NpgsqlConnection(new UtilsRepository().GetConnectionString("WorkFlow")))
            {
                connection.Open();
                using (var command = new NpgsqlCommand(sql, connection))
                {
                    // Names are given without the @ prefix: for example, ("city", 7) fills @city
                    // in the SQL.
                    foreach (var (name, value) in values) { command.Parameters.AddWithValue(name, value); }
                    // Returns the first column of the first row, so an INSERT followed by SELECT
                    // lastval() yields the new id, and a statement that returns no row gives null.
                    return command.ExecuteScalar();
                }
            }
        }

        /// <summary>The messages the SMTP stand-in has received, oldest first.</summary>
        public List<JObject> Mails() => Directory.GetFiles(MailDir, "*.json").OrderBy(f => f)
            .Select(f => JObject.Parse(File.ReadAllText(f))).ToList();

        /// <summary>The messages sent to one address.</summary>
        public List<JObject> MailsTo(string address) =>
            Mails().Where(m => m["to"].Any(t => string.Equals((string)t, address, StringComparison.OrdinalIgnoreCase))).ToList();

        /// <summary>The strings a PDF's pages show.</summary>
        public static string PdfText(byte[] pdf)
        {
            // Reads each page's raw content stream as Latin-1 and keeps the literal string operand
            // of every Tj operator. Escapes are undone by dropping the backslash, so \( becomes (.
            // Pages are numbered from 1, and their strings are joined with newlines.
            var reader = new PdfReader(pdf);
            return string.Join("\n", Enumerable.Range(1, reader.NumberOfPages).SelectMany(page =>
                Regex.Matches(Encoding.Latin1.GetString(reader.GetPageContent(page)), @"\(((?:\\.|[^\\)])*)\)\s*Tj")
                    .Select(m => Regex.Replace(m.Groups[1].Value, @"\\(.)", "$1"))));
        }

        /// <summary>A client holding only the password grant's token, which carries no property.</summary>
        public HttpClient WithoutProperty(Account account)
        {
            // Only the password grant is made, so the token lacks the property that LogIn's
            // refresh grant adds.
            var token = JObject.Parse(account.Token(("username", account.Username), ("password", account.Password), ("grant_type", "password"))
                .Content.ReadAsStringAsync().Result);
            // Uses a new client, so the account's own client and its headers stay as they were.
            var client = Factory.CreateClient();
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)token["access_token"]);
            return client;
        }

        /// <summary>Signs up a new account with its first property and returns its user, logged in on that property.</summary>
        public Account NewAccount()
        {
            // The username is "u" plus 12 hex characters of a new GUID, which keeps accounts
            // distinct among tests that share one database.
            var account = new Account(Factory.CreateClient()) { Username = "u" + Guid.NewGuid().ToString("N").Substring(0, 12), Password = "secret1" };
            account.Email = account.Username + "@example.com";
            account.PropertyName = "Farm " + account.Username;
            // The property name goes in the URL path and the new user goes in the JSON body;
            // EnsureSuccessStatusCode throws when sign-up fails.
            account.Client.PostAsync("api/Version/newaccount/" + account.PropertyName, Account.Json(new
            {
                Name = "Test User", account.Email, account.Username, account.Password, DefaultLanguage = "pt-BR"
            })).Result.EnsureSuccessStatusCode();
            // Fills UserId, PropertyId and AccountId and leaves the client on the property-scoped
            // token.
            account.LogIn();
            return account;
        }

        public void Dispose()
        {
            // The host is stopped first, then each stub process is killed.
            Factory.Dispose();
            foreach (var stub in _stubs) { stub.Kill(); }
        }
    }

    /// <summary>A signed-up user with a client that carries its access token.</summary>
    public class Account
    {
        /// <summary>
        /// Shared by every helper below; LogIn replaces its Authorization header.
        /// </summary>
        public readonly HttpClient Client;
        public string Username, Password, Email, PropertyName;
        public long UserId, PropertyId, AccountId;

        public Account(HttpClient client) { Client = client; }

        public static StringContent Json(object body) => new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

        /// <summary>
        /// Posts the fields as a form to /api/token and returns the response unchecked, so callers
        /// can inspect failed grants.
        /// </summary>
        public HttpResponseMessage Token(params (string, string)[] form) =>
            Client.PostAsync("/api/token", new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)))).Result;

        /// <summary>Password grant, the user's property from api/Property/getall, then the refresh grant on it.</summary>
        public void LogIn()
        {
            // Cleared so that the password grant is sent without an old bearer token.
            Client.DefaultRequestHeaders.Authorization = null;
            var first = JObject.Parse(Token(("username", Username), ("password", Password), ("grant_type", "password")).Content.ReadAsStringAsync().Result);
            UserId = (long)first["user_id"];
            Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)first["access_token"]);
            // Takes the first entry of the property list, read with the password-grant token.
            PropertyId = (long)Get("api/Property/getall")[0]["id"];
            // The refresh grant names the property; its response carries account_id and the token
            // that is used from then on.
            var second = JObject.Parse(Token(("grant_type", "refresh_token"), ("property_id", PropertyId.ToString()),
                ("refresh_token", (string)first["refresh_token"]), ("username", Username)).Content.ReadAsStringAsync().Result);
            AccountId = (long)second["account_id"];
            Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)second["access_token"]);
        }

        /// <summary>
        /// Each verb helper blocks on .Result and goes through Read, which asserts success.
        /// </summary>
        public JToken Get(string url) => Read(Client.GetAsync(url).Result);
        public JToken Post(string url, object body) => Read(Client.PostAsync(url, Json(body)).Result);
        public JToken Put(string url, object body) => Read(Client.PutAsync(url, Json(body)).Result);
        public JToken Delete(string url) => Read(Client.DeleteAsync(url).Result);

        /// <summary>A DataTables form post, as the front end sends its lists.</summary>
        public JToken List(string url, int length = 10, string search = "", params (string, string)[] extra) =>
            Read(Client.PostAsync(url, new FormUrlEncodedContent(new[] { ("draw", "1"), ("start", "0"), ("length", length.ToString()), ("search[value]", search) }
                .Concat(extra).Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)))).Result);

        /// <summary>
        /// Asserts a 2xx status, with the status code, URI and body in the failure message. An
        /// empty body yields null instead of a parse error.
        /// </summary>
        public static JToken Read(HttpResponseMessage response)
        {
            var text = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode} {response.RequestMessage.RequestUri}: {text}");
            return text.Length == 0 ? null : JToken.Parse(text);
        }
    }

    /// <summary>
    /// Binds ApiFixture to the "api" collection, so classes marked [Collection("api")] share one
    /// instance and their tests do not run in parallel with each other.
    /// </summary>
    [CollectionDefinition("api")]
    public class ApiCollection : ICollectionFixture<ApiFixture> { }
}
