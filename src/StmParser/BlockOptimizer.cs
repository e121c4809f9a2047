/*
 * Small classes here hold the state that optimizer delegates need: one statement, one checker plus
 * a set of popped containers, one container, or the current block. Their methods read that state
 * as predicates or conversions. Each constructor only calls an empty InitState, so callers must
 * assign the public fields before any method runs. BlockOptimizer gathers the current block, the
 * table of earlier blocks and three sets of variable names, and passes them on to a statement's
 * Optimize or FinalOptimize. opt_proc must be set before OptimizeExprStm or OptimizeContainer is
 * called.
 */
using System.Linq;

namespace StmParser_implementation______
{
  
  public class StmRewriteChecker
  {
    
    public StmParser.StmBase opt_stm;
    
    public void InitState()
    {
    }
    
    /// <summary>
    /// Delegates to the stored statement, so opt_stm must be assigned first or the call throws
    /// NullReferenceException.
    /// </summary>
    public bool RewritesVar(string a)
    {
      return this.opt_stm.DoesRewriteVar(a);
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
    
    /// <summary>
    /// Checks the container's statement variable name against the checker's statement, so both
    /// Checker and Checker.opt_stm must be set.
    /// </summary>
    public bool RewritesContainerVar(ExprStmOptContainer a)
    {
      return this.Checker.opt_stm.DoesRewriteVar(a.Statement.vname);
    }
    
    /// <summary>
    /// Membership is looked up by the container object in the HashSet, using that type's equality.
    /// </summary>
    public bool IsPopped(ExprStmOptContainer a)
    {
      return this.PopedVars.Contains(a);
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
    
    /// <summary>
    /// This method and the two after it make the same case-sensitive, ordinal string comparison
    /// with ==.
    /// </summary>
    public bool VarNameEquals(string a)
    {
      return this.Container.Statement.vname == a;
    }
    
    public bool VarNameMatches(string a)
    {
      return this.Container.Statement.vname == a;
    }
    
    public bool HasVarName(string a)
    {
      return this.Container.Statement.vname == a;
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
    
    /// <summary>
    /// The pair's Key becomes the variable name and its Value the expression, and the statement is
    /// attached to the current block and that block's scr.
    /// </summary>
    public StmParser.ExprStm MakeExprStm(System.Collections.Generic.KeyValuePair<string, ExprParser.OptExprWrapper> a)
    {
      return new StmParser.ExprStm(a.Key, a.Value, this.Context.curr, this.Context.curr.scr);
    }
    
    /// <summary>
    /// Builds the same statement as MakeExprStm, then returns whatever opt_proc turns it into.
    /// </summary>
    public StmParser.StmBase OptimizeExprStm(System.Collections.Generic.KeyValuePair<string, ExprParser.OptExprWrapper> a)
    {
      return this.opt_proc(new StmParser.ExprStm(a.Key, a.Value, this.Context.curr, this.Context.curr.scr));
    }
    
    /// <summary>
    /// Only the keys of prev_bls are passed on, and FinalOptimize also gets OverwrittenVars, which
    /// OptimizeStm does not.
    /// </summary>
    public StmParser.StmBase FinalOptimizeStm(StmParser.StmBase a)
    {
      return a.FinalOptimize(prev_bls.Keys, this.NoValueVars, this.SideEffectVars, this.OverwrittenVars);
    }
    
    public StmParser.StmBase OptimizeStm(StmParser.StmBase a)
    {
      return a.Optimize(prev_bls.Keys, this.NoValueVars, this.SideEffectVars);
    }
    
    public StmParser.StmBase OptimizeContainer(ExprStmOptContainer a)
    {
      return this.opt_proc.Invoke(a.Statement);
    }
    
    public BlockOptimizer() => this.InitState();
    
    static BlockOptimizer()
    {
    }
  }
}
