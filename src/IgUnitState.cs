/// <summary>
/// Save-serialized struct of ints for health, ap and armor, their change amounts, including move
/// cost and range, plus a sideChanged flag.
/// </summary>
[SaveGameSerialize]
public struct IgUnitState 
{  
    // изменяемые состояния
    public  int     health;
    public  int     ap;
    public  int     armor;
    
    // изменяемые состояния  
    public  int     healthChange;
    public  int     apChange;
    public  int     apChangeCurrent;
    public  int     moveCostChange;
    public  int     rangeChanged;
    
    // значения состояний    
    public bool     sideChanged;
}
