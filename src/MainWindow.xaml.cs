using System;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using YamlDotNet.RepresentationModel;

namespace obsidian_panel_launcher
{

    public partial class MainWindow : Window
    {
        private string obsidianPath;
        public Process process;
        /// <summary>
        /// Holds the current run's stdout; written by _on_data_recv and read, then cleared, by
        /// WaitForProcess, both off the UI thread.
        /// </summary>
        private string output_buffer;
        private Thread workThread;
        private string config_file;
        private string data_dir;
        private string rootPath;

        //The delegate for text output
        public delegate void UpdateTextCallback(string message);

        public MainWindow()
        {
            // Every path below is built from this folder, so the tool, config and upgrade script
            // must sit in a bin subfolder beside the launcher.
            rootPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            InitializeComponent();
            obsidianPath = rootPath + @"\bin\obsidian.exe";
            output_buffer = "";
            config_file = rootPath + @"\bin\config.yml";
            // A bad config only shows a dialog and leaves data_dir unset; the status query below
            // still runs.
            parseConfig(config_file);
            //status
            Execute(obsidianPath, "-t os_service --command=status", false);
            // Shows the reading state with every button disabled until the reply is handled.
            SetStatus(0);
        }

        /// <summary>
        /// Expects the first YAML document's root mapping to hold a global mapping with a scalar
        /// data_dir. The $HOME_DIR$ placeholder becomes the launcher folder and slashes become
        /// backslashes, so "$HOME_DIR$/data/panel" with rootPath C:\app gives C:\app\data\panel. A
        /// missing file or key, or a node of the wrong type, throws and ends in the dialog.
        /// </summary>
        private void parseConfig(string file_name)
        {
            try
            {
                var fileContents = File.ReadAllText(file_name);
                var sr = new StringReader(fileContents);
                var yaml_stream = new YamlStream();
                yaml_stream.Load(sr);
                var mapping = (YamlMappingNode)yaml_stream.Documents[0].RootNode;
                var global_dict = (YamlMappingNode)mapping.Children[new YamlScalarNode("global")];
                data_dir = (string)global_dict.Children[new YamlScalarNode("data_dir")];
                data_dir = data_dir.Replace("$HOME_DIR$", rootPath).Replace("/", @"\");
            }
            catch (Exception err)
            {
                ShowDialog(err.ToString());
            }
        }

        /// <summary>
        /// Only prepares the process and hands it to a new worker thread; the process is started
        /// there, so a missing exe fails in WaitForProcess, not in this catch.
        /// </summary>
        private void Execute(string exe, string arguments, bool elevate_priv)
        {
            try
            {
                process = new Process();
                var startInfo = new ProcessStartInfo()
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    FileName = exe,
                    Arguments = arguments,
                    Verb = "runas",
                };
                // Support streaming line by line
                process.OutputDataReceived +=
                    new DataReceivedEventHandler(_on_data_recv);
                process.StartInfo = startInfo;
                workThread = new Thread(new ThreadStart(WaitForProcess));
                workThread.Start();

            }
            catch (Exception err)
            {
                ShowDialog(err.ToString());
            }
        }

