/*
 * Runs a directory-based test suite for script compilation and execution. A directory with no
 * "0.sactd" settings file is treated as a group. Each of its subdirectories is tested on its own
 * thread by a fresh Tester copy, while the caller polls a shared counter until all have finished.
 * A leaf directory's settings file is read as "#Key" sections. Its script is compiled, printed,
 * optimized and then round-tripped through serialization, and each printed form is compared with
 * the expected code. Mismatches and exceptions open message boxes that can append new expected
 * sections to the settings file, continue, or halt.
 */
namespace Test
{
  
  /// <summary>
  /// Pairs an action with a timeout in milliseconds, which TimedRunner reads.
  /// </summary>
  public class TimedAction
  {
    
    public System.Action Action;
    public int TimeoutMs;
    
    public void InitState()
    {
    }
    
    public TimedAction(System.Action _action, int _timeout_ms)
    {
      this.InitState();
      this.Action = _action;
      this.TimeoutMs = _timeout_ms;
    }
    
    protected internal TimedAction() => this.InitState();
    
    static TimedAction()
    {
    }
  }
  
  public class TimedRunner
  {
    
    public TimedAction Work;
    public bool res;
    public System.Exception err;
    public System.Threading.Thread exec_thr;
    
    public void InitState()
    {
    }
    
    /// <summary>
    /// ThreadAbortException is swallowed so that an abort from AbortAfterTimeout ends the run
    /// quietly. Any other exception is kept in err instead of being rethrown.
    /// </summary>
    public void Execute()
    {
      
      try
      {
        this.Work.Action();
      }
      catch (System.Threading.ThreadAbortException)
      {
      }
      catch (System.Exception ex)
      {
        this.err = ex;
      }
    }
    
    /// <summary>
    /// Always sleeps the full TimeoutMs before aborting exec_thr and setting res to true, so res
    /// being true means the timeout ran out. exec_thr must be assigned beforehand.
    /// </summary>
    public void AbortAfterTimeout()
    {
      PABCSystem.PABCSystem.Sleep(this.Work.TimeoutMs);
      this.exec_thr.Abort();
      this.res = true;
    }
    
    public TimedRunner() => this.InitState();
    
    static TimedRunner()
    {
    }
  }
  
  public class TesterException : System.Exception
  {
    
    public void InitState()
    {
    }
    
    internal TesterException(string text) : base(text) => this.InitState();
    
    protected internal TesterException() => this.InitState();
    
    static TesterException()
    {
    }
  }
  
  /// <summary>
  /// Workers increment done while holding done_lock. StartTesting sets both fields before it starts
  /// any worker thread.
  /// </summary>
  public class CompletionCounter
  {
    
    public int done;
    public object done_lock;
    
    public void InitState()
    {
    }
    
    public CompletionCounter() => this.InitState();
    
    static CompletionCounter()
    {
    }
  }
  
  public class DirectoryJob
  {
    
    public CompletionCounter Completion;
    public string dir;
    
    public void InitState()
    {
      
      if (string.IsNullOrEmpty(this.dir))
        this.dir = "";
    }
    
    public DirectoryJob() => this.InitState();
    
    static DirectoryJob()
    {
    }
  }
  
  public class DirectoryWorker
  {
    
    public DirectoryJob Job;
    public Tester Tester;
    
    public void InitState()
    {
    }
    
    /// <summary>
    /// Runs the test on this worker's own Tester copy and counts the job only after Test returns,
    /// so done counts finished directories.
    /// </summary>
    public void RunJob()
    {
      this.Tester.Test(this.Job.dir);
      lock (this.Job.Completion.done_lock)
      {
        this.Job.Completion.done = this.Job.Completion.done + 1;
      }
    }
    
    public DirectoryWorker() => this.InitState();
    
    static DirectoryWorker()
    {
    }
  }
  
  public class ScriptCompiler
  {
    
    public Tester Owner;
    public MiscData.ExecParams Params;
    public StmParser.Script CompiledScript;
    
    public void InitParams() => this.Params.SetDefaults();
    
