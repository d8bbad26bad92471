/*
 * Builds a configuration from a WPF form, shows it as YAML, and saves it so an executable in the
 * bin folder can be launched or the folder packed into a zip. The constructor and the row builders
 * attach MakeupConfig to the input controls. MakeupConfig reads the whole form into the shared
 * yaml field and reserializes it into SerializedYamlTextBox after each change. Scan path, PID and
 * registry rows are spread over parallel stack panels. Their delete and folder buttons find their
 * row by child index, so those panels must stay index-aligned. GenZip_Click and Run_Click both
 * call WriteConfig first and stop if saving fails.
 */
using YamlDotNet;
using YamlDotNet.Serialization;
using System.Dynamic;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System;
using System.Diagnostics;
using Ionic.Zip;
using Ionic.Zlib;
using System.Text;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Collections;

namespace MLoaderNF
{
    public partial class SetupConfig : Page
    {

        // 获取当前运行中进程的句柄
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        // 获取指定模块的句柄
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetModuleHandle(string moduleName);

        // 获取进程函数的地址
        [DllImport("kernel32")]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

        // 判断指定进程是否在 WOW64 模式下运行
        [DllImport("kernel32.dll")]
        private static extern bool IsWow64Process(IntPtr hProcess, out bool wow64Process);


        /// <summary>
        /// Reused by every MakeupConfig call, which pushes each form value into it again before
        /// serializing, so the values it sets reflect the form at the last rebuild.
        /// </summary>
        private MRHConfig yaml = new MRHConfig();
        public SetupConfig()
        {
            
            InitializeComponent();
            // Checked here, not in XAML: their handlers set partners that XAML creates later.
            CheckDeleteFile.IsChecked = true;
            CheckKillProcess.IsChecked = true;
            CheckDeleteReg.IsChecked = true;

            // These handlers are attached only after the initial checks above, so setting those
            // checks does not reach MakeupConfig through them. Only the Check* boxes are wired;
            // toggling an UnCheck* partner flips its Check* box through the pair handlers below,
            // and that change raises MakeupConfig.
            CheckDeleteFile.Checked += new RoutedEventHandler(MakeupConfig);
            CheckDeleteFile.Unchecked += new RoutedEventHandler(MakeupConfig);
            CheckKillProcess.Checked += new RoutedEventHandler(MakeupConfig);
            CheckKillProcess.Unchecked += new RoutedEventHandler(MakeupConfig);

            ScanPidTextBox.TextChanged += new TextChangedEventHandler(MakeupConfig);
            MaxFileSizeTextBox.TextChanged += new TextChangedEventHandler(MakeupConfig);
            MaxProcessMemoryTextBox.TextChanged += new TextChangedEventHandler(MakeupConfig);
            ProcessScanCheckBox.Checked += new RoutedEventHandler(MakeupConfig);
            ProcessScanCheckBox.Unchecked += new RoutedEventHandler(MakeupConfig);
            RegScanCheckBox.Checked += new RoutedEventHandler(MakeupConfig);
            RegScanCheckBox.Unchecked += new RoutedEventHandler(MakeupConfig);
            FileScanCheckBox.Checked += new RoutedEventHandler(MakeupConfig);
            FileScanCheckBox.Unchecked += new RoutedEventHandler(MakeupConfig);
            KernelModeCheckBox.Checked += new RoutedEventHandler(MakeupConfig);
            KernelModeCheckBox.Unchecked += new RoutedEventHandler(MakeupConfig);
            CheckDeleteReg.Checked += new RoutedEventHandler(MakeupConfig);
            CheckDeleteReg.Unchecked += new RoutedEventHandler(MakeupConfig);
            MaxThreads.TextChanged += new TextChangedEventHandler(MakeupConfig);

            // The page resizes the shared main window when it is built; MinWidth equals Width, so
            // the window can grow wider but not narrower than 340.
            System.Windows.Window window = System.Windows.Application.Current.MainWindow;
            window.Width = 340;
            window.Height = 650;
            window.MinWidth = 340;
            
        }

