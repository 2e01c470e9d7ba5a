/*
 * A stand-in for the NinjaTrader 8 platform's add-on base, which can't be had here. The platform
 * sets State and calls OnStateChange as an add-on moves through its states, and calls
 * OnWindowCreated and OnWindowDestroyed for each of its windows.
 */
using System.Windows;

namespace NinjaTrader.NinjaScript
{
    public enum State { SetDefaults, Active, Terminated }

    public abstract class AddOnBase
    {
        public string Name  { get; set; }
        public State  State { get; set; }

        protected virtual void OnStateChange() {}
        protected virtual void OnWindowCreated(Window window) {}
        protected virtual void OnWindowDestroyed(Window window) {}
    }
}
