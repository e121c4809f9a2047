/*
 * Implements the jump and call statements of the statement-block interpreter. At run time each
 * statement supplies actions through GetCalc, and Calc writes the block to run next into
 * ExecutingContext.next. The call forms first push the current ec.next, so execution can later
 * return to it. Statements holding a StmBlockRef resolve their target on each run. During
 * Optimize, FinalOptimize and ReplaceVar they rebuild themselves through Simplify, becoming
 * fixed-block forms once the reference turns static. Wrapped forms become const forms when
 * StmBase.CheckCanUnwrapJumpCall_If allows it. Save writes two tag bytes and then the operands,
 * while the static Load methods read only the operands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExprParser;

namespace StmParser
{
    /// <summary>
    /// Безусловный переход на обёртку блока
    /// </summary>
    public sealed class OperWrapedJump : OperStmBase, IJumpOper, IJumpCallOper, IContextJumpOper, IFileRefStm
    {
        /// <summary>
        /// Target block. It stays null when Load reads id -1, and Optimize then turns this
        /// statement into OperReturn for bl.
        /// </summary>
        public StmBlock CalledBlock;

        internal void Calc(ExecutingContext ec)
        {
            // Only the next block is overwritten. Unlike the call forms nothing is pushed, so no
            // return point is kept.
            ec.next = CalledBlock;
        }

        public IEnumerable<StmBlockRef> GetRefs()
        {
            return new StmBlockRef[]
                {
                    new StaticStmBlockRef(CalledBlock)
                };
        }

        public OperWrapedJump(StmBlock CalledBlock, StmBlock bl)
        {
            this.CalledBlock = CalledBlock;
            this.bl = bl;
            // The script is taken from the owning block, so bl must not be null.
            this.scr = bl.scr;
        }

        public override bool IsSame(StmBase stm)
        {
            return (stm is OperWrapedJump) && ((stm as OperWrapedJump).CalledBlock == CalledBlock);
        }

        public override StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            // A null target becomes OperReturn. Otherwise the previous blocks are checked with
            // CheckCanUnwrapJumpCall_If: if unwrapping is allowed, the result is an OperConstJump
            // to the same block, and if not, this statement is kept unchanged.
            if (CalledBlock != null)
                if (StmBase.CheckCanUnwrapJumpCall_If(prev_bls.ToList(),new StaticStmBlockRef(CalledBlock)))
                    return new OperConstJump(CalledBlock, bl);
                else
                    return this;
            else
                return new OperReturn(bl);
        }

        public override void Save(System.IO.BinaryWriter bw)
        {
            base.Save(bw);
            // Statement kind comes first, then jump kind ST_JMP_W. Load below reads only the id
            // that follows, so both tag bytes are consumed before it is called.
            bw.Write((byte)StmType.ST_JMP);
            bw.Write((byte)JumpType.ST_JMP_W);
            CalledBlock.SaveId(bw);
        }

        public static OperStmBase Load(System.IO.BinaryReader br, StmBlock[] bls)
        {
            OperWrapedJump o = new OperWrapedJump();
            // Id -1 leaves CalledBlock null, and any other id outside 0..bls.Length-1 throws
            // InvalidStmBlIdException. Example: with 4 blocks, id 3 resolves to bls[3] and id 4
            // throws.
            int id = br.ReadInt32();
            if (id != -1)
                if (id >= 0 && id < bls.Length)
                    o.CalledBlock = bls[id];
                else
                    throw new InvalidStmBlIdException(id, bls.Length);
            return o;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            // A single action is enough here, because the target is fixed and needs no evaluation
            // before Calc.
            return new Action<ExecutingContext>[]
                {
                    Calc
                };
        }

        public override string ToString()
        {
            return string.Format("Jump {0} [Wrapped]", new StaticStmBlockRef(CalledBlock).ToString());
        }

        protected internal OperWrapedJump() {}
    }
  }

namespace StmParser
{
    /// <summary>
    /// Calls a fixed block. OperWrapedCall produces it when unwrapping is allowed, and OperCall
    /// produces it when its reference becomes static.
    /// </summary>
    public sealed class OperConstCall : OperStmBase, ICallOper, IJumpCallOper, IContextJumpOper, IFileRefStm
    {
        public StmBlock CalledBlock;

        internal void Calc(ExecutingContext ec)
        {
            // The current ec.next, the block that would have run after this one, is pushed before
            // redirecting, so it becomes the return point.
            ec.Push(ec.next);
            ec.next = CalledBlock;
        }

        public IEnumerable<StmBlockRef> GetRefs()
        {
            return new StmBlockRef[]
                {
                    new StaticStmBlockRef(CalledBlock)
                };
        }

        public OperConstCall(StmBlock CalledBlock, StmBlock bl)
        {
            this.CalledBlock = CalledBlock;
            this.bl = bl;
            this.scr = bl.scr;
        }

        public override bool IsSame(StmBase stm)
        {
            return (stm is OperConstCall) && ((stm as OperConstCall).CalledBlock == CalledBlock);
        }

        public override StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            // A null target gives null instead of a statement. A fixed target has nothing left to
            // optimize.
            return CalledBlock != null ? this : null;
        }

        public override void Save(System.IO.BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)StmType.ST_JMP);
            // Tagged ST_CALL_C, so that on reading it is told apart from the wrapped call
            // ST_CALL_W, whose operand layout is identical.
            bw.Write((byte)JumpType.ST_CALL_C);
            CalledBlock.SaveId(bw);
        }

        public static OperStmBase Load(System.IO.BinaryReader br, StmBlock[] bls)
        {
            OperConstCall o = new OperConstCall();
            // Id -1 leaves the target null, which Optimize later turns into null. An id outside
            // the table throws.
            int id = br.ReadInt32();
            if (id != -1)
                if (id >= 0 && id < bls.Length)
                    o.CalledBlock = bls[id];
                else
                    throw new InvalidStmBlIdException(id, bls.Length);
            return o;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
                {
                    Calc
                };
        }

        public override string ToString()
        {
            return string.Format("Call {0} [Const]", new StaticStmBlockRef(CalledBlock).ToString());
        }

        protected internal OperConstCall() {}
    }
  }

namespace StmParser
{
    /// <summary>
    /// Вызов обёртки блока
    /// </summary>
    public sealed class OperWrapedCall : OperStmBase, ICallOper, IJumpCallOper, IContextJumpOper, IFileRefStm
    {
        public StmBlock CalledBlock;

        internal void Calc(ExecutingContext ec)
        {
            // The return point is pushed first, exactly as in OperConstCall. The two differ only
            // in how they are optimized and tagged.
            ec.Push(ec.next);
            ec.next = CalledBlock;
        }

        public IEnumerable<StmBlockRef> GetRefs()
        {
            return new StmBlockRef[]
                {
                    new StaticStmBlockRef(CalledBlock)
                };
        }

        public OperWrapedCall(StmBlock CalledBlock, StmBlock bl)
        {
            this.CalledBlock = CalledBlock;
            this.bl = bl;
            this.scr = bl.scr;
        }

        public override bool IsSame(StmBase stm)
        {
            return (stm is OperWrapedCall) && ((stm as OperWrapedCall).CalledBlock == CalledBlock);
        }

        public override StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            // The nested conditional reads as follows: a null target gives null; if unwrapping is
            // allowed, the result is an OperConstCall to the same block; otherwise this statement
            // is kept.
            return CalledBlock != null ? StmBase.CheckCanUnwrapJumpCall_If(prev_bls.ToList(),new StaticStmBlockRef(CalledBlock)) ? new OperConstCall(CalledBlock, bl) : this : null;
        }

        public override void Save(System.IO.BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)StmType.ST_JMP);
            bw.Write((byte)JumpType.ST_CALL_W);
            CalledBlock.SaveId(bw);
        }

        public static OperStmBase Load(System.IO.BinaryReader br, StmBlock[] bls)
        {
            OperWrapedCall o = new OperWrapedCall();
            int id = br.ReadInt32();
            if (id != -1)
                if (id >= 0 && id < bls.Length)
                    o.CalledBlock = bls[id];
                else
                    throw new InvalidStmBlIdException(id, bls.Length);
            return o;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
                {
                    Calc
                };
        }

        public override string ToString()
        {
            return string.Format("Call {0} [Wrapped]", new StaticStmBlockRef(CalledBlock).ToString());
        }

        protected internal OperWrapedCall() {}
    }
  }

namespace StmParser
{
    /// <summary>
    /// Jumps to a block named by a StmBlockRef, which is resolved on every execution, so the target
    /// may depend on run-time values.
    /// </summary>
    public sealed class OperJump : OperStmBase, IJumpOper, IJumpCallOper, IContextJumpOper, IFileRefStm
    {
        public StmBlockRef CalledBlock;

        internal void Calc(ExecutingContext ec)
        {
            // The reference is resolved against the executing script each time Calc runs.
            ec.next = CalledBlock.GetBlock(ec.scr);
        }

        public IEnumerable<StmBlockRef> GetRefs()
        {
            return new StmBlockRef[]
                {
                    CalledBlock
                };
        }

        public OperJump(StmBlock bl, string[] par)
        {
            // In the parser form, par[1] names the target, so at least two entries are required.
            // The name becomes a DynamicStmBlockRef relative to bl.fname.
            if (par.Length < 2)
                throw new InsufficientStmParamCount(bl.scr, 2, par);
            this.CalledBlock = new DynamicStmBlockRef(new DInputSValue(par[1]), bl.fname);
        }

        public OperJump(StmBlockRef CalledBlock, StmBlock bl)
        {
            this.CalledBlock = CalledBlock;
            this.bl = bl;
            this.scr = bl.scr;
        }

        public override bool IsSame(StmBase stm)
        {
            return (stm is OperJump) && (CalledBlock.IsSame((stm as OperJump).CalledBlock));
        }
        
        public StmBase Simplify(StmBlockRef nCalledBlock)
        {
            // A static reference becomes OperConstJump, which is then optimized with all-null
            // arguments.
            if (nCalledBlock is StaticStmBlockRef)
            {
                var nscr = nCalledBlock as StaticStmBlockRef;
                return new OperConstJump(nscr.bl, bl).Optimize(null, null, null);
            }
            // References are compared by identity: if the pass returned the same instance, this
            // statement is reused, and any new instance yields a new OperJump.
            if (CalledBlock == nCalledBlock)
            return this;
            else return new OperJump(nCalledBlock, bl);
        }

        public override StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            // prev_bls is ignored. Only the reference is optimized, against the variable sets.
            return Simplify(CalledBlock.Optimize(scr, nvn, svn));
        }

        public override StmBase FinalOptimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(CalledBlock.FinalOptimize(scr, nvn, svn, ovn));
        }

        public override StmBase ReplaceVar(string vname, OptExprBase oe, string[] envn, string[] esvn, string[] eovn)
        {
            // Substitution happens inside the reference, and Simplify turns the jump into a fixed
            // one if the reference comes back static.
            return Simplify(CalledBlock.ReplaceVar(vname, oe, envn, esvn, eovn));
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return CalledBlock.GetAllExprs();
        }

        public override void Save(System.IO.BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)StmType.ST_JMP);
            bw.Write((byte)JumpType.ST_JMP);
            // The reference serializes itself, and Load mirrors this by calling StmBlockRef.Load
            // with the same block table.
            CalledBlock.Save(bw);
        }

        public static OperStmBase Load(System.IO.BinaryReader br, StmBlock[] bls)
        {
            OperJump o = new OperJump();
            o.CalledBlock = StmBlockRef.Load(br, bls);
            return o;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            // The reference's own action is placed ahead of Calc in the returned array.
            return new Action<ExecutingContext>[]
                {
                    CalledBlock.GetCalc(),
                    Calc
                };
        }

        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("Jump ");
            sb.Append(CalledBlock.ToString());
            // Adds type comments for the variables used by the target expression.
            AddVarTypesComments(sb, CalledBlock.GetAllExprs());
            return sb.ToString();
        }

        protected internal OperJump() {}
    }
  }

namespace StmParser
{
    /// <summary>
    /// Two-way branch: it compares LeftExpr with RightExpr using compr, then goes to CalledBlock1
    /// when the comparison holds and to CalledBlock2 otherwise.
    /// </summary>
    public sealed class OperJumpIf : OperStmBase, IJumpOper, IJumpCallOper, IContextJumpOper, IFileRefStm
    {
        public OptExprWrapper LeftExpr;
        public OptExprWrapper RightExpr;
        public comprT compr;
        public StmBlockRef CalledBlock1;
        public StmBlockRef CalledBlock2;

        internal void Calc(ExecutingContext ec)
        {
            object o1 = LeftExpr.Calc(ec.nvs, ec.svs);
            object o2 = RightExpr.Calc(ec.nvs, ec.svs);
            // A false comparison selects CalledBlock2. Only the chosen reference is resolved.
            ec.next = (!comp_obj(o1,o2)) ? CalledBlock2.GetBlock(ec.scr) : CalledBlock1.GetBlock(ec.scr);
        }

        public IEnumerable<StmBlockRef> GetRefs()
        {
            return new StmBlockRef[]
                {
                    CalledBlock1,
                    CalledBlock2
                };
        }

        public OperJumpIf(StmBlock bl, string[] par)
        {
            // Parser layout: par[1] is the left expression, par[2] the sign, par[3] the right
            // expression, par[4] the block if true and par[5] the block if false. Fewer than 6
            // entries throw.
            if (par.Length < 6)
                throw new InsufficientStmParamCount(bl.scr, 6, par);
            // The sign must be exactly one character, so a two-character sign such as "<=" is
            // rejected here. Only '=', '<' and '>' pass the switch.
            if (par[2].Length != 1)
                throw new InvalidCompNameException(bl.scr, par[2]);
            switch (par[2][0])
            {
                case '=':
                    compr = comprT.equ;
                    break;
                case '<':
                    compr = comprT.less;
                    break;
                case '>':
                    compr = comprT.more;
                    break;
                default:
                    throw new InvalidCompNameException(bl.scr, par[2]);

            }
            LeftExpr = OptExprWrapper.FromExpr(Expr.FromString(par[1]), null);
            RightExpr = OptExprWrapper.FromExpr(Expr.FromString(par[3]), null);
            CalledBlock1 = new DynamicStmBlockRef(new DInputSValue(par[4]), bl.fname);
            CalledBlock2 = new DynamicStmBlockRef(new DInputSValue(par[5]), bl.fname);
        }

        public OperJumpIf(OptExprWrapper e1, OptExprWrapper e2, comprT compr, StmBlockRef CalledBlock1, StmBlockRef CalledBlock2, StmBlock bl)
        {
            this.LeftExpr = e1;
            this.RightExpr = e2;
            this.compr = compr;
            this.CalledBlock1 = CalledBlock1;
            this.CalledBlock2 = CalledBlock2;
            this.bl = bl;
            this.scr = bl.scr;
        }

        /// <summary>
        /// Equal only if the other statement is an OperJumpIf matching in both operands, the
        /// comparison kind and both targets.
        /// </summary>
        public override bool IsSame(StmBase stm)
        {
            return
            (stm is OperJumpIf) &&
            (LeftExpr.IsSame((stm as OperJumpIf).LeftExpr) &&
            RightExpr.IsSame((stm as OperJumpIf).RightExpr) &&
            compr == (stm as OperJumpIf).compr &&
            CalledBlock1.IsSame((stm as OperJumpIf).CalledBlock1) &&
            CalledBlock2.IsSame((stm as OperJumpIf).CalledBlock2));
        }
        
        /// <summary>
        /// A numeric comparison is used only when both values are double. Any other pair, including
        /// a double with a string, is compared as text through ObjToStr.
        /// </summary>
        internal bool comp_obj(object o1, object o2)
        {
            bool res = false;
            if (o1 is double && o2 is double)
                switch (compr)
                {
                    case comprT.equ:
                        // Two NaN values count as equal, which == alone would not give. With NaN
                        // on either side, less and more stay false.
                        res = (((double)o1) == ((double)o2)) || (double.IsNaN((double)o1) && double.IsNaN((double)o2));
                        break;
                    case comprT.less:
                        res = ((double)o1) < ((double)o2);
                        break;
                    case comprT.more:
                        res = ((double)o1) > ((double)o2);
                        break;
                }
            else
                switch (compr)
                {
                    case comprT.equ:
                        res = ObjToStr(o1) == ObjToStr(o2);
                        break;
                    case comprT.less:
                        // Text ordering uses string.CompareTo, not numeric order. For example,
                        // "10" against "2" compares '1' with '2', so "10" < "2" holds while 10.0 <
                        // 2.0 does not.
                        res = (ObjToStr(o1).CompareTo(ObjToStr(o2)) < 0);
                        break;
                    case comprT.more:
                        res = (ObjToStr(o1).CompareTo(ObjToStr(o2)) > 0);
                        break;
                }
            return res;
        }

        public StmBase Simplify(IEnumerable<StmBlock> prev_bls, OptExprWrapper ne1, OptExprWrapper ne2, StmBlockRef nCalledBlock1, StmBlockRef nCalledBlock2, Func<StmBase, StmBase> optf)
        {
            // The branch is folded only when prev_bls is non-null and both optimized operands are
            // literals. It is then decided now and replaced by an unconditional jump, which goes
            // through optf.
            if (prev_bls != null && ne1.GetMain() is IOptLiteralExpr && ne2.GetMain() is IOptLiteralExpr)
            {
                StmBlockRef calc_bl = (comp_obj(ne1.GetMain().GetRes(), ne2.GetMain().GetRes())) ? nCalledBlock1 : nCalledBlock2;
                // A static target gives OperWrapedJump unless jci_aggressive_unwrap is set. With
                // the setting on, or with a dynamic target, an OperJump is built instead, and its
                // own Simplify can make it OperConstJump.
                if (calc_bl is StaticStmBlockRef && !(scr.settings.jci_aggressive_unwrap))
                {
                   var nscr = calc_bl as StaticStmBlockRef;
                    return optf(new OperWrapedJump(nscr.bl, bl));
                }
                else return optf(new OperJump(calc_bl, bl));
            }
            else
            {
                // All four parts are compared by identity, so the statement is reused only if no
                // pass returned a new instance.
                if ((LeftExpr == ne1) && (RightExpr == ne2) && (CalledBlock1 == nCalledBlock1) && (CalledBlock2 == nCalledBlock2))
                    return this;
                else return new OperJumpIf(ne1, ne2, compr, nCalledBlock1, nCalledBlock2, bl);
            }
        }

        public override StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            // The context carries prev_bls and the variable sets, so that d.OptimizeStatement can
            // serve as the one-argument optf for the folded jump.
            OptimizeJumpContext d = new OptimizeJumpContext(prev_bls, nvn, svn);
            return Simplify(d.prev_bls, LeftExpr.Optimize(d.VarNames, d.StaticVarNames), RightExpr.Optimize(d.VarNames, d.StaticVarNames), CalledBlock1.Optimize(scr, d.VarNames, d.StaticVarNames), CalledBlock2.Optimize(scr, d.VarNames, d.StaticVarNames), d.OptimizeStatement);
        }

        public override StmBase FinalOptimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            FinalOptimizeJumpContext d = new FinalOptimizeJumpContext(prev_bls, nvn, svn, ovn);
            return Simplify(d.prev_bls, LeftExpr.FinalOptimize(d.VarNames, d.StaticVarNames, d.OuterVarNames), RightExpr.FinalOptimize(d.VarNames, d.StaticVarNames, d.OuterVarNames), CalledBlock1.FinalOptimize(scr, d.VarNames, d.StaticVarNames, d.OuterVarNames), CalledBlock2.FinalOptimize(scr, d.VarNames, d.StaticVarNames, d.OuterVarNames), d.FinalOptimizeStatement);
        }

        public override StmBase ReplaceVar(string vname, OptExprBase oe, string[] envn, string[] esvn, string[] eovn)
        {
            // Null prev_bls and an identity delegate are passed, so substitution rewrites operands
            // and targets but never folds the branch.
            return Simplify(null, LeftExpr.ReplaceVar(vname, oe, envn, esvn, eovn), RightExpr.ReplaceVar(vname, oe, envn, esvn, eovn), CalledBlock1.ReplaceVar(vname, oe, envn, esvn, eovn), CalledBlock2.ReplaceVar(vname, oe, envn, esvn, eovn), a => a);
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            // The order is both targets' expressions first, then the left and right operands.
            return CalledBlock1.GetAllExprs().Concat(CalledBlock2.GetAllExprs()).Concat(new OptExprWrapper[] { LeftExpr }).Concat(new OptExprWrapper[] { RightExpr });
        }

        public override void Save(System.IO.BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)StmType.ST_JMP);
            // After the tags, the layout is left expression, comparison byte, right expression,
            // true target, false target. Load reads in the same order.
            bw.Write((byte)JumpType.ST_JI);
            LeftExpr.Save(bw);
            bw.Write((byte)this.compr);
            RightExpr.Save(bw);
            CalledBlock1.Save(bw);
            CalledBlock2.Save(bw);
        }

        public static OperStmBase Load(System.IO.BinaryReader br, StmBlock[] bls)
        {
            OperJumpIf o = new OperJumpIf();
            o.LeftExpr = OptExprWrapper.Load(br);
            byte comprid = br.ReadByte();
            // The comparison byte is validated, and any value outside the three kinds throws
            // InvalidComprTException.
            switch (comprid)
            {
                case (byte)comprT.equ:
                    o.compr = comprT.equ;
                    break;
                case (byte)comprT.less:
                    o.compr = comprT.less;
                    break;
                case (byte)comprT.more:
                    o.compr = comprT.more;
                    break;
                default:
                    throw new InvalidComprTException(comprid);
            }
            o.RightExpr = OptExprWrapper.Load(br);
            o.CalledBlock1 = StmBlockRef.Load(br, bls);
            o.CalledBlock2 = StmBlockRef.Load(br, bls);
            return o;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            // Both references contribute their actions ahead of Calc, even though Calc resolves
            // only one of them.
            return new Action<ExecutingContext>[]
                {
                    CalledBlock1.GetCalc(),
                    CalledBlock2.GetCalc(),
                    Calc
                };
        }
        
        public string GetComprStr()
        {
            // Unknown comparison values yield an empty string.
            string scompr = "";
            switch (compr)
            {
                case comprT.less:
                    scompr = "<";
                    break;
                case comprT.equ:
                    scompr = "=";
                    break;
                case comprT.more:
                    scompr = ">";
                    break;
            }
            return scompr;
        }

        public override string ToString()
        {
            var operands = new OptExprWrapper[]
            {
                LeftExpr,
                RightExpr
            };
            var sb = new System.Text.StringBuilder();
            sb.Append("JumpIf ");
            sb.Append(LeftExpr.ToString()); sb.Append(" "); sb.Append(GetComprStr()); sb.Append(" "); sb.Append(RightExpr.ToString()); sb.Append(" "); sb.Append(CalledBlock1.ToString()); sb.Append(" "); sb.Append(CalledBlock2.ToString());
            // Type comments cover both operands and the expressions of both targets.
            AddVarTypesComments(sb, operands.Concat(CalledBlock1.GetAllExprs()).Concat(CalledBlock2.GetAllExprs()));
            return sb.ToString();
        }

        protected internal OperJumpIf() {}
    }
  }

namespace StmParser
{
    /// <summary>
    /// Calls a block named by a StmBlockRef: it pushes a return point and resolves the target on
    /// every run.
    /// </summary>
    public sealed class OperCall : OperStmBase, ICallOper, IJumpCallOper, IContextJumpOper, IFileRefStm
    {
        public StmBlockRef CalledBlock;

        internal void Calc(ExecutingContext ec)
        {
            // The return point is pushed before the new target is resolved and assigned.
            ec.Push(ec.next);
            ec.next = CalledBlock.GetBlock(ec.scr);
        }

        public IEnumerable<StmBlockRef> GetRefs()
        {
            return new StmBlockRef[]
                {
                    CalledBlock
                };
        }

        public OperCall(StmBlock bl, string[] par)
        {
            if (par.Length < 2)
                throw new InsufficientStmParamCount(bl.scr, 2, par);
            this.CalledBlock = new DynamicStmBlockRef(new DInputSValue(par[1]), bl.fname);
        }

        public OperCall(StmBlockRef CalledBlock, StmBlock bl)
        {
            this.CalledBlock = CalledBlock;
            this.bl = bl;
            this.scr = bl.scr;
        }

        public override bool IsSame(StmBase stm)
        {
            return (stm is OperCall) && (CalledBlock.IsSame((stm as OperCall).CalledBlock));
        }

        public StmBase Simplify(StmBlockRef nCalledBlock)
        {
            if (nCalledBlock is StaticStmBlockRef)
            {
                var nscr = nCalledBlock as StaticStmBlockRef;
                // A static reference with a null block turns the whole statement into null.
                // Otherwise the result is an OperConstCall, returned without a further optimize
                // step, unlike OperJump.
                return nscr.bl != null ? new OperConstCall(nscr.bl, bl) : null;
            }
            if (CalledBlock == nCalledBlock)
            return this;
            else return new OperCall(nCalledBlock, bl);
        }

        public override StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(CalledBlock.Optimize(scr, nvn, svn));
        }

        public override StmBase FinalOptimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(CalledBlock.FinalOptimize(scr, nvn, svn, ovn));
        }

        public override StmBase ReplaceVar(string vname, OptExprBase oe, string[] envn, string[] esvn, string[] eovn)
        {
            // Substitution goes into the reference, and a reference that comes back static makes
            // this a fixed call.
            return Simplify(CalledBlock.ReplaceVar(vname, oe, envn, esvn, eovn));
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return CalledBlock.GetAllExprs();
        }

        public override void Save(System.IO.BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)StmType.ST_JMP);
            bw.Write((byte)JumpType.ST_CALL);
            CalledBlock.Save(bw);
        }

        public static OperStmBase Load(System.IO.BinaryReader br, StmBlock[] bls)
        {
            OperCall o = new OperCall();
            o.CalledBlock = StmBlockRef.Load(br, bls);
            return o;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
                {
                    CalledBlock.GetCalc(),
                    Calc
                };
        }

        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("Call "); sb.Append(CalledBlock.ToString()); AddVarTypesComments(sb,CalledBlock.GetAllExprs());
            return sb.ToString();
        }

        protected internal OperCall() {}
    }
}
