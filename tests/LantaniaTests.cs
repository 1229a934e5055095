/*
 * Exercises the site, option and registration services from BLLServiceProvider against the shared
 * SQLite store. Each test starts from an empty site list because the constructor deletes every
 * site, and Dispose clears the user password so the next test starts with no login. Site tests add
 * with Add, read back through GetSiteInfoList and filter with the ById query. The authorization
 * and register tests attach event handlers, start an asynchronous request and wait for the answer,
 * and use UiContext where the handler's thread matters.
 */
using System;
using System.Threading;
using LANTANIA.BLLFactory;
using LANTANIA.DAL;
using LANTANIA.ERL;
using LANTANIA.ERL.Common;
using LANTANIA.IBLL;
using Xunit;

namespace DynamicSite2Html.Tests
{
    public class LantaniaTests : IDisposable
    {
        public LantaniaTests()
        {
            BLLServiceProvider.GetBLLSiteInfo().Delete(null);
        }

        public void Dispose()
        {
            BLLServiceProvider.GetBLLOption().UpdateUserPassword(string.Empty);
        }

        private static Site_SiteInfo NewSite(string authority)
        {
            Site_SiteInfo ssi = new Site_SiteInfo();
            ssi.SiteName = authority;
            ssi.Authority = authority;
            ssi.HomePage = "http://" + authority + "/";
            return ssi;
        }

        /// <summary>
        /// A filter that matches the Id column only, used to pick one site for reading, updating or
        /// deleting.
        /// </summary>
        private static QueryValue ById(int id)
        {
            QueryValue qv = new QueryValue();
            qv.Add(new QueryValueInfo(Site_SiteInfo.ColumnName.Id, id));
            return qv;
        }

        [Fact]
        public void Password_set_verified_and_cleared()
        {
            IBLLOption option = BLLServiceProvider.GetBLLOption();
            // Setting a password makes the empty password fail, which is how the main window
            // decides that a login is needed.
            Assert.True(option.UpdateUserPassword("secret").bStatus);
            // wndMain 以空密码能否通过验证判断是否要登录
            Assert.False(option.VerifyUserPassword(string.Empty));
            Assert.False(option.VerifyUserPassword("wrong"));
            Assert.True(option.VerifyUserPassword("secret"));

            // Clearing it with an empty string makes the empty password pass again, which means no
            // login.
            option.UpdateUserPassword(string.Empty);
            Assert.True(option.VerifyUserPassword(string.Empty));
        }

        [Fact]
        public void Work_path_is_stored()
        {
            IBLLOption option = BLLServiceProvider.GetBLLOption();
            // The old path is restored afterwards, because the option is kept in the shared store
            // that later tests read.
            string old = option.GetLocalWorkPath();
            option.UpdateLocalWorkPath(@"C:\工作目录");
            // Read through a new option object, so the value must come from storage and not from
            // the instance that wrote it.
            Assert.Equal(@"C:\工作目录", BLLServiceProvider.GetBLLOption().GetLocalWorkPath());
            option.UpdateLocalWorkPath(old);
        }

        [Fact]
        public void Add_site_as_pgAddSite_does()
        {
            IBLLSiteInfo ibsi = BLLServiceProvider.GetBLLSiteInfo();
            Site_SiteInfo ssi = NewSite("www.example.com:8080");
            Assert.False(ibsi.Exists(ssi.Authority));
            // Add writes the new Id and table name back into ssi; the asserts below compare them
            // with the listed row.
            OperationResult or = ibsi.Add(ssi);
            Assert.True(or.bStatus);

            Site_SiteInfo listed = Assert.Single(ibsi.GetSiteInfoList());
            Assert.Equal(ssi.Id, listed.Id);
            Assert.Equal("www.example.com:8080", listed.Authority);
            Assert.Equal(ssi.DbTableName, listed.DbTableName);
            // Every site gets its own non-empty link table name.
            Assert.NotEqual(string.Empty, listed.DbTableName);

            // 同一域名的第二个网站：页面以 Exists 拒绝，Add 本身也不接受
            Assert.True(ibsi.Exists("www.example.com:8080"));
            // Add refuses a duplicate authority by itself, even when Exists is not checked first.
            Assert.False(ibsi.Add(NewSite("www.example.com:8080")).bStatus);
            Assert.Single(ibsi.GetSiteInfoList());
        }

