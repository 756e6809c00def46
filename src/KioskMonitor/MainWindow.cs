using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using System.Windows;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Threading;
using System.Diagnostics;
using Gma.System.MouseKeyHook;

using Microsoft.Win32.TaskScheduler;

namespace KioskMonitor
{
  /// <summary>
  /// Interaction logic for MainWindow.xaml
  /// </summary>
  public partial class MainWindow : Window
  {
    private IKeyboardMouseEvents m_GlobalHook;
    private List<string> _screensaverList = new List<string>();

    private int _elapsedTime = 0;
    private int _launchingIn = -1;
    private bool _running = false;

    /// <summary>
    /// Starts a DispatchTimer that polls some helper methods
    /// 
    /// We check if time expired
    /// We testif the app needs to be started
    /// </summary> 
    public void StartTimer()
    {
      System.Windows.Threading.DispatcherTimer timer = new DispatcherTimer();
      timer.Interval = TimeSpan.FromSeconds(1);
      timer.Start();
      timer.Tick += TickEvent;
    }

    // this matters even when the app is hidden
    private void TickEvent(object sender, EventArgs e)
    {

      if (_running)
        _elapsedTime++;

      ElapsedTime.Text = $"{_elapsedTime}";

      // the time the ScreenSaver "should" run at
      int currentTargetTime = CurrentTargetTime;

      if (currentTargetTime >= 5)
      {
        // check if we should start the screensaver
        if (_elapsedTime == currentTargetTime)
        {
          // this logic is the bulk of the process:
          // kill powerpoint and relaunch it

          KillProcess("PPTVIEW");                // kill pptview
          LaunchPowerPoint();                    // launch powerpoint
          Thread.Sleep(2000);                    // wait a little for ppt to open

          LaunchScreenSaver();
        }
      }
      CheckRunningApplication();
    }

    private void CheckRunningApplication()
    {
      // check to see if the app is running
      if (!CheckIsRunning(AppName))
      {
        if (_launchingIn == -1)
        {
          // if the app is not running and we have no launch time,
          // set a launch time and show the UI
          Show();   // show the UI
          _launchingIn = LaunchDelay;
          if (_running)
            UpdateStatus(AppName + " is not running. Launching in " + _launchingIn + "s...");
        }
        else
        {
          // we should be counting down
          if (_running)
          {
            _launchingIn--;
            UpdateStatus(AppName + " is not running. Launching in " + _launchingIn + "s...");
          }

          if (_launchingIn == 0)
          {
            // launch the slideshow
            LaunchPowerPoint();

            // hide the UI
            Hide();

            // flag us to know we are not waiting for the launch anymore
            _launchingIn = -1;
            UpdateStatus("Launched " + AppName + " ...");
          }
        }
      }
      else
      {
        // the power point is running, so we don't need to launch it
        _launchingIn = -1;
        UpdateStatus(AppName + " is running...");
      }
    }

    private void UpdateStatus(string status)
    {
      if (Status != null)
      {
        Status.Text = status + "\n" + Status.Text;
        if(Status.Text.Length > 200)
        {
          Status.Text = Status.Text.Substring(0,200);
        }
      }
    }

    private int LaunchDelay
    {
      get
      {
        int result = 3;
        if (!int.TryParse(LaunchDelayTime.Text, out result)) result = 3;
        return result;
      }
    }

    private string AppName
    {
      get
      {
        return ApplicationFile.Text;
      }
    }

    private int CurrentTargetTime
    {
      get
      {
        int result = -1;
        int.TryParse(TargetTime.Text, out result);
        return result;
      }
      }

