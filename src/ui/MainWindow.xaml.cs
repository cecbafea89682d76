/*
 * Implements the main window, which keeps one list of local files waiting to upload and remote
 * items fetched from an IBox store, and lets the user reload, upload, download, delete, sort and
 * filter that list. The chosen IBoxFactory and the IBoxAuthenticator are created lazily and cached
 * in fields, and settings changes reset them. Each remote operation takes the cached
 * authenticator, creates an IBox and walks the sorted view in display order. While an operation
 * runs, the canceller field is non-null and acts as the busy flag that keeps updateUI from
 * re-enabling buttons.
 */
using com.gallavik.csbox.logger;
using com.gallavik.csbox.ui;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net.Http.Headers;
using System.Security.AccessControl;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Microsoft.Win32;
using com.gallavik.csbox.box;
using com.gallavik.csbox.stub;
using com.gallavik.csbox.net;

using CSprop = com.gallavik.csbox.Properties;
namespace com.gallavik.csbox.ui
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        #region メンバ変数
        /// <summary>ロガー</summary>
        private static Logger log = Logger.getLogger("com.gallavik.csbox.ui.MainWindow");

        /// <summary>
        /// Command-line file paths; they must be set before the window loads, because Window_Loaded
        /// adds them as local items.
        /// </summary>
        public static string[] Args { get; set; }
        /// <summary>アイテムのコレクション</summary>
        private ObservableCollection<ListItem> items = new ObservableCollection<ListItem>();
        /// <summary>
        /// Wraps items so the list view can sort without reordering the underlying collection; the
        /// per-item loops iterate this view, so they follow the on-screen order.
        /// </summary>
        private CollectionViewSource cvs = new CollectionViewSource();
        /// <summary>box作成用のファクトリ</summary>
        private IBoxFactory _factory = null;
        /// <summary>
        /// Cached result of createAuthAsync; null means the next remote operation logs in again.
        /// </summary>
        private IBoxAuthenticator _auth = null;
        /// <summary>キャンセル処理用のCancellationTokenSource</summary>
        private CancellationTokenSource canceller = null;
        /// <summary>現在処理中のアイテム</summary>
        private ListItem currentItem = null;
        /// <summary>リストビューのソートされた列</summary>
        private GridViewColumn sortedColumn = null;
        /// <summary>リストビューのソート方向</summary>
        private ListSortDirection sortedDirection = ListSortDirection.Descending;

        /// <summary>
        /// When true, the factory getter returns a StubFactory whatever the login settings say.
        /// </summary>
        public static bool USE_STUB_FACTORY = false;
        #endregion

        #region MainWindow
        /// <summary>
        /// The list wiring, settings restore and start-up actions happen in Window_Loaded rather
        /// than here.
        /// </summary>
        public MainWindow ()
        {
            InitializeComponent ();
        }
        #endregion

        #region 認証処理

        /// <summary>認証情報作成用のファクトリ</summary>
        private IBoxFactory factory
        {
            get
            {
                if (_factory == null)
                {
                    if (USE_STUB_FACTORY)
                    {
                        _factory = new StubFactory();
                    }
                    else if (CSprop.Settings.Default.Login_ForBiz)
                    {
                        if (is_onpremises(CSprop.Settings.Default.Login_CompanyID))
                        {
                            _factory = new OnPreFactory();
                        }
                        else if (!string.IsNullOrEmpty(CSprop.Settings.Default.ServerURL))
                        {
                            _factory = new OnPreFactory();
                        }
                        else
                        {
                            _factory = new ForBizFactory();
                        }
                    }
                    else
                    {
                        _factory = new ConsumerFactory();
                    }
                }
                return _factory;
            }
            set
            {
                _factory = value;
            }
        }

        /// <summary>
        /// A company ID given as a full http or https URL is treated as a server address, not as a
        /// plain ID.
        /// </summary>
        private static bool is_onpremises(string corpId)
        {
            return corpId.StartsWith("http://") || corpId.StartsWith("https://");
        }

        private static void getRootServerUrlAndCoLoginIdFromUrl(string url, out string rootServerUrl, out string coLoginId)
        {
            rootServerUrl = "";
            coLoginId = "";
            string[] urlParts = url.Split('?');
            if (urlParts.Length > 0)
            {
                rootServerUrl = urlParts[0];
            }
            if (urlParts.Length > 1)
            {
                string[] queryParams = urlParts[1].Split('&');
                foreach (string queryParam in queryParams)
                {
                    string[] keyValue = queryParam.Split('=');
                    // Pairs that do not split into exactly two parts, such as "flag" or "a=b=c",
                    // are skipped. When "cid" appears more than once, the last one wins.
                    if (keyValue.Length == 2)
                    {
                        string key = keyValue[0];
                        string value = keyValue[1];
                        if (key.Equals("cid"))
                        {
                            coLoginId = value;
                        }
                    }
                }
            }
        }

        /// <summary>認証し、認証情報を返します。</summary>
        /// <returns>認証情報。認証に失敗した場合はBoxException。</returns>
        private async Task<IBoxAuthenticator> getAuthAsync()
        {
            // Only a successful login is cached. If createAuthAsync throws, _auth stays null and
            // the next call tries again.
            if (_auth == null)
            {
                _auth = await createAuthAsync();
            }
            return _auth;
        }
        /// <summary>認証し、認証情報を返します。</summary>
        /// <returns>認証情報。認証に失敗した場合はBoxException。</returns>
        private async Task<IBoxAuthenticator> createAuthAsync()
        {
            CSprop.Settings settings = CSprop.Settings.Default;

            string rootServerUrl = null;
            string coLoginId = null;
            // These three branches follow the same order as the ForBiz branches in the factory
            // getter, so the server URL and company ID match the factory that was chosen.
            if (is_onpremises(settings.Login_CompanyID))
            {
                getRootServerUrlAndCoLoginIdFromUrl(settings.Login_CompanyID, out rootServerUrl, out coLoginId);
            }
            else if (!string.IsNullOrEmpty(settings.ServerURL))
            {
                coLoginId = settings.Login_CompanyID;
                rootServerUrl = settings.ServerURL;
            }
            else
            {
                // With no server URL, onPremisesServer is set to an empty string, and the
                // destination relies on RootServer and CabinetServer from settings.
                rootServerUrl = "";
                coLoginId = settings.Login_CompanyID;
            }

            var dest = new BoxDestination();
            dest.rootServer = settings.RootServer;
            dest.cabinetServer = settings.CabinetServer;
            dest.onPremisesServer = rootServerUrl;
            IBoxAuthenticator auth = factory.createAuthenticator(dest);
            messageItem.Content = CSprop.Resources.loginMsg;

            var p = new BoxAuthParam();
            p.companyID = coLoginId;
            p.loginName = settings.Login_LoginName;
            p.email = settings.Login_Email;
            p.password = settings.Login_Password;
            await auth.loginAsync(p);

            return auth;
        }

        #endregion

        #region 画面/テーブルのコントロール
        /// <summary>真の場合キャンセル可</summary>
        private bool Cancelable {
            // The cancel button's enabled state doubles as the answer to whether an operation can
            // be cancelled.
            get {
                return cancelBtn.IsEnabled;
            }
            set {
                // Each operation that becomes cancellable gets a fresh token source. Setting false
                // drops it, which tells updateUI that no operation is running.
                if (value) {
                    cancelBtn.IsEnabled = true;
                    canceller = new CancellationTokenSource();
                } else {
                    cancelBtn.IsEnabled = false;
                    canceller = null;
                }
            }
        }
        /// <summary>現在処理中のアイテム</summary>
        private ListItem CurrentItem {
            get {
                return currentItem;
            }
            set {
                // Setting a new current item also selects it and scrolls it into view, so the user
                // can follow the loop's progress.
                if (currentItem != value) {
                    currentItem = value;
                    listView.SelectedItem = currentItem;
                    if (currentItem != null)
                    {
                        listView.ScrollIntoView(currentItem);
                    }
                }
            }
        }
        /// <summary>ステータスバーのメッセージ</summary>
        private string StatusMessage {
            get {
                return null;
            }
            set {
                // While an item is current, the text is stored on that item and the status bar
                // shows it through the itemErr template with the item name. Because CurrentItem is
                // still set when a catch block runs, an error lands on the item that failed.
                if (currentItem != null) {
                    currentItem.Message = value;
                    messageItem.Content = string.Format(CSprop.Resources.itemErr, value, currentItem.Name);
                } else {
                    messageItem.Content = value;
                }
            }
        }
        private string DownloadFolder
        {
            get
            {
                // An empty setting falls back to the user's Documents folder. A folder that does
                // not exist raises BoxException, which the download handler catches and shows.
                string folder = CSprop.Settings.Default.Download_Folder;
                if (string.IsNullOrEmpty(folder))
                {
                    folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                }
                if (!Directory.Exists(folder))
                {
                    throw new BoxException(
                        string.Format(CSprop.Resources.notExistsFolderErr, folder));
                }
                return folder;
            }
        }
        #endregion

        #region イベントハンドラ

        private void updateUI()
        {
            // While an operation runs, the buttons keep the disabled state the handler set. The
            // handlers clear Cancelable before calling this so the refresh goes through.
            if (canceller != null)
            {
                return;
            }
            bool uploadable = false;
            bool downloadable = false;
            bool uploadRunnable = false;
            bool downloadRunnable = false;
            // Clear needs any local item. Upload needs a checked local item. Delete and download
            // need a checked remote item. The loop stops early once both kinds of checked item
            // have been found.
            foreach (var item in items)
            {
                if (item.Uploadable)
                {
                    uploadable = true;
                }
                if (item.Checked)
                {
                    if (item.Uploadable)
                    {
                        uploadRunnable = true;
                    }
                    else
                    {
                        downloadRunnable = true;
                        downloadable = true;
                    }
                    if (uploadRunnable && downloadRunnable)
                    {
                        break;
                    }
                }
            }
            clearBtn.IsEnabled = uploadable;
            deleteBtn.IsEnabled = downloadable;
            uploadBtn.IsEnabled = uploadRunnable;
            downloadBtn.IsEnabled = downloadRunnable;
        }

        /// <summary>
        /// Restores the saved bounds, binds the list through cvs, and hooks CollectionChanged so
        /// that adding or removing items refreshes the buttons.
        /// </summary>
        private void Window_Loaded (object sender, RoutedEventArgs e)
        {
            CSprop.Settings settings = CSprop.Settings.Default;
            Left = settings.MainWindow_Left;
            Top = settings.MainWindow_Top;
            Width = settings.MainWindow_Width;
            Height = settings.MainWindow_Height;
            cvs.Source = items;
            listView.ItemsSource = cvs.View;
            items.CollectionChanged += items_CollectionChanged;
            
            if (Args != null)
            {
                addLocalFiles(Args);
            }
            // With no saved password the settings dialog opens first; otherwise the list reloads
            // at start-up only if AutomaticReloadOnStarup is set.
            if (string.IsNullOrEmpty(settings.Login_Password))
            {
                settingsBtn_Click(sender, e);
            }
            else
            {
                if (settings.AutomaticReloadOnStarup)
                {
                    reloadBtn_Click(sender, e);
                }
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Bounds are stored only in the Normal state, so maximized or minimized geometry is
            // never written back. Settings are saved only if a value changed.
            if (WindowState == WindowState.Normal)
            {
                CSprop.Settings settings = CSprop.Settings.Default;
                bool needSave = false;
                if (settings.MainWindow_Left != Left)
                {
                    settings.MainWindow_Left = Left;
                    needSave = true;
                }
                if (settings.MainWindow_Top != Top)
                {
                    settings.MainWindow_Top = Top;
                    needSave = true;
                }
                if (settings.MainWindow_Width != Width)
                {
                    settings.MainWindow_Width = Width;
                    needSave = true;
                }
                if (settings.MainWindow_Height != Height)
                {
                    settings.MainWindow_Height = Height;
                    needSave = true;
                }
                if (needSave)
                {
                    settings.Save();
                }
            }
        }

        private async void reloadBtn_Click (object sender, RoutedEventArgs e)
        {
            // The reload button stays disabled until the finally block, so a second click cannot
            // start an overlapping reload.
            ind.Start();
            reloadBtn.IsEnabled = false;
            CurrentItem = null;
            Cancelable = true;

            // リモートアイテムを削除しておく
            var remotes = new List<ListItem>();
            // Remote rows are collected first and removed afterwards, because removing from items
            // while enumerating it would throw. Local rows are kept.
            foreach (var item in items)
            {
                if (!item.Uploadable)
                {
                    remotes.Add(item);
                }
            }
            foreach (var remote in remotes)
            {
                items.Remove(remote);
            }
            try
            {
                IBoxAuthenticator auth = await getAuthAsync();
                IBox box = factory.createBox(auth);
                StatusMessage = CSprop.Resources.reloadingMsg;

                List<BoxItem> boxes = await box.listAsync();
                foreach (var b in boxes)
                {
                    // Remote rows have no Path and are not checked, and their dates are converted
                    // from the store's time to local time for display.
                    items.Add(new ListItem {
                        Uploadable = false,
                        Path = null,
                        Name = b.Name,
                        Size = b.Length,
                        Date = b.Date.ToLocalTime()
                    });
                }
                // Clearing the status only after the loop means a failure partway leaves the rows
                // added so far plus the error text.
                StatusMessage = "";
            }
            catch (BoxException ex)
            {
                StatusMessage = ex.Message;
            }
            catch (Exception ex)
            {
                StatusMessage = ex.ToString();
            }
            finally
            {
                ind.Stop();
                reloadBtn.IsEnabled = true;
                Cancelable = false;
                updateUI();
            }
        }

        private void openBtn_Click (object sender, RoutedEventArgs e)
        {
            CSprop.Settings settings = CSprop.Settings.Default;
            OpenFileDialog dlg = new OpenFileDialog();
            if (!string.IsNullOrEmpty(settings.OpenFileDialog_InitialDirectory))
            {
                dlg.InitialDirectory = settings.OpenFileDialog_InitialDirectory;
            }
            // The filter has four description/pattern pairs, which is why the saved FilterIndex is
            // accepted only in the 1..4 range (the index is 1-based).
            dlg.Filter = "PDF Files (*.pdf)|*.pdf|Image Files (*.png, *.bmp, *.jpg)|*.png;*.bmp;*.jpg |Text Files (*.txt)|*.txt|All Files (*.*)|*.*";
            if (1 <= settings.OpenFileDialog_FilterIndex &&
                settings.OpenFileDialog_FilterIndex <= 4)
            {
                dlg.FilterIndex = settings.OpenFileDialog_FilterIndex;
            }
            dlg.Multiselect = true;
            if (dlg.ShowDialog() == true)
            {
                addLocalFiles(dlg.FileNames);

                bool needSave = false;
                // The next initial directory comes from FileName, the first selected file. With
                // multiselect, every file shares that folder.
                string folder = System.IO.Path.GetDirectoryName(dlg.FileName);
                if (!settings.OpenFileDialog_InitialDirectory.Equals(folder))
                {
                    settings.OpenFileDialog_InitialDirectory = folder;
                    needSave = true;
                }
                if (settings.OpenFileDialog_FilterIndex != dlg.FilterIndex)
                {
                    settings.OpenFileDialog_FilterIndex = dlg.FilterIndex;
                    needSave = true;
                }
                if (needSave)
                {
                    settings.Save();
                }
            }
        }

        /// <summary>
        /// Removes only local rows; remote rows stay until the next reload or delete.
        /// </summary>
        private void clearBtn_Click (object sender, RoutedEventArgs e)
        {
            var locals = new List<ListItem>();
            foreach (var item in items)
            {
                if (item.Uploadable)
                {
                    locals.Add(item);
                }
            }
            foreach (var local in locals)
            {
                items.Remove(local);
            }
        }

        private void settingsBtn_Click (object sender, RoutedEventArgs e)
        {
            bool needReload = false;
            CSprop.Settings settings = CSprop.Settings.Default;

            var dlg = new SettingsDialog();
            dlg.Owner = this;
            dlg.loadFromSettings(settings);
            dlg.ShowDialog();
            if (dlg.DialogResult == true)
            {
                // saveToSettings returns a bit set of what changed. A factory change clears the
                // cached factory so the getter picks again. An auth change drops the login and
                // triggers a reload after the dialog closes.
                int rc = dlg.saveToSettings(settings);
                if ((rc & SettingsDialog.CHANGED_FACTORY) != 0)
                {
                    factory = null;
                }
                if ((rc & SettingsDialog.CHANGED_AUTH) != 0)
                {
                    needReload = true;
                    _auth = null;
                }
                if ((rc & SettingsDialog.CHANGED_SAVE) != 0)
                {
                    settings.Save();
                }
            }
            if (needReload)
            {
                reloadBtn_Click(sender, e);
            }
        }

        /// <summary>
        /// Matches the full path with a case-sensitive comparison, so the same file given with
        /// different letter case is added as a separate row.
        /// </summary>
        private ListItem searchLocalFile(string path)
        {
            foreach (ListItem item in items)
            {
                if (item.Uploadable && item.Path.Equals(path))
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first remote row with that exact name; the upload handler uses it to find
        /// the row an overwrite replaces.
        /// </summary>
        private ListItem searchRemoteFile(string name)
        {
            foreach (ListItem item in items)
            {
                if (!item.Uploadable && item.Name.Equals(name))
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// New paths become checked local rows. A path already listed is refreshed in place, with
        /// its size, date and message updated and its check state left alone, so the list never
        /// holds the same path twice. The last file processed is scrolled into view.
        /// </summary>
        private void addLocalFiles (string[] files)
        {
            ListItem item = null;
            foreach (string file in files)
            {
                var info = new FileInfo(file);
                ListItem i = searchLocalFile(file);
                if (i == null)
                {
                    item = new ListItem {
                        Uploadable = true,
                        Checked = true,
                        Path = file,
                        Name = System.IO.Path.GetFileName(file),
                        Size = info.Length,
                        Date = info.LastWriteTime,
                        Message = CSprop.Resources.uploadableMsg
                    };
                    items.Add(item);
                }
                else
                {
                    i.Size = info.Length;
                    i.Date = info.LastWriteTime;
                    i.Message = CSprop.Resources.uploadableMsg;
                    item = i;
                }
            }
            if (item != null)
            {
                listView.ScrollIntoView(item);
            }
        }

        private void listView_Drop (object sender, DragEventArgs e)
        {
            // Only file drops carry a string array under FileDrop; any other data is ignored.
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files != null) {
                addLocalFiles(files);
            }
        }

        private void listView_PreviewDragOver (object sender, DragEventArgs e)
        {
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files != null) {
                // Shows the copy cursor only for file drops. Marking the event handled stops the
                // list view's default drag handling.
                e.Effects = DragDropEffects.Copy;
            } else {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        private void CheckBox_Checked (object sender, RoutedEventArgs e)
        {
            updateUI();
        }

        private void CheckBox_Unchecked (object sender, RoutedEventArgs e)
        {
            updateUI();
        }

        private void items_CollectionChanged (object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Only Add and Remove refresh the buttons; other collection actions leave them as they
            // are.
            switch (e.Action) {
            case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                updateUI();
                break;
            case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                updateUI();
                break;
            }
        }

        private void GridViewColumnHeaderClickedHandler (object sender, RoutedEventArgs e)
        {
            var header = e.OriginalSource as GridViewColumnHeader;
            if (header == null) {
                return;
            }
            var column = header.Column;
            if (column == null) {
                return;
            }
            // The column ID comes from an attached property and is used as the property name to
            // sort by, so columns without an ID cannot be sorted.
            string cid = GridViewColumnExtender.GetColumnId(column);
            log.debug("cid={0}", cid);
            if (cid == null) {
                return;
            }
            ListSortDirection sortDir;
            // Clicking the same column again flips its direction, and a new column starts
            // ascending. For example, clicking Name gives ascending, clicking Name again gives
            // descending, and clicking Size next gives ascending on Size.
            if (sortedColumn == column) {
                sortDir = reverse(sortedDirection);
            } else {
                sortDir = ListSortDirection.Ascending;
            }
            if (sortDir == ListSortDirection.Ascending) {
                column.HeaderTemplate = Resources["HeaderTemplateArrowUp"] as DataTemplate;
            } else {
                column.HeaderTemplate = Resources["HeaderTemplateArrowDown"] as DataTemplate;
            }
            // Only one header shows an arrow at a time; the previous column's template is cleared.
            if (sortedColumn != column && sortedColumn != null) {
                sortedColumn.HeaderTemplate = null;
            }
            sortedColumn = column;
            sortedDirection = sortDir;

            // Only one sort key is kept. Refresh reapplies the order to the view that the
            // operation loops enumerate.
            cvs.SortDescriptions.Clear();
            cvs.SortDescriptions.Add(
                new SortDescription {
                    PropertyName = cid,
                    Direction = sortedDirection
                });
            cvs.View.Refresh();
        }

        private static ListSortDirection reverse (ListSortDirection dir)
        {
            return (dir == ListSortDirection.Descending)
                ? ListSortDirection.Ascending
                : ListSortDirection.Descending;
        }

        private void allCheckBtn_Click (object sender, RoutedEventArgs e)
        {
            // Changing Checked here relies on the check-box events to refresh the buttons; nothing
            // else calls updateUI.
            foreach (var item in items)
            {
                item.Checked = true;
            }
        }

        private void allUncheckBtn_Click (object sender, RoutedEventArgs e)
        {
            foreach (var item in items)
            {
                item.Checked = false;
            }
        }

        private async void deleteBtn_Click (object sender, RoutedEventArgs e)
        {
            deleteBtn.IsEnabled = false;
            uploadBtn.IsEnabled = false;
            downloadBtn.IsEnabled = false;
            CurrentItem = null;
            Cancelable = true;
            try
            {
                IBoxAuthenticator auth = await getAuthAsync();
                IBox box = factory.createBox(auth);
                StatusMessage = CSprop.Resources.deletingMsg;

                var removeQueue = new List<ListItem>();
                // Items are deleted one by one in the view's sorted order, and each deleted row is
                // queued. They are removed after the loop, because removing from the source while
                // enumerating the view would throw.
                foreach (ListItem item in listView.ItemsSource)
                {
                    // Cancellation is checked only before each item, since the token is not passed
                    // to deleteAsync. An item already in progress finishes first, and earlier
                    // successful deletes still stay in removeQueue without being applied.
                    canceller.Token.ThrowIfCancellationRequested();
                    if (item.Checked && !item.Uploadable)
                    {
                        CurrentItem = item;
                        item.Message = CSprop.Resources.deletingMsg;
                        await box.deleteAsync(item.Name);
                        item.Message = CSprop.Resources.deletedMsg;
                        item.Checked = false;
                        removeQueue.Add(item);
                        CurrentItem = null;
                    }
                }
                foreach (ListItem item in removeQueue)
                {
                    items.Remove(item);
                }

                CurrentItem = null;
                StatusMessage = "";
            }
            catch (BoxException ex)
            {
                StatusMessage = ex.Message;
            }
            catch (OperationCanceledException ex)
            {
                StatusMessage = ex.Message;
            }
            catch (Exception ex)
            {
                StatusMessage = ex.ToString();
            }
            finally
            {
                Cancelable = false;
                updateUI();
            }
        }

        private async void uploadBtn_Click(object sender, RoutedEventArgs e)
        {
            deleteBtn.IsEnabled = false;
            uploadBtn.IsEnabled = false;
            downloadBtn.IsEnabled = false;
            CurrentItem = null;
            Cancelable = true;
            try {
                IBoxAuthenticator auth = await getAuthAsync();
                IBox box = factory.createBox(auth);
                StatusMessage = CSprop.Resources.uploadingMsg;

                var removeQueue = new List<ListItem>();
                foreach (ListItem item in listView.ItemsSource)
                {
                    canceller.Token.ThrowIfCancellationRequested();
                    if (item.Checked && item.Uploadable)
                    {
                        CurrentItem = item;
                        item.Message = CSprop.Resources.uploadingMsg;
                        // The upload passes BoxOption.Duplicate and the item's date. The result
                        // gives the name actually stored, which may differ from the local file
                        // name.
                        var ret = await box.uploadAsync(item.Path, item.Date, BoxOption.Duplicate);
                        item.Message = CSprop.Resources.uploadedMsg;
                        // On an overwrite, the existing remote row with the stored name is queued
                        // for removal. This runs before the local item is turned into a remote
                        // one, so the search cannot find the item itself.
                        if (ret.Type == BoxResultType.Overwrited)
                        {
                            var old = searchRemoteFile(ret.Name);
                            if (old != null)
                            {
                                removeQueue.Add(old);
                            }
                        }
                        // The uploaded local row becomes the remote row in place: it takes the
                        // stored name and leaves the local side, keeping its Path and Date.
                        item.Name = ret.Name;
                        item.Checked = false;
                        item.Uploadable = false;
                        CurrentItem = null;
                    }
                }
                foreach (ListItem item in removeQueue)
                {
                    items.Remove(item);
                }

                CurrentItem = null;
                StatusMessage = "";
            }
            catch (BoxException ex)
            {
                StatusMessage = ex.Message;
            }
            catch (OperationCanceledException ex)
            {
                StatusMessage = ex.Message;
            }
            catch (Exception ex)
            {
                StatusMessage = ex.ToString();
            }
            finally
            {
                Cancelable = false;
                updateUI();
            }
        }

        private async void downloadBtn_Click (object sender, RoutedEventArgs e)
        {
            deleteBtn.IsEnabled = false;
            uploadBtn.IsEnabled = false;
            downloadBtn.IsEnabled = false;
            CurrentItem = null;
            Cancelable = true;
            try {
                IBoxAuthenticator auth = await getAuthAsync();
                IBox box = factory.createBox(auth);
                // The folder is checked once before the loop, so a missing folder fails the whole
                // download before any item starts.
                string folder = DownloadFolder;
                StatusMessage = CSprop.Resources.downloadingMsg;

                foreach (ListItem item in listView.ItemsSource)
                {
                    canceller.Token.ThrowIfCancellationRequested();
                    if (item.Checked && !item.Uploadable)
                    {
                        CurrentItem = item;
                        item.Message = CSprop.Resources.downloadingMsg;
                        // Every checked remote item goes to the same folder, using its name and
                        // date with BoxOption.Duplicate. Rows stay in the list after download and
                        // are only unchecked.
                        await box.downloadAsync(item.Name, folder, item.Date, BoxOption.Duplicate);
                        item.Message = CSprop.Resources.downloadedMsg;
                        item.Checked = false;
                        CurrentItem = null;
                    }
                }

                CurrentItem = null;
                StatusMessage = "";
            }
            catch (BoxException ex)
            {
                StatusMessage = ex.Message;
            }
            catch (OperationCanceledException ex)
            {
                StatusMessage = ex.Message;
            }
            catch (Exception ex)
            {
                StatusMessage = ex.ToString();
            }
            finally
            {
                Cancelable = false;
                updateUI();
            }
        }

        private void cancelBtn_Click (object sender, RoutedEventArgs e)
        {
            // Only signals the current token; the running loop stops at its next per-item check.
            canceller.Cancel();
        }

        private void qaModeLbl_Drop(object sender, DragEventArgs e)
        {
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            // Dropping a file whose name without extension is "qa-mode" switches the window into
            // QA mode; any other drop does nothing here.
            if (contains_qa_mode_trigger_file(files))
            {
                start_qa_mode();
            }
        }
        private static bool contains_qa_mode_trigger_file(string[] files)
        {
            if (files!=null) {
                foreach (string f in files)
                {
                    if (Path.GetFileNameWithoutExtension(f) == "qa-mode")
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Marks the label and attaches a context menu with two entries: one to change the default
        /// server and one to delete the server-side folder.
        /// </summary>
        private void start_qa_mode()
        {
            qaModeLbl.Content = "QA";

            ContextMenu menu = new ContextMenu();
            {
                MenuItem menuItem = new MenuItem() { Header = "デフォルト接続先変更" };
                menuItem.Click += switchServerMenuItem_Click;
                menu.Items.Add(menuItem);
             }
            {
                menu.Items.Add(new Separator());
            }
            {
                MenuItem menuItem = new MenuItem() { Header = "サーバー側のinoutboxフォルダを削除" };
                menuItem.Click += deleteFolderMenuItem_Click;
                menu.Items.Add(menuItem);
            }
            qaModeLbl.ContextMenu = menu;
        }
        private void deleteFolderMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The default button is No, so pressing Enter does not confirm the irreversible
            // delete.
            var result = MessageBox.Show("サーバー側のinoutboxフォルダと中身を全て削除します。",
                "元に戻せません",
                MessageBoxButton.YesNo,
                MessageBoxImage.Exclamation,
                MessageBoxResult.No);
            if (result == MessageBoxResult.Yes)
            {
                // Called without await; deleteFolderAsync catches its own exceptions and reports
                // them through the status bar.
                deleteFolderAsync();
            }
        }
        private async void deleteFolderAsync()
        {
            // Uses only the activity indicator, not Cancelable, so the buttons stay as they are
            // while the folder is deleted.
            ind.Start();
            try {
                IBoxAuthenticator auth = await getAuthAsync();
                IBox box = factory.createBox(auth);
                StatusMessage = "deleting inoutbox server side folder";
                await box.deleteFolderAsync();
                StatusMessage = "deleted inoutbox server side folder";
            }
            catch (BoxException ex)
            {
                StatusMessage = ex.Message;
            }
            catch (OperationCanceledException ex)
            {
                StatusMessage = ex.Message;
            }
            catch (Exception ex)
            {
                StatusMessage = ex.ToString();
            }
            finally
            {
                ind.Stop();
            }
        }

        private void switchServerMenuItem_Click(object sender, RoutedEventArgs e)
        {
            CSprop.Settings settings = CSprop.Settings.Default;

            var dlg = new DefaultServerDialog();
            dlg.Owner = this;
            dlg.loadFromSettings(settings);
            dlg.ShowDialog();
            if (dlg.DialogResult == true)
            {
                // Unlike the settings dialog, this always saves and always drops both the factory
                // and the login, so the next operation picks and logs in again from the new
                // default server. It does not reload.
                dlg.saveToSettings(settings);
                settings.Save();

                factory = null;
                _auth = null;
            }
        }
        #endregion
    }
}
