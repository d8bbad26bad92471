/*
 * Drives an update page that shows short local and remote hashes for three components, checks them
 * against a remote store on worker threads, and installs components that are outdated, or all of
 * them on demand. The page keeps one Updater whose status field carries the result of its latest
 * call. Worker threads read that status after each call, then post updateStatus or a success
 * action through the dispatcher, because WPF controls may only be changed on the UI thread.
 * UpdateButton's text selects its role: while it reads CheckUpdate a click runs a check and fills
 * HasUpdate, and while it reads Update a click installs the components listed there. Moving to the
 * next page requires bin/MRH32.exe under the install folder.
 */
using System;
using System.Collections;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using FontAwesome.WPF;

namespace MLoaderNF
{
    public partial class UpdatePage : Page
    {
        /// <summary>
        /// One updater is shared by the constructor, both buttons and the label methods. Its own
        /// constructor reads the local hashes and deletes leftover .old files.
        /// </summary>
        Updater MUpdater = new Updater();
        /// <summary>
        /// Component names in check order and forced-install order; each is also the folder name
        /// under the remote store.
        /// </summary>
        string[] Components = { "mrh", "rules", "loader35" };
        /// <summary>
        /// Names of the components the last check found outdated. The check worker fills it, and
        /// the update worker removes each name once its install succeeds; 3 is only the starting
        /// capacity.
        /// </summary>
        ArrayList HasUpdate = new ArrayList(3);
        public UpdatePage()
        {
            InitializeComponent();

            //https://github.com/octokit/octokit.net/issues/2348
            Loaded += OnLoaded;
            // The button stays disabled unless TLS 1.2 can be selected for later web requests. If
            // setting the protocol throws, the page shows the TLSError text with a non-spinning
            // warning icon instead.
            UpdateButton.IsEnabled = false;
            try
            {
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                UpdateButton.IsEnabled = true;
            }
            catch (Exception ) {
            }

            if (!UpdateButton.IsEnabled) {
                StatusLabel.Content = Application.Current.Resources.MergedDictionaries[0]["TLSError"];
                StatusIcon.Icon = FontAwesomeIcon.Warning;
                StatusIcon.Spin = false;
                StatusIcon.Visibility = Visibility.Visible;
            }
            
            // Local labels are filled at once from the hash files, while remote hashes are fetched
            // on a pool thread. That worker only stores the hashes and status; the labels show
            // them when updateStatus next calls UpdateLatestLabels.
            UpdateLocalLabels();
            ThreadPool.QueueUserWorkItem(
                o =>
                {
                    MUpdater.LatestBinHash = MUpdater.GetLatestHashByComponentName("mrh");
                    MUpdater.LatestLoaderHash = MUpdater.GetLatestHashByComponentName("loader35");
                    MUpdater.LatestRuleHash = MUpdater.GetLatestHashByComponentName("rules");
                });
        }

        /// <summary>
        /// Each time the page loads, the main window's size and minimum size are set to 400 by 300.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            var mw = Application.Current.MainWindow;
            mw.MinWidth = 400;
            mw.MinHeight = 300;
            mw.Width = 400;
            mw.Height = 300;
        }