    /// <summary>
    /// Furtther examination of directories shows the best location for a
    /// concrete cohesive list.
    /// </summary>
    private void FindScreensavers()
    {
      // Sysnative is there only for a 32-bit process on 64-bit Windows
      if (Directory.Exists(@"C:\Windows\Sysnative\"))
      foreach (string fi in Directory.EnumerateFiles(@"C:\Windows\Sysnative\", "*.scr"))
      {
        _screensaverList.Add(fi);
      }

      foreach (string fi in Directory.EnumerateFiles(@"C:\Windows\", "*.scr"))
      {
        _screensaverList.Add(fi);
      }

      this.screensaverBox.ItemsSource = _screensaverList;
    }

    /// <summary>
    /// Default Contructor
    /// </summary>
    public MainWindow()
    {
      InitializeComponent();
       
      FindScreensavers();
      Subscribe();

      LoadSettings();
      StartTimer();
      UpdateTaskTimesOnUI();
    }

    private void LoadSettings()
    {
      Properties.Settings.Default.Upgrade();
      screensaverBox.SelectedItem = Properties.Settings.Default.ScreenSaver;
      LaunchDelayTime.Text = Properties.Settings.Default.LaunchDelay.ToString();
      TargetTime.Text = Properties.Settings.Default.ScreenSaverTime.ToString();
      BatchFile.Text = Properties.Settings.Default.LaunchFile;
      User.Text = Properties.Settings.Default.User;
      // the password is kept encrypted for this Windows user; one that does not decrypt is left blank
      try { Password.Text = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(Properties.Settings.Default.Password), null, DataProtectionScope.CurrentUser)); }
      catch (Exception) { }

      _running = Properties.Settings.Default.IsRunning;
      UpdateToggleRunningButton();

    }

    private void SaveSettingsToDisk()
    {
      if (screensaverBox.SelectedItem != null)
      {
        Properties.Settings.Default.ScreenSaver = screensaverBox.SelectedItem.ToString();
      }      
      Properties.Settings.Default.LaunchDelay = LaunchDelay;
      Properties.Settings.Default.ScreenSaverTime = CurrentTargetTime;
      Properties.Settings.Default.LaunchFile = BatchFile.Text;
      Properties.Settings.Default.IsRunning = _running;
      Properties.Settings.Default.Password = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(Password.Text), null, DataProtectionScope.CurrentUser));
      Properties.Settings.Default.User = User.Text;
      Properties.Settings.Default.Save();
    }

    /// <summary>
    /// Subscribes to MouseKeyHook events.
    /// </summary>
    public void Subscribe()
    {
      // Note: for the application hook, use the Hook.AppEvents() instead
      m_GlobalHook = Hook.GlobalEvents();

      m_GlobalHook.MouseDownExt += GlobalHookMouseDownExt;
      m_GlobalHook.KeyPress += GlobalHookKeyPress;
      m_GlobalHook.MouseMove += GlobalHookMouseMove;
    }

    /// <summary>
    /// Resets the elapsed time for the current target
    /// </summary>
    private void ResetTime()
    {
      _elapsedTime = 0;
      ElapsedTime.Text = $"{_elapsedTime}";
    }

    /// <summary>
    /// Resets the elapsed time and sets the mouse description
    /// </summary>
    /// <param name="eventDescription"></param>
    private void NewEvent(string eventDescription)
    {
      ResetTime();
      LastEvent.Text = eventDescription;
    }

    /// <summary>
    /// hook point for mouse move events
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void GlobalHookMouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
    {
      ResetTime(); // reset timer
      NewEvent($"Move: {e.Location.X}, {e.Location.Y}");
    }

    /// <summary>
    /// hook point for mouse key events - these give us some figures about activity
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void GlobalHookKeyPress(object sender, KeyPressEventArgs e)
    {
      ResetTime(); // reset timer
      NewEvent($"Key: {e.KeyChar}");
    }

    /// <summary>
    /// hook point for mouse down events - these give us some figures about activity
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void GlobalHookMouseDownExt(object sender, MouseEventExtArgs e)
    {
      ResetTime(); // reset timer
      NewEvent($"Mouse Down: {e.Button} | {e.Timestamp}");
    }
    /// <summary>
    /// Unsubsribe from hook events. In practice, these should be explicitly called
    /// when the app closes, but in our case because events are essential to operation,
    /// we never stop the loggg until the app is wrapped.
    /// </summary>
    public void Unsubscribe()
    {
      m_GlobalHook.MouseDownExt -= GlobalHookMouseDownExt;
      m_GlobalHook.KeyPress -= GlobalHookKeyPress;

      //It is recommened to dispose it
      m_GlobalHook.Dispose();
    }

    /// <summary>
    /// empty method for UI - not
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void textBox_TextChanged(object sender, TextChangedEventArgs e)
    {
    }
    private void configure_Click(object sender, RoutedEventArgs e)
    {
      if (screensaverBox.SelectedItem != null)
      {
        string filename = screensaverBox.SelectedItem.ToString();
        Execute("\"" + filename + "\"");
      }
    }

    private void run_Click(object sender, RoutedEventArgs e)
    {
      LaunchScreenSaver();
    }


    /// <summary>
    /// Launches the selected screensaver.
    /// </summary>
    private void LaunchScreenSaver()
    {
      if (screensaverBox.SelectedItem != null)
      {
        string filename = screensaverBox.SelectedItem.ToString();
        Execute("\"" + filename + "\" /s");
      }
    }

    /// <summary>
    /// Executes a batch file or whatever is in the window. Used only for testing externally.
    /// </summary>
    private void ExecuteExtraBatchFile()
    {
      if(BatchFile.Text != null)
      {
        Execute("\"" + BatchFile.Text + "\"");
      }
    }

    /// <summary>
    /// executes a CMD command using Process.Start. Keeps call signature exactly the same.
    /// </summary>
    /// <param name="command"></param>
    private void Execute(String command)
    {
      Process process = new Process();
      ProcessStartInfo startInfo = new ProcessStartInfo();
      startInfo.WindowStyle = ProcessWindowStyle.Hidden;
      startInfo.FileName = "cmd.exe";
      
      startInfo.Arguments = "/S /C \"" + command + "\"";
      process.StartInfo = startInfo;
      process.Start();
    }

    /// <summary>
    /// Launch the powerpoint files with the following command-line syntax:
    /// c:\Program Files (x86)\Microsoft Office\Office14\PPTVIEW.EXE” /S /F ./slides/slideshow.ppt
    /// </summary>
    private void LaunchPowerPoint()
    {
      string fileName = BatchFile.Text;
      string programName = @"C:\Program Files (x86)\Microsoft Office\Office14\PPTVIEW.EXE";

      if (fileName != null)
      {
        if(File.Exists(fileName))
        {
          Process process = new Process();
          ProcessStartInfo startInfo = new ProcessStartInfo();
          startInfo.WindowStyle = ProcessWindowStyle.Hidden;
          startInfo.FileName = programName;
          startInfo.Arguments = "/S /F \"" + fileName + "\"";
          process.StartInfo = startInfo;
          process.Start();
        } else
        {
          UpdateStatus("Error: Powerpoint file is BLANK");
        }
        
      } else
      {
        UpdateStatus("Error: Filename is BLANK");
      }      
    }

    /// <summary>
    /// Powerpoint cannot be swapped for focus, it always restarts when it loses focus.
    /// For this reason, we kill the process then restart it using the slideshow run options.
    /// </summary>
    /// <param name="name"></param>
    private void KillProcess(string name)
    {
      Process[] processes = Process.GetProcessesByName(name);

      foreach (Process p in processes)
      {
        p.Kill();
      }
    }

    /// <summary>
    /// CHECK IF A PROCESS IS RUNNING. If it is NOT, then we attempt to launch
    /// the powerpoint.
    /// </summary>
    /// <param name="appName"></param>
    /// <returns></returns>
    private bool CheckIsRunning(string appName)
    {
      Process[] processes = Process.GetProcessesByName(appName);

      return processes.Length > 0;
    }

    private void LaunchDelayTime_TextChanged(object sender, TextChangedEventArgs e)
    {
      _launchingIn = LaunchDelay;
      CheckRunningApplication();
    }

    // this sets the UI
    private void Start_Click(object sender, RoutedEventArgs e)
    {
      _running = !_running;
      UpdateToggleRunningButton(); 
    }

    private void UpdateToggleRunningButton()
    {
      if (_running)
      {
        ToggleRunning.Content = "Stop";
        StatusTitle.Text = "Status: RUNNING";
      }
      else
      {
        ToggleRunning.Content = "Start";
        StatusTitle.Text = "Status: STOPPED";
      }
    }

    private void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
      SaveSettingsToDisk();
      UpdateStatus("Saved settings to Disk");
    }

    private void screensaverBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }

