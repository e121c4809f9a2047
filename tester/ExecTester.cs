namespace Test
{
  
  public static class Program
  {
    
    public static void Main()
    {
      new CompTester().Test();
      new ExecTester().Test();
    }
    
    // Runs p on a TimedRunner thread; true when it had to be aborted after ms milliseconds
    public static bool TimedExecute(System.Action p, int ms)
    {
      if (p == null)
        return false;
      var r = new TimedRunner();
      r.Work = new TimedAction(p, ms);
      r.exec_thr = new System.Threading.Thread(r.Execute);
      var timer = new System.Threading.Thread(r.AbortAfterTimeout);
      r.exec_thr.Start();
      timer.Start();
      r.exec_thr.Join();
      timer.Abort();
      timer.Join();
      if (r.err != null)
        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(r.err).Throw();
      return r.res;
    }
  }
  
  public class ExecTester : Tester
  {
    
    internal string exp_exec_err;
    internal string exp_otp;
    public const int TimeToExec = 2000;
    
    internal override Tester Copy()
    {
      return new ExecTester();
    }
    
    internal void Test() => this.Test(System.IO.Path.Combine("TestSuite", "TestExec"));
    
    internal override System.Collections.Generic.Dictionary<string, string> LoadSettings()
    {
      var dict = base.LoadSettings();
      if (!dict.TryGetValue("#ExpExecErr", out this.exp_exec_err))
        this.exp_exec_err = null;
      if (!dict.TryGetValue("#ExpOtp", out this.exp_otp))
        this.exp_otp = null;
      return dict;
    }
    
    internal override void Test(string dir)
    {
      
      try
      {
        if (this.StartTesting(dir))
          return;
        LoadSettings();
        var scripts = this.TemplatedCompile();
        if (scripts == null)
          return;
        var launcher = new ExecLauncher(dir);
        launcher.Tester = this;
        foreach (var s in scripts)
          launcher.CreateRunner(s)();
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
    
    internal void TemplatedExecute(StmParser.Script s)
    {
      var handler = new ExecErrorHandler(s);
      handler.Owner = this;
      var rec = new ExecOutputRecorder();
      rec.Host = handler;
      rec.Output = new System.Text.StringBuilder();
      s.otp = rec.WriteLine;
      s.stoped = rec.OnStopped;
      s.susp_called = rec.OnSuspended;
      
      try
      {
        if (Program.TimedExecute(rec.ExecuteScript, TimeToExec))
          throw new TesterException(string.Format("{0}: Error, executing took too long!{1}", this.curr_dir, '\n'));
        if (this.exp_exec_err != null)
          throw new TesterException(string.Format("{0}: Error, expected execution error not found{1}", this.curr_dir, '\n'));
      }
      catch (TesterException)
      {
        throw;
      }
      catch (System.Exception ex)
      {
        handler.HandleExecError(ex);
      }
      
      var otp = rec.Output.ToString().TrimEnd(new char[]
      {
        '\n'
      });
      if (this.exp_otp == null)
      {
        lock (this)
        {
          System.IO.File.AppendAllText(this.SettingsFileName, "\n" + " #ExpOtp\n" + otp + "\n");
        }
        PABCSystem.PABCSystem.Writeln(string.Format("Warning! .sactd updated for {0}", this.curr_dir));
        this.exp_otp = otp;
      }
      else if (otp != this.exp_otp)
      {
        var msg = this.curr_dir + ":" + "\n\n" + "code:" + "\n" + this.exp_opt_code + "\n\n\n" + "exp:" + "\n" + this.exp_otp + "\n\n\n" + "got:" + "\n" + otp + "\n";
        if (System.Windows.Forms.MessageBox.Show(msg, "Wrong output", System.Windows.Forms.MessageBoxButtons.OKCancel) == System.Windows.Forms.DialogResult.Cancel)
          PABCSystem.PABCSystem.Halt();
      }
    }
  }
}
