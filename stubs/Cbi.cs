/*
 * A stand-in for the NinjaTrader 8 platform's NinjaTrader.Cbi types, which can't be had here. Only
 * the members that the add-on calls, plus AddExecution and Set, through which the host part hands
 * an account its fills and its values.
 */
using System;
using System.Collections.Generic;

namespace NinjaTrader.Cbi
{
    public enum AccountItem { CashValue, NetLiquidation, RealizedProfitLoss, UnrealizedProfitLoss }
    public enum Currency { UsDollar }
    public enum ConnectionStatus { Connected, Disconnected }
    public enum MarketPosition { Flat, Long, Short }
    public enum OrderAction { Buy, BuyToCover, Sell, SellShort }

    public class Account
    {
        /// <summary>
        /// Every account the platform knows. Callers lock it while they read or change it.
        /// </summary>
        public static readonly List<Account> All = new List<Account>();

        /// <summary>
        /// Amounts are held in US dollars, the one currency here.
        /// </summary>
        private readonly Dictionary<AccountItem, double> values = new Dictionary<AccountItem, double>();

        public string         Name       { get; set; }
        public Connection     Connection { get; set; }
        public List<Execution> Executions { get; private set; }
        public event EventHandler<ExecutionEventArgs> ExecutionUpdate;

        public Account() { Executions = new List<Execution>(); }

        public double Get(AccountItem item, Currency currency)
        {
            lock (values)
            {
                double v;
                return values.TryGetValue(item, out v) ? v : 0;
            }
        }

        public void Set(AccountItem item, double value)
        {
            lock (values) { values[item] = value; }
        }

        /// <summary>
        /// A fill that reaches this account: it joins Executions, then ExecutionUpdate is raised.
        /// </summary>
        public void AddExecution(Execution execution)
        {
            execution.Account = this;
            lock (Executions) { Executions.Add(execution); }
            EventHandler<ExecutionEventArgs> handler = ExecutionUpdate;
            if (handler != null) handler(this, new ExecutionEventArgs { Execution = execution });
        }
    }

    public class Connection
    {
        public ConnectionStatus Status { get; set; }
    }

    public class Execution
    {
        public Account        Account        { get; set; }
        public Instrument     Instrument     { get; set; }
        public string         ExecutionId    { get; set; }
        public DateTime       Time           { get; set; }
        public Order          Order          { get; set; }
        public MarketPosition MarketPosition { get; set; }
        public int            Quantity       { get; set; }
        public double         Price          { get; set; }
        public double         Commission     { get; set; }
        public string         OrderId        { get; set; }
    }

    public class ExecutionEventArgs : EventArgs
    {
        public Execution Execution { get; set; }
    }

    public class Instrument
    {
        public string           FullName         { get; set; }
        public MasterInstrument MasterInstrument { get; set; }
    }

    public class MasterInstrument
    {
        public string Name      { get; set; }
        public double PointValue { get; set; }
        public double TickSize  { get; set; }
    }

    public class Order
    {
        public OrderAction OrderAction { get; set; }
        public string      Name        { get; set; }
    }
}
