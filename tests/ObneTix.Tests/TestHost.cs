using System;
using System.IO;
using NinjaTrader.Cbi;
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

        /// <summary>Clears the Documents\NinjaTrader 8 folder and the host's accounts.</summary>
        public static void Reset()
        {
            if (Directory.Exists(Nt8)) Directory.Delete(Nt8, true);
            Account.All.Clear();
        }

        public static Account AddAccount(string name, Provider provider = Provider.Simulation)
        {
            var a = new Account { Name = name, Provider = provider, Connection = new Connection() };
            Account.All.Add(a);
            return a;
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