        [Fact]
        public void Site_list_update_delete_and_ExistsOther()
        {
            IBLLSiteInfo ibsi = BLLServiceProvider.GetBLLSiteInfo();
            Site_SiteInfo a = NewSite("a.example.com");
            Site_SiteInfo b = NewSite("b.example.com");
            ibsi.Add(a);
            ibsi.Add(b);
            Assert.NotEqual(a.DbTableName, b.DbTableName);

            // pgUpdateSite：保留自己的域名不算重复，改为另一网站的域名才算
            Assert.False(ibsi.ExistsOther("a.example.com", a.Id));
            Assert.True(ibsi.ExistsOther("b.example.com", a.Id));

            ColValList cvl = new ColValList();
            cvl.Add(new ColValPair(Site_SiteInfo.ColumnName.SiteName, "新名字"));
            Assert.True(ibsi.Update(cvl, ById(a.Id)).bStatus);
            // Only site a is renamed; reading b back shows that the ById filter limited the update
            // to one row.
            Assert.Equal("新名字", ibsi.GetSiteInfoList(1, 0, ById(a.Id), null, null)[0].SiteName);
            Assert.Equal("b.example.com", ibsi.GetSiteInfoList(1, 0, ById(b.Id), null, null)[0].SiteName);
            // An update that matches no row reports failure.
            Assert.False(ibsi.Update(cvl, ById(-1)).bStatus);

            // 网站的链接表随网站删除
            Access.AllLinkSql.Create(a.DbTableName).AddLink("http://a.example.com/", true);
            Assert.True(ibsi.Delete(ById(a.Id)).bStatus);
            Assert.Equal(0L, SqliteHelper.Scalar("SELECT COUNT(*) FROM sqlite_master WHERE name = @p0", a.DbTableName));
            Assert.Equal(b.Id, Assert.Single(ibsi.GetSiteInfoList()).Id);

            // null 删除所有网站（恢复默认）
            ibsi.Delete(null);
            // Delete with a null filter removes every site.
            Assert.Empty(ibsi.GetSiteInfoList(0, 0, null, null, null));
        }

        [Fact]
        public void Authorization_answers_once_per_handler_on_the_callers_context()
        {
            UiContext ui = new UiContext();
            IBLLSiteInfo ibsi = BLLServiceProvider.GetBLLSiteInfo();
            int calls = 0;
            int threadId = 0;
            SiteAuthorizedEventArgs answer = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            // Counts the calls and records the thread and the arguments; done releases the test
            // thread after the first call.
            SiteAuthorizedEventHandler handler = (s, e) =>
            {
                calls++;
                threadId = Environment.CurrentManagedThreadId;
                answer = e;
                done.Set();
            };

            // pgFrameConverter.InitAuthorityList 每次刷新都再添加同一处理程序
            ui.Run(() =>
            {
                // The same handler is added twice, as happens when the list is refreshed, but it
                // must run only once per answer.
                ibsi.AddNewSiteAuthorizedHandler(handler);
                ibsi.AddNewSiteAuthorizedHandler(handler);
                // Started from inside UiContext, so the answer is delivered back to that thread.
                ibsi.BeginAuthorizeSite("www.example.com");
            });
            Assert.True(done.Wait(10000));
            ManualResetEventSlim flushed = new ManualResetEventSlim();
            // A second action queued behind the first answer; once it has run, any duplicate
            // callback queued before it has run too, so calls is final.
            ui.Run(flushed.Set);
            flushed.Wait(10000);

            Assert.Equal(1, calls);
            Assert.Equal(ui.ThreadId, threadId);
            Assert.Equal("www.example.com", answer.Authority);
            // No site is authorized here, so the answer reports the site as not registered.
            Assert.False(answer.IsRegistered);
        }

        [Fact]
        public void Register_request_is_answered_as_unpaid()
        {
            IBLLSiteInfo ibsi = BLLServiceProvider.GetBLLSiteInfo();
            RegisterRequestSubmitEventArgs answer = null;
            ibsi.AddRegisterRequestSubmitHandler((s, e) => answer = e);
            SiteRegisterInfo info = new SiteRegisterInfo();
            info.Authority = "www.example.com";
            info.UserName = "user";
            info.Money = 100;
            info.PayInfo = "汇款";
            ibsi.BeginSubmitSiteRegisterInfo(info);

            // Waits up to 10 seconds for the asynchronous answer; the handler runs on whatever
            // thread delivers it.
            SpinWait.SpinUntil(() => answer != null, 10000);
            Assert.Equal("www.example.com", answer.Authority);
            // Any reply other than the success status counts, because the request is not paid.
            Assert.NotEqual("成功", answer.Status);
        }

        [Fact]
        public void Machine_code_is_stable_and_codes_are_refused()
        {
            IBLLOption option = BLLServiceProvider.GetBLLOption();
            string code = option.GetMachineCode();
            // Four groups of eight uppercase hex digits joined by hyphens, for example
            // 0123ABCD-0123ABCD-0123ABCD-0123ABCD.
            Assert.Matches("^[0-9A-F]{8}(-[0-9A-F]{8}){3}$", code);
            // A new option object gives the same code, so it is derived the same way on every
            // call.
            Assert.Equal(code, BLLServiceProvider.GetBLLOption().GetMachineCode());
            // Neither the machine code itself nor a random string is accepted as a registration
            // code.
            Assert.False(option.VerifyRegCode(code));
            Assert.False(option.VerifyRegCode("ABCD-1234"));
        }
    }
}
