/*
 * A stand-in for the NinjaTrader 8 platform's NinjaTrader.Core types, which can't be had here.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace NinjaTrader.Core
{
    public static class Globals
    {
        /// <summary>
        /// The platform's user folder, NinjaTrader 8 under the user's Documents, created when
        /// missing.
        /// </summary>
        public static string UserDataDir
        {
            get { return Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "NinjaTrader 8")).FullName; }
        }

        /// <summary>
        /// One of the platform's UI dispatchers: here the WPF application's own.
        /// </summary>
        public static Dispatcher RandomDispatcher
        {
            get { return Application.Current.Dispatcher; }
        }
    }
}
