using System;
using System.Collections.Generic;
using ExprParser;

namespace StmParser_implementation______
{
	/// \~english
	/// <summary><para titleref="PoppedByChecker">A variable usage hierarchy class</para></summary>
	public
	class
	PoppedByChecker
	{
		/// \~english
		/// <summary><para typeparam="PoppedByChecker.poped_by">Represents where first usage of a variable happened</para></summary>
		public
		StmParser.StmBase
			poped_by;
		
		public
		void
		InitPoppedByChecker()
		{
		}
		
		/// \~english
		/// <summary><para titleref="PoppedByChecker.PoppedByChecker(StmBase)">Creates a new instance of a class.</para></summary>
		/// <param name="_poped_by">Represents where first usage of a variable happened</param>
		///
		public
		PoppedByChecker(StmParser.StmBase _poped_by)
		{
			InitPoppedByChecker();
			poped_by = _poped_by;
		}
		//
		// \~english
		// <summary><para titleref="PoppedByChecker.RewritesVar(string)">Checks whether given variable would be overiden by the initial piece of code.</para></summary>
		// <param name="vn">A variable name.</param>
		//
		public
		bool
		RewritesVar(string vn)
			=> poped_by.DoesRewriteVar(vn);
		
		/// \~english
		/// <summary><para titleref="PoppedByChecker.PoppedByChecker()">Creates an empty instance of the class. Should only be used internaly.</para></summary>
		protected internal
		PoppedByChecker()
			: base()
			=> InitPoppedByChecker();
	}
	
	/// \~english
	/// <summary><para titleref="ExprStmOptContainer">An expression optimization \
	/// container class</para></summary>
	public
	class
	ExprStmOptContainer
	{
		/// \~english
		/// <summary><para typeparam="ExprStmOptContainer.Statement">Represents a statement from which the container have been created.</para></summary>
		internal
		StmParser.ExprStm
			Statement;
		/// \~english
		/// <summary><para typeparam="ExprStmOptContainer.used_vars">Represents variables that the instance is using</para></summary>
		internal
		System.Collections.Generic.HashSet<string>
			used_vars;
		/// \~english
		/// <summary><para typeparam="ExprStmOptContainer.param_overriten">Represents a condition whether the current instance's result is stored in a different file than '$'.</para></summary>
		///
		internal
		bool
			param_overriten;
		
		public
		void
		InitExprStmOptContainer()
		{
			used_vars = new System.Collections.Generic.HashSet<string>();
			param_overriten = false;
		}
		
		/// \~english
		/// <summary><para titleref="ExprStmOptContainer.ExprStmOptContainer(ExprStm)">Creates a new instance of a class.</para></summary>
		/// <param name="e">Represents an expressions container from which this clas is being created.</param>
		///
		internal
		ExprStmOptContainer(StmParser.ExprStm e)
		{
			InitExprStmOptContainer();
			this.Statement = e;
			used_vars.UnionWith(e.e.n_vars_names);
			used_vars.UnionWith(e.e.s_vars_names);
			used_vars.UnionWith(e.e.o_vars_names);
		}
		//
		// \~english
		// <summary><para titleref="ExprStmOptContainer.GetVarChain(HashSet<ExprStmOptContainer>, List<ExprStmOptContainer>, StmBase, Dictionary<ExprStmOptContainer, StmBase>)">Forms variable usage hierarchy of this class.</para></summary>
		// <param name="done">Represents currently created expression container linking class container.</param>
		// <param name="lst">Represents currently created expression container list that we are moving through.</param>
		// <param name="poped_by">Represents the last used statement that required the creation of this class.</param>
		// <param name="var_once_used">Represents variables that have only been used once alongside the statements they were used in.</params>
		//
		internal
		static
		IEnumerable<ExprStmOptContainer> GetVarChain(
			HashSet<ExprStmOptContainer> done,
			List<ExprStmOptContainer> lst,
			StmParser.StmBase poped_by,
			Dictionary<ExprStmOptContainer, StmParser.StmBase> var_once_used
		)
		{
			var
			iterator = new ExprStmChainIterator();
			iterator.done = done;
			iterator.lst = lst;
			iterator.poped_by = poped_by;
			iterator.var_once_used = var_once_used;
			return iterator;
		}
		//
		// \~english
		// <summary><para titleref="ExprStmOptContainer.GetFinalVarChain(List<StmBase>, IEnumerable<ExprStm>, Func<StmBase, StmBase>)">Summarizes the variable calculation hierarchy into an array of statements.</para></summary>
		// <param name="stms">Current array of statements that represent variable use.</param>
		// <param name="vars">Current array of expression containers that said variables were created with.</param>
		// <param name="opt_proc">A function used optimise given statements and expression containers.</param>
		//
		internal
		static
		IEnumerable<StmParser.StmBase> GetFinalVarChain(List<StmParser.StmBase> stms, IEnumerable<StmParser.ExprStm> vars, Func<StmParser.StmBase, StmParser.StmBase> opt_proc)
		{
			var
			iterator = new InlinedStatementIterator();
			iterator.stms = stms;
			iterator.vars = vars;
			iterator.opt_proc = opt_proc;
			return iterator;
		}
		
		/// \~english
		/// <summary><para titleref="ExprStmOptContainer.ToString()">Method that returns a textably represented current expression container instance.</para></summary>
		///
		public override string ToString()
		{
			return Statement.ToString();
		}
		
		/// \~english
		/// <summary><para titleref="ExprStmOptContainer.ExprStmOptContainer()">Creates an empty instance of the class. Should only be used internaly.</para></summary>
		protected internal
		ExprStmOptContainer()
			: base()
			=> InitExprStmOptContainer();
	}
}
