/*
 * These xUnit tests drive the box client end to end against a StubServer on a loopback port the
 * system picks, with fresh temporary server and local folders for each test. Sign-in follows the
 * program's order: the factory makes an authenticator for a BoxDestination, loginAsync runs, and
 * only then does createBox wrap the authenticator. Some tests seed the server's disk directly,
 * under Base64WebSafe-encoded names, so list, download and delete can be checked without relying
 * on upload. Server URLs that a flavour should not contact point at refusedUrl(), so a request
 * sent to the wrong server fails the test.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using com.gallavik.csbox.box;
using com.gallavik.csbox.net;
using com.gallavik.csbox.stub;
using com.gallavik.csbox.util;
using com.gallavik.csbox.Properties;
using stubs;
using Xunit;

namespace com.gallavik.csbox.tests
{
    /// <summary>
    /// Each test signs in as the program does (factory, authenticator, createBox) against its own
    /// stand-in server on a free loopback port.
    /// </summary>
    public class BoxTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance per test, so every test gets empty server and local
        /// folders of its own.
        /// </summary>
        private readonly String dataDir = Directory.CreateTempSubdirectory("csbox-server-").FullName;
        private readonly String localDir = Directory.CreateTempSubdirectory("csbox-local-").FullName;
        private readonly StubServer server;

        public BoxTests()
        {
            // Port 0 lets the system choose a free port, and tests read the real address from
            // server.baseUrl. The two account lines carry the same values as COMPANY and PERSONAL
            // below.
            server = new StubServer("http://127.0.0.1:0", dataDir,
                new[] { "DEMO taro - taro-pass", "- - hanako@example.com hanako-pass" });
        }

        public void Dispose()
        {
            // The server is shut down before its data folder is removed, and both folders are
            // deleted recursively with whatever the test left in them.
            server.Dispose();
            Directory.Delete(dataDir, true);
            Directory.Delete(localDir, true);
        }

        private static readonly BoxAuthParam PERSONAL = new BoxAuthParam { email = "hanako@example.com", password = "hanako-pass" };
        private static readonly BoxAuthParam COMPANY = new BoxAuthParam { companyID = "DEMO", loginName = "taro", password = "taro-pass" };

        /// <summary>A loopback URL on which nothing listens.</summary>
        private static String refusedUrl()
        {
            // Binding port 0 obtains a port that was free a moment ago. Stopping the listener
            // leaves nothing bound, so a connection there is refused rather than timing out.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port;
        }

        /// <summary>
        /// createBox is called only after loginAsync has completed, as in the program, so the box
        /// receives an authenticator that is already signed in.
        /// </summary>
        private static async Task<IBox> signIn(IBoxFactory factory, BoxDestination dst, BoxAuthParam param)
        {
            IBoxAuthenticator auth = factory.createAuthenticator(dst);
            await auth.loginAsync(param);
            return factory.createBox(auth);
        }

        private Task<IBox> signInPersonal()
        {
            // The personal flavour must reach only the cabinet server. Because rootServer is
            // refused, a successful sign-in shows that no request went there.
            return signIn(new ConsumerFactory(), new BoxDestination { cabinetServer = server.baseUrl, rootServer = refusedUrl() }, PERSONAL);
        }

        /// <summary>The server-side inoutbox folder of the signed-in user of box.</summary>
        private String inoutbox(IBox box)
        {
            // The cast means this works only for personal boxes. userId is set by sign-in, so the
            // path is dataDir/userId/noteanytime/inoutbox.
            return Path.Combine(dataDir, ((ConsumerBox)box).userId, "noteanytime", "inoutbox");
        }

        /// <summary>Stores a file on the server's disk under its encoded name.</summary>
        private void putRemote(IBox box, String name, String content, DateTime date)
        {
            // CreateDirectory also returns the folder when it already exists, so seeding several
            // files into one box works.
            String path = Path.Combine(Directory.CreateDirectory(inoutbox(box)).FullName, Base64WebSafe.EncodeString(name));
            File.WriteAllText(path, content);
            // The write time is set in UTC, and the list is expected to report it back unchanged
            // as the item's date.
            File.SetLastWriteTimeUtc(path, date);
        }

        [Fact]
        public async Task PersonalSignInListsEmptyInoutboxBeforeAnyUpload()
        {
            IBox box = await signInPersonal();
            Assert.Empty(await box.listAsync());
        }

        [Fact]
        public async Task CompanySignInThroughRootServerOpensTheBox()
        {
            IBox box = await signIn(new ForBizFactory(),
                new BoxDestination { rootServer = server.baseUrl, cabinetServer = refusedUrl(), onPremisesServer = "" }, COMPANY);
            Assert.Empty(await box.listAsync());
        }

        [Fact]
        public async Task OnPremisesSignInThroughItsOwnServerOpensTheBox()
        {
            IBox box = await signIn(new OnPreFactory(),
                new BoxDestination { rootServer = refusedUrl(), cabinetServer = refusedUrl(), onPremisesServer = server.baseUrl + "/portal" }, COMPANY);
            Assert.Empty(await box.listAsync());
        }

        [Fact]
        public async Task ListGivesDecodedNamesLengthsAndDatesOfFilesOnly()
        {
            IBox box = await signInPersonal();
            var date = new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc);
            putRemote(box, "報告 2021.pdf", "abc", date);
            // The subfolder also has a valid encoded name, so Assert.Single below shows that
            // listing skips folders and does not just fail to decode them.
            Directory.CreateDirectory(Path.Combine(inoutbox(box), Base64WebSafe.EncodeString("sub")));

            BoxItem item = Assert.Single(await box.listAsync());
            Assert.Equal("報告 2021.pdf", item.Name);
            // The length is the byte size of "abc", which is 3.
            Assert.Equal(3, item.Length);
            Assert.Equal(date, item.Date);
            Assert.Equal(DateTimeKind.Utc, item.Date.Kind);
        }

        [Fact]
        public async Task UploadOfTwoFilesKeepsNamesAndDatesAndReusesTheCreatedFolder()
        {
            IBox box = await signInPersonal();
            // Base64 of the first name holds '+' and of the second '/', sent as '-' and '_'.
            var dates = new[] { new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Local), new DateTime(2019, 12, 31, 23, 59, 58, DateTimeKind.Local) };
            var names = new[] { "ok~.txt", "原稿.txt" };
            for (int i = 0; i < names.Length; i++)
            {
                String path = Path.Combine(localDir, names[i]);
                File.WriteAllText(path, "content " + i);
                // The first upload has to create the inoutbox folder, and the second writes into
                // the folder that now exists. With Duplicate, both report Overwrited.
                BoxResult result = await box.uploadAsync(path, dates[i], BoxOption.Duplicate);
                Assert.Equal(names[i], result.Name);
                Assert.Equal(BoxResultType.Overwrited, result.Type);
            }

            // Sorting by name makes the checks independent of the order in which the server
            // enumerates files.
            var items = (await box.listAsync()).OrderBy(item => item.Name).ToList();
            Assert.Equal(new[] { "ok~.txt", "原稿.txt" }, items.Select(item => item.Name));
            // The dates were passed as Local, and the list returns their UTC equivalents.
            Assert.Equal(new[] { dates[0].ToUniversalTime(), dates[1].ToUniversalTime() }, items.Select(item => item.Date));
            // "content 0" and "content 1" are 9 ASCII bytes each.
            Assert.Equal(new long[] { 9, 9 }, items.Select(item => item.Length));
        }

        [Fact]
        public async Task DownloadWritesContentAndDateUnderAValidLocalName()
        {
            IBox box = await signInPersonal();
            putRemote(box, "a/b.txt", "hello", DateTime.UtcNow);
            var date = new DateTime(2022, 6, 7, 8, 9, 10, DateTimeKind.Local);

            BoxResult result = await box.downloadAsync("a/b.txt", localDir, date, BoxOption.Duplicate);

            // '/' cannot appear in a local file name, so it is written as _2f_ (its hex code), and
            // "a/b.txt" becomes "a_2f_b.txt". The result still reports the remote name.
            String local = Path.Combine(localDir, "a_2f_b.txt");
            Assert.Equal("a/b.txt", result.Name);
            Assert.Equal("hello", File.ReadAllText(local));
            // The local file takes the date passed to downloadAsync, not the server's UtcNow time,
            // and the comparison is made in local time.
            Assert.Equal(date, File.GetLastWriteTime(local));
        }

        [Fact]
        public async Task DeleteRemovesOnlyThatFile()
        {
            IBox box = await signInPersonal();
            putRemote(box, "keep.txt", "1", DateTime.UtcNow);
            putRemote(box, "drop.txt", "2", DateTime.UtcNow);

            await box.deleteAsync("drop.txt");

            // Deleting one name leaves the other file in place.
            Assert.Equal("keep.txt", Assert.Single(await box.listAsync()).Name);
        }

        [Fact]
        public async Task DeleteFolderRemovesTheInoutboxFolderWithItsFiles()
        {
            IBox box = await signInPersonal();
            putRemote(box, "a.txt", "1", DateTime.UtcNow);

            await box.deleteFolderAsync();

            // The folder itself is removed, not only emptied.
            Assert.False(Directory.Exists(inoutbox(box)));
            // Listing after the folder is gone yields an empty list rather than an error.
            Assert.Empty(await box.listAsync());
        }

        [Fact]
        public async Task StubModeServesTheLocalBoxFolder()
        {
            // StubBox's folder is a Windows path; elsewhere it is a folder of that name here.
            bool existed = Directory.Exists(@"c:\home\share\box");
            // existed records whether the folder was there before this test, so cleanup does not
            // remove a folder the machine already had.
            String boxDir = Directory.CreateDirectory(@"c:\home\share\box").FullName;
            try
            {
                String path = Path.Combine(localDir, "stub.pdf");
                File.WriteAllText(path, "pdf");
                var factory = new StubFactory();
                // Stub mode needs no server, so an empty destination is enough.
                IBox box = await signIn(factory, new BoxDestination(), PERSONAL);

                BoxResult result = await box.uploadAsync(path, DateTime.Now, BoxOption.Duplicate);

                Assert.Equal("stub.pdf", result.Name);
                Assert.Contains("stub.pdf", (await box.listAsync()).Select(item => item.Name));
            }
            finally
            {
                if (existed)
                {
                    // When the folder was already there, only this test's file is removed.
                    File.Delete(Path.Combine(boxDir, "stub.pdf"));
                }
                else
                {
                    Directory.Delete(boxDir, true);
                }
            }
        }

        [Fact]
        public async Task WrongPasswordOrUnknownCompanyFailsWithAuthErr()
        {
            var personal = new ConsumerFactory().createAuthenticator(new BoxDestination { cabinetServer = server.baseUrl });
            var e = await Assert.ThrowsAsync<BoxException>(() =>
                personal.loginAsync(new BoxAuthParam { email = PERSONAL.email, password = "wrong" }));
            // A wrong personal password gives the same authErr message as the company failures
            // below.
            Assert.Equal(Resources.authErr, e.Message);

            var company = new ForBizFactory().createAuthenticator(new BoxDestination { rootServer = server.baseUrl });
            e = await Assert.ThrowsAsync<BoxException>(() =>
                company.loginAsync(new BoxAuthParam { companyID = "DEMO", loginName = "taro", password = "wrong" }));
            Assert.Equal(Resources.authErr, e.Message);

            // Each attempt uses a new authenticator, so the failure from the previous login cannot
            // affect the unknown-company case.
            company = new ForBizFactory().createAuthenticator(new BoxDestination { rootServer = server.baseUrl });
            e = await Assert.ThrowsAsync<BoxException>(() =>
                company.loginAsync(new BoxAuthParam { companyID = "NOSUCH", loginName = "taro", password = "taro-pass" }));
            // An unknown company ID is reported with the same message as a wrong password.
            Assert.Equal(Resources.authErr, e.Message);
        }

        [Fact]
        public async Task EmptyCompanyIdLoginNameOrEmailFailsBeforeAnyRequest()
        {
            // Nothing listens there, so a request would fail with serverAccessError instead.
            var dst = new BoxDestination { rootServer = refusedUrl(), cabinetServer = refusedUrl() };
            // An empty email is rejected with authErr, not serverAccessError, which shows the
            // check runs before any connection.
            var e = await Assert.ThrowsAsync<BoxException>(() => new ConsumerFactory().createAuthenticator(dst)
                .loginAsync(new BoxAuthParam { email = "", password = "x" }));
            Assert.Equal(Resources.authErr, e.Message);
            // The company flavour checks companyID and loginName separately, and an empty value in
            // either one fails the same way.
            e = await Assert.ThrowsAsync<BoxException>(() => new ForBizFactory().createAuthenticator(dst)
                .loginAsync(new BoxAuthParam { companyID = "", loginName = "taro", password = "x" }));
            Assert.Equal(Resources.authErr, e.Message);
            e = await Assert.ThrowsAsync<BoxException>(() => new ForBizFactory().createAuthenticator(dst)
                .loginAsync(new BoxAuthParam { companyID = "DEMO", loginName = "", password = "x" }));
            Assert.Equal(Resources.authErr, e.Message);
        }

        [Fact]
        public async Task RefusedConnectionFailsWithServerAccessError()
        {
            var dst = new BoxDestination { rootServer = refusedUrl(), cabinetServer = refusedUrl() };
            var e = await Assert.ThrowsAsync<BoxException>(() => new ConsumerFactory().createAuthenticator(dst).loginAsync(PERSONAL));
            // A refused connection becomes serverAccessError for both flavours, which separates
            // network failure from bad credentials.
            Assert.Equal(Resources.serverAccessError, e.Message);
            e = await Assert.ThrowsAsync<BoxException>(() => new ForBizFactory().createAuthenticator(dst).loginAsync(COMPANY));
            Assert.Equal(Resources.serverAccessError, e.Message);
        }

        [Fact]
        public async Task DownloadOfAMissingNameFailsWithBoxException()
        {
            IBox box = await signInPersonal();
            var e = await Assert.ThrowsAsync<BoxException>(() => box.downloadAsync("none.txt", localDir, DateTime.Now, BoxOption.Duplicate));
            // The message carries the HTTP status (404) that the server returns for a name it does
            // not hold.
            Assert.Contains("(404)", e.Message);
        }
    }
}