        /// <summary>
        /// Runs on the UI thread after a check or a failed install. Network and empty-remote errors
        /// take priority over HasUpdate. Otherwise a non-empty list switches the button text to
        /// Update, which changes what the next click does, and an empty list shows UpToDate. The
        /// buttons and NextPage are re-enabled in every case.
        /// </summary>
        private void updateStatus()
        {
            UpdateLatestLabels();
            if (MUpdater.status == Error.Status.ERROR_NET_FAILURE)
            {
                StatusIcon.Icon = FontAwesomeIcon.Warning;
                StatusIcon.Visibility = Visibility.Visible;
                StatusIcon.Spin = false;
                StatusLabel.Content = Application.Current.Resources.MergedDictionaries[0]["NetError"];
            }
            else if (MUpdater.status == Error.Status.ERROR_EMPTY_REMOTE_HASH)
            {
                StatusIcon.Icon = FontAwesomeIcon.Warning;
                StatusIcon.Visibility = Visibility.Visible;
                StatusIcon.Spin = false;
                StatusLabel.Content = Application.Current.Resources.MergedDictionaries[0]["ServerError"];
            }
            else if (HasUpdate.Count != 0)
            {
                StatusLabel.Content = Application.Current.Resources.MergedDictionaries[0]["NeedsUpdate"];
                UpdateButton.Content = Application.Current.Resources.MergedDictionaries[0]["Update"];
                StatusIcon.Icon = FontAwesomeIcon.ExclamationCircle;
                StatusIcon.Visibility = Visibility.Visible;
                StatusIcon.Spin = false;
            }
            else if (HasUpdate.Count == 0)
            {
                StatusIcon.Icon = FontAwesomeIcon.CheckCircle;
                StatusIcon.Visibility = Visibility.Visible;
                StatusIcon.Spin = false;
                StatusLabel.Content = Application.Current.Resources.MergedDictionaries[0]["UpToDate"];
            }

            UpdateButton.IsEnabled = true;
            ForceUpdateButton.IsEnabled = true;
            NextPage.IsEnabled = true;
        }

        /// <summary>
        /// The two blocks test the button text separately. The check block leaves the text
        /// unchanged, and updateStatus changes it only later on the dispatcher, so at most one
        /// block runs per click.
        /// </summary>
        private void UpdateButtonOnClick(object sender, RoutedEventArgs e)
        {
            if (UpdateButton.Content.ToString()
                .Equals(Application.Current.Resources.MergedDictionaries[0]["CheckUpdate"]))
            {
                MUpdater.GetLocalHash();
                StatusLabel.Content = Application.Current.Resources.MergedDictionaries[0]["CheckingUpdate"];
                StatusIcon.Icon = FontAwesomeIcon.Refresh;
                StatusIcon.Spin = true;
                UpdateButton.IsEnabled = false;
                NextPage.IsEnabled = false;
                // The checkbox value is stored on the updater here, and the Update block does not
                // read it again, so the later install uses the choice made at check time.
                MUpdater.bLoadWebshellRule = LoadWebshellRuleCheckBox.IsChecked ?? false;
                ThreadPool.QueueUserWorkItem(
                    o =>
                    {
                        // The loop stops at the first component whose check ends in neither
                        // NEED_UPDATE nor LATEST, leaving that error in status for updateStatus.
                        // For example, if rules hits a network failure, mrh may already be in
                        // HasUpdate, loader35 is never checked, and the page shows NetError.
                        HasUpdate.Clear();
                        foreach (var component in Components)
                        {
                            MUpdater.CheckUpdate(component);
                            if (MUpdater.status == Error.Status.ERROR_NEED_UPDATE)
                            {
                                HasUpdate.Add(component);
                            } else if (MUpdater.status == Error.Status.ERROR_LATEST) {
                                
                            }
                            else
                            {
                                break;
                            }
                        }
                        // The three refreshes are posted to the same dispatcher in this order, so
                        // updateStatus runs after the labels show the hashes CheckUpdate just
                        // stored.
                        LocalBinHashLabel.Dispatcher.BeginInvoke(UpdateLocalLabels);
                        LatestBinHashLabel.Dispatcher.BeginInvoke(UpdateLatestLabels);
                        StatusLabel.Dispatcher.BeginInvoke(updateStatus);
                    }
                );
            }

            if (UpdateButton.Content.ToString()
                .Equals(Application.Current.Resources.MergedDictionaries[0]["Update"]))
            {
                StatusIcon.Icon = FontAwesomeIcon.Refresh;
                StatusIcon.Spin = true;
                StatusIcon.Visibility = Visibility.Visible;
                NextPage.IsEnabled = false;
                UpdateButton.IsEnabled = false;
                ThreadPool.QueueUserWorkItem(
                    o =>
                    {
                        Action updateSuccess = () =>
                        {
                            UpdateButton.Content = Application.Current.Resources.MergedDictionaries[0]["CheckUpdate"];
                            StatusLabel.Content = Application.Current.Resources.MergedDictionaries[0]["UpdateSuccess"];
                            StatusIcon.Icon = FontAwesomeIcon.CheckCircle;
                            StatusIcon.Spin = false;
                            NextPage.IsEnabled = true;
                            UpdateLocalLabels();
                            UpdateButton.IsEnabled = true;
                        };
                        // The loop runs over a copy, so removing each installed name from
                        // HasUpdate does not disturb the enumeration. After a failure, the names
                        // not yet installed stay listed for another try.
                        foreach (var component in new ArrayList(HasUpdate))
                        {
                            // HasUpdate follows Components order, so loader35 comes last.
                            // Installing it restarts the program and exits, so neither outcome
                            // action below is reached in that case.
                            MUpdater.UpdateComponent(component.ToString());
                            if (MUpdater.status != Error.Status.ERROR_SUCCESS)
                            {
                                break;
                            }
                            HasUpdate.Remove(component);
                        }

                        if (MUpdater.status == Error.Status.ERROR_SUCCESS)
                        {
                            StatusIcon.Dispatcher.BeginInvoke(updateSuccess);
                        }
                        else
                        {
                            StatusIcon.Dispatcher.BeginInvoke(updateStatus);
                        }
                    }
                );
            }
        }

