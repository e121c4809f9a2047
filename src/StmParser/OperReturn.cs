using System;
using System.Collections.Generic;

namespace StmParser
{
    /// <summary>
    /// Безусловный переход на известный блок
    /// </summary>
    public sealed class OperConstJump : OperStmBase, IJumpOper, IJumpCallOper, IContextJumpOper, IFileRefStm
    {
        public StmBlock CalledBlock;

        internal void Calc(ExecutingContext ec)
        {
            ec.next = CalledBlock;
        }

        public IEnumerable<StmBlockRef> GetRefs()
        {
            return new StmBlockRef[]
                {
                    new StaticStmBlockRef(CalledBlock)
                };
        }

        public OperConstJump(StmBlock CalledBlock, StmBlock bl)
        {
            this.CalledBlock = CalledBlock;
            this.bl = bl;
            this.scr = bl.scr;
        }

        public override bool IsSame(StmBase stm)
        {
            return (stm is OperConstJump) && ((stm as OperConstJump).CalledBlock == CalledBlock);
        }

        // A jump to no block is a return
        public override StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            return CalledBlock != null ? this : (StmBase)new OperReturn(bl);
        }

        public override void Save(System.IO.BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)StmType.ST_JMP);
            bw.Write((byte)JumpType.ST_JMP_C);
            if (CalledBlock != null) CalledBlock.SaveId(bw); else bw.Write(-1);
        }

        public static OperStmBase Load(System.IO.BinaryReader br, StmBlock[] bls)
        {
            OperConstJump o = new OperConstJump();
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
            return string.Format("Jump {0} [Const]", new StaticStmBlockRef(CalledBlock).ToString());
        }

        protected internal OperConstJump() {}
    }
}

namespace StmParser
{
    /// <summary>
    /// Возврат из блока (переход в никуда)
    /// </summary>
    public sealed class OperReturn : OperStmBase, IJumpOper, IJumpCallOper, IContextJumpOper
    {
        internal void Calc(ExecutingContext ec)
        {
            ec.next = null;
        }

        public OperReturn(StmBlock bl)
        {
            this.bl = bl;
            this.scr = bl.scr;
        }

        public override bool IsSame(StmBase stm)
        {
            return stm is OperReturn;
        }

        public override void Save(System.IO.BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)StmType.ST_JMP);
            bw.Write((byte)JumpType.ST_RET);
        }

        public static OperStmBase Load(System.IO.BinaryReader br)
        {
            return new OperReturn();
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
            return "Return";
        }

        protected internal OperReturn() {}
    }
}