    private void Image_Click(object sender, RoutedEventArgs e)
    {
      Process.Start("http://kiosk-vendor.example/touchkiosk/");
    }
    private void fileOpen_Click(object sender, RoutedEventArgs e)

    {
      System.Windows.Forms.OpenFileDialog openFileDialog1 = new System.Windows.Forms.OpenFileDialog();

      openFileDialog1.DefaultExt = ".ppt"; // Default file extension
      openFileDialog1.Filter = "Powerpoint Files|*.pps;*.ppsx;*.ppt;*.pptm;*.pptx"; // Filter files by extension
      openFileDialog1.Multiselect = false;

      if (BatchFile.Text != null && BatchFile.Text.Length > 1)
      {
        try
        {
          string folder = System.IO.Path.GetDirectoryName(BatchFile.Text);
          if (folder != null)
          {
            openFileDialog1.InitialDirectory = folder;
          }
        }
        catch (Exception)
        {
        }
      }

      // Process open file dialog box results
      System.Windows.Forms.DialogResult result = openFileDialog1.ShowDialog();
      if (result == System.Windows.Forms.DialogResult.OK)
      {
        var fileName = openFileDialog1.FileName; // Open document
        BatchFile.Text = fileName; // Set up text box with path/name of document
      }

    }

    /// <summary>
    /// Updates the scheduled tasks (if needed) for waking/sleeping
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void UpdateTimesButton_Click(object sender, RoutedEventArgs e)
    {
      DateTime wakeTime;
      DateTime sleepTime = DateTime.Today;
      wakeTime = DateTime.Today;
      bool hasWaketime = false;
      bool hasSleepTime = false;

      if(WakeTime.Value.HasValue)
      {
        wakeTime = (DateTime)WakeTime.Value;
        hasWaketime = true;
      }
      if (SleepTime.Value.HasValue)
      {
        sleepTime = (DateTime)SleepTime.Value;
        hasSleepTime = true;
      }

      if (hasSleepTime && hasWaketime)
      {
        if (DoesWakeTaskExist())
        {
          UpdateStatus("Update Wake Time");

          // delete and recreate the task, we do this because updating
          // the wake task in place proved unreliable
          TaskService.Instance.RootFolder.DeleteTask("KIOSK_WAKE", false);
          CreateTaskSchedule_Wake(wakeTime.Hour, wakeTime.Minute);
        }
        else
        {
          UpdateStatus("Create Wake Time");
          CreateTaskSchedule_Wake(wakeTime.Hour, wakeTime.Minute);
        }

        if (DoesSleepTaskExist())
        {
          UpdateStatus("Update Sleep Time");
          UpdateTaskeSchedule_Sleep(sleepTime.Hour, sleepTime.Minute);
        }
        else
        {
          UpdateStatus("Create Sleep Time");
          CreateTaskSchedule_Sleep(sleepTime.Hour, sleepTime.Minute);
        }
      }
      else
      {
        // display info why this didnt happen
        if(!hasWaketime)
          UpdateStatus("Missing Wake Time");

        if (!hasSleepTime)
          UpdateStatus("Missing Sleep Time");

      }
    }

