using System.Linq;

namespace StmParser_implementation______
{
  
  public class StmRewriteChecker
  {
    
    public StmParser.StmBase opt_stm;
    
    public void InitState()
    {
    }
    
    public bool RewritesVar(string a)
    {
      string b = a;
      return this.opt_stm.DoesRewriteVar(b);
    }
    
    public StmRewriteChecker() => this.InitState();
    
    static StmRewriteChecker()
    {
    }
  }
  
  public class RewriteFilter
  {
    
    public StmRewriteChecker Checker;
    public System.Collections.Generic.HashSet<ExprStmOptContainer> PopedVars;
    
    public void InitState()
    {
    }
    
    public bool RewritesContainerVar(ExprStmOptContainer a)
    {
      ExprStmOptContainer b = a;
      return this.Checker.opt_stm.DoesRewriteVar(b.Statement.vname);
    }
    
    public bool IsPopped(ExprStmOptContainer a)
    {
      ExprStmOptContainer b = a;
      return this.PopedVars.Contains(b);
    }
    
    public RewriteFilter() => this.InitState();
    
    static RewriteFilter()
    {
    }
  }
  
  public class VarNameMatcher
  {
    
    public ExprStmOptContainer Container;
    
    public void InitState()
    {
    }
    
    public bool VarNameEquals(string a)
    {
      string b = a;
      return this.Container.Statement.vname == b;
    }
    
    public bool VarNameMatches(string a)
    {
      string b = a;
      return this.Container.Statement.vname == b;
    }
    
    public bool HasVarName(string a)
    {
      string b = a;
      return this.Container.Statement.vname == b;
    }
    
    public VarNameMatcher() => this.InitState();
    
    static VarNameMatcher()
    {
    }
  }
  
  public class BlockContext
  {
    
    public StmParser.StmBlock curr;
    
    public void InitState()
    {
    }
    
    public BlockContext(StmParser.StmBlock _curr)
    {
      this.InitState();
      this.curr = _curr;
    }
    
    protected internal BlockContext() => this.InitState();
    
    static BlockContext()
    {
    }
  }
  
  public class BlockOptimizer
  {
    
    public BlockContext Context;
    public System.Collections.Generic.Dictionary<StmParser.StmBlock, OptBlockBackupData> prev_bls;
    public System.Collections.Generic.HashSet<string> NoValueVars;
    public System.Collections.Generic.HashSet<string> SideEffectVars;
    public System.Collections.Generic.HashSet<string> OverwrittenVars;
    public System.Func<StmParser.StmBase, StmParser.StmBase> opt_proc;
    
    public void InitState()
    {
    }
    
    public StmParser.ExprStm MakeExprStm(System.Collections.Generic.KeyValuePair<string, ExprParser.OptExprWrapper> a)
    {
      System.Collections.Generic.KeyValuePair<string, ExprParser.OptExprWrapper> b = a;
      return new StmParser.ExprStm(b.Key, b.Value, this.Context.curr, this.Context.curr.scr);
    }
    
    public StmParser.StmBase OptimizeExprStm(System.Collections.Generic.KeyValuePair<string, ExprParser.OptExprWrapper> a)
    {
      System.Collections.Generic.KeyValuePair<string, ExprParser.OptExprWrapper> b = a;
      return this.opt_proc(new StmParser.ExprStm(b.Key, b.Value, this.Context.curr, this.Context.curr.scr));
    }
    
    public StmParser.StmBase FinalOptimizeStm(StmParser.StmBase a)
    {
      StmParser.StmBase b = a;
      return b.FinalOptimize(prev_bls.Keys, this.NoValueVars, this.SideEffectVars, this.OverwrittenVars);
    }
    
    public StmParser.StmBase OptimizeStm(StmParser.StmBase a)
    {
      StmParser.StmBase b = a;
      return b.Optimize(prev_bls.Keys, this.NoValueVars, this.SideEffectVars);
    }
    
    public StmParser.StmBase OptimizeContainer(ExprStmOptContainer a)
    {
      ExprStmOptContainer b = a;
      return this.opt_proc.Invoke(b.Statement);
    }
    
    public BlockOptimizer() => this.InitState();
    
    static BlockOptimizer()
    {
    }
  }
}
