// Stand-in for NinjaTrader 8's account and order API (NinjaTrader.Cbi), the host program that
// loads the ObneTix add-ons. It is not NinjaTrader: it holds only the members ObneTix calls, and
// a caller plays the host by putting accounts into Account.All, giving them orders, positions and
// fills and raising their updates. Cancel and Flatten change those orders and positions.
using System;
using System.Collections.Generic;
using System.Linq;

namespace NinjaTrader.Cbi
{
    public enum Provider { Simulation, Broker }
    public enum ConnectionStatus { Connected, Disconnected }
    public enum OrderState { Initialized, Submitted, Accepted, Working, PartFilled, Filled, Cancelled }
    public enum OrderType { Market, Limit, StopMarket, StopLimit }
    public enum OrderAction { Buy, BuyToCover, Sell, SellShort }
    public enum MarketPosition { Flat, Long, Short }
    public enum ErrorCode { NoError }

    public class Connection
    {
        public ConnectionStatus Status { get; set; }
    }

    public class Account
    {
        public static List<Account> All { get; } = new List<Account>();

        public string Name { get; set; } = "";
        public Provider Provider { get; set; }
        public Connection Connection { get; set; }
        public List<Order> Orders { get; } = new List<Order>();
        public List<Position> Positions { get; } = new List<Position>();
        public List<Execution> Executions { get; } = new List<Execution>();

        public event EventHandler<OrderEventArgs> OrderUpdate;
        public event EventHandler<ExecutionEventArgs> ExecutionUpdate;

        /// <summary>Records a fill and raises ExecutionUpdate, as the host does for a new fill.</summary>
        public void AddExecution(Execution execution)
        {
            execution.Account = this;
            Executions.Add(execution);
            ExecutionUpdate?.Invoke(this, new ExecutionEventArgs { Execution = execution });
        }

        /// <summary>Raises OrderUpdate as the host does when an order changes state.</summary>
        public void RaiseOrderUpdate(Order order)
        {
            OrderUpdate?.Invoke(this, new OrderEventArgs { Order = order, OrderState = order.OrderState });
        }

        public void Cancel(IEnumerable<Order> orders)
        {
            foreach (var o in orders.ToList())
            {
                o.OrderState = OrderState.Cancelled;
                RaiseOrderUpdate(o);
            }
        }

        public void Flatten(ICollection<Instrument> instruments)
        {
            foreach (var p in Positions.Where(p => instruments.Contains(p.Instrument)))
            {
                p.Quantity = 0;
                p.MarketPosition = MarketPosition.Flat;
            }
        }
    }

    public class Order
    {
        public string OrderId { get; set; } = "";
        public Account Account { get; set; }
        public Instrument Instrument { get; set; }
        public OrderType OrderType { get; set; }
        public OrderAction OrderAction { get; set; }
        public OrderState OrderState { get; set; }
        public double LimitPrice { get; set; }
        public double StopPrice { get; set; }
        public DateTime Time { get; set; }
    }

    public class OrderEventArgs : EventArgs
    {
        public Order Order { get; set; }
        public OrderState OrderState { get; set; }
    }

    public class Execution
    {
        public string ExecutionId { get; set; } = "";
        public Account Account { get; set; }
        public Instrument Instrument { get; set; }
        /// <summary>In the host's time zone (Globals.GeneralOptions.TimeZoneInfo).</summary>
        public DateTime Time { get; set; }
        /// <summary>Long for a buy, Short for a sell.</summary>
        public MarketPosition MarketPosition { get; set; }
        public int Quantity { get; set; }
        public double Price { get; set; }
    }

    public class ExecutionEventArgs : EventArgs
    {
        public Execution Execution { get; set; }
    }

    public class Position
    {
        public Instrument Instrument { get; set; }
        public MarketPosition MarketPosition { get; set; }
        public int Quantity { get; set; }
    }

    public class MasterInstrument
    {
        public double PointValue { get; set; }
        public NinjaTrader.Data.TradingHours TradingHours { get; set; } = new NinjaTrader.Data.TradingHours();
    }

    public class Instrument
    {
        private static readonly Dictionary<string, Instrument> Known = new Dictionary<string, Instrument>(StringComparer.Ordinal);

        public string FullName { get; private set; } = "";
        public MasterInstrument MasterInstrument { get; } = new MasterInstrument();

        /// <summary>The instrument known by that name; with create, one is made when none is.</summary>
        public static Instrument GetInstrument(string name, bool create)
        {
            lock (Known)
            {
                if (!Known.TryGetValue(name, out var i) && create)
                    Known[name] = i = new Instrument { FullName = name };
                return i;
            }
        }
    }
}