    private void DeleteScheduledTasks()
    {
      TaskService.Instance.RootFolder.DeleteTask("KIOSK_SLEEP", false);
      TaskService.Instance.RootFolder.DeleteTask("KIOSK_WAKE", false);
      UpdateStatus("Deleted KIOSK_SLEEP & KIOSK_WAKE tasks");
    }

    private void UpdateTaskeSchedule_Sleep(int hour, int minute)
    {
      try
      {
        using (TaskService ts = new TaskService())
        {
          Task task = ts.GetTask("KIOSK_SLEEP");
          if (task != null) // we did get the task
          {
            task.Definition.Triggers.Clear();
            task.Definition.Triggers.Add(TriggerTime(hour, minute));
            task.RegisterChanges();
            UpdateStatus("Changed SLEEP task to " + hour.ToString("00") + ":" + minute.ToString("00"));
          }
        }
      }
      catch (Exception exp)
      {
        UpdateStatus(exp.Message);
      }
    }





    private void CreateTaskSchedule_Wake(int hours, int mins)
    {
      try
      {
        // Get the service on the local machine
        using (TaskService ts = new TaskService())
        {
          // Create a new task definition and assign properties
          TaskDefinition td = ts.NewTask();
          td.RegistrationInfo.Description = "Wakes the machine from the sleeping state at a designated time";

          // Create a trigger that will fire the task at this time every day
          td.Triggers.Add(TriggerTime(hours, mins));


          // Create an action that will launch wake.bat whenever the trigger fires
          string cwd = System.IO.Directory.GetCurrentDirectory() + "//scripts//";
          td.Actions.Add(new ExecAction("wake.bat", "", cwd));

          // set wake to run
          td.Settings.WakeToRun = true;

          // Register the task in the root folder
          ts.RootFolder.RegisterTaskDefinition(@"KIOSK_WAKE", td, TaskCreation.CreateOrUpdate, User.Text, Password.Text, TaskLogonType.Password, null);

          UpdateStatus("Created WAKE task at " + hours.ToString("00") + ":" + mins.ToString("00"));
        }
      }
      catch (Exception exp)
      {
        UpdateStatus(exp.Message);
      }
    }
    private void CreateTaskSchedule_Sleep(int hours, int mins)
    {
      try
      {
        // Get the service on the local machine
        using (TaskService ts = new TaskService())
        {
          // Create a new task definition and assign properties
          TaskDefinition td = ts.NewTask();
          td.RegistrationInfo.Description = "Sends the machine to sleep at designated time";

          // Create a trigger that will fire the task at this time every day
          td.Triggers.Add(TriggerTime(hours, mins));


          // Create an action that will launch sleep.bat whenever the trigger fires
         

          string cwd = System.IO.Directory.GetCurrentDirectory() + "//scripts//";
          td.Actions.Add(new ExecAction("sleep.bat", "", cwd));

          // Register the task in the root folder
          ts.RootFolder.RegisterTaskDefinition(@"KIOSK_SLEEP", td);

          UpdateStatus("Created SLEEP task at " + hours.ToString("00") + ":" + mins.ToString("00"));
        }
      }
      catch (Exception exp)
      {
        UpdateStatus(exp.Message);
      }
    }

