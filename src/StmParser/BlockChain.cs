using System.Collections.Generic;
using System.Linq;

namespace StmParser_implementation______
{
  
  public static class StmParser_implementation______
  {
    
    // Optimized statements of blk (they replace blk.stms); the unlabelled continuation blocks after its calls are optimized in place.
    // flag: blk is an entry block nobody else reaches, so it starts with no variables (final optimization).
    public static List<StmParser.StmBase> GetBlockChain(StmParser.StmBlock blk, bool flag)
    {
      // Script computes the flag over a part of the blocks only: check it over all of them (refs of a block cover its continuations)
      flag = flag && blk.lbl != "" && !blk.scr.settings.lib_mode
        && !blk.scr.bls.Values.SelectMany(b => b.GetAllFRefs()).Any(r => !(r is StmParser.StaticStmBlockRef s) || s.bl == blk);
      List<StmParser.StmBase> res;
      try { res = OptimizeBlock(blk, flag); }
      // taking unset variables as null may make an error of a block nobody reaches any more: it is optimized as any other block
      catch (System.Exception) when (flag) { res = OptimizeBlock(blk, false); }
      foreach (var c in blk.Chain().Skip(1))
      {
        // until it stays the same, as Script does for labelled blocks
        for (var n = OptimizeBlock(c, false); n.Count != c.stms.Count || !c.stms.Zip(n, c.scr.AreStmsSame).All(c.scr.PassThroughFlag); n = OptimizeBlock(c, false))
          c.stms = n;
        c.Seal();
      }
      return res;
    }
    
    // names of the variables the statement reads
    internal static IEnumerable<string> Names(StmParser.StmBase s)
      => s.GetAllExprs().SelectMany(e => e.n_vars_names.Concat(e.s_vars_names).Concat(e.o_vars_names));
    
    // true when t can come back to itself (a dynamic ref may lead anywhere)
    static bool Loops(StmParser.StmBlock t)
    {
      var seen = new HashSet<StmParser.StmBlock>();
      var todo = new Stack<StmParser.StmBlock>(new[] { t });
      while (todo.Count != 0)
        foreach (var r in todo.Pop().GetAllFRefs())
          if (!(r is StmParser.StaticStmBlockRef s) || s.bl == t)
            return true;
          else if (s.bl != null && seen.Add(s.bl))
            todo.Push(s.bl);
      return false;
    }
    
    // t may replace a constant jump to it: not yet in the chain, same file, no call at its end, no loop through it
    static bool CanInline(BlockOptimizer o, StmParser.StmBlock blk, StmParser.StmBlock t)
      => t != null && !o.prev_bls.ContainsKey(t) && t.fname == blk.fname && !(t.stms.LastOrDefault() is StmParser.ICallOper)
      && (t.next == null || t.next.lbl != "") && !Loops(t);
    
