/*
 * The class the platform loads. It starts the engine when the platform becomes active, so fills are
 * copied with or without the window, and stops it when the platform shuts down. It also adds a
 * "PropCompass Sync" item to the Control Center's New menu that opens the window.
 */
using System.Windows;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;

namespace NinjaTrader.NinjaScript.AddOns
{
    public class PropCompassSyncAddOn : AddOnBase
    {
        /// <summary>
        /// The Control Center's New menu and the item added to it, kept so OnWindowDestroyed can
        /// remove that same item.
        /// </summary>
        private NTMenuItem newMenu, menuItem;

        protected override void OnStateChange()
        {
            if (State == State.SetDefaults) Name = "PropCompass Sync";
            else if (State == State.Active) PCSyncEngine.Start();
            else if (State == State.Terminated) PCSyncEngine.Stop();
        }

        protected override void OnWindowCreated(Window window)
        {
            ControlCenter cc = window as ControlCenter;
            if (cc == null) return;
            newMenu = cc.FindFirst("ControlCenterMenuItemNew") as NTMenuItem;
            if (newMenu == null) return;
            menuItem = new NTMenuItem { Header = "PropCompass Sync" };
            menuItem.Click += delegate { PropCompassSyncWindow.OpenFromAnyThread(); };
            newMenu.Items.Add(menuItem);
        }

        protected override void OnWindowDestroyed(Window window)
        {
            if (!(window is ControlCenter) || newMenu == null || menuItem == null) return;
            newMenu.Items.Remove(menuItem);
            menuItem = null;
        }
    }
}