        /// <summary>
        /// Installs every component whatever the hashes say: bForceUpdate makes UpdateComponent
        /// download even when its check reports LATEST. HasUpdate is left as it was.
        /// </summary>
        private void ForceUpdateButtonOnClick(object sender, RoutedEventArgs e)
        {
            StatusLabel.Content = Application.Current.Resources.MergedDictionaries[0]["CheckingUpdate"];
            StatusIcon.Icon = FontAwesomeIcon.Refresh;
            StatusIcon.Spin = true;
            UpdateButton.IsEnabled = false;
            ForceUpdateButton.IsEnabled = false;
            NextPage.IsEnabled = false;
            MUpdater.bLoadWebshellRule = LoadWebshellRuleCheckBox.IsChecked ?? false;
            MUpdater.bForceUpdate = true;
            ThreadPool.QueueUserWorkItem(
                o =>
                {
                    Action updateSuccess = () =>
                    {
                        UpdateButton.Content = Application.Current.Resources.MergedDictionaries[0]["CheckUpdate"];
                        StatusLabel.Content = Application.Current.Resources.MergedDictionaries[0]["UpdateSuccess"];
                        StatusIcon.Icon = FontAwesomeIcon.CheckCircle;
                        StatusIcon.Spin = false;
                        NextPage.IsEnabled = true;
                        ForceUpdateButton.IsEnabled = true;
                        UpdateLocalLabels();
                        UpdateButton.IsEnabled = true;
                    };
                    // Stops at the first component that does not end in SUCCESS. The order is mrh,
                    // rules, loader35, so the restarting loader install runs last.
                    foreach (var component in Components)
                    {
                        MUpdater.UpdateComponent(component);
                        if (MUpdater.status != Error.Status.ERROR_SUCCESS)
                        {
                            break;
                        }
                    }

                    if (MUpdater.status == Error.Status.ERROR_SUCCESS)
                    {
                        StatusIcon.Dispatcher.BeginInvoke(updateSuccess);
                    }
                    else
                    {
                        StatusIcon.Dispatcher.BeginInvoke(updateStatus);
                    }

                    // Reset only after the outcome has been posted, so every UpdateComponent call
                    // in the loop sees the flag set.
                    MUpdater.bForceUpdate = false;
                }
            );
        }