    /// <summary>
    /// The script path is the owner's curr_dir, a separator, then main_fname. TemplatedCompile runs
    /// this under the TimeToComp limit.
    /// </summary>
    public void CompileScript()
    {
      this.CompiledScript = new StmParser.Script(this.Owner.curr_dir + System.IO.Path.DirectorySeparatorChar + this.Owner.main_fname, this.Params);
    }
    
    public ScriptCompiler() => this.InitParams();
    
    static ScriptCompiler()
    {
    }
  }
  
  public abstract class Tester
  {
    
    internal string curr_dir;
    internal string SettingsFileName;
    internal string main_fname;
    internal string exp_opt_code;
    internal string exp_comp_err;
    /// <summary>
    /// Limit in milliseconds that is applied separately to the compile stage and to the whole
    /// ten-pass optimize stage.
    /// </summary>
    public const int TimeToComp = 2000;
    /// <summary>
    /// Each worker thread gets its own copy, so the per-directory fields such as curr_dir and the
    /// expected strings are not shared between threads.
    /// </summary>
    internal abstract Tester Copy();
    
    internal abstract void Test(string dir);
    
    /// <summary>
    /// Turns null strings into empty ones. LoadSettings later sets the expected fields back to null
    /// when their sections are missing.
    /// </summary>
    public void InitState()
    {
      
      if (string.IsNullOrEmpty(this.curr_dir))
        this.curr_dir = "";
      
      if (string.IsNullOrEmpty(this.SettingsFileName))
        this.SettingsFileName = "";
      
      if (string.IsNullOrEmpty(this.main_fname))
        this.main_fname = "";
      
      if (string.IsNullOrEmpty(this.exp_opt_code))
        this.exp_opt_code = "";
      
      if (string.IsNullOrEmpty(this.exp_comp_err))
        this.exp_comp_err = "";
    }
    
    /// <summary>
    /// Returns true when test_dir has no settings file, meaning it is a group and the caller should
    /// stop. In that case each subdirectory gets a thread and a Tester copy, and this method blocks
    /// until all of them report. Example: three subdirectories make total_dir 3, and polling every
    /// 10 ms ends once done reaches 3. An empty directory exits at once.
    /// </summary>
    internal bool StartTesting(string test_dir)
    {
      this.curr_dir = test_dir;
      this.SettingsFileName = test_dir + System.IO.Path.DirectorySeparatorChar + "0.sactd";
      bool result = !System.IO.File.Exists(this.SettingsFileName);
      if (result)
      {
        var counter = new CompletionCounter();
        var total_dir = 0;
        counter.done = 0;
        counter.done_lock = new object();
        foreach (string sub_dir in System.IO.Directory.EnumerateDirectories(this.curr_dir))
        {
          var job = new DirectoryJob();
          job.Completion = counter;
          job.dir = sub_dir;
          var worker = new DirectoryWorker();
          worker.Job = job;
          worker.Tester = this.Copy();
          total_dir = total_dir + 1;
          new System.Threading.Thread(worker.RunJob).Start();
        }
        
        // The loop only starts after all threads have been launched, so total_dir holds its final
        // count by then.
        while (true)
        {
          if (counter.done >= total_dir)
            break;
          PABCSystem.PABCSystem.Sleep(10);
        }
      }
      return result;
    }
    