        private void ExecuteCMD(string cmd, string arguments, string cwd)
        {
            try
            {
                var startInfo = new ProcessStartInfo()
                {

                    WorkingDirectory = cwd,
                    FileName = "cmd",
                    Arguments = @"/c """ + cmd + @""" " + arguments + '"',
                    Verb = "runas"
                };
                Process.Start(startInfo);
            }
            catch (Exception err)
            {
                ShowDialog(err.ToString());
            }
        }

        /// <summary>
        /// Lines are appended with no separator, so a reply split over two lines reaches the parser
        /// glued together; the null Data of the end-of-stream event adds nothing.
        /// </summary>
        private void _on_data_recv(object sender, DataReceivedEventArgs e)
        {
            // Add the text to the collected output.
            output_buffer += e.Data;
        }

        /// <summary>
        /// Runs on workThread. BeginOutputReadLine must follow Start, and the buffer is read only
        /// after WaitForExit so the received lines are in it. The buffer is cleared before parsing,
        /// so the next run starts empty even if parsing throws.
        /// </summary>
        private void WaitForProcess()
        {
            try
            {
                process.Start();
                process.BeginOutputReadLine();
                process.WaitForExit();
                process.Dispose();
                string result = output_buffer.Trim();
                output_buffer = "";
                // The tool's output is expected as "<action> <message>", for example "status
                // running" splits into action "status" and message "running". A tool that fails to
                // start, or output with fewer than two space-separated tokens, throws here, so the
                // dialog is shown and then the status read failure, with Refresh enabled.
                string[] tokens = result.Split(' ');
                string action = tokens[0];
                string msg = tokens[1];
                // HandleResult maps "status", "start" and "stop". Any other action is shown as a
                // status read failure.
                HandleResult(action, msg);
            }
            catch (Exception err)
            {
                ShowDialog(err.ToString());
                // State 5 enables only Refresh, so the user can retry the query but cannot start
                // or stop.
                SetStatus(5);
            }

        }

        /// <summary>
        /// Shows the text with Yes and No buttons and ignores which one is pressed; it is also
        /// called from the worker thread.
        /// </summary>
        public void ShowDialog(string text)
        {
            MessageBox.Show(text, "提示", MessageBoxButton.YesNo, MessageBoxImage.Question);
        }

        /// <summary>
        /// For status, running gives 4, while stopped and not_installed both give 1, so Start is
        /// offered in both cases. For start and stop, "0" counts as success (4 or 1) and any other
        /// text as failure (6 or 7), which re-enables the button that failed so it can be retried.
        /// </summary>
        public void HandleResult(string command, string data)
        {
            if (command == "status")
            {
                if (data == "running")
                {
                    SetStatus(4);
                }
                else if (data == "stopped")
                {
                    SetStatus(1);
                }
                else if (data == "not_installed")
                {
                    SetStatus(1);
                }
                else
                {
                    SetStatus(5);
                }
            }
            else if (command == "start")
            {
                if (data == "0")
                {
                    SetStatus(4);
                }
                else
                {
                    SetStatus(6);
                }
            }
            else if (command == "stop")
            {
                if (data == "0")
                {
                    SetStatus(1);
                }
                else
                {
                    SetStatus(7);
                }
            }
            else
            {
                SetStatus(5);
            }

        }


        /// <summary>
        /// The four arrays are parallel and indexed by state: 0 reading, 1 not started, 2 starting,
        /// 3 stopping, 4 started, 5 status read failed, 6 start failed, 7 stop failed. For state 4,
        /// the label reads started, Start is off, and Stop and Refresh are on. Each update goes
        /// through BeginInvoke, so callers on the worker thread are allowed and the changes run
        /// later on the UI thread. Numbers outside 0 to 7 change nothing.
        /// </summary>
        public void SetStatus(int status)
        {
            //no operation
            bool[] start_enable_arr = new bool[] { false, true, false, false, false, false, true, false };
            bool[] stop_enable_arr = new bool[] { false, false, false, false, true, false, false, true };
            bool[] refresh_arr = new bool[] { false, true, false, false, true, true, true, true };
            string[] status_string_arr = new string[] { "读取状态中...", "未启动", "启动中...", "停止中...", "已启动", "读取状态失败", "启动面板失败", "停止面板失败" };
            if (status >= 0 && status < 8)
            {
                //status
                StatusLabel.Dispatcher.BeginInvoke(new Action(() => StatusLabel.Content = status_string_arr[status]));
                //start
                PanelStart.Dispatcher.BeginInvoke(new Action(() => PanelStart.IsEnabled = start_enable_arr[status]));
                //stop
                PanelStop.Dispatcher.BeginInvoke(new Action(() => PanelStop.IsEnabled = stop_enable_arr[status]));
                //refresh
                StatusRefresh.Dispatcher.BeginInvoke(new Action(() => StatusRefresh.IsEnabled = refresh_arr[status]));
            }
        }

        //callbacks
        private void on_click_startup(object sender, RoutedEventArgs e)
        {
            // The starting state turns every button off before the run, and they stay off until
            // the reply is handled.
            SetStatus(2);
            Execute(obsidianPath, "-t os_service --command=start", true);
        }

        private void on_click_stop(object sender, RoutedEventArgs e)
        {
            // The reply is handled by the stop branch of HandleResult.
            SetStatus(3);
            Execute(obsidianPath, "-t os_service --command=stop", true);
        }

        private void on_status_refresh(object sender, RoutedEventArgs e)
        {
            // Repeats the status query the constructor makes.
            SetStatus(0);
            Execute(obsidianPath, "-t os_service --command=status", false);
        }

        private void open_data_dir(object sender, RoutedEventArgs e)
        {
            try
            {
                // data_dir comes from parseConfig; if parsing failed, it was never set.
                Process.Start(data_dir);
            }
            catch (Exception err)
            {
                ShowDialog(err.ToString());
            }
        }

        private void open_config_file(object sender, RoutedEventArgs e)
        {
            // The launcher reads data_dir only once, in the constructor, so an edited value takes
            // effect after a restart.
            Process.Start("notepad.exe", config_file);
        }

        private void upgrade_panel(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            openFileDialog1.InitialDirectory = rootPath;
            openFileDialog1.Filter = "Zip files (*.zip)|*.zip";
            openFileDialog1.FilterIndex = 2;
            openFileDialog1.RestoreDirectory = true;
            if (openFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    string launcher_path = Assembly.GetExecutingAssembly().Location;
                    string path = openFileDialog1.FileName;
                    string caption = "更新提示";
                    string message = "上传的文件名为： " + path + "\r\n" +
                               "点击'确定'以开始更新！\r\n" +
                               "届时，面板及启动器将会自动关闭。在更新过程中，将会有命令行窗口闪现，请静候其完成。\r\n" +
                               "更新结束后此启动器将自动启动。";
                    System.Windows.Forms.DialogResult dr = System.Windows.Forms.MessageBox.Show(message, caption, System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Asterisk);
                    if (dr == System.Windows.Forms.DialogResult.OK)
                    {
                        // Both paths are wrapped in quotes so spaces survive the cmd line that
                        // ExecuteCMD builds.
                        ExecuteCMD(rootPath + @"\bin\upgrade-LTS.cmd", '"' + path + '"' + " " + '"' + launcher_path + '"', rootPath + @"\bin");
                        // Ends the launcher at once, right after the script was started and
                        // without waiting for it. If ExecuteCMD fails, its dialog shows first and
                        // the kill still follows.
                        Process.GetCurrentProcess().Kill();
                    }


                }
                catch (Exception err)
                {
                    // Catches failures of the confirmation and of building the paths; failures
                    // inside ExecuteCMD are already caught there.
                    System.Windows.Forms.MessageBox.Show("Error: Could not read file from disk. Original error: " + err.Message);
                }
            }
        }
    }
}
