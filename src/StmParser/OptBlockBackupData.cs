/*
 * Records a snapshot of a block's optimizer state: an index into its statement list plus three
 * collections. The list is copied into a new List, and the two dictionaries pass through
 * MiscData.ToDictionary. Equality compares the index and then the collection references, not their
 * contents.
 */
namespace StmParser_implementation______
{
  
  public struct OptBlockBackupData
  {
    
    public int StmListIndex;
    public System.Collections.Generic.List<ExprStmOptContainer> var_lst;
    public System.Collections.Generic.Dictionary<ExprStmOptContainer, StmParser.StmBase> var_once_used;
    public System.Collections.Generic.Dictionary<string, ExprParser.OptExprWrapper> var_replacements;
    
    public void OnCreated()
    {
    }
    
    public void OnDisposed()
    {
    }
    
    /// <summary>
    /// Because Enumerable.ToList always makes a new list, two snapshots built by this constructor
    /// never share var_lst.
    /// </summary>
    public OptBlockBackupData(int stm_lst_ind, System.Collections.Generic.List<ExprStmOptContainer> var_lst, System.Collections.Generic.Dictionary<ExprStmOptContainer, StmParser.StmBase> var_once_used, System.Collections.Generic.Dictionary<string, ExprParser.OptExprWrapper> var_replacements)
    {
      this.StmListIndex = stm_lst_ind;
      this.var_lst = System.Linq.Enumerable.ToList<ExprStmOptContainer>(var_lst);
      this.var_once_used = MiscData.MiscData.ToDictionary<ExprStmOptContainer, StmParser.StmBase>(var_once_used);
      this.var_replacements = MiscData.MiscData.ToDictionary<string, ExprParser.OptExprWrapper>(var_replacements);
    }
    
    /// <summary>
    /// On List and Dictionary, == compares references, so snapshots whose collections hold equal
    /// contents but are different objects compare unequal. The first field that differs ends the
    /// check.
    /// </summary>
    public static bool operator ==(OptBlockBackupData a, OptBlockBackupData b)
    {
      if (!(a.StmListIndex == b.StmListIndex))
        return false;
      
      if (!(a.var_lst == b.var_lst))
        return false;
      
      if (!(a.var_once_used == b.var_once_used))
        return false;
      
      return a.var_replacements == b.var_replacements;
    }
    
    /// <summary>
    /// Mirrors ==: it returns true at the first field whose index or reference differs.
    /// </summary>
    public static bool operator !=(OptBlockBackupData a, OptBlockBackupData b)
    {
      if (!(a.StmListIndex == b.StmListIndex))
        return true;
      
      if (!(a.var_lst == b.var_lst))
        return true;
      
      if (!(a.var_once_used == b.var_once_used))
        return true;
      
      return a.var_replacements != b.var_replacements;
    }
    
    static OptBlockBackupData()
    {
    }
  }
}