    /// <summary>
    /// Builds a map from section headers to bodies. A header is any line that starts with "#" after
    /// leading spaces, and the whole trimmed line, "#" included, is the key. Following lines are
    /// joined with "\n" until a line starting with "#" or " #", and trailing newlines are trimmed.
    /// Lines before the first header are ignored. A repeated key keeps the later body, so sections
    /// appended later override earlier ones. Example: "#A", "x", "", " #B", "y" yields A→"x" and
    /// B→"y".
    /// </summary>
    internal System.Collections.Generic.Dictionary<string, string> GetSettingsDict()
    {
      bool rd_first_empty_str = false;
      System.Collections.Generic.Dictionary<string, string> dict = new System.Collections.Generic.Dictionary<string, string>();
      string[] lines = PABCSystem.PABCSystem.ReadAllLines(this.SettingsFileName);
      int i = -1;
      string line;
      System.Text.StringBuilder sb;
      string key;
      while (true)
      {
        i++;
        if (i >= lines.Length)
          break;
        line = lines[i];
        if (!line.TrimStart(' ').StartsWith("#"))
          continue;
        sb = new System.Text.StringBuilder();
        key = line;
        while (true)
        {
          i++;
          if (i == lines.Length)
            break;
          line = lines[i];
          // Inside a body, a line ends the section only if it starts with "#" or exactly one space
          // then "#"; lines with more leading spaces are added to the body.
          if (line.StartsWith("#") || rd_first_empty_str || line.StartsWith(" #"))
          {
            i--;
            break;
          }
          
          sb.Append(line);
          sb.Append("\n");
        }
        
        dict[key.TrimStart(' ')] = sb.ToString().TrimEnd(new char[]
          {
            '\n'
          });
      }
      return dict;
    }
    
    /// <summary>
    /// A missing "#MainFName" defaults to "Main.sac". Missing expected sections become null, which
    /// later checks read as "not recorded yet", while an empty section yields "".
    /// </summary>
    internal virtual System.Collections.Generic.Dictionary<string, string> LoadSettings()
    {
      var dict = this.GetSettingsDict();
      if (!dict.TryGetValue("#MainFName", out this.main_fname))
        this.main_fname = "Main.sac";
      
      if (!dict.TryGetValue("#ExpOptCode", out this.exp_opt_code))
        this.exp_opt_code = null;
      
      if (!dict.TryGetValue("#ExpCompErr", out this.exp_comp_err))
        this.exp_comp_err = null;
      return dict;
    }
    
