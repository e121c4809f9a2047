/*
 * Each class bundles the arguments of an optimization pass so that the pass can be applied to a
 * statement through a one-argument delegate. OperJumpIf.Simplify receives OptimizeStatement or
 * FinalOptimizeStatement this way to optimize the jump it builds after folding. The Jump and Call
 * classes hold the same fields and forward them unchanged. The Final variants add the
 * outer-variable set needed by FinalOptimize.
 */
using System.Collections.Generic;

namespace StmParser
{
    public class OptimizeJumpContext
    {
        public IEnumerable<StmBlock> prev_bls;
        public HashSet<string> VarNames;
        public HashSet<string> StaticVarNames;

        /// <summary>
        /// References are stored as given, not copied, so a null prev_bls passes straight through
        /// and later changes to the sets are seen here.
        /// </summary>
        public OptimizeJumpContext(IEnumerable<StmBlock> _prev_bls, HashSet<string> _nvn, HashSet<string> _svn)
        {
            prev_bls = _prev_bls;
            VarNames = _nvn;
            StaticVarNames = _svn;
        }

        public StmBase OptimizeStatement(StmBase a)
        {
            // The stored arguments are forwarded to the statement's Optimize, which may return a
            // different statement or null.
            return a.Optimize(prev_bls, VarNames, StaticVarNames);
        }

        protected internal OptimizeJumpContext() {}
    }
}

namespace StmParser
{
    public class FinalOptimizeJumpContext
    {
        public IEnumerable<StmBlock> prev_bls;
        public HashSet<string> VarNames;
        public HashSet<string> StaticVarNames;
        public HashSet<string> OuterVarNames;

        /// <summary>
        /// Same storage rule as above, with the outer-variable set added.
        /// </summary>
        public FinalOptimizeJumpContext(IEnumerable<StmBlock> _prev_bls, HashSet<string> _nvn, HashSet<string> _svn, HashSet<string> _ovn)
        {
            prev_bls = _prev_bls;
            VarNames = _nvn;
            StaticVarNames = _svn;
            OuterVarNames = _ovn;
        }

        public StmBase FinalOptimizeStatement(StmBase a)
        {
            // All four stored sets are forwarded to FinalOptimize on the given statement.
            return a.FinalOptimize(prev_bls, VarNames, StaticVarNames, OuterVarNames);
        }

        protected internal FinalOptimizeJumpContext() {}
    }
}

namespace StmParser
{
    public class OptimizeCallContext
    {
        public IEnumerable<StmBlock> prev_bls;
        public HashSet<string> VarNames;
        public HashSet<string> StaticVarNames;

        public OptimizeCallContext(IEnumerable<StmBlock> _prev_bls, HashSet<string> _nvn, HashSet<string> _svn)
        {
            prev_bls = _prev_bls;
            VarNames = _nvn;
            StaticVarNames = _svn;
        }

        public StmBase OptimizeCallStatement(StmBase a)
        {
            // Same forwarding as OptimizeStatement, under another name.
            return a.Optimize(prev_bls, VarNames, StaticVarNames);
        }

        protected internal OptimizeCallContext() {}
    }
}

namespace StmParser
{
    public class FinalOptimizeCallContext
    {
        public IEnumerable<StmBlock> prev_bls;
        public HashSet<string> VarNames;
        public HashSet<string> StaticVarNames;
        public HashSet<string> OuterVarNames;

        public FinalOptimizeCallContext(IEnumerable<StmBlock> _prev_bls, HashSet<string> _nvn, HashSet<string> _svn, HashSet<string> _ovn)
        {
            prev_bls = _prev_bls;
            VarNames = _nvn;
            StaticVarNames = _svn;
            OuterVarNames = _ovn;
        }

        public StmBase FinalOptimizeCallStatement(StmBase a)
        {
            // Same forwarding as FinalOptimizeStatement.
            return a.FinalOptimize(prev_bls, VarNames, StaticVarNames, OuterVarNames);
        }

        protected internal FinalOptimizeCallContext() {}
    }
}