    static List<StmParser.StmBase> OptimizeBlock(StmParser.StmBlock blk, bool final)
    {
      var o = new BlockOptimizer
      {
        Context = new BlockContext(blk),
        prev_bls = new Dictionary<StmParser.StmBlock, OptBlockBackupData>(),
        NoValueVars = new HashSet<string>(),
        SideEffectVars = new HashSet<string>(),
        OverwrittenVars = final ? new HashSet<string>() : null
      };
      o.opt_proc = final ? (System.Func<StmParser.StmBase, StmParser.StmBase>)o.FinalOptimizeStm : o.OptimizeStm;
      var res = new List<StmParser.StmBase>();
      var var_lst = new List<ExprStmOptContainer>(); // pending assignments of non-literal values, in program order
      var var_once_used = new Dictionary<ExprStmOptContainer, StmParser.StmBase>(); // pending assignment -> its first reader
      var var_replacements = new Dictionary<string, ExprParser.OptExprWrapper>(); // pending assignments of literals
      o.prev_bls[blk] = new OptBlockBackupData(0, var_lst, var_once_used, var_replacements);
      // an emitted assignment is optimized again, unless it reads its own variable: the kinds recorded already describe it after it ran
      System.Func<ExprStmOptContainer, StmParser.StmBase> emit = c => c.used_vars.Contains(c.Statement.vname) ? c.Statement : o.OptimizeContainer(c);
      StmParser.OperConstJump first_jmp = null; // the first jump replaced by the block it leads to
      var src = blk.stms;
      var ended = false;
      for (int i = 0; i < src.Count && !ended; i++)
      {
        var s = src[i];
        if (s == null)
          continue;
        if (s is StmParser.OperConstJump cj && CanInline(o, blk, cj.CalledBlock))
        {
          var t = cj.CalledBlock;
          o.prev_bls[t] = new OptBlockBackupData(res.Count, var_lst, var_once_used, var_replacements);
          first_jmp = first_jmp ?? cj;
          o.Context.curr = t;
          src = t.stms.Append(t.next == null ? (StmParser.StmBase)new StmParser.OperReturn(t) : new StmParser.OperConstJump(t.next, t)).ToList();
          i = -1;
          continue;
        }
        // 1. an assignment that reads a pending value first gets it inlined (unless the value reads its own variable)
        var reads = new HashSet<string>(Names(s));
        if (s is StmParser.ExprStm)
          foreach (var c in var_lst)
            if (reads.Any(new VarNameMatcher { Container = c }.VarNameEquals) && !c.used_vars.Contains(c.Statement.vname) && !var_once_used.ContainsKey(c))
              var_once_used[c] = s;
        // 2. literals it reads
        var lits = var_replacements.Where(kv => reads.Contains(kv.Key)).Select(o.MakeExprStm).ToList();
        // 3. emit the pending assignments that must run before it; all of them and the literals before a jump
        var rf = new RewriteFilter { PopedVars = new HashSet<ExprStmOptContainer>() };
        res.AddRange(ExprStmOptContainer.GetVarChain(rf.PopedVars, var_lst, s, var_once_used).Select(emit));
        var_lst.RemoveAll(rf.IsPopped);
        if (s is StmParser.IContextJumpOper)
        {
          res.AddRange(var_replacements.Select(o.OptimizeExprStm));
          var_replacements.Clear();
        }
        // 4. substitute and optimize
        var inl = lits.Concat(var_lst.Where(c => var_once_used.TryGetValue(c, out var u) && u == s).Select(c => c.Statement));
        var s2 = ExprStmOptContainer.GetFinalVarChain(new List<StmParser.StmBase> { s }, inl, o.opt_proc).FirstOrDefault();
        if (s2 != null)
        {
          // 5. pending assignments it overwrites are dead
          rf.Checker = new StmRewriteChecker { opt_stm = s2 };
          foreach (var c in var_lst.Where(rf.RewritesContainerVar).ToList())
          {
            var_lst.Remove(c);
            var_once_used.Remove(c);
          }
          foreach (var k in var_replacements.Keys.Where(rf.Checker.RewritesVar).ToList())
            var_replacements.Remove(k);
          // 6. keep assignments pending, emit the rest
          if (s2 is StmParser.ExprStm es)
            if (es.e.GetMain() is ExprParser.IOptLiteralExpr)
              var_replacements[es.vname] = es.e;
            else
              var_lst.Add(new ExprStmOptContainer(es));
          else
          {
            res.Add(s2);
            ended = s2 is StmParser.IContextJumpOper;
          }
        }
        // too big: undo the inlining, keep the first jump
        if (first_jmp != null && res.Count + var_lst.Count + var_replacements.Count > blk.scr.settings.max_block_size)
        {
          var bk = o.prev_bls[first_jmp.CalledBlock];
          o.Context.curr = blk;
          res.RemoveRange(bk.StmListIndex, res.Count - bk.StmListIndex);
          res.AddRange(bk.var_lst.Select(c => c.Statement));
          res.AddRange(bk.var_replacements.Select(o.MakeExprStm));
          res.Add(first_jmp);
          ended = true;
        }
      }
      if (!ended)
      {
        res.AddRange(ExprStmOptContainer.GetVarChain(new HashSet<ExprStmOptContainer>(), var_lst, null, var_once_used).Select(emit));
        res.AddRange(var_replacements.Select(o.OptimizeExprStm));
      }
      res.RemoveAll(a => a == null);
      // unchanged statements stay the same objects
      for (int i = 0; i < res.Count && i < blk.stms.Count; i++)
        if (blk.stms[i] != null && blk.stms[i].IsSame(res[i]))
          res[i] = blk.stms[i];
      return res;
    }
  }
  
  // Pending assignments that must be emitted before poped_by (all of them when it is null or not an assignment), with what they need first.
  public class ExprStmChainIterator : IEnumerable<ExprStmOptContainer>
  {
    
    public HashSet<ExprStmOptContainer> done;
    public List<ExprStmOptContainer> lst;
    public StmParser.StmBase poped_by;
    public Dictionary<ExprStmOptContainer, StmParser.StmBase> var_once_used;
    
    public IEnumerator<ExprStmOptContainer> GetEnumerator()
    {
      var reads = poped_by is StmParser.ExprStm ? new HashSet<string>(StmParser_implementation______.Names(poped_by)) : null;
      for (int i = 0; i < lst.Count; i++)
      {
        var c = lst[i];
        if (done.Contains(c))
          continue;
        // a barrier, a second read, or an overwritten input
        var need = reads == null || reads.Contains(c.Statement.vname) && !(var_once_used.TryGetValue(c, out var u) && u == poped_by);
        if (!need && c.used_vars.Any(new PoppedByChecker(poped_by).RewritesVar))
          need = c.param_overriten = true;
        if (!need)
          continue;
        foreach (var d in ExprStmOptContainer.GetVarChain(done, lst.GetRange(0, i), c.Statement, var_once_used))
          yield return d;
        done.Add(c);
        yield return c;
      }
    }
    
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
  }
  
  // stms with the values of vars (latest first) substituted, optimized by opt_proc; removed statements are skipped.
  public class InlinedStatementIterator : IEnumerable<StmParser.StmBase>
  {
    
    public List<StmParser.StmBase> stms;
    public IEnumerable<StmParser.ExprStm> vars;
    public System.Func<StmParser.StmBase, StmParser.StmBase> opt_proc;
    
    public IEnumerator<StmParser.StmBase> GetEnumerator()
    {
      foreach (var s0 in stms)
      {
        var s = s0;
        foreach (var v in vars.Reverse())
          s = s?.ReplaceVar(v.vname, v.e.GetMain(), v.e.n_vars_names, v.e.s_vars_names, v.e.o_vars_names);
        if (s != null && (s = opt_proc(s)) != null)
          yield return s;
      }
    }
    
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
  }
}