    /// <summary>
    /// Returns the compiled script and its serialized-and-reloaded copy. It returns null when
    /// HandleError handled an exception. TesterException is passed on to the caller.
    /// </summary>
    internal StmParser.Script[] TemplatedCompile()
    {
      StmParser.Script[] result = null;
      
      try
      {
        var compiler = new ScriptCompiler();
        compiler.Owner = this;
        var ep = new MiscData.ExecParams();
        ep.SetDefaults();
        compiler.Params = ep;
        compiler.Params.SupprIO = true;
        
        // A true result is treated as the compile going past TimeToComp.
        if (Program.TimedExecute(compiler.CompileScript, TimeToComp))
          throw new TesterException(string.Format("{0}: Error, compiling took too long!{1}", this.curr_dir, '\n'));
        
        // "#" is escaped as "\#" so no printed line can be read back as a section header. Trailing
        // newlines are trimmed to match how GetSettingsDict stores bodies.
        var str = compiler.CompiledScript.ToString().Replace("#", "\\#").TrimEnd(new char[]
        {
          '\n'
        });
        
        // With no expected code on file, the current output is appended as a new " #ExpOptCode"
        // section and adopted, so later checks compare against it.
        if (this.exp_opt_code == null)
        {
          lock (this)
          {
            System.IO.File.AppendAllText(this.SettingsFileName, "\n" + " #ExpOptCode\n" + str + "\n");
          }
          PABCSystem.PABCSystem.Writeln(string.Format("Warning! .sactd updated for {0}", this.curr_dir));
          this.exp_opt_code = str;
        }
        else if (str != this.exp_opt_code)
        {
          var msg = this.curr_dir + ":" + "\n\n" + "src:" + "\n" + PABCSystem.PABCSystem.ReadAllText(this.curr_dir + System.IO.Path.DirectorySeparatorChar + this.main_fname).Trim(new char[]
          {
            '\n'
          }) + "\n\n\n" + "exp:" + "\n" + this.exp_opt_code + "\n\n\n" + "got:" + "\n" + str + "\n\n" + "\n" + "Update expected code?";
          switch (System.Windows.Forms.MessageBox.Show(msg, "Wrong code", System.Windows.Forms.MessageBoxButtons.YesNoCancel))
          {
            case System.Windows.Forms.DialogResult.Yes:
              
              lock (this)
              {
                System.IO.File.AppendAllText(this.SettingsFileName, "\n" + " #ExpOptCode\n" + str + "\n");
              }
              PABCSystem.PABCSystem.Writeln(string.Format("%Warning! .sactd updated for {0}", this.curr_dir));
              this.exp_opt_code = str;
              break;

            case System.Windows.Forms.DialogResult.Cancel:
              PABCSystem.PABCSystem.Halt();
              break;
          }
        }
        
        // Repeat builds one action that runs Optimize ten times, and all ten passes share one
        // TimeToComp limit.
        var optimize = PABCExtensions.PABCExtensions.Repeat(compiler.CompiledScript.Optimize, 10);
        
        if (Program.TimedExecute(optimize, TimeToComp))
          throw new TesterException(string.Format("{0}: Error, optimizing took too long!{1}", this.curr_dir, '\n'));
        
        var str2 = compiler.CompiledScript.ToString().Replace("#", "\\#").TrimEnd(new char[]
        {
          '\n'
        });
        
        // The same exp_opt_code is checked before optimizing, after optimizing and after
        // reloading, so all three printed forms must match it.
        if (str2 != this.exp_opt_code)
        {
          var msg = this.curr_dir + ":" + "\n\n" + "src:" + "\n" + PABCSystem.PABCSystem.ReadAllText(this.curr_dir + System.IO.Path.DirectorySeparatorChar + this.main_fname).Trim(new char[]
          {
            '\n'
          }) + "\n\n\n" + "exp:" + "\n" + this.exp_opt_code + "\n\n\n" + "got:" + "\n" + str2 + "\n";
          if (System.Windows.Forms.MessageBox.Show(msg, "Wrong code after optimizing", System.Windows.Forms.MessageBoxButtons.OKCancel) == System.Windows.Forms.DialogResult.Cancel)
            PABCSystem.PABCSystem.Halt();
        }
        
        var ms = new System.IO.MemoryStream();
        compiler.CompiledScript.Serialize(ms);
        // The stream is rewound so LoadNew reads the serialized data from its start.
        ms.Position = 0L;
        var loaded_script = StmParser.Script.LoadNew(System.IO.Path.GetFullPath(this.curr_dir + System.IO.Path.DirectorySeparatorChar + this.main_fname), ms, compiler.Params);
        
        var str3 = loaded_script.ToString().Replace("#", "\\#").TrimEnd(new char[]
        {
          '\n'
        });
        
        if (str3 != this.exp_opt_code)
        {
          var msg = this.curr_dir + ":" + "\n\n" + "src:" + "\n" + PABCSystem.PABCSystem.ReadAllText(this.curr_dir + System.IO.Path.DirectorySeparatorChar + this.main_fname).Trim(new char[]
          {
            '\n'
          }) + "\n\n\n" + "exp:" + "\n" + this.exp_opt_code + "\n\n\n" + "got:" + "\n" + str3 + "\n";
          if (System.Windows.Forms.MessageBox.Show(msg, "Wrong code after serializing", System.Windows.Forms.MessageBoxButtons.OKCancel) == System.Windows.Forms.DialogResult.Cancel)
            PABCSystem.PABCSystem.Halt();
        }
        
        // Reaching this point means no exception was raised, so a recorded expected compile error
        // counts as a failure.
        if (this.exp_comp_err != null)
          throw new TesterException(string.Format("{0}: Error, expected error not found{1}", this.curr_dir, '\n'));
        
        result = PABCSystem.PABCSystem.Arr(compiler.CompiledScript, loaded_script);
      }
      catch (TesterException ex)
      {
        // A TesterException is rethrown with the same message so that it bypasses HandleError.
        throw new TesterException(ex.Message);
      }
      catch (System.Exception ex)
      {
        this.HandleError(ex);
      }
      return result;
    }
    
    public Tester() => this.InitState();
    
    public string CurrentDirectory
    {
      get => this.curr_dir;
      set => this.curr_dir = value;
    }
    
