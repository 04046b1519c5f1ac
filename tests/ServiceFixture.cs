using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The service on the stand-in host, on a free loopback port, with a new database and CRM store.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public string DataDirectory { get; } = Path.Combine(Path.GetTempPath(), "telrevel-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string baseUrl;

        public ServiceFixture() : this(null)
        {
        }

        protected ServiceFixture(string webConfig)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Stubs.Program.Start(port, DataDirectory, webConfig);
            baseUrl = "http://127.0.0.1:" + port + "/Android.svc/";
        }

        /// <summary>
        /// Runs SQL on the service's database, values as @p0, @p1...; returns the first value it selects, or
        /// else the last inserted row id.
        /// </summary>
        public object Sql(string sql, params object[] values)
        {
            using (var connection = new SQLiteConnection("Data Source=" + Path.Combine(DataDirectory, "telrevel.db") + ";BinaryGUID=False"))
            using (var command = new SQLiteCommand(sql, connection))
            {
                connection.Open();
                for (var i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                return command.ExecuteScalar() ?? connection.LastInsertRowId;
            }
        }

        /// <summary>
        /// Adds a user with role 1 and signs them in; returns the token.
        /// </summary>
        public Guid SignIn(string username)
        {
            if (Sql("SELECT COUNT(*) FROM Role WHERE Id = 1").ToString() == "0")
                Sql("INSERT INTO Role (Id, Name) VALUES (1, 'Administrator')");
            Sql("INSERT INTO User (Username, Email, HashedPassword, FirstName, LastName, Fullname, RoleId, Deleted) VALUES (@p0, @p0 || '@example.com', 'x', @p0, 'Tester', @p0 || ' Tester', 1, 0)", username);
            return (Guid)Get("ValidateUser?username=" + username + "&hashedPassword=x", null)["Token"];
        }

        public JToken Get(string pathAndQuery, Guid? token)
        {
            return Send(pathAndQuery, token, null);
        }

        public JToken Post(string operation, Guid? token, object body)
        {
            return Send(operation, token, JsonConvert.SerializeObject(body));
        }

        private JToken Send(string pathAndQuery, Guid? token, string body)
        {
            using (var client = new Client() { Encoding = Encoding.UTF8 })
            {
                if (token != null)
                    client.Headers["AuthenticationToken"] = token.ToString();
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                var reply = body == null ? client.DownloadString(baseUrl + pathAndQuery) : client.UploadString(baseUrl + pathAndQuery, body);
                return JToken.Parse(reply);
            }
        }

        /// <summary>
        /// A client that opens a connection for each call: Mono's listener may drop one kept alive between calls.
        /// </summary>
        private class Client : WebClient
        {
            protected override WebRequest GetWebRequest(Uri address)
            {
                var request = (HttpWebRequest)base.GetWebRequest(address);
                request.KeepAlive = false;
                return request;
            }
        }

        /// <summary>
        /// Leaves the host running until the test run ends: Mono crashes when a domain that served HTTP is unloaded.
        /// </summary>
        public void Dispose()
        {
            Directory.Delete(DataDirectory, true);
        }
    }
}
