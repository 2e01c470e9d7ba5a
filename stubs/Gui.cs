/*
 * A stand-in for the NinjaTrader 8 platform's window types, which can't be had here. The Control
 * Center holds just its menu, with the New menu that add-ons extend.
 */
using System.Windows;
using System.Windows.Controls;
using NinjaTrader.Gui.Tools;

namespace NinjaTrader.Gui.Tools
{
    public class NTMenuItem : MenuItem
    {
    }

    public class NTWindow : Window
    {
        public string Caption
        {
            get { return Title; }
            set { Title = value; }
        }

        /// <summary>
        /// The first element in this window's logical tree with the given name, or null.
        /// </summary>
        public DependencyObject FindFirst(string name)
        {
            return LogicalTreeHelper.FindLogicalNode(this, name);
        }
    }
}

namespace NinjaTrader.Gui
{
    public class ControlCenter : NTWindow
    {
        public ControlCenter()
        {
            Caption = "Control Center";
            Menu menu = new Menu();
            menu.Items.Add(new NTMenuItem { Name = "ControlCenterMenuItemNew", Header = "New" });
            Content = menu;
        }
    }
}