    public string SettingsFile
    {
      get => this.SettingsFileName;
      set => this.SettingsFileName = value;
    }
    
    public string WorkingDir
    {
      get => this.curr_dir;
      set => this.curr_dir = value;
    }
    
    public string ExpectedOptCode
    {
      get => this.exp_opt_code;
      set => this.exp_opt_code = value;
    }
    
    public string SettingsPath
    {
      get => this.SettingsFileName;
      set => this.SettingsFileName = value;
    }
    
    public string MainFileName
    {
      get => this.main_fname;
      set => this.main_fname = value;
    }
    
    public string ExpectedCompError
    {
      get => this.exp_comp_err;
      set => this.exp_comp_err = value;
    }
    
    /// <summary>
    /// Compares the innermost exception's message with exp_comp_err. When none is recorded, a
    /// dialog offers to record it. An empty recorded value is filled in without asking. A different
    /// message opens a dialog, and an equal one passes silently. Yes appends a " #ExpCompErr"
    /// section, and Cancel halts.
    /// </summary>
    public void HandleError(System.Exception ex)
    {
      System.Exception e = ex;
      
      while (true)
      {
        if (e.InnerException == null)
          break;
        e = e.InnerException;
      }
      var text = e.Message;
      
      if (this.exp_comp_err == null)
      {
        string msg;
        msg = this.curr_dir + ":" + "\n\n" + "src:" + "\n" + PABCSystem.PABCSystem.ReadAllText(this.curr_dir + System.IO.Path.DirectorySeparatorChar + this.main_fname).Trim(new char[]
        {
          '\n'
        }) + "\n\n\n" + "code:" + "\n" + this.exp_opt_code + "\n\n\n" + "error:" + "\n" + ex.ToString() + "\n\n\n" + "Add this to expected errors?";
        switch (System.Windows.Forms.MessageBox.Show(msg, "Unexpected Exception", System.Windows.Forms.MessageBoxButtons.YesNoCancel))
        {
          case System.Windows.Forms.DialogResult.Yes:
            
            lock (this)
            {
              System.IO.File.AppendAllText(this.SettingsFileName, "\n" + " #ExpCompErr\n" + text + "\n");
            }
            PABCSystem.PABCSystem.Writeln(string.Format("%Warning! .sactd updated for {0}{1}", this.curr_dir, '\n'));
            break;
          
          case System.Windows.Forms.DialogResult.Cancel:
            PABCSystem.PABCSystem.Halt();
            break;
        }
      }
      else if (this.exp_comp_err == "")
      {
        lock (this)
        {
          System.IO.File.AppendAllText(this.SettingsFileName, "\n" + " #ExpCompErr\n" + text + "\n");
        }
        PABCSystem.PABCSystem.Writeln(string.Format("Warning! .sactd updated for {0}{1}", this.curr_dir, '\n'));
      }
      else if (this.exp_comp_err != text)
      {
        var msg = this.curr_dir + ":" + "\n\n" + "src:" + "\n" + PABCSystem.PABCSystem.ReadAllText(this.curr_dir + System.IO.Path.DirectorySeparatorChar + this.main_fname).Trim(new char[]
        {
          '\n'
        }) + "\n\n\n" + "code:" + "\n" + this.exp_opt_code + "\n\n\n" + "exp:" + "\n" + this.exp_comp_err + "\n\n\n" + "got:" + "\n" + text + "\n\n\n" + "error:" + "\n" + ex.ToString() + "\n\n\n" + "Add this to expected errors?";
        switch (System.Windows.Forms.MessageBox.Show(msg, "Wrong error text", System.Windows.Forms.MessageBoxButtons.YesNoCancel))
        {
          case System.Windows.Forms.DialogResult.Yes:
            
            lock (this)
            {
              System.IO.File.AppendAllText(this.SettingsFileName, "\n" + " #ExpCompErr\n" + text + "\n");
            }
            PABCSystem.PABCSystem.Writeln(string.Format("%Warning! .sactd updated for {0}{1}", this.curr_dir, '\n'));
            break;

          case System.Windows.Forms.DialogResult.Cancel:
            PABCSystem.PABCSystem.Halt();
            break;
        }
      }
    }
    
