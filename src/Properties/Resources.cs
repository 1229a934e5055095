/*
 * Loads the tray icon from the images folder, which is compiled in as a WPF resource. Every read
 * builds a new Icon from the resource stream.
 */
using System;
using System.Drawing;
using System.Windows;

namespace DynamicSite2Html.Properties
{
    /// <summary>
    /// 程序的资源，图标作为 WPF 资源编入程序（images 目录）。
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// 托盘图标
        /// </summary>
        internal static Icon MainNotifier
        {
            get
            {
                return new Icon(Application.GetResourceStream(new Uri("/images/MainNotifier.ico", UriKind.Relative)).Stream);
            }
        }
    }
}
