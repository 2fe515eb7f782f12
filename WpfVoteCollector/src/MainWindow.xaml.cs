/*
 * Main window that builds a VoteCollector configured from user settings, binds it as DataContext,
 * loads a signed server list, starts the RPC server at launch, and then handles start/stop,
 * license entry, server import, suspend/unlock and closing. The servers list is shared state: its
 * first two entries are built in, and the rest come from a signed file. StartServer runs the
 * actual start on a worker thread and returns to the UI thread through the Dispatcher. The
 * initializing flag and startOnUnlock coordinate the selection handler and the power/session
 * handlers.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;

namespace WpfVoteCollector
{
  public partial class MainWindow : Window
  {
    /// <summary>
    /// Stored under voteCollector.AppDataPath; loaded at startup and overwritten by a successful
    /// import.
    /// </summary>
    private const string serversFileName = "servers.txt";
    /// <summary>
    /// Index 0 and 1 are the built-in entries with a null Key, and later entries come from the
    /// signed file; this is why several places test SelectedIndex &lt; 2 to decide whether the port
    /// may be edited.
    /// </summary>
    private List<Server> servers;
    /// <summary>
    /// True while the constructor fills the combo box, so comboBoxHost_SelectionChanged does not
    /// overwrite the port text during loading.
    /// </summary>
    private bool initializing;
    /// <summary>
    /// Records on suspend whether the RPC server was listening; it is read and cleared on the next
    /// session unlock.
    /// </summary>
    private bool startOnUnlock;
    private VoteCollector.VoteCollector voteCollector;

    public MainWindow()
    {
      InitializeComponent();
      Language = XmlLanguage.GetLanguage(Thread.CurrentThread.CurrentCulture.Name);
      textBlockVoteResult.Visibility = Properties.Settings.Default.ShowVoteResults ? Visibility.Visible : Visibility.Collapsed;
      Title = ApplicationAttributes.Title;
      textBlockProduct.Text = ApplicationAttributes.Title + " Version " + ApplicationAttributes.Version.ToString(3);
      textBlockCopyright.Text = ApplicationAttributes.Copyright;

      // The URI given here is replaced by StartServer before the server is started.
      voteCollector = new VoteCollector.VoteCollector(50, "http://localhost:8030/");
      voteCollector.Language = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName;
      voteCollector.Power = Properties.Settings.Default.Power;
      voteCollector.Band = Properties.Settings.Default.Band;
      voteCollector.Messaging = Properties.Settings.Default.Messaging;
      voteCollector.Backlight = Properties.Settings.Default.Backlight;
      voteCollector.KeypadMenu = Properties.Settings.Default.KeypadMenu;
      voteCollector.PowerKeyDisabled = Properties.Settings.Default.PowerKeyDisabled;
      voteCollector.Revisable = Properties.Settings.Default.Revisable;
      voteCollector.SubmitKey = Properties.Settings.Default.SubmitKey;
      voteCollector.KeypadRandomized = Properties.Settings.Default.KeypadRandomized;
      voteCollector.TwoAbstains = Properties.Settings.Default.TwoAbstains;
      voteCollector.LegacyKeypads = Properties.Settings.Default.LegacyKeypads;
      // A setting of "-" leaves the VoteCollector's own VotePostUrl unchanged.
      if (Properties.Settings.Default.VotePostUrl != "-")
        voteCollector.VotePostUrl = Properties.Settings.Default.VotePostUrl;
      voteCollector.ServerConnectionLost += voteCollector_ServerConnectionLost;
      DataContext = voteCollector;

      foreach (string arg in Environment.GetCommandLineArgs())
        if (arg == "-s") // NOTE: for debug purpose only
          voteCollector.AllowSimulator = true;

      GetLicenseInfo();

      initializing = true;
      servers = new List<Server>();
      servers.Add(new Server("localhost", 8030));
      servers.Add(new Server("0.0.0.0", 8030));
      comboBoxHost.ItemsSource = servers.Select(s => s.Host);
      // Because of the File.Exists check, a first run without an imported list keeps only the two
      // built-in entries.
      string serversFilePath = voteCollector.AppDataPath + "\\" + serversFileName;
      if (File.Exists(serversFilePath))
        try
        {
          LoadServers(serversFilePath);
        }
        catch (Exception exception)
        {
          // LoadServers throws before it modifies servers, so the built-in entries survive; the
          // bad file is deleted so the next start does not fail again, and a failed delete is
          // ignored.
          MessageBox.Show(Application.Current.FindResource("ServerLoadError") + " " + exception.Message, ApplicationAttributes.Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
          try
          {
            File.Delete(serversFilePath);
          }
          catch (Exception)
          {
          }
        }
      initializing = false;
      // If nothing got selected, the first entry (localhost) is chosen; initializing is already
      // false, so the handler fills the port, e.g. 8030.
      if (comboBoxHost.SelectedIndex == -1)
        comboBoxHost.SelectedIndex = 0;

      StartServer();
      voteCollector.AutoConnect();

      Microsoft.Win32.SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
      Microsoft.Win32.SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
    }

    private void StartServer()
    {
      voteCollector.URI = "http://" + comboBoxHost.Text.Replace("0.0.0.0", "*") + ":" + textBoxPort.Text + "/";
      voteCollector.SecretKey = servers[comboBoxHost.SelectedIndex].Key;
      buttonStart.Content = Application.Current.FindResource("Starting");
      // Controls stay disabled until DoStartServer reports back; MainWindow_Closing refuses to
      // close while buttonStart is disabled.
      comboBoxHost.IsEnabled = textBoxPort.IsEnabled = buttonImport.IsEnabled = buttonStart.IsEnabled = false;
      var thread = new Thread(DoStartServer);
      thread.Start();
    }

    private void DoStartServer()
    {
      string message = null;
      try
      {
        voteCollector.StartRpcServer(false, Properties.Settings.Default.KeepAliveInterval);
      }
      catch (Exception exception)
      {
        message = Application.Current.FindResource("ServerStartError") + " " + exception.Message;
      }
      // The outcome is marshalled to the UI thread, because the controls may only be touched
      // there.
      Dispatcher.BeginInvoke(new Action(() =>
        {
          if (message != null)
          {
            MessageBox.Show(message, ApplicationAttributes.Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            // StopServer re-enables the controls and restores the Start label after a failed
            // start.
            StopServer();
          }
          else
          {
            comboBoxHost.IsEnabled = textBoxPort.IsEnabled = buttonImport.IsEnabled = false;
            buttonStart.IsEnabled = true;
            buttonStart.Content = Application.Current.FindResource("Stop");
          }
        }));
    }

    private void StopServer()
    {
      voteCollector.StopRpcServer();
      comboBoxHost.IsEnabled = buttonStart.IsEnabled = buttonImport.IsEnabled = true;
      // The port is editable only for the two built-in entries; imported entries supply their own
      // port.
      textBoxPort.IsEnabled = comboBoxHost.SelectedIndex < 2;
      buttonStart.Content = Application.Current.FindResource("Start");
    }

    private void GetLicenseInfo()
    {
      // Expects four comma-separated fields: serial number, optional suffix, expiration and
      // keypads. For example, "S,X,E,K" shows "S, X". Any other field count leaves the text blocks
      // unchanged.
      var licenseInfo = voteCollector.GetLicenseInfo().Split(',');
      if (licenseInfo.Length == 4)
      {
        textBlockLicenseSerialNumber.Text = licenseInfo[0];
        if (!String.IsNullOrEmpty(licenseInfo[1]))
          textBlockLicenseSerialNumber.Text += ", " + licenseInfo[1];
        textBlockLicenseExpiration.Text = licenseInfo[2];
        textBlockLicenseKeypads.Text = licenseInfo[3];
      }
    }

    private bool UpdateLicense(string licenseKey)
    {
      var result = voteCollector.SetLicense(licenseKey);
      if (result)
        GetLicenseInfo();
      else
        MessageBox.Show(Application.Current.FindResource("InvalidLicenseKey") as string, ApplicationAttributes.Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
      return result;
    }

    #region Import servers
    /// <summary>
    /// Empty lines are dropped, and the last remaining line must be the Base64 HMAC-SHA256 of all
    /// other lines joined with no separator, keyed with a fixed UTF-8 string. Each other line
    /// becomes a Server. A signature mismatch or a repeated host throws FormatException, and an
    /// empty file makes Last throw. Because servers is changed only after every line passes, a
    /// failure leaves the current list intact. Returns the number of imported entries.
    /// </summary>
    private int LoadServers(string path)
    {
      var lines = new List<string>(File.ReadAllLines(path));
      lines.RemoveAll((string entry) => entry == string.Empty);
      string sig64 = lines.Last();
      string hash64 = string.Empty;
      lines.RemoveAt(lines.Count - 1);
      using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes("<SERVERS_SIGNATURE_KEY>")))
      {
        // The lines are joined without separators, so the signature covers their content but not
        // where the line breaks fall.
        var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(string.Join("", lines)));
        hash64 = Convert.ToBase64String(hash);
      }
      if (sig64 != hash64)
        throw new FormatException(Application.Current.FindResource("InvalidSignature") as string);

      var serversTmp = new List<Server>();
      foreach (string entry in lines)
      {
        var srv = new Server(entry);
        // Duplicates are checked only among the imported lines, not against the built-in entries.
        if (serversTmp.Exists(s => s.Host == srv.Host))
          throw new FormatException(Application.Current.FindResource("RedundandServerEntry") as string);
        serversTmp.Add(srv);
      }
      // Everything after the two built-in entries is replaced by the new list.
      servers.RemoveRange(2, servers.Count - 2);
      servers.AddRange(serversTmp);
      // Any selection beyond the first is reset, because its index may no longer exist or may
      // point to a different host.
      if (comboBoxHost.SelectedIndex > 0)
        comboBoxHost.SelectedIndex = 0;
      // The ItemsSource is reassigned so the combo box enumerates the updated list.
      comboBoxHost.ItemsSource = servers.Select(s => s.Host);
      return serversTmp.Count;
    }

    private int ImportServers(string path)
    {
      int count = LoadServers(path);
      // The file is copied only if LoadServers did not throw, so the stored list has passed
      // validation; an existing copy is overwritten.
      File.Copy(path, voteCollector.AppDataPath + "\\" + serversFileName, true);
      return count;
    }
    #endregion

    #region Event handlers
    private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
      VoteCollector.VoteCollector.log.Info(String.Format("Power mode changed to '{0}'.", e.Mode.ToString()));
      if (e.Mode == PowerModes.Suspend)
      {
        // On suspend, the listening state is remembered and the server is stopped.
        startOnUnlock = voteCollector.IsRpcListening;
        StopServer();
      }
    }

    private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
    {
      VoteCollector.VoteCollector.log.Info(String.Format("Session switched to '{0}'.", e.Reason.ToString()));
      if (e.Reason == SessionSwitchReason.SessionUnlock)
      {
        // The server restarts only if it was listening before the suspend and is not listening
        // now; clearing the flag on every unlock limits each suspend to at most one restart.
        if (!voteCollector.IsRpcListening && startOnUnlock)
          StartServer();
        startOnUnlock = false;
      }
    }

    private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
      // A disabled Start button means a start is still in progress, so closing is refused.
      if (!buttonStart.IsEnabled)
      {
        e.Cancel = true;
        return;
      }
      if (voteCollector.IsRpcListening || voteCollector.IsVoting)
      {
        string prompt = Application.Current.FindResource(voteCollector.IsVoting ? "VotingInProgress" : "ServerIsRunning") + "\n" +
                        Application.Current.FindResource("ClosePrompt");
        if (MessageBox.Show(prompt, ApplicationAttributes.Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
        {
          e.Cancel = true;
          return;
        }
      }
      // The server is stopped, the collector closed and the settings saved only after any
      // confirmation.
      voteCollector.StopRpcServer();
      voteCollector.Close();
      Properties.Settings.Default.Save();
    }

    private void textBoxLicenseKey_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.Return)
      {
        e.Handled = true;
        // The key is cleared only when the license was accepted, but the display switches back to
        // the keypad info either way.
        if (textBoxLicenseKey.Text.Length > 0 && UpdateLicense(textBoxLicenseKey.Text))
          textBoxLicenseKey.Text = String.Empty;
        textBlockLicenseKeypadsName.Visibility = textBlockLicenseKeypads.Visibility = Visibility.Visible;
        textBlockLicenseKeyName.Visibility = textBoxLicenseKey.Visibility = Visibility.Hidden;
        buttonLicense.Visibility = Visibility.Visible;
      }
    }

    private void buttonImport_Click(object sender, RoutedEventArgs e)
    {
      Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
      dialog.Title = Application.Current.FindResource("ImportServers") as string;
      dialog.Filter = Application.Current.FindResource("ImportFilter") as string;
      if (dialog.ShowDialog() == true)
      {
        try
        {
          int count = ImportServers(dialog.FileName);
          MessageBox.Show(String.Format(Application.Current.FindResource("ImportSucceeded") as string, count), ApplicationAttributes.Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
          MessageBox.Show(Application.Current.FindResource("ImportError") + " " + exception.Message, ApplicationAttributes.Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }
      }
    }

    private void buttonStart_Click(object sender, RoutedEventArgs e)
    {
      // The button toggles the server: stopping needs confirmation (default No), while starting
      // does not.
      if (voteCollector.IsRpcListening)
      {
        string prompt = Application.Current.FindResource("StopPrompt") as string;
        if (voteCollector.IsVoting)
          prompt = Application.Current.FindResource("VotingInProgress") + "\n" + prompt;
        if (MessageBox.Show(prompt, ApplicationAttributes.Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) ==
            MessageBoxResult.Yes)
        {
          StopServer();
        }
      }
      else
        StartServer();
    }

    private void buttonLicense_Click(object sender, RoutedEventArgs e)
    {
      // Swaps the keypad info for the key entry box; textBoxLicenseKey_PreviewKeyDown swaps it
      // back on Enter.
      textBlockLicenseKeypadsName.Visibility = textBlockLicenseKeypads.Visibility = Visibility.Hidden;
      textBlockLicenseKeyName.Visibility = textBoxLicenseKey.Visibility = Visibility.Visible;
      buttonLicense.Visibility = Visibility.Collapsed;
    }

    private void buttonConnect_Click(object sender, RoutedEventArgs e)
    {
      // Reconnecting while a device is connected needs confirmation, with a stronger message if
      // voting is in progress.
      if (voteCollector.IsDeviceConnected)
      {
        string prompt = Application.Current.FindResource(voteCollector.IsVoting ? "VotingWillBeStopped" : "DeviceAlreadyConnected") + "\n" +
                        Application.Current.FindResource("ReconnectPrompt");
        if (MessageBox.Show(prompt, ApplicationAttributes.Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
          return;
      }
      voteCollector.AutoConnect();
    }

    private void comboBoxHost_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // The port is taken from the chosen entry except during constructor loading.
      if (!initializing)
        textBoxPort.Text = servers[comboBoxHost.SelectedIndex].Port.ToString();
      textBoxPort.IsEnabled = comboBoxHost.SelectedIndex < 2;
    }

    private void radioButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      e.Handled = true; // disable mouse support for poll and language selection
    }
    #endregion

    #region VoteCollector events
    private void voteCollector_ServerConnectionLost(object sender, EventArgs e)
    {
      // Work is queued on the UI dispatcher before any control is touched.
      Dispatcher.BeginInvoke(new Action(() =>
      {
        StopServer();
        MessageBox.Show(Application.Current.FindResource("ServerConnectionLost") as string, ApplicationAttributes.Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
      }));
    }
    #endregion
  }

  public class Server
  {
    /// <summary>
    /// Parses "host:port:key". For example, "srv:8030:abc" gives Host "srv", Port 8030 and Key
    /// "abc". Fewer than three fields or a non-numeric port throws, and fields after the third are
    /// ignored.
    /// </summary>
    public Server(string entry)
    {
      var fields = entry.Split(':');
      Host = fields[0];
      Port = int.Parse(fields[1]);
      Key = fields[2];
    }

    /// <summary>
    /// Used for the built-in entries, which carry no key.
    /// </summary>
    public Server(string host, int port)
    {
      Host = host;
      Port = port;
      Key = null;
    }

    public string Host { get; private set; }
    public int Port { get; private set; }
    public string Key { get; private set; }
  }
}