    static Tester()
    {
    }
  }
  
  /// <summary>
  /// Copy returns a new, empty CompTester, so each thread starts from fresh state.
  /// </summary>
  public class CompTester : Tester
  {
    
    public void InitState2()
    {
    }
    
    internal override Tester Copy()
    {
      return new CompTester();
    }
    
    /// <summary>
    /// Starts at TestSuite/TestComp relative to the working directory.
    /// </summary>
    internal void Test() => this.Test(System.IO.Path.Combine("TestSuite", "TestComp"));
    
    /// <summary>
    /// Group directories spread out through StartTesting, and leaf directories load their settings
    /// and compile. Exceptions are printed and not rethrown, so DirectoryWorker always gets to
    /// count the job.
    /// </summary>
    internal override void Test(string dir)
    {
      
      try
      {
        if (this.StartTesting(dir))
          return;
        LoadSettings();
        this.TemplatedCompile();
      }
      catch (TesterException ex)
      {
        PABCSystem.PABCSystem.Writeln(ex.Message);
      }
      catch (System.Exception ex)
      {
        PABCSystem.PABCSystem.Writeln(string.Format("Exception in {0}: {1}", dir, ex));
      }
    }
    
    public CompTester() => this.InitState2();
    
    static CompTester()
    {
    }
  }
  
  /// <summary>
  /// Follows the same steps as Tester.HandleError, but for execution errors. It uses the owner's
  /// expected execution error, writes " #ExpExecErr" sections and locks on Owner. Owner must be
  /// assigned after construction.
  /// </summary>
  public class ExecErrorHandler
  {
    
    public ExecTester Owner;
    public StmParser.Script Script;
    
    public void InitState()
    {
    }
    
    public ExecErrorHandler(StmParser.Script _script)
    {
      this.InitState();
      this.Script = _script;
    }
    
    public void HandleExecError(System.Exception ex)
    {
      System.Exception e = ex;
      
      while (true)
      {
        if (e.InnerException == null)
          break;
        e = e.InnerException;
      }
      var text = e.Message;
      
      if (this.Owner.exp_exec_err == null)
      {
        var msg = this.Owner.curr_dir + ":" + "\n\n" + "src:" + "\n" + PABCSystem.PABCSystem.ReadAllText(this.Owner.curr_dir + System.IO.Path.DirectorySeparatorChar + this.Owner.main_fname).Trim(new char[]
        {
          '\n'
        }) + "\n\n\n" + "code:" + "\n" + this.Owner.exp_opt_code + "\n\n\n" + "error:" + "\n" + ex.ToString() + "\n\n\n" + "Add this to expected errors?";
        switch (System.Windows.Forms.MessageBox.Show(msg, "Unexpected Exception when executing", System.Windows.Forms.MessageBoxButtons.YesNoCancel))
        {
          case System.Windows.Forms.DialogResult.Yes:
            
            lock (this.Owner)
            {
              System.IO.File.AppendAllText(this.Owner.SettingsFileName, "\n" + " #ExpExecErr\n" + text + "\n");
            }
            PABCSystem.PABCSystem.Writeln(string.Format("%Warning! .sactd updated for {0}{1}", this.Owner.curr_dir, '\n'));
            break;
          
          case System.Windows.Forms.DialogResult.Cancel:
            PABCSystem.PABCSystem.Halt();
            break;
        }
      }
      else if (this.Owner.exp_exec_err == "")
      {
        lock (this.Owner)
        {
          System.IO.File.AppendAllText(this.Owner.SettingsFileName, "\n" + " #ExpExecErr\n" + text + "\n");
        }
        PABCSystem.PABCSystem.Writeln(string.Format("Warning! .sactd updated for {0}", this.Owner.curr_dir));
      }
      else if (this.Owner.exp_exec_err != text)
      {
        var msg = this.Owner.curr_dir + ":" + "\n\n" + "src:" + "\n" + PABCSystem.PABCSystem.ReadAllText(this.Owner.curr_dir + System.IO.Path.DirectorySeparatorChar + this.Owner.main_fname).Trim(new char[]
        {
          '\n'
        }) + "\n\n\n" + "code:" + "\n" + this.Owner.exp_opt_code + "\n\n\n" + "exp:" + "\n" + this.Owner.exp_exec_err + "\n\n\n" + "got:" + "\n" + text + "\n\n\n" + "error:" + "\n" + ex.ToString() + "\n\n\n" + "Add this to expected errors?";
        switch (System.Windows.Forms.MessageBox.Show(msg, "Wrong error text", System.Windows.Forms.MessageBoxButtons.YesNoCancel))
        {
          case System.Windows.Forms.DialogResult.Yes:
            
            lock (this.Owner)
            {
              System.IO.File.AppendAllText(this.Owner.SettingsFileName, "\n" + " #ExpExecErr\n" + text + "\n");
            }
            PABCSystem.PABCSystem.Writeln(string.Format("%Warning! .sactd updated for {0}{1}", this.Owner.curr_dir, '\n'));
            break;

          case System.Windows.Forms.DialogResult.Cancel:
            PABCSystem.PABCSystem.Halt();
            break;
        }
      }
    }
    