    private void UpdateTaskTimesOnUI()
    {
      if (this.DoesSleepTaskExist()) 
      {
        DateTime time = GetSleepTaskTime();

        int hh = time.Hour;
        int mm = time.Minute;

        SleepTime.Value = new DateTime(DateTime.Today.Year,
                                              DateTime.Today.Month,
                                              DateTime.Today.Day, hh, mm, 0);

        UpdateStatus("Current Task SLEEP is " + hh.ToString("00") + ":" + mm.ToString("00"));
      }

      if (this.DoesWakeTaskExist())
      {
        DateTime time = GetWakeTaskTime();

        int hh = time.Hour;
        int mm = time.Minute;

        WakeTime.Value = new DateTime(DateTime.Today.Year,
                                              DateTime.Today.Month,
                                              DateTime.Today.Day, hh, mm, 0);
        UpdateStatus("Current Task WAKE is " + hh.ToString("00") + ":" + mm.ToString("00"));
      }
    }

    private DateTime GetWakeTaskTime()
    {
      Task t = TaskService.Instance.GetTask("KIOSK_WAKE");
      return t.NextRunTime;
    }
    private DateTime GetSleepTaskTime()
    {
      Task t = TaskService.Instance.GetTask("KIOSK_SLEEP");
      return t.NextRunTime;
    }
    private bool DoesSleepTaskExist()
    {
      Task t = TaskService.Instance.GetTask("KIOSK_SLEEP");
      return t != null;
    }
    private bool DoesWakeTaskExist()
    {
      Task t = TaskService.Instance.GetTask("KIOSK_WAKE");
      return t != null;
    }

    private DailyTrigger TriggerTime(int hours, int mins)
    {
      var dailytrigger = new DailyTrigger(1);                   // how many days
      DateTime sleeptime = DateTime.Today + TimeSpan.FromHours(hours) + TimeSpan.FromMinutes(mins);
      dailytrigger.StartBoundary = sleeptime;
      dailytrigger.DaysInterval = 1;
      return dailytrigger;
    }

    private void DeleteTimesButton_Click(object sender, RoutedEventArgs e)
    {
      UpdateStatus("Deleted Tasks");
      DeleteScheduledTasks();
    }
  }
}
