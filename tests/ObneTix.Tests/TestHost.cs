using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using ObneTix.Hansei.AddOns;
using ObneTix.Licensing;
using ObneTix.Trades.Capture;
using Xunit;

// Every test shares the one Documents folder and NinjaTrader's Account.All, so none run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObneTix.Tests
{
    /// <summary>Plays NinjaTrader's part for the tests: accounts, orders, and a clean Documents folder.</summary>
    internal static class TestHost
    {
        public static readonly string Nt8 = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal), "NinjaTrader 8");

        /// <summary>The host's accounts. They stay the same objects for the whole run because the
        /// process-wide TradeRegister hooks accounts once, by name.</summary>
        public static readonly Account Sim101 = NewAccount("Sim101"), Sim102 = NewAccount("Sim102"),
                                       Live7 = NewAccount("Live7", Provider.Broker);

        /// <summary>Clears the Documents\NinjaTrader 8 folder, and leaves the host with its three
        /// accounts, without orders, positions or fills.</summary>
        public static void Reset()
        {
            if (Directory.Exists(Nt8)) Directory.Delete(Nt8, true);
            Account.All.Clear();
            foreach (var a in new[] { Sim101, Sim102, Live7 })
            {
                a.Orders.Clear();
                a.Positions.Clear();
                a.Executions.Clear();
                Account.All.Add(a);
            }
        }

        /// <summary>Starts the process-wide register (once) as Hansei does.</summary>
        public static TradeRegister StartRegister()
        {
            TradeRegister.Shared.Start(Dispatcher.CurrentDispatcher);
            return TradeRegister.Shared;
        }

        /// <summary>A Hansei service of the test's own, started as the add-on starts it.</summary>
        public static HanseiService Hansei(ILicenseProvider license = null)
        {
            var service = new HanseiService(new LocalStore());
            service.Start(Dispatcher.CurrentDispatcher, license ?? Unlicensed());
            return service;
        }

        /// <summary>A fresh install's license; its platform refuses every license request.</summary>
        public static PlatformLicense Unlicensed(Server server = null)
        {
            return new PlatformLicense("hansei", "fp", Path.Combine(Nt8, "ObneTix", "prod", "hansei"),
                new HttpClient(server ?? Server.Refusing()));
        }

        /// <summary>Answers the platform client's requests and keeps each request and its body.</summary>
        public sealed class Server : HttpMessageHandler
        {
            private readonly HttpStatusCode _status;
            private readonly string _answer;
            public readonly List<(HttpRequestMessage Request, byte[] Body)> Requests = new List<(HttpRequestMessage, byte[])>();

            public Server(HttpStatusCode status, string answer) { _status = status; _answer = answer; }

            /// <summary>A license server that refuses every key.</summary>
            public static Server Refusing() => new Server(HttpStatusCode.BadRequest, "{\"error\":\"key_invalid\"}");

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            {
                Requests.Add((request, request.Content == null ? new byte[0] : await request.Content.ReadAsByteArrayAsync()));
                return new HttpResponseMessage(_status) { Content = new StringContent(_answer) };
            }
        }

        public static Account NewAccount(string name, Provider provider = Provider.Simulation)
        {
            return new Account { Name = name, Provider = provider, Connection = new Connection() };
        }

        /// <summary>Reports a fill on the account as the host does.</summary>
        public static void Fill(Account a, string id, Instrument i, DateTimeOffset utc, bool buy, int qty, double price)
        {
            a.AddExecution(new NinjaTrader.Cbi.Execution
            {
                ExecutionId = id, Instrument = i, Quantity = qty, Price = price,
                Time = TimeZoneInfo.ConvertTime(utc, PreciseExcursion.NtTimeZone()).DateTime,
                MarketPosition = buy ? MarketPosition.Long : MarketPosition.Short
            });
        }

        public static Instrument Instrument(string name, double pointValue)
        {
            var i = NinjaTrader.Cbi.Instrument.GetInstrument(name, true);
            i.MasterInstrument.PointValue = pointValue;
            return i;
        }

        public static Order AddOrder(Account a, string id, Instrument i, OrderState state, DateTime time,
                                     OrderType type = OrderType.Limit, OrderAction action = OrderAction.Buy)
        {
            var o = new Order { OrderId = id, Account = a, Instrument = i, OrderState = state, Time = time, OrderType = type, OrderAction = action };
            a.Orders.Add(o);
            return o;
        }

        public static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }
    }
}