    protected internal ExecErrorHandler() => this.InitState();
    
    static ExecErrorHandler()
    {
    }
  }
  
  /// <summary>
  /// Output collects text as lines ending in "\n", with "%stoped" and "%susp_called" markers for
  /// stop and suspend events. Host and Output must be assigned before use.
  /// </summary>
  public class ExecOutputRecorder
  {
    
    public ExecErrorHandler Host;
    public System.Text.StringBuilder Output;
    
    public void InitState()
    {
    }
    
    public void ExecuteScript() => this.Host.Script.Execute();
    
    public void OnStopped()
    {
      this.Output.Append("%stoped\n");
    }
    
    public void OnSuspended()
    {
      this.Output.Append("%susp_called\n");
    }
    
    public void WriteLine(string s)
    {
      this.Output.Append(s);
      this.Output.Append("\n");
    }
    
    public ExecOutputRecorder() => this.InitState();
    
    static ExecOutputRecorder()
    {
    }
  }
  
  public class ExecLauncher
  {
    
    public ExecTester Tester;
    public string dir;
    
    public void InitState()
    {
      
      if (string.IsNullOrEmpty(this.dir))
        this.dir = "";
    }
    
    public ExecLauncher(string _dir)
    {
      this.InitState();
      this.dir = _dir;
    }
    
    /// <summary>
    /// Each call binds a new ScriptRunner to this launcher and script, and returns its Run method
    /// as a plain Action.
    /// </summary>
    public System.Action CreateRunner(StmParser.Script script)
    {
      var runner = new ScriptRunner();
      runner.Launcher = this;
      runner.Script = script;
      return runner.Run;
    }
    
    protected internal ExecLauncher() => this.InitState();
    
    static ExecLauncher()
    {
    }
  }
  
  public class ScriptRunner
  {
    
    public StmParser.Script Script;
    public ExecLauncher Launcher;
    
    public void InitState()
    {
    }
    
    /// <summary>
    /// Errors are printed and not rethrown. Other exceptions are tagged with the launcher's
    /// directory.
    /// </summary>
    public void Run()
    {
      
      try
      {
        this.Launcher.Tester.TemplatedExecute(this.Script);
      }
      catch (TesterException ex)
      {
        PABCSystem.PABCSystem.Writeln(ex.Message);
      }
      catch (System.Exception ex)
      {
        PABCSystem.PABCSystem.Writeln(string.Format("Exception in {0}: {1}", this.Launcher.dir, PABCSystem.PABCSystem._ObjectToString(ex)));
      }
    }
    
    public ScriptRunner() => this.InitState();
    
    static ScriptRunner()
    {
    }
  }
}
