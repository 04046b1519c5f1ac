// Stand-in for IIS, the service's real host: serves Android.svc on a loopback port under Mono,
// with the site's own web.config. Not part of the service.
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var port = 8080;
            var dataDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data");
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port")
                    port = int.Parse(args[i + 1]);
                else if (args[i] == "--data")
                    dataDirectory = Path.GetFullPath(args[i + 1]);
            }

            Start(port, dataDirectory);
            Console.WriteLine("Serving http://127.0.0.1:{0}/Android.svc with data in {1}", port, dataDirectory);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>
        /// Makes the database from the shipped schema when it does not exist, then serves the site in an
        /// AppDomain whose configuration file is the site's web.config, or the one named. Unload the domain to stop.
        /// </summary>
        public static AppDomain Start(int port, string dataDirectory, string webConfig = null)
        {
            var site = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(dataDirectory);
            var database = Path.Combine(dataDirectory, "telrevel.db");
            if (!File.Exists(database))
            {
                using (var connection = new SQLiteConnection("Data Source=" + database))
                using (var command = connection.CreateCommand())
                {
                    connection.Open();
                    command.CommandText = File.ReadAllText(Path.Combine(site, "App_Data", "schema.sql"));
                    command.ExecuteNonQuery();
                }
            }

            // Mono's configuration reader knows no contentTypeMapper attribute: it is taken out of a copy
            // of web.config and set on the binding in code.
            var config = XDocument.Load(webConfig ?? Path.Combine(site, "Web.config"));
            var mapper = config.Descendants("webHttpBinding").Descendants("binding").Attributes("contentTypeMapper").FirstOrDefault();
            var mapperType = mapper?.Value;
            mapper?.Remove();
            var monoConfig = Path.Combine(dataDirectory, "Web.mono.config");
            config.Save(monoConfig);

            var domain = AppDomain.CreateDomain("Site", null, new AppDomainSetup() { ApplicationBase = site, ConfigurationFile = monoConfig });
            domain.SetData("DataDirectory", dataDirectory);
            var runner = (ServiceRunner)domain.CreateInstanceAndUnwrap(typeof(ServiceRunner).Assembly.FullName, typeof(ServiceRunner).FullName);
            runner.Open("http://127.0.0.1:" + port + "/Android.svc", mapperType);
            return domain;
        }
    }
}