        /// <summary>
        /// Re-reads the three hash files and shows the first 8 characters of each, for example only
        /// the start of a 64-character hash. An empty hash shows the matching Missing text. A
        /// non-empty hash shorter than 8 characters makes Substring throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public void UpdateLocalLabels()
        {
            MUpdater.GetLocalHash();
            if (MUpdater.LocalBinHash.Length == 0)
            {
                LocalBinHashLabel.Content = Application.Current.Resources.MergedDictionaries[0]["MRHHashMissing"];
            }
            else
            {
                LocalBinHashLabel.Content = Application.Current.Resources.MergedDictionaries[0]["LocalMRHHash"]?.ToString() + MUpdater.LocalBinHash.Substring(0, 8);
            }

            if (MUpdater.LocalRuleHash.Length == 0)
            {
                LocalRuleHashLabel.Content = Application.Current.Resources.MergedDictionaries[0]["RulesHashMissing"];
            }
            else
            {
                LocalRuleHashLabel.Content = Application.Current.Resources.MergedDictionaries[0]["LocalRuleHash"]?.ToString() + MUpdater.LocalRuleHash.Substring(0, 8);
            }

            if (MUpdater.LocalLoaderHash.Length == 0)
            {
                LocalLoaderHashLabel.Content = Application.Current.Resources.MergedDictionaries[0]["LoaderHashMissing"];
            }
            else
            {
                LocalLoaderHashLabel.Content = Application.Current.Resources.MergedDictionaries[0]["LocalLoaderHash"]?.ToString() + MUpdater.LocalLoaderHash.Substring(0, 8);
            }
        }

        /// <summary>
        /// Same pattern for the remote hashes, which are only read here and are set by the
        /// constructor worker or by CheckUpdate. Empty means the fetch threw or returned no text.
        /// </summary>
        public void UpdateLatestLabels()
        {
            if (MUpdater.LatestBinHash.Length == 0)
            {
                LatestBinHashLabel.Content = Application.Current.Resources.MergedDictionaries[0]["RemoteMissing"];
            }
            else
            {
                LatestBinHashLabel.Content = Application.Current.Resources.MergedDictionaries[0]["Latest"]?.ToString() + MUpdater.LatestBinHash.Substring(0, 8);
            }

            if (MUpdater.LatestRuleHash.Length == 0)
            {
                LatestRuleHashLabel.Content = Application.Current.Resources.MergedDictionaries[0]["RemoteMissing"];
            }
            else
            {
                LatestRuleHashLabel.Content = Application.Current.Resources.MergedDictionaries[0]["Latest"]?.ToString() + MUpdater.LatestRuleHash.Substring(0, 8);
            }

            if (MUpdater.LatestLoaderHash.Length == 0)
            {
                LatestLoaderHashLabel.Content = Application.Current.Resources.MergedDictionaries[0]["RemoteMissing"];
            }
            else
            {
                LatestLoaderHashLabel.Content = Application.Current.Resources.MergedDictionaries[0]["Latest"]?.ToString() + MUpdater.LatestLoaderHash.Substring(0, 8);
            }
        }

        /// <summary>
        /// While bin/MRH32.exe is absent from the install folder, a message box is shown and the
        /// page stays. Otherwise it moves to the forward journal entry if there is one, or else to
        /// SetupConfig.xaml.
        /// </summary>
        private void NextPageOnClick(object sender, RoutedEventArgs e)
        {
            if (!System.IO.File.Exists(MUpdater.ImagePath + "bin/MRH32.exe"))
            {
                MessageBox.Show("未找到主程序, 请先更新.");
                return;
            }
            if (NavigationService.CanGoForward)
            {
                NavigationService.GoForward();
            }
            else
            {
                NavigationService.Navigate(new Uri("SetupConfig.xaml", UriKind.Relative));
            }
        }

        /// <summary>
        /// Only shows a warning each time the box is checked. The updater flag is copied when a
        /// check or a forced update starts.
        /// </summary>
        private void LoadWebshellRuleCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("下载webshell规则有可能导致报毒, 请允许或恢复规则文件webshell.yara", "注意");
        }
    }
}
