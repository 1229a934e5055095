/*
 * Hosts one tab per site for conversion and keeps each site's registration state. InitSiteList
 * fills the site list from the site-info service. A click on the link button opens or reuses a
 * pgConvert page for the selected site in its own tab and starts it. InitAuthorityList seeds
 * htAuthority with false for every site and asks the service to authorize each one; each
 * SiteAuthorized callback records the result and pushes it into the list items and the option
 * page. IsBusy and SiteInUse let other pages ask whether conversion pages are running or still
 * attached to a site.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Security.Cryptography;

using System.Collections;

using LANTANIA.ERL;
using WyWpfCtrlLib;
using System.Windows.Shell;
using WySite;

namespace DynamicSite2Html.Convert
{
    public partial class pgFrameConverter : Page
    {
        private wndMain MainWindow;
        /// <summary>
        /// Every conversion page created by the link button is added here so that IsBusy can poll
        /// it.
        /// </summary>
        private List<pgConvert> arConvertPage = new List<pgConvert>();        
        public pgFrameConverter(wndMain MainWindow)
        {
            InitializeComponent();
            this.MainWindow = MainWindow;
        }

        /// <summary>
        /// Returns true as soon as any tracked conversion page reports busy; with no pages it
        /// returns false.
        /// </summary>
        public bool IsBusy()
        {
            bool bResult = false;
            foreach (pgConvert pc in arConvertPage)
            {
                if (pc.IsBusy)
                {
                    bResult = true;
                    break;
                }
            }
            return bResult;
        }

        // 网站授权数据 <Authority, bool>
        public Hashtable htAuthority = new Hashtable();
        /// <summary>
        /// Service instance kept at page level; InitAuthorityList uses it both to register the
        /// SiteAuthorized handler and to start each site's authorization.
        /// </summary>
        LANTANIA.IBLL.IBLLSiteInfo ibsi = LANTANIA.BLLFactory.BLLServiceProvider.GetBLLSiteInfo();
        public void InitAuthorityList()
        {
            ibsi.AddNewSiteAuthorizedHandler(SiteAuthorized);

            SiteInfoList sil = ibsi.GetSiteInfoList();
            // Clearing first lets the method run again, as the site list's refresh button does,
            // without keeping old entries. Every site then reads as unregistered (false) until its
            // callback arrives. Hashtable.Add throws on a repeated key, so each site's Authority
            // must be distinct.
            htAuthority.Clear();
            foreach (Site_SiteInfo si in sil)
            {
                htAuthority.Add(si.Authority, false);
                // Authorization only starts here; its result arrives later through SiteAuthorized,
                // not as a return value.
                ibsi.BeginAuthorizeSite(si.Authority);
            }
        }

        /// <summary>
        /// Copies the stored flags onto the list items, then rebuilds the option page's list so
        /// both views agree. Values round-trip through ToString and bool.TryParse: a stored false
        /// becomes "False", which parses back to false. Items whose authority is missing, or whose
        /// entry is null, keep their current IsRegistered.
        /// </summary>
        public void InitRegisterInfo()
        {
            SiteItem siteitem;
            bool bRegistered = false;
            foreach (object o in this.lvConvertSite.Items)
            {
                siteitem = o as SiteItem;
                if (htAuthority.Contains(siteitem.Authority) && htAuthority[siteitem.Authority] != null)
                {
                    bRegistered = false;
                    if (bool.TryParse(htAuthority[siteitem.Authority].ToString(), out bRegistered))
                    {
                        siteitem.IsRegistered = bRegistered;
                    }
                }
            }
            // The option page may not exist yet; in that case its refresh is skipped.
            if (this.MainWindow.OptionPage != null)
            {
                this.MainWindow.OptionPage.InitSiteList();
            }
        }
        private void SiteAuthorized(object sender, LANTANIA.IBLL.SiteAuthorizedEventArgs e)
        {            
            // Results for authorities not seeded by InitAuthorityList are not stored, but the list
            // is still refreshed.
            if (htAuthority.Contains(e.Authority))
            {
                htAuthority[e.Authority] = e.IsRegistered;
            }            
            InitRegisterInfo();
        }

        public void InitSiteList()
        {
            // The list is rebuilt from new SiteItem objects. ConvertPage and tab links held by the
            // old items are not carried over to the new ones.
            lvConvertSite.Items.Clear();

            LANTANIA.IBLL.IBLLSiteInfo ibsi = LANTANIA.BLLFactory.BLLServiceProvider.GetBLLSiteInfo();
            SiteInfoList sil = ibsi.GetSiteInfoList();
            SiteItem si;
            foreach (Site_SiteInfo item_si in sil)
            {
                si = new SiteItem();
                si.Id = item_si.Id;
                si.SiteName = item_si.SiteName;
                si.HomePage = item_si.HomePage;
                si.Authority = item_si.Authority;
                si.WorkPath = item_si.LocalWorkPath;
                si.HtmlPath = item_si.LocalHtmlPath;
                si.FtpAddress = item_si.FtpAddress;
                si.FtpUsername = item_si.FtpUsername;
                si.FtpPassword = item_si.FtpPassword;
                si.PrevStaticHomePage = item_si.PrevStaticHomePage;
                si.RemoteSitePathAsLocal = item_si.RemoteSitePathAsLocal;
                si.dbTableName = item_si.DbTableName;
                si.RemoteHtmlPath = item_si.RemoteHtmlPath;

                // Content makes the list entry display the site name.
                si.Content = item_si.SiteName;

                this.lvConvertSite.Items.Add(si);
            }
        }

        /// <summary>
        /// Finds the first item with the given Id and reports whether a conversion page is attached
        /// to it; an unknown Id gives false. Edit and delete in the site list call this and refuse
        /// when it returns true.
        /// </summary>
        public bool SiteInUse(int SiteId)
        {
            bool bResult = false;
            SiteItem si;
            foreach (object o in this.lvConvertSite.Items)
            {
                si = o as SiteItem;
                if (si.Id == SiteId)
                {
                    bResult = si.ConvertPage != null;
                    break;
                }
            }
            return bResult;
        }

        private void WyLinkButton_MouseLeftButtonClick(object sender, MouseButtonEventArgs e)
        {
            // With no selection, or a selection of another type, the click does nothing.
            if (this.lvConvertSite.SelectedItem == null ||
                this.lvConvertSite.SelectedItem.GetType() != typeof(SiteItem))
            {
                return;
            }
            SiteItem item = (SiteItem)this.lvConvertSite.SelectedItem;

            pgConvert pc;                

            // An existing page means the site already has a tab. That tab is focused and the same
            // page is started again instead of creating a second one.
            if (item.ConvertPage != null &&
                item.ConvertPage.GetType() == typeof(pgConvert))
            {
                pc = (pgConvert)item.ConvertPage;
                if (item.ti != null)
                {
                    item.ti.Focus();
                }
            }
            else
            {
                // The new page is tracked for IsBusy, linked to the item so SiteInUse sees it, and
                // shown in a new tab through a Frame.
                pc = new pgConvert(this.MainWindow, item);
                arConvertPage.Add(pc);

                item.ConvertPage = pc;

                WyTabItem ti = new WyTabItem();
                item.ti = ti;
                // Closing the tab calls Quit on the page.
                ti.CloseClick += delegate { pc.Quit(); };
                item.tc = this.tabContainerConvert;
                ti.Header = item.SiteName;
                Frame f = new Frame();
                f.Content = pc;
                ti.Content = f;
                this.tabContainerConvert.Items.Add(ti);
                ti.Focus();

            }
            // Runs on both branches, so every click starts a conversion.
            pc.StartConvert();
        }
    }
}