        private void FileScanCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            // Disabling only greys the panels out; MakeupConfig still reads the controls inside
            // them.
            FileScanStackPanel.IsEnabled = false;
            FileDeleteSizeStackPanel.IsEnabled = false;
            FileDeleteStackPanel.IsEnabled = false;
        }

        private void FileScanCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            FileScanStackPanel.IsEnabled = true;
            FileDeleteSizeStackPanel.IsEnabled = true;
            FileDeleteStackPanel.IsEnabled = true;
        }

        //创建新增路径对话按钮的事件
        private void ScanPathAddNewLineButton_Click(object sender, RoutedEventArgs e)
        {
            //创建新的路径输入框
            TextBox textBox = new TextBox();
            // Thickness is a struct, so this is a local copy that takes effect only when assigned
            // back. The same copy is edited further for each control, giving margins (left, top,
            // right, bottom) of (0,2,0,3) for the box, (5,2,0,3) for the folder button and
            // (5,2,10,3) for the delete button.
            Thickness thickness = textBox.Margin;
            thickness.Left = 0;
            thickness.Top = 2;
            thickness.Right = 0;
            thickness.Bottom = 3;
            textBox.Width = 240;
            textBox.Height = 22;
            textBox.Margin = thickness;
            textBox.TextChanged += new TextChangedEventHandler(MakeupConfig);
            //将创建的路径输入框添加到列表中
            ScanPathTextBoxStackPanel.Children.Add(textBox);

            //创建选择文件夹按钮
            Button chooseDirButton = new Button();
            thickness.Left = 5;
            chooseDirButton.Margin = thickness;
            chooseDirButton.Width = 20;
            chooseDirButton.Height = 22;
            chooseDirButton.Content = "...";
            // The folder button finds its text box by its own index in its panel, which works
            // because each row adds exactly one child to each of the three panels.
            chooseDirButton.Click += new RoutedEventHandler(ScanPathChooseDirButton_Click);
            ScanPathChooseDirButtonStackPanel.Children.Add(chooseDirButton);

            //创建删除按钮
            Button DeleteButton = new Button();
            thickness.Right = 10;
            DeleteButton.Margin = thickness;
            DeleteButton.Content = "-";
            DeleteButton.Click += new RoutedEventHandler(ScanPathDeleteButton_Click);
            // Handlers run in the order added, so MakeupConfig runs after the row has been removed
            // and the YAML no longer lists its path.
            DeleteButton.Click += new RoutedEventHandler(MakeupConfig);
            // Delete buttons are appended after the add button, which stands beside the first row,
            // as text boxes and folder buttons are, so the delete handler's index fits all three
            // panels.
            ScanPathNewLineStackPanel.Children.Add(DeleteButton);
        }

        //创建删除路径对话按钮的事件
        private void ScanPathDeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // 获取当前删除按钮的所在位置
            int markIndex = ScanPathNewLineStackPanel.Children.IndexOf((Button)sender);
            // 删除对应位置的路径输入框和选择文件夹按钮
            ScanPathTextBoxStackPanel.Children.RemoveAt(markIndex);
            // markIndex was read before any removal, and the same index is removed from all three
            // panels, so later rows stay aligned: deleting row 2 of 4 moves rows 3 and 4 to index
            // 2 and 3 in every panel.
            ScanPathChooseDirButtonStackPanel.Children.RemoveAt(markIndex);
            // 删除当前的删除按钮自己
            ScanPathNewLineStackPanel.Children.RemoveAt(markIndex);
        }

        //删除PID输入框按钮的事件
        private void ScanPidDeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // 获取当前删除按钮的所在位置
            int markIndex = PidNewLineStackPanel.Children.IndexOf((Button)sender);
            // 删除对应位置的PID输入框
            ProcessScanPidTextBoxStackPanel.Children.RemoveAt(markIndex);
            // 删除当前的删除按钮自己
            PidNewLineStackPanel.Children.RemoveAt(markIndex);
        }

        //选择文件夹按钮的事件
        private void ScanPathChooseDirButton_Click(object sender, RoutedEventArgs e)
        {
            // Uses the Windows Forms folder picker, which WPF does not provide.
            System.Windows.Forms.FolderBrowserDialog folderSelectDialog = new System.Windows.Forms.FolderBrowserDialog();
            // Any result other than Cancel writes the path. For added rows, setting Text raises
            // TextChanged, which MakeupConfig is attached to.
            if (folderSelectDialog.ShowDialog() != System.Windows.Forms.DialogResult.Cancel)
            {
                // 获取当前选择文件夹按钮的所在位置
                int markIndex = ScanPathChooseDirButtonStackPanel.Children.IndexOf((Button)sender);
                // 获取选择文件夹路径
                ((TextBox)ScanPathTextBoxStackPanel.Children[markIndex]).Text = folderSelectDialog.SelectedPath;
            }

        }

        private void ScanPidTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects each typed piece of text that does not parse as an unsigned integer: "7"
            // passes, while "a" or "-" is dropped. Pasted text does not pass through here; the
            // TextChanged handler below deals with it.
            e.Handled = !(ulong.TryParse(e.Text, out _));
        }

        //屏蔽空格键
        private void ScanPidTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Space is blocked at the key level as a separate guard from the text-input check.
            if (e.Key == Key.Space)
            {
                e.Handled = true;
            }
        }

        //禁止粘贴非数字内容
        private void ScanPidTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            TextChange[] change = new TextChange[e.Changes.Count];
            e.Changes.CopyTo(change, 0);
            // Only the first change is inspected.
            int offset = change[0].Offset;
            if (change[0].AddedLength > 0)
            {
                System.Text.RegularExpressions.Regex re = new System.Text.RegularExpressions.Regex("[^0-9]+");
                // The whole text is tested, not just the added part. Pasting "a3" after "12" gives
                // "12a3", which matches, so both added characters are removed, leaving "12" with
                // the caret at 2.
                if (re.IsMatch(textBox.Text))
                {
                    // Setting Text raises TextChanged again; the cleaned text has no non-digit, so
                    // that nested call changes nothing.
                    textBox.Text = textBox.Text.Remove(offset, change[0].AddedLength);
                    textBox.SelectionStart = offset;
                }
            }
        }

        //创建新增PID输入框按钮的事件
        private void PidAddNewLineButton_Click(object sender, RoutedEventArgs e)
        {
            //创建新的PID输入框
            TextBox textBox = new TextBox();
            // PID rows have a text box and a delete button in two parallel panels, aligned by
            // index like the scan path rows.
            Thickness thickness = textBox.Margin;
            thickness.Left = 0;
            thickness.Top = 2;
            thickness.Right = 0;
            thickness.Bottom = 3;
            textBox.Width = 60;
            textBox.Margin = thickness;
            // 禁用输入法
            System.Windows.Input.InputMethod.SetIsInputMethodEnabled(textBox, false);
            // The PID filters are attached before MakeupConfig, so MakeupConfig sees the text
            // after any paste has been cleaned.
            textBox.PreviewTextInput += new TextCompositionEventHandler(ScanPidTextBox_PreviewTextInput);
            textBox.PreviewKeyDown += new KeyEventHandler(ScanPidTextBox_PreviewKeyDown);
            textBox.TextChanged += new TextChangedEventHandler(ScanPidTextBox_TextChanged);
            textBox.TextChanged += new TextChangedEventHandler(MakeupConfig);
            //将创建的PID输入框添加到列表中
            ProcessScanPidTextBoxStackPanel.Children.Add(textBox);

            //创建删除按钮
            Button DeleteButton = new Button();
            thickness.Left = 5;
            thickness.Right = 10;
            DeleteButton.Width = 20;
            DeleteButton.Margin = thickness;
            DeleteButton.Content = "-";
            DeleteButton.Click += new RoutedEventHandler(ScanPidDeleteButton_Click);
            DeleteButton.Click += new RoutedEventHandler(MakeupConfig);
            PidNewLineStackPanel.Children.Add(DeleteButton);
        }

        private void ProcessScanCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            ProcessScanStackPanel.IsEnabled = true;
            ProcessKillStackPanel.IsEnabled = true;
            ProcessSizeStackPanel.IsEnabled = true;
        }

        private void ProcessScanCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            ProcessScanStackPanel.IsEnabled = false;
            ProcessKillStackPanel.IsEnabled = false;
            ProcessSizeStackPanel.IsEnabled = false;
        }

        //创建新增路径对话按钮的事件
        private void RegistryAddNewLineButton_Click(object sender, RoutedEventArgs e)
        {
            //创建新的路径输入框
            TextBox textBox = new TextBox();
            // One handler serves both the HKLM and HKCU add buttons; the sender's Name selects the
            // target panel.
            Thickness thickness = textBox.Margin;
            thickness.Left = 0;
            thickness.Top = 2;
            thickness.Right = 0;
            thickness.Bottom = 3;
            textBox.Width = 230;
            textBox.Margin = thickness;
            textBox.TextChanged += new TextChangedEventHandler(MakeupConfig);
            // 创建删除按钮
            Button DeleteButton = new Button();
            thickness.Left = 5;
            thickness.Right = 10;
            DeleteButton.Width = 20;
            DeleteButton.Margin = thickness;
            DeleteButton.Content = "-";
            // Handlers run in the order added, so MakeupConfig runs after the delete handler has
            // removed the row.
            DeleteButton.Click += new RoutedEventHandler(ScanRegistryDeleteButton_Click);
            DeleteButton.Click += new RoutedEventHandler(MakeupConfig);
            //获取当前动作的配置项 是 HKLM 还是 HKCU
            if (((Button)sender).Name.Equals("RegistryHKLMAddNewLineButton"))
            {
                //添加新的路径条目
                HKLM_PathTextBoxStackPanel.Children.Add(textBox);
                // HKLM delete buttons go just before the HKLM add button, in the order of their
                // rows. Every HKLM button then stays before the HKLM add button, which the delete
                // handler relies on.
                RegistryNewLineStackPanel.Children.Insert(RegistryNewLineStackPanel.Children.IndexOf((Button)sender), DeleteButton);
            }
            else
            {
                //添加新的路径条目
                HKCU_PathTextBoxStackPanel.Children.Add(textBox);
                // The HKCU delete button is inserted just before the HKCU add button, so it lands
                // after the HKLM add button and any earlier HKCU delete buttons.
                int index = RegistryNewLineStackPanel.Children.IndexOf((Button)sender);
                RegistryNewLineStackPanel.Children.Insert(index, DeleteButton);
            }
            
        }

        //创建删除路径对话按钮的事件
        private void ScanRegistryDeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // 通过获取到的 事件发送端 获取当前位置
            int index = RegistryNewLineStackPanel.Children.IndexOf((Button)sender);
            // Counts children up to the HKLM add button. Its final value is that button's index,
            // measured before the sender is removed.
            int HKLMAddButtonIndex = 0;
            // The loop casts each child it visits to Button, so every child up to the HKLM add
            // button must be a Button.
            foreach (Button item in RegistryNewLineStackPanel.Children)
            {
                if (item.Name.Equals("RegistryHKLMAddNewLineButton")) {
                    //移除新建的对应按钮
                    RegistryNewLineStackPanel.Children.Remove((Button)sender);
                   // Every child before the HKLM add button belongs to HKLM. The HKLM panel holds
                   // its label and first box ahead of the added rows, one more than the header
                   // before the delete buttons, so index + 1 is the row's text box.
                   if (index < HKLMAddButtonIndex)
                    {
                        // Example: the header is at 0 and two HKLM delete buttons are at 1 and 2.
                        // Deleting the one at 1 removes HKLM box 2, the first added row after the
                        // label and first box.
                        HKLM_PathTextBoxStackPanel.Children.RemoveAt(index + 1);
                    }
                    else
                    {
                        // HKCU delete buttons start two past the HKLM add button, which sits at
                        // HKLMAddButtonIndex, after the HKCU header. The HKCU panel holds its label
                        // and first box ahead of the added rows, so the offset alone turns a
                        // button index into an HKCU panel index.
                        HKCU_PathTextBoxStackPanel.Children.RemoveAt(index - HKLMAddButtonIndex);
                    }
                    // The sender was removed from the collection being enumerated, so the loop
                    // must stop here before the enumerator moves on.
                    break;
                }
                HKLMAddButtonIndex++;
            }
        }


        private void RegScanCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            RegistryScanStackPanel.IsEnabled = true;
            RegDeleteStackPanel.IsEnabled = true;
        }

        private void RegScanCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            RegistryScanStackPanel.IsEnabled = false;
            RegDeleteStackPanel.IsEnabled = false;
        }

        /// <summary>
        /// Rebuilds the whole configuration from the form on every call, ignoring sender and e, so
        /// WriteConfig can call it with placeholder arguments.
        /// </summary>
        public void MakeupConfig(object sender, RoutedEventArgs e)
        {
            ulong resultDataUL;
            ArrayList ScanPathArray = new ArrayList();
            ArrayList SpecPidArray = new ArrayList();
            ArrayList HKLMArray = new ArrayList();
            ArrayList HKCUArray = new ArrayList();
            // IsChecked is a nullable bool; the cast requires each check box to hold true or
            // false, not the indeterminate state.
            yaml.SetDeleteRegFlag((bool)CheckDeleteReg.IsChecked);
            yaml.SetDeleteFileFlag((bool)CheckDeleteFile.IsChecked);
            yaml.SetTerminateProc((bool)CheckKillProcess.IsChecked);

            yaml.SetScanFile((bool)FileScanCheckBox.IsChecked);
            yaml.SetScanReg((bool)RegScanCheckBox.IsChecked);
            yaml.SetScanProcess((bool)ProcessScanCheckBox.IsChecked);
            yaml.SetKernelModeFlag((bool)KernelModeCheckBox.IsChecked);
            // A failed parse leaves 0: an empty box or any non-number sets the value to 0.
            ulong.TryParse(MaxProcessMemoryTextBox.Text, out resultDataUL);
            yaml.SetMaxProcSize(resultDataUL);
            ulong.TryParse(MaxFileSizeTextBox.Text, out resultDataUL);
            yaml.SetMaxFileSize(resultDataUL);
            ulong.TryParse(MaxThreads.Text, out resultDataUL);
            yaml.SetThreads(resultDataUL);
            // Every child of this panel is cast to TextBox, so the panel must hold only text
            // boxes.
            foreach (TextBox item in ScanPathTextBoxStackPanel.Children)
            {
                // Only exactly empty boxes are skipped; a box holding only spaces is still listed.
                if (!item.Text.Equals(""))
                {
                    ScanPathArray.Add(item.Text);
                }
            }
            yaml.SetScanPaths(ScanPathArray);
            foreach (TextBox item in ProcessScanPidTextBoxStackPanel.Children)
            {
                if (!item.Text.Equals("")) {
                    // A value past the ulong range, such as 99999999999999999999, fails to parse
                    // and is added as 0.
                    ulong.TryParse(item.Text, out resultDataUL);
                    SpecPidArray.Add(resultDataUL);
                }
            }
            yaml.SetSpecPids(SpecPidArray);
            // Start at 1 because child 0 is the label, not a TextBox, so casting it would throw.
            for (int i = 1; i < HKCU_PathTextBoxStackPanel.Children.Count; i++)
            {
                if (!((TextBox)HKCU_PathTextBoxStackPanel.Children[i]).Text.Equals(""))
                {
                    HKCUArray.Add(((TextBox)HKCU_PathTextBoxStackPanel.Children[i]).Text);
                }
                
            }
            yaml.SetHKCU(HKCUArray);
            // Same layout as HKCU: child 0 is the label.
            for (int i = 1; i < HKLM_PathTextBoxStackPanel.Children.Count; i++)
            {
                if (!((TextBox)HKLM_PathTextBoxStackPanel.Children[i]).Text.Equals(""))
                {
                    HKLMArray.Add(((TextBox)HKLM_PathTextBoxStackPanel.Children[i]).Text);
                }
            }
            yaml.SetHKLM(HKLMArray);
            
            // A default serializer, built anew on each call, writes the config object's properties
            // as YAML.
            var serializer = new SerializerBuilder().Build();
            var yaml_text = serializer.Serialize(yaml);
            SerializedYamlTextBox.Text = yaml_text;
        }

        /// <summary>
        /// Each option has a Check/UnCheck pair kept opposite. Setting a box to the value it
        /// already holds raises no event, so the pair handlers stop after one round instead of
        /// looping.
        /// </summary>
        private void CheckDeleteFile_Checked(object sender, RoutedEventArgs e)
        {
            UnCheckDeleteFile.IsChecked = false;
        }

        private void CheckDeleteFile_Unchecked(object sender, RoutedEventArgs e)
        {
            UnCheckDeleteFile.IsChecked = true;
        }

        /// <summary>
        /// Clearing CheckDeleteFile here raises its Unchecked event, which reaches MakeupConfig
        /// through the constructor's subscription.
        /// </summary>
        private void UnCheckDeleteFile_Checked(object sender, RoutedEventArgs e)
        {
            CheckDeleteFile.IsChecked = false;
        }

        private void UnCheckDeleteFile_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckDeleteFile.IsChecked = true;
        }

        private void CheckKillProcess_Checked(object sender, RoutedEventArgs e)
        {
            UnCheckKillProcess.IsChecked = false;
        }

        private void CheckKillProcess_Unchecked(object sender, RoutedEventArgs e)
        {
            UnCheckKillProcess.IsChecked = true;
        }

        private void UnCheckKillProcess_Checked(object sender, RoutedEventArgs e)
        {
            CheckKillProcess.IsChecked = false;
        }

        private void UnCheckKillProcess_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckKillProcess.IsChecked = true;
        }

        private void CheckDeleteReg_Checked(object sender, RoutedEventArgs e)
        {
            UnCheckDeleteReg.IsChecked = false;
        }

        private void UnCheckDeleteReg_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckDeleteReg.IsChecked = true;
        }

        private void CheckDeleteReg_Unchecked(object sender, RoutedEventArgs e)
        {
            UnCheckDeleteReg.IsChecked = true;
        }

        private void UnCheckDeleteReg_Checked(object sender, RoutedEventArgs e)
        {
            CheckDeleteReg.IsChecked = false;
        }

        private void KernelModeFlag_Checked(object sender, RoutedEventArgs e)
        {
            // 弹出提示
            KernelModeCheckBox.IsChecked = true;
            // Modal, so the check-box change finishes only after the warning is dismissed.
            System.Windows.Forms.MessageBox.Show("启用内核模式虽然可增强查杀能力，但可能会导致系统崩溃等问题。请在告知用户风险后开启。");
        }

        private void KernelModeFlag_Unchecked(object sender, RoutedEventArgs e)
        {
            KernelModeCheckBox.IsChecked = false;
        }

        private bool WriteConfig()
        {
            // Both the path and the launched executable are resolved against the application base
            // folder's bin subfolder.
            string path = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + @"bin/" + @"config.yml";
            // Rebuilds the YAML first, so the file matches the current form even if no change
            // event ran. Any text already in the preview box is replaced.
            MakeupConfig(new object(), new RoutedEventArgs());
            // 从config创建yml配置文件
            try
            {
                // Overwrites any existing config.yml.
                File.WriteAllText(path, SerializedYamlTextBox.Text);
            }
            catch (Exception ex)
            {
                // After showing the error, false tells the callers not to go on with an old config.
                System.Windows.Forms.MessageBox.Show("写入配置失败: " + ex.Message);
                return false;
            }
            return true;
        }

        //返回上一页
        private void Prev_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.GoBack();
        }

        //生成可执行压缩包
        private void GenZip_Click(object sender, RoutedEventArgs e)
        {
            // Stops before packaging when the config could not be saved; WriteConfig has already
            // shown the error.
            if (!WriteConfig())
            {
                return;
            }
            //复制license到自身生成压缩包
            File.Delete("bin/license.dat");
            // File.Copy without overwrite throws if the target exists, so the old copy is deleted
            // first; File.Delete does nothing when the file is missing. These are relative paths,
            // resolved against the current directory rather than ApplicationBase.
            File.Copy("license.dat", "bin/license.dat");
            
            // The encoding is used for entry names in the archive.
            using (ZipFile writeZip = new ZipFile(Encoding.GetEncoding("gb2312")))
            {
                try
                {
                    writeZip.AddDirectory(AppDomain.CurrentDomain.SetupInformation.ApplicationBase + @"bin");
                    // The name carries a timestamp to the second, so archives generated at
                    // different times do not share a name.
                    writeZip.Save(AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "MRH_" + DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + ".zip");
                    // Opens the application folder, where the archive was saved, through the
                    // shell.
                    Process.Start(AppDomain.CurrentDomain.SetupInformation.ApplicationBase);
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show("生成失败: " + ex.Message);
                    return;
                }
            }
        }

        // 判断操作系统是 32 位还是 64 位
        public static bool Is64BitOperatingSystem()
        {
            // 判断是否在 64 位进程中运行
            if (IntPtr.Size == 8)
            {
                // An 8-byte pointer means a 64-bit process, which can only run on a 64-bit system.
                return true;
            }

            // 获取 kernel32.dll 模块的句柄
            IntPtr moduleHandle = GetModuleHandle("kernel32");

            // 如果模块句柄不为 NULL，则获取 IsWow64Process 函数的地址
            if (moduleHandle != IntPtr.Zero)
            {
                // The export is looked up before calling it, because calling an extern entry point
                // that kernel32 lacks throws instead of returning false.
                IntPtr procAddress = GetProcAddress(moduleHandle, "IsWow64Process");

                // 如果 IsWow64Process 函数存在，则判断当前进程是否在 WOW64 模式下运行
                if (procAddress != IntPtr.Zero)
                {
                    bool isWow64;
                    // A 32-bit process under WOW64 means the system is 64-bit. GetCurrentProcess
                    // returns a pseudo-handle that needs no closing.
                    if (IsWow64Process(GetCurrentProcess(), out isWow64) && isWow64)
                    {
                        return true;
                    }
                }
            }

            // 在 32 位模式下运行
            return false;
        }

        //生成配置文件并运行
        private void Run_Click(object sender, RoutedEventArgs e)
        {
            if (!WriteConfig())
            {
                return;
            }
            // 判断操作系统架构执行不同程序
            string FileName = "";
            // The bitness check picks which of the two executables in bin is started.
            if (Is64BitOperatingSystem())
            {
                FileName = "MRK64.exe";
            }
            else
            {
                FileName = "MRK32.exe";
            }
                
            try
            {
                // Unlike GenZip_Click, the license copy is inside the try, so a missing
                // license.dat is reported in the failure message.
                File.Delete("bin/license.dat");
                File.Copy("license.dat", "bin/license.dat");
                // Started by absolute path under ApplicationBase, so the launch does not depend on
                // the current directory.
                Process.Start(AppDomain.CurrentDomain.SetupInformation.ApplicationBase + @"bin/" + FileName);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("启动MRK失败: " + ex.Message);
                return;
            }
        }
    }
}
